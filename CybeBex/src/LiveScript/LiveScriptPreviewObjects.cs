/*
 * Keeps Rhino document objects that show the geometry a live script node produced for each (node,
 * source object) key, plus an in-memory map from each key to its object ids. Publish is the entry
 * point. It collects the active keys from the runtime cache and, when reconciliation is pending,
 * rebuilds the map from tagged document objects. It then removes results for inactive keys and
 * republishes only keys whose cached execution key differs from the last published one. Preview
 * objects are recognised by user strings on their attributes and share one prefixed group per key.
 * Modifier outputs copy their source's attributes and hide the source through the presentation
 * helper.
 */
using System.Drawing;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace CybeBex.LiveScript;

internal sealed partial class LiveScriptPreviewObjects : IDisposable
{
    /// <summary>
    /// Object colour for plain previews; modifier outputs take their source's attributes instead.
    /// </summary>
    private static readonly Color CurrentColor = Color.FromArgb(74, 144, 226);
    /// <summary>
    /// User-string tags on published objects: IsPreview accepts only MarkerKey "1", NodeKey and
    /// SourceObjectKey hold the key's GUIDs in "D" format, PieceKey holds the output index and
    /// ModifierKey flags modifier outputs.
    /// </summary>
    internal const string MarkerKey = "Raven.LiveScriptPreview";
    internal const string NodeKey = "Raven.LiveScriptPreviewNodeId";
    internal const string SourceObjectKey = "Raven.LiveScriptPreviewSourceObjectId";
    internal const string ModifierKey = "Raven.LiveScriptModifierOutput";
    internal const string PieceKey = "Raven.LiveScriptPreviewPiece";
    /// <summary>
    /// Groups are recognised by this prefix with ordinal comparison, both when stripping tags and
    /// when deleting abandoned groups.
    /// </summary>
    internal const string GroupNamePrefix = "__Raven_LiveScriptPreview_";
    /// <summary>
    /// Publish does nothing for a document whose RuntimeSerialNumber differs from this value.
    /// </summary>
    private readonly uint _documentSerial;
    private readonly LiveScriptRuntime _runtime;
    private readonly Func<long> _currentEpoch;
    private readonly Func<IEnumerable<Guid>> _nodeIds;
    private readonly Func<LiveScriptInstanceKey, bool> _isVisible;
    /// <summary>
    /// A non-null result marks the node as a modifier whose output stands in for the source object;
    /// null means a plain preview, and this switch is read throughout the class.
    /// </summary>
    private readonly Func<Guid, string> _geometryOutput;
    private readonly LiveScriptModifierPresentation _presentation;
    private bool _disposed;
    /// <summary>
    /// Last published state per key; after a successful publication ObjectIds holds document ids in
    /// piece order, and an entry with no ids stands for an empty modifier result.
    /// </summary>
    private readonly Dictionary<LiveScriptInstanceKey, PublishedResult> _published
        = new();
    /// <summary>
    /// Starts true so the first Publish rebuilds the map from tagged objects already in the
    /// document.
    /// </summary>
    private bool _reconcileDocument = true;
    private sealed class PublishedResult
    {
        /// <summary>
        /// Null forces the key to be republished on the next pass, which InvalidatePublishedState
        /// relies on.
        /// </summary>
        internal string? ExecutionKey;
        internal List<Guid> ObjectIds = new();
    }

    internal LiveScriptPreviewObjects(
        uint documentSerial,
        LiveScriptRuntime runtime,
        Func<long> currentEpoch,
        Func<IEnumerable<Guid>> nodeIds,
        Func<LiveScriptInstanceKey, bool> isVisible,
        Func<Guid, string> geometryOutput)
    {
        _documentSerial = documentSerial;
        _runtime = runtime;
        _currentEpoch = currentEpoch;
        _nodeIds = nodeIds;
        _isVisible = isVisible;
        _geometryOutput = geometryOutput;
        _presentation = new(documentSerial);
    }

    internal bool IsPreviewObjectId(Guid id)
    {
        // Scans every published id list, so only ids already in the map count, not tagged objects
        // that have not yet been recovered.
        return _published.Values.Any(result => result.ObjectIds.Contains(id));
    }

    internal static bool IsPreview(RhinoObject rhinoObject)
    {
        return rhinoObject.Attributes.GetUserString(MarkerKey) == "1";
    }

