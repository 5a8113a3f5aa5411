/*
 * Turns a JSON inspection of canvas objects into a graph of movable boxes and the wires between
 * them, and scores candidate layouts of that graph. The constructor makes two passes over the
 * objects: the first builds the nodes and a map of output ports, and the second resolves each
 * input's sources through that map into wires. Callers take node copies with CopyNodes, move them,
 * and pass them with the shared Wires to RavenCleanupMetrics. Each metric rebuilds wire endpoints
 * from the nodes' current positions, so a moved node carries its recorded pivots with it.
 */
namespace Raven.Core.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using CybeBex;
using Newtonsoft.Json.Linq;

internal sealed class CleanupNode
{
    /// <summary>
    /// OriginalX and OriginalY keep the bounds read at construction; Segments shifts recorded
    /// pivots by X - OriginalX and Y - OriginalY so they follow a moved node.
    /// </summary>
    internal double X, Y, W, H, OriginalX, OriginalY;
    internal string Id = "";
    internal string Name = "";
    internal bool Dummy;
    /// <summary>
    /// A shallow copy is enough because every field is a value or a string, so a copy can be moved
    /// without touching the original.
    /// </summary>
    internal CleanupNode Copy() => (CleanupNode)MemberwiseClone();
    internal CanvasRect Box => new(X, Y, X + W, Y + H);
    internal JObject Position() => new() { ["x"] = X, ["y"] = Y, ["w"] = W, ["h"] = H };
}

/// <summary>
/// SourceX, SourceY, TargetX and TargetY are offsets from the owning node's top-left corner, while
/// the two pivots are absolute canvas points as read from the inspection.
/// </summary>
internal readonly struct CleanupWire
{
    internal readonly string Source;
    internal readonly string Target;
    internal readonly double SourceY, TargetY, SourceX, TargetX;
    internal readonly bool Hidden;
    internal readonly (double X, double Y)? SourcePivot;
    internal readonly (double X, double Y)? TargetPivot;

    internal CleanupWire(string source, double sy, string target, double ty, double sx = 0, double tx = 0, bool hidden = false, (double X, double Y)? sourcePivot = null, (double X, double Y)? targetPivot = null)
    {
        Source = source;
        SourceY = sy;
        Target = target;
        TargetY = ty;
        SourceX = sx;
        TargetX = tx;
        Hidden = hidden;
        SourcePivot = sourcePivot;
        TargetPivot = targetPivot;
    }
}

internal sealed class RavenCleanupGraph
{
    internal JObject Inspection { get; }
    internal Dictionary<string, CleanupNode> Nodes { get; } = new();
    internal List<CleanupWire> Wires { get; } = new();
    internal double TagRow { get; }
    internal double TagColumn { get; }

    internal RavenCleanupGraph(JObject inspection)
    {
        // The graph keeps its own deep copy, so later edits to the caller's object do not reach
        // Inspection.
        Inspection = (JObject)inspection.DeepClone();
        // Maps an output id, or a node id, to the owning node, the port offset inside that node
        // and the absolute pivot, if one was given.
        var ports = new Dictionary<string, (string Node, double X, double Y, (double X, double Y)? Pivot)>();
        var objects = RavenLayoutGraph.Objects(inspection["objects"]).ToList();
        foreach (var obj in objects)
        {
            // Objects without bounds and groups get no node, so wires that touch them are dropped
            // later.
            if (obj["bounds"] is not JObject bounds || obj["objectTypeName"]?.ToString() == "Group") continue;
            var id = obj["instanceGuid"]!.ToString();
            var node = new CleanupNode
            {
                Id = id,
                Name = (obj["nickName"] ?? obj["name"])?.ToString() ?? "",
                X = bounds["x"]!.Value<double>(),
                Y = bounds["y"]!.Value<double>(),
                W = bounds["width"]!.Value<double>(),
                H = bounds["height"]!.Value<double>()
            };
            node.OriginalX = node.X;
            node.OriginalY = node.Y;
            Nodes.Add(id, node);
            foreach (var output in RavenLayoutGraph.Objects(obj["outputs"]))
            {
                // Subtraction binds tighter than ??, so this is (pivot x - node X) ?? W: a pivot
                // at x 130 on a node at X 100 gives 30, and a missing pivot gives the right edge.
                var x = output["pivot"]?["x"]?.Value<double>() - node.X ?? node.W;
                var y = output["pivot"]?["y"]?.Value<double>() - node.Y ?? node.H / 2;
                ports[output["instanceGuid"]!.ToString()] = (id, x, y, output["pivot"] is JObject pivot ? (pivot["x"]!.Value<double>(), pivot["y"]!.Value<double>()) : null);
            }
            // The node's own id is also offered as a port at the right edge, mid-height, with no
            // pivot.
            FrameworkCompatibility.add_new(ports, id, (id, node.W, node.H / 2, null));
        }

        // This second pass is needed because an input can name an output of an object that appears
        // later in the list, so every port must be in the map first.
        foreach (var target in objects)
        {
            var targetId = target["instanceGuid"]?.ToString() ?? "";
            if (!Nodes.TryGetValue(targetId, out var targetNode)) continue;
            foreach (var input in RavenLayoutGraph.Objects(target["inputs"]))
            {
                // With no pivot, a target port sits on the left edge (x offset 0) at mid-height.
                var ty = input["pivot"]?["y"]?.Value<double>() - targetNode.Y ?? targetNode.H / 2;
                var tx = input["pivot"]?["x"]?.Value<double>() - targetNode.X ?? 0;
                foreach (var sourceId in RavenLayoutGraph.Ids(input["sources"]))
                {
                    // A source that does not resolve to a port of a built node is skipped
                    // silently.
                    if (ports.TryGetValue(sourceId, out var source) && Nodes.ContainsKey(source.Node))
                        Wires.Add(new CleanupWire(
                            source.Node,
                            source.Y,
                            targetId,
                            ty,
                            source.X,
                            tx,
                            string.Equals(input["wireDisplay"]?.ToString(), "hidden", StringComparison.OrdinalIgnoreCase),
                            source.Pivot,
                            input["pivot"] is JObject tp ? (tp["x"]!.Value<double>(), tp["y"]!.Value<double>()) : null));
                }
            }
        }

        // Without a tagLabel, both values stay 0. TagRow is the tag height plus its vertical gap,
        // and TagColumn is twice the overhang.
        if (inspection["tagLabel"] is JObject tag)
        {
            TagRow = (tag["height"]?.Value<double>() ?? 0) + (tag["gapY"]?.Value<double>() ?? 0);
            TagColumn = 2.0 * (tag["overhang"]?.Value<double>() ?? 0);
        }
    }

