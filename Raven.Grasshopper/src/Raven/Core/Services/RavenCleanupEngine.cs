/*
 * Builds cleanup plans as JSON objects from a canvas inspection: new positions, relay and door
 * components to create, rewires, and hidden wire pairs. Clean lays out the whole canvas, computes
 * relays and runs the quality gate. In group IO mode it then realigns passthrough members, adds
 * boundary doors and recomputes corridor relays on the resulting state. CleanScope narrows the
 * inspection to a selection, runs Clean on that subgraph, moves the result back onto the
 * selection's old area, shifts neighbours right or down, and separates overlapping blocks.
 * WorkspaceDoors adds doors beside given rectangles to an existing plan, and the helpers change
 * the plan object in place.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services;

/// <summary>
/// Holds only the canvas settings, which supply the door edge gap and are passed on to the layout
/// and door planners.
/// </summary>
internal sealed class RavenCleanupEngine(RavenCanvasSettings settings)
{
    private readonly RavenCanvasSettings _settings = settings;

    /// <summary>
    /// A missing key, or a value that is not an array, yields a new empty array that is not
    /// attached to the plan, so adding to it leaves the plan unchanged.
    /// </summary>
    internal static JArray Array(JObject plan, string key) => plan[key] as JArray ?? [];
    /// <summary>
    /// Replaces the key with a new array holding the old items followed by the new ones; a missing
    /// key starts from empty.
    /// </summary>
    internal static void Append(JObject plan, string key, System.Collections.Generic.IEnumerable<JToken> values) => plan[key] = new JArray(Array(plan, key).Concat(values));

    /// <summary>
    /// With the defaults, grouped layout and group IO both switch on only when the inspection has
    /// at least one group.
    /// </summary>
    internal JObject Clean(JObject inspection, double? relaySpan = 200d,
        bool force = false, bool? grouped = null, bool? groupIo = null, bool arrangeGroups = false,
        System.Collections.Generic.IEnumerable<string>? fresh = null)
    {
        var groups = RavenCleanupGroups.Objects(inspection["groups"]).ToList();
        var hasGroups = groups.Count > 0;
        grouped ??= hasGroups;
        groupIo ??= hasGroups;
        var count = RavenCleanupGroups.Objects(inspection["objects"]).Count();
        // The cap counts inspection objects, so 301 components without force returns a declined
        // plan with empty arrays and the reason under crossings; no layout runs.
        if (count > 300 && !force)
        {
            return new JObject
            {
                ["positions"] = new JObject(),
                ["create"] = new JArray(),
                ["rewires"] = new JArray(),
                ["groups"] = new JArray(),
                ["mode"] = "declined-too-large",
                ["gated"] = true,
                ["highways"] = new JObject(),
                ["crossings"] = new JObject
                {
                    ["reason"] = $"this canvas has {count} components; whole-canvas cleanup is capped at 300. Clean a region instead: pass --nodes with the component ids of one area (whole groups work best), or pass --force to run on everything anyway.",
                },
            };
        }
        // Group IO needs grouped layout, so it overrides a caller's grouped = false whenever
        // groups exist.
        if (groupIo.Value && hasGroups)
            grouped = true;

        // Group membership is passed to relay computation only in group IO mode; otherwise relays
        // are computed without it.
        var direct = groupIo.Value && hasGroups ? new CleanupGroupTree(groups).Membership : null;
        var layout = new RavenCleanupGroups(_settings);
        var nodes = grouped.Value
            ? layout.Layout(inspection!, arrangeGroups, fresh)
            : layout.Flat(inspection!);
        // An empty layout skips relay computation but still gives the plan empty create, rewires
        // and highways entries for the steps below.
        var plan = nodes.Count == 0
            ? new JObject { ["create"] = new JArray(), ["rewires"] = new JArray(), ["highways"] = new JObject() }
            : RavenCleanupRelays.Compute(inspection!, nodes, relaySpan, direct);
        plan["positions"] = RavenCleanupQuality.Json(nodes, true);
        plan["groups"] = new JArray();
        // groupIo true with no groups and grouped false still reports "flat", while groupIoMode
        // records true.
        plan["mode"] = groupIo.Value && grouped.Value ? "grouped+io" : grouped.Value ? "grouped" : "flat";
        plan["grouped"] = grouped.Value;
        plan["groupIoMode"] = groupIo.Value;
        // The post-relay quality step runs only when at least one relay was proposed.
        if (Array(plan, "create").Count > 0) RavenCleanupQuality.AfterRelays(inspection!, plan);

        // Gate may return a different plan object, so its result replaces the local plan; forcing
        // skips the gate and marks the plan ungated.
        if (force) { plan["gated"] = false; plan["forced"] = true; }
        else plan = RavenCleanupQuality.Gate(inspection!, plan);
        if (groupIo.Value)
        {
            // Overlapping group frames in a kept layout would put new doors inside neighbouring groups,
            // so door creation is skipped then; passthrough members are still realigned.
            var doorsDeclined = false;
            // The overlap check applies only to a gated plan, whose positions keep the existing
            // layout.
            if (RavenCleanupRelays.Flag(plan, "gated"))
            {
                var overlaps = RavenCleanupQuality.FrameOverlaps(inspection!, (JObject)plan["positions"]!);
                if (overlaps > 0)
                {
                    doorsDeclined = true;
                    plan["doorsSkipped"] = new JObject
                    {
                        ["overlappingFramePairs"] = overlaps,
                        ["reason"] = "the kept layout has group frames overlapping each other; doors on those edges would land inside other groups. Re-run with --force to re-lay the canvas, or separate the frames first.",
                    };
                }
            }
            // Runs even when doors are declined, since passthrough realignment happens before door
            // creation is skipped.
            ApplyGroupIo(inspection!, plan, doorsDeclined);
            // Corridor relays are recomputed only for an ungated plan, using the membership built
            // at the start of Clean.
            if (!RavenCleanupRelays.Flag(plan, "gated")) PostDoorCorridors(inspection!, plan, relaySpan, direct);
        }
        return plan;
    }

    // Relays whose source and every real consumer sit in one group join that group. Passthrough members
    // that cross a group boundary are realigned beside the group's content, then boundary doors are added.
    private void ApplyGroupIo(JObject inspection, JObject plan, bool skipCreation)
    {
        // Only groups with members or child groups take part; deep clones let relay ids be added
        // to memberIds without changing the inspection.
        var groupObjects = RavenCleanupGroups.Objects(inspection["groups"])
            .Where(g => RavenCleanupGroups.Ids(g["memberIds"]).Any() || RavenCleanupGroups.Ids(g["children"]).Any())
            .Select(g => (JObject)g.DeepClone()).ToList();
        if (groupObjects.Count == 0) return;
        // Materialise gives the plan's view of the canvas: an object set and node positions, which
        // later steps move in place.
        var materialised = RavenCleanupRelays.Materialise(inspection, plan);
        var objects = RavenCleanupGroups.Index(materialised.Item1);
        var positions = materialised.Item2;
        // When the plan yields no positions, the untouched inspection and a copy of its nodes are
        // used instead, and the plan gets an empty positions object if it lacked one.
        if (positions.Count == 0)
        {
            objects = RavenCleanupGroups.Index(inspection);
            positions = new RavenCleanupGraph(inspection).CopyNodes();
            plan["positions"] ??= new JObject();
        }
        if (positions.Count == 0) return;
        // As used below, owners maps a source id found in an input's sources, or a relay's
        // source_guid, to the component that owns it.
        var owners = RavenCleanupGroups.Owners(objects);
        // Membership is taken from the clones before any relays are adopted, so groupOf reflects
        // the groups as inspected.
        var direct = new CleanupGroupTree(groupObjects).Membership;
        var relays = RavenCleanupGroups.Objects(plan["create"])
            .Where(c => c["kind"]?.ToString() == "relay").ToList();
        // Keyed by relay guid; two relays sharing a guid would make ToDictionary throw.
        var created = relays.ToDictionary(c => c["guid"]!.ToString());
        var consumers = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
        void edge(string source, string target)
        {
            if (!consumers.ContainsKey(source)) consumers[source] = [];
            consumers[source].Add(target);
        }
        // Chains of created relays are followed at most 12 deep.
        string? chainHead(string id, int depth = 0)
        {
            // Walks upward from a relay through relays feeding it. Example: relay B fed by relay
            // A, A fed by component X: B's owner is A, a created relay, so the walk recurses from
            // A and returns X. It returns null when the source has no owner.
            string? r = created.TryGetValue(id, out var c) && owners.TryGetValue(c["source_guid"]!.ToString(), out var s) ? s : null;
            return r != null && created.ContainsKey(r) && depth < 12
                ? chainHead(r, depth + 1) : r;
        }
        System.Collections.Generic.List<string> realTargets(string id, int depth = 0)
        {
            if (!consumers.TryGetValue(id, out var c)) return [];
            // Replaces each relay consumer with that relay's own consumers recursively, so the
            // list holds real components; at depth 12 a relay is kept as is.
            return [.. c.SelectMany(t => !created.ContainsKey(t) || depth >= 12 ? new System.Collections.Generic.List<string> { t } : realTargets(t, depth + 1))];
        }
        string? groupOf(string? id) => id != null && direct.TryGetValue(id, out var g) ? g : null;
        // Each rewire reads as [target, old source, new source]; when the new source is a created
        // relay, the target becomes that relay's consumer.
        foreach (var raw in Array(plan, "rewires").OfType<JArray>())
            if (created.ContainsKey(raw[2].ToString())) edge(raw[2].ToString(), raw[0].ToString());
        // A relay fed by another created relay is recorded as that relay's consumer, so
        // realTargets can pass through chains.
        foreach (var relay in relays) if (owners.TryGetValue(relay["source_guid"]!.ToString(), out var head) && created.ContainsKey(head)) edge(head, relay["guid"]!.ToString());

        var payload = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
        foreach (var relay in relays)
        {
            var id = relay["guid"]!.ToString();
            var group = groupOf(chainHead(id));
            if (group == null) continue;
            var targets = realTargets(id);
            // A relay joins the group only when it has at least one real target and every one is
            // directly in the same group as the chain head; a relay with no targets stays out.
            if (targets.Count > 0 && targets.All(t => groupOf(t) == group))
            {
                if (!payload.ContainsKey(group)) payload[group] = [];
                payload[group].Add(id);
            }
        }
        foreach (var group in groupObjects)
        {
            var id = group["id"]!.ToString();
            if (payload.TryGetValue(id, out var candidates))
                group["memberIds"] = new JArray(RavenCleanupGroups.Ids(group["memberIds"]).Concat(candidates));
        }
        // The tree is rebuilt from the updated clones so adopted relays count as group members
        // when content and lanes are measured.
        var tree = new CleanupGroupTree(groupObjects);
        var consumersFor = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
        // Inverts the inputs: for each owner of a source, records every object that reads from it.
        foreach (var o in objects)
            foreach (var input in RavenCleanupGroups.Objects(o.Value["inputs"]))
            foreach (var id in RavenCleanupGroups.Ids(input["sources"]))
                if (owners.TryGetValue(id, out var owner))
                {
                    if (!consumersFor.ContainsKey(owner)) consumersFor[owner] = [];
                    consumersFor[owner].Add(o.Key);
                }
        var content = new System.Collections.Generic.Dictionary<string, CanvasRect?>();
        // Memoised per group, including a null result: the union of boxes of placed,
        // non-passthrough members in the group's closure, or null if none are placed.
        CanvasRect? contentBox(string group) => content.TryGetValue(group, out var hit) ? hit : content[group] = CanvasRect.Union(tree.Closure[group].Where(m => positions.ContainsKey(m) && !(objects.TryGetValue(m, out var o) && RavenCleanupRelays.Flag(o, "passthrough"))).Select(m => (CanvasRect?)positions[m].Box), 0);

        // Passthrough members fed from outside their group line up left of its content as entries;
        // those feeding outside line up right of it as exits.
        var lanes = new System.Collections.Generic.Dictionary<(string Group, string Role), System.Collections.Generic.List<(string Id, double Width)>>();
        foreach (var item in objects)
        {
            if (!RavenCleanupRelays.Flag(item.Value, "passthrough") || !positions.ContainsKey(item.Key)) continue;
            var group = tree.Group(item.Key);
            if (group == null || contentBox(group) == null) continue;
            // Only the first source of the first input decides whether a member counts as an
            // entry.
            var firstSource = RavenCleanupGroups.Objects(item.Value["inputs"]).SelectMany(i => RavenCleanupGroups.Ids(i["sources"])).FirstOrDefault();
            var sourceOwner = firstSource != null && owners.TryGetValue(firstSource, out var source) ? source : null;
            // The member is an entry when the group chain of its source's owner does not include
            // this group, and an exit when some consumer's group chain does not include it.
            bool inInput = sourceOwner != null && !tree.Chain(tree.Group(sourceOwner)).Contains(group);
            bool inOutput = consumersFor.TryGetValue(item.Key, out var cs) && cs.Any(t => !tree.Chain(tree.Group(t)).Contains(group));
            if (!inInput && !inOutput) continue;
            // A member that is both an entry and an exit is placed as an entry.
            var key = (group, inInput ? "entry" : "exit");
            if (!lanes.ContainsKey(key)) lanes[key] = [];
            // A node with zero width is measured from its nick instead.
            lanes[key].Add((item.Key, positions[item.Key].W != 0 ? positions[item.Key].W : RavenCleanupRelays.Width(RavenCleanupRelays.Nick(item.Value))));
        }
        var realigned = 0;
        var positioned = (JObject)plan["positions"]!;
        foreach (var lane in lanes)
        {
            // Each lane key was added only after contentBox returned non-null for its group, and
            // that result is cached, so Value is present.
            var container = contentBox(lane.Key.Group)!.Value;
            var widest = lane.Value.Max(d => d.Width);
            foreach (var (id, width) in lane.Value)
            {
                var node = positions[id];
                // Entries share a left edge at one gap plus the widest lane width left of the
                // content; exits share a right edge. Example: content Right 500, gap 20, widest
                // 80, width 60 gives x = 500 + 20 + 80 - 60 = 540, right edge 600.
                var x = lane.Key.Role == "entry"
                    ? container.X - _settings.Number("layout.cleanup.doorEdgeGap") - widest
                    : container.Right + _settings.Number("layout.cleanup.doorEdgeGap") + widest - width;
                // Moves of half a unit or less are ignored, so an already aligned member is
                // neither rewritten nor counted.
                if (Math.Abs(node.X - x) <= 0.5) continue;
                node.X = x;
                // A member that had no plan position gets one from its node before x is
                // overwritten.
                if (positioned[id] == null) positioned[id] = node.Position();
                positioned[id]!["x"] = x;
                realigned++;
            }
        }
        if (realigned > 0) plan["doorsRealigned"] = realigned;
        // With door creation declined, the plan keeps only the realignment.
        if (skipCreation) return;

        var doorPlanner = new RavenCleanupDoors(_settings);
        // The door planner reads objects from an inspection-shaped wrapper around the current
        // object set.
        var pseudo = new JObject { ["objects"] = new JArray(objects.Values) };
        // The trial run draws guids from 1000001 upward; its proposals are thrown away, and only
        // the group and role pairs are kept.
        var scratch = 1000000;
        string nextScratch() => RavenCleanupRelays.GuidFor(++scratch);
        // A trial run tells which group sides get doors, so room can be reserved for them first.
        var reserved = new System.Collections.Generic.HashSet<(string, string)>(
            RavenCleanupGroups.Objects(doorPlanner.Boundary(pseudo, positions, groupObjects, nextScratch)["create"])
                .Select(c => (c["group"]!.ToString(), c["role"]!.ToString())));
        // Reserve can move nodes, so plan positions and relay x values are copied back from them
        // before the real run.
        doorPlanner.Reserve(positions, groupObjects, reserved);
        foreach (var property in positioned.Properties())
            if (positions.TryGetValue(property.Name, out var node)) { property.Value["x"] = node.X; property.Value["y"] = node.Y; }
        foreach (var create in RavenCleanupGroups.Objects(plan["create"]))
            if (positions.TryGetValue(create["guid"]!.ToString(), out var node)) create["x"] = node.X;
        // Real door guids start past the current create count plus 1000; for example, 5 existing
        // creates make the first GuidFor(1006).
        var counter = Array(plan, "create").Count + 1000;
        string nextGuid() => RavenCleanupRelays.GuidFor(++counter);
        var generated = doorPlanner.Boundary(pseudo, positions, groupObjects, nextGuid);
        var generatedCreates = RavenCleanupGroups.Objects(generated["create"]).ToList();
        // Nothing is added when the planner proposes neither creates nor rewires.
        if (generatedCreates.Count == 0 && Array(generated, "rewires").Count == 0) return;
        // Doors of one group and role that share a nick get a numbered suffix past the first;
        // a widened exit grows leftwards so its right edge stays where it was.
        foreach (var copies in generatedCreates
            .GroupBy(c => (c["group"]!.ToString(), c["role"]!.ToString(), c["nick"]!.ToString()))
            .Where(g => g.Count() > 1))
        {
            var n = 0;
            foreach (var copy in copies)
            {
                // The first copy keeps its nick; the second becomes "nick 2", the third "nick 3",
                // and its width is re-measured.
                if (++n == 1) continue;
                var width = copy["w"]!.Value<double>();
                var nick = $"{copy["nick"]} {n}";
                copy["nick"] = nick;
                copy["w"] = RavenCleanupRelays.Width(nick);
                // Example: an exit 40 wide that becomes 48 wide after renaming moves left by 8.
                if (copies.Key.Item2 == "exit") copy["x"] = copy["x"]!.Value<double>() - (RavenCleanupRelays.Width(nick) - width);
            }
        }
        Append(plan, "create", generatedCreates);
        Append(plan, "rewires", Array(generated, "rewires"));
        Append(plan, "hidden", Array(generated, "hidden"));
        plan["groupIo"] = new JObject
        {
            ["entries"] = generatedCreates.Count(c => c["role"]!.ToString() == "entry"),
            ["exits"] = generatedCreates.Count(c => c["role"]!.ToString() == "exit"),
        };
    }

    // Recomputes relays on the laid-out state and keeps only those that land inside a group frame,
    // together with the chains that still lead somewhere.
    private void PostDoorCorridors(JObject inspection, JObject plan, double? relaySpan,
        System.Collections.Generic.Dictionary<string, string>? membership)
    {
        // Materialising after door creation includes the doors and realigned positions in the
        // state that relays are computed from.
        var state = RavenCleanupRelays.Materialise(inspection, plan);
        if (state.Item2.Count == 0) return;
        // The same membership that Clean used is passed again, so new relays follow the original
        // group layout.
        var computed = RavenCleanupRelays.Compute(state.Item1, state.Item2, relaySpan, membership);
        var creates = RavenCleanupGroups.Objects(computed["create"]).ToList();
        if (creates.Count == 0) return;
        // Hidden entries are [target, id] pairs; computed rewires whose first two entries match
        // one are left out.
        var existing = new System.Collections.Generic.HashSet<(string, string)>(
            Array(plan, "hidden").OfType<JArray>().Select(h => (h[0].ToString(), h[1].ToString())));
        var rewires = Array(computed, "rewires").OfType<JArray>()
            .Where(r => !existing.Contains((r[0].ToString(), r[1].ToString()))).ToList();
        // One frame per group, covering its placed members' boxes grown by 10; with no membership,
        // no frames exist and every relay is dropped.
        var frames = (membership ?? new System.Collections.Generic.Dictionary<string, string>()).Where(p => state.Item2.ContainsKey(p.Key)).GroupBy(p => p.Value)
            .Select(g => CanvasRect.Union(g.Select(p => (CanvasRect?)state.Item2[p.Key].Box), 0)!.Value.Expand(10)).ToList();
        // A relay counts as inside when the midpoint of its top edge lies in some frame.
        var dropped = new System.Collections.Generic.HashSet<string>(creates
            .Where(c => !frames.Any(f => f.Contains(c["x"]!.Value<double>() + c["w"]!.Value<double>() / 2, c["y"]!.Value<double>()))).Select(c => c["guid"]!.ToString()));
        var ids = new System.Collections.Generic.HashSet<string>(creates.Select(c => c["guid"]!.ToString()));
        // A relay nothing uses any more, or whose source relay was dropped, goes as well; repeat until stable.
        System.Collections.Generic.HashSet<string> used;
        do
        {
            // A relay is used when a remaining rewire routes through it, or when a remaining relay
            // takes it as its source.
            used = new System.Collections.Generic.HashSet<string>(rewires.Where(r => !dropped.Contains(r[2].ToString())).Select(r => r[2].ToString()));
            used.UnionWith(creates.Where(c => !dropped.Contains(c["guid"]!.ToString()) && ids.Contains(c["source_guid"]!.ToString()))
                .Select(c => c["source_guid"]!.ToString()));
            var before = dropped.Count;
            // Dropping one relay can leave its source relay unused, or orphan a relay it feeds, so
            // the loop repeats until a pass drops nothing.
            foreach (var c in creates) { if (used.Contains(c["guid"]!.ToString()) && !dropped.Contains(c["source_guid"]!.ToString())) continue; dropped.Add(c["guid"]!.ToString()); }
            if (before == dropped.Count) break;
        } while (true);
        creates = creates.Where(c => !dropped.Contains(c["guid"]!.ToString())).ToList();
        if (creates.Count == 0) return;
        rewires = rewires.Where(r => !dropped.Contains(r[2].ToString())).ToList();
        var existingGuids = new System.Collections.Generic.HashSet<string>(RavenCleanupGroups.Objects(plan["create"]).Select(o => o["guid"]!.ToString()));
        var map = new System.Collections.Generic.Dictionary<string, string>();
        for (var i = 0; i < creates.Count; i++)
        {
            var create = creates[i];
            var old = create["guid"]!.ToString();
            // Guids that clash with creates already in the plan are renamed to GuidFor(50000 +
            // index); others keep their guid.
            map[old] = existingGuids.Contains(old) ? RavenCleanupRelays.GuidFor(50000 + i) : old;
            create["guid"] = map[old];
            // A relay's source_guid is rewritten through the map as built so far, so chains keep
            // pointing at renamed relays.
            if (map.TryGetValue(create["source_guid"]!.ToString(), out var source)) create["source_guid"] = source;
        }
        // Rewires route through the relay in their third entry, which follows the same renaming.
        foreach (var rewire in rewires) if (map.TryGetValue(rewire[2].ToString(), out var target)) rewire[2] = target;
        Append(plan, "create", creates);
        Append(plan, "rewires", rewires);
        plan["postDoorCorridors"] = creates.Count;
    }

    // Cleans only the requested components (whole outermost groups for grouped ones), puts the result
    // back where the selection was, pushes neighbouring work out of the way and then separates overlapping blocks.
    internal JObject CleanScope(JObject inspection, System.Collections.Generic.IEnumerable<string> requestedIds,
        double? relaySpan = 200d, bool force = false,
        System.Collections.Generic.IEnumerable<string>? excluded = null,
        System.Collections.Generic.IEnumerable<string>? fresh = null,
        bool? grouped = null, bool? groupIo = null, bool arrangeGroups = false)
    {
        // original holds the nodes as they stand in the inspection; their sizes are reused for
        // every box computed below.
        var objects = RavenCleanupGroups.Index(inspection);
        var original = new RavenCleanupGraph(inspection).Nodes;
        var groups = RavenCleanupGroups.Objects(inspection["groups"]).ToList();
        var tree = new CleanupGroupTree(groups);
        var requested = requestedIds.ToList();
        // Barred ids are never cleaned, even when their group is pulled into scope.
        var barred = new System.Collections.Generic.HashSet<string>(excluded ?? System.Array.Empty<string>());
        var scope = new System.Collections.Generic.HashSet<string>();
        var expanded = new System.Collections.Generic.List<string>();
        // The last entry of a group's chain is taken as its outermost group.
        string outermost(string group) => tree.Chain(group).Last();
        foreach (var id in requested)
        {
            // Unknown or barred ids are skipped silently; they still count towards the requested
            // total.
            if (!objects.ContainsKey(id) || barred.Contains(id)) continue;
            var group = tree.Group(id);
            if (group == null) { scope.Add(id); continue; }
            // A grouped component brings its whole outermost group into scope, barred members excepted.
            var whole = outermost(group);
            // Each outermost group is expanded once, however many of its members were requested.
            if (expanded.Contains(whole)) continue;
            expanded.Add(whole);
            scope.UnionWith(tree.Closure[whole].Where(m => objects.ContainsKey(m) && !barred.Contains(m)));
        }
        // The selection follows the object index order, not the order of the request.
        var selection = objects.Keys.Where(scope.Contains).ToList();
        var summary = new JObject { ["requested"] = requested.Count, ["cleaned"] = selection.Count,
            ["expandedGroups"] = new JArray(expanded) };
        // Example: a single ungrouped id leaves one component, so a declined scoped plan with
        // empty arrays comes back.
        if (selection.Count < 2)
        {
            return new JObject
            {
                ["positions"] = new JObject(),
                ["create"] = new JArray(),
                ["rewires"] = new JArray(),
                ["groups"] = new JArray(),
                ["mode"] = "scoped",
                ["gated"] = true,
                ["scope"] = summary,
                ["metadataIDs"] = new JArray(),
                ["crossings"] = new JObject
                {
                    ["reason"] = $"the selection resolves to {selection.Count} component(s); nothing to arrange",
                },
                ["highways"] = new JObject(),
            };
        }

        var subgraph = RavenCleanupGroups.Subgraph(objects, selection);
        // Only groups under an expanded outermost group go into the subgraph; their memberIds are
        // cut to the scope, so barred members drop out of the frames.
        subgraph["groups"] = new JArray(groups.Where(g => expanded.Contains(outermost(g["id"]!.ToString())))
            .Select(g => g.DeepClone()));
        foreach (var group in RavenCleanupGroups.Objects(subgraph["groups"]))
            group["memberIds"] = new JArray(RavenCleanupGroups.Ids(group["memberIds"]).Where(scope.Contains));
        // The 300-component cap in Clean applies to the selection's size here, not to the whole
        // canvas.
        var plan = Clean(subgraph, relaySpan, force, grouped, groupIo, arrangeGroups, fresh);
        plan["metadataIDs"] = new JArray(selection);
        plan["mode"] = "scoped";
        plan["scope"] = summary;
        var positions = (JObject)plan["positions"]!;
        // The feed placeholder never becomes a real component, so it has no position in the
        // result.
        positions.Remove("ext:feed");
        if (positions.Count == 0) return plan;
        // Relays fed from the external feed placeholder, and relays fed by a dropped relay, are dropped
        // together with the rewires and hidden wires that refer to them.
        var createComponents = RavenCleanupGroups.Objects(plan["create"]).ToList();
        var dropped = new System.Collections.Generic.HashSet<string>();
        int before;
        // Repeats until a pass adds nothing, so a chain of relays leading back to the feed is
        // dropped entirely.
        do
        {
            before = dropped.Count;
            foreach (var c in createComponents)
                if (c["source_guid"]?.ToString() == "ext:feed:out:0" || dropped.Contains(c["source_guid"]?.ToString() ?? ""))
                    dropped.Add(c["guid"]!.ToString());
        } while (before != dropped.Count);
        if (dropped.Count > 0)
        {
            plan["create"] = new JArray(createComponents.Where(c => !dropped.Contains(c["guid"]!.ToString())));
            plan["rewires"] = new JArray(Array(plan, "rewires").OfType<JArray>().Where(r => !dropped.Contains(r[2].ToString())));
            plan["hidden"] = new JArray(Array(plan, "hidden").OfType<JArray>().Where(h => !dropped.Contains(h[0].ToString()) && !dropped.Contains(h[1].ToString())));
            foreach (var guid in dropped) positions.Remove(guid);
            summary["boundaryRelaysSkipped"] = dropped.Count;
        }
        // The region the selection occupied before cleaning, from its original boxes.
        var old = CanvasRect.Union(selection.Select(g => (CanvasRect?)original[g].Box), 0)!.Value;
        // Only real components are placed; created relays and doors keep their coordinates inside
        // the create entries.
        var placed = positions.Properties().Select(p => p.Name).Where(objects.ContainsKey).ToList();
        var createList = RavenCleanupGroups.Objects(plan["create"]).ToList();
        // A new position paired with the component's original width and height; without a position
        // entry the original box is used.
        CanvasRect placedBox(string id) => positions[id] is JObject position
            ? new CanvasRect(PositionX(position), PositionY(position), PositionX(position) + original[id].W, PositionY(position) + original[id].H)
            : original[id].Box;
        var scopedBox = CanvasRect.Union(placed.Select(g => (CanvasRect?)placedBox(g))
            .Concat(createList.Select(c => (CanvasRect?)ComponentBox(c))), 0)!.Value;
        // A grouped or gated plan keeps its coordinates; otherwise the result is moved so its
        // top-left corner lands on the old region's top-left. Example: old.X 400 and scopedBox.X
        // 100 give hostX 300.
        var rigid = RavenCleanupRelays.Flag(plan, "grouped") || RavenCleanupRelays.Flag(plan, "gated");
        var hostX = rigid ? 0 : old.X - scopedBox.X;
        var hostY = rigid ? 0 : old.Y - scopedBox.Y;
        foreach (var item in placed)
        {
            positions[item]!["x"] = PositionX(positions[item]) + hostX;
            positions[item]!["y"] = PositionY(positions[item]) + hostY;
        }
        // Created relays and doors shift by the same offset so they stay beside their components.
        foreach (var relay in createList)
        {
            relay["x"] = PositionX(relay) + hostX;
            relay["y"] = PositionY(relay) + hostY;
        }
        var right = scopedBox.Right + hostX;
        var bottom = scopedBox.Bottom + hostY;
        // Components outside the selection move as units: a whole outermost group, or a single component.
        var units = new System.Collections.Generic.Dictionary<string, (string, string)>();
        var unitBoxes = new System.Collections.Generic.Dictionary<(string, string), CanvasRect>();
        foreach (var id in objects.Keys.Where(g => !scope.Contains(g)))
        {
            var group = tree.Group(id);
            var unit = group == null ? ("fone", id) : ("fgrp", outermost(group));
            units[id] = unit;
            unitBoxes[unit] = unitBoxes.TryGetValue(unit, out var known)
                ? CanvasRect.Union(new CanvasRect?[] { known, original[id].Box }, 0)!.Value
                : original[id].Box;
        }
        // Candidates start at or right of the old right edge, with 1 unit of tolerance, and
        // overlap the band between old.Y and the new bottom. Example: new right 900, nearest start
        // 850 gives shiftX = 900 + 30 - 850 = 80.
        var rightStarts = unitBoxes.Values.Where(b => b.X >= old.Right - 1 && b.Bottom > old.Y && b.Y < bottom).Select(b => b.X).ToList();
        var downStarts = unitBoxes.Values.Where(b => b.Y >= old.Bottom - 1 && b.Right > old.X && b.X < right).Select(b => b.Y).ToList();
        var shiftX = rightStarts.Count == 0 ? 0 : Math.Max(0, right + 30 - rightStarts.Min());
        var shiftY = downStarts.Count == 0 ? 0 : Math.Max(0, bottom + 30 - downStarts.Min());
        // A unit holding a barred component keeps its position.
        var barredUnits = new System.Collections.Generic.HashSet<(string, string)>(barred.Where(units.ContainsKey).Select(g => units[g]));
        var movedRight = 0;
        var movedDown = 0;
        var frozenInside = 0;
        foreach (var id in objects.Keys.Where(g => !scope.Contains(g)))
        {
            if (barredUnits.Contains(units[id])) continue;
            var node = original[id];
            var area = unitBoxes[units[id]];
            // The right shift moves every unit starting at or past the old right edge, whatever
            // its vertical position; a unit moved right is not also moved down.
            if (shiftX > 0 && area.X >= old.Right - 1)
            {
                var shifted = node.Position();
                // Shifts start from the original node position and replace any position entry the
                // plan held for the component.
                shifted["x"] = node.X + shiftX;
                positions[id] = shifted;
                movedRight++;
            }
            else if (shiftY > 0 && area.Y >= old.Bottom - 1 && area.Right > old.X && area.X < right)
            {
                var shifted = node.Position();
                shifted["y"] = node.Y + shiftY;
                positions[id] = shifted;
                movedDown++;
            }
            else if (node.Box.Intersects(old)) frozenInside++;
        }
        summary["roomMade"] = new JObject
        {
            ["right"] = movedRight,
            ["down"] = movedDown,
            ["byX"] = Math.Round(shiftX),
            ["byY"] = Math.Round(shiftY),
        };
        if (frozenInside > 0) summary["frozenInsideRegion"] = frozenInside;
        // Placed components form blocks: one per outermost group, or one per ungrouped component.
        var blocks = new System.Collections.Generic.Dictionary<(string, string), System.Collections.Generic.List<string>>();
        var doors = new System.Collections.Generic.Dictionary<(string, string), System.Collections.Generic.List<JObject>>();
        foreach (var id in placed)
        {
            var owner = tree.Group(id);
            var key = owner == null ? ("one", id) : ("grp", outermost(owner));
            if (!blocks.ContainsKey(key)) blocks[key] = [];
            blocks[key].Add(id);
        }
        foreach (var create in createList)
        {
            var owner = create["group"]?.ToString();
            // Creates with no group, or with a group the tree does not know, join no block and are
            // never moved here.
            if (owner == null || !tree.Groups.ContainsKey(owner)) continue;
            var key = ("grp", outermost(owner));
            if (!doors.ContainsKey(key)) doors[key] = [];
            doors[key].Add(create);
        }
        // A block's box covers its members and doors; it is null when the block has neither.
        CanvasRect? unitBox((string, string) key)
        {
            var memberBoxes = blocks.TryGetValue(key, out var members)
                ? members.Select(g => (CanvasRect?)placedBox(g)) : Enumerable.Empty<CanvasRect?>();
            var doorBoxes = doors.TryGetValue(key, out var unitDoors) ? unitDoors.Select(c => (CanvasRect?)ComponentBox(c)) : Enumerable.Empty<CanvasRect?>();
            return CanvasRect.Union(memberBoxes.Concat(doorBoxes), 0);
        }
        void moveUnit((string, string) key, bool xAxis, double delta)
        {
            var axis = xAxis ? "x" : "y";
            if (blocks.TryGetValue(key, out var members))
                foreach (var id in members) positions[id]![axis] = positions[id]![axis]!.Value<double>() + delta;
            if (doors.TryGetValue(key, out var unitDoors))
                foreach (var door in unitDoors) door[axis] = door[axis]!.Value<double>() + delta;
        }
        // Groups left out of scope, and ungrouped or barred components outside it, are obstacles that stay put.
        var frozen = new System.Collections.Generic.List<CanvasRect>();
        // Frame bounds come from placedBox, so they reflect neighbours already shifted to make
        // room.
        foreach (var frame in groups.Where(g => !expanded.Contains(outermost(g["id"]!.ToString()))).GroupBy(g => outermost(g["id"]!.ToString())))
        {
            var bounds = CanvasRect.Union(frame.SelectMany(g => RavenCleanupGroups.Ids(g["memberIds"])).Where(original.ContainsKey).Select(m => (CanvasRect?)placedBox(m)), 0);
            if (bounds.HasValue) frozen.Add(bounds.Value);
        }
        // Barred components count as frozen one by one, even inside an expanded group.
        foreach (var id in objects.Keys)
            if (!scope.Contains(id) && (tree.Group(id) == null || barred.Contains(id))) frozen.Add(placedBox(id));
        // Fixed ordinal order keeps the result deterministic; at most 10 passes.
        var order = blocks.Keys.OrderBy(k => k.Item1, StringComparer.Ordinal).ThenBy(k => k.Item2, StringComparer.Ordinal).ToList();
        for (var pass = 0; pass < 10; pass++)
        {
            var moved = false;
            foreach (var mover in order)
            {
                var moverBox = unitBox(mover);
                if (moverBox == null) continue;
                foreach (var obstacle in frozen)
                {
                    // Both overlaps must be positive for the boxes to intersect; touching edges
                    // count as clear.
                    var overlapX = Math.Min(moverBox.Value.Right, obstacle.Right) - Math.Max(moverBox.Value.X, obstacle.X);
                    var overlapY = Math.Min(moverBox.Value.Bottom, obstacle.Bottom) - Math.Max(moverBox.Value.Y, obstacle.Y);
                    if (overlapX <= 0 || overlapY <= 0) continue;
                    // Push along the axis that needs the smaller nudge, towards the side the block's centre is on.
                    var horizontal = overlapX <= overlapY;
                    // Comparing edge sums compares centres. Example: mover 100..300 (sum 400) and
                    // obstacle 250..350 (sum 600) give -1, so the mover goes left by 50 + 30 = 80.
                    var direction = horizontal
                        ? (moverBox.Value.X + moverBox.Value.Right >= obstacle.X + obstacle.Right ? 1 : -1)
                        : (moverBox.Value.Y + moverBox.Value.Bottom >= obstacle.Y + obstacle.Bottom ? 1 : -1);
                    moveUnit(mover, horizontal, direction * ((horizontal ? overlapX : overlapY) + 30));
                    // The box is refreshed after each push, so the following obstacles are tested
                    // against the moved block.
                    moverBox = unitBox(mover) ?? throw new InvalidOperationException("Moved layout block lost its bounds.");
                    moved = true;
                }
            }
            // Blocks that overlap each other: the one further right (or down) moves on.
            for (var i = 0; i < order.Count; i++)
            {
                var first = unitBox(order[i]);
                if (first == null) continue;
                foreach (var other in order.Skip(i + 1))
                {
                    var second = unitBox(other);
                    if (second == null) continue;
                    var overlapX = Math.Min(first.Value.Right, second.Value.Right) - Math.Max(first.Value.X, second.Value.X);
                    var overlapY = Math.Min(first.Value.Bottom, second.Value.Bottom) - Math.Max(first.Value.Y, second.Value.Y);
                    if (overlapX <= 0 || overlapY <= 0) continue;
                    var horizontal = overlapX <= overlapY;
                    // On equal starts the later block in the order is the one pushed; pushes here
                    // are only rightwards or downwards.
                    var pushed = horizontal
                        ? (second.Value.X >= first.Value.X ? other : order[i])
                        : (second.Value.Y >= first.Value.Y ? other : order[i]);
                    moveUnit(pushed, horizontal, (horizontal ? overlapX : overlapY) + 30);
                    // The first block's box is refreshed, since it may have been the one pushed.
                    first = unitBox(order[i]) ?? throw new InvalidOperationException("Moved layout block lost its bounds.");
                    moved = true;
                }
            }
            if (!moved) break;
        }
        // Counts each block and frozen obstacle pair still intersecting after the passes; a pair
        // found by the pairwise step alone is not counted.
        var overlapUnresolved = order.Sum(key =>
        {
            var b = unitBox(key);
            return b == null ? 0 : frozen.Count(f => b.Value.Intersects(f));
        });
        if (overlapUnresolved > 0) summary["frozenOverlapUnresolved"] = overlapUnresolved;
        return plan;
    }

    internal static double PositionX(JToken? p) => p!["x"]!.Value<double>();
    internal static double PositionY(JToken? p) => p!["y"]!.Value<double>();
    /// <summary>
    /// Relays and doors share one fixed height, so only their width is read from the create entry.
    /// </summary>
    internal static CanvasRect ComponentBox(JObject c) => new(PositionX(c), PositionY(c), PositionX(c) + c["w"]!.Value<double>(), PositionY(c) + RavenCleanupRelays.Height);

    // Adds an exit door left of each workspace for every outside source that feeds components inside it,
    // and routes those components through the door.
    internal void WorkspaceDoors(JObject inspection, JObject plan, System.Collections.Generic.IEnumerable<CanvasRect> workspaces,
        System.Collections.Generic.IEnumerable<string>? allowed = null, System.Collections.Generic.IEnumerable<string>? excluded = null)
    {
        var rectangles = workspaces.ToList();
        if (rectangles.Count == 0) return;
        // A null allow list admits every component; the bar list always applies.
        var allow = allowed == null ? null : new System.Collections.Generic.HashSet<string>(allowed);
        var bar = new System.Collections.Generic.HashSet<string>(excluded ?? System.Array.Empty<string>());
        var objects = RavenCleanupGroups.Index(inspection);
        // Node copies take the plan's proposed x and y where present, so containment is judged on
        // the planned layout.
        var positions = new RavenCleanupGraph(inspection).CopyNodes();
        if (plan["positions"] is JObject positioned) foreach (var entry in positions)
                if (positioned[entry.Key] is JObject position) { entry.Value.X = position["x"]!.Value<double>(); entry.Value.Y = position["y"]!.Value<double>(); }
        var owners = RavenCleanupGroups.Owners(objects);
        // Target and source pairs that an earlier rewire already handles get no second door.
        var alreadyRewired = new System.Collections.Generic.HashSet<(string, string)>(
            Array(plan, "rewires").OfType<JArray>().Select(r => (r[0].ToString(), r[1].ToString())));
        // Returns the first rectangle containing the component's centre, or -1 when none does.
        int containerIndex(string id)
            => rectangles.FindIndex(b => b.Contains(positions[id].X + positions[id].W / 2, positions[id].Y + positions[id].H / 2));
        var pending = new System.Collections.Generic.Dictionary<(string Source, int Container), System.Collections.Generic.List<(string Target, double Y)>>();
        foreach (var item in objects)
        {
            if (!positions.ContainsKey(item.Key) || bar.Contains(item.Key) || (allow != null && !allow.Contains(item.Key))) continue;
            var container = containerIndex(item.Key); if (container < 0) continue;
            foreach (var input in RavenCleanupGroups.Objects(item.Value["inputs"])) foreach (var sourceId in RavenCleanupGroups.Ids(input["sources"]))
                {
                    // Only sources whose owner is placed, differs from the target, is not a
                    // passthrough and sits outside every workspace get a door.
                    if (!owners.TryGetValue(sourceId, out var sourceComponent) || !positions.ContainsKey(sourceComponent)
                        || sourceComponent == item.Key || alreadyRewired.Contains((item.Key, sourceId)) || RavenCleanupRelays.Flag(objects[sourceComponent], "passthrough") || containerIndex(sourceComponent) >= 0) continue;
                    // One door per source and workspace; every target inside that workspace that
                    // reads the source shares it.
                    var key = (sourceId, container);
                    if (!pending.ContainsKey(key)) pending[key] = [];
                    pending[key].Add((item.Key, positions[sourceComponent].Y + positions[sourceComponent].H / 2));
                }
        }
        if (pending.Count == 0) return;
        var create = new JArray(Array(plan, "create"));
        var rewire = new JArray(Array(plan, "rewires"));
        var hidden = new JArray(Array(plan, "hidden"));
        var occupied = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<double>>();
        var counter = 0;
        foreach (var item in pending)
        {
            var workspace = rectangles[item.Key.Container];
            var nick = RavenCleanupRelays.PortNick(objects, owners, item.Key.Source);
            var width = RavenCleanupRelays.Width(nick);
            var bottom = workspace.Bottom - RavenCleanupRelays.Height;
            // Example: first source centre 215, workspace Y 100 and bottom 480 give a preferred
            // row of 205.
            var preferred = Math.Min(Math.Max(item.Value[0].Y - 10, workspace.Y), bottom);
            if (!occupied.ContainsKey(item.Key.Container)) occupied[item.Key.Container] = [];
            // Candidate rows: the preferred one, the workspace edges and rows 30 away from doors already
            // placed; the nearest free one wins, ties going to the lower value.
            var occupiedCenters = occupied[item.Key.Container];
            var candidates = new System.Collections.Generic.HashSet<double> { preferred, workspace.Y, bottom };
            foreach (var center in occupiedCenters) { candidates.Add(center - 20 - 10); candidates.Add(center + 20 + 10); }
            // Example: a door already at 205 and preferred 210 give candidates 210, 100, 480, 175
            // and 235; 210 is too close, and 235 wins at distance 25 while staying 30 away.
            var row = candidates.OrderBy(y => Math.Abs(y - preferred)).ThenBy(y => y)
                .Where(y => workspace.Y <= y && y <= bottom
                    && occupiedCenters.All(o => Math.Abs(y - o) >= 30))
                .Select(y => (double?)y).FirstOrDefault();
            // When every candidate is out of range or within 30 of a placed door, the whole call
            // fails rather than stacking doors.
            if (row == null)
                throw new FormatException("workspace entry lane has no room for another door; no proposal written");
            occupiedCenters.Add(row.Value);
            // Door guids run from GuidFor(90001) upward, counting across all workspaces.
            var id = RavenCleanupRelays.GuidFor(90000 + ++counter);
            var door = RavenCleanupRelays.Create(id, nick, item.Key.Source,
                workspace.X - _settings.Number("layout.cleanup.doorEdgeGap") - width, row.Value, width, null, "exit");
            door["workspace"] = true;
            create.Add(door);
            // Each target is rewired from the source to the door, and the target and door pair is
            // recorded as hidden.
            foreach (var target in item.Value) { rewire.Add(new JArray(target.Target, item.Key.Source, id)); hidden.Add(new JArray(target.Target, id)); }
        }
        // The copied arrays replace the plan's arrays, and workspaceDoors records how many doors
        // were added.
        plan["create"] = create; plan["rewires"] = rewire; plan["hidden"] = hidden; plan["workspaceDoors"] = counter;
    }
}
