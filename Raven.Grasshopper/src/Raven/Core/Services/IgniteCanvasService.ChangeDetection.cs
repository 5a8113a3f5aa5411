/*
 * Checks a proposed canvas edit against the live Grasshopper document and rewires only the inputs
 * whose connections need to change. ValidateUnresolvedNodes enforces the rules for missing-plugin
 * placeholders and returns the first error text, or null when the proposal may proceed. It relies
 * on the comparison helpers: presentation changes, computational changes, and per-side parameter
 * equivalence after state tokens are normalized. CaptureExistingConnections has to run while the
 * pre-edit objects still exist, because the WasConnected flags it sets later let
 * RecordUnavailableConnection tell a lost wire from one that was never made.
 * ReconcileChangedInputConnections clears and re-adds sources per input, restores the original
 * sources when adding fails, and collects the affected objects' guids.
 */
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GH_IO.Serialization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Grasshopper.GUI.Canvas;
using Rhino.DocObjects;


namespace Raven.Core.Services
{
    public partial class IgniteCanvasService
    {
        #region Validation and helpers

        /// <summary>
        /// Walks the desired nodes in order and stops at the first rule broken. An Unresolved
        /// marker must point to the same live placeholder. A placeholder may either be replaced by
        /// a different kind or kept unchanged with its marker, but never edited in place.
        /// </summary>
        private string ValidateUnresolvedNodes(GH_Document doc, IgniteCanvasModel incoming, bool recoveryFullRebuild)
        {
            // Skips all further work, including building the id map, when neither the proposal nor
            // the live document involves a placeholder.
            bool proposalRequestsProtectedPlaceholders = incoming.Nodes?.Any(node => node.Unresolved) == true;
            bool liveContainsProtectedPlaceholders = doc.Objects.Any(obj => !(obj is GH_Group) && HasPlaceholder(obj));
            if (!proposalRequestsProtectedPlaceholders && !liveContainsProtectedPlaceholders)
                return null;

            // Groups are left out. Keys come from _store.GetOrAssignId, so they are the same
            // runtime ids that the incoming models carry in ID.
            var liveByRuntimeId = doc.Objects
                .Where(obj => !(obj is GH_Group))
                .ToDictionary(obj => _store.GetOrAssignId(obj.InstanceGuid), obj => obj);

            foreach (IgniteNodeModel desired in incoming.Nodes ?? new List<IgniteNodeModel>())
            {
                liveByRuntimeId.TryGetValue(desired.ID, out IGH_DocumentObject current);
                // A node marked Unresolved is rejected unless the same id is a live placeholder
                // whose InstanceGuid matches desired.Guid, compared case-insensitively. For
                // example, the marker on a brand-new id, or on an ordinary live node, fails here.
                if (desired.Unresolved && (current == null || !HasPlaceholder(current) ||
                    !string.Equals(desired.Guid, current.InstanceGuid.ToString(), StringComparison.OrdinalIgnoreCase)))
                    return $"Node {desired.ID}: unresolved placeholders can only be retained in their original live document. To replace one, specify the new component kind and remove Unresolved and the old Guid.";
                // Nodes that are not live placeholders have no further placeholder rules to meet.
                if (current == null || !HasPlaceholder(current))
                    continue;

                if (recoveryFullRebuild && desired.Unresolved)
                    return $"Node {desired.ID}: recoveryFullRebuild cannot reconstruct a missing-plugin placeholder. Replace or delete it in the proposal first.";

                // A different kind with the marker removed counts as a replacement and is allowed.
                // A different kind that still carries Unresolved is contradictory and is rejected.
                if (!IsSameNodeKind(current, desired))
                {
                    if (!desired.Unresolved)
                        continue;
                    return $"Node {desired.ID}: replacement must remove Unresolved and the old Guid and KindGuid.";
                }
                // At this point the kind matches. Dropping the marker without changing the kind is
                // neither a retention nor a replacement, so it is refused.
                if (!desired.Unresolved)
                    return $"Node {desired.ID}: to retain a missing-plugin placeholder, keep its Unresolved marker and Guid; to replace it, specify a different component kind.";
                // A retained placeholder may not carry State on the node or on any input or
                // output.
                if (desired.State != null || (desired.Inputs ?? new List<IgniteParamModel>()).Any(p => p.State != null) ||
                    (desired.Outputs ?? new List<IgniteParamModel>()).Any(p => p.State != null))
                    return $"Node {desired.ID}: the missing-plugin placeholder cannot accept State or port-interface edits; replace it with an available component instead.";

                // Round-tripping the built live node through JSON produces an IgniteNodeModel of
                // the same shape as the proposal, so the two can be compared field by field,
                // JTokens included.
                var liveNode = JsonConvert.DeserializeObject<IgniteNodeModel>(
                    JsonConvert.SerializeObject(BuildNode(current, 0, true)));
                if (liveNode == null || HasComputationalChanges(liveNode, desired))
                    return $"Node {desired.ID}: missing-plugin placeholders cannot be edited in place. Replace the component to change its interface or computation.";
            }
            return null;
        }