    /// <summary>
    /// Copies each node, so a candidate layout can be moved and scored while Nodes stays as read.
    /// </summary>
    internal Dictionary<string, CleanupNode> CopyNodes() => Nodes.ToDictionary(p => p.Key, p => p.Value.Copy());
}

internal readonly struct CleanupSegment
{
    internal readonly double X1, Y1, X2, Y2;
    internal readonly string Source, Target;
    internal CleanupSegment(double x1, double y1, double x2, double y2, string source, string target)
    {
        X1 = x1;
        Y1 = y1;
        X2 = x2;
        Y2 = y2;
        Source = source;
        Target = target;
    }
}

internal static class RavenCleanupMetrics
{
    /// <summary>
    /// Skips hidden wires, self-loops and wires whose end node is missing. An endpoint is its pivot
    /// shifted by how far the node has moved; for example, pivot x 130 on a node moved from X 100
    /// to 160 gives 190. Without a pivot, the source end is the right edge at mid-height and the
    /// target end is the left edge at mid-height.
    /// </summary>
    internal static List<CleanupSegment> Segments(IReadOnlyDictionary<string, CleanupNode> nodes, IEnumerable<CleanupWire> wires) => wires
        .Where(w => !w.Hidden && w.Source != w.Target && nodes.ContainsKey(w.Source) && nodes.ContainsKey(w.Target))
        .Select(w => new CleanupSegment(
            (w.SourcePivot?.X + (nodes[w.Source].X - nodes[w.Source].OriginalX)) ?? (nodes[w.Source].X + nodes[w.Source].W),
            (w.SourcePivot?.Y + (nodes[w.Source].Y - nodes[w.Source].OriginalY)) ?? (nodes[w.Source].Y + nodes[w.Source].H / 2),
            (w.TargetPivot?.X + (nodes[w.Target].X - nodes[w.Target].OriginalX)) ?? nodes[w.Target].X,
            (w.TargetPivot?.Y + (nodes[w.Target].Y - nodes[w.Target].OriginalY)) ?? (nodes[w.Target].Y + nodes[w.Target].H / 2),
            w.Source,
            w.Target))
        .ToList();

    /// <summary>
    /// Solves both segments in parametric form. A near-zero denominator means parallel or collinear
    /// segments, which count as not crossing. Requiring both parameters inside 0.02..0.98 ignores
    /// contact near the ends, such as wires that meet at a shared port.
    /// </summary>
    private static bool Crosses(CleanupSegment a, CleanupSegment b)
    {
        var den = (a.X2 - a.X1) * (b.Y2 - b.Y1) - (a.Y2 - a.Y1) * (b.X2 - b.X1);
        if (Math.Abs(den) < 1e-9) return false;
        var ta = ((b.X1 - a.X1) * (b.Y2 - b.Y1) - (b.Y1 - a.Y1) * (b.X2 - b.X1)) / den;
        var tb = ((b.X1 - a.X1) * (a.Y2 - a.Y1) - (b.Y1 - a.Y1) * (a.X2 - a.X1)) / den;
        return ta > 0.02 && ta < 0.98 && tb > 0.02 && tb < 0.98;
    }

