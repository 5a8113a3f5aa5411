/*
 * Compares two canvas graph snapshots node by node and wire by wire, and returns JSON listing
 * added, removed, changed and moved-only nodes, added and removed wires, solve seeds and a count
 * summary. Nodes are matched by ID. Each matched pair is compared through fingerprints built from
 * Strip-cleaned state. A node whose fingerprint matches but whose CanvasLocation differs counts as
 * moved only. Wires are compared as sets of from/to tuples read from each input's Connections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services
{
    /// <summary>
    /// Computes a semantic diff between two native canvas graphs.
    /// </summary>
    internal static class RavenCanvasDiff
    {
        /// <summary>
        /// Deep-copies a token recursively. Inside any "items" array it drops objects whose name is
        /// Source or SourceCount, or whose type_name is one of the two drawing types, so those
        /// entries never affect fingerprint equality.
        /// </summary>
        static JToken Strip(JToken token)
        {
            if (token is JArray array)
                return new JArray(array.Select(Strip));
            if (!(token is JObject o)) return token?.DeepClone();
            var result = new JObject();
            foreach (var p in o.Properties())
            {
                // Non-object items are always kept. An object item survives only if neither its
                // name nor its type_name is in the excluded sets.
                result[p.Name] = p.Name == "items" && p.Value is JArray itemArray
                    ? new JArray(itemArray.Where(i => !(i is JObject io)
                        || !new[] { "Source", "SourceCount" }.Contains(io["name"]?.ToString())
                        && !new[] { "gh_drawing_pointf", "gh_drawing_rectanglef" }.Contains(io["type_name"]?.ToString()))
                      .Select(Strip))
                    : Strip(p.Value);
            }
            return result;
        }

        /// <summary>
        /// With compute false, the fingerprint also covers Name, Nickname, Tag and the ordinally
        /// sorted group IDs. With compute true, it keeps only the fields that feed solve seeds.
        /// </summary>
        static JObject Fingerprint(JObject n, bool compute = false)
        {
            JObject Param(JObject p) => new JObject
            {
                ["Name"] = p["Name"]?.DeepClone(),
                ["State"] = Strip(p["State"]),
                ["Internal"] = p["Internal"]?.DeepClone(),
                ["Modifiers"] = p["Modifiers"]?.DeepClone(),
            };
            var fp = new JObject
            {
                ["QualifiedName"] = n["QualifiedName"]?.DeepClone(),
                ["State"] = Strip(n["State"]),
                ["ScriptHash"] = n["ScriptHash"]?.DeepClone(),
                ["Inputs"] = new JArray(RavenLayoutGraph.Objects(n["Inputs"]).Select(Param)),
                ["Outputs"] = new JArray(RavenLayoutGraph.Objects(n["Outputs"]).Select(Param)),
            };
            if (!compute)
            {
                foreach (var key in new[] { "Name", "Nickname", "Tag" })
                    fp[key] = n[key]?.DeepClone();
                // Groups are sorted so that membership listed in a different order still compares
                // equal.
                fp["Groups"] = new JArray(RavenLayoutGraph.Ids(n["Groups"]).OrderBy(s => s, StringComparer.Ordinal));
            }
            return fp;
        }

        /// <summary>Identity-only projection for added/removed lists.</summary>
        static JObject Brief(JObject n)
        {
            var r = new JObject();
            foreach (var key in new[] { "ID", "QualifiedName", "Name", "Guid" })
                r[key] = n[key]?.DeepClone();
            // Nickname is added only when it is non-empty, so blank nicknames leave no key.
            if (!string.IsNullOrEmpty(n["Nickname"]?.ToString())) r["Nickname"] = n["Nickname"].DeepClone();
            return r;
        }

        internal static JObject Compute(JObject before, JObject after)
        {
            // Numeric IDs sort by value, then non-numeric IDs sort ordinally after them: "10",
            // "2", "a" becomes "2", "10", "a".
            IEnumerable<string> Sorted(IEnumerable<string> ids) =>
                ids.OrderBy(s => long.TryParse(s, out var n) ? n : long.MaxValue).ThenBy(s => s, StringComparer.Ordinal);

            // ToDictionary throws if a snapshot holds two nodes with the same ID.
            var bNodes = RavenLayoutGraph.Objects(before["Nodes"]).ToDictionary(RavenLayoutGraph.Id);
            var aNodes = RavenLayoutGraph.Objects(after["Nodes"]).ToDictionary(RavenLayoutGraph.Id);

            var added = Sorted(aNodes.Keys.Except(bNodes.Keys)).ToList();
            var removed = Sorted(bNodes.Keys.Except(aNodes.Keys)).ToList();
            var addedArr = new JArray(added.Select(id => (JToken)Brief(aNodes[id])));
            var removedArr = new JArray();
            foreach (var id in removed)
            {
                var r = Brief(bNodes[id]);
                // Removed nodes keep their old location, since the after graph has none for them.
                if (bNodes[id]["CanvasLocation"] is JToken gone) r["CanvasLocation"] = gone.DeepClone();
                removedArr.Add(r);
            }

            var changed = new JArray();
            var movedOnly = new JArray();
            var solveSeeds = new HashSet<string>();
            foreach (var id in Sorted(aNodes.Keys.Intersect(bNodes.Keys)))
            {
                var an = aNodes[id]; var bn = bNodes[id];
                // Any full-fingerprint difference puts the node in changed and skips the move
                // check. A changed node is never also listed as moved only.
                if (!JToken.DeepEquals(Fingerprint(an), Fingerprint(bn)))
                {
                    changed.Add(Brief(an));
                    // A node whose only edits are to Name, Nickname, Tag or Groups is listed as
                    // changed but does not become a solve seed.
                    if (!JToken.DeepEquals(Fingerprint(an, true), Fingerprint(bn, true))) solveSeeds.Add(id);
                    continue;
                }
                var ax = RavenLayoutGraph.Number(an["CanvasLocation"]?["X"]); var bx = RavenLayoutGraph.Number(bn["CanvasLocation"]?["X"]);
                var ay = RavenLayoutGraph.Number(an["CanvasLocation"]?["Y"]); var by = RavenLayoutGraph.Number(bn["CanvasLocation"]?["Y"]);
                // Moved only means both X and Y were read from CanvasLocation and at least one
                // coordinate differs.
                if (ax == bx && ay == by) continue;
                movedOnly.Add(an["ID"].DeepClone());
            }

            var bWires = Wires(before);
            var aWires = Wires(after);
            var addedWires = aWires.Except(bWires).ToList();
            var removedWires = bWires.Except(aWires).ToList();
            var wiresAdded = new JArray(addedWires.Select(TripleText).OrderBy(s => s, StringComparer.Ordinal));
            var wiresRemoved = new JArray(removedWires.Select(TripleText).OrderBy(s => s, StringComparer.Ordinal));

            // Seeds are the added nodes, the nodes with compute-level changes, and the target node
            // of every added or removed wire.
            var seeds = new HashSet<string>(added.Concat(solveSeeds).Concat(addedWires.Concat(removedWires).Select(w => w.to)));
            // solveSeedIDs keeps only seeds that still exist after the edit, because a removed
            // wire may point into a removed node.
            return new JObject
            {
                ["added"] = addedArr,
                ["removed"] = removedArr,
                ["changed"] = changed,
                ["movedOnly"] = movedOnly,
                ["wires"] = new JObject { ["added"] = wiresAdded, ["removed"] = wiresRemoved },
                ["solveSeedIDs"] = new JArray(Sorted(seeds.Where(aNodes.ContainsKey)).Select(id => (JToken)aNodes[id]["ID"].DeepClone())),
                ["summary"] = new JObject
                {
                    ["nodesAdded"] = addedArr.Count, ["nodesRemoved"] = removedArr.Count,
                    ["nodesChanged"] = changed.Count, ["nodesMovedOnly"] = movedOnly.Count,
                    ["wiresAdded"] = wiresAdded.Count, ["wiresRemoved"] = wiresRemoved.Count,
                },
            };
        }
        /// <summary>
        /// Each input connection becomes one tuple keyed by source NodeID and ParamName plus target
        /// node ID and input name. A missing ParamName or Name becomes an empty string.
        /// </summary>
        internal static HashSet<(string from, string fromParam, string to, string toParam)> Wires(JObject canvas) =>
            new HashSet<(string, string, string, string)>(
                RavenLayoutGraph.Objects(canvas["Nodes"]).SelectMany(n =>
                RavenLayoutGraph.Objects(n["Inputs"]).SelectMany(p =>
                    RavenLayoutGraph.Objects(p["Connections"]).Select(c => (
                        from: c["NodeID"].ToString(), fromParam: c["ParamName"]?.ToString() ?? "",
                        to: RavenLayoutGraph.Id(n), toParam: p["Name"]?.ToString() ?? "")))));
        /// <summary>
        /// For example, ("3", "Result", "7", "A") becomes "3.Result -&gt; 7.A".
        /// </summary>
        internal static string TripleText((string from, string fromParam, string to, string toParam) w) => $"{w.from}.{w.fromParam} -> {w.to}.{w.toParam}";
    }
}