    internal static void StripPreviewTags(RhinoDoc document,
                                          RhinoObject rhinoObject)
    {
        // Objects without the marker are left untouched, including their group memberships.
        if (!IsPreview(rhinoObject)) return;
        // Edits go to a duplicate that is written back through ModifyAttributes.
        var attributes = rhinoObject.Attributes.Duplicate();
        StripPreviewTags(attributes);
        // A null group list is handled as no groups.
        foreach (var group in attributes.GetGroupList() ??
                 Array.Empty<int>())
        {
            // Only prefixed preview groups are left; other group memberships stay.
            if (document.Groups.GroupName(group)?.StartsWith(
                    GroupNamePrefix,
                    StringComparison.Ordinal) == true)
            {
                attributes.RemoveFromGroup(group);
            }
        }
        document.Objects.ModifyAttributes(rhinoObject, attributes, true);
    }

    /// <summary>
    /// Marks the object as a preview, so a copy of a preview object is not treated as a source
    /// object.
    /// </summary>
    internal static void MarkPreview(RhinoDoc document, RhinoObject rhinoObject)
    {
        var attributes = rhinoObject.Attributes.Duplicate();
        attributes.SetUserString(MarkerKey, "1");
        document.Objects.ModifyAttributes(rhinoObject, attributes, true);
    }

    internal static void StripPreviewTags(ObjectAttributes attributes)
    {
        // Removes every tag PublicationAttributes writes; the empty-output marker kept on source
        // objects is not among them.
        attributes.DeleteUserString(ModifierKey);
        attributes.DeleteUserString(MarkerKey);
        attributes.DeleteUserString(NodeKey);
        attributes.DeleteUserString(SourceObjectKey);
        attributes.DeleteUserString(PieceKey);
    }

    internal bool Publish(RhinoDoc document)
    {
        // Returns false without touching the document when disposed or when given another
        // document.
        if (_disposed || document.RuntimeSerialNumber != _documentSerial) return false;
        bool changed = false;
        try
        {
            changed = PublishCore(document);
        }
        finally
        {
            // Runs in finally so the hidden-source set follows the map even when PublishCore
            // throws partway through; both change flags are combined.
            changed |= SyncHiddenSources(document);
        }
        return changed;
    }

    private bool PublishCore(RhinoDoc document)
    {
        bool changed = false;
        var nodeIds = _nodeIds().ToHashSet();
        // Active keys start as every visible (node, cached object) pair from the runtime.
        var active = nodeIds
            .SelectMany(nodeId => _runtime.CachedObjects(nodeId)
                .Select(target =>
                    new LiveScriptInstanceKey(nodeId, target)))
            .Where(_isVisible).ToHashSet();
        // ToDictionary throws if NodeEvidence reports the same node id twice.
        var nodeStates = _runtime.NodeEvidence().ToDictionary(
            item => item.NodeId,
            item => item.State);
        // While reconciling, candidates come from document objects: their preview tags, else the
        // empty-modifier marker on a source (node from the marker, object from the source's id),
        // else the default key; otherwise candidates are the keys already published.
        foreach (var key in _reconcileDocument
                     ? LiveScriptStore.Objects(document)
                         .Select(result => TryGetKey(result, out var previewKey)
                             ? previewKey
                             : Guid.TryParse(
                                 result.Attributes.GetUserString(
                                     "Raven.LiveScriptEmptyModifierOutput"),
                                 out var emptyNodeId)
                                 ? new LiveScriptInstanceKey(emptyNodeId, result.Id)
                                 : default)
                     : _published.Keys)
        {
            // A visible key with no current execution context is kept, so its earlier result
            // survives until the node runs again. Keys whose node is Blocked or Disabled are left
            // out and get removed below.
            if (nodeIds.Contains(key.NodeId) && _isVisible(key) &&
                _runtime.CachedExecutionKey(key.NodeId, key.ObjectId) == null &&
                (!nodeStates.TryGetValue(key.NodeId, out var state) ||
                 state is not (LiveScriptNodeState.Blocked
                      or LiveScriptNodeState.Disabled)))
            {
                active.Add(key);
            }
        }
        // The flag is cleared only after RecoverOrphans returns, so an exception there makes the
        // next Publish reconcile again.
        if (_reconcileDocument)
        {
            changed |= RecoverOrphans(document, active);
            _reconcileDocument = false;
        }
        // Taken as an array because Remove edits the map during the loop.
        foreach (var removed in _published.Keys.Where(key => !active.Contains(key)).ToArray())
        {
            Remove(document, removed);
            changed = true;
        }
        // Runs for every active key, not just republished ones, so later changes to a source's
        // attributes reach its existing outputs.
        foreach (var key in active)
            changed |= UpdateModifierAppearance(document, key);
        // Sorted by node then object id, so keys are published in the same order on every pass.
        foreach (var key in active.OrderBy(key => key.NodeId).ThenBy(key => key.ObjectId))
        {
            var executionKey = _runtime.CachedExecutionKey(key.NodeId, key.ObjectId);
            // A null execution key means there is nothing to show yet, and an equal one means the
            // document already shows it: published "A" with cached "A" is skipped, while cached
            // "B" is republished.
            if (executionKey == null ||
                (_published.TryGetValue(key, out var published) &&
                 string.Equals(published.ExecutionKey, executionKey,
                               StringComparison.Ordinal)))
                continue;
            var geometry = _runtime.InstanceGeometryPreview(
                key.NodeId,
                key.ObjectId,
                _currentEpoch(),
                out _,
                _geometryOutput(key.NodeId));
            try
            {
                changed |= Publish(document, key, geometry);
                // Modifier sources record whether this run produced zero pieces, so an empty
                // result is found again during reconciliation.
                if (_geometryOutput(key.NodeId) is not null)
                    MarkEmpty(document, key, geometry.Count == 0);
            }
            finally
            {
                // Preview geometry is disposed here whether or not publishing threw.
                foreach (var item in geometry) item.Dispose();
            }
            // Reached only after Publish succeeded, which stored a fresh entry for this key.
            _published[key].ExecutionKey = executionKey;
        }
        ResynchronizeSelection(document);
        RemoveAbandonedGroups(document);
        return changed;
    }

