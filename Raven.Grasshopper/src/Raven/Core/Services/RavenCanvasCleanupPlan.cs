/*
 * Validates a JSON cleanup option object, narrows the cleanup to a node scope and a locked set,
 * runs the cleanup engine over an inspection of the canvas, and returns the rewritten canvas
 * together with a diagnostic report. The scope is built from explicit nodes, the touched diff
 * against a baseline, a workspace zone and semantic column groups, each step narrowing the one
 * before. The locked set holds what the zone authority protects plus whatever falls outside the
 * chosen workspace or columns. If the applied result overflows a workspace or alters a locked
 * node, Build throws RavenCleanupRefusal and returns no canvas. GroupCycles adds a list of groups
 * that feed each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;

namespace Raven.Core.Services;

/// <summary>Canvas cleanup: validate the options, resolve the node scope and lock set,
/// and run the cleanup pass.</summary>
internal static class RavenCanvasCleanupPlan
{
    /// <summary>
    /// Every accepted option name; Build rejects any other key before reading values, so a new
    /// option must be added here as well as handled below.
    /// </summary>
    private static readonly HashSet<string> Options = new()
    {
        "doc", "document", "runId", "actionIndex", "workspace", "nodes", "span", "touched",
        "noRelays", "attachInputs", "tagRoom", "grouped", "flat", "groupIo", "noGroupIo", "arrangeGroups", "force"
    };

    /// <summary>
    /// Reads a flag option: an absent key yields false, a JSON boolean yields its value, and any
    /// other token type throws, so "true" as a string is rejected.
    /// </summary>
    internal static bool Option(JObject options, string name)
    {
        if (!options.TryGetValue(name, out var token)) return false;
        if (token.Type != JTokenType.Boolean) throw new FormatException($"{name} must be boolean.");
        return token.Value<bool>();
    }

    /// <summary>Validate, scope, and compute everything a cleanup pass needs before its replay.</summary>
    internal static (JObject Canvas, JObject Report, JObject Inspection, RavenSemanticColumns.Plan Columns) Build(
        JObject canvas, RavenCanvasSettings settings, JObject options, JObject? baseline = null, JObject? columns = null)
    {
        // Unknown keys throw rather than being ignored, so a misspelled option fails the call
        // instead of silently running a default cleanup.
        foreach (var option in options.Properties())
        {
            if (!Options.Contains(option.Name))
                throw new FormatException($"Unsupported cleanup option: {option.Name}");
        }

        // Explicit per-call attachInputs/tagRoom options override the document's layout.cleanup.*
        // settings. Only supplied options are lifted; omitted ones keep the document's value.
        var overrides = new JObject();
        foreach (var option in new[] { "attachInputs", "tagRoom" })
            if (options[option] is not null) overrides["layout.cleanup." + option] = Option(options, option);
        if (overrides.Count > 0)
        {
            // The resolved values carry no schemaVersion, which Patch requires of its input.
            var values = settings.Values;
            // The resolved settings are re-patched onto an empty baseline, so the stamped
            // schemaVersion only satisfies Patch's input check.
            values["schemaVersion"] = 1;
            settings = RavenCanvasSettings.Resolve(RavenCanvasSettings.Empty(), RavenCanvasSettings.Patch(values, overrides));
        }
        // A missing or null Zones entry is allowed and treated as no zones below; any other
        // non-array type throws.
        if (canvas["Zones"] is { Type: not JTokenType.Array and not JTokenType.Null })
            throw new FormatException("Zones must be an array.");
        var graph = new RavenLayoutGraph(canvas);
        var zones = canvas["Zones"] as JArray ?? [];
        var authority = new RavenCanvasAuthority(zones, graph);
        var locked = authority.LockedNodes(graph);
        var noRelays = Option(options, "noRelays");
        // A null span disables relays; with noRelays the span option is still validated but
        // ignored.
        double? relaySpan = noRelays ? null : settings.Number("layout.cleanup.relaySpan");
        if (options["span"] is { } spanToken)
        {
            // Accepts only numeric tokens in the range (0, 10000]; for example 0, -5, 10000.5 and
            // the string "50" all throw.
            if (spanToken.Type is not JTokenType.Integer and not JTokenType.Float || double.IsNaN(spanToken.Value<double>()) || double.IsInfinity(spanToken.Value<double>()) || spanToken.Value<double>() <= 0 || spanToken.Value<double>() > 10000)
                throw new FormatException("span must be a finite number between 0 and 10000, exclusive of 0.");
            if (!noRelays) relaySpan = spanToken.Value<double>();
        }
        // grouped wins over flat when both are set; with neither, null leaves the choice to the
        // engine.
        var grouped = Option(options, "grouped") ? true : Option(options, "flat") ? false : (bool?)null;
        // noRelays or noGroupIo forces group I/O off; otherwise groupIo and flat resolve it the
        // same way grouped is resolved, and null defers to the engine.
        var groupIo = !noRelays && !Option(options, "noGroupIo")
            ? (Option(options, "groupIo") ? true : Option(options, "flat") ? false : (bool?)null)
            : false;
        var force = Option(options, "force");
        var arrangeGroups = Option(options, "arrangeGroups");
        var nodes = (List<string>?)null;
        if (options["nodes"] is { } nodesToken)
        {
            // For a string, "a, b,,c" becomes [a, b, c] after trimming and dropping empty entries;
            // array entries may be strings or integers and are kept as their text.
            if (nodesToken.Type == JTokenType.String)
                nodes = [.. nodesToken.ToString().Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)];
            else if (nodesToken is JArray components && components.All(token => token.Type == JTokenType.String || token.Type == JTokenType.Integer))
                nodes = [.. components.Select(token => token.ToString())];
            else throw new FormatException("nodes must be a comma-separated list or an array of component IDs.");
        }
        HashSet<string>? workspaceIds = null;
        if (options.TryGetValue("workspace", out var workspaceToken))
        {
            if (workspaceToken.Type != JTokenType.String) throw new FormatException("workspace must be a label or *.");
            var selector = workspaceToken.ToString();
            // "*" selects every workspace zone; any other selector matches a zone label
            // case-insensitively, and a zone with no label matches only an empty selector, which
            // is refused next.
            var picked = authority.Workspaces.Where(z => selector == "*" || string.Equals(z["label"]?.ToString() ?? "", selector, StringComparison.OrdinalIgnoreCase)).ToList();
            if (selector.Length == 0 || picked.Count == 0) throw new RavenCleanupRefusal("no matching workspace zone in this document");
            // A node belongs to the workspace when its point lies inside any picked zone
            // rectangle; nodes without a point never belong.
            workspaceIds = graph.Nodes.Where(p => RavenLayoutGraph.Point(p.Value) is { } pt && picked.Any(z => CanvasRect.From(z["rect"])!.Value.Contains(pt.X, pt.Y))).Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
            // Every node outside the chosen workspace is locked, so later steps treat it like
            // authority-protected content.
            locked.UnionWith(graph.Nodes.Keys.Where(id => !workspaceIds.Contains(id)));
        }
        // With no baseline the diff is empty; a baseline with no Nodes or with an added list is
        // taken as a ready-made diff, using its diff property when present; otherwise a full
        // canvas is diffed against the current one.
        var diff = baseline is null ? new JObject()
            : baseline["Nodes"] is null || baseline["added"] is not null
            ? baseline["diff"] as JObject ?? baseline
            : RavenCanvasDiff.Compute(baseline, canvas);
        var added = Ids("added");
        if (Option(options, "touched"))
        {
            // The touched scope is added plus changed nodes; it replaces any explicit nodes list
            // but is first filtered by it, and may end up empty.
            var touched = added.Concat(Ids("changed")).ToList();
            var gone = Ids("removed").ToHashSet(StringComparer.Ordinal);
            // A removed node no longer appears in the current graph, so the groups it belonged to
            // are read from the baseline and their current members are pulled into scope.
            if (gone.Count > 0 && baseline?["Nodes"] is not null)
            {
                var hitGroups = RavenLayoutGraph.Objects(baseline["Nodes"]!).Where(n => gone.Contains(RavenLayoutGraph.Id(n)!)).SelectMany(n => RavenLayoutGraph.Ids(n["Groups"])).ToHashSet(StringComparer.Ordinal);
                touched.AddRange(graph.Groups.Where(p => hitGroups.Contains(p.Key)).SelectMany(p => RavenLayoutGraph.Ids(p.Value["Nodes"])));
            }
            if (nodes != null) { var allow = nodes.ToHashSet(StringComparer.Ordinal); touched = touched.Where(allow.Contains).ToList(); }
            nodes = touched;
        }
        if (workspaceIds != null)
            nodes = (nodes ?? [.. graph.Nodes.Keys]).Where(workspaceIds.Contains).ToList();
        // Captured before column scoping, so it records whether the caller asked for an unscoped
        // cleanup with nothing locked.
        var defaultWhole = nodes is null && locked.Count == 0;
        var inputColumns = columns;
        if (columns != null)
            columns = RavenSemanticColumns.Assign(canvas, canvas, columns, settings, options["workspace"]?.ToString(), nodes);
        // With arrangeGroups the state entry is dropped from the assigned columns.
        if (arrangeGroups && columns != null) columns.Remove("state");
        // An explicit but empty scope keeps columns inactive; a null scope still counts as
        // nonempty here.
        var columnsActive = columns != null && RavenSemanticColumns.Enabled(columns) && nodes?.Count != 0;
        if (columnsActive)
        {
            var inColumns = RavenLayoutGraph.Objects(columns!["columns"]).SelectMany(c => RavenLayoutGraph.Ids(c["groups"])).Where(graph.Members.ContainsKey).SelectMany(id => graph.Members[id]).ToHashSet(StringComparer.Ordinal);
            // Column scope keeps only unlocked nodes that are members of some group listed in a
            // column.
            nodes = (nodes ?? [.. graph.Nodes.Keys]).Where(inColumns.Contains).Where(id => !locked.Contains(id)).ToList();
            var named = new HashSet<string>(nodes);
            // Any group with one named member pulls in all of its members; a group with a locked
            // member throws instead. Members added here make later groups in the loop count as
            // named too.
            foreach (var id in RavenLayoutGraph.Objects(columns!["columns"]).SelectMany(c => RavenLayoutGraph.Ids(c["groups"])))
            {
                if (!graph.Members.TryGetValue(id, out var members) || !members.Any(named.Contains)) continue;
                var blocked = members.Where(locked.Contains).ToList();
                if (blocked.Count > 0) throw new RavenCleanupRefusal("The selected group crosses a lock or workspace boundary; cleanup was not applied.", new JObject { ["code"] = "cleanup-group-scope-blocked", ["group"] = id, ["excludedNodes"] = new JArray(blocked), ["retryable"] = false, ["next"] = "Choose a group fully inside the authorized workspace. Do not unlock content or repeat apply/solve." });
                named.UnionWith(members.Where(graph.Nodes.ContainsKey));
            }
            nodes = named.OrderBy(id => id, StringComparer.Ordinal).ToList();
            // Nodes left outside the column scope are locked, so the engine and the protected-node
            // check below leave them untouched.
            locked.UnionWith(graph.Nodes.Keys.Except(nodes));
        }
        if (nodes is null && locked.Count > 0) // no explicit scope but something is still protected: leave it alone
            nodes = graph.Nodes.Keys.Where(id => !locked.Contains(id)).ToList();
        var adapter = new RavenCleanupAdapter(settings);
        var inspection = adapter.Inspect(canvas);
        var engine = new RavenCleanupEngine(settings);
        // The whole-canvas Clean runs when there is no scope, or when an unscoped call covers more
        // than 300 nodes without force, even if column scoping set nodes; otherwise CleanScope
        // gets only unlocked nodes.
        var report = nodes is null || defaultWhole && graph.Nodes.Count > 300 && !force
            ? engine.Clean(inspection, relaySpan, force, grouped, groupIo, arrangeGroups && !columnsActive, added)
            : engine.CleanScope(inspection, nodes.Where(g => !locked.Contains(g)), relaySpan, force, locked, added, grouped, groupIo, arrangeGroups && !columnsActive);
        if (nodes is not null && locked.Count > 0 && report["scope"] is JObject scopeReport)
            scopeReport["lockedExcluded"] = locked.Count;
        // Workspace doors are skipped only when group I/O is off or the scope reports zero cleaned
        // nodes; a report with no scope count still gets them.
        if (groupIo != false && report["scope"]?["cleaned"]?.Value<int>() != 0)
            engine.WorkspaceDoors(inspection, report, [.. authority.Workspaces.Select(z => CanvasRect.From(z["rect"])!.Value)], report["metadataIDs"] is null ? null : RavenLayoutGraph.Ids(report["metadataIDs"]), locked);
        // Relays are applied unless disabled or the report mode is declined-too-large.
        var applied = adapter.Apply(canvas, report, !noRelays && report["mode"]?.ToString() != "declined-too-large", null);
        if (columns != null && !arrangeGroups && grouped != false)
            RavenSemanticColumns.PreserveOrigins(applied.Canvas, canvas, locked);
        RavenSemanticColumns.Plan? semanticColumns = null;
        // Columns are laid out when active, or when disabled but Assign changed them from the
        // caller's input; a declined-too-large report skips this.
        if ((columnsActive || columns != null && !RavenSemanticColumns.Enabled(columns) && !JToken.DeepEquals(columns, inputColumns)) && report["mode"]?.ToString() != "declined-too-large")
        {
            semanticColumns = RavenSemanticColumns.Build(applied.Canvas, canvas, columns, settings, options["workspace"]?.ToString(), locked, arrangeGroups);
            // The semantic column canvas replaces the applied canvas while the diagnostic from
            // Apply is kept.
            applied = (semanticColumns.Canvas, applied.Diagnostic);
        }
        // The workspace fit check runs only without semantic columns; any overflow refuses the
        // whole result.
        if (zones.Count > 0 && semanticColumns == null && new RavenCanvasPlacement(settings).FitWorkspaceBlocks(applied.Canvas, canvas, zones, report["metadataIDs"] is null ? null : RavenLayoutGraph.Ids(report["metadataIDs"])) is { Count: > 0 } overflow)
            throw new RavenCleanupRefusal("cleaned content exceeds its workspace; no changes applied", new JObject { ["gated"] = true, ["workspaceOverflow"] = overflow });
        var changed = new RavenLayoutGraph(applied.Canvas);
        var violations = semanticColumns?.Violations(applied.Canvas, canvas) ?? authority.Violations(changed, graph);
        var rigid = semanticColumns?.RigidNodes ?? [];
        // A locked node counts as changed if it existed before and is now missing or differs in
        // any JSON value; rigid semantic column nodes are exempt.
        var protectedChanged = locked.Where(id => !rigid.Contains(id) && graph.Nodes.TryGetValue(id, out var before) && (!changed.Nodes.TryGetValue(id, out var after) || !JToken.DeepEquals(before, after))).ToList();
        // The refusal carries the applied canvas along with the violations and changed protected
        // nodes.
        if (violations.Count > 0 || protectedChanged.Count > 0) throw new RavenCleanupRefusal("cleanup would change protected content", new JObject { ["violations"] = violations, ["protectedNodes"] = new JArray(protectedChanged) }, applied.Canvas);
        var result = applied.Diagnostic; result["nodes"] = graph.Nodes.Count;
        var geometryMeasured = graph.Nodes.Values.Count(n => n["Geometry"] is JObject);
        result["geometry"] = geometryMeasured > 0 ? "measured" : "estimated";
        // For example, 3 of 10 nodes with Geometry gives geometry measured and geometryPartial
        // "3/10 nodes measured"; with none it reports estimated.
        if (geometryMeasured > 0 && geometryMeasured < graph.Nodes.Count)
            result["geometryPartial"] = $"{geometryMeasured}/{graph.Nodes.Count} nodes measured";
        result["groups"] = RavenLayoutGraph.Objects(inspection["groups"]).Count();
        // Groups with more than 30 node IDs are listed by nickname, falling back to their ID.
        var oversized = graph.Groups.Values.Where(g => RavenLayoutGraph.Ids(g["Nodes"]).Count() > 30).Select(g => g["Nickname"] ?? g["ID"]!).ToList();
        if (oversized.Count > 0) result["groupsOversized"] = new JArray(oversized);
        result["groupAware"] = RavenCleanupRelays.Flag(report, "grouped");
        result["groupIoActive"] = RavenCleanupRelays.Flag(report, "groupIoMode");
        result["tagRoom"] = settings.Flag("layout.cleanup.tagRoom");
        result["highways"] = report["highways"]?.DeepClone() ?? new JObject();
        foreach (var key in new[] { "scope", "doorsSkipped", "workspaceDoors" })
            if (report[key] is not null) result[key] = report[key]!.DeepClone();
        // The doors list from Apply is renamed to doorsCreated when nonempty; an empty one is left
        // as doors.
        if (result["doors"] is JArray doors && doors.Count > 0)
        {
            result["doorsCreated"] = doors.DeepClone();
            result.Remove("doors");
        }
        // With relays disabled the engine's highway report is replaced by a disabled marker.
        if (noRelays) { result["relaysDisabled"] = true; result["highways"] = new JObject { ["disabled"] = true }; }
        var groupCycles = GroupCycles(inspection);
        if (groupCycles.Count > 0) result["groupCycles"] = groupCycles;
        if (semanticColumns != null) result["semanticColumns"] = semanticColumns.Report.DeepClone();
        if (columns != null)
        {
            // Counts nodes present both before and after whose point changed; new nodes are not
            // counted.
            result["moved"] = changed.Nodes.Count(p => graph.Nodes.TryGetValue(p.Key, out var before) && RavenLayoutGraph.Point(p.Value) != RavenLayoutGraph.Point(before));
        }
        return (applied.Canvas, result, report, semanticColumns!);

        // Diff entries may be objects with an ID or bare values; entries yielding null are
        // dropped, and a missing key yields an empty list.
        List<string> Ids(string key) => [.. ((diff[key] as JArray) ?? []).Select(t => t is JObject o ? o["ID"]?.ToString() : t.ToString()).Where(s => s != null).Select(s => s!)];
    }

    /// <summary>
    /// Reports pairs of groups that feed each other, after lifting every cross-group link to the
    /// pair of ancestors just below where the two groups' chains meet.
    /// </summary>
    private static JArray GroupCycles(JObject inspection)
    {
        var tree = new CleanupGroupTree(RavenLayoutGraph.Objects(inspection["groups"]));
        var byID = RavenCleanupGroups.Index(inspection);
        var owner = RavenCleanupGroups.Owners(byID);
        var links = new HashSet<(string First, string Second)>();
        foreach (var group in byID)
            foreach (var input in RavenLayoutGraph.Objects(group.Value["inputs"]))
                foreach (var source in RavenLayoutGraph.Ids(input["sources"]))
                {
                    // A source with no owning group resolves through a null group ID.
                    var sourceChain = tree.Chain(tree.Group(owner.TryGetValue(source, out var g) ? g : null));
                    var targetChain = tree.Chain(tree.Group(group.Key));
                    // The shared tail of the two chains is stripped, so the last remaining entries
                    // are the two groups that diverge below the common part.
                    while (sourceChain.Count > 0 && targetChain.Count > 0 && sourceChain[^1] == targetChain[^1]) { sourceChain.RemoveAt(sourceChain.Count - 1); targetChain.RemoveAt(targetChain.Count - 1); }
                    // When one chain is used up, one group contains the other, and the link is not
                    // recorded.
                    if (sourceChain.Count > 0 && targetChain.Count > 0) links.Add((sourceChain[^1], targetChain[^1]));
                }
        // A pair forms a cycle when the reverse link also exists; names sorted and joined make A
        // feeding B and B feeding A both give "A <-> B", deduplicated and then sorted.
        return new JArray(new HashSet<string>(links.Where(p => links.Contains((p.Second, p.First))).Select(p => string.Join(" <-> ", new[] { p.First, p.Second }.Select(g => RavenCleanupRelays.Nonempty(tree.Groups[g]["name"]) ?? g).OrderBy(s => s, StringComparer.Ordinal))), StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal));
    }
}
