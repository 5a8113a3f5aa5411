/*
 * Turns an Ignite canvas model into Grasshopper document objects and keeps the document's groups
 * in line with the model. ImportCanvasIntoDocument runs in passes: it creates and adds every node,
 * finalizes each one (clusters recurse into a nested document with their own ImportContext), wires
 * connections, applies groups, and finally reorders groups. Failures are not thrown; they collect
 * in the ImportContext failure lists. The finalize methods compare the failure count before and
 * after their edits and roll the object back to its serialized archive when it grew. The store
 * (RavenObjectStore) links document GUIDs to model IDs, and cluster imports copy those links into
 * the cluster's own document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Canvas.Interaction;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Undo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Raven.Core.Services;

namespace Raven.Core.Services
{
    public partial class IgniteCanvasService
    {
        /// <summary>
        /// Moves groups that contain more nested groups ahead of those containing fewer, with ties
        /// kept in their current order. Example: A holds B and B holds C, so A counts 2 (B and C
        /// through the breadth-first walk), B counts 1 and C counts 0, giving A, B, C.
        /// </summary>
        internal static void EnforceGroupPickOrder(GH_Document doc) {
            var groups = doc.Objects.OfType<GH_Group>().ToList();
            if (groups.Count < 2) return;
            var guids = new HashSet<Guid>(groups.Select(g => g.InstanceGuid));
            var byGuid = groups.ToDictionary(g => g.InstanceGuid);
            var index = groups.Select((g, i) => (g, i)).ToDictionary(t => t.g.InstanceGuid, t => t.i);
            var ordered = groups.OrderByDescending(group => {
                // Count distinct groups nested inside this one
                var nested = new HashSet<Guid>();
                // The walk starts from direct member IDs that are themselves groups; non-group
                // members are ignored.
                var queue = new Queue<Guid>(group.ObjectIDs.Where(guids.Contains));
                while (queue.Count > 0) {
                    var id = queue.Dequeue();
                    // Skipping the group itself and already-seen IDs keeps cyclic or repeated
                    // membership from looping forever or being counted twice.
                    if (id == group.InstanceGuid || !nested.Add(id)) continue;
                    foreach (var child in byGuid[id].ObjectIDs.Where(guids.Contains))
                        queue.Enqueue(child);
                }
                return nested.Count;
            }).ThenBy(g => index[g.InstanceGuid]).ToList();
            // When the order is already right, the document is left untouched.
            if (ordered.SequenceEqual(groups)) return;
            foreach (var group in ordered) {
                // Removing each group and appending it at int.MaxValue leaves all groups at the
                // end of the object list in exactly the computed order.
                doc.RemoveObject(group, false);
                doc.AddObject(group, false, int.MaxValue);
            }
        }

        /// <summary>
        /// Keeps live groups whose store group ID, normalized and compared case-insensitively,
        /// appears in the model. It deletes every other group from both the store and the document,
        /// then lets ApplyGroups update or create groups against the kept map.
        /// </summary>
        private void RebuildGroups(List<IgniteGroupModel> groups, ImportContext context) {
            var modelIds = new HashSet<string>(groups.Select(g => RavenObjectStore.NormalizeGroupId(g.ID ?? string.Empty)), StringComparer.OrdinalIgnoreCase);
            var keptGroups = new Dictionary<string, GH_Group>(StringComparer.OrdinalIgnoreCase);
            // The list is snapshotted because removing groups changes doc.Objects during the loop.
            foreach (var group in context.Document.Objects.OfType<GH_Group>().ToList()) {
                var current = context.Store.GetOrAssignGroupId(group.InstanceGuid);
                if (modelIds.Contains(current)) keptGroups[current] = group;
                else { context.Store.RemoveGroupByGuid(group.InstanceGuid); context.Document.RemoveObject(group, false); }
            }
            ApplyGroups(groups, context, keptGroups);
        }

        /// <summary>
        /// Compares groups by normalized ID rather than by position. Nickname and Description use
        /// ordinal comparison, with a null desired Description meaning any value passes. Color
        /// ignores case, and node and child-group lists are compared after sorting, so order does
        /// not matter but repeated entries do. Two live groups with the same normalized ID make
        /// ToDictionary throw.
        /// </summary>
        private bool GroupsEquivalent(List<IgniteGroupModel> live, List<IgniteGroupModel> desired) {
            live ??= new();
            desired ??= new();
            if (live.Count != desired.Count) return false;
            var byKey = live.ToDictionary(g => RavenObjectStore.NormalizeGroupId(g.ID ?? string.Empty), StringComparer.OrdinalIgnoreCase);
            foreach (var expected in desired) {
                if (!byKey.TryGetValue(RavenObjectStore.NormalizeGroupId(expected.ID ?? string.Empty), out var actual)) return false;
                if (!string.Equals(actual.Nickname, expected.Nickname, StringComparison.Ordinal)) return false;
                if (expected.Description != null && !string.Equals(actual.Description, expected.Description, StringComparison.Ordinal)) return false;
                if (!string.Equals(actual.Color, expected.Color, StringComparison.OrdinalIgnoreCase)) return false;
                if (!(actual.Nodes ?? new()).OrderBy(n => n).SequenceEqual((expected.Nodes ?? new()).OrderBy(n => n))) return false;
                if (!NormalizedGroupIds(actual.Groups).SequenceEqual(NormalizedGroupIds(expected.Groups))) return false;
            }
            return true;
        }

        /// <summary>
        /// Null lists become empty and null IDs are normalized as empty strings. An ordinal sort
        /// makes the sequence comparison order-insensitive.
        /// </summary>
        private static List<string> NormalizedGroupIds(List<string> ids) =>
            (ids ?? new()).Select(id => RavenObjectStore.NormalizeGroupId(id ?? string.Empty))
                .OrderBy(id => id, StringComparer.Ordinal).ToList();

        /// <summary>
        /// A component contributes all of its outputs, a standalone parameter counts as its own
        /// output, and any other object adds nothing. Each recipient is resolved to its top-level
        /// object, so a wire into another component's input records that component's GUID, not the
        /// input parameter's.
        /// </summary>
        private void CollectImmediateDownstream(IGH_DocumentObject obj, HashSet<Guid> result) {
            var outputs = obj is IGH_Component component
                ? component.Params.Output
                : obj is IGH_Param param ? new[] { param } : Enumerable.Empty<IGH_Param>();
            foreach (var source in outputs) {
                foreach (var target in source.Recipients.OfType<IGH_Param>()) {
                    var top = target.Attributes?.GetTopLevel?.DocObject;
                    if (top != null) result.Add(top.InstanceGuid);
                }
            }
        }

        /// <summary>
        /// Grows guids in place into the transitive downstream closure by breadth-first search.
        /// guids.Add gates the enqueue, so each object is visited once even when wires form cycles.
        /// GUIDs not found in the document stay in the set but are not expanded.
        /// </summary>
        private void ExpandDownstream(GH_Document doc, HashSet<Guid> guids) {
            var queue = new Queue<Guid>(guids);
            while (queue.Count > 0) {
                var current = doc.FindObject(queue.Dequeue(), true);
                if (current == null) continue;
                var found = new HashSet<Guid>();
                CollectImmediateDownstream(current, found);
                foreach (var guid in found)
                    if (guids.Add(guid)) queue.Enqueue(guid);
            }
        }

        /// <summary>
        /// Nodes must all exist before any is finalized, and finalization must finish before
        /// ApplyConnections so wiring sees reconciled ports.
        /// </summary>
        private void ImportCanvasIntoDocument(IgniteCanvasModel canvas, ImportContext context) {
            if (canvas == null) return;
            TrySetDocumentGuid(context.Document, canvas.DocumentGuid);
            var built = new List<NodeBuildContext>();

            // Positive IDs are processed in ascending order, and zero or negative IDs go last in
            // their original order; IDs 3, 0, 1 are built as 1, 3, 0.
            foreach (var node in (canvas.Nodes ?? new()).OrderBy(n => n.ID > 0 ? n.ID : int.MaxValue)) {
                var obj = CreateNodeObject(node, context);
                if (obj == null) continue;
                context.Document.AddObject(obj, false, int.MaxValue);
                AssignMissingNodeId(node, obj, context);
                // The first object with a given ID wins; a later duplicate is recorded as a
                // failure and removed from both store and document.
                if (context.NodesById.ContainsKey(node.ID)) {
                    context.NodeFailures.Add($"Node ID {node.ID} is reused by more than one requested object.");
                    context.Store.RemoveByGuid(obj.InstanceGuid);
                    context.Document.RemoveObject(obj, false);
                    continue;
                }
                built.Add(new NodeBuildContext { Model = node, Object = obj });
                context.NodesById[node.ID] = obj;
                var requestedGuid = ParseGuid(node.Guid);
                // Objects are also indexed by the GUID the model asked for, when it parses, so
                // later passes can find them by either key.
                if (requestedGuid.HasValue) context.NodesByRequestedGuid[requestedGuid.Value] = obj;
            }

            foreach (var nodeContext in built) {
                // Clusters go through the nested-document path; every other object passes
                // allowInterfaceReplacement true.
                if (nodeContext.Object is GH_Cluster) FinalizeClusterNode(nodeContext, context);
                else FinalizeOrdinaryNode(nodeContext, context, allowInterfaceReplacement: true);
            }

            ApplyConnections(built, context);
            ApplyGroups(canvas.Groups ?? new(), context, null);
            // Reordering runs last so it covers groups created by ApplyGroups.
            EnforceGroupPickOrder(context.Document);
        }

        /// <summary>
        /// Tries in order: the cluster names, then KindGuid through EmitObject, then a name lookup
        /// only when no QualifiedName is given, then a QualifiedName match. Exceptions from each
        /// attempt are swallowed so the next one still runs. Returns null after logging a node
        /// failure when nothing worked.
        /// </summary>
        private IGH_DocumentObject CreateNodeObject(IgniteNodeModel node, ImportContext context) {
            if (node == null) return null;

            if (string.Equals(node.Name, "Cluster", StringComparison.OrdinalIgnoreCase)
                || string.Equals(node.QualifiedName, "Cluster", StringComparison.OrdinalIgnoreCase)
                || string.Equals(node.QualifiedName, "Special.Cluster", StringComparison.OrdinalIgnoreCase)) {
                return new GH_Cluster();
            }

            var kindGuid = ParseGuid(node.KindGuid);
            IGH_DocumentObject obj = null;
            if (kindGuid.HasValue) {
                try { obj = Instances.ComponentServer.EmitObject(kindGuid.Value); }
                catch { }
            }
            if (obj == null && !string.IsNullOrWhiteSpace(node.Name) && string.IsNullOrWhiteSpace(node.QualifiedName)) {
                var byName = Instances.ComponentServer.FindObjectByName(node.Name, true, true);
                if (byName != null) {
                    try {
                        obj = byName.CreateInstance();
                        context.KindFallbacks.Add($"Node {node.ID} '{node.Name}' created by name fallback.");
                    } catch { }
                }
            }
            if (obj == null && !string.IsNullOrWhiteSpace(node.QualifiedName)) {
                var resolverProxies = Instances.ComponentServer.ObjectProxies.Cast<IGH_ObjectProxy>()
                    .Where(proxy => string.Equals(QualifiedNameForProxy(proxy), node.QualifiedName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // An ambiguous QualifiedName matching several proxies creates nothing, just like
                // no match.
                if (resolverProxies.Count == 1) {
                    try {
                        obj = resolverProxies[0].CreateInstance();
                        context.KindFallbacks.Add($"Node {node.ID} '{node.QualifiedName}' created by QualifiedName fallback.");
                    } catch { }
                }
            }
            if (obj == null)
                context.NodeFailures.Add($"Node {node.ID} '{node.Name ?? node.QualifiedName ?? "<unnamed>"}': could not instantiate QualifiedName '{node.QualifiedName ?? "<null>"}'. Inspect or refresh the component index.");
            return obj;
        }

        /// <summary>
        /// Joins category, subcategory and name with dots and drops blank parts, so "Params",
        /// "Primitive", "Number" gives "Params.Primitive.Number", and a blank subcategory gives
        /// "Params.Number". A proxy without a description yields an empty string.
        /// </summary>
        private string QualifiedNameForProxy(IGH_ObjectProxy proxy) {
            if (proxy?.Desc == null) return string.Empty;
            return string.Join(".", new[]
            {
                SafeString(proxy.Desc.Category),
                SafeString(proxy.Desc.SubCategory),
                SafeString(proxy.Desc.Name)
            }.Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        private void FinalizeOrdinaryNode(NodeBuildContext nodeContext, ImportContext context, bool allowInterfaceReplacement = false) {
            var node = nodeContext.Model;
            var obj = nodeContext.Object;
            if (node == null || obj == null) return;
            // The pre-edit archive and the failure count form the rollback point checked at the
            // end.
            var original = SerializeObjectToArchiveXml(obj);
            var failuresBefore = ImportFailureCount(context);

            // Standalone parameters take the full-document archive path and return early, without
            // the failure-count rollback below.
            if (obj is IGH_Param param && obj is not IGH_Component) {
                if (!ApplyArchiveState(obj, ArchiveMode.FullDocument, node.State, context, $"Node {node.ID}")) return;
                ApplyNodeShellFields(obj, node);
                // A parameter's wire display is read from the first Inputs entry; the current
                // value is passed as the fallback for ParseWireDisplay.
                var parameterState = node.Inputs != null && node.Inputs.Count > 0 ? node.Inputs[0] : null;
                if (parameterState != null && !string.IsNullOrWhiteSpace(parameterState.WireDisplay))
                    param.WireDisplay = ParseWireDisplay(parameterState.WireDisplay, param.WireDisplay);
                RegisterStandaloneParamMappings(nodeContext, context);
                return;
            }

            JObject interfaceSnapshot = null;
            // The interface is captured before the archive state is applied, so it can be compared
            // with the interface afterwards.
            if (node.PortIntent != null && obj is IGH_Component interfaceTarget) {
                interfaceSnapshot = SnapshotInterface(interfaceTarget);
            }
            if (interfaceSnapshot != null && !allowInterfaceReplacement)
                BindPortIdentities((IGH_Component)obj, node);
            // Port GUIDs are regenerated only when the node and every one of its ports carry no
            // GUID. This replaces whatever port GUIDs the applied archive state left.
            var regeneratePortGuids = allowInterfaceReplacement
                && string.IsNullOrWhiteSpace(node.Guid)
                && (node.Inputs ?? new()).Concat(node.Outputs ?? new()).All(port => string.IsNullOrWhiteSpace(port.Guid));
            if (!ApplyArchiveState(obj, ArchiveMode.Node, node.State, context, $"Node {node.ID}")) return;
            if (regeneratePortGuids && obj is IGH_Component exactTarget) {
                foreach (var slot in exactTarget.Params.Input.Concat(exactTarget.Params.Output))
                    slot.NewInstanceGuid();
            }

            // Port configurations are rebased on the interface as it stands after the archive was
            // applied.
            if (interfaceSnapshot != null && obj is IGH_Component reconciled) {
                var rebased = SnapshotInterface(reconciled);
                node.Inputs = RebaseConfiguredPorts(reconciled, rebased, node, true, context);
                node.Outputs = RebaseConfiguredPorts(reconciled, rebased, node, false, context);
            }
            ReconcileInterface(obj, node, context, allowInterfaceReplacement);
            // Input parameter states are applied before output states.
            ApplyParamStates(nodeContext, context, true);
            ApplyParamStates(nodeContext, context, false);

            if (node.ScriptSource != null) {
                // A script error is logged as a node failure, which then triggers the rollback
                // below.
                try { RavenGhScriptFiles.SetSource(obj, node.ScriptSource); }
                catch (Exception ex) { context.NodeFailures.Add($"Node {node.ID}: {ex.GetBaseException().Message}"); }
            }

            // The count spans the whole context, so any failure logged since the baseline, from
            // any step above, triggers the restore.
            if (ImportFailureCount(context) > failuresBefore) {
                // Restore the node to its pre-edit archive after recording its local failures.
                if (string.IsNullOrWhiteSpace(original) || !TryExtractArchive(original, obj))
                    context.NodeFailures.Add($"Node {node.ID}: failed to restore the pre-edit archive after transaction failure.");
                return;
            }

            // Shell fields and mappings are written only after a clean run, so a rolled-back node
            // is never registered.
            ApplyNodeShellFields(obj, node);
            RegisterNodeMappings(nodeContext, context);
        }

        private void FinalizeClusterNode(NodeBuildContext nodeContext, ImportContext context) {
            var node = nodeContext.Model;
            var cluster = nodeContext.Object as GH_Cluster;
            if (node == null || cluster == null) return;
            var original = SerializeObjectToArchiveXml(cluster);
            var failuresBefore = ImportFailureCount(context);

            if (node.Subgraph != null) {
                // The subgraph is built in a fresh nested document owned by the cluster, with its
                // own store and context, by recursing into ImportCanvasIntoDocument.
                var nestedDoc = new GH_Document {
                    Nested = true,
                    Owner = cluster
                };
                ResetRavenMetadata(nestedDoc);
                var nestedContext = new ImportContext(nestedDoc, RavenObjectStore.For(nestedDoc)) {
                    DocumentGuidSet = TrySetDocumentGuid(nestedDoc, node.Subgraph.DocumentGuid)
                };
                ImportCanvasIntoDocument(node.Subgraph, nestedContext);

                foreach (var change in nestedContext.ConnectionChanges) {
                    var jChange = JObject.FromObject(change);
                    var clusterPath = jChange["ClusterPath"] as JArray ?? new JArray();
                    // Each level prepends its own node ID, so a change inside cluster 2 within
                    // cluster 5 ends with ClusterPath [5, 2].
                    clusterPath.Insert(0, node.ID);
                    jChange["ClusterPath"] = clusterPath;
                    context.ConnectionChanges.Add(jChange);
                }

                // Inner failures are copied with a cluster prefix, and the method returns before
                // the archive state, identity restore and mappings are applied.
                if (HasImportFailures(nestedContext)) {
                    foreach (var failure in nestedContext.NodeFailures) context.NodeFailures.Add($"Cluster {node.ID} inner node: {failure}");
                    foreach (var failure in nestedContext.ParamFailures) context.ParamFailures.Add($"Cluster {node.ID} inner param: {failure}");
                    foreach (var failure in nestedContext.ConnectionFailures) context.ConnectionFailures.Add($"Cluster {node.ID} inner connection: {failure}");
                    foreach (var failure in nestedContext.GroupFailures) context.GroupFailures.Add($"Cluster {node.ID} inner group: {failure}");
                    return;
                }

                // The nested document is solved before CreateFromDocument. A failure there is
                // logged and caught by the rollback check further down.
                nestedDoc.NewSolution(true);
                try { cluster.CreateFromDocument(nestedDoc); }
                catch (Exception ex) { context.NodeFailures.Add($"Cluster {node.ID}: CreateFromDocument failed: {ex.Message}"); }

                var actualNestedDoc = SafeGetClusterDocument(cluster);
                // Store IDs are copied into the cluster's current document by matching
                // InstanceGuid.
                if (actualNestedDoc != null) TransferStoreMappings(nestedDoc, actualNestedDoc);
            }
            // The return value is ignored here; any failure it logs is caught by the count check
            // below.
            ApplyArchiveState(cluster, ArchiveMode.Node, node.State, context, $"Cluster {node.ID}");
            if (!context.DeferStableIdentity && !string.IsNullOrWhiteSpace(node.Guid) && !TryForceInstanceGuid(cluster, node.Guid))
                context.NodeFailures.Add($"Cluster {node.ID}: failed to restore InstanceGuid '{node.Guid ?? "<null>"}'.");

            ApplyNodeShellFields(cluster, node);
            ApplyParamStates(nodeContext, context, true);
            ApplyParamStates(nodeContext, context, false);
            if (ImportFailureCount(context) > failuresBefore) {
                if (string.IsNullOrWhiteSpace(original) || !TryExtractArchive(original, cluster))
                    context.NodeFailures.Add($"Cluster {node.ID}: failed to restore the pre-edit archive after transaction failure.");
                return;
            }
            // Boundary identities are restored only on success and only when stable identity is
            // not deferred.
            if (!context.DeferStableIdentity) RestoreClusterBoundaryIdentities(cluster, node, context);
            RegisterNodeMappings(nodeContext, context);
        }

        /// <summary>
        /// Carries each target object's store ID over by InstanceGuid, plus boundary-door flags and
        /// tags for non-group objects and group IDs for groups. Target objects unknown to the
        /// source store are skipped. Cleanup runs on both stores, before the copy on the source and
        /// after it on the target.
        /// </summary>
        private void TransferStoreMappings(GH_Document sourceDoc, GH_Document targetDoc) {
            var source = RavenObjectStore.For(sourceDoc);
            var target = RavenObjectStore.For(targetDoc);
            source.Cleanup();
            foreach (var obj in targetDoc.Objects) {
                var id = source.GetId(obj.InstanceGuid);
                if (id.HasValue) target.MapSpecificId(obj.InstanceGuid, id.Value, targetDoc, false);
                if (obj is not GH_Group && id.HasValue) {
                    target.SetBoundaryDoor(id.Value, source.IsBoundaryDoor(id.Value));
                    var tag = source.GetTag(id.Value);
                    if (!string.IsNullOrWhiteSpace(tag)) target.SetTag(id.Value, tag);
                }
            }
            foreach (var group in targetDoc.Objects.OfType<GH_Group>()) {
                var groupId = source.GetGroupId(group.InstanceGuid);
                if (!string.IsNullOrWhiteSpace(groupId)) target.MapGroupId(group.InstanceGuid, groupId, targetDoc);
            }
            target.Cleanup();
        }

        private void RestoreClusterBoundaryIdentities(GH_Cluster cluster, IgniteNodeModel node, ImportContext context) {
            // Inputs are restored before outputs, and a null side is treated as empty.
            RestoreClusterBoundarySide(cluster, node.Inputs ?? new(), true, context, node.ID);
            RestoreClusterBoundarySide(cluster, node.Outputs ?? new(), false, context, node.ID);
        }
    }
}