    private bool Publish(RhinoDoc document,
                         LiveScriptInstanceKey key,
                         IReadOnlyList<GeometryBase> output)
    {
        // Checked before any document change, so invalid or unsupported output throws with the old
        // objects untouched.
        if (output.Any(geometry => !geometry.IsValid || geometry is not
            (Rhino.Geometry.Point or PointCloud or Curve or Brep or Extrusion or Surface
             or Mesh or SubD)))
            throw new InvalidOperationException(
                "Live Script returned invalid or unsupported preview geometry; "
                + "existing results were kept.");
        // Publish before deleting so an unsupported type cannot erase the
        // previous valid result.
        var old = FindPreview(document, key)
            .OrderBy(item => int.TryParse(
                item.Attributes.GetUserString(PieceKey), out var index)
                ? index : 0)
            .ToArray();
        // Copies of the old geometry and attributes let the catch block restore them; finally
        // disposes them.
        var restorable = old.Select(item => new
        {
            Id = item.Id,
            Geometry = item.Geometry.Duplicate(),
            Attributes = item.Attributes.Duplicate(),
        }).ToArray();
        // If any old piece was selected, every published piece is selected.
        bool preserveSelection = old.Any(item => item.IsSelected(false) > 0);
        var ids = new List<Guid>(output.Count);
        bool changed = false;
        var createdIds = new List<Guid>();
        var replaced = new List<RhinoObject>();
        var groupIndex = OutputGroupIndex(document, key);
        try
        {
            for (var i = 0; i < output.Count; i++)
            {
                // Rhino's message pump gets a turn once per piece (at most every 75 ms), so a long
                // publication keeps the UI responsive.
                LiveScriptUiPump.PumpIfDue();
                Guid id;
                // Piece i reuses the old object at index i only when both have the same
                // ObjectType. Example: old [Curve, Brep] and new [Curve, Mesh] keep piece 0's id,
                // add the Mesh as a new object and queue the Brep for removal.
                if (i < old.Length && old[i].Geometry.ObjectType == output[i].ObjectType)
                {
                    id = old[i].Id;
                    // Identical geometry is not replaced, so an unchanged piece leaves changed
                    // false.
                    if (!GeometrySemanticallyEquals(old[i].Geometry, output[i]))
                    {
                        if (!document.Objects.Replace(id, output[i], true))
                            throw new InvalidOperationException(
                                $"Node {key.NodeId}, output piece {i}: Rhino " +
                                $"could not replace {old[i].Geometry.GetType().Name} " +
                                $"with {output[i].GetType().Name}.");
                        changed = true;
                    }
                    // Only modifier outputs have their reused attributes rewritten here.
                    if (_geometryOutput(key.NodeId) is not null &&
                        !document.Objects.ModifyAttributes(
                            id,
                            PublicationAttributes(document, key, i, groupIndex),
                            true))
                        throw new InvalidOperationException(
                            "Rhino could not update modifier output attributes.");
                }
                else
                {
                    id = document.Objects.Add(
                        output[i],
                        PublicationAttributes(document, key, i, groupIndex));
                    if (id == Guid.Empty)
                        throw new InvalidOperationException(
                            $"Node {key.NodeId}, output piece {i}: Rhino could not add " +
                            output[i].GetType().Name + ".");
                    // Ids added in this call are tracked so recovery can remove them.
                    createdIds.Add(id);
                    if (i < old.Length) replaced.Add(old[i]);
                    changed = true;
                }
                ids.Add(id);
                if (preserveSelection)
                    document.Objects.FindId(id)?.Select(true);
            }
            // Old objects are removed only after every new piece is in place.
            foreach (var previous in replaced)
            {
                if (!Remove(document, previous))
                    throw new InvalidOperationException(
                        $"Node {key.NodeId}: Rhino could not remove replaced output " +
                        previous.Id.ToString() + ".");
            }
            // Old pieces past the new count are removed: 3 old and 1 new removes indexes 1 and 2.
            for (var i = output.Count; i < old.Length; i++)
            {
                if (!Remove(document, old[i]))
                    throw new InvalidOperationException(
                        "Rhino could not remove an obsolete output.");
                changed = true;
            }
            // ExecutionKey stays null here; PublishCore sets it.
            _published[key] = new() { ObjectIds = ids };
            return changed;
        }
        catch (Exception failure)
        {
            // The original failure comes first, and recovery failures are appended after it.
            var recovery = new List<Exception> { failure };
            foreach (var id in createdIds)
            {
                var item = document.Objects.FindId(id);
                if (item is not null && !Remove(document, item))
                    recovery.Add(new InvalidOperationException(
                        "Could not remove a partial output " + id.ToString()));
            }
            foreach (var previous in restorable)
            {
                try
                {
                    // A surviving old object gets its copied geometry and attributes back;
                    // otherwise it is re-added and must return under its old id, which the copied
                    // attributes carry.
                    var existing = document.Objects.FindId(previous.Id);
                    if (existing is not null && !existing.IsDeleted)
                    {
                        if (!document.Objects.Replace(previous.Id, previous.Geometry, true) ||
                            !document.Objects.ModifyAttributes(
                                previous.Id, previous.Attributes, true))
                            throw new InvalidOperationException(
                                "Could not restore output " + previous.Id.ToString());
                    }
                    else if (document.Objects.Add(previous.Geometry, previous.Attributes)
                             != previous.Id)
                        throw new InvalidOperationException(
                            "Could not restore output identity " + previous.Id.ToString());
                }
                catch (Exception recoveryFailure)
                {
                    recovery.Add(recoveryFailure);
                }
            }
            // An aggregate is thrown only when some recovery step failed; otherwise the original
            // exception is rethrown.
            if (recovery.Count > 1)
                throw new AggregateException(
                    "Output publication failed and recovery was incomplete; use Undo.",
                    recovery);
            throw;
        }
        finally
        {
            foreach (var item in restorable)
            {
                item.Geometry.Dispose();
                item.Attributes.Dispose();
            }
        }
    }

