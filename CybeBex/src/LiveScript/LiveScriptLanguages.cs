namespace CybeBex.LiveScript
{
    /// <summary>
    /// Well-known language identifiers used by the graph model.
    /// </summary>
    public static class LiveScriptLanguages
    {
        public const string Python = "python";
        public const string CSharp = "csharp";

        /// <summary>
        /// The match is exact and case-sensitive, so "Python" or null is unsupported.
        /// </summary>
        public static bool IsSupported(string language)
        {
            return language == Python || language == CSharp;
        }
    }
}
