/*
 * Reviews a cleanup plan after its relays are materialised, working on detached dictionaries of
 * nodes keyed by id that are built from JSON with Positions and written back with Json.
 * AfterRelays derives a vertical range for each node from its group's current span and passes it
 * to Straighten in cost mode, then writes the changed heights into the plan's positions and
 * created objects. Gate scores the original layout and the materialised one, and returns either
 * the plan or a new plan built from the original layout. Straighten is a greedy pass that moves
 * one node at a time and keeps a move only if the layout metrics do not get worse.
 */
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services;

/// Post-processing for a cleaned graph: straightens wires vertically and checks the cleaned
/// layout against the original on crossings, wire slope and frame overlaps. When the cleaned
/// layout scores worse, a tidied copy of the original layout is offered instead.
internal static class RavenCleanupQuality
{
    /// <summary>
    /// With sizes on, each node is written through its own Position(); with sizes off, only x and y
    /// are written, which is the form Gate uses for its fallback positions.
    /// </summary>
    internal static JObject Json(IReadOnlyDictionary<string, CleanupNode> positions, bool sizes = true)
        => new(positions.Select(p => new JProperty(p.Key, sizes
            ? p.Value.Position()
            : new JObject { ["x"] = p.Value.X, ["y"] = p.Value.Y })));

    /// <summary>
    /// Ids that the graph does not know are skipped, and a null object gives an empty result, so
    /// the output covers only nodes that are both placed and known.
    /// </summary>
    internal static Dictionary<string, CleanupNode> Positions(RavenCleanupGraph graph, JObject? json)
    {
        Dictionary<string, CleanupNode> result = [];
        foreach (JProperty property in (json ?? new JObject()).Properties())
        {
            if (!graph.Nodes.TryGetValue(property.Name, out CleanupNode? node)) continue;
            CleanupNode copy = node.Copy();
            copy.X = property.Value["x"]!.Value<double>();
            copy.Y = property.Value["y"]!.Value<double>();
            result[property.Name] = copy;
        }
        return result;
    }

