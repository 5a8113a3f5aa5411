/*
 * Works out, for each object, which attached Live Script node supplies each later node's geometry
 * input. It also decides whether a baked object still belongs to its producing node, and builds
 * the script graph with those modifier edges. The document overload reads the attachment lists of
 * non-deleted objects through LiveScriptStore and hands them to the list-based overload.
 * BuildGraph passes the result to LiveScriptGraph.Build as node-to-predecessor pairs, or passes
 * null when there is no document or no node declares a geometryOutput.
 * LiveScriptModifierPresentation is a display conduit that hides a set of source objects in one
 * document.
 */
namespace CybeBex.LiveScript;

using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

internal static partial class LiveScriptModifiers
{
    internal static IReadOnlyDictionary<LiveScriptInstanceKey, Guid> ModifierPredecessors(
        RhinoDoc document,
        IReadOnlyList<LiveScriptDefinition> definitions,
        bool includeDisabled = false)
    {
        return ModifierPredecessors(
            definitions,
            LiveScriptStore.Objects(document)
                .Where(item => !item.IsDeleted)
                .Select(item => new KeyValuePair<
                    Guid,
                    IReadOnlyList<Guid>>(item.Id, LiveScriptStore.GetAttachments(item))),
            includeDisabled);
    }

    /// <summary>
    /// Walks each object's attachment list in order and maps every attached node on that object to
    /// the nearest earlier attached node that declares a geometryOutput (enabled only, unless
    /// includeDisabled); that node's output for the object is the node's geometry input.
    /// </summary>
    internal static IReadOnlyDictionary<LiveScriptInstanceKey, Guid> ModifierPredecessors(
        IReadOnlyList<LiveScriptDefinition> definitions,
        IEnumerable<KeyValuePair<Guid, IReadOnlyList<Guid>>> attachments,
        bool includeDisabled = false)
    {
        // When ids repeat, the first definition wins. Attachment ids with no node definition are
        // skipped and do not reset the chain.
        var nodes = definitions.OfType<LiveScriptNodeDefinition>().GroupBy(static item => item.Id)
            .ToDictionary(static group => group.Key, static group => group.First());
        var targets = new Dictionary<LiveScriptInstanceKey, Guid>();
        foreach (var attachment in attachments)
        {
            Guid? previous = null;
            foreach (var nodeId in attachment.Value)
            {
                if (!nodes.TryGetValue(nodeId, out var node)) continue;
                // Example with attachments [A(geo), B, C(geo), D]: B and C map to A, and D maps to
                // C. If a node appears twice on the same object, the later mapping overwrites the
                // earlier one.
                if (previous is { } target) targets[new LiveScriptInstanceKey(nodeId, attachment.Key)] = target;
                // This runs after the mapping, so a disabled producer still gets its own
                // predecessor but is not used as the source for nodes after it.
                if (node.GeometryOutput is not null && (includeDisabled || node.Enabled)) previous = nodeId;
            }
        }
        return targets;
    }

    /// <summary>Reports whether a baked object is still current for its producing node.</summary>
    internal static bool IsCurrentBake(
        RhinoDoc document,
        IReadOnlyList<LiveScriptDefinition> live,
        LiveScriptInstanceKey key)
    {
        var node = live.OfType<LiveScriptNodeDefinition>()
            .FirstOrDefault(item => item.Id == key.NodeId);
        // The bake is stale if its node is missing, disabled, or refused by the bake policy for
        // this object.
        if (node is null || !node.Enabled || !LiveScriptOutputBakePolicy.Allows(node, key.ObjectId))
        {
            return false;
        }

        // A bake with an empty object id is not tied to any object, so it is current once the node
        // checks above pass.
        if (key.ObjectId == Guid.Empty)
        {
            return true;
        }

        // A null document or a deleted object makes the bake stale.
        var rhinoObject = document?.Objects.FindId(key.ObjectId);
        if (rhinoObject is null || rhinoObject.IsDeleted)
        {
            return false;
        }
        var attached = LiveScriptStore.GetAttachments(rhinoObject);
        if (!attached.Contains(key.NodeId))
        {
            return false;
        }

        // A node with no geometry output only has to stay attached.
        if (node.GeometryOutput is null)
        {
            return true;
        }

        // The last enabled geometry producer in the object's own chain (its attachment order, not
        // the definitions' stored order) owns its bake.
        return attached.LastOrDefault(id => live.OfType<LiveScriptNodeDefinition>()
            .Any(item =>
                item.Id == id &&
                item.Enabled &&
                item.GeometryOutput is not null)) == key.NodeId;
    }

    internal static LiveScriptGraph BuildGraph(
        RhinoDoc document,
        IReadOnlyList<LiveScriptDefinition> definitions)
    {
        // Null tells Build to add no modifier edges. One node attached to several objects can
        // appear in several pairs.
        return LiveScriptGraph.Build(
            definitions,
            document is null ||
            !definitions.OfType<LiveScriptNodeDefinition>().Any(static item => item.GeometryOutput is not null)
                ? null
                : ModifierPredecessors(document, definitions).Select(item => new KeyValuePair<Guid, Guid>(
                    item.Key.NodeId,
                    item.Value)));
    }
}

/// <summary>
/// Hides source objects in the document whose runtime serial matches, both from culling and from
/// drawing, so only modifier outputs show.
/// </summary>
internal sealed class LiveScriptModifierPresentation : DisplayConduit, IDisposable
{
    private readonly uint _documentSerial;
    private HashSet<Guid> _sources = new();

    internal LiveScriptModifierPresentation(uint documentSerial)
    {
        _documentSerial = documentSerial;
    }

    internal bool Contains(Guid id)
    {
        return _sources.Contains(id);
    }

    internal bool SetHiddenSources(IEnumerable<Guid> ids)
    {
        // Guid.Empty is dropped. The method returns false, and leaves the filter alone, when the
        // set has not changed.
        var next = ids.Where(static id => id != Guid.Empty).ToHashSet();
        if (_sources.SetEquals(next))
        {
            return false;
        }

        _sources = next;
        // The id filter limits conduit callbacks to these objects, and the conduit is enabled only
        // while the set is non-empty.
        SetObjectIdFilter(next);
        Enabled = next.Count > 0;
        return true;
    }

    protected override void ObjectCulling(CullObjectEventArgs e)
    {
        // The serial check keeps objects with the same ids in other open documents visible.
        if (e.RhinoDoc?.RuntimeSerialNumber == _documentSerial &&
            e.RhinoObject is not null &&
            Contains(e.RhinoObject.Id))
        {
            e.CullObject = true;
        }
    }

    protected override void PreDrawObject(DrawObjectEventArgs e)
    {
        if (e.RhinoDoc?.RuntimeSerialNumber == _documentSerial &&
            e.RhinoObject is not null &&
            Contains(e.RhinoObject.Id))
        {
            e.DrawObject = false;
        }
    }

    /// <summary>
    /// Disables the conduit and clears both the set and the id filter.
    /// </summary>
    public void Dispose()
    {
        Enabled = false;
        _sources.Clear();
        SetObjectIdFilter(Array.Empty<Guid>());
    }
}