        /// <summary>
        /// Cluster-ness must agree first. A parseable KindGuid is then compared with ComponentGuid.
        /// Otherwise the qualified name decides, and a blank desired name counts as the same kind.
        /// </summary>
        private bool IsSameNodeKind(IGH_DocumentObject current, IgniteNodeModel desired)
        {
            if (IsClusterModel(desired) != (current is GH_Cluster))
                return false;
            Guid? kind = ParseGuid(desired.KindGuid);
            if (kind.HasValue)
                return current.ComponentGuid == kind.Value;
            return string.IsNullOrWhiteSpace(desired.QualifiedName) ||
                string.Equals(QualifiedNameForObject(current), desired.QualifiedName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Treats a node as a cluster when Name or QualifiedName is "Cluster", or QualifiedName is
        /// "Special.Cluster", ignoring case.
        /// </summary>
        private bool IsClusterModel(IgniteNodeModel node)
        {
            return string.Equals(node.Name, "Cluster", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(node.QualifiedName, "Cluster", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(node.QualifiedName, "Special.Cluster", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Checks presentation and input wire display intent against the live node.</summary>
        private bool HasPresentationChanges(IgniteNodeModel live, IgniteNodeModel desired)
        {
            // For icon mode, nickname and description, null in the desired model means "leave
            // unchanged". Tag and BoundaryDoor are compared even when null, so a desired null Tag
            // against a live tag counts as a change.
            if (desired.IconDisplayMode != null && live.IconDisplayMode != desired.IconDisplayMode)
                return true;
            if (desired.Nickname != null && !string.Equals(live.Nickname, desired.Nickname, StringComparison.Ordinal))
                return true;
            if (desired.Description != null && !string.Equals(live.Description, desired.Description, StringComparison.Ordinal))
                return true;
            if (!string.Equals(live.Tag, desired.Tag, StringComparison.Ordinal))
                return true;
            if (live.BoundaryDoor != desired.BoundaryDoor)
                return true;
            if (desired.CanvasLocation != null)
            {
                // Positions within 0.01 on each axis count as equal. For example, a live X of
                // 100.004 against a desired 100.0 is not a change.
                if (live.CanvasLocation == null ||
                    Math.Abs(live.CanvasLocation.X - desired.CanvasLocation.X) > 0.01 ||
                    Math.Abs(live.CanvasLocation.Y - desired.CanvasLocation.Y) > 0.01)
                    return true;
            }
            if (WireDisplayChanged(live.Inputs, desired.Inputs))
                return true;
            return false;
        }

        /// <summary>
        /// Compares inputs by position. Blank desired values are skipped, and a missing live value
        /// is read as "default". So a desired "Default" against an unset live wire reports no
        /// change, while "hidden" would report one.
        /// </summary>
        private static bool WireDisplayChanged(List<IgniteParamModel> live, List<IgniteParamModel> desired)
        {
            if (desired == null)
                return false;
            for (int i = 0; i < desired.Count; i++)
            {
                string display = desired[i].WireDisplay;
                if (string.IsNullOrWhiteSpace(display))
                    continue;
                string current = live != null && i < live.Count ? live[i].WireDisplay : null;
                if (current == null)
                    current = "default";
                if (!string.Equals(current, display, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private bool HasComputationalChanges(IgniteNodeModel live, IgniteNodeModel desired)
        {
            // Any port edit under PortIntent's "Inputs" or "Outputs" array with Delete set to true
            // counts as computational. For example, {"Inputs":[{"Delete":true}]} returns true.
            if (new[] { "Inputs", "Outputs" }.Any(side =>
                ((desired.PortIntent?[side] as JArray) ?? new JArray()).OfType<JObject>()
                    .Any(edit => (bool?)edit["Delete"] == true)))
                return true;
            // Script text only matters through its hash, and only when the proposal supplies
            // ScriptSource.
            if (desired.ScriptSource != null && desired.ScriptHash != live.ScriptHash)
                return true;
            // Node State is compared only when supplied, and only after both sides are normalized,
            // so live null and desired {} are equal.
            if (desired.State != null && !JToken.DeepEquals(NormalizeStateToken(live.State), NormalizeStateToken(desired.State)))
                return true;
            if (!ParamSidesEquivalent(live.Inputs, desired.Inputs) || !ParamSidesEquivalent(live.Outputs, desired.Outputs))
                return true;
            return false;
        }

        /// <summary>
        /// A null desired side means "unspecified" and passes. Otherwise the counts must match
        /// exactly, and for each position only the fields the proposal sets are compared.
        /// </summary>
        private bool ParamSidesEquivalent(List<IgniteParamModel> live, List<IgniteParamModel> desired)
        {
            if (desired == null)
                return true;
            if (live == null)
                live = new List<IgniteParamModel>();
            if (live.Count != desired.Count)
                return false;
            for (int i = 0; i < desired.Count; i++)
            {
                IgniteParamModel l = live[i];
                IgniteParamModel d = desired[i];
                if (d.Name != null && !string.Equals(l.Name, d.Name, StringComparison.Ordinal))
                    return false;
                if (d.Nickname != null && !string.Equals(l.Nickname, d.Nickname, StringComparison.Ordinal))
                    return false;
                if (d.DataType != null && !string.Equals(l.DataType, d.DataType, StringComparison.OrdinalIgnoreCase))
                    return false;
                if (d.Optional.HasValue && l.Optional != d.Optional)
                    return false;
                if (d.Access != null && !string.Equals(l.Access, d.Access, StringComparison.OrdinalIgnoreCase))
                    return false;
                if (d.State != null && !JToken.DeepEquals(NormalizeStateToken(l.State), NormalizeStateToken(d.State)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Works on a deep clone, so the caller's token keeps its identity and hash fields. A null
        /// input becomes a JSON null value so DeepEquals can still compare it.
        /// </summary>
        private JToken NormalizeComparableToken(JToken token)
        {
            if (token == null)
                return JValue.CreateNull();
            JToken clone = token.DeepClone();
            RemoveNonComparableProperties(clone);
            return clone;
        }

        /// <summary>
        /// Null or undefined state becomes an empty object, so absent state and {} compare equal.
        /// Non-object tokens are cloned and returned without further normalization.
        /// </summary>
        private JToken NormalizeStateToken(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return new JObject();
            JToken clone = token.DeepClone();
            if (clone is JObject)
                NormalizeContainer(clone);
            return clone;

            void NormalizeContainer(JToken container)
            {
                // Within items, type_name is dropped wherever type_code is present, so only the
                // code takes part in equality. Chunks are normalized recursively with the same
                // rule.
                if (container["items"] is JArray items)
                    foreach (JObject item in items.OfType<JObject>())
                        if (item["type_code"] != null)
                            item.Remove("type_name");
                if (container["chunks"] is JArray chunks)
                    foreach (JObject chunk in chunks.OfType<JObject>())
                        NormalizeContainer(chunk);
            }
        }

        /// <summary>
        /// Strips Runtime, ArchiveHash, GraphHash, Guid, NodeGuid and ParamGuid at any depth,
        /// ignoring case. A property named exactly "State" is kept and not descended into, so
        /// identity-like keys inside state survive.
        /// </summary>
        private void RemoveNonComparableProperties(JToken token)
        {
            if (token is JObject obj)
            {
                // Takes a snapshot with ToList because removing properties from the live
                // enumeration while iterating it would invalidate the enumerator.
                foreach (JProperty p in obj.Properties().ToList())
                {
                    if (string.Equals(p.Name, "State", StringComparison.Ordinal))
                        continue;
                    if (string.Equals(p.Name, "Runtime", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(p.Name, "ArchiveHash", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(p.Name, "GraphHash", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(p.Name, "Guid", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(p.Name, "NodeGuid", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(p.Name, "ParamGuid", StringComparison.OrdinalIgnoreCase))
                        p.Remove();
                    else
                        RemoveNonComparableProperties(p.Value);
                }
            }
            else if (token is JArray arr)
            {
                foreach (JToken child in arr)
                    RemoveNonComparableProperties(child);
            }
        }

        // ---------------------------------------------------------------
        // Connection capture & reconciliation
        // ---------------------------------------------------------------

        /// <summary>
        /// Snapshot pre-edit sources before deleting or replacing nodes.
        /// This lets reconciliation explain why a connection could not be restored.
        /// </summary>
        private void CaptureExistingConnections(IgniteCanvasModel incoming, ImportContext context)
        {
            // Only nodes already present in context.NodesById can have pre-edit wires. New ids are
            // skipped.
            foreach (IgniteNodeModel model in incoming.Nodes ?? new List<IgniteNodeModel>())
            {
                if (!context.NodesById.TryGetValue(model.ID, out IGH_DocumentObject obj))
                    continue;
                foreach (IgniteParamModel input in model.Inputs ?? new List<IgniteParamModel>())
                {
                    IGH_Param target = ResolveCurrentParam(obj, input, true, true);
                    foreach (IgniteConnectionModel wire in input.Connections ?? new List<IgniteConnectionModel>())
                    {
                        IGH_Param source = ResolveConnectionSource(wire, context);
                        // WasConnected is true only when both ends resolve and the source is
                        // already among the target's sources. LiveSourceGuid then records which
                        // live object that was.
                        wire.WasConnected = source != null && target != null && target.Sources.Contains(source);
                        if (wire.WasConnected)
                            wire.LiveSourceGuid = source.InstanceGuid;
                    }
                }
            }
        }

        /// <summary>
        /// Logs both a structured change and a readable failure line. It returns WasConnected so
        /// callers can tell an existing wire that was lost ("unexpectedRemoval") from one that was
        /// never made ("unfulfilled").
        /// </summary>
        private bool RecordUnavailableConnection(ImportContext context, int nodeId, IgniteParamModel input, IgniteConnectionModel wire, string reason)
        {
            context.ConnectionChanges.Add(new
            {
                Change = wire.WasConnected ? "unexpectedRemoval" : "unfulfilled",
                Source = new { wire.NodeID, wire.ParamName, wire.ParamGuid },
                Target = new { NodeID = nodeId, input.Name, input.Guid, input.Index },
                Reason = reason
            });
            // Lists the source component's output names, the source parameter's own name, "none"
            // for other objects, or "source node unavailable" when the id is not in the context.
            string available = context.NodesById.TryGetValue(wire.NodeID, out var source)
                ? (source is IGH_Component sourceComponent
                    ? string.Join(", ", sourceComponent.Params.Output.Select(p => p.Name))
                    : (source is IGH_Param sourceParam ? sourceParam.Name : "none"))
                : "source node unavailable";
            context.ConnectionFailures.Add($"Node {nodeId} input '{input.Name}': source {wire.NodeID}.{wire.ParamName}: {reason}. Available source outputs: {available}.");
            return wire.WasConnected;
        }

        /// <summary>
        /// Returns how many inputs were fully rewired. Inputs whose connection keys and endpoints
        /// are unchanged are left alone.
        /// </summary>
        private int ReconcileChangedInputConnections(IgniteCanvasModel desiredCanvas, Dictionary<int, IgniteNodeModel> liveById, ImportContext context, HashSet<int> addedIds, HashSet<int> replacedIds, HashSet<int> interfaceChangedIds, HashSet<Guid> affected)
        {
            int rewiredInputs = 0;
            var desiredIds = new HashSet<int>((desiredCanvas.Nodes ?? new List<IgniteNodeModel>()).Select(n => n.ID));
            foreach (IgniteNodeModel node in desiredCanvas.Nodes ?? new List<IgniteNodeModel>())
            {
                if (node.Inputs == null || !context.NodesById.TryGetValue(node.ID, out var currentObj))
                    continue;

                liveById.TryGetValue(node.ID, out IgniteNodeModel liveNode);
                for (int index = 0; index < node.Inputs.Count; index++)
                {
                    IgniteParamModel desiredInput = node.Inputs[index];
                    IgniteParamModel liveInput = FindModelParam(liveNode?.Inputs, desiredInput, index);
                    // Any wire from a replaced node, an interface-changed node, or an id missing
                    // from the desired canvas forces rewiring even when the connection keys match,
                    // because the live source object may differ.
                    bool inboundFixupOccurred = (desiredInput.Connections ?? new List<IgniteConnectionModel>()).Any(
                        c => replacedIds.Contains(c.NodeID) || interfaceChangedIds.Contains(c.NodeID) || !desiredIds.Contains(c.NodeID));
                    // Skips inputs that need no work: the node was not added, replaced or
                    // interface-changed, no fix-up applies, and the key sequences are identical.
                    if (!addedIds.Contains(node.ID) && !replacedIds.Contains(node.ID) && !interfaceChangedIds.Contains(node.ID) &&
                        !inboundFixupOccurred && ConnectionSetsEquivalent(liveInput?.Connections, desiredInput.Connections))
                        continue;

                    IGH_Param target = ResolveCurrentParam(currentObj, desiredInput, true, false);
                    if (target == null)
                    {
                        context.ConnectionFailures.Add(string.Format(CultureInfo.InvariantCulture, "Node {0}: target input '{1}' not found.", node.ID, desiredInput.Name ?? index.ToString(CultureInfo.InvariantCulture)));
                        continue;
                    }

                    var sources = new List<IGH_Param>();
                    bool inaccessible = false;
                    foreach (IgniteConnectionModel wire in desiredInput.Connections ?? new List<IgniteConnectionModel>())
                    {
                        // A source whose node is absent from the desired canvas is treated as
                        // unresolvable, even if it still exists live.
                        IGH_Param source = desiredIds.Contains(wire.NodeID) ? ResolveConnectionSource(wire, context) : null;
                        if (source == null)
                        {
                            RecordUnavailableConnection(context, node.ID, desiredInput, wire, "source endpoint no longer resolves");
                            inaccessible = true;
                            continue;
                        }
                        sources.Add(source);
                    }

                    // If any single source cannot be resolved, the input keeps its current wiring
                    // untouched rather than receiving a partial set.
                    if (inaccessible)
                        continue;

                    // Snapshots the current sources before clearing so any failure below can roll
                    // back to them.
                    var originalSources = target.Sources.OfType<IGH_Param>().ToList();
                    try
                    {
                        target.RemoveAllSources();
                    }
                    catch (Exception ex)
                    {
                        context.ConnectionFailures.Add(string.Format(CultureInfo.InvariantCulture, "Node {0} input '{1}': failed to clear sources: {2}", node.ID, desiredInput.Name ?? "<unnamed>", ex.Message));
                        RestoreInputSources(target, originalSources, node.ID, desiredInput.Name, context);
                        continue;
                    }

                    int added = 0;
                    bool failed = false;
                    foreach (IGH_Param source in sources)
                    {
                        try
                        {
                            target.AddSource(source);
                            context.ConnectionsApplied++;
                            added++;
                        }
                        catch (Exception ex)
                        {
                            context.ConnectionFailures.Add(string.Format(CultureInfo.InvariantCulture, "Node {0} input '{1}': failed to add source: {2}", node.ID, desiredInput.Name ?? "<unnamed>", ex.Message));
                            failed = true;
                            break;
                        }
                    }
                    if (failed)
                    {
                        // Removes this input's partial additions from the applied count, so the
                        // total reflects only inputs that finished.
                        context.ConnectionsApplied -= added;
                        // The owner is marked affected only when rollback also fails, because the
                        // input then has neither its old nor its new sources.
                        if (!RestoreInputSources(target, originalSources, node.ID, desiredInput.Name, context))
                        {
                            IGH_DocumentObject affectedObject = target.Attributes?.GetTopLevel?.DocObject;
                            if (affectedObject != null)
                                affected.Add(affectedObject.InstanceGuid);
                        }
                        continue;
                    }
                    // GetTopLevel gives the owning document object, the component for a component
                    // input or the parameter itself when it stands alone. Its guid is recorded as
                    // affected.
                    IGH_DocumentObject owner = target.Attributes?.GetTopLevel?.DocObject;
                    if (owner != null)
                        affected.Add(owner.InstanceGuid);
                    rewiredInputs++;
                }
            }
            return rewiredInputs;
        }

        /// <summary>Restore an input's source list after partial reconciliation failure.</summary>
        private bool RestoreInputSources(IGH_Param target, List<IGH_Param> originalSources, int nodeId, string inputName, ImportContext context)
        {
            // Clears first so restored sources are not appended to whatever a partial attempt
            // left. Returns false, after logging, if clearing or any re-add throws.
            try
            {
                target.RemoveAllSources();
                foreach (IGH_Param source in originalSources)
                    target.AddSource(source);
                return true;
            }
            catch (Exception ex)
            {
                context.ConnectionFailures.Add(string.Format(CultureInfo.InvariantCulture, "Node {0} input '{1}': failed to restore original sources after reconciliation failure: {2}", nodeId, inputName ?? "<unnamed>", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Tries an explicit Index within range first, then a case-insensitive name match, then the
        /// caller's fallback position. With no list it returns null.
        /// </summary>
        private IgniteParamModel FindModelParam(List<IgniteParamModel> parameters, IgniteParamModel desired, int fallbackIndex)
        {
            if (parameters == null)
                return null;
            if (desired.Index.HasValue && desired.Index.Value >= 0 && desired.Index.Value < parameters.Count)
                return parameters[desired.Index.Value];
            IgniteParamModel match = parameters.FirstOrDefault(p => string.Equals(p.Name, desired.Name, StringComparison.OrdinalIgnoreCase));
            if (match == null && fallbackIndex >= 0 && fallbackIndex < parameters.Count)
                match = parameters[fallbackIndex];
            return match;
        }

        /// <summary>
        /// Order and duplicates both matter. For example, [3:A, 5:B] against [5:B, 3:A] is not
        /// equivalent, so that input is rewired.
        /// </summary>
        private bool ConnectionSetsEquivalent(List<IgniteConnectionModel> left, List<IgniteConnectionModel> right)
        {
            var leftKeys = (left ?? new List<IgniteConnectionModel>()).Select(ConnectionKey).ToList();
            var rightKeys = (right ?? new List<IgniteConnectionModel>()).Select(ConnectionKey).ToList();
            return leftKeys.SequenceEqual(rightKeys, StringComparer.Ordinal);
        }

        private string ConnectionKey(IgniteConnectionModel connection)
        {
            // Builds keys such as "12:Result". A null parameter name gives "12:", so unnamed
            // connections to the same node share a key.
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", connection.NodeID, connection.ParamName ?? string.Empty);
        }
        #endregion
    }
}