    internal static Dictionary<string, CleanupNode> Straighten(RavenCleanupGraph graph,
        Dictionary<string, CleanupNode> positions, int rounds = 5, IEnumerable<string>? order = null,
        bool useCost = false,
        Dictionary<string, (double Low, double High)>? limits = null)
    {
        Dictionary<string, CleanupNode> result = RavenCleanupGroups.Copy(positions);
        // Nodes without an entry in limits always fit; otherwise Y must lie in [Low, High], with
        // 1e-6 of tolerance at each end.
        bool LimitsFit(string key) => limits is null || !limits.TryGetValue(key, out (double Low, double High) span)
            || span.Low - 1e-6 <= result[key].Y && result[key].Y <= span.High + 1e-6;
        int Overlapping(string key) => result.Count(p => p.Key != key && result[key].Box.Intersects(p.Value.Box));
        // Self-loops are dropped because moving the node shifts both ends equally and their vote
        // would never change; wires to unplaced nodes have no position to vote with.
        List<CleanupWire> wires = [.. graph.Wires.Where(w => w.Source != w.Target && result.ContainsKey(w.Source)
            && result.ContainsKey(w.Target))];
        Dictionary<string, List<CleanupWire>> incoming = wires.GroupBy(w => w.Target).ToDictionary(g => g.Key, g => g.ToList());
        Dictionary<string, List<CleanupWire>> outgoing = wires.GroupBy(w => w.Source).ToDictionary(g => g.Key, g => g.ToList());
        // These baselines describe the layout as last accepted: each kept move replaces them, so
        // later moves compete against the improved layout, not the input.
        int crossings = RavenCleanupMetrics.Crossings(result, wires);
        int backwardBudget = RavenCleanupMetrics.Backward(result, wires);
        double length = RavenCleanupMetrics.Length(result, wires);
        double cost = RavenCleanupMetrics.Cost(result, wires);
        List<string> original = [.. result.Keys];   // order of the input is the least arbitrary
        List<string> sequence = [.. order ?? original];
        for (int round = 0; round < rounds; round++)
        {
            bool movedAny = false;           // fixed point, not a fixed round count:
            foreach (string key in sequence) // scans to convergence, capped by `rounds`
            {
                CleanupNode node = result[key];
                Dictionary<double, int> votes = [];
                // Offsets are rounded to whole units so that near-equal pulls pool their votes:
                // 11.6 and 12.4 both count as 12.
                void Vote(double offset) { offset = Math.Round(offset); votes[offset] = votes.TryGetValue(offset, out int v) ? v + 1 : 1; }
                if (incoming.TryGetValue(key, out List<CleanupWire>? into))
                    foreach (CleanupWire w in into)
                        Vote(result[w.Source].Y + w.SourceY - (node.Y + w.TargetY));
                if (outgoing.TryGetValue(key, out List<CleanupWire>? away))
                    foreach (CleanupWire w in away)
                        Vote(result[w.Target].Y + w.TargetY - (node.Y + w.SourceY));
                if (votes.Count == 0) continue;
                // The offset with the most votes wins, which favours the value shared by most
                // wires over one that suits a single wire.
                double target = votes.OrderByDescending(p => p.Value).First().Key;
                // Because votes are whole numbers, this only skips an offset of zero, so a wire
                // that is already flat does not count as a move.
                if (Math.Abs(target) < 1.0) continue;
                double previous = node.Y;
                // Cost mode compares the overlap count of the whole layout; the other mode
                // compares only the boxes that touch this node.
                int before = useCost ? RavenCleanupMetrics.Overlaps(result) : Overlapping(key);
                node.Y += target;
                // Keep the node clear of its neighbours, recording who moved. The straightest
                // wire must never be bought by running it through another node.
                List<(string Key, double Old)> displaced = [];
                // Up to four passes push each intersecting node clear, leaving a 20-unit gap: node
                // at Y 100 with H 50 and neighbour at Y 120 gives a push of 50, to Y 170; a
                // neighbour at Y 80 with H 40 gets −40, to Y 40, ending 20 above.
                if (useCost)
                    for (int pushes = 0; pushes < 4; pushes++)
                    {
                        bool moved = false;
                        foreach (string other in original)
                            if (other != key && node.Box.Intersects(result[other].Box))
                            {
                                CleanupNode entry = result[other];
                                double push = entry.Y >= node.Y ? node.Y + node.H + 20 - entry.Y
                                    : -(entry.Y + entry.H + 20 - node.Y);
                                displaced.Add((other, entry.Y));
                                entry.Y += push;
                                moved = true;
                            }
                        if (!moved) break;
                    }
                int backward = RavenCleanupMetrics.Backward(result, wires);
                // Limits apply to every pushed neighbour as well, so a move that shoves anyone
                // outside its group's span is rejected.
                bool keep = LimitsFit(key) && displaced.All(p => LimitsFit(p.Item1));
                double costAfter = cost;
                int crossAfter = crossings;
                double lengthAfter = length;
                // Cost mode demands a strict drop in cost of more than 1e-9, so equal-cost moves
                // are refused; the other mode accepts ties on crossings and length.
                if (keep && useCost)
                {
                    costAfter = RavenCleanupMetrics.Cost(result, wires);
                    // Cost is the objective, but never by paying for it with a backward
                    // wire or with overlaps.
                    keep = backward <= backwardBudget && RavenCleanupMetrics.Overlaps(result) <= before
                        && costAfter < cost - 1e-9;
                }
                else if (keep)
                {
                    crossAfter = RavenCleanupMetrics.Crossings(result, wires);
                    lengthAfter = RavenCleanupMetrics.Length(result, wires);
                    keep = backward <= backwardBudget && Overlapping(key) <= before
                        && crossAfter <= crossings && lengthAfter <= length + 1e-6;
                }
                if (keep)
                {
                    // A kept move can lower the backward-wire count, and the lower count then
                    // becomes the ceiling for later moves.
                    backwardBudget = backward;
                    cost = costAfter;
                    crossings = crossAfter;
                    length = lengthAfter;
                    movedAny = true;
                }
                else
                {
                    // On rejection the node returns to its previous Y and each recorded
                    // displacement is written back.
                    node.Y = previous;
                    foreach ((string other, double old) in displaced) result[other].Y = old;
                }
            }
            // A round in which no move is kept ends the loop before `rounds` is reached.
            if (!movedAny) break;
        }
        return result;
    }

