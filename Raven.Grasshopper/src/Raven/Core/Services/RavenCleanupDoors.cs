namespace Raven.Core.Services;

using Newtonsoft.Json.Linq;

using CybeBex;

/// <summary>
/// Reserves lane space beside group frames and declares relay doors for wires that cross a
/// group's boundary. A wire leaving a group walks out through an exit door at each frame it
/// leaves, and enters through an entry door at each frame it enters; an identity relay
/// already standing in a group is adopted as that group's door.
/// </summary>
/// <remarks>
/// Each door reserves its whole column at once, measured against node boxes and against the
/// door columns already placed, which keeps several columns in the same band from overlapping.
/// </remarks>
internal sealed class RavenCleanupDoors(RavenCanvasSettings settings)
{
    private readonly RavenCanvasSettings _settings = settings;
    private double EdgeGap => _settings.Number("layout.cleanup.doorEdgeGap");
    private double LaneWidth => _settings.Number("layout.cleanup.doorLaneWidth");
    private double StackGap => _settings.Number("layout.cleanup.doorStackGap");
    private const double DoorHeight = 20;

    /// <summary>Shift nodes right so each frame's entry and exit lanes have room for a door
    /// column, by the least amount needed.</summary>
    internal void Reserve(Dictionary<string, CleanupNode> positions, IEnumerable<JObject> groups, HashSet<(string, string)>? only = null)
    {
        CleanupGroupTree tree = new CleanupGroupTree(groups);
        Dictionary<string, CanvasRect> boxes = tree.Frames(positions);
        Dictionary<string, HashSet<string>> descendants = boxes.Keys.ToDictionary(g => g, g => new HashSet<string>(tree.Closure[g]));
        double advance = LaneWidth + 2 * EdgeGap;

        List<(string Group, double X, bool Entry)> cuts = [];
        foreach (KeyValuePair<string, CanvasRect> b in boxes)
        {
            if (only == null || only.Contains((b.Key, "entry")))
                cuts.Add((b.Key, b.Value.X - EdgeGap, true));
            if (only == null || only.Contains((b.Key, "exit")))
                cuts.Add((b.Key, b.Value.Right + EdgeGap, false));
        }
        cuts = [.. cuts.OrderBy(c => c.X)];

        Dictionary<string, HashSet<string>> ancestors = boxes.Keys.ToDictionary(g => g, g => new HashSet<string>(tree.Chain(g)));
        static bool Band(CanvasRect a, CanvasRect b) => a.Bottom > b.Y - 10 && a.Y < b.Bottom + 10;
        List<CanvasRect> placed = [];
        Dictionary<(string, double, bool), double> amounts = [];
        foreach ((string Group, double X, bool Entry) c in cuts)
        {
            CanvasRect box = boxes[c.Group];
            double gap = double.PositiveInfinity;
            foreach (KeyValuePair<string, CleanupNode> p in positions)
            {
                // A node on the cut line itself travels with the cut (see TravelsWith) -- it is
                // the cut's, not a neighbor to hold back.
                if (descendants[c.Group].Contains(p.Key) || !Band(p.Value.Box, box)) continue;
                if (!c.Entry && p.Value.X >= c.X - 1) gap = Math.Min(gap, p.Value.X - c.X);
                else if (c.Entry && !TravelsWith(p.Key, c) && p.Value.X + p.Value.W <= c.X + 1) gap = Math.Min(gap, c.X - (p.Value.X + p.Value.W));
            }
            // Doors from cuts already placed are standing corridors too: never overlap those.
            foreach (CanvasRect r in placed)
            {
                if (!Band(r, box)) continue;
                if (r.X < c.X && c.X < r.Right) { gap = 0; continue; }
                if (!c.Entry && r.X >= c.X) gap = Math.Min(gap, r.X - c.X);
                else if (c.Entry && r.Right <= c.X) gap = Math.Min(gap, c.X - r.Right);
            }
            double amount = Math.Max(0, advance - Math.Max(0, gap));
            amounts[c] = amount;
            placed.Add(c.Entry ? new CanvasRect(c.X - advance + amount, box.Y, c.X + amount, box.Bottom) : new CanvasRect(c.X, box.Y, c.X + advance, box.Bottom));
        }
        foreach (KeyValuePair<string, CleanupNode> p in positions)
        {
            CleanupNode n = p.Value;
            n.X += RavenLayoutNumbers.Sum(cuts.Where(c => amounts[c] != 0 && TravelsWith(p.Key, c)).Select(c => amounts[c]));
        }

        // Members of the cut's own group move with an entry cut only; any other node moves when
        // its outermost frame below the cut's ancestors starts at or past the cut.
        bool TravelsWith(string node, (string Group, double X, bool Entry) cut)
        {
            if (descendants[cut.Group].Contains(node)) return cut.Entry;
            string? group = tree.Group(node);
            double x = positions[node].X;
            while (group != null && !ancestors[cut.Group].Contains(group))
            {
                if (boxes.TryGetValue(group, out CanvasRect frame)) x = frame.X;
                group = tree.Parent[group];
            }
            return x >= cut.X;
        }
    }

