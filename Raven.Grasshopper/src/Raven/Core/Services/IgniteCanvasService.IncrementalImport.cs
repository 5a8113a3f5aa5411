/*
 * Applies an incoming canvas model to a live Grasshopper document by comparing it with a snapshot
 * of the current canvas and then adding, updating, replacing or deleting only the nodes that
 * differ. ImportIncrementally drives the work. It fills an ImportContext from the live objects and
 * changes the document while it is disabled. It then reconciles input connections, deletes nodes
 * missing from the target and rebuilds groups. Afterwards it expires affected objects, optionally
 * solves, and takes a fresh snapshot with hashes for the report. The helpers keep the context's ID
 * and GUID lookup tables and the object store in step as objects are created, rejected or swapped.
 * Once any failure is recorded, deletions, group rebuilds and the solve are skipped.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;

namespace Raven.Core.Services
{
    public partial class IgniteCanvasService
    {
        /// <summary>
        /// Returns a report dictionary whose status is "partial" when any import failure or solve
        /// error occurred, otherwise "success". verifiedLive, when given, stands in for a fresh
        /// live snapshot. fullSolve expires every unlocked active object instead of only the
        /// affected ones. calculate asks for a solve. captureSnapshot receives the rebuilt canvas
        /// token.
        /// </summary>
        private Dictionary<string, object> ImportIncrementally(
            GH_Document doc,
            IgniteCanvasModel incoming,
            bool includeRebuiltCanvas,
            bool fullSolve,
            bool calculate,
            JObject verifiedLive = null,
            Action<Dictionary<string, object>> captureSnapshot = null)
        {
            var totalStopwatch = Stopwatch.StartNew();
            var timings = new Dictionary<string, double>();
            var store = RavenObjectStore.For(doc);
            store.Cleanup();
            // A supplied verifiedLive token is used as-is and BuildCanvas is skipped;
            // reusedLiveSnapshot in the result reports which path was taken.
            var liveToken = verifiedLive
                ?? JObject.FromObject(BuildCanvas(doc, 0, true));
            // liveSnapshot is measured from the start of the method, while every later timing is a
            // delta from stepStart.
            timings["liveSnapshot"] = totalStopwatch.Elapsed.TotalMilliseconds;
            var stepStart = totalStopwatch.Elapsed.TotalMilliseconds;
            var live = liveToken.ToObject<IgniteCanvasModel>()
                ?? new IgniteCanvasModel();
            // ToDictionary throws ArgumentException if the live snapshot holds two nodes with the
            // same ID.
            var liveById = (live.Nodes ?? new List<IgniteNodeModel>())
                .ToDictionary(n => n.ID);
            // Nodes with ID <= 0 are excluded because they cannot match a live node. target is
            // only used to find live IDs that should be deleted.
            var target = (incoming.Nodes ?? new List<IgniteNodeModel>())
                .Where(n => n.ID > 0).ToDictionary(n => n.ID);
            // The GUID counts as set when the incoming model names no document, or names this one
            // compared case-insensitively.
            var context = new ImportContext(doc, store)
            {
                DocumentGuidSet = string.IsNullOrWhiteSpace(incoming.DocumentGuid)
                    || string.Equals(incoming.DocumentGuid, doc.DocumentID.ToString(),
                        StringComparison.OrdinalIgnoreCase)
            };
            // Must run before the node loop, which decides between add and update by looking each
            // ID up in NodesById.
            RegisterLiveObjects(context);
            CaptureExistingConnections(incoming, context);
            // GUIDs whose solutions must be expired; it grows with changed nodes and their
            // immediate downstream objects.
            var invalidationSeeds = new HashSet<Guid>();
            // IDs of newly added nodes, handed to connection reconciliation.
            var seedNodeIds = new HashSet<int>();
            // IDs of replaced nodes, whose connections must be rewired onto the new object.
            var pendingRewireIds = new HashSet<int>();
            // IDs of added or computationally updated nodes, handed to connection reconciliation.
            var connectionSourceMutatedIds = new HashSet<int>();
            // Starts from a comparison of live and incoming groups; any replacement or deletion
            // below forces it to true.
            var groupsNeedRebuild = !GroupsEquivalent(live.Groups, incoming.Groups);
            timings["prepareModel"] =
                totalStopwatch.Elapsed.TotalMilliseconds - stepStart;
            stepStart = totalStopwatch.Elapsed.TotalMilliseconds;
            // The document is disabled while objects change, and its previous Enabled state is
            // restored in the finally block even when a step throws.
            var documentWasEnabled = doc.Enabled;
            doc.Enabled = false;
            try
            {
                // Nodes are processed in ascending ID order so added, replaced and updated nodes,
                // and the IDs they claim, come out the same on every run. Nodes with ID <= 0 are
                // new, come after all explicit IDs, and receive an assigned ID in AddNode.
                foreach (var model in (incoming.Nodes ?? new List<IgniteNodeModel>())
                    .OrderBy(n => n.ID <= 0 ? 1 : 0).ThenBy(n => n.ID))
                {
                    // IDs the document does not know, including every ID <= 0, are added. A null
                    // from AddNode means a failure was already recorded and nothing is counted.
                    if (!context.NodesById.TryGetValue(model.ID, out var current))
                    {
                        var added = AddNode(model, context);
                        if (added != null)
                        {
                            // model.ID is read after AddNode, so a new node records the ID that
                            // AssignMissingNodeId wrote back into the model.
                            seedNodeIds.Add(model.ID);
                            connectionSourceMutatedIds.Add(model.ID);
                            invalidationSeeds.Add(added.InstanceGuid);
                            context.NodesAdded++;
                        }
                        continue;
                    }

                    // When the live snapshot lacks this ID, liveNode is null and both change flags
                    // below are treated as true.
                    liveById.TryGetValue(model.ID, out var liveNode);
                    var sameKind = IsSameNodeKind(current, model);
                    var computationChanged = liveNode == null
                        || HasComputationalChanges(liveNode, model);
                    var presentationChanged = liveNode == null
                        || HasPresentationChanges(liveNode, model);
                    // A node is replaced when its kind differs, or when it is a cluster with
                    // computational changes; all other changes are applied in place.
                    if (!sameKind
                        || (current is GH_Cluster && computationChanged))
                    {
                        // The old object is unregistered from NodesById so AddNode can register
                        // the candidate under the same ID. DeferStableIdentity keeps AddNode from
                        // writing the tag before the swap is committed.
                        var wasSelected = IsObjectSelected(current);
                        var beforeFailureCount = ImportFailureCount(context);
                        IGH_DocumentObject candidate = null;
                        context.NodesById.Remove(model.ID);
                        context.DeferStableIdentity = true;
                        try
                        {
                            candidate = AddNode(model, context);
                        }
                        finally
                        {
                            context.DeferStableIdentity = false;
                        }
                        // The failure count is compared as well as the candidate. For example, a
                        // count of 2 before and 3 after rejects even a non-null candidate. The old
                        // object is then put back unchanged.
                        if (candidate == null
                            || ImportFailureCount(context) > beforeFailureCount)
                        {
                            if (candidate != null)
                                RemoveCandidateObject(candidate, context);
                            context.NodesById[model.ID] = current;
                            RegisterActualIdentityMappings(current, context);
                            continue;
                        }

                        // The immediate downstream objects of the old node are collected before it
                        // is removed, so they can be expired afterwards.
                        var oldDownstream =
                            new HashSet<Guid>();
                        CollectImmediateDownstream(
                            current, oldDownstream);
                        try
                        {
                            // Removal is confirmed with FindObject; if the old object is still
                            // present, throwing routes control to the catch block.
                            context.Store.RemoveByGuid(current.InstanceGuid);
                            doc.RemoveObject(current, false);
                            if (doc.FindObject(
                                current.InstanceGuid, true) != null)
                                throw new InvalidOperationException(
                                    "Grasshopper did not remove the previous object.");
                        }
                        catch (Exception removalException)
                        {
                            // If the old object survived, the candidate is discarded and the old
                            // object's lookups and stable ID are restored. If it is gone, the
                            // candidate is committed anyway, with the error recorded.
                            if (doc.FindObject(
                                current.InstanceGuid, true) != null)
                            {
                                context.NodeFailures.Add(string.Format(
                                    CultureInfo.InvariantCulture,
                                    "Node {0}: replacement commit failed; the previous object was retained: {1}",
                                    model.ID, removalException.Message));
                                RemoveCandidateObject(candidate, context);
                                context.NodesById[model.ID] = current;
                                RegisterActualIdentityMappings(
                                    current, context);
                                if (!context.Store.MapSpecificId(
                                    current.InstanceGuid, model.ID,
                                    doc, true))
                                    context.NodeFailures.Add(string.Format(
                                        CultureInfo.InvariantCulture,
                                        "Node {0}: failed to restore the previous stable identity after a rejected replacement.",
                                        model.ID));
                                continue;
                            }
                            context.NodeFailures.Add(string.Format(
                                CultureInfo.InvariantCulture,
                                "Node {0}: previous object was removed but replacement commit reported: {1}",
                                model.ID, removalException.Message));
                        }

                        // Commit: the old object's lookups are dropped and the candidate takes
                        // over the ID, its GUID mappings, its stable identity and the tag that was
                        // deferred during AddNode.
                        invalidationSeeds.UnionWith(oldDownstream);
                        RemoveRequestedIdentityMappings(current, context);
                        context.NodesById[model.ID] = candidate;
                        RegisterActualIdentityMappings(candidate, context);
                        RegisterStableIdentity(model, candidate, context);
                        UpdateTag(model, context);
                        // Selection is carried over to the replacement; errors while setting it
                        // are ignored.
                        if (wasSelected && candidate.Attributes != null)
                        {
                            try { candidate.Attributes.Selected = true; }
                            catch { }
                        }
                        pendingRewireIds.Add(model.ID);
                        invalidationSeeds.Add(candidate.InstanceGuid);
                        context.NodesReplaced++;
                        groupsNeedRebuild = true;
                        continue;
                    }

                    // In-place update: the old downstream is collected first, and
                    // PreserveExistingIdentity is set only for the duration of
                    // FinalizeOrdinaryNode.
                    if (computationChanged)
                    {
                        // Capture current downstream topology before this mutation.
                        CollectImmediateDownstream(
                            current, invalidationSeeds);
                        context.PreserveExistingIdentity = true;
                        try
                        {
                            // When the normalized states match, the incoming model's State is set
                            // to null so no state is passed on; this changes the incoming model
                            // itself.
                            if (liveNode != null
                                && JToken.DeepEquals(
                                    NormalizeStateToken(liveNode.State),
                                    NormalizeStateToken(model.State)))
                            {
                                model.State = null;
                            }
                            var changedNode = new NodeBuildContext
                            {
                                Model = model,
                                Object = current
                            };
                            FinalizeOrdinaryNode(changedNode, context, false);
                        }
                        finally
                        {
                            context.PreserveExistingIdentity = false;
                        }
                        UpdateTag(model, context);
                        connectionSourceMutatedIds.Add(model.ID);
                        invalidationSeeds.Add(current.InstanceGuid);
                        context.NodesUpdated++;
                    }
                    else if (presentationChanged)
                    {
                        // Presentation-only changes update the shell fields and tag but add no
                        // invalidation seeds.
                        ApplyNodeShellFields(current, model);
                        UpdateTag(model, context);
                        context.NodesUpdated++;
                    }
                    else
                        context.NodesUnchanged++;
                }

                // Runs after every node has been added, updated or replaced, so connections can
                // refer to new and replacement objects.
                context.ConnectionsReconciled =
                    ReconcileChangedInputConnections(
                        incoming, liveById, context, seedNodeIds, pendingRewireIds,
                        connectionSourceMutatedIds, invalidationSeeds);

                // Deletions run only when no failure has been recorded so far, in ascending ID
                // order. IDs no longer in NodesById are skipped, and skipped deletions show up as
                // deferredDeletions.
                if (!HasImportFailures(context))
                    foreach (var liveNodeId in liveById.Keys.Except(target.Keys)
                        .OrderBy(id => id))
                    {
                        if (!context.NodesById.TryGetValue(
                            liveNodeId, out var toDelete)) continue;
                        CollectImmediateDownstream(toDelete, invalidationSeeds);
                        context.NodesById.Remove(liveNodeId);
                        context.Store.RemoveByGuid(toDelete.InstanceGuid);
                        doc.RemoveObject(toDelete, false);
                        context.NodesDeleted++;
                        groupsNeedRebuild = true;
                    }

                // Groups are rebuilt only without failures (otherwise groupsDeferred reports it),
                // but EnforceGroupPickOrder runs in every case.
                if (groupsNeedRebuild && !HasImportFailures(context))
                    RebuildGroups(
                        incoming.Groups ?? new List<IgniteGroupModel>(), context);
                EnforceGroupPickOrder(doc);
            }
            finally
            {
                doc.Enabled = documentWasEnabled;
            }
            timings["mutation"] =
                totalStopwatch.Elapsed.TotalMilliseconds - stepStart;
            stepStart = totalStopwatch.Elapsed.TotalMilliseconds;

            // Active objects that RavenGhSolveState does not report as complete start out expired
            // and also join the seeds, so they appear in affectedNodeIds.
            var expired = new HashSet<Guid>(doc.Objects
                .OfType<IGH_ActiveObject>()
                .Where(obj => !RavenGhSolveState.IsComplete(obj))
                .Select(obj => obj.InstanceGuid));
            invalidationSeeds.UnionWith(expired);
            // fullSolve expires every unlocked active object. Otherwise the seeds are expanded
            // through ExpandDownstream to everything below them.
            if (fullSolve)
            {
                foreach (var owner in doc.Objects.OfType<IGH_ActiveObject>()
                    .Where(obj => !obj.Locked))
                    expired.Add(owner.InstanceGuid);
            }
            else
            {
                expired.UnionWith(invalidationSeeds);
                ExpandDownstream(doc, expired);
            }
            // ExpireSolution(false) marks each unlocked object without starting a recompute;
            // locked objects and GUIDs no longer in the document are skipped.
            foreach (var guid in expired.ToList())
                if (doc.FindObject(guid, true) is IGH_ActiveObject active
                    && !active.Locked)
                    active.ExpireSolution(false);
            timings["invalidation"] =
                totalStopwatch.Elapsed.TotalMilliseconds - stepStart;
            stepStart = totalStopwatch.Elapsed.TotalMilliseconds;
            var triggeredSolve = false;
            // Stays at the expired count when no solve runs.
            var unfinishedObjects = expired.Count;
            // The solve runs only when calculate is set and no import failure exists; a null
            // result means no solve error.
            var solveFailure = calculate && !HasImportFailures(context)
                ? RavenGhSolveState.Solve(
                    doc, expired.Count > 0,
                    out triggeredSolve, out unfinishedObjects)
                : null;
            timings["solve"] =
                totalStopwatch.Elapsed.TotalMilliseconds - stepStart;
            stepStart = totalStopwatch.Elapsed.TotalMilliseconds;
            // Store caches are invalidated and cleaned up before the final snapshot, which is
            // built after all mutations.
            context.Store.Cleanup();
            _store.InvalidateCaches();
            _store.Cleanup();
            var rebuiltToken = BuildCanvas(
                doc, 0, captureSnapshot != null);
            // Both hashes are written into the rebuilt token itself, so the captured snapshot and
            // rebuiltCanvas carry them.
            rebuiltToken["ArchiveHash"] = ComputeArchiveHash(rebuiltToken);
            rebuiltToken["GraphHash"] = ComputeGraphHash(rebuiltToken);
            var rebuiltHash = rebuiltToken["ArchiveHash"] as string;
            var rebuiltGraphHash = rebuiltToken["GraphHash"] as string;
            captureSnapshot?.Invoke(rebuiltToken);
            timings["finalSnapshot"] =
                totalStopwatch.Elapsed.TotalMilliseconds - stepStart;
            timings["total"] = totalStopwatch.Elapsed.TotalMilliseconds;
            // nodesCreated counts added plus replaced nodes. deferredDeletions is live IDs absent
            // from the target minus those deleted, for example 3 absent and 1 deleted gives 2. The
            // hash matches are false whenever the incoming hash is blank.
            var result = new Dictionary<string, object>
            {
                ["status"] =
                    HasImportFailures(context) || solveFailure != null
                        ? "partial" : "success",
                ["requestedDocumentGuid"] = incoming.DocumentGuid,
                ["actualDocumentGuid"] = doc.DocumentID.ToString(),
                ["documentGuidSet"] = context.DocumentGuidSet,
                ["nodesCreated"] = context.NodesAdded + context.NodesReplaced,
                ["nodesAdded"] = context.NodesAdded,
                ["nodesUpdated"] = context.NodesUpdated,
                ["nodesReplaced"] = context.NodesReplaced,
                ["nodesDeleted"] = context.NodesDeleted,
                ["deferredDeletions"] = liveById.Keys.Except(target.Keys).Count()
                    - context.NodesDeleted,
                ["groupsDeferred"] = groupsNeedRebuild && HasImportFailures(context),
                ["nodesUnchanged"] = context.NodesUnchanged,
                ["timingsMs"] = timings,
                ["reusedLiveSnapshot"] = verifiedLive != null,
                ["groupsCreated"] = context.GroupsCreated,
                ["groupsRebuilt"] = context.GroupsRebuilt,
                ["connectionsApplied"] = context.ConnectionsApplied,
                ["connectionsReconciled"] = context.ConnectionsReconciled,
                ["solveTriggered"] = triggeredSolve,
                ["solveError"] = solveFailure,
                ["solveCompleted"] = calculate
                    && solveFailure == null && !HasImportFailures(context),
                ["unfinishedObjects"] = unfinishedObjects,
                ["fullSolve"] = fullSolve,
                ["recoveryFullRebuild"] = false,
                ["expiredObjects"] = expired.Count,
                ["affectedNodeIds"] = StableIdsForGuids(
                    context.Store, invalidationSeeds),
                ["expiredNodeIds"] = StableIdsForGuids(
                    context.Store, expired),
                ["kindFallbacks"] = context.KindFallbacks,
                ["assignedNodeIds"] = context.AssignedNodeIds,
                ["nodeFailures"] = context.NodeFailures,
                ["paramFailures"] = context.ParamFailures,
                ["connectionFailures"] = context.ConnectionFailures,
                ["connectionChanges"] = context.ConnectionChanges,
                ["groupFailures"] = context.GroupFailures,
                ["groupWarnings"] = context.GroupWarnings,
                ["incomingArchiveHash"] = incoming.ArchiveHash,
                ["incomingGraphHash"] = incoming.GraphHash,
                ["rebuiltArchiveHash"] = rebuiltHash,
                ["rebuiltGraphHash"] = rebuiltGraphHash,
                ["archiveHashMatch"] = !string.IsNullOrWhiteSpace(incoming.ArchiveHash)
                    && string.Equals(incoming.ArchiveHash, rebuiltHash,
                        StringComparison.OrdinalIgnoreCase),
                ["graphHashMatch"] = !string.IsNullOrWhiteSpace(incoming.GraphHash)
                    && string.Equals(incoming.GraphHash, rebuiltGraphHash,
                        StringComparison.OrdinalIgnoreCase)
            };
            if (includeRebuiltCanvas) result["rebuiltCanvas"] = rebuiltToken;
            return result;
        }

        /// <summary>
        /// GUIDs with no stable ID in the store are dropped, and the rest are returned once each in
        /// ascending order.
        /// </summary>
        private List<int> StableIdsForGuids(
            RavenObjectStore store, IEnumerable<Guid> guids)
        {
            return guids.Select(guid => store.GetId(guid))
                .Where(id => id.HasValue).Select(id => id.Value).Distinct()
                .OrderBy(id => id).ToList();
        }

        private bool HasImportFailures(ImportContext context)
        {
            return ImportFailureCount(context) > 0;
        }

        /// <summary>
        /// Only node, parameter, connection and group failures count; kind fallbacks and group
        /// warnings do not block anything.
        /// </summary>
        private int ImportFailureCount(ImportContext context)
        {
            return context.NodeFailures.Count
                + context.ParamFailures.Count
                + context.ConnectionFailures.Count
                + context.GroupFailures.Count;
        }

        /// <summary>
        /// Group objects are skipped. Each other object takes its stored ID or a newly assigned
        /// one. For a duplicate ID, the first object keeps it and a failure is recorded, which then
        /// blocks deletions, group rebuilds and the solve.
        /// </summary>
        private void RegisterLiveObjects(ImportContext context)
        {
            foreach (var obj in context.Document.Objects
                .Where(o => !(o is GH_Group)))
            {
                var id = context.Store.GetId(obj.InstanceGuid) ??
                    context.Store.GetOrAssignId(obj.InstanceGuid);
                if (context.NodesById.ContainsKey(id))
                {
                    context.NodeFailures.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        "Live Raven ID {0} is mapped to more than one object; retry with recoveryFullRebuild.", id));
                    continue;
                }
                context.NodesById[id] = obj;
                context.NodesByRequestedGuid[obj.InstanceGuid] = obj;
                // Component parameters are indexed by their own instance GUIDs so connections can
                // resolve a specific input or output.
                if (obj is IGH_Component component)
                    foreach (var param in component.Params.Input
                        .Concat<IGH_Param>(component.Params.Output))
                        context.ParamsByRequestedGuid[param.InstanceGuid] = param;
                else if (obj is IGH_Param param)
                    context.ParamsByRequestedGuid[param.InstanceGuid] = param;
            }
        }

        /// <summary>
        /// The object is added to the document first, because ID assignment and finalization need
        /// its InstanceGuid and a document to live in. It is registered in NodesById before
        /// finalization. If anything throws, a failure is recorded, the candidate is removed and
        /// null is returned.
        /// </summary>
        private IGH_DocumentObject AddNode(
            IgniteNodeModel model, ImportContext context)
        {
            var created = CreateNodeObject(model, context);
            if (created == null) return null;
            try
            {
                context.Document.AddObject(created, false, int.MaxValue);
                AssignMissingNodeId(model, created, context);
                var nodeContext = new NodeBuildContext
                {
                    Model = model,
                    Object = created
                };
                context.NodesById[model.ID] = created;
                if (created is GH_Cluster)
                    FinalizeClusterNode(nodeContext, context);
                else
                    FinalizeOrdinaryNode(nodeContext, context, true);
                // While a replacement is pending, the tag is left for the caller to write after
                // the swap is committed.
                if (!context.DeferStableIdentity)
                    UpdateTag(model, context);
                return created;
            }
            catch (Exception ex)
            {
                context.NodeFailures.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "Node {0} '{1}': candidate construction failed: {2}",
                    model.ID, model.Name ?? model.QualifiedName ?? "<unnamed>",
                    ex.Message));
                RemoveCandidateObject(created, context);
                return null;
            }
        }

        /// <summary>
        /// Only models with ID &lt;= 0 receive an ID. If the store offers an ID that another object
        /// already holds, for example 7 held by a live node, the mapping is dropped and the store
        /// is asked again. The final ID is written into the model and listed in AssignedNodeIds.
        /// </summary>
        private void AssignMissingNodeId(
            IgniteNodeModel model, IGH_DocumentObject created,
            ImportContext context)
        {
            if (model.ID > 0) return;
            while (true)
            {
                model.ID = context.Store.GetOrAssignId(created.InstanceGuid);
                if (!context.NodesById.ContainsKey(model.ID)) break;
                context.Store.RemoveByGuid(created.InstanceGuid);
            }
            context.AssignedNodeIds.Add(model.ID);
        }

        /// <summary>
        /// A null candidate is a no-op. Every NodesById entry pointing at the candidate is removed,
        /// then its GUID mappings, its store entry and the document object. A removal error is
        /// recorded instead of thrown.
        /// </summary>
        private void RemoveCandidateObject(
            IGH_DocumentObject candidate, ImportContext context)
        {
            if (candidate == null) return;
            foreach (var id in context.NodesById
                .Where(pair => pair.Value == candidate)
                .Select(pair => pair.Key).ToList())
                context.NodesById.Remove(id);
            RemoveRequestedIdentityMappings(candidate, context);
            context.Store.RemoveByGuid(candidate.InstanceGuid);
            try { context.Document.RemoveObject(candidate, false); }
            catch (Exception ex)
            {
                context.NodeFailures.Add(
                    "Failed to remove rejected candidate object: " + ex.Message);
            }
        }

        /// <summary>
        /// Entries are matched by value, not key, so mappings stored under requested GUIDs that
        /// differ from the object's own are removed too. Components contribute all their inputs and
        /// outputs; a standalone parameter contributes itself.
        /// </summary>
        private void RemoveRequestedIdentityMappings(
            IGH_DocumentObject obj, ImportContext context)
        {
            foreach (var guid in context.NodesByRequestedGuid
                .Where(pair => pair.Value == obj)
                .Select(pair => pair.Key).ToList())
                context.NodesByRequestedGuid.Remove(guid);
            var objectParams = obj is IGH_Component component
                ? component.Params.Input
                    .Concat<IGH_Param>(component.Params.Output).ToList()
                : obj is IGH_Param param ? new List<IGH_Param> { param } : new List<IGH_Param>();
            foreach (var guid in context.ParamsByRequestedGuid
                .Where(pair => objectParams.Any(p => p == pair.Value))
                .Select(pair => pair.Key).ToList())
                context.ParamsByRequestedGuid.Remove(guid);
        }

        /// <summary>
        /// Maps the object's and its parameters' actual instance GUIDs, overwriting any earlier
        /// entry for the same GUID.
        /// </summary>
        private void RegisterActualIdentityMappings(
            IGH_DocumentObject obj, ImportContext context)
        {
            context.NodesByRequestedGuid[obj.InstanceGuid] = obj;
            if (obj is IGH_Component component)
                foreach (var param in component.Params.Input.Concat<IGH_Param>(component.Params.Output))
                    context.ParamsByRequestedGuid[param.InstanceGuid] = param;
            else if (obj is IGH_Param param)
                context.ParamsByRequestedGuid[param.InstanceGuid] = param;
        }

        /// <summary>
        /// Only positive IDs are mapped. A refused mapping is recorded as a node failure, which
        /// makes the import partial.
        /// </summary>
        private void RegisterStableIdentity(
            IgniteNodeModel model, IGH_DocumentObject obj, ImportContext context)
        {
            if (model.ID > 0 && !context.Store.MapSpecificId(
                obj.InstanceGuid, model.ID, context.Document, false))
                context.NodeFailures.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "Node {0}: failed to register replacement stable identity.",
                    model.ID));
        }

        /// <summary>
        /// IDs &lt;= 0 are skipped, so this must follow ID assignment for new nodes. The boundary
        /// door is always written, and a blank tag clears the stored one.
        /// </summary>
        private void UpdateTag(IgniteNodeModel model, ImportContext context)
        {
            if (model.ID <= 0) return;
            context.Store.SetBoundaryDoor(model.ID, model.BoundaryDoor);
            if (string.IsNullOrWhiteSpace(model.Tag))
                context.Store.ClearTag(model.ID);
            else
                context.Store.SetTag(model.ID, model.Tag);
        }
    }
}
