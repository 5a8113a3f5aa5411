/*
 * Computes a left-to-right layered layout for CleanupNode boxes joined by pin-to-pin wires. Layout
 * runs the pipeline in Once and, for graphs of three or more nodes, runs it a second time with Y
 * seeded from the graph, keeping whichever copy has fewer crossings. Once gives nodes columns and
 * an initial order in Ballpark, then refines Y so wires run flat (Align, CompactVertical),
 * tightens column spacing (CompactHorizontal), trades neighbouring blocks to cut crossings (Swap),
 * and can move lone feeder nodes beside their consumer (Attach) before shrinking large vertical
 * gaps (CloseVoids). The vertical passes move whole flat-wired blocks as units and work from Y
 * snapshots, so a trial that scores worse can be rolled back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services;

/// <summary>Topological cleanup layout: build slot columns, optimize ordering/coordinates, keep side parameter details left.</summary>
internal sealed class RavenCleanupStages {
    /// <summary>
    /// Settings source; the row gap, column gap and attachInputs flag are read from it by key.
    /// </summary>
    private readonly RavenCanvasSettings _settings;
    /// <summary>
    /// Read from settings on every access rather than cached; Separate and Swap keep at least this
    /// plus _tagRow between vertically adjacent boxes of different blocks.
    /// </summary>
    private double RowGap => _settings.Number("layout.cleanup.rowGap");
    /// <summary>
    /// Extra vertical spacing added to every row gap and satellite stack gap; 0 by default.
    /// </summary>
    private readonly double _tagRow;
    /// <summary>
    /// Extra horizontal spacing added to both bounds of the column gap in CompactHorizontal; 0 by
    /// default.
    /// </summary>
    private readonly double _tagColumn;
    /// <summary>
    /// Optional observer called after each stage of Once with the stage name and the live node
    /// dictionary, which later stages keep changing.
    /// </summary>
    private readonly Action<string, IReadOnlyDictionary<string, CleanupNode>>? _trace;
    internal RavenCleanupStages(RavenCanvasSettings settings, double tagRow = 0, double tagColumn = 0, Action<string, IReadOnlyDictionary<string, CleanupNode>>? trace = null) {
        _settings = settings;
        _tagRow = tagRow;
        _tagColumn = tagColumn;
        _trace = trace;
    }
    /// <summary>
    /// Gives a stage or candidate its own node objects through CleanupNode.Copy, so trial moves go
    /// to the copy's nodes.
    /// </summary>
    private static Dictionary<string, CleanupNode> Copy(IReadOnlyDictionary<string, CleanupNode> nodes) {
        return nodes.ToDictionary(p => p.Key, p => p.Value.Copy());
    }
    /// <summary>
    /// Snapshot of Y only; Align, CompactVertical and Swap change nothing but Y, so restoring Y
    /// fully rolls back one of their trials.
    /// </summary>
    private static Dictionary<string, double> SaveY(Dictionary<string, CleanupNode> nodes) {
        return nodes.ToDictionary(p => p.Key, p => p.Value.Y);
    }
    private static void RestoreY(Dictionary<string, CleanupNode> nodes, Dictionary<string, double> saved) {
        foreach (KeyValuePair<string, double> item in saved) {
            nodes[item.Key].Y = item.Value;
        }
    }
    /// <summary>
    /// Distance from the highest top to the lowest bottom, used as the compactness score; Max and
    /// Min throw on an empty dictionary, so it relies on Once returning early when there are no
    /// nodes.
    /// </summary>
    private static double Height(Dictionary<string, CleanupNode> nodes) {
        return nodes.Values.Max(n => n.Y + n.H) - nodes.Values.Min(n => n.Y);
    }
    /// <summary>
    /// Counts wires whose source and target pin heights differ by less than 2 units, which draw as
    /// straight horizontal lines; this is the main quality score and a no-regression guard.
    /// </summary>
    private static int Flat(Dictionary<string, CleanupNode> nodes, List<CleanupWire> wires) {
        return wires.Count(w => Math.Abs(nodes[w.Source].Y + w.SourceY - (nodes[w.Target].Y + w.TargetY)) < 2);
    }
    /// <summary>
    /// Shifts every node so the mean top Y becomes 0, which stops repeated passes from drifting; it
    /// divides by the node count, so it needs at least one node.
    /// </summary>
    private static void Recenter(Dictionary<string, CleanupNode> nodes) {
        double drift = -RavenLayoutNumbers.Sum(nodes.Values.Select(n => n.Y), null) / nodes.Count;
        foreach (CleanupNode node in nodes.Values) {
            node.Y += drift;
        }
    }
    /// <summary>
    /// Graphs with fewer than 3 nodes use the unseeded run alone. Otherwise the seeded run wins
    /// only if it strictly lowers RavenCleanupMetrics.Crossings; a tie keeps the unseeded result.
    /// </summary>
    internal Dictionary<string, CleanupNode> Layout(RavenCleanupGraph graph) {
        Dictionary<string, CleanupNode> first = Once(graph, false);
        if (first.Count < 3) {
            return first;
        }
        Dictionary<string, CleanupNode> seeded = Once(graph, true);
        return RavenCleanupMetrics.Crossings(seeded, graph.Wires) < RavenCleanupMetrics.Crossings(first, graph.Wires) ? seeded : first;
    }
    private Dictionary<string, CleanupNode> Once(RavenCleanupGraph graph, bool seedY) {
        Dictionary<string, CleanupNode> nodes = graph.CopyNodes();
        if (nodes.Count == 0) {
            return nodes;
        }
        // Self-loops are removed for every later stage; Ballpark receives the raw list and filters
        // them itself.
        List<CleanupWire> wires = graph.Wires.Where(w => w.Source != w.Target).ToList();
        // Ballpark: copy of the graph with each skipping wire split (one dummy per crossed column), longest-path columns plus
        // barycenter sweeps order each column.
        Ballpark(nodes, graph.Wires);
        // Seeding keeps Ballpark's X and rank grouping but replaces its Y with the graph's
        // existing Y, so the refinements start from the graph's own vertical arrangement.
        if (seedY) {
            foreach (var pair in nodes) {
                pair.Value.Y = graph.Nodes[pair.Key].Y;
            }
        }
        _trace?.Invoke("ballpark", nodes);
        Align(nodes, wires);
        _trace?.Invoke("align", nodes);
        CompactVertical(nodes, wires);
        _trace?.Invoke("compactVertical", nodes);
        CompactHorizontal(nodes, wires);
        _trace?.Invoke("compactHorizontal", nodes);
        Swap(nodes, wires);
        _trace?.Invoke("swap", nodes);
        if (_settings.Flag("layout.cleanup.attachInputs")) {
            // Attach inputs after separation/swap by reserving a side lane, then repack vertically and close spacious blocks.
            Attach(nodes, wires, graph);
        }
        // CloseVoids runs on a copy so it can be discarded; the closed copy is kept unless it
        // raises the crossing count, and ties favour it.
        Dictionary<string, CleanupNode> closed = Copy(nodes);
        CloseVoids(closed);
        return RavenCleanupMetrics.Crossings(closed, graph.Wires) <= RavenCleanupMetrics.Crossings(nodes, graph.Wires) ? closed : nodes;
    }
    /// <summary>
    /// Works on a private copy that also holds dummy nodes, then writes only X and Y of the real
    /// nodes back into nodes.
    /// </summary>
    private void Ballpark(Dictionary<string, CleanupNode> nodes, List<CleanupWire> originalWires) {
        Dictionary<string, CleanupNode> sub = Copy(nodes);
        var edges = new List<(string Source, string Target)>();
        var seen = new HashSet<(string, string)>();
        foreach (CleanupWire wire in originalWires) {
            // Each ordered pair is kept once, and a wire is dropped when its reverse pair was
            // already seen, so a two-node cycle gives a single edge.
            if (wire.Source != wire.Target && !seen.Contains((wire.Target, wire.Source)) && seen.Add((wire.Source, wire.Target))) {
                edges.Add((wire.Source, wire.Target));
            }
        }
        // Longest-path layering: each edge forces its target at least one column right of its
        // source. Relaxation stops when nothing moves or after sub.Count passes, which bounds it
        // if a longer cycle remains. Example: A→B, B→C, A→C gives A 0, B 1, C 2.
        Dictionary<string, int> column = sub.Keys.ToDictionary(g => g, _ => 0);
        for (int iteration = 0; iteration < sub.Count; iteration++) {
            bool moved = false;
            foreach ((string source, string target) in edges) {
                if (column[target] < column[source] + 1) {
                    column[target] = column[source] + 1;
                    moved = true;
                }
            }
            if (!moved) {
                break;
            }
        }
        var hasIncoming = new HashSet<string>(edges.Select(e => e.Target));
        string Prefix(string value) {
            return value.Substring(0, Math.Min(4, value.Length));
        }
        // Nodes with no incoming edge are pulled right to sit just left of their nearest consumer,
        // clamped at column 0. Example: a source in column 0 whose consumers are in columns 3 and
        // 5 moves to column 2.
        for (int iteration = 0; iteration < sub.Count; iteration++) {
            bool moved = false;
            foreach (string nodeId in sub.Keys) {
                List<string> consumers = edges.Where(e => e.Source == nodeId).Select(e => e.Target).ToList();
                if (hasIncoming.Contains(nodeId) || consumers.Count == 0) {
                    continue;
                }
                int pullable = Math.Max(0, consumers.Min(s => column[s]) - 1);
                if (column[nodeId] != pullable) {
                    column[nodeId] = pullable;
                    moved = true;
                }
            }
            if (!moved) {
                break;
            }
        }
        // Wires spanning at most one column, including wires that run backwards, are kept as they
        // are; longer ones are rebuilt below as chains through dummy nodes.
        var wires = originalWires.Where(w => column[w.Target] - column[w.Source] <= 1).ToList();
        void AddDummy(string id, int c) {
            // Dummies are 12 by 12 boxes marked Dummy; chain wires attach to them at Y 6, their
            // vertical middle.
            sub[id] = new CleanupNode { Id = id, W = 12, H = 12, Dummy = true };
            column[id] = c;
        }
        // Long wires are grouped by source and source pin Y rounded to one decimal, so wires from
        // one output share a dummy chain up to the nearest target's column and then branch per
        // target. Example: a pin in column 0 feeding columns 3 and 5 gets shared dummies in
        // columns 1 and 2, then dummies in 3 and 4 for the far target only.
        foreach (IGrouping<(string Source, double Y), CleanupWire> source in originalWires.Where(w => column[w.Target] - column[w.Source] > 1).GroupBy(w => (w.Source, Math.Round(w.SourceY, 1)))) {
            CleanupWire first = source.First();
            int start = column[first.Source];
            int end = source.Min(w => column[w.Target]);
            string previous = first.Source;
            double previousY = first.SourceY;
            for (int c = start + 1; c < end; c++) {
                // A shared dummy's id joins the first four characters of the source id, the pin Y
                // rounded to a whole number, and the column.
                string id = $"d:{Prefix(first.Source)}@{Math.Round(first.SourceY).ToString("0", CultureInfo.InvariantCulture)}:{c}";
                AddDummy(id, c);
                wires.Add(new CleanupWire(previous, previousY, id, 6, 0, 0, false));
                previous = id;
                previousY = 6;
            }
            foreach (CleanupWire wire in source) {
                string sourceId = previous;
                double sourceY = previousY;
                // Branch dummies start at the nearest target's column, so a target in that column
                // is wired straight from the last shared dummy.
                for (int c = end; c < column[wire.Target]; c++) {
                    string id = $"d:{Prefix(first.Source)}>{Prefix(wire.Target)}:{c}";
                    AddDummy(id, c);
                    wires.Add(new CleanupWire(sourceId, sourceY, id, 6, 0, 0, false));
                    sourceId = id;
                    sourceY = 6;
                }
                wires.Add(new CleanupWire(sourceId, sourceY, wire.Target, wire.TargetY, 0, 0, false));
            }
        }
        // Each column starts out ordered by current Y; positions holds each node's index within
        // its own column.
        Dictionary<int, List<string>> byColumn = sub.Keys.GroupBy(g => column[g]).ToDictionary(g => g.Key, g => g.OrderBy(id => sub[id].Y).ToList());
        List<int> columns = byColumn.Keys.OrderBy(c => c).ToList();
        Dictionary<string, int> positions = byColumn.SelectMany(p => p.Value.Select((g, i) => (id: g, i))).ToDictionary(p => p.id, p => p.i);
        var incoming = sub.Keys.ToDictionary(g => g, g => wires.Where(w => w.Target == g).ToList());
        var outgoing = sub.Keys.ToDictionary(g => g, g => wires.Where(w => w.Source == g).ToList());
        // Ten barycenter sweeps: even sweeps go left to right and sort each column by the mean
        // position of the nodes wiring into it, odd sweeps go right to left using the nodes it
        // wires to. Nodes without partners use their current index, and OrderBy is stable, so ties
        // keep the earlier order.
        for (int sweep = 0; sweep < 10; sweep++) {
            foreach (int c in sweep % 2 == 0 ? columns.Skip(1) : columns.Take(columns.Count - 1).Reverse()) {
                byColumn[c] = byColumn[c].OrderBy(g => {
                    List<string> partners = sweep % 2 == 0
                        ? incoming[g].Where(w => w.Source != g).Select(w => w.Source).ToList()
                        : outgoing[g].Where(w => w.Target != g).Select(w => w.Target).ToList();
                    return partners.Count == 0 ? (double)positions[g] : (double)partners.Sum(p => positions[p]) / partners.Count;
                }).ToList();
                for (int i = 0; i < byColumn[c].Count; i++) {
                    positions[byColumn[c][i]] = i;
                }
            }
        }
        // Wires between different columns are bucketed by their (left, right) column pair so the
        // crossings between two columns can be counted on their own.
        Dictionary<(int Left, int Right), List<CleanupWire>> pairs = wires.Where(w => column[w.Source] != column[w.Target]).GroupBy(w => (Math.Min(column[w.Source], column[w.Target]), Math.Max(column[w.Source], column[w.Target]))).ToDictionary(g => g.Key, g => g.ToList());
        // Counts inversions: segments are sorted by their endpoint index in the left column, and
        // every pair whose right-column index decreases counts once. Example: segments 0→1 and 1→0
        // give 1. A pair with no wires, such as the one before the first column, gives 0.
        int Crossings(int left, int right) {
            if (!pairs.TryGetValue((left, right), out List<CleanupWire>? segments)) {
                return 0;
            }
            List<(int Upper, int Lower)> edges = segments.Select(e => (positions[column[e.Source] == left ? e.Source : e.Target], positions[column[e.Target] == right ? e.Target : e.Source])).OrderBy(e => e.Item1).ThenBy(e => e.Item2).ToList();
            int crossings = 0;
            for (int i = 0; i < edges.Count; i++) {
                for (int j = i + 1; j < edges.Count; j++) {
                    if (edges[i].Lower > edges[j].Lower) {
                        crossings++;
                    }
                }
            }
            return crossings;
        }
        // Up to 8 passes of adjacent transpositions; a swap stays only when it strictly lowers the
        // crossings with both neighbouring columns, otherwise it and its positions are reverted.
        for (int pass = 0; pass < 8; pass++) {
            bool improved = false;
            foreach (int c in columns) {
                List<string> order = byColumn[c];
                for (int i = 0; i + 1 < order.Count; i++) {
                    int before = Crossings(c - 1, c) + Crossings(c, c + 1);
                    string lower = order[i];
                    string upper = order[i + 1];
                    (order[i], order[i + 1]) = (upper, lower);
                    positions[order[i]] = i;
                    positions[order[i + 1]] = i + 1;
                    if (Crossings(c - 1, c) + Crossings(c, c + 1) < before) {
                        improved = true;
                    } else {
                        (order[i], order[i + 1]) = (lower, upper);
                        positions[order[i]] = i;
                        positions[order[i + 1]] = i + 1;
                    }
                }
            }
            if (!improved) {
                break;
            }
        }
        // Columns are placed left to right, each as wide as its widest member with columnGap
        // between them, and offsets stores each column's center; Y is then stacked from 0 in the
        // sweep order.
        var offsets = new Dictionary<int, double>();
        double left = 0;
        foreach (int c in columns) {
            double width = byColumn[c].Max(g => sub[g].W);
            offsets[c] = left + width / 2;
            left += width + _settings.Number("layout.cleanup.columnGap");
            double cursor = 0;
            string? previous = null;
            foreach (string id in byColumn[c]) {
                if (previous != null) {
                    cursor += Gap(previous, id);
                }
                sub[id].Y = cursor;
                cursor += sub[id].H;
                previous = id;
            }
        }
        double Gap(string a, string b) {
            // Two real nodes are kept RowGap + 4 + _tagRow apart, and any pair involving a dummy
            // only 3, so wire bundles pack tightly.
            return (!sub[a].Dummy && !sub[b].Dummy) ? RowGap + 4 + _tagRow : 3;
        }
        // Removes overlaps in one column from the top down by pushing each node below the one
        // above it plus Gap; it never moves a node up.
        void Pack(int c) {
            List<string> order = byColumn[c].OrderBy(g => sub[g].Y).ToList();
            for (int i = 1; i < order.Count; i++) {
                string above = order[i - 1];
                string below = order[i];
                sub[below].Y = Math.Max(sub[below].Y, sub[above].Y + sub[above].H + Gap(above, below));
            }
        }
        // Twelve alternating sweeps. Forward: a node with wires from earlier columns takes the Y
        // that makes its preferred incoming wire flat, preferring dummy sources, then the nearest
        // column, then the source with the most outgoing wires.
        for (int sweep = 0; sweep < 12; sweep++) {
            foreach (int c in columns) {
                foreach (string nodeId in byColumn[c]) {
                    List<CleanupWire> into = incoming[nodeId].Where(w => column[w.Source] < c).OrderBy(w => sub[w.Source].Dummy ? 0 : 1).ThenBy(w => c - column[w.Source]).ThenBy(w => -outgoing[w.Source].Count).ToList();
                    if (into.Count > 0) {
                        // Example: a source at Y 40 with pin offset 10 and a target pin offset of
                        // 25 puts the target at Y 25.
                        sub[nodeId].Y = sub[into[0].Source].Y + into[0].SourceY - into[0].TargetY;
                    }
                }
                Pack(c);
            }
            // Backward: nodes with no wires from the left but wires to the right align to their
            // nearest target, preferring the target with the most incoming wires; each column is
            // repacked afterwards.
            for (int i = columns.Count - 1; i >= 0; i--) {
                int c = columns[i];
                foreach (string nodeId in byColumn[c]) {
                    if (!incoming[nodeId].Any(w => column[w.Source] < c) && outgoing[nodeId].Any(w => column[w.Target] > c)) {
                        List<CleanupWire> reach = outgoing[nodeId].Where(w => column[w.Target] > c).OrderBy(w => column[w.Target] - c).ThenBy(w => -incoming[w.Target].Count).ToList();
                        if (reach.Count > 0) {
                            sub[nodeId].Y = sub[reach[0].Target].Y + reach[0].TargetY - reach[0].SourceY;
                        }
                    }
                }
                Pack(c);
            }
            // Each sweep ends by moving everything so the top node sits at Y 0.
            double lowest = sub.Values.Min(n => n.Y);
            foreach (CleanupNode node in sub.Values) {
                node.Y -= lowest;
            }
        }
        // Every node in sub, dummies included, is centered on its column's offset.
        foreach (var pair in sub) {
            pair.Value.X = offsets[column[pair.Key]] - pair.Value.W / 2;
        }
        // Real nodes whose centers lie within 50 of the previous center in sorted order form one
        // rank, so a chain of ranks can grow wider than 50. Each rank is left-aligned at its mean
        // center minus half its widest member, and only these X and Y values reach nodes.
        var real = sub.Where(p => !p.Value.Dummy).ToDictionary(p => p.Key, p => p.Value);
        var ranks = new List<List<string>>();
        double? previousCenter = null;
        foreach (string id in real.Keys.OrderBy(g => real[g].X + nodes[g].W / 2)) {
            double center = real[id].X + nodes[id].W / 2;
            if (previousCenter == null || center - previousCenter >= 50) {
                ranks.Add(new List<string>());
            }
            ranks[^1].Add(id);
            previousCenter = center;
        }
        foreach (List<string> rank in ranks) {
            double center = RavenLayoutNumbers.Sum(rank.Select(g => real[g].X + nodes[g].W / 2), null) / rank.Count;
            double rankLeft = center - rank.Max(g => nodes[g].W) / 2;
            foreach (string id in rank) {
                nodes[id].X = rankLeft;
                nodes[id].Y = real[id].Y;
            }
        }
    }
    /// <summary>
    /// Clusters X values (rounded unless rounded is false) into columns: sorted distinct values
    /// start a new column when the next one is 50 or more beyond the previous, and a column's
    /// center is the mean of its distinct values. Each node joins the nearest center by its
    /// unrounded X, so key 0 is the leftmost column. Example: X 0, 10, 200 gives centers 5 and 200.
    /// </summary>
    private static Dictionary<int, List<string>> Columns(Dictionary<string, CleanupNode> nodes, bool rounded = true) {
        List<double> ordered = nodes.Values.Select(n => rounded ? Math.Round(n.X) : n.X).Distinct().OrderBy(v => v).ToList();
        var groups = new List<List<double>>();
        double? previousPoint = null;
        foreach (double point in ordered) {
            if (previousPoint == null || point - previousPoint >= 50) {
                groups.Add(new List<double>());
            }
            groups[^1].Add(point);
            previousPoint = point;
        }
        List<double> centers = groups.Select(g => RavenLayoutNumbers.Sum(g, null) / g.Count).ToList();
        var result = new Dictionary<int, List<string>>();
        foreach (KeyValuePair<string, CleanupNode> pair in nodes) {
            int c = Enumerable.Range(0, centers.Count).OrderBy(i => Math.Abs(centers[i] - pair.Value.X)).First();
            if (!result.TryGetValue(c, out List<string>? ids)) {
                result[c] = ids = new List<string>();
            }
            ids.Add(pair.Key);
        }
        return result;
    }
    /// <summary>
    /// Union-find with path halving over wires whose pin heights differ by less than 2; each
    /// resulting block is a set of nodes joined by flat wires, and the passes move it as one unit.
    /// Of maps every node id to its block index.
    /// </summary>
    private static (List<List<string>> Blocks, Dictionary<string, int> Of) Blocks(Dictionary<string, CleanupNode> nodes, List<CleanupWire> wires) {
        var parents = nodes.Keys.ToDictionary(g => g, g => g);
        string find(string g) {
            while (parents[g] != g) {
                parents[g] = parents[parents[g]];
                g = parents[g];
            }
            return g;
        }
        foreach (CleanupWire wire in wires) {
            if (Math.Abs(nodes[wire.Source].Y + wire.SourceY - (nodes[wire.Target].Y + wire.TargetY)) < 2) {
                parents[find(wire.Source)] = find(wire.Target);
            }
        }
        var blocks = nodes.Keys.GroupBy(find).Select(g => g.ToList()).ToList();
        return (blocks, blocks.SelectMany((g, i) => g.Select(id => (id, i))).ToDictionary(p => p.id, p => p.i));
    }
    /// <summary>
    /// For each wire with exactly one end in members, returns how far the whole set must move to
    /// make that wire flat. Example: a member source pin at 100 and an outside target pin at 130
    /// gives +30; if the member were the target, it gives −30.
    /// </summary>
    private static List<double> Shifts(Dictionary<string, CleanupNode> nodes, List<CleanupWire> wires, IEnumerable<string> members) {
        var set = new HashSet<string>(members);
        var result = new List<double>();
        foreach (CleanupWire wire in wires) {
            bool fromIn = set.Contains(wire.Source);
            bool toIn = set.Contains(wire.Target);
            if (fromIn != toIn) {
                result.Add((nodes[wire.Target].Y + wire.TargetY - (nodes[wire.Source].Y + wire.SourceY)) * (fromIn ? 1 : -1));
            }
        }
        return result;
    }
    /// <summary>
    /// Pushes blocks down until vertically adjacent nodes of different blocks in a column are at
    /// least RowGap + _tagRow apart, moving the whole lower block so its flat wires stay flat. With
    /// fixedOrder the given column order is used, so nodes cannot change places; otherwise order
    /// follows current Y. It stops after rounds passes or a pass without pushes, so overlaps can
    /// remain.
    /// </summary>
    private void Separate(Dictionary<string, CleanupNode> nodes, Dictionary<int, List<string>> columns, (List<List<string>> Blocks, Dictionary<string, int> Of) blocks, int rounds, bool fixedOrder) {
        for (int r = 0; r < rounds; r++) {
            bool pushed = false;
            foreach (List<string> order in columns.Values) {
                List<string> vertical = fixedOrder ? order : order.OrderBy(g => nodes[g].Y).ToList();
                for (int i = 1; i < vertical.Count; i++) {
                    string g = vertical[i - 1];
                    string h = vertical[i];
                    if (blocks.Of[g] == blocks.Of[h]) {
                        continue;
                    }
                    double shift = nodes[g].Y + nodes[g].H + RowGap + _tagRow - nodes[h].Y;
                    // Shortfalls of half a unit or less are ignored so rounding noise doesn't keep
                    // the loop running.
                    if (shift > 0.5) {
                        foreach (string id in blocks.Blocks[blocks.Of[h]]) {
                            nodes[id].Y += shift;
                        }
                        pushed = true;
                    }
                }
            }
            if (!pushed) {
                break;
            }
        }
    }
    /// <summary>
    /// Counts adjacent pairs in a column where the lower box starts more than 0.5 above the upper
    /// box's bottom; only a real overlap counts here, not a gap smaller than RowGap.
    /// </summary>
    private static int ColumnOverlaps(Dictionary<string, CleanupNode> nodes, Dictionary<int, List<string>> columns, bool fixedOrder) {
        int count = 0;
        foreach (List<string> order in columns.Values) {
            List<string> vertical = fixedOrder ? order : order.OrderBy(g => nodes[g].Y).ToList();
            for (int i = 1; i < vertical.Count; i++) {
                if (nodes[vertical[i]].Y < nodes[vertical[i - 1]].Y + nodes[vertical[i - 1]].H - 0.5) {
                    count++;
                }
            }
        }
        return count;
    }
    /// <summary>
    /// Column order is frozen by Y on entry and handed to Separate and ColumnOverlaps with
    /// fixedOrder, so Align never reorders a column; the entry layout is the first best candidate.
    /// </summary>
    private void Align(Dictionary<string, CleanupNode> nodes, List<CleanupWire> wires) {
        Dictionary<int, List<string>> columns = Columns(nodes).ToDictionary(p => p.Key, p => p.Value.OrderBy(g => nodes[g].Y).ToList());
        int bestFlat = Flat(nodes, wires);
        double bestHeight = Height(nodes);
        Dictionary<string, double> best = SaveY(nodes);
        for (int round = 0; round < 120; round++) {
            // Blocks are rebuilt every round because the previous round's moves can make new wires
            // flat.
            var blocks = Blocks(nodes, wires);
            foreach (List<string> block in blocks.Blocks.OrderByDescending(b => b.Count)) {
                List<double> shifts = Shifts(nodes, wires, block);
                if (shifts.Count == 0) {
                    continue;
                }
                // Chooses the shift that lies within 2 units of the most candidate shifts,
                // breaking ties by the smallest total distance to all of them; a block whose
                // choice exceeds 90 units stays put.
                double target = shifts.OrderByDescending(c => shifts.Count(w => Math.Abs(w - c) < 2)).ThenBy(c => RavenLayoutNumbers.Sum(shifts.Select(w => Math.Abs(w - c)), 200)).First();
                if (Math.Abs(target) > 90) {
                    continue;
                }
                foreach (string id in block) {
                    nodes[id].Y += target;
                }
            }
            Separate(nodes, columns, blocks, 8, true);
            Recenter(nodes);
            // A round that leaves overlaps is not scored, but its positions still become the start
            // of the next round.
            if (ColumnOverlaps(nodes, columns, true) > 0) {
                continue;
            }
            int flat = Flat(nodes, wires);
            double height = Height(nodes);
            // A round wins with more flat wires, or with the same number and a smaller height; the
            // winning snapshot is restored after the last round.
            if (flat > bestFlat || (flat == bestFlat && height < bestHeight)) {
                bestFlat = flat;
                bestHeight = height;
                best = SaveY(nodes);
            }
        }
        RestoreY(nodes, best);
    }
    /// <summary>
    /// Unlike Align, blocks are computed once and reused, each block moves by the median of its
    /// shifts, and Separate may reorder nodes by Y. A round qualifies only if it keeps at least the
    /// entry flat count and has no overlaps; the qualifying snapshot with the smallest height is
    /// restored.
    /// </summary>
    private void CompactVertical(Dictionary<string, CleanupNode> nodes, List<CleanupWire> wires) {
        Dictionary<int, List<string>> columns = Columns(nodes, false).OrderBy(p => p.Key).ToDictionary(p => p.Key, p => p.Value);
        var blocks = Blocks(nodes, wires);
        int flat = Flat(nodes, wires);
        Dictionary<string, double>? best = null;
        double bestHeight = 0;
        for (int round = 0; round < 80; round++) {
            foreach (List<string> block in blocks.Blocks.OrderByDescending(b => b.Count)) {
                List<double> shifts = Shifts(nodes, wires, block);
                if (shifts.Count == 0) {
                    continue;
                }
                double shift = RavenCanvasPlacement.Median(shifts, 0);
                foreach (string id in block) {
                    nodes[id].Y += shift;
                }
            }
            Separate(nodes, columns, blocks, 6, false);
            Recenter(nodes);
            if (Flat(nodes, wires) >= flat && ColumnOverlaps(nodes, columns, false) == 0) {
                double height = Height(nodes);
                if (best == null || height < bestHeight) {
                    bestHeight = height;
                    best = SaveY(nodes);
                }
            }
        }
        if (best != null) {
            RestoreY(nodes, best);
        }
    }
    /// <summary>
    /// Walks columns left to right and slides each one left up to a computed gap; the target is
    /// capped at the column's current left, so a column never moves right, and column 0 only sets
    /// the starting edge.
    /// </summary>
    private void CompactHorizontal(Dictionary<string, CleanupNode> nodes, List<CleanupWire> wires) {
        Dictionary<int, List<string>> columns = Columns(nodes);
        Dictionary<string, int> columnOf = columns.SelectMany(p => p.Value.Select(g => (g, p.Key))).ToDictionary(p => p.g, p => p.Item2);
        var into = columns.Keys.ToDictionary(c => c, c => wires.Where(w => columnOf[w.Target] == c && columnOf[w.Source] < c).ToList());
        // Wires passing over column c whose ends differ by more than 20 in height; each one widens
        // c's gap.
        var skipping = columns.Keys.ToDictionary(c => c, c => wires.Count(w => columnOf[w.Source] < c && c < columnOf[w.Target] && Math.Abs(nodes[w.Target].Y + w.TargetY - (nodes[w.Source].Y + w.SourceY)) > 20));
        double previous = 0;
        foreach (int c in columns.Keys.OrderBy(c => c)) {
            List<string> members = columns[c];
            double left = members.Min(g => nodes[g].X);
            double width = members.Max(g => nodes[g].W);
            if (c == 0) {
                previous = left + width;
                continue;
            }
            List<CleanupWire> hops = into[c];
            double maxSpan = Math.Max(hops.Select(w => Math.Abs(nodes[w.Target].Y + w.TargetY - (nodes[w.Source].Y + w.SourceY))).DefaultIfEmpty(0).Max(), 0);
            // Example: with _tagColumn 0, a largest incoming rise of 100, 3 incoming wires and 1
            // skipping wire, gap = 22 + 0.8 × (12 + 8 + 7) = 43.6; the result is always clamped to
            // 22..200 plus _tagColumn.
            double gap = Math.Min(200 + _tagColumn, Math.Max(22 + _tagColumn, 22 + _tagColumn + 0.8 * (0.12 * maxSpan + 4 * Math.Max(0, hops.Count - 1) + 7 * skipping[c])));
            // Also keeps 24 units between the right edge of any node feeding this column and the
            // column itself; with no such wire the value is −1e9 and has no effect.
            double directStart = wires.Where(w => members.Contains(w.Target) && columnOf[w.Source] < c).Select(w => nodes[w.Source].X + nodes[w.Source].W + 24).DefaultIfEmpty(-1e9).Max();
            double target = Math.Min(Math.Max(previous + gap, directStart), left);
            foreach (string id in members) {
                nodes[id].X += target - left;
            }
            // The next column measures from this column's new left edge plus its widest member,
            // not from each member's own right edge.
            previous = target + width;
        }
    }
    /// <summary>
    /// Crossings here are geometric: each wire is a straight segment from the source's right edge
    /// to the target's left edge at the pin heights, and two segments count when the Orientation
    /// side test differs for both.
    /// </summary>
    private void Swap(Dictionary<string, CleanupNode> nodes, List<CleanupWire> wires) {
        int Crossings() {
            List<CleanupSegment> segments = wires.Select(w => new CleanupSegment(nodes[w.Source].X + nodes[w.Source].W, nodes[w.Source].Y + w.SourceY, nodes[w.Target].X, nodes[w.Target].Y + w.TargetY, w.Source, w.Target)).ToList();
            int count = 0;
            for (int i = 0; i < segments.Count; i++) {
                for (int j = i + 1; j < segments.Count; j++) {
                    CleanupSegment a = segments[i];
                    CleanupSegment b = segments[j];
                    if (Orientation(b.X1, b.Y1, b.X2, b.Y2, a.X1, a.Y1) > 0 != Orientation(b.X1, b.Y1, b.X2, b.Y2, a.X2, a.Y2) > 0
                        && Orientation(a.X1, a.Y1, a.X2, a.Y2, b.X1, b.Y1) > 0 != Orientation(a.X1, a.Y1, a.X2, a.Y2, b.X2, b.Y2) > 0) {
                        count++;
                    }
                }
            }
            return count;
        }
        // For each pair of vertically adjacent nodes from different blocks, the lower block is
        // lifted to the upper node's top, the upper block is pushed below it, and Separate repairs
        // overlaps. The trial stays only if crossings strictly fall and the flat count stays at or
        // above the entry count; otherwise Y is restored. Rounds stop early after one without a
        // kept swap.
        Dictionary<int, List<string>> columns = Columns(nodes);
        int bestCrossings = Crossings();
        int bestFlat = Flat(nodes, wires);
        for (int round = 0; round < 6; round++) {
            var blocks = Blocks(nodes, wires);
            bool swapped = false;
            foreach (int c in columns.Keys.OrderBy(c => c)) {
                List<string> order = columns[c].OrderBy(g => nodes[g].Y).ToList();
                for (int i = 0; i + 1 < order.Count; i++) {
                    string above = order[i];
                    string below = order[i + 1];
                    if (blocks.Of[above] == blocks.Of[below]) {
                        continue;
                    }
                    Dictionary<string, double> saved = SaveY(nodes);
                    double delta = nodes[above].Y - nodes[below].Y;
                    foreach (string id in blocks.Blocks[blocks.Of[below]]) {
                        nodes[id].Y += delta;
                    }
                    double step = nodes[below].Y + nodes[below].H + RowGap + _tagRow - nodes[above].Y;
                    foreach (string id in blocks.Blocks[blocks.Of[above]]) {
                        nodes[id].Y += step;
                    }
                    Separate(nodes, columns, blocks, 12, false);
                    int crossings = Crossings();
                    if (crossings < bestCrossings && Flat(nodes, wires) >= bestFlat) {
                        bestCrossings = crossings;
                        swapped = true;
                    } else {
                        RestoreY(nodes, saved);
                    }
                }
            }
            if (!swapped) {
                break;
            }
        }
        // After swapping, up to 40 passes lift blocks in top-down order by the smallest slack,
        // beyond RowGap + _tagRow, between any member and the node from another block above it in
        // the same column, as ordered in that pass's snapshot.
        var final = Blocks(nodes, wires);
        var columnOf = columns.SelectMany(p => p.Value.Select(g => (g, p.Key))).ToDictionary(p => p.g, p => p.Item2);
        for (int iteration = 0; iteration < 40; iteration++) {
            bool moved = false;
            Dictionary<int, List<string>> snapshot = columns.ToDictionary(p => p.Key, p => p.Value.OrderBy(g => nodes[g].Y).ToList());
            foreach (int r in Enumerable.Range(0, final.Blocks.Count).OrderBy(r => final.Blocks[r].Min(i => nodes[i].Y))) {
                double push = double.MaxValue;
                foreach (string id in final.Blocks[r]) {
                    List<string> stack = snapshot[columnOf[id]];
                    int position = stack.IndexOf(id);
                    if (position > 0 && final.Of[stack[position - 1]] != r) {
                        push = Math.Min(push, nodes[id].Y - (nodes[stack[position - 1]].Y + nodes[stack[position - 1]].H + RowGap + _tagRow));
                    }
                }
                // push stays at double.MaxValue when no member has a node from another block above
                // it; the 1e8 bound skips such blocks, and slack of 0.5 or less is ignored.
                if (push > 0.5 && push < 1e8) {
                    foreach (string id in final.Blocks[r]) {
                        nodes[id].Y -= push;
                    }
                    moved = true;
                }
            }
            if (!moved) {
                break;
            }
        }
        Recenter(nodes);
    }
    /// <summary>
    /// Satellites are nodes with no incoming wires whose outgoing wires all reach a single node;
    /// the rest form core. A consumer has an incoming wire, so it is never a satellite and
    /// core[consumer] always exists.
    /// </summary>
    private void Attach(Dictionary<string, CleanupNode> nodes, List<CleanupWire> wires, RavenCleanupGraph graph) {
        var satellites = nodes.Keys
            .Where(id => !wires.Any(w => w.Target == id) && wires.Where(w => w.Source == id).Select(w => w.Target).Distinct().Count() == 1)
            .ToList();
        var consumers = satellites.ToDictionary(id => id, id => wires.First(w => w.Source == id).Target);
        Dictionary<string, CleanupNode> core = nodes.Where(p => !satellites.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
        // Consumers are handled left to right; each needs its widest satellite plus 70 units free
        // to its left, measured to the nearest core box on its left that overlaps its height
        // widened by 24 above and below. Any shortfall moves every core node at or right of the
        // consumer that far right.
        foreach (string consumer in consumers.Values.Distinct().OrderBy(id => core[id].X)) {
            CleanupNode target = core[consumer];
            List<string> attached = satellites.Where(id => consumers[id] == consumer).ToList();
            double requiredWidth = attached.Max(id => nodes[id].W) + 70;
            double occupiedLeft = core.Values
                .Where(n => n.Id != consumer && n.X + n.W <= target.X + 1 && !(n.Y + n.H <= target.Y - 24) && !(n.Y >= target.Y + target.H + 24))
                .Select(n => n.X + n.W).DefaultIfEmpty(-1e9).Max();
            double pushing = requiredWidth - (target.X - occupiedLeft);
            if (pushing > 0.5) {
                double boundary = target.X;
                foreach (CleanupNode node in core.Values.Where(n => n.X >= boundary - 0.5)) {
                    node.X += pushing;
                }
            }
        }
        // Satellites are stacked per consumer input pin, grouped by the rounded TargetY of their
        // first wire to that consumer.
        foreach (IGrouping<(string Consumer, double Y), string> source in satellites.GroupBy(id => (consumers[id], Math.Round(wires.First(w => w.Source == id && w.Target == consumers[id]).TargetY)))) {
            CleanupNode target = core[source.Key.Consumer];
            List<string> members = source.OrderBy(id => nodes[id].Y).ToList();
            double stackHeight = RavenLayoutNumbers.Sum(members.Select(id => nodes[id].H), null) + (6 + _tagRow) * (members.Count - 1);
            // First throws if no object in graph.Inspection["objects"] has the first member's id
            // as instanceGuid.
            JObject? pin = RavenLayoutGraph.Objects(RavenLayoutGraph.Objects(graph.Inspection["objects"]).First(o => o["instanceGuid"]!.ToString() == members[0])["outputs"]).FirstOrDefault();
            // The first output's pivot y minus the node's Y in the graph gives the pin's offset
            // from the node top; without a pivot the offset falls back to half the height.
            double pivot = pin?["pivot"]?["y"]?.Value<double>() - graph.Nodes[members[0]].Y ?? nodes[members[0]].H / 2;
            // A single satellite is placed so its output pin is level with the input pin, while a
            // stack is centered on it; members sit 30 units left of the consumer and stack
            // downward with 6 + _tagRow between them. Example: consumer Y 100, pin offset 40,
            // satellite pivot 15 gives Y 125.
            double targetY = target.Y + source.Key.Y - (members.Count == 1 ? pivot : stackHeight / 2);
            foreach (string id in members) {
                nodes[id].X = target.X - nodes[id].W - 30;
                nodes[id].Y = targetY;
                targetY += nodes[id].H + 6 + _tagRow;
            }
        }
        // Stacks for different pins of one consumer can overlap, so all its satellites are pushed
        // apart from the top down, then shifted back by the mean displacement to keep their
        // average position. Example: wanted tops 0 and 10, heights 20, _tagRow 0: the second moves
        // to 26, drift is 8, and the result is −8 and 18.
        foreach (string consumer in consumers.Values.Distinct()) {
            var group = satellites.Where(id => consumers[id] == consumer).OrderBy(id => nodes[id].Y).ToList();
            if (group.Count < 2) {
                continue;
            }
            Dictionary<string, double> wanted = group.ToDictionary(id => id, id => nodes[id].Y);
            double? previousBottom = null;
            foreach (string id in group) {
                if (previousBottom != null) {
                    nodes[id].Y = Math.Max(nodes[id].Y, previousBottom.Value);
                }
                previousBottom = nodes[id].Y + nodes[id].H + 6 + _tagRow;
            }
            double drift = RavenLayoutNumbers.Sum(group.Select(id => nodes[id].Y - wanted[id]), null) / group.Count;
            foreach (string id in group) {
                nodes[id].Y -= drift;
            }
        }
    }
    /// <summary>
    /// Sweeps boxes by top edge while tracking the lowest bottom of the current overlapping run. A
    /// gap larger than maximum becomes a cut at the next box's top of size gap − keep, and each
    /// node then rises by the sum of cuts at or above its Y. Example with defaults: bottom 100 and
    /// next top 400 give a cut of 220, leaving an 80 gap.
    /// </summary>
    internal static void CloseVoids(Dictionary<string, CleanupNode> nodes, double keep = 80, double maximum = 180) {
        if (nodes.Count == 0) {
            return;
        }
        List<CleanupNode> sorted = nodes.Values.OrderBy(n => n.Y).ThenBy(n => n.Y + n.H).ToList();
        var cuts = new List<(double Y, double Amount)>();
        double bottom = sorted[0].Y + sorted[0].H;
        foreach (CleanupNode node in sorted.Skip(1)) {
            if (node.Y > bottom + 0.000001) {
                if (node.Y - bottom > maximum) {
                    cuts.Add((node.Y, node.Y - bottom - keep));
                }
                bottom = node.Y + node.H;
            } else {
                bottom = Math.Max(bottom, node.Y + node.H);
            }
        }
        foreach (CleanupNode node in nodes.Values) {
            node.Y -= RavenLayoutNumbers.Sum(cuts.Where(c => node.Y >= c.Y - 0.000001).Select(c => c.Amount), null);
        }
    }
    /// <summary>
    /// Z component of the cross product (b − a) × (c − a): its sign tells which side of the line
    /// from a to b point c lies on, and it is zero when the three points are collinear.
    /// </summary>
    internal static double Orientation(double ax, double ay, double bx, double by, double cx, double cy) {
        return (cy - ay) * (bx - ax) - (by - ay) * (cx - ax);
    }
}
