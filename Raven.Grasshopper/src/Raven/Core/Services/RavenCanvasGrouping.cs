using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services
{
    /// Sizing diagnostics only — grouping policy itself stays in the gh-groups
    /// skill.
    internal static class RavenCanvasGrouping
    {
        // Graph-wide group-sizing diagnostics. This is deliberately only an
        // inventory and measurement: the semantic hierarchy policy lives in the
        // raven-gh-groups skill and its reference, keeping relationships and
        // composition knowledge outside the data service.
        internal static JObject Inspect(JObject canvas)
        {
            var graph = new RavenLayoutGraph(canvas);
            var min = 5;
            var max = 30;
            var underfilled = new JArray();
            var oversized = new JArray();
            foreach (var group in graph.Groups)
            {
                var members = graph.Members[group.Key];
                // Boundary doors and annotation objects are neither true peers
                // nor functional components, so exclude them from the size count.
                var count = members.Where(graph.Nodes.ContainsKey).Count(id =>
                {
                    var node = graph.Nodes[id];
                    var qualified = node["QualifiedName"]?.ToString() ?? "";
                    // A missing BoundaryDoor flag counts the node as a member, and so does a flag
                    // that is false.
                    return (node["BoundaryDoor"] is not JToken door || !(bool)door)
                        && qualified != "Params.Util.Relay"
                        && !qualified.EndsWith(".Scribble", StringComparison.Ordinal)
                        && !qualified.EndsWith(".Sketch", StringComparison.Ordinal);
                });
                var summary = new JObject
                {
                    ["id"] = group.Key,
                    ["name"] = group.Value["Nickname"]?.DeepClone(),
                    ["components"] = count,
                };
                // A group with fewer than 5 counted members is underfilled and one with more than
                // 30 is oversized; exactly 5 or 30 passes both checks.
                if (count < min) underfilled.Add(summary);
                if (count > max) oversized.Add(summary);
            }
            return new JObject
            {
                ["recommendedMin"] = min,
                ["recommendedMax"] = max,
                ["underfilled"] = underfilled,
                ["oversized"] = oversized,
                ["guidance"] = "Consolidate related small groups into workflow stages; split groups over about 30 functional components. Keep nested substeps only when useful. Shared inputs or independent final outputs may justify a smaller group.",
            };
        }
    }
}
