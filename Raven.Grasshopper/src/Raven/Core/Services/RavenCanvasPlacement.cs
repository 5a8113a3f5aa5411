/*
 * Computes canvas positions for the nodes of JSON layout graphs and writes them onto those node
 * objects. Place is the main entry point. It first converts loose X/Y fields and restores points
 * from an earlier snapshot. It then takes one of three paths: a rank-column layout when forced, a
 * one-node-at-a-time search, or Workspace when the zones define workspaces. FitWorkspaceBlocks
 * separately shifts unanchored nodes, and whole groups, into workspace rectangles. When a room is
 * too small it rolls the canvas back and returns a suggested larger rectangle. Median, PortOffset,
 * Port and SegmentHitsBox supply wire anchor points and crossing tests to the search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services;

/// <summary>Non-overlapping component placement on the canvas.</summary>
internal sealed class RavenCanvasPlacement
{
    /// <summary>
    /// Source of every spacing value; Gap and Horizontal query it on each use rather than caching a
    /// number.
    /// </summary>
    private readonly RavenCanvasSettings _settings;

    /// <summary>
    /// Clearance kept between boxes: candidates are expanded by it before intersection tests, and
    /// it is the inner margin of workspace rooms.
    /// </summary>
    private double Gap =>
        _settings.Number("layout.placement.boxGap");

    /// <summary>
    /// Horizontal space left between a node and a wired neighbour when choosing its x.
    /// </summary>
    private double Horizontal =>
        _settings.Number("layout.placement.horizontalGap");

    internal RavenCanvasPlacement(RavenCanvasSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Sorts a copy of the values; an even count averages the two middle ones, so {4,1,3,2} gives
    /// (2+3)/2 = 2.5, {5,1,9} gives 5, and an empty input gives fallback.
    /// </summary>
    internal static double Median(
        IEnumerable<double> values,
        double fallback = 0)
    {
        double[] sorted = [.. values.OrderBy(v => v)];

        return sorted.Length == 0
            ? fallback
            : sorted.Length % 2 == 0
                ? (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2
                : sorted[sorted.Length / 2];
    }

    /// <summary>Relative offset of an indexed anchor or wire endpoint.</summary>
    internal static (double X, double Y) PortOffset(
        JObject node,
        bool input,
        int index = 0,
        double fallbackHeight = 20)
    {
        // Without a box, width falls back to 64 and height to fallbackHeight, which lets Place
        // pass in its own estimated height.
        double width = RavenLayoutGraph.Box(node)?.Width ?? 64;
        double height = RavenLayoutGraph.Box(node)?.Height ?? fallbackHeight;
        // Explicit per-port [x, y] offsets in Geometry.In or Geometry.Out win over the evenly
        // spread estimate below.
        JArray? ports = node["Geometry"]?[input ? "In" : "Out"] as JArray;

        if (ports is { Count: > 0 })
        {
            // Indexes past the end reuse the last port, and a missing coordinate defaults to the
            // left edge for inputs, the right edge for outputs, and half the height.
            JToken port = ports[Math.Min(index, ports.Count - 1)];
            return (
                RavenLayoutGraph.Number(port[0]) ?? (input ? 0 : width),
                RavenLayoutGraph.Number(port[1]) ?? height / 2);
        }

        // Without geometry, ports are spread evenly over the height; the count is at least 1, so a
        // node with no ports still gets a centred anchor instead of a division by zero.
        int count = Math.Max(1,
            RavenLayoutGraph.Objects(node[input ? "Inputs" : "Outputs"]).Count());

        // Example: height 60 with 3 inputs puts index 0 at y = 10 and index 1 at 60/3*1.5 = 30.
        return (input ? 0 : width, height / count * (Math.Min(index, count - 1) + .5));
    }

    /// <summary>Absolute position of a node's first input or output anchor.</summary>
    internal static (double X, double Y)? Port(JObject node, bool input)
    {
        // Nodes without a box yield null, and callers drop them from their wire lists.
        if (RavenLayoutGraph.Box(node) is not CanvasRect box)
            return null;

        // Only the first port is used, which turns the relative offset into absolute canvas
        // coordinates.
        var offset = PortOffset(node, input);
        return (box.X + offset.X, box.Y + offset.Y);
    }

    /// <summary>
    /// Reports whether the segment from (x1,y1) to (x2,y2) passes through the box's interior, by
    /// clipping the segment's parameter range against each side.
    /// </summary>
    internal static bool SegmentHitsBox(
        double x1,
        double y1,
        double x2,
        double y2,
        CanvasRect box)
    {
        // Quick rejection when the segment's bounding range lies wholly to one side; because the
        // tests use <= and >=, a segment lying exactly on an edge counts as a miss.
        if (Math.Max(x1, x2) <= box.X ||
            Math.Min(x1, x2) >= box.Right ||
            Math.Max(y1, y2) <= box.Y ||
            Math.Min(y1, y2) >= box.Bottom)
        {
            return false;
        }

        // The segment is treated as P(t) = P1 + t*delta, and start..end is the part of t in [0,1]
        // still inside the box.
        double deltaX = x2 - x1;
        double deltaY = y2 - y1;
        double start = 0;
        double end = 1;

        // Each pair stands for one side: the distance from the start point to that side, and the
        // direction component, whose sign tells whether the line enters (negative) or leaves
        // (positive) across it.
        foreach (var (denominator, distance) in new[]
        {
            (-deltaX, x1 - box.X),
            (deltaX, box.Right - x1),
            (-deltaY, y1 - box.Y),
            (deltaY, box.Bottom - y1)
        })
        {
            // A segment parallel to a side lies outside for good when its start is on the wrong
            // side (negative distance).
            if (denominator == 0)
            {
                if (distance < 0)
                    return false;
                continue;
            }

            // Example: (0,5)-(10,5) against X 2..4, Y 0..10 gives entry at 0.2 and exit at 0.4;
            // the horizontal sides are parallel with distance 5, so the result is true.
            double crossing = distance / denominator;
            if (denominator < 0)
                start = Math.Max(start, crossing);
            else
                end = Math.Min(end, crossing);

            // An empty or zero-length interval means the segment misses or only touches the box.
            if (start >= end)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Returns a JSON summary; node positions are written through the graph built from canvas,
    /// while existing serves only as the source of restored points and as authority reference.
    /// </summary>
    internal JObject Place(
        JObject canvas,
        JObject? existing = null,
        JArray? zones = null,
        bool force = false,
        string? workspace = null)
    {
        var graph = new RavenLayoutGraph(canvas);

        if (graph.Nodes.Count == 0)
        {
            return new JObject
            {
                ["applied"] = false,
                ["reason"] = "no nodes"
            };
        }

        int converted = 0;
        int restored = 0;
        var previous = existing == null ? null : new RavenLayoutGraph(existing);

        foreach (var node in graph.Nodes.Values)
        {
            // A node with X and Y but no CanvasLocation object is rewritten through SetPoint and
            // counted in xYConverted.
            if (node["CanvasLocation"] is not JObject && node["X"] != null && node["Y"] != null)
            {
                if (RavenLayoutGraph.Point(node) is { } raw)
                {
                    RavenLayoutGraph.SetPoint(node, raw.X, raw.Y);
                    converted++;
                }
            }

            // Outside force mode, a node that still has no point takes the point of the same id in
            // existing, if that one has one.
            if (!force)
            {
                if (RavenLayoutGraph.Point(node) == null &&
                    previous != null &&
                    previous.Nodes.TryGetValue(RavenLayoutGraph.Id(node), out JObject? old) &&
                    RavenLayoutGraph.Point(old) is { } previousPoint)
                {
                    RavenLayoutGraph.SetPoint(node, previousPoint.X, previousPoint.Y);
                    restored++;
                }
            }
        }

        // Ids still lacking a point after conversion and restore; these are the only nodes the
        // incremental and workspace paths move.
        var missing = new HashSet<string>(
            graph.Nodes.Where(p => RavenLayoutGraph.Point(p.Value) == null).Select(p => p.Key));

        // Incremental mode with nothing missing changes nothing beyond the conversions and
        // restores already done.
        if (!force && missing.Count == 0)
        {
            return new JObject
            {
                ["applied"] = false,
                ["mode"] = "incremental",
                ["reason"] = "all nodes already positioned",
                ["xYConverted"] = converted,
                ["existingPositionsRestored"] = restored
            };
        }

        // Zones default to an empty array, and the earlier graph, when given, is the reference the
        // authority judges against.
        RavenCanvasAuthority authority =
            new(zones ?? [], previous ?? graph);

        Dictionary<string, int> ranks = graph.Ranks();

        // Workspaces take priority over force: any workspace routes the missing ids to Workspace.
        if (authority.Workspaces.Count > 0)
        {
            return Workspace(
                graph, previous, authority, missing, workspace);
        }

        // Naming a workspace when the zones define none is a caller error.
        if (!string.IsNullOrEmpty(workspace))
            throw new FormatException("no matching workspace: " + workspace);

        if (force)
        {
            // Full layout: one column per rank, controls first in each column.
            var controls = new HashSet<string>
            {
                "Panel",
                "Number Slider",
                "Gene Pool",
                "Colour Swatch",
                "Boolean Toggle",
                "Value List"
            };

            // Columns are ranks in ascending order, so x is rank times columnStep.
            foreach (var column in graph.Nodes.Keys.GroupBy(
                id => ranks[id]).OrderBy(g => g.Key))
            {
                int row = 0;
                foreach (string id in column.OrderBy(id =>
                        {
                            // The last dot-separated part of Name, or of QualifiedName, decides
                            // whether the node is one of the control kinds, which sort first.
                            string name =
                                (graph.Nodes[id]["Name"] ?? graph.Nodes[id]["QualifiedName"])?
                                    .ToString()
                                    .Split('.')
                                    .Last()
                                ?? "";

                            return controls.Contains(name) ? 0 : 1;
                        })
                    .ThenBy(
                        id =>
                            (graph.Nodes[id]["Tag"] ??
                             graph.Nodes[id]["Nickname"] ??
                             graph.Nodes[id]["Name"])?.ToString() ?? "",
                        StringComparer.Ordinal)
                    .ThenBy(id => graph.Order[id]))
                {
                    // Example: the third node in the rank-2 column gets x = 2*columnStep and y =
                    // 2*rowStep.
                    RavenLayoutGraph.SetPoint(
                        graph.Nodes[id],
                        column.Key * _settings.Number("layout.placement.columnStep"),
                        row++ * _settings.Number("layout.placement.rowStep"));
                }
            }

            // columns counts distinct rank values, not placed columns with content.
            return new JObject
            {
                ["applied"] = true,
                ["mode"] = "full",
                ["nodesPlaced"] = graph.Nodes.Count,
                ["columns"] = ranks.Values.Distinct().Count(),
                ["xYConverted"] = converted,
                ["existingPositionsRestored"] = restored
            };
        }

        // Grows as nodes are placed, so each later node sees earlier ones as neighbours and
        // obstacles.
        var positioned = new HashSet<string>(graph.Nodes.Keys.Where(id =>
            RavenLayoutGraph.Point(graph.Nodes[id]) is not null));

        // Each group maps to the union of its members' boxes, with 12 passed as the Union margin;
        // the value may be null and is filtered where used.
        var groups = graph.Groups.ToDictionary(
            p => p.Key,
            p => CanvasRect.Union(
                RavenLayoutGraph.Ids(p.Value["Nodes"])
                    .Where(graph.Nodes.ContainsKey)
                    .Select(id => RavenLayoutGraph.Box(graph.Nodes[id])), 12));

        double step =
            _settings.Number("layout.placement.columnStep");

        // One column step past the rightmost existing X; with nothing positioned it becomes -step
        // + step = 0.
        double right =
            positioned.Select(id =>
                    RavenLayoutGraph.Point(graph.Nodes[id])!.Value.X)
                .DefaultIfEmpty(-step)
                .Max() + step;

        // Topmost existing Y, or 0 when nothing is positioned.
        double top =
            positioned.Select(id =>
                    RavenLayoutGraph.Point(graph.Nodes[id])!.Value.Y)
                .DefaultIfEmpty(0)
                .Min();

        var placed = new List<string>();

        while (missing.Count > 0)
        {
            // Picks the node with the most distinct positioned neighbours first (the count is
            // negated for ascending order), then the lowest rank, then graph order.
            string id = missing
                .OrderBy(n =>
                    -(graph.Incoming[n].Union(graph.Outgoing[n])
                        .Count(positioned.Contains)))
                .ThenBy(n => ranks[n])
                .ThenBy(n => graph.Order[n])
                .First();

            JObject node = graph.Nodes[id];

            // Only neighbours already on the canvas count, in graph order, so medians and extremes
            // are repeatable.
            List<string> incomingIds = graph.Incoming[id]
                .Where(positioned.Contains)
                .OrderBy(n => graph.Order[n]).ToList();

            List<string> outgoingIds = graph.Outgoing[id]
                .Where(positioned.Contains)
                .OrderBy(n => graph.Order[n]).ToList();

            JObject geometry = node["Geometry"] as JObject ?? [];

            // Width falls back to 64; height is estimated from port rows, so 3 inputs and 2
            // outputs give 16 + 15*3 = 61 and no ports give 31.
            double width =
                RavenLayoutGraph.Number(geometry["W"])
                ?? 64;

            int inputCount = RavenLayoutGraph.Objects(node["Inputs"]).Count();
            int outputCount = RavenLayoutGraph.Objects(node["Outputs"]).Count();

            double height =
                RavenLayoutGraph.Number(geometry["H"])
                ?? Math.Max(20, 16 + 15 * Math.Max(
                    1,
                    Math.Max(inputCount, outputCount)));

            // Boxes of all positioned nodes at this moment; a node without a box is not an
            // obstacle.
            var obstacles = positioned
                .Select(n => RavenLayoutGraph.Box(graph.Nodes[n]))
                .Where(b => b is not null)
                .Select(b => b!.Value)
                .ToList();

            // Group frames of the node's own groups and its wired neighbours' groups may be
            // entered; every other group's frame becomes a keep-out area.
            var allowed = new HashSet<string>(RavenLayoutGraph.Ids(node["Groups"]));

            foreach (string n in incomingIds.Concat(outgoingIds))
                allowed.UnionWith(RavenLayoutGraph.Ids(graph.Nodes[n]["Groups"]));

            var keepOut = groups
                .Where(p => !allowed.Contains(p.Key) && p.Value is not null)
                .Select(p => p.Value!.Value)
                .ToList();

            // Upstream nodes contribute their first output anchor and downstream nodes their first
            // input anchor.
            var incoming = incomingIds
                .Select(n => RavenCanvasPlacement.Port(graph.Nodes[n], false))
                .Where(p => p is not null).Select(p => p!.Value).ToList();

            var outgoing = outgoingIds
                .Select(n => RavenCanvasPlacement.Port(graph.Nodes[n], true))
                .Where(p => p is not null).Select(p => p!.Value).ToList();

            var incomingRights = incomingIds
                .Select(n => RavenLayoutGraph.Box(graph.Nodes[n]))
                .Where(b => b is not null).Select(b => b!.Value.Right).ToList();

            var outgoingLefts = outgoingIds
                .Select(n => RavenLayoutGraph.Box(graph.Nodes[n]))
                .Where(b => b is not null).Select(b => b!.Value.X).ToList();

            // Centres the node between neighbours when the gap fits width plus two Horizontal
            // margins. Otherwise it goes right of upstream, then left of downstream, then right of
            // everything, then rank*step. Example: rights 100, lefts 300, width 64, Horizontal 20
            // gives x = (100+300-64)/2 = 168.
            double x =
                incomingRights.Count > 0 && outgoingLefts.Count > 0 &&
                outgoingLefts.Min() - incomingRights.Max() >= width + 2 * Horizontal
                    ? (incomingRights.Max() + outgoingLefts.Min() - width) / 2
                    : incomingRights.Count > 0
                        ? incomingRights.Max() + Horizontal
                        : outgoingLefts.Count > 0
                            ? outgoingLefts.Min() - Horizontal - width
                            : positioned.Count > 0
                                ? right
                                : ranks[id] * step;

            // Upstream wires decide the vertical target when there are any; otherwise downstream
            // wires do.
            var wired = incoming.Count > 0 ? incoming : outgoing;

            // Aligns the node's first input port, or its middle when it has no inputs, with the
            // median Y of the wired anchors.
            double idealY = wired.Count > 0
                ? Median(wired.Select(p => p.Y), 0) -
                  (inputCount > 0 ? PortOffset(node, true, 0, height).Y : height / 2)
                : positioned.Count > 0 ? top : 0;

            // Snaps x to the median left edge of boxes within snapTolerance horizontally and 400
            // vertically, so nodes line up in existing columns.
            List<double> fixedX = obstacles
                .Where(b => Math.Abs(b.X - x) <= _settings.Number("layout.placement.snapTolerance") && Math.Abs(b.Y - idealY) <= 400).Select(b => b.X)
                .OrderBy(v => v).ToList();

            if (fixedX.Count > 0)
                x = fixedX[fixedX.Count / 2];

            // A candidate is free when its Gap-expanded box touches no obstacle, its plain box
            // avoids every keep-out frame, and the authority does not lock its centre point.
            bool Free(CanvasRect box) =>
                !obstacles.Any(b => box.Expand(Gap).Intersects(b)) &&
                !keepOut.Any(b => box.Intersects(b)) &&
                !authority.PointLocked(box.X + width / 2, box.Y + height / 2);

            // Vertical search step; at least 26 so small nodes still move meaningfully.
            double stride = Math.Max(height + Gap, 26);
            CanvasRect? result = null;
            (int Hits, double Lift)? bestResult = null;

            // Offsets alternate around idealY: 0, +1, -1, +2, -2 strides up to ±6, so offset 12
            // gives (13/2)*stride*-1 = -6 strides.
            for (int offset = 0; offset < 13; offset++)
            {
                double sign = offset == 0 ? 0 : (offset % 2 == 0 ? -1 : 1);
                double lift = offset == 0
                    ? 0
                    : ((offset + 1) / 2) * stride * sign;

                var candidate = new CanvasRect(x, idealY + lift,
                    x + width, idealY + lift + height);

                if (Free(candidate))
                {
                    // Port heights of the candidate, used as wire endpoints for the crossing
                    // count.
                    double inY = candidate.Y + (inputCount > 0
                        ? PortOffset(node, true, 0, height).Y : height / 2);
                    double outY = candidate.Y + (outputCount > 0
                        ? PortOffset(node, false, 0, height).Y : height / 2);

                    // Counts obstacles crossed by wires from upstream anchors to the left edge and
                    // from the right edge to downstream anchors; shrinking each box by 2 keeps
                    // grazing wires from counting.
                    int hits =
                        incoming.Sum(p => obstacles.Count(
                            b => SegmentHitsBox(p.X, p.Y,
                                candidate.X, inY, b.Expand(-2)))) +
                        outgoing.Sum(p => obstacles.Count(
                            b => SegmentHitsBox(candidate.Right, outY,
                                p.X, p.Y, b.Expand(-2))));

                    (int Hits, double Lift) found = (hits, Math.Abs(lift));
                    // Tuple order prefers fewer crossings, then a smaller absolute lift; a
                    // crossing-free spot at the ideal height ends the search at once.
                    if (bestResult is null || found.CompareTo(bestResult.Value) < 0)
                    {
                        bestResult = found;
                        result = candidate;
                        if (found is { Hits: 0, Lift: 0 })
                            break;
                    }
                }
            }

            // When no offset was free, the search steps downward by stride up to 200 times and
            // then takes the last attempt.
            if (result is null)
            {
                double attempt = idealY;
                for (int i = 0; i < 200 &&
                    !Free(new CanvasRect(x, attempt, x + width, attempt + height));
                    i++)
                    attempt += stride;

                result = new CanvasRect(x, attempt, x + width, attempt + height);
            }

            // Turns the box corner into the stored point using the pivot offsets; without them the
            // stored point is the box centre, corner plus half the size.
            RavenLayoutGraph.SetPoint(node,
                result.Value.X - (RavenLayoutGraph.Number(geometry["PivotDX"]) ?? -width / 2),
                result.Value.Y - (RavenLayoutGraph.Number(geometry["PivotDY"]) ?? -height / 2));
            positioned.Add(id);
            placed.Add(id);
            missing.Remove(id);
        }

        // placedIDs lists at most 50 ids, while nodesPlaced gives the full count.
        return new JObject
        {
            ["applied"] = true,
            ["mode"] = "incremental",
            ["nodesPlaced"] = placed.Count,
            ["placedIDs"] = new JArray(placed.Take(50).Select(
                id => graph.Nodes[id]["ID"]!.DeepClone())),
            ["existingNodesMoved"] = 0,
            ["xYConverted"] = converted,
            ["existingPositionsRestored"] = restored
        };
    }

    /// <summary>Pack assigned components into their workspace rooms.</summary>
    /// <returns>Overflow suggestions when a room is too small; otherwise empty.</returns>
    internal JArray FitWorkspaceBlocks(
        JObject canvas,
        JObject existing,
        JArray zones,
        IEnumerable<string>? allowed = null)
    {
        // The earlier graph decides which nodes are locked and which room each existing node
        // belonged to; positions are changed only in canvas.
        var before = new RavenLayoutGraph(existing);
        var graph = new RavenLayoutGraph(canvas);
        var authority = new RavenCanvasAuthority(zones, before);
        List<JObject> workspaces = authority.Workspaces;

        if (workspaces.Count == 0)
            return new JArray();

        // Copy kept so an overflow can return canvas to its state at entry, undoing moves already
        // made for earlier rooms.
        var snapshot = (JObject)canvas.DeepClone();
        // Undirected neighbour sets built from the consumer map, used by the walk below.
        var adjacency = graph.Nodes.Keys.ToDictionary(id => id, _ => new HashSet<string>());
        foreach (var wire in graph.Consumers)
            foreach (string consumer in wire.Value)
            {
                adjacency[wire.Key].Add(consumer);
                adjacency[consumer].Add(wire.Key);
            }

        // Locked nodes, plus every earlier node outside allowed when that list is given, keep
        // their positions.
        var anchored = authority.LockedNodes(before);
        if (allowed is not null)
            anchored.UnionWith(before.Nodes.Keys.Except(allowed));

        // Maps each movable node to the index of its destination workspace.
        var assignments = new Dictionary<string, int>();
        foreach (var p in graph.Nodes)
        {
            string id = p.Key;
            JObject node = p.Value;
            if (anchored.Contains(id))
                continue;

            var preferred = new List<int>();

            // An existing node prefers the rooms that held its earlier box.
            if (before.Nodes.TryGetValue(id, out JObject? old))
            {
                for (int i = 0; i < workspaces.Count; i++)
                {
                    CanvasRect room = CanvasRect.From(workspaces[i]["rect"])!.Value;
                    if (room.Contains(RavenLayoutGraph.Box(old)))
                        preferred.Add(i);
                }
            }
            else
            {
                // A new node is assigned only when authority.Within holds for its box or
                // BoundaryDoor returns false.
                if (authority.Within(RavenLayoutGraph.Box(node))
                    || !authority.BoundaryDoor(node, graph))
                {
                    // Members of every group containing this node, itself included; rooms holding
                    // any of their earlier boxes are preferred.
                    HashSet<string> peers = new(graph.Members.Values
                        .Where(m => m.Contains(id))
                        .SelectMany(m => m));
                    for (int i = 0; i < workspaces.Count; i++)
                    {
                        CanvasRect room = CanvasRect.From(workspaces[i]["rect"])!.Value;
                        if (peers.Any(m =>
                                before.Nodes.TryGetValue(m, out JObject? mate) &&
                                room.Contains(RavenLayoutGraph.Box(mate))))
                        {
                            preferred.Add(i);
                        }
                    }

                    // Failing that, rooms that already contain the node's current box.
                    if (preferred.Count == 0)
                        for (int i = 0; i < workspaces.Count; i++)
                        {
                            CanvasRect room = CanvasRect.From(workspaces[i]["rect"])!.Value;
                            if (room.Contains(RavenLayoutGraph.Box(node)))
                                preferred.Add(i);
                        }

                    if (preferred.Count == 0)
                    {
                        // Walk through new nodes to the first existing,
                        // unanchored neighbours and follow their rooms.
                        var downstream = new Stack<string>();
                        downstream.Push(id);
                        var seen = new HashSet<string>();
                        var anchors = new HashSet<string>();
                        // Depth-first walk through new nodes that stops at existing ones; only
                        // unanchored existing nodes become anchors.
                        while (downstream.Count > 0)
                        {
                            string current = downstream.Pop();
                            if (!seen.Add(current))
                                continue;
                            if (before.Nodes.ContainsKey(current))
                            {
                                if (!anchored.Contains(current))
                                    anchors.Add(current);
                            }
                            else
                                foreach (string consumer in adjacency[current])
                                    if (!seen.Contains(consumer))
                                        downstream.Push(consumer);
                        }

                        for (int i = 0; i < workspaces.Count; i++)
                        {
                            CanvasRect room = CanvasRect.From(workspaces[i]["rect"])!.Value;
                            if (anchors.Any(m => room.Contains(RavenLayoutGraph.Box(before.Nodes[m]))))
                                preferred.Add(i);
                        }
                    }
                }
            }

            // The lowest-indexed preferred room wins; nodes with no preference are not moved.
            if (preferred.Count > 0)
                assignments[id] = preferred[0];
        }

        int index = 0;
        while (index < workspaces.Count)
        {
            // Nodes assigned to this room; each room is packed in index order.
            var moving = new HashSet<string>(
                assignments.Where(p => p.Value == index).Select(p => p.Key));

            // Frames are recomputed per room because earlier rooms may already have shifted nodes.
            var frames = graph.Frames();
            var occupied = new HashSet<string>();
            var slots =
                new List<(HashSet<string> Ids, CanvasRect Box)>();

            // Largest groups first, ties by ordinal id. A group becomes one rigid slot only if all
            // its members move here, none is taken by an earlier group, and it has a frame.
            foreach (var (groupId, members) in graph.Members
                .OrderByDescending(p => p.Value.Count)
                .ThenBy(p => p.Key, StringComparer.Ordinal))
            {
                if (members.Count == 0 || !members.IsSubsetOf(moving) ||
                    members.Overlaps(occupied) ||
                    frames[groupId] is not CanvasRect current)
                {
                    continue;
                }

                slots.Add((members, current));
                occupied.UnionWith(members);
            }

            // Remaining movers become single-node slots in ordinal order; a node without a box is
            // skipped.
            foreach (string id in moving.Except(occupied)
                .OrderBy(n => n, StringComparer.Ordinal))
            {
                if (RavenLayoutGraph.Box(graph.Nodes[id]) is CanvasRect single)
                    slots.Add((new HashSet<string> { id }, single));
            }

            CanvasRect rect =
                CanvasRect.From(workspaces[index]["rect"])!.Value;

            // When every slot already lies inside the room, nothing in this room moves.
            if (!slots.All(s => rect.Contains(s.Box)))
            {
                // Non-moving nodes and locked zone rectangles block placement; placed slots are
                // appended as packing proceeds.
                var obstacles = graph.Nodes
                    .Where(p => !moving.Contains(p.Key))
                    .Select(p => RavenLayoutGraph.Box(p.Value))
                    .Concat(authority.Zones
                        .Where(z => z["mode"]?.ToString() == "locked")
                        .Select(z => CanvasRect.From(z["rect"])))
                    .Where(b => b.HasValue)
                    .Select(b => b!.Value).ToList();

                // Slots are packed left to right, top to bottom, with joined sorted ids as a final
                // tiebreak for a repeatable result.
                foreach (var slot in slots.OrderBy(b => b.Box.X).ThenBy(
                        b => b.Box.Y).ThenBy(
                        b => string.Join("\0", b.Ids.OrderBy(n => n, StringComparer.Ordinal)),
                        StringComparer.Ordinal))
                {
                    // Candidate corners are the room's inner corner and points Gap past each
                    // obstacle's right or bottom edge; they are rebuilt per slot because obstacles
                    // grow.
                    var columns = new SortedSet<double>(
                        obstacles.Select(b => b.Right + Gap)) { rect.X + Gap };
                    var rows = new SortedSet<double>(
                        obstacles.Select(b => b.Bottom + Gap)) { rect.Y + Gap };

                    (double X, double Y)? next = null;
                    // Rows are scanned top-down, then columns left to right, and the first fit
                    // wins.
                    foreach (double y in rows)
                    {
                        foreach (double x in columns)
                        {
                            var candidate =
                                new CanvasRect(x, y, x + slot.Box.Width, y + slot.Box.Height);
                            // The slot must stay Gap inside the room, and its Gap-expanded box
                            // must touch no obstacle.
                            if (x >= rect.X + Gap && y >= rect.Y + Gap &&
                                candidate.Right <= rect.Right - Gap &&
                                candidate.Bottom <= rect.Bottom - Gap &&
                                !obstacles.Any(
                                    b => candidate.Expand(Gap).Intersects(b)))
                            {
                                next = (x, y);
                                break;
                            }
                        }

                        if (next is not null)
                            break;
                    }

                    if (next is null)
                    {
                        // The suggestion keeps the room's origin and grows it to at least the
                        // union of all slots. Example: room (0,0)-(200,100) with a 300x80 union
                        // gives right 300 and bottom 100. If no growth results, it adds the slot
                        // height plus 2*Gap downward.
                        CanvasRect problem =
                            CanvasRect.Union(slots.Select(s => (CanvasRect?)s.Box), Gap)!.Value;
                        double right = Math.Max(rect.Right, rect.X + problem.Width);
                        double bottom = Math.Max(rect.Bottom, rect.Y + problem.Height);

                        if (right == rect.Right && bottom == rect.Bottom)
                            bottom += slot.Box.Height + 2 * Gap;

                        var suggested =
                            new CanvasRect(rect.X, rect.Y, right, bottom);

                        // Restore the original canvas before reporting the overflow.
                        canvas.RemoveAll();
                        foreach (var p in snapshot.Properties())
                            canvas[p.Name] = p.Value!.DeepClone();

                        // A single-element array describes the first room that overflowed; leftPx
                        // and topPx are 0 because the suggestion never moves its origin.
                        return
                        [
                            new JObject
                            {
                                ["zoneId"] =
                                    workspaces[index]["id"],
                                ["zone"] =
                                    workspaces[index]["label"] ?? workspaces[index]["id"],
                                ["suggestedRect"] = suggested.Json(),
                                ["wouldSwallowOutside"] =
                                    before.Nodes.Values.Count(
                                        n => suggested.Contains(
                                            RavenLayoutGraph.Box(n)) &&
                                            !rect.Contains(
                                                RavenLayoutGraph.Box(n))),
                                ["leftPx"] = 0,
                                ["topPx"] = 0,
                                ["rightPx"] = right - rect.Right,
                                ["bottomPx"] = bottom - rect.Bottom
                            }
                        ];
                    }

                    (double X, double Y) found = next.Value;
                    // Every member moves by the same delta, so a group keeps its internal layout.
                    foreach (string id in slot.Ids)
                    {
                        var p = RavenLayoutGraph.Point(graph.Nodes[id])!.Value;
                        RavenLayoutGraph.SetPoint(graph.Nodes[id],
                            p.X + found.X - slot.Box.X,
                            p.Y + found.Y - slot.Box.Y);
                    }

                    // The placed slot blocks later slots in the same room.
                    obstacles.Add(new CanvasRect(found.X, found.Y,
                        found.X + slot.Box.Width,
                        found.Y + slot.Box.Height));
                }
            }

            index++;
        }

        // An empty array means every room fit, and canvas keeps the new positions.
        return new JArray();
    }

    /// <summary>
    /// Places each target inside one chosen workspace and returns a summary; on failure it restores
    /// the targets' previous locations and reports an overflow.
    /// </summary>
    private JObject Workspace(
        RavenLayoutGraph graph,
        RavenLayoutGraph? previous,
        RavenCanvasAuthority authority,
        HashSet<string> targets,
        string? workspace)
    {
        // An empty workspace name matches every workspace; otherwise label or id must match,
        // ignoring case.
        List<JObject> matches = [.. authority.Workspaces.Where(z =>
            string.IsNullOrEmpty(workspace) ||
            string.Equals(z["label"]?.ToString(), workspace,
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(z["id"]?.ToString(), workspace,
                StringComparison.OrdinalIgnoreCase))];

        if (matches.Count == 0)
            throw new FormatException("no matching workspace: " + workspace);

        Dictionary<string, int> ranks = graph.Ranks();

        // Positioned non-target nodes; later targets are added as they are placed, so they act as
        // obstacles for the rest.
        var anchors = graph.Nodes
            .Where(p =>
                !targets.Contains(p.Key) &&
                RavenLayoutGraph.Point(p.Value) != null)
            .ToDictionary(p => p.Key, p => p.Value);

        // Wired neighbours of the targets plus the members of any group sharing a target.
        var related = new HashSet<string>(targets.SelectMany(id =>
            graph.Incoming[id].Union(graph.Outgoing[id])));
        foreach (var members in graph.Members.Values.Where(
            m => m.Overlaps(targets)))
        {
            related.UnionWith(members);
        }

        // The room holding the most related anchors is chosen; ties keep the first match, since
        // the sort is stable.
        JObject selected = matches.OrderByDescending(z =>
            anchors.Count(p =>
                related.Contains(p.Key) &&
                CanvasRect.From(z["rect"])!.Value.Contains(
                    RavenLayoutGraph.Box(p.Value))))
            .First();

        CanvasRect rect = CanvasRect.From(selected["rect"])!.Value;

        // Only locked zones and the chosen room constrain placement, so other workspaces do not
        // block it.
        var localZones = new RavenCanvasAuthority(
            new JArray(authority.Zones.Where(z =>
                z["mode"]?.ToString() == "locked")
                .Concat([selected])), previous ?? graph);

        // Saved so an overflow can undo locations set earlier in this call.
        var previousLocations = targets.ToDictionary(
            id => id,
            id => graph.Nodes[id]["CanvasLocation"]?.DeepClone());

        var placed = new List<string>();

        // Targets are placed by rank, then graph order, so upstream nodes settle first and guide
        // later ones.
        foreach (string id in targets.OrderBy(
            id => ranks[id],
            Comparer<int>.Default).ThenBy(
            id => graph.Order[id]))
        {
            JObject node = graph.Nodes[id];
            // A clone moved to the origin yields the footprint, the box's size and its offset from
            // the stored point.
            JObject probe =
                (JObject)node.DeepClone();

            RavenLayoutGraph.SetPoint(probe, 0, 0);

            CanvasRect footprint = RavenLayoutGraph.Box(probe)!.Value;

            double width = footprint.Width;
            double height = footprint.Height;

            // Deepest group nesting of this node widens the room margin.
            int groupDepth = graph.Members
                .Where(p => p.Value.Contains(id))
                .Select(p => 1 + graph.Descendants.Values.Count(
                    children => children.Contains(p.Key)))
                .DefaultIfEmpty(0)
                .Max();

            // Example: Gap 10 and depth 2 give a margin of 10 + 24 = 34.
            double margin = Gap + 12 * groupDepth;

            double left = rect.X + margin;
            double top = rect.Y + margin;
            // If the room is narrower or shorter than the node plus margins, no candidate passes
            // the range filter and the overflow path runs.
            double xmax = rect.Right - margin - width;
            double ymax = rect.Bottom - margin - height;

            List<CanvasRect> obstacles =
                [.. anchors.Values
                    .Select(RavenLayoutGraph.Box)
                    .Where(b => b != null)
                    .Select(b => b!.Value)];

            // Group frames that neither hold this node nor any other target.
            List<CanvasRect> frozen =
                [.. graph.Frames()
                    .Where(p =>
                        p.Value.HasValue &&
                        !graph.Members[p.Key].Contains(id) &&
                        !graph.Members[p.Key].Overlaps(targets))
                    .Select(p => p.Value!.Value)];

            // Positioned upstream nodes inside the room guide the ideal point.
            List<CanvasRect> predecessors =
                [.. graph.Incoming[id]
                    .Where(anchors.ContainsKey)
                    .Select(n => RavenLayoutGraph.Box(anchors[n]))
                    .Where(b => rect.Contains(b))
                    .Select(b => b!.Value)];

            // Ideal x sits Horizontal right of the rightmost predecessor, clamped to [left, xmax],
            // or left when there are none.
            double idealX = System.Math.Max(left, System.Math.Min(
                predecessors
                    .Select(b => b.Right + Horizontal)
                    .DefaultIfEmpty(left)
                    .Max(), xmax));

            // Ideal y is the median predecessor top, clamped to the room, or top when there are
            // none.
            double idealY = System.Math.Max(top, System.Math.Min(Median(predecessors.Select(b => b.Y), top), ymax));

            List<CanvasRect> busy =
                [.. obstacles.Concat(frozen)];

            List<CanvasRect> locked =
                [.. localZones.Zones
                    .Where(z => z["mode"]?.ToString() == "locked")
                    .Select(z => CanvasRect.From(z["rect"]))
                    .Where(r => r.HasValue)
                    .Select(r => r!.Value)];

            // Candidate coordinates are the room's inner corner, the ideal point, and points Gap
            // past each blocker's edge; the sets remove duplicates.
            var columns = new HashSet<double>(
                new[] { left, idealX }.Concat(busy.Concat(locked)
                    .Select(b => b.Right + Gap)));

            var rows = new HashSet<double>(
                new[] { top, idealY }.Concat(busy.Concat(locked)
                    .Select(b => b.Bottom + Gap)));

            (double X, double Y)? chosen = null;

            // Candidates within range are tried by Manhattan distance from the ideal point, ties
            // by y and then x.
            foreach ((double x, double y) in
                from x in columns
                where x >= left && x <= xmax
                from y in rows
                where y >= top && y <= ymax
                orderby System.Math.Abs(x - idealX) +
                        System.Math.Abs(y - idealY) ascending, y, x
                select (x, y))
            {
                var box = new CanvasRect(x, y, x + width, y + height);

                // A spot must be allowed by the local authority, keep Gap clear of anchors, and
                // not overlap frozen frames at all.
                bool insideAuthority =
                    localZones.PlacementAllowed(box);

                bool hitsExisting = obstacles.Any(b =>
                    box.Expand(Gap).Intersects(b));

                bool hitsFrozenFrame = frozen.Any(
                    f => box.Intersects(f));

                if (insideAuthority && !hitsExisting && !hitsFrozenFrame)
                {
                    chosen = (x, y);
                    break;
                }
            }

            if (chosen is null)
            {
                // Undo every target's location before reporting the overflow.
                foreach (var (key, location) in previousLocations)
                {
                    // A target with no earlier location loses the one set in this call.
                    if (location is JObject point && point.HasValues)
                        graph.Nodes[key]["CanvasLocation"] = point.DeepClone();
                    else
                        graph.Nodes[key].Remove("CanvasLocation");
                }

                // Suggests a room wide enough for the node plus two margins and taller by the same
                // amount.
                var suggested = new CanvasRect(
                    rect.X,
                    rect.Y,
                    System.Math.Max(rect.Right, rect.X + width + 2 * margin),
                    rect.Bottom + height + 2 * margin);

                return new JObject
                {
                    ["applied"] = false,
                    ["mode"] = "workspace",
                    ["blocked"] = true,
                    ["error"] =
                        "No legal room inside the workspace; enlarge it or free space.",
                    ["workspaceOverflow"] =
                        new JArray(new JObject
                        {
                            ["zoneId"] =
                                selected["id"],
                            ["zone"] =
                                selected["label"]
                                ?? selected["id"],
                            ["node"] =
                                node["ID"]!.DeepClone(),
                            ["suggestedRect"] =
                                suggested.Json(),
                            ["wouldSwallowOutside"] =
                                previous != null
                                    ? previous.Nodes.Values.Count(
                                        n =>
                                            suggested.Contains(
                                                RavenLayoutGraph.Box(n)) &&
                                            !rect.Contains(
                                                RavenLayoutGraph.Box(n)))
                                    : 0
                        })
                };
            }

            // Subtracting the footprint offset makes the node's box corner land exactly on the
            // chosen spot.
            RavenLayoutGraph.SetPoint(node, chosen.Value.X - footprint.X,
                chosen.Value.Y - footprint.Y);
            anchors[id] = node;
            placed.Add(id);
        }

        return new JObject
        {
            ["applied"] = placed.Count > 0,
            ["mode"] = "workspace",
            ["workspace"] =
                selected["label"] ?? selected["id"],
            ["nodesPlaced"] = placed.Count,
            ["placedIDs"] = new JArray(
                placed.Select(id => graph.Nodes[id]["ID"]!.DeepClone())),
            ["existingNodesMoved"] = 0
        };
    }
}
