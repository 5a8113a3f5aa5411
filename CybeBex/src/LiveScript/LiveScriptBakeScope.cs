/*
 * Works out which Live Script nodes and stored entries a bake should cover, starting from the
 * user's selection. FromSelection grows the selected node set until nothing new is added,
 * following geometry links and shared input/output names. It then keeps only the entry keys that
 * belong to that closed set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CybeBex.LiveScript
{
    internal sealed record LiveScriptBakeScope(IReadOnlyCollection<Guid> NodeIds, IReadOnlyCollection<string> EntryKeys)
    {
        /// <summary>
        /// Throws if nothing is selected. The result holds the node ids in Guid order and the kept
        /// keys in ordinal order.
        /// </summary>
        internal static LiveScriptBakeScope FromSelection(
            IReadOnlyList<LiveScriptDefinition> definitions, IEnumerable<Guid> selectedNodeIds, IEnumerable<string> selectedEntryKeys,
            IEnumerable<KeyValuePair<Guid, Guid>>? geometryLinks = null)
        {
            var nodes = definitions.OfType<LiveScriptNodeDefinition>().ToArray();
            var selected = selectedNodeIds.ToHashSet();
            if (selected.Count == 0) throw new InvalidOperationException("Select Live Script output geometry or an attached source first.");
            var links = (geometryLinks ?? Array.Empty<KeyValuePair<Guid, Guid>>()).ToArray();
            bool added;
            do
            {
                added = false;
                foreach (var link in links)
                {
                    // A link pulls in both of its ends once either end is selected. The
                    // non-short-circuit | runs both Add calls.
                    if (selected.Contains(link.Key) || selected.Contains(link.Value)) added |= selected.Add(link.Key) | selected.Add(link.Value);
                }
                var selectedInputs = nodes.Where(node => selected.Contains(node.Id)).SelectMany(node => node.Inputs).ToHashSet(StringComparer.Ordinal);
                var selectedOutputs = nodes.Where(node => selected.Contains(node.Id)).SelectMany(node => node.Outputs).ToHashSet(StringComparer.Ordinal);
                // An unselected node joins if it reads a selected output, writes a selected input,
                // or writes an output name a selected node also writes. For example, selecting A,
                // which outputs "x", adds B, which reads "x", on the first pass. The loop then
                // repeats with B's names.
                foreach (var node in nodes.Where(node => !selected.Contains(node.Id)))
                    if (node.Inputs.Any(selectedOutputs.Contains) || node.Outputs.Any(selectedInputs.Contains) || node.Outputs.Any(selectedOutputs.Contains)) added |= selected.Add(node.Id);
            } while (added);

            var remaining = nodes.Where(node => !selected.Contains(node.Id)).ToArray();
            var used = nodes.Where(node => selected.Contains(node.Id)).SelectMany(node => node.Inputs).ToHashSet(StringComparer.Ordinal);
            // Parameters count as used only if no unselected node still reads them.
            used.ExceptWith(remaining.SelectMany(node => node.Inputs));
            var keys = selectedEntryKeys.Where(key =>
            {
                // When every node is selected, every key is kept. Otherwise "node:" keys follow
                // the node set, "parameter:" and "parameter-ui:" keys follow the used names, and
                // all other keys are dropped.
                if (remaining.Length == 0) return true;
                if (key.StartsWith("node:", StringComparison.Ordinal) && Guid.TryParse(key["node:".Length..], out var id)) return selected.Contains(id);
                if (key.StartsWith("parameter:", StringComparison.Ordinal)) return used.Contains(key["parameter:".Length..]);
                return key.StartsWith("parameter-ui:", StringComparison.Ordinal) && used.Contains(key["parameter-ui:".Length..]);
            }).OrderBy(key => key, StringComparer.Ordinal).ToArray();
            return new LiveScriptBakeScope(selected.OrderBy(id => id).ToArray(), keys);
        }
    }
}