    private static bool GeometrySemanticallyEquals(GeometryBase left,
                                                   GeometryBase right)
    {
        // The cheap type and CRC checks run first, so GeometryEquals runs only when both match.
        return left.ObjectType == right.ObjectType &&
               left.DataCRC(0) == right.DataCRC(0) &&
               GeometryBase.GeometryEquals(left, right);
    }

    private ObjectAttributes PublicationAttributes(RhinoDoc document,
                                                   LiveScriptInstanceKey key,
                                                   int index,
                                                   int groupIndex)
    {
        var attributes = new ObjectAttributes
        {
            Name = "Raven Live Script preview",
            ColorSource = ObjectColorSource.ColorFromObject,
            ObjectColor = CurrentColor,
        };
        // An empty object id means the key has no source object.
        var source = key.ObjectId == Guid.Empty
            ? null : document.Objects.FindId(key.ObjectId);
        if (_geometryOutput(key.NodeId) is not null && source is not null &&
            !source.IsDeleted)
        {
            // The copy gets an empty ObjectId so Add assigns a new id; groups, attachments and old
            // tags are removed before ModifierKey is set.
            attributes = source.Attributes.Duplicate();
            attributes.ObjectId = Guid.Empty;
            attributes.RemoveFromAllGroups();
            LiveScriptStore.SetAttachments(attributes, Array.Empty<Guid>());
            StripPreviewTags(attributes);
            attributes.SetUserString(ModifierKey, "1");
        }
        // Tags are written after any copy, so copied values never override them.
        attributes.SetUserString(MarkerKey, "1");
        attributes.SetUserString(NodeKey, key.NodeId.ToString("D"));
        attributes.SetUserString(SourceObjectKey, key.ObjectId.ToString("D"));
        attributes.SetUserString(PieceKey, index.ToString(CultureInfo.InvariantCulture));
        // A negative group index leaves the object ungrouped.
        if (groupIndex >= 0) attributes.AddToGroup(groupIndex);
        return attributes;
    }

