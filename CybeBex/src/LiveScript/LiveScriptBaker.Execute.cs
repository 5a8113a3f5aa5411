using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace CybeBex.LiveScript;

/// <summary>
/// What a bake will touch, fixed when it is planned: the nodes and string-table entries in scope,
/// the preview and source objects involved and, for an output bake, the selected instances and the
/// modifier sources their frozen outputs replace.
/// </summary>
public sealed class LiveScriptBakePlan
{
    internal LiveScriptBakePlan(
        RhinoDoc document,
        LiveScriptBakeMode mode,
        IReadOnlyList<Guid> selectedNodeIds,
        IReadOnlyList<Guid> nodeIds,
        IReadOnlyList<string> entryKeys,
        IReadOnlyList<RhinoObject> objects,
        IReadOnlyList<LiveScriptInstanceKey>? instances,
        IReadOnlyCollection<Guid>? replacedSourceIds)
    {
        Mode = mode;
        NodeIds = nodeIds;
        EntryKeys = entryKeys;
        Objects = objects;
        ObjectIds = objects.Select(static item => item.Id).ToArray();
        Instances = instances ?? Array.Empty<LiveScriptInstanceKey>();
        ReplacedSourceIds = replacedSourceIds ?? Array.Empty<Guid>();
    }

    public LiveScriptBakeMode Mode { get; }
    public IReadOnlyList<Guid> NodeIds { get; }
    public IReadOnlyList<string> EntryKeys { get; }
    public IReadOnlyList<Guid> ObjectIds { get; }
    internal IReadOnlyList<RhinoObject> Objects { get; }
    internal IReadOnlyList<LiveScriptInstanceKey> Instances { get; }
    public IReadOnlyCollection<Guid> ReplacedSourceIds { get; }
}

public static partial class LiveScriptBaker
{
    /// <summary>
    /// An output bake freezes the preview objects of the selected instances and keeps every entry,
    /// so the graph stays live.
    /// </summary>
    private static LiveScriptBakePlan Create(RhinoDoc document, LiveScriptInstanceKey[] instances)
    {
        if (instances.Length == 0) throw new InvalidOperationException("Select Live Script output geometry or an attached source first.");
        var selected = instances.ToHashSet();
        var previews = LiveScriptStore.Objects(document)
            .Where(item => !item.IsDeleted && LiveScriptPreviewObjects.TryGetKey(item, out var key) && selected.Contains(key))
            .OrderBy(item => item.Id).ToArray();
        var nodes = instances.Select(static key => key.NodeId).Distinct().OrderBy(static id => id).ToArray();
        return new LiveScriptBakePlan(document, LiveScriptBakeMode.Outputs, nodes, nodes,
            nodes.Select(static id => LiveScriptStore.NodePrefix + id.ToString("D")).ToArray(), previews,
            instances, SelectedOutputOwnerIds(document, previews));
    }

    /// <summary>
    /// Runs in one undo record. Preview objects lose their preview tags and stay as ordinary objects.
    /// A graph or document bake also detaches the baked nodes from their sources and deletes the
    /// scoped entries; an output bake instead records the instances as baked on their nodes and
    /// deletes the modifier sources whose outputs were frozen.
    /// </summary>
    private static void Execute(RhinoDoc document, LiveScriptBakePlan plan)
    {
        var nodes = plan.NodeIds.ToHashSet();
        var record = document.BeginUndoRecord("Bake Raven Live Scripts");
        try
        {
            foreach (var item in plan.Objects)
            {
                if (LiveScriptPreviewObjects.IsPreview(item))
                    LiveScriptPreviewObjects.StripPreviewTags(document, item);
                else if (plan.Mode != LiveScriptBakeMode.Outputs)
                    LiveScriptStore.SetAttachments(document, item, LiveScriptStore.GetAttachments(item).Where(id => !nodes.Contains(id)));
            }
            foreach (var id in plan.ReplacedSourceIds)
                document.Objects.Delete(id, true);
            if (plan.Mode == LiveScriptBakeMode.Outputs)
            {
                foreach (var group in plan.Instances.GroupBy(static key => key.NodeId))
                {
                    var key = LiveScriptStore.NodePrefix + group.Key.ToString("D");
                    var stored = document.Strings.GetValue(LiveScriptStore.DocumentSection, key)
                        ?? throw new InvalidOperationException($"Live Script node '{group.Key:D}' no longer exists.");
                    var node = LiveScriptOutputBakePolicy.Add(LiveScriptJson.DeserializeNode(group.Key, stored),
                        group.Select(static instance => instance.ObjectId));
                    document.Strings.SetString(LiveScriptStore.DocumentSection, key, LiveScriptJson.SerializeNode(node));
                }
            }
            else
            {
                foreach (var key in plan.EntryKeys)
                    document.Strings.Delete(LiveScriptStore.DocumentSection, key);
            }
        }
        finally
        {
            if (record != 0) document.EndUndoRecord(record);
        }
    }
}