    /// Cross-frame overlaps: pairs of groups whose member boxes intersect although neither
    /// group contains the other.
    internal static int FrameOverlaps(JObject inspection, JObject positions)
    {
        // Nodes that the positions object does not cover keep their inspection positions, so every
        // group box is built from a full set of nodes.
        RavenCleanupGraph graph = new(inspection);
        Dictionary<string, CleanupNode> moved = Positions(graph, positions);
        Dictionary<string, CleanupNode> all = graph.CopyNodes();
        foreach ((string key, CleanupNode node) in moved) all[key] = node;
        CleanupGroupTree tree = new(RavenCleanupGroups.Objects(inspection["groups"]));
        Dictionary<string, CanvasRect> boxes = [];
        foreach ((string key, JObject group) in tree.Groups)
        {
            // A group's box is the union of its placed members' boxes with no margin; when the
            // union has no value, the group takes no part in the count.
            CanvasRect? box = CanvasRect.Union(RavenCleanupGroups.Ids(group["memberIds"]).Where(all.ContainsKey)
                .Select(m => (CanvasRect?)all[m].Box), 0);
            if (box.HasValue) boxes[key] = box.Value;
        }
        // Ordinal ordering makes the result repeatable, and starting the inner loop after `a`
        // visits each unordered pair exactly once.
        List<string> tops = [.. boxes.Keys.OrderBy(g => g, StringComparer.Ordinal)];
        int violations = 0;
        Dictionary<string, HashSet<string>> chain = tops.ToDictionary(g => g, g => tree.Chain(g).ToHashSet());
        for (int a = 0; a < tops.Count; a++)
            foreach (string other in tops.Skip(a + 1))
            {    // nesting is never forbidden: a parent overlapping its own child is the plan
                if (chain[tops[a]].Contains(other) || chain[other].Contains(tops[a])) continue;
                if (boxes[tops[a]].Intersects(boxes[other])) violations++;
            }
        return violations;
    }

