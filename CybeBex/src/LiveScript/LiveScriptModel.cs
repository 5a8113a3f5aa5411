/*
 * Declares the base record for graph definitions and the parameter definition, which holds a name,
 * a value and an optional Ui string. The change set compares parameters by ordinal name and by a
 * fingerprint of Value.
 */
namespace CybeBex.LiveScript
{
    public abstract record LiveScriptDefinition;

    /// <summary>
    /// A language neutral input to the Live Script graph.
    /// </summary>
    public sealed record LiveScriptParameterDefinition : LiveScriptDefinition
    {
        /// <summary>
        /// Nodes refer to this through their Inputs, matched with ordinal comparison.
        /// </summary>
        public string Name { get; init; } = "";
        public object Value { get; init; }

        public string Ui { get; init; }

        public LiveScriptParameterDefinition()
        {
        }

        public LiveScriptParameterDefinition(string name, object value, string ui = null)
        {
            Name = name; Value = value; Ui = ui;
        }
    }
}
