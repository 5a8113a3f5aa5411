using System.Collections.Generic;

namespace CybeBex.LiveScript
{
    /// <summary>
    /// Validates Live Script node definitions without invoking any runtime.
    /// </summary>
    public static class LiveScriptValidator
    {
        public const string GeometryInput = "geometry";

        /// <summary>
        /// Building the graph is the whole check, so these diagnostics are exactly what
        /// LiveScriptGraph.Build reports for the same definitions.
        /// </summary>
        public static IReadOnlyList<LiveScriptDiagnostic> Validate(IReadOnlyList<LiveScriptDefinition> definitions)
        {
            return LiveScriptGraph.Build(definitions).Diagnostics;
        }
    }
}
