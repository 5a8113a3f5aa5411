/*
 * Plans and applies chains of relay boxes that shorten long wires in a node graph described as
 * JSON. Compute reads an inspection document (objects with bounds, inputs, outputs and sources)
 * and laid-out node positions. It finds outputs whose wires run far to the right and places
 * fixed-height relays in free space along the way, returning a plan with "create", "rewires" and
 * "highways" statistics. Materialise takes such a plan and applies it to a deep clone of the
 * inspection: it adds synthetic relay objects, repoints and hides inputs, and returns node copies
 * at the planned positions.
 */
namespace Raven.Core.Services;

using System.Text.RegularExpressions;

using Newtonsoft.Json.Linq;

internal static class RavenCleanupRelays
{
    /// <summary>
    /// Used for relay bounds and pivots, for the vertical offset ladder and for the clearance
    /// rectangles in Clear.
    /// </summary>
    internal const double Height = 20;

    /// <summary>
    /// Low surrogates are skipped so a surrogate pair counts as one character. Four characters give
    /// 4*5.43+13 = 34.7, raised to the 50 minimum; ten give 67.3.
    /// </summary>
    internal static double Width(string nick) =>
        Math.Max(50, nick.Count(c => !char.IsLowSurrogate(c)) * 5.43 + 13);

    /// <summary>
    /// The index becomes eight lowercase hex digits, so 26 gives
    /// "0000001a-0000-4000-8000-000000000000"; the counter restarts for each Compute call.
    /// </summary>
    internal static string GuidFor(int index) => $"{index:x8}-0000-4000-8000-000000000000";

    /// <summary>
    /// Only a JSON boolean true counts; a missing key or the string "true" gives false.
    /// </summary>
    internal static bool Flag(JObject o, string key) =>
        o[key] is { Type: JTokenType.Boolean } && o[key]!.Value<bool>();

    internal static string Nick(JObject o) => Nonempty(o["nickName"]) ?? Nonempty(o["name"]) ?? "relay";

    /// <summary>
    /// Returns null both for a missing token and for one whose text form is empty, so Nick falls
    /// through to the next candidate.
    /// </summary>
    internal static string? Nonempty(JToken? token) =>
        string.IsNullOrEmpty(token?.ToString()) ? null : token!.ToString();

    /// <summary>
    /// Resolves an output id to its owner's nick, or "relay" when the id or its owner is unknown.
    /// When the owner has several outputs, the matching output's nickname is appended, giving for
    /// example "Split (A)".
    /// </summary>
    internal static string PortNick(IReadOnlyDictionary<string, JObject> objects, IReadOnlyDictionary<string, string> owners, string port)
    {
        if (!owners.TryGetValue(port, out var owner) || !objects.TryGetValue(owner, out var o))
            return "relay";
        var nick = Nick(o);
        var parameters = RavenCleanupGroups.Objects(o["outputs"]).ToList();
        if (parameters.Count > 1)
        {
            var param = parameters.FirstOrDefault(p => p["instanceGuid"]?.ToString() == port);
            if (param is not null && Nonempty(param["nickName"]) is { } name)
                nick += $" ({name})";
        }
        return nick;
    }

    /// <summary>
    /// The port pivot y, or the bounds centre when there is no port or pivot, is turned into an
    /// offset from the bounds top and added to the laid-out Y. Bounds y 100 with height 40 gives
    /// offset 20, and a node at Y 300 gives 320; an object missing from positions throws.
    /// </summary>
    internal static double PortY(JObject o, JObject? port, IReadOnlyDictionary<string, CleanupNode> positions)
    {
        var b = (JObject)o["bounds"]!;
        var pivotY = port?["pivot"]?["y"]?.Value<double>();
        return (pivotY ?? (b["y"]!.Value<double>() + b["height"]!.Value<double>() / 2))
            - b["y"]!.Value<double>() + positions[((string)o["instanceGuid"]!)].Y;
    }

    /// <summary>
    /// The keys match what Materialise reads back; group and role are written only when role is
    /// non-null, so a group without a role is dropped.
    /// </summary>
    internal static JObject Create(string id, string nick, string source, double x, double y, double width,
        string? group = null, string? role = null)
    {
        var o = new JObject { ["kind"] = "relay", ["guid"] = id, ["nick"] = nick, ["source_guid"] = source, ["x"] = x, ["y"] = y, ["w"] = width };
        if (role is not null) { o["group"] = group; o["role"] = role; }
        return o;
    }

