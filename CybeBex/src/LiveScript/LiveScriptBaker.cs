/*
 * Builds bake plans that decide which live-script nodes, store entries and document objects a bake
 * covers, and runs a plan with timing and logging. The selection planners turn selected objects
 * into node ids or instance keys, using a preview object's own key or else the object's stored
 * attachments. The node-id planners pass those ids to Create, which narrows them through
 * LiveScriptBakeScope unless the whole document is baked. Bake wraps Execute, logs either
 * completion or failure with elapsed time, and rethrows failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;

namespace CybeBex.LiveScript;

public static partial class LiveScriptBaker
{
    public static LiveScriptBakePlan PlanSelected(RhinoDoc document)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        // Selected objects are read without lights or grips. Distinct keeps a node reached through
        // several selected objects from being listed twice.
        var selected = document.Objects.GetSelectedObjects(false, false)
            .SelectMany(AttachmentNodes)
            .Distinct().ToArray();
        return Create(document, LiveScriptBakeMode.ConnectedGraphs, selected);
    }

    public static LiveScriptBakePlan PlanSelectedOutputs(RhinoDoc document)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        return Create(document, SelectedOutputInstances(document));
    }

    internal static bool HasSelectedOutputs(RhinoDoc document)
    {
        // An empty selection returns false before the store is scanned. Otherwise the result is
        // true only if some undeleted stored object has a preview key that is in the selection.
        var selected = SelectedOutputInstances(document).ToHashSet();
        return selected.Count > 0 && LiveScriptStore.Objects(document).Any(item =>
            !item.IsDeleted && LiveScriptPreviewObjects.TryGetKey(item, out var key) && selected.Contains(key));
    }

    private static LiveScriptInstanceKey[] SelectedOutputInstances(RhinoDoc document)
    {
        // A preview object contributes its own key. Any other object contributes one key per
        // attachment, pairing the attached node id with the object's own id.
        return document.Objects.GetSelectedObjects(false, false)
            .SelectMany(item => LiveScriptPreviewObjects.TryGetKey(item, out var key)
                ? new[] { key }
                : LiveScriptStore.GetAttachments(item).Select(id => new LiveScriptInstanceKey(id, item.Id)))
            .Distinct().ToArray();
    }

    internal static HashSet<Guid> SelectedOutputOwnerIds(RhinoDoc document, IEnumerable<RhinoObject> items)
    {
        var result = new HashSet<Guid>();
        // Preview objects are grouped by node id, so the adoption decision is made once per node
        // and then applied to every owner in that group.
        foreach (var group in items.Where(item => LiveScriptPreviewObjects.TryGetKey(item, out _))
            .GroupBy(item =>
            {
                LiveScriptPreviewObjects.TryGetKey(item, out var key);
                return key.NodeId;
            }))
        {
            // A single owner flagged "1" is enough. Otherwise the node's stored JSON must declare
            // a geometry output.
            var adoptsOrphan = group.Any(owner =>
                owner.Attributes.GetUserString("Raven.LiveScriptModifierOutput") == "1");
            if (!adoptsOrphan)
            {
                // The entry name is "node:" followed by the hyphenated GUID format, which matches
                // the prefix that Create parses.
                var raw = document.Strings.GetValue("Raven.LiveScripts", "node:" + group.Key.ToString("D"));
                try
                {
                    adoptsOrphan = raw is not null
                        && LiveScriptJson.DeserializeNode(group.Key, raw).GeometryOutput is not null;
                }
                catch (Exception exception) when (exception is JsonException or ArgumentException
                    or NotSupportedException)
                {
                    // Corrupt durable state cannot authorize adoption.
                }
            }
            if (!adoptsOrphan) continue;

            foreach (var owner in group)
            {
                // Keys with an empty object id are skipped, and only outputs that still exist and
                // are undeleted are returned.
                if (!LiveScriptPreviewObjects.TryGetKey(owner, out var key) || key.ObjectId == Guid.Empty)
                    continue;
                var output = document.Objects.FindId(key.ObjectId);
                if (output is not null && !output.IsDeleted) result.Add(key.ObjectId);
            }
        }
        return result;
    }

    public static LiveScriptBakePlan PlanAll(RhinoDoc document)
    {
        return Create(document, LiveScriptBakeMode.Document, Array.Empty<Guid>());
    }

    private static IEnumerable<Guid> AttachmentNodes(RhinoObject item)
    {
        return LiveScriptPreviewObjects.TryGetKey(item, out var instance)
            ? new[] { instance.NodeId }
            : LiveScriptStore.GetAttachments(item);
    }

    private static LiveScriptBakePlan Create(
        RhinoDoc document, LiveScriptBakeMode mode, Guid[] explicitNodes)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        // Document mode loads no definitions and builds no scope, so its node set comes straight
        // from the raw entry names.
        var all = mode is LiveScriptBakeMode.Document;
        var entryNames = document.Strings.GetEntryNames("Raven.LiveScripts");
        var definitions = all
            ? Array.Empty<LiveScriptDefinition>()
            : LiveScriptStore.Load(document);
        var scope = all ? null : LiveScriptBakeScope.FromSelection(
            definitions, explicitNodes, entryNames,
            LiveScriptModifiers.ModifierPredecessors(document, definitions, true).Select(item =>
                new KeyValuePair<Guid, Guid>(item.Key.NodeId, item.Value)));
        // For example, an entry "node:abc" fails Guid.TryParse and becomes Guid.Empty, which the
        // next filter drops. Names without the prefix are ignored.
        var nodes = scope?.NodeIds.ToHashSet() ?? entryNames
            .Where(name => name.StartsWith("node:", StringComparison.Ordinal))
            .Select(name => Guid.TryParse(name["node:".Length..], out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty).ToHashSet();
        // Document mode keeps preview objects and objects carrying either user string. Other modes
        // keep objects attached to a node in scope. Ordering by id makes the plan deterministic.
        var objects = LiveScriptStore.Objects(document)
            .Where(item => !item.IsDeleted && (all
                ? LiveScriptPreviewObjects.IsPreview(item)
                    || item.Attributes.GetUserString("Raven.LiveScriptIds") is not null
                    || item.Attributes.GetUserString("Raven.LiveScriptEmptyModifierOutput") is not null
                : AttachmentNodes(item).Any(nodes.Contains))).OrderBy(item => item.Id).ToArray();
        return new LiveScriptBakePlan(document, mode, explicitNodes, nodes.OrderBy(id => id).ToArray(),
            (scope?.EntryKeys ?? entryNames).ToArray(), objects, null, null);
    }

    public static void Bake(RhinoDoc document, LiveScriptBakePlan plan)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        if (plan is null) throw new ArgumentNullException(nameof(plan));
        // The log is tied to the document's runtime serial number.
        var log = new LiveScriptLog(document.RuntimeSerialNumber);
        var stopwatch = Stopwatch.StartNew();
        try
        {
            Execute(document, plan);
            log.Info("live_script_bake_completed", ("mode", plan.Mode),
                ("node_count", plan.NodeIds.Count), ("object_count", plan.ObjectIds.Count),
                ("duration_ms", stopwatch.Elapsed.TotalMilliseconds));
        }
        catch (Exception exception)
        {
            log.Error("live_script_bake_failed", exception, ("mode", plan.Mode),
                ("duration_ms", stopwatch.Elapsed.TotalMilliseconds));
            // The failure is rethrown after logging, which preserves the original stack trace for
            // callers.
            throw;
        }
    }
}
