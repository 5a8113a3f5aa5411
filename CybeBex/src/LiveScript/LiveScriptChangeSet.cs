/*
 * Works out which Live Script nodes must rerun after the definitions change from one list to
 * another. Compute compares the two lists in three ways: node by node, by parameter values that
 * nodes read through their Inputs, and by the ordered set of geometry-output nodes. It then widens
 * the changed set with whatever the graph built from each list reports as affected. The helpers
 * key nodes by id and parameters by ordinal name, and the first definition wins on duplicates. The
 * result is a sorted array of ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CybeBex.LiveScript
{
    internal static class LiveScriptChangeSet
    {
        /// <summary>
        /// Returns an empty array when nothing differs. Otherwise it returns changed ids plus those
        /// both graphs report, sorted by Guid so equal inputs give equal output order.
        /// </summary>
        internal static IReadOnlyCollection<Guid> Compute(
            IReadOnlyList<LiveScriptDefinition> previous,
            IReadOnlyList<LiveScriptDefinition> current)
        {
            if (previous == null)
                throw new ArgumentNullException(nameof(previous));
            if (current == null)
                throw new ArgumentNullException(nameof(current));

            var previousNodes = ByNodeId(previous);
            var currentNodes = ByNodeId(current);
            HashSet<string> changedParameters = ChangedParameters(previous, current);
            // An id counts as changed if it exists in only one list, meaning the node was added or
            // removed, or if SameNode finds a difference between its two versions.
            var changed = new HashSet<Guid>(
                previousNodes.Keys.Concat(currentNodes.Keys)
                    .Distinct()
                    .Where(id =>
                        !previousNodes.TryGetValue(id, out var before) ||
                        !currentNodes.TryGetValue(id, out var after) ||
                        !SameNode(before, after)));

            // Old and new versions are both scanned, so a node counts even if only one version
            // reads the parameter. For example, if "width" goes from 2 to 3 and A has Inputs
            // ["width"], A is added.
            foreach (LiveScriptNodeDefinition node in previousNodes.Values.Concat(currentNodes.Values))
            {
                if (node.Inputs.Any(changedParameters.Contains))
                    changed.Add(node.Id);
            }

            // These are ordered id sequences, so a reorder counts as a difference, not just a
            // change in membership.
            IEnumerable<Guid> previousOutputNodes = previous
                .OfType<LiveScriptNodeDefinition>()
                .Where(node => node.GeometryOutput != null)
                .Select(node => node.Id);
            IEnumerable<Guid> currentOutputNodes = current
                .OfType<LiveScriptNodeDefinition>()
                .Where(node => node.GeometryOutput != null)
                .Select(node => node.Id);
            // On any difference, every output node from either side is marked changed, not only
            // the ones that moved.
            if (!previousOutputNodes.SequenceEqual(currentOutputNodes))
                changed.UnionWith(previousOutputNodes.Concat(currentOutputNodes));

            // Returns before building any graph when nothing changed.
            if (changed.Count == 0)
                return Array.Empty<Guid>();

            var affected = new HashSet<Guid>(changed);
            // Both graphs are queried, so links that exist only before or only after the edit
            // still spread the change.
            affected.UnionWith(LiveScriptGraph.Build(previous).AffectedBy(changed));
            affected.UnionWith(LiveScriptGraph.Build(current).AffectedBy(changed));
            return affected.OrderBy(static id => id).ToArray();
        }

        /// <summary>
        /// Nodes with an empty Guid are left out, and for a repeated id the first occurrence is
        /// kept.
        /// </summary>
        private static Dictionary<Guid, LiveScriptNodeDefinition> ByNodeId(IEnumerable<LiveScriptDefinition> definitions)
        {
            return definitions
                .OfType<LiveScriptNodeDefinition>()
                .Where(node => node.Id != Guid.Empty)
                .GroupBy(static node => node.Id)
                .ToDictionary(static group => group.Key, static group => group.First());
        }

        /// <summary>
        /// A name counts when it exists on only one side or when its value fingerprints differ.
        /// Values with equal fingerprints count as unchanged even if they are different objects.
        /// </summary>
        private static HashSet<string> ChangedParameters(
            IEnumerable<LiveScriptDefinition> before,
            IEnumerable<LiveScriptDefinition> after)
        {
            var left = Snapshot(before);
            var right = Snapshot(after);
            return new HashSet<string>(
                left.Keys.Concat(right.Keys)
                    .Distinct(StringComparer.Ordinal)
                    .Where(name => !left.TryGetValue(name, out object leftValue) ||
                        !right.TryGetValue(name, out object rightValue) ||
                        ValueSnapshots.Fingerprint(leftValue) != ValueSnapshots.Fingerprint(rightValue)),
                StringComparer.Ordinal);
        }

        /// <summary>
        /// When a name repeats, only the first parameter's value is used.
        /// </summary>
        private static Dictionary<string, object> Snapshot(IEnumerable<LiveScriptDefinition> definitions)
        {
            return definitions
                .OfType<LiveScriptParameterDefinition>()
                .GroupBy(static parameter => parameter.Name, StringComparer.Ordinal)
                .ToDictionary(static group => group.Key, static group => group.First().Value, StringComparer.Ordinal);
        }

        /// <summary>
        /// Input and output lists compare in order with ordinal string equality, so reordering
        /// inputs makes the node differ.
        /// </summary>
        private static bool SameNode(LiveScriptNodeDefinition x, LiveScriptNodeDefinition y)
        {
            return x.Language == y.Language
                && x.Source == y.Source
                && x.Enabled == y.Enabled
                && x.GeometryOutput == y.GeometryOutput
                && x.Execution == y.Execution
                && x.Inputs.SequenceEqual(y.Inputs, StringComparer.Ordinal)
                && x.Outputs.SequenceEqual(y.Outputs, StringComparer.Ordinal);
        }
    }
}