    /// <summary>Door-node declarations (a "door" block: create + rewires + hidden), built
    /// fresh against final positions. Empty when no grouped node is positioned.</summary>
    internal JObject Boundary(JObject inspection, Dictionary<string, CleanupNode> positions, IEnumerable<JObject> groups, Func<string> guid)
    {
        Dictionary<string, JObject> objects = RavenCleanupGroups.Index(inspection);
        Dictionary<string, string> owners = RavenCleanupGroups.Owners(objects);
        CleanupGroupTree tree = new CleanupGroupTree(groups);
        Dictionary<string, CanvasRect> boxes = tree.Frames(positions);

        JArray creates = new JArray();
        JArray rewires = new JArray();
        JArray hidden = new JArray();
        JObject door = new JObject { ["create"] = creates, ["rewires"] = rewires, ["hidden"] = hidden };
        if (!tree.Membership.Keys.Any(positions.ContainsKey)) return door;

        // Identity relays already sitting in a group stand as that group's door for their
        // source signal: an exit when the source lies inside the group, an entry otherwise.
        // The first one found for a signal, group and role wins.
        Dictionary<(string, string, string), string> standing = [];
        foreach (KeyValuePair<string, JObject> o in objects)
        {
            string? group = Group(o.Key);
            if (!RavenCleanupRelays.Flag(o.Value, "identity") || !positions.ContainsKey(o.Key) || group == null) continue;
            List<string> sources = [.. RavenCleanupGroups.Objects(o.Value["inputs"]).SelectMany(i => RavenCleanupGroups.Ids(i["sources"]))];
            if (sources.Count == 0) continue;
            string role = tree.Chain(Group(Owner(sources[0]))).Contains(group) ? "exit" : "entry";
            if (!standing.ContainsKey((Source(sources[0]), group, role))) standing[(Source(sources[0]), group, role)] = o.Key;
        }

        // Every wire crossing group frames wants an exit door for each frame it leaves and an
        // entry door for each frame it enters, shared per signal and group. Exits sit at the
        // source port's height, entries at the input port's height; passthrough nodes skip
        // their innermost entry.
        Dictionary<(string, string), double> wantedExit = new Dictionary<(string, string), double>();
        Dictionary<(string, string), double> wantedEntry = new Dictionary<(string, string), double>();
        HashSet<string> adopted = [];
        Dictionary<(string, string, string), string> guids = [];
        Dictionary<(string, string, string), string> representative = [];
        List<(string Node, string Port, string Signal, List<string> Out, List<string> In, bool Border)> routes = [];
        foreach (KeyValuePair<string, JObject> d in objects)
        {
            if (!positions.ContainsKey(d.Key)) continue;
            bool border = RavenCleanupRelays.Flag(d.Value, "passthrough");
            // The groups enclosing this node.
            List<string> structural = tree.Chain(Group(d.Key));
            foreach (JObject input in RavenCleanupGroups.Objects(d.Value["inputs"]))
            foreach (string sourcePort in RavenCleanupGroups.Ids(input["sources"]))
            {
                string? origin = Owner(sourcePort);
                if (origin == null || !positions.ContainsKey(origin) || origin == d.Key) continue;
                List<string> outside = [.. tree.Chain(Group(origin)).Where(boxes.ContainsKey)];
                List<string> inside = [.. structural.Where(boxes.ContainsKey)];
                while (outside.Count > 0 && inside.Count > 0 && outside.Last() == inside.Last()) { outside.RemoveAt(outside.Count - 1); inside.RemoveAt(inside.Count - 1); }
                if (IsPassthrough(origin)) outside.Clear();
                if (border && inside.Count > 0) inside.RemoveAt(0);
                if (outside.Count == 0 && inside.Count == 0) continue;
                inside.Reverse();
                string signal = Source(sourcePort);
                double exitY = RavenCleanupRelays.PortY(objects[origin], RavenCleanupGroups.Objects(objects[origin]["outputs"]).FirstOrDefault(o => o["instanceGuid"]?.ToString() == sourcePort), positions);
                foreach (string g in outside)
                    Want(g, "exit", exitY, wantedExit);
                foreach (string g in inside)
                    Want(g, "entry", RavenCleanupRelays.PortY(d.Value, input, positions), wantedEntry);
                routes.Add((d.Key, sourcePort, signal, outside, inside, border));
                void Want(string group, string role, double y, Dictionary<(string, string), double> wanted)
                {
                    (string, string, string) step = (role, signal, group);
                    if (standing.TryGetValue((signal, group, role), out string? sitting))
                    {
                        string reuse = RavenCleanupGroups.Objects(objects[sitting]["outputs"]).FirstOrDefault()?["instanceGuid"]?.ToString() ?? sitting;
                        guids[step] = reuse;
                        adopted.Add(reuse);
                        return;
                    }
                    if (!wanted.ContainsKey((signal, group))) wanted[(signal, group)] = y;
                    if (!representative.ContainsKey(step)) representative[step] = sourcePort; // the first port seen names the door
                }
            }
        }
        if (wantedExit.Count == 0 && wantedEntry.Count == 0 && guids.Count == 0) return door;
        Dictionary<(string Signal, string Group), double> exitAt = Place(wantedExit, exit: true);
        Dictionary<(string Signal, string Group), double> entryAt = Place(wantedEntry, exit: false);

        // Doors line up against the union of each group's positioned, non-relay members,
        // falling back to the group's frame.
        Dictionary<string, CanvasRect> lines = [];
        foreach (KeyValuePair<string, List<string>> c in tree.Closure)
        {
            CanvasRect? union = CanvasRect.Union(c.Value.Where(m => positions.ContainsKey(m) && !IsPassthrough(m))
                .Select(m => (CanvasRect?)positions[m].Box), 0);
            if (union != null) lines[c.Key] = union.Value;
            else if (boxes.TryGetValue(c.Key, out CanvasRect own)) lines[c.Key] = own;
        }
        Forward("exit", exitAt);
        Forward("entry", entryAt);

        Dictionary<string, JObject> createsByGuid = RavenCleanupGroups.Objects(creates).ToDictionary(c => c["guid"]!.ToString());
        // New doors take their input from the next door out along their signal: an exit from
        // the inner group's exit, an entry from the parent's entry or else the source's
        // nearest exit.
        foreach (KeyValuePair<(string Role, string Signal, string Group), string> r in guids)
            if (!adopted.Contains(r.Value))
            {
                JObject create = createsByGuid[r.Value];
                string target = representative.TryGetValue(r.Key, out string? rep) ? rep : r.Key.Signal;
                if (r.Key.Role == "exit")
                {
                    List<string> chain = [.. tree.Chain(Group(Owner(target))!).Where(boxes.ContainsKey)];
                    int i = chain.IndexOf(r.Key.Group);
                    if (i > 0) { create["source_guid"] = guids[("exit", r.Key.Signal, chain[i - 1])]; hidden.Add(new JArray(r.Value, create["source_guid"]!.DeepClone())); }
                }
                else
                {
                    string? parent = tree.Parent[r.Key.Group];
                    create["source_guid"] = parent != null && guids.TryGetValue(("entry", r.Key.Signal, parent), out string? up) ? up : NearestExit(target, r.Key.Signal, parent);
                    hidden.Add(new JArray(r.Value, create["source_guid"]!.DeepClone()));
                }
            }
        foreach ((string Node, string Port, string Signal, List<string> Out, List<string> In, bool Border) route in routes)
        {
            string final = route.In.Count > 0 ? guids[("entry", route.Signal, route.In.Last())] : guids[("exit", route.Signal, route.Out.Last())];
            if (route.In.Count == 0 || route.Border) // borders always wear their door, even landing on an adopted relay
                hidden.Add(new JArray(route.Node, final));
            if (final != route.Port)
                rewires.Add(new JArray(route.Node, route.Port, final));
        }

        return door;

        // Doors of one group share a lane beside its frame, stacked downward from their wanted
        // heights and pushed past any node occupying the lane.
        Dictionary<(string Signal, string Group), double> Place(Dictionary<(string Signal, string Group), double> wanted, bool exit)
        {
            Dictionary<(string, string), double> places = [];
            foreach (IGrouping<string, KeyValuePair<(string Signal, string Group), double>> set in wanted.GroupBy(p => p.Key.Group))
            {
                double x;
                if (!boxes.TryGetValue(set.Key, out CanvasRect box)) continue;
                x = exit ? box.Right + EdgeGap : box.X - EdgeGap - LaneWidth;
                double? next = null;
                List<CanvasRect> occupied = [.. positions.Values.Select(n => n.Box).Where(b => !(x + LaneWidth <= b.X || b.Right <= x))];
                foreach (KeyValuePair<(string, string), double> door in set.OrderBy(p => p.Value))
                {
                    double y = next == null ? door.Value : Math.Max(door.Value, next.Value + DoorHeight + StackGap);
                    for (int tries = 0; tries < 200; tries++)
                    {
                        if (!occupied.Any(b => new CanvasRect(x, y, x + LaneWidth, y + DoorHeight).Intersects(b))) break;
                        y += DoorHeight + StackGap;
                    }
                    next = places[door.Key] = y;
                }
            }
            return places;
        }

        // The outermost exit door the source climbs through below the given group, or the
        // source itself when there is none or it is a relay.
        string NearestExit(string source, string signal, string? below)
        {
            string? owner = Owner(source);
            if (IsPassthrough(owner)) return source;
            string? held = tree.Chain(Group(owner)).Where(boxes.ContainsKey).TakeWhile(g => g != below).ToList() is { Count: > 0 } climbing ? climbing.Last() : null;
            return held == null ? source : guids[("exit", signal, held)];
        }

        // One new door per signal and group: right-aligned in the exit column, or at the left
        // edge of the entry column, each column as wide as it needs to be.
        void Forward(string role, Dictionary<(string Signal, string Group), double> wanted)
        {
            Dictionary<string, double> column = wanted.GroupBy(k => k.Key.Group).ToDictionary(g => g.Key, g => Reserved(g.Key, role, g.Select(k => RavenCleanupRelays.Width(RavenCleanupRelays.PortNick(objects, owners, representative[(role, k.Key.Signal, k.Key.Group)])))));
            foreach (KeyValuePair<(string Signal, string Group), double> k in wanted)
            {
                (string, string, string) step = (role, k.Key.Signal, k.Key.Group);
                string port = representative[step];
                string nick = RavenCleanupRelays.PortNick(objects, owners, port);
                double width = RavenCleanupRelays.Width(nick);
                CanvasRect box = lines[k.Key.Group];
                double x = role == "exit" ? box.Right + EdgeGap + column[k.Key.Group] - width : box.X - EdgeGap - column[k.Key.Group];
                string id = guid();
                guids[step] = id;
                creates.Add(RavenCleanupRelays.Create(id, nick, port, x, k.Value - DoorHeight / 2, width, k.Key.Group, role));
            }
        }

        // A column is as wide as its widest new door, or as an existing relay member already
        // standing outside the group's line on that side.
        double Reserved(string group, string role, IEnumerable<double> fresh)
        {
            double reserved = fresh.DefaultIfEmpty(0).Max();
            if (!lines.TryGetValue(group, out CanvasRect band)) return reserved;
            foreach (string id in tree.Closure[group])
            {
                if (!positions.TryGetValue(id, out CleanupNode node) || !IsPassthrough(id)) continue;
                double w = node.W != 0 ? node.W : RavenCleanupRelays.Width(RavenCleanupRelays.Nick(objects[id]));
                if (role == "entry" && node.X + w <= band.X + 1 || role == "exit" && node.X >= band.Right - 1) reserved = Math.Max(reserved, w);
            }
            return reserved;
        }

        string? Owner(string port) => owners.TryGetValue(port, out string? owner) ? owner : null;

        string? Group(string? node) => node == null || !positions.ContainsKey(node) ? null : tree.Group(node);

        bool IsPassthrough(string? node) => node != null && objects.TryGetValue(node, out JObject? found) && RavenCleanupRelays.Flag(found, "passthrough");

        // Follows a port back through single-input relays to the signal it carries.
        string Source(string port, int hops = 0)
        {
            string? owner = Owner(port);
            if (!IsPassthrough(owner) || hops > 8) return port;
            List<string> inputs = [.. RavenCleanupGroups.Objects(objects[owner!]["inputs"]).SelectMany(i => RavenCleanupGroups.Ids(i["sources"]))];
            return inputs.Count != 1 ? port : Source(inputs[0], hops + 1);
        }
    }
}