    internal static (JObject, Dictionary<string, CleanupNode>) Materialise(JObject inspection, JObject plan)
    {
        // Works on a deep clone, so the caller's inspection is left unchanged.
        var objects = RavenCleanupGroups.Index((JObject)inspection.DeepClone());

        // Each relay becomes an object with one input fed by source_guid (pivot on the left edge,
        // mid-height) and one output whose instanceGuid equals the relay id (pivot on the right
        // edge). Rewired inputs can therefore name the relay id as their source.
        foreach (var c in RavenCleanupGroups.Objects(plan["create"]).Where(c => (string?)c["kind"] == "relay"))
        {
            var id = ((string)c["guid"]!);
            var x = c["x"]!.Value<double>(); var y = c["y"]!.Value<double>(); var w = c["w"]!.Value<double>();
            objects[id] = new JObject
            {
                ["instanceGuid"] = id, ["index"] = id, ["name"] = "Relay", ["nickName"] = c["nick"]!.DeepClone(),
                ["objectTypeName"] = "Relay",
                ["bounds"] = new JObject { ["x"] = x, ["y"] = y, ["width"] = w, ["height"] = Height },
                ["pivot"] = new JObject { ["x"] = x + w / 2, ["y"] = y + Height / 2 },
                ["inputs"] = new JArray(new JObject
                {
                    ["index"] = "0", ["name"] = "Relay", ["nickName"] = "Relay",
                    ["sources"] = new JArray(c["source_guid"]!.DeepClone()),
                    ["pivot"] = new JObject { ["x"] = x, ["y"] = y + Height / 2 },
                }),
                ["outputs"] = new JArray(new JObject
                {
                    ["index"] = "0", ["name"] = "Relay", ["nickName"] = "Relay", ["instanceGuid"] = id,
                    ["pivot"] = new JObject { ["x"] = x + w, ["y"] = y + Height / 2 },
                }),
                ["memberIds"] = new JArray(),
            };
        }

        // Each rewire is [consumer, old source, new source]; every input of the consumer has that
        // source replaced, and entries naming an unknown consumer are skipped.
        foreach (var rewire in (plan["rewires"] as JArray ?? []).OfType<JArray>())
        {
            if (objects.TryGetValue(((string)rewire[0]!), out var o))
                foreach (var p in RavenCleanupGroups.Objects(o["inputs"]))
                    p["sources"] = new JArray(RavenCleanupGroups.Ids(p["sources"])
                        .Select(s => s == ((string)rewire[1]!) ? ((string)rewire[2]).ToString() : s));
        }
        // Each entry is [consumer, source]; only the first input listing that source is marked
        // hidden.
        foreach (var h in (plan["hidden"] as JArray ?? []).OfType<JArray>())
        {
            if (objects.TryGetValue(((string)h[0]!), out var o))
                foreach (var p in RavenCleanupGroups.Objects(o["inputs"]))
                    if (RavenCleanupGroups.Ids(p["sources"]).Contains(((string)h[1]!)))
                    {
                        p["wireDisplay"] = "hidden";
                        break;
                    }
        }

        var combined = new JObject { ["objects"] = new JArray(objects.Values) };
        var graph = new RavenCleanupGraph(combined);
        var materialised = new Dictionary<string, CleanupNode>();
        // Positions are kept only for ids the rebuilt graph knows, and each is applied to a copy
        // of that node.
        foreach (var p in (plan["positions"] as JObject ?? new JObject()).Properties())
        {
            if (graph.Nodes.TryGetValue(p.Name, out var n))
            {
                var copy = n.Copy();
                copy.X = p.Value["x"]!.Value<double>();
                copy.Y = p.Value["y"]!.Value<double>();
                materialised[p.Name] = copy;
            }
        }
        // Relays keep the coordinates the graph derives from their synthetic bounds; indexing
        // assumes each created relay produced a node.
        foreach (var c in RavenCleanupGroups.Objects(plan["create"]).Where(c => (string?)c["kind"] == "relay"))
            materialised[((string)c["guid"]!)] = graph.Nodes[((string)c["guid"]!)].Copy();
        return (combined, materialised);
    }