    internal static int Crossings(IReadOnlyDictionary<string, CleanupNode> nodes, IEnumerable<CleanupWire> wires)
    {
        // Sorting by left x lets the inner loop stop as soon as a segment starts right of a's
        // right end. Pairs from the same source are not counted, so a fan-out is not counted as
        // crossing itself.
        var segments = Segments(nodes, wires).OrderBy(w => Math.Min(w.X1, w.X2)).ToList();
        var count = 0;
        for (var i = 0; i < segments.Count; i++)
        {
            var a = segments[i];
            var aRight = Math.Max(a.X1, a.X2);
            for (var j = i + 1; j < segments.Count; j++)
            {
                var b = segments[j];
                if (Math.Min(b.X1, b.X2) > aRight) break;
                if (a.Source != b.Source && Crosses(a, b)) count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Counts wires whose target end lies more than 0.5 left of their source end.
    /// </summary>
    internal static int Backward(IReadOnlyDictionary<string, CleanupNode> nodes, IEnumerable<CleanupWire> wires) => Segments(nodes, wires).Count(w => w.X2 < w.X1 - 0.5);

    /// <summary>
    /// Checks every unordered pair of boxes once, so three mutually overlapping nodes count 3.
    /// </summary>
    internal static int Overlaps(IReadOnlyDictionary<string, CleanupNode> nodes)
    {
        var values = nodes.Values.ToList();
        var count = 0;
        for (var i = 0; i < values.Count; i++)
            for (var j = i + 1; j < values.Count; j++)
                if (values[i].Box.Intersects(values[j].Box)) count++;
        return count;
    }

    internal static double Length(IReadOnlyDictionary<string, CleanupNode> nodes, IEnumerable<CleanupWire> wires) => Segments(nodes, wires).Sum(w => Math.Sqrt((w.X2 - w.X1) * (w.X2 - w.X1) + (w.Y2 - w.Y1) * (w.Y2 - w.Y1)));

    /// <summary>
    /// Rise over run, with the run floored at 1 so a vertical wire cannot divide by zero: dy 20
    /// with dx 100 adds 0.2, and dy 20 with dx 0 adds 20.
    /// </summary>
    internal static double Slope(IReadOnlyDictionary<string, CleanupNode> nodes, IEnumerable<CleanupWire> wires) => Segments(nodes, wires).Sum(w => Math.Abs(w.Y2 - w.Y1) / Math.Max(1, Math.Abs(w.X2 - w.X1)));

    internal static double FlatFraction(IReadOnlyDictionary<string, CleanupNode> nodes, IEnumerable<CleanupWire> wires)
    {
        var segments = Segments(nodes, wires);
        // A wire counts as flat when its ends differ by less than 2 in y; with no segments the
        // result is 1.
        return segments.Count == 0 ? 1 : segments.Count(w => Math.Abs(w.Y2 - w.Y1) < 2) / (double)segments.Count;
    }

    internal static int OverNodes(IReadOnlyDictionary<string, CleanupNode> nodes, IEnumerable<CleanupWire> wires)
    {
        // The nodes are sorted by X, so the scan stops once a node starts past the segment's right
        // end. Each hit is counted per segment and node pair, with the box passed to Expand(-2)
        // and the wire's own end nodes excluded.
        var ordered = nodes.Values.OrderBy(n => n.X).ToList();
        var count = 0;
        foreach (var w in Segments(nodes, wires))
        {
            var right = Math.Max(w.X1, w.X2);
            var left = Math.Min(w.X1, w.X2);
            foreach (var n in ordered)
            {
                if (n.X + 2 > right) break;
                if (n.X + n.W - 2 <= left || n.Id == w.Source || n.Id == w.Target) continue;
                if (RavenCanvasPlacement.SegmentHitsBox(w.X1, w.Y1, w.X2, w.Y2, n.Box.Expand(-2))) count++;
            }
        }
        return count;
    }

    internal static double Cost(IReadOnlyDictionary<string, CleanupNode> nodes, IEnumerable<CleanupWire> wires)
    {
        // Materialises the wires once, because each metric enumerates them again. The weights are
        // 1 per crossing, 3 per unit of slope and 2 per wire-over-node hit, so 2 crossings, slope
        // 0.5 and 1 hit give 5.5. Overlaps, Length and Backward are not part of the cost.
        var list = wires as List<CleanupWire> ?? wires.ToList();
        return Crossings(nodes, list) + 3 * Slope(nodes, list) + 2 * OverNodes(nodes, list);
    }
}