    private int OutputGroupIndex(RhinoDoc document,
                                 LiveScriptInstanceKey key)
    {
        var groupName = GroupName(key);
        var groupIndex = document.Groups.Find(groupName);
        // Finds the key's group or adds it, so every publication of a key shares one group.
        return groupIndex >= 0 ? groupIndex : document.Groups.Add(groupName);
    }

    internal static string GroupName(LiveScriptInstanceKey key)
    {
        // Node N with object O gives prefix + N + "_" + O; an empty object id gives prefix + N.
        return GroupNamePrefix + key.NodeId.ToString("D") +
               (key.ObjectId == Guid.Empty ? ""
                : "_" + key.ObjectId.ToString("D"));
    }

    private void RemoveAbandonedGroups(RhinoDoc document)
    {
        foreach (var group in document.Groups
            .Where(group => !group.IsDeleted && group.Name.StartsWith(
                GroupNamePrefix, StringComparison.Ordinal))
            .ToArray())
        {
            var members = document.Groups.GroupMembers(group.Index);
            // A group is kept while any member is not deleted; a null member list or all-deleted
            // members lead to deletion.
            if (members != null &&
                !members.All(member => member.IsDeleted)) continue;
            document.Groups.Delete(group.Index);
        }
    }

    private void MarkEmpty(RhinoDoc document,
                           LiveScriptInstanceKey key,
                           bool isEmpty)
    {
        var source = document.Objects.FindId(key.ObjectId);
        if (source == null || source.IsDeleted) return;
        var current = source.Attributes.GetUserString(
            "Raven.LiveScriptEmptyModifierOutput");
        // The marker on the source holds the node id in "D" format, and it is removed when the
        // output has pieces.
        var replacement = isEmpty ? key.NodeId.ToString("D") : null;
        // Nothing is written when the source already has the wanted state.
        if (current == replacement) return;
        var attributes = source.Attributes.Duplicate();
        if (isEmpty)
            attributes.SetUserString("Raven.LiveScriptEmptyModifierOutput",
                                     replacement!);
        else attributes.DeleteUserString("Raven.LiveScriptEmptyModifierOutput");
        if (!document.Objects.ModifyAttributes(source.Id, attributes, true))
            throw new InvalidOperationException(
                "Rhino could not persist the empty modifier result.");
    }

    internal bool SyncHiddenSources(RhinoDoc document)
    {
        // Sources of visible modifier outputs are passed to the presentation as hidden; its change
        // flag is returned.
        return _presentation.SetHiddenSources(
            _published.Keys.Where(key => _isVisible(key) &&
                                         _geometryOutput(key.NodeId) != null)
                .Select(key => key.ObjectId));
    }

    internal bool ShouldDisplayAnnotations(Guid objectId)
    {
        // Annotations show only for objects the presentation does not hold as hidden.
        return !_presentation.Contains(objectId);
    }

    internal void ResynchronizeSelection(RhinoDoc document)
    {
        foreach (var result in _published.Where(
                     item => _geometryOutput(item.Key.NodeId) != null))
        {
            // A missing source gives null, and null > 0 is false, so its outputs are
            // unhighlighted.
            var selected = document.Objects.FindId(result.Key.ObjectId)
                ?.IsSelected(false) > 0;
            foreach (var id in result.Value.ObjectIds)
                document.Objects.FindId(id)?.Highlight(selected);
        }
    }