    /// Straighten wires once relays are materialised, keeping every node inside the vertical
    /// span of its outermost group, and write the new heights back into the plan.
    internal static void AfterRelays(JObject inspection, JObject plan)
    {
        (JObject materialised, Dictionary<string, CleanupNode> positions) = RavenCleanupRelays.Materialise(inspection, plan);
        // With fewer than two placed nodes nothing can be straightened, and the plan is left
        // without a "straightened" entry.
        if (positions.Count < 2) return;
        RavenCleanupGraph graph = new(materialised);
        // Degree counts only wires between placed nodes, excluding self-loops; low-degree nodes
        // are visited first, with ordinal id as the tie-break.
        Dictionary<string, int> degree = positions.Keys.ToDictionary(g => g, _ => 0);
        foreach (CleanupWire wire in graph.Wires.Where(w => w.Source != w.Target
                                                            && positions.ContainsKey(w.Source) && positions.ContainsKey(w.Target)))
        {
            degree[wire.Source]++;
            degree[wire.Target]++;
        }
        // Only the BOTTOM (most enclosing) ancestor of each node constrains its height.
        CleanupGroupTree tree = new(RavenCleanupGroups.Objects(inspection["groups"]));
        Dictionary<string, HashSet<string>> bottom = [];
        foreach ((string key, JObject group) in tree.Groups)
        {
            // Members of every group are pooled under the last group in its Chain, so a node's
            // range comes from that group's combined span.
            string parent = tree.Chain(key).Last();
            if (!bottom.ContainsKey(parent)) bottom[parent] = [];
            bottom[parent].UnionWith(RavenCleanupGroups.Ids(group["memberIds"]).Where(positions.ContainsKey));
        }
        Dictionary<string, (double Low, double High)> limits = [];
        foreach (HashSet<string> members in bottom.Values.Where(ms => ms.Count > 0))
        {
            // The span is taken from the positions before straightening: members at Y 0 (H 40) and
            // Y 200 (H 60) give top 0 and bottom 260, so the first node may move within 0..220.
            double top = members.Min(m => positions[m].Y);
            double bottomEdge = members.Max(m => positions[m].Y + positions[m].H);
            // A node that appears under several pooled groups keeps the range of the last one
            // visited.
            foreach (string m in members) limits[m] = (top, bottomEdge - positions[m].H);
        }
        Dictionary<string, CleanupNode> relaid = Straighten(graph, positions, 6,
            order: positions.Keys.OrderBy(g => degree[g]).ThenBy(g => g, StringComparer.Ordinal),
            useCost: true,
            limits: limits);
        int moved = 0;
        // Only entries already present in the plan are updated, and changes of 1e-6 or less are
        // not written or counted.
        foreach (JProperty entry in (plan["positions"] as JObject ?? new JObject()).Properties())
        {
            if (!relaid.TryGetValue(entry.Name, out CleanupNode? node)) continue;
            if (Math.Abs(node.Y - entry.Value["y"]!.Value<double>()) <= 1e-6) continue;
            entry.Value["y"] = node.Y;
            moved++;
        }
        // Objects the plan creates carry their own y, keyed by guid, so moved relays are written
        // back there as well.
        foreach (JObject spec in RavenCleanupGroups.Objects(plan["create"])
                     .Where(s => relaid.ContainsKey(s["guid"]!.ToString())))
        {
            CleanupNode node = relaid[spec["guid"]!.ToString()];
            if (Math.Abs(node.Y - spec["y"]!.Value<double>()) <= 1e-6) continue;
            spec["y"] = node.Y;
            moved++;
        }
        plan["straightened"] = moved;
    }

