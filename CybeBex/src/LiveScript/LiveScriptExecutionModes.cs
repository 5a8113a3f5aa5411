/*
 * Defines the two execution-mode strings, and IsSupported accepts only exact, case-sensitive
 * matches.
 */
namespace CybeBex.LiveScript
{
    public static class LiveScriptExecutionModes
    {
        public const string Rhino = "rhino";
        public const string Background = "background";

        public static bool IsSupported(string value) =>
            value == Rhino || value == Background;
    }
}