    /// <summary>
    /// Route long (source -> consumer) wires through chains of Relay boxes, emitting the
    /// Relay boxes and the re-based input sources.
    /// </summary>
    internal static JObject Compute(JObject inspection, Dictionary<string, CleanupNode> positions,
        double? relaySpan, Dictionary<string, string>? groupOf = null)
    {
        var create = new JArray();
        var rewires = new JArray();
        var result = new JObject { ["create"] = create, ["rewires"] = rewires };
        // With no span, create and rewires are still returned empty, so the plan stays well
        // formed.
        if (relaySpan is null)
        {
            result["highways"] = new JObject { ["disabled"] = true };
            return result;
        }

        var objects = RavenCleanupGroups.Index(inspection);
        var owners = RavenCleanupGroups.Owners(objects);

        // Maps each output id to its owner and its Y offset from the owner's top. An object's own
        // guid also maps to itself at half height unless an output already uses that id, so
        // sources naming an object directly still resolve.
        var outputs = new Dictionary<string, (string Owner, double Y)>();
        foreach (var (guid, o) in objects)
        {
            if (o["bounds"] is not JObject b) continue;
            foreach (var p in RavenCleanupGroups.Objects(o["outputs"]))
                outputs[((string)p["instanceGuid"]!)] = (guid,
                    (p["pivot"]?["y"]?.Value<double>() ?? (b["y"]!.Value<double>() + b["height"]!.Value<double>() / 2))
                    - b["y"]!.Value<double>());
            if (!outputs.ContainsKey(guid)) outputs[guid] = (guid, b["height"]!.Value<double>() / 2);
        }

        // Node boxes carry their id so Clear can ignore the wire's own endpoints; boxes tagged
        // null are never ignored.
        var boxes = new List<(CanvasRect Box, string? Ignore)>(positions.Select(p => (p.Value.Box, (string?)p.Key)));
        var edges = new List<(string Param, Edge E)>();
        foreach (var (targetId, objectJson) in objects.Where(p => positions.ContainsKey(p.Key)))
        {
            if (objectJson["bounds"] is not JObject b) continue;
            foreach (var p in RavenCleanupGroups.Objects(objectJson["inputs"]))
            {
                var pivotY = (p["pivot"]?["y"]?.Value<double>() ?? (b["y"]!.Value<double>() + b["height"]!.Value<double>() / 2)) - b["y"]!.Value<double>();
                foreach (var s in RavenCleanupGroups.Ids(p["sources"]))
                {
                    if (!outputs.TryGetValue(s, out var op) || !positions.ContainsKey(op.Owner)) continue;
                    var src = positions[op.Owner];
                    var target = positions[targetId];
                    var ty = target.Y + pivotY;
                    edges.Add((s, new Edge(op.Owner, op.Y, targetId, pivotY)));
                    // A near-horizontal wire (ends within 2 units vertically) adds a 4-unit strip
                    // across its gap as an obstacle, so relays are not dropped onto it.
                    if (Math.Abs(src.Y + op.Y - ty) < 2)
                        boxes.Add((new CanvasRect(Math.Min(src.X + src.W, target.X), ty - 2, Math.Max(src.X + src.W, target.X), ty + 2), null));
                }
            }
        }

        var indegree = new HashSet<string>(edges.Where(e => e.E.Source != e.E.Target).Select(e => e.E.Target));
        var consumers = edges.Where(e => e.E.Source != e.E.Target).GroupBy(e => e.E.Source)
            .ToDictionary(g => g.Key, g => new HashSet<string>(g.Select(e => e.E.Target)));

        // A satellite has no incoming edge and exactly one distinct consumer (self-loops are
        // ignored); satellites are left out of column detection.
        bool Satellite(string g) => !indegree.Contains(g) && consumers.TryGetValue(g, out var c) && c.Count == 1;
        var satellites = new HashSet<string>(objects.Keys.Where(Satellite));
        var groups = new List<List<double>>();
        // Sorted X values join the current group while within 50 of its last member, so 0, 30, 70,
        // 200 form {0, 30, 70} (mean 33.3) and {200}.
        foreach (var x in positions.Where(p => !satellites.Contains(p.Key)).Select(p => p.Value.X).OrderBy(x => x))
        {
            if (groups.Count > 0 && x - groups[^1].Last() < 50) groups[^1].Add(x);
            else groups.Add([x]);
        }
        var columns = groups.Select(c => RavenLayoutNumbers.Sum(c, null) / c.Count).ToList();
        var gaps = columns.Skip(1).Select((x, i) => x - columns[i]).OrderBy(x => x).ToList();
        // Pitch is the median gap between adjacent columns, or 120 with fewer than two columns.
        // Gaps 100, 140, 160 give 140; gaps 100 and 160 give 130.
        var pitch = gaps.Count == 0 ? 120 : gaps.Count % 2 == 1 ? gaps[gaps.Count / 2] : (gaps[gaps.Count / 2 - 1] + gaps[gaps.Count / 2]) / 2;

        bool Relay(string g) =>
            Flag(objects[g], "passthrough")
            || ((string?)objects[g]["objectTypeGuid"]) == "8ec86459-bf01-4409-baee-174d0d2b13d0" && (((string?)objects[g]["description"]) ?? "").Contains("ghxcleaner:relay");
        string? Group(string g) => groupOf is not null && groupOf.TryGetValue(g, out var v) ? v : null;
        var served = new HashSet<string>();
        var direct = new Dictionary<string, List<Edge>>();
        var fanout = new Dictionary<string, HashSet<string>>();
        var all = new Dictionary<string, List<Edge>>();
        // With groupOf set, edges between different groups are skipped, and two ungrouped ends
        // both map to null and match. A parameter already feeding a relay is marked served and
        // never rerouted, and edges leaving relays are ignored. "all" keeps positive spans and
        // "direct" keeps spans above relaySpan.
        foreach (var (param, edge) in edges)
        {
            if (groupOf is not null && Group(edge.Source) != Group(edge.Target)) continue;
            if (Relay(edge.Target)) { served.Add(param); continue; }
            if (Relay(edge.Source)) continue;
            if (!fanout.ContainsKey(param)) fanout[param] = new HashSet<string>();
            fanout[param].Add(edge.Target);
            var span = positions[edge.Target].X - (positions[edge.Source].X + positions[edge.Source].W);
            if (span > 0)
            {
                if (!all.ContainsKey(param)) all[param] = new List<Edge>();
                all[param].Add(edge);
            }
            if (span > relaySpan.Value)
            {
                if (!direct.ContainsKey(param)) direct[param] = new List<Edge>();
                direct[param].Add(edge);
            }
        }

        var graphWidth = positions.Count == 0 ? 0.0
            : positions.Values.Max(n => n.X + n.W) - positions.Values.Min(n => n.X);
        // With relaySpan 300 and a graph 2000 wide, the threshold is 500.
        var threshold = Math.Max(relaySpan.Value, 0.25 * graphWidth);

        var candidates = direct
            .Where(p => !served.Contains(p.Key))
            .ToDictionary(p => p.Key, p => p.Value);
        var candidateCount = candidates.Count;
        // Survivors have at least three consumers or a direct span above the threshold. Each then
        // switches to all its positive-span edges, so nearer consumers can join the highway too.
        candidates = candidates
            .Where(p => fanout[p.Key].Count >= 3
                || p.Value.Max(e => positions[e.Target].X - (positions[e.Source].X + positions[e.Source].W)) > threshold)
            .ToDictionary(p => p.Key, p => all.TryGetValue(p.Key, out var reached) && reached.Count > 0 ? reached : p.Value);
        var steeper = 0;
        var gated = candidateCount - candidates.Count;

        // The offsets are tried in the order 0, -20, 20, -40, 40 and so on up to ±100, so rows
        // nearest the input win.
        var verticalOffsets = new List<double> { 0 };
        foreach (var k in new[] { Height, 2 * Height, 3 * Height, 4 * Height, 5 * Height }) { verticalOffsets.Add(-k); verticalOffsets.Add(k); }
        int begins = 0, drops = 0;
        var relayIndex = 0;
        // Parameters with the shortest reach go first, with ties broken by source X. Placed relays
        // become obstacles, so earlier highways claim space first.
        foreach (var (param, paramEdges) in candidates
            .OrderBy(p => p.Value.Max(e => positions[e.Target].X) - positions[outputs[p.Key].Owner].X)
            .ThenBy(p => positions[outputs[p.Key].Owner].X))
        {
            var sourceName = paramEdges[0].Source;
            var source = positions[sourceName];
            var right = source.X + source.W;
            var sourceY = source.Y + paramEdges[0].SourceY;
            var ordered = paramEdges.OrderBy(e => positions[e.Target].X).ToList();

            // The first relay sits on the source's own row, at the last column within
            // one pitch of the source's right edge.
            var nick = PortNick(objects, owners, param);
            var width = Width(nick);
            var highway = new List<(double X, double Y, double W)>();
            var attached = new List<(string Consumer, int Column)>();
            var at = right;
            var atY = sourceY;

            var last = ordered.Max(e => positions[e.Target].X);
            var minimumRun = 3 * pitch;
            // A leading relay is placed only when the farthest consumer is at least three pitches
            // away. With right 200, pitch 120 and columns 180, 300, 420, cut is 300; it must also
            // leave 1.5 pitches before the last consumer. The -10 centres the 20-high box on the
            // port row.
            if (last - right >= minimumRun)
            {
                var first = columns.Where(x => x <= right + pitch).Select(x => (double?)x).LastOrDefault();
                var cut = first is null || first <= right + 14 ? right + 14 : first.Value;
                if (cut + width <= last - minimumRun / 2 && Clear(cut, cut + width, sourceY - 10, new HashSet<string> { sourceName }))
                {
                    highway.Add((cut, sourceY - 10, width));
                    at = cut + width;
                }
            }
            foreach (var e in ordered)
            {
                var target = positions[e.Target];
                var ty = target.Y + e.TargetY;
                var top = ty - 10;
                var maximumX = target.X - width - 8;
                var candidateColumns = columns.Where(x => x <= maximumX).OrderByDescending(x => x).ToList();
                // maximumX is tried first when no column lies within one unit of it, so a drop can
                // sit just 8 units left of the consumer.
                if (candidateColumns.Count == 0 || candidateColumns[0] < maximumX - 1) candidateColumns.Insert(0, maximumX);

                (double X, double Y)? point = null;
                foreach (var k in verticalOffsets)
                {
                    foreach (var column in candidateColumns)
                    {
                        // Columns are in descending order, so once one is not right of the
                        // previous relay, no later one can be.
                        if (column <= at) break;
                        var y = top + k;
                        var into = y + 10;
                        // Both the rise into the relay and the rise out to the input must stay
                        // within 1.05 per unit of run. With at 400, atY 300 and column 500, an
                        // entry at 390 passes (0.9), but one at 420 fails (1.2).
                        if (Math.Abs(into - atY) / Math.Max(1, column - at) > 1.05) continue;
                        if (Math.Abs(ty - into) / Math.Max(1, target.X - (column + width)) > 1.05) continue;
                        if (!Clear(column, column + width, y, new HashSet<string> { sourceName, e.Target })) continue;
                        point = (column, y);
                        break;
                    }
                    if (point is not null) break;
                }
                // A consumer with no clear spot keeps its original wire.
                if (point is null) continue;
                highway.Add((point.Value.X, point.Value.Y, width));
                attached.Add((e.Target, highway.Count - 1));
                at = point.Value.X + width;
                atY = point.Value.Y + 10;
            }
            // A highway with only a leading relay but no consumer attached is discarded as well.
            if (highway.Count == 0 || attached.Count == 0) { steeper++; continue; }

            var lastId = param;
            var boxIds = new List<string>();
            // Each relay is sourced from the previous one, starting at the parameter, and is added
            // to boxes so later highways avoid it.
            foreach (var (x, y, w) in highway)
            {
                var id = GuidFor(relayIndex++);
                create.Add(Create(id, nick, lastId, x, y, w));
                boxes.Add((new CanvasRect(x, y, x + w, y + Height), (string?)null));
                lastId = id;
                boxIds.Add(id);
            }
            foreach (var (consumer, column) in attached)
            {
                rewires.Add(new JArray(consumer, param, boxIds[column]));
            }
            begins++;
            // All relays except the first count as drops.
            drops += highway.Count - 1;
        }
        result["highways"] = new JObject
        {
            ["candidates"] = candidateCount, ["gated"] = gated, ["highways"] = candidates.Count - steeper,
            ["begins"] = begins, ["drops"] = drops, ["steeper"] = steeper, ["hw_min"] = Math.Round(threshold),
            ["graph_w"] = Math.Round(graphWidth),
        };
        return result;

        // Rejects any non-ignored box that overlaps the relay rectangle widened by 14 horizontally
        // and 10 vertically. As a local function it sees relays added earlier in the loop.
        bool Clear(double x, double end, double y, HashSet<string> ignore) => !boxes.Any(p =>
            (p.Ignore is null || !ignore.Contains(p.Ignore)) && p.Box.Right >= x - 14 && p.Box.X <= end + 14 && p.Box.Bottom >= y - 10 && p.Box.Y <= y + Height + 10);
    }

    /// <summary>
    /// SourceY and TargetY are offsets from their node's top, not canvas coordinates.
    /// </summary>
    private readonly struct Edge(string source, double sourceY, string target, double targetY)
    {
        internal readonly string Source = source;
        internal readonly string Target = target;
        internal readonly double SourceY = sourceY;
        internal readonly double TargetY = targetY;
    }
}