    /// Measure the plan as it will actually be applied -- relays materialised -- and keep it
    /// unless its weighted score of crossings, slope and frame overlaps got worse; otherwise
    /// offer a tidied copy of the original layout.
    internal static JObject Gate(JObject inspection, JObject plan)
    {
        RavenCleanupGraph graph = new(inspection);
        Dictionary<string, CleanupNode> original = graph.CopyNodes();
        Dictionary<string, CleanupNode> positions = Positions(graph, plan["positions"] as JObject);
        // With no original or no planned nodes there is nothing to compare, and the plan is
        // returned unchanged apart from the flag.
        if (original.Count == 0 || positions.Count == 0)
        {
            plan["gated"] = false;
            return plan;
        }
        (JObject materialised, Dictionary<string, CleanupNode> cleaned) =
            RavenCleanupRelays.Materialise(inspection, plan);
        RavenCleanupGraph cleanedGraph = new(materialised);
        // The original side is measured on the inspection wires; the cleaned side uses the
        // materialised graph, so relay wires count toward its score.
        int oldCross = RavenCleanupMetrics.Crossings(original, graph.Wires);
        int newCross = RavenCleanupMetrics.Crossings(cleaned, cleanedGraph.Wires);
        double oldLength = RavenCleanupMetrics.Length(original, graph.Wires);
        double newLength = RavenCleanupMetrics.Length(cleaned, cleanedGraph.Wires);
        double oldSlope = RavenCleanupMetrics.Slope(original, graph.Wires);
        double newSlope = RavenCleanupMetrics.Slope(cleaned, cleanedGraph.Wires);
        JObject crossings = new()
        {
            ["original"] = oldCross, ["cleaned"] = newCross,
            ["len_original"] = Math.Round(oldLength), ["len_cleaned"] = Math.Round(newLength),
            ["slope_original"] = Math.Round(oldSlope, 1), ["slope_cleaned"] = Math.Round(newSlope, 1),
            ["flat_original"] = Math.Round(RavenCleanupMetrics.FlatFraction(original, graph.Wires), 3),
            ["flat_cleaned"] = Math.Round(RavenCleanupMetrics.FlatFraction(cleaned, cleanedGraph.Wires), 3),
        };
        int oldFrames = 0, newFrames = 0;
        // Frame overlaps are counted only for grouped plans; otherwise both stay 0 and drop out of
        // the score.
        if (RavenCleanupRelays.Flag(plan, "grouped"))
        {
            oldFrames = FrameOverlaps(inspection, Json(original));
            newFrames = FrameOverlaps(inspection, Json(cleaned));
            crossings["frame_overlaps_original"] = oldFrames;
            crossings["frame_overlaps_cleaned"] = newFrames;
        }
        // The score is crossings + 3 × slope + 50 × frame overlaps, with ties kept: 10 crossings
        // and slope 4 (22) against 12 crossings and slope 3 (21) keeps the plan.
        bool improved = newCross + 3 * newSlope + 50 * newFrames
            <= oldCross + 3 * oldSlope + 50 * oldFrames + 1e-6;
        if (improved)
        {
            plan["gated"] = false;
            plan["crossings"] = crossings;
            return plan;
        }
        // These originals are the ceilings used by NoWorse: crossings, backward wires and overlaps
        // may not rise, and length may grow by at most 5%.
        int backward = RavenCleanupMetrics.Backward(original, graph.Wires);
        int overlap = RavenCleanupMetrics.Overlaps(original);
        bool NoWorse(Dictionary<string, CleanupNode> p) => RavenCleanupMetrics.Crossings(p, graph.Wires) <= oldCross
            && RavenCleanupMetrics.Backward(p, graph.Wires) <= backward
            && RavenCleanupMetrics.Overlaps(p) <= overlap
            && RavenCleanupMetrics.Length(p, graph.Wires) <= oldLength * 1.05;
        // Keep the original arrangement, column-aligned and straightened where that does
        // not make it worse.
        Dictionary<string, CleanupNode> aligned = RavenCleanupGroups.ColumnAlign(original, 40);
        // If column alignment worsens any ceiling, straightening starts again from an unchanged
        // copy of the original.
        if (!NoWorse(aligned)) aligned = RavenCleanupGroups.Copy(original);
        // The default, cost-free mode is used here, so moves are judged on crossings, length,
        // backward wires and local overlaps, with no limits.
        aligned = Straighten(graph, aligned, rounds: 5);
        // The fallback plan creates, rewires and groups nothing; it only repositions existing
        // nodes, and carries the metrics so the caller can see why the plan was gated.
        JObject result = new()
        {
            ["mode"] = plan["mode"]?.DeepClone(), ["positions"] = new JObject(),
            ["create"] = new JArray(), ["rewires"] = new JArray(), ["groups"] = new JArray(),
            ["gated"] = true,
            ["crossings"] = crossings,
            ["grouped"] = plan["grouped"]?.DeepClone(),
            ["groupIoMode"] = plan["groupIoMode"]?.DeepClone(),
            ["highways"] = plan["highways"]?.DeepClone() ?? new JObject(),
        };
        // Positions are written only if some node actually moved and the final layout still passes
        // NoWorse; otherwise the fallback's positions stay empty.
        if (aligned.Any(kv => kv.Value.X != original[kv.Key].X || kv.Value.Y != original[kv.Key].Y) && NoWorse(aligned))
        {
            crossings["tidy_len"] = Math.Round(RavenCleanupMetrics.Length(aligned, graph.Wires));
            result["positions"] = Json(aligned, sizes: false);
            result["aligned"] = true;
        }
        return result;
    }
}