    private bool UpdateModifierAppearance(RhinoDoc document,
                                          LiveScriptInstanceKey key)
    {
        if (_geometryOutput(key.NodeId) is null) return false;
        bool changed = false;
        var groupIndex = OutputGroupIndex(document, key);
        foreach (var result in FindPreview(document, key))
        {
            // An unparsable piece index falls back to 0.
            int.TryParse(result.Attributes.GetUserString(PieceKey), out var index);
            var expected =
                PublicationAttributes(document, key, index, groupIndex);
            // The id is copied onto the expected attributes so it does not decide the comparison.
            expected.ObjectId = result.Id;
            // Attributes are compared through their JSON form, and only objects that differ are
            // rewritten.
            if (result.Attributes.ToJSON(new SerializationOptions()) ==
                expected.ToJSON(new SerializationOptions())) continue;
            if (!document.Objects.ModifyAttributes(result.Id, expected, true))
                throw new InvalidOperationException(
                    "Rhino could not synchronize modifier appearance.");
            changed = true;
        }
        return changed;
    }

    private void Remove(RhinoDoc document, LiveScriptInstanceKey key)
    {
        // Objects are found by their tags rather than by the map, so stray tagged objects for the
        // key are purged as well.
        foreach (var result in FindPreview(document, key)) Remove(document, result);
        _published.Remove(key);
    }

    private bool RecoverOrphans(RhinoDoc document,
                                HashSet<LiveScriptInstanceKey> active)
    {
        bool changed = false;
        // The map is rebuilt with null execution keys, so every active key with a cached execution
        // key is republished afterwards.
        _published.Clear();
        foreach (var source in LiveScriptStore.Objects(document))
        {
            // Empty modifier results have no objects; an empty entry for an active key keeps it
            // from being dropped as inactive.
            if (!source.IsDeleted &&
                Guid.TryParse(
                    source.Attributes.GetUserString(
                        "Raven.LiveScriptEmptyModifierOutput"),
                    out var nodeId))
            {
                var emptyKey = new LiveScriptInstanceKey(nodeId, source.Id);
                if (active.Contains(emptyKey))
                    _published[emptyKey] = new();
            }
        }
        // Taken as an array because objects are purged during the loop.
        foreach (var result in LiveScriptStore.Objects(document)
            .Where(IsPreview).ToArray())
        {
            if (TryGetKey(result, out var key) && active.Contains(key))
            {
                if (!_published.TryGetValue(key, out var published))
                    _published[key] = published = new();
                // Ids are appended in enumeration order, not piece order; Publish reorders old
                // pieces by PieceKey itself.
                published.ObjectIds.Add(result.Id);
            }
            else
            {
                // Preview objects with unreadable tags or inactive keys are purged.
                changed |= Remove(document, result);
            }
        }
        return changed;
    }

    internal void InvalidatePublishedState()
    {
        // The next Publish reconciles with the document and republishes every key that has a
        // cached execution key.
        _reconcileDocument = true;
        foreach (var result in _published.Values) result.ExecutionKey = null;
    }

    internal static bool TryGetKey(RhinoObject rhinoObject,
                                   out LiveScriptInstanceKey key)
    {
        key = default;
        // Needs the marker, two parsable GUIDs and a non-default key; whenever this returns false,
        // key holds the default value.
        return IsPreview(rhinoObject) &&
               Guid.TryParse(
                   rhinoObject.Attributes.GetUserString(NodeKey), out var nodeId) &&
               Guid.TryParse(
                   rhinoObject.Attributes.GetUserString(SourceObjectKey),
                   out var sourceId) &&
               (key = new LiveScriptInstanceKey(nodeId, sourceId))
                   != default;
    }

    /// <summary>
    /// The document's preview objects tagged with this key, taken as an array so callers may change
    /// or remove them while iterating.
    /// </summary>
    private static RhinoObject[] FindPreview(RhinoDoc document, LiveScriptInstanceKey key)
    {
        // Matching by tags includes objects that are absent from the map.
        return LiveScriptStore.Objects(document)
            .Where(item => TryGetKey(item, out var itemKey) && itemKey == key)
            .ToArray();
    }

    private static bool Remove(RhinoDoc document, RhinoObject rhinoObject)
    {
        // The Purge result is returned; callers either add it to their change flag or treat false
        // as a failure.
        return document.Objects.Purge(rhinoObject);
    }

    public void Dispose()
    {
        // A second call does nothing; only the presentation and the map are cleared, and document
        // objects remain.
        if (_disposed) return;
        _disposed = true;
        _presentation.Dispose();
        _published.Clear();
    }
}
