/*
 * Rebuilds identity, parameter state and wiring after serialized nodes have been turned back into
 * Grasshopper document objects. The registration methods record each created object and parameter
 * under the GUID the model asked for, and record IDs, tags and boundary doors in the context's
 * store unless stable identity is deferred. ApplyConnections then resolves each endpoint through
 * those lookups, so a connection given only by GUID resolves only after registration has filled
 * them. Problems are appended as messages to the context's failure lists, and the import goes on.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Rhino;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Raven.Core.Services {
    public partial class IgniteCanvasService {
        /// <summary>
        /// Walks the wanted cluster inputs or outputs in index order. Each one is matched to a live
        /// cluster parameter, and its saved instance GUID is forced onto that parameter. A model
        /// entry that matches no parameter is skipped without a message; only a failed GUID write
        /// is reported. When DeferStableIdentity is set, nothing is written.
        /// </summary>
        private void RestoreClusterBoundarySide(
            GH_Cluster cluster,
            List<IgniteParamModel> desired,
            bool isInput,
            ImportContext context,
            int nodeId)
        {
            List<IGH_Param> current = isInput ? cluster.Params.Input : cluster.Params.Output;

            // Entries without an index sort last through int.MaxValue, so indices 2, null, 0 are
            // visited as 0, 2, null.
            foreach (var dp in desired.OrderBy(p => p.Index ?? int.MaxValue))
            {
                IGH_Param param = null;

                // The index is used by position only when it lies in range; a negative index or
                // one at or past Count falls back to ResolveCurrentParam.
                if (dp.Index is int idx && idx >= 0 && idx < current.Count)
                    param = current[idx];

                if (param == null)
                    param = ResolveCurrentParam(cluster, dp, isInput, false);

                if (param != null && !context.DeferStableIdentity && !string.IsNullOrWhiteSpace(dp.Guid) && !TryForceInstanceGuid(param, dp.Guid))
                {
                    context.ParamFailures.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        "Cluster {0}: failed to restore {1} param guid '{2}'.",
                        nodeId,
                        isInput ? "input" : "output",
                        dp.Guid ?? "<null>"));
                }
            }
        }

        /// <summary>
        /// Returns false for unparseable text or a null object, and true at once if the GUID
        /// already matches. Otherwise it walks from the most derived type toward object. At each
        /// level it first tries an InstanceGuid setter, public or not, then Guid-typed fields.
        /// Success is judged only by reading InstanceGuid back after each write.
        /// </summary>
        private bool TryForceInstanceGuid(IGH_DocumentObject obj, string guidText) {
            Guid? desired = ParseGuid(guidText);
            if (!desired.HasValue || obj == null) {
                return false;
            }

            if (obj.InstanceGuid == desired.Value) {
                return true;
            }

            // The original GUID is kept so that a field still holding it counts as an identity
            // field, even if its name would not.
            Guid current = obj.InstanceGuid;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            // Walking BaseType is needed because reflecting on a derived type does not return
            // private fields declared in its base classes.
            for (Type type = obj.GetType(); type != null; type = type.BaseType) {
                // Any exception from the property lookup or the setter is swallowed, so a level
                // whose property fails still has its fields scanned.
                try {
                    PropertyInfo property = type.GetProperty("InstanceGuid", flags);
                    MethodInfo setter = property?.GetSetMethod(true);
                    if (setter != null && property.PropertyType == typeof(Guid)) {
                        setter.Invoke(obj, new object[] { desired.Value });
                        if (obj.InstanceGuid == desired.Value) {
                            return true;
                        }
                    }
                } catch {
                }

                foreach (FieldInfo field in type.GetFields(flags)) {
                    if (field.FieldType != typeof(Guid)) {
                        continue;
                    }

                    // A field qualifies if its name contains "guid" or "id" in any case, or, as
                    // checked next, if its value equals the original GUID.
                    bool looksLikeIdentity =
                        field.Name.IndexOf("guid", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        field.Name.IndexOf("id", StringComparison.OrdinalIgnoreCase) >= 0;
                    try {
                        // If the field cannot be read, the verdict rests on its name alone.
                        Guid value = (Guid)field.GetValue(obj);
                        looksLikeIdentity = looksLikeIdentity || value == current;
                    } catch {
                    }

                    if (!looksLikeIdentity) {
                        continue;
                    }

                    try {
                        // A candidate field is written and InstanceGuid is read back at once; a
                        // write that does not change InstanceGuid is undone, restoring the field's
                        // previous value, and the scan goes on.
                        object previous = field.GetValue(obj);
                        field.SetValue(obj, desired.Value);
                        if (obj.InstanceGuid == desired.Value) {
                            return true;
                        }
                        field.SetValue(obj, previous);
                    } catch {
                    }
                }
            }

            // Reached when no write was confirmed. This reports the final state, which is normally
            // false.
            return obj.InstanceGuid == desired.Value;
        }

        /// <summary>
        /// Applies saved state to one side of a built node, in index order with unindexed entries
        /// last. A parameter that cannot be resolved adds a failure and is skipped. Each resolved
        /// parameter is also registered under its requested GUID, so it can serve as a connection
        /// endpoint.
        /// </summary>
        private void ApplyParamStates(NodeBuildContext nodeContext, ImportContext context, bool isInput) {
            List<IgniteParamModel> desiredParams = isInput
                ? (nodeContext.Model.Inputs ?? new List<IgniteParamModel>())
                : (nodeContext.Model.Outputs ?? new List<IgniteParamModel>());

            foreach (IgniteParamModel desiredParam in desiredParams.OrderBy(p => p.Index ?? int.MaxValue)) {
                IGH_Param actualParam = ResolveCurrentParam(nodeContext.Object, desiredParam, isInput, false);
                if (actualParam == null) {
                    context.ParamFailures.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        "Node {0}: could not resolve {1} param '{2}'.",
                        nodeContext.Model.ID,
                        isInput ? "input" : "output",
                        desiredParam.Name ?? "<unnamed>"));
                    continue;
                }

                // Shell fields are written before the archive state and again after it. The second
                // call leaves them as the model gives them, whatever the state restore wrote.
                ApplyParamShellFields(actualParam, desiredParam);
                // The label names the parameter in messages. For node 7, an unnamed parameter with
                // index 2 gives "Param 7.2", and one with neither name nor index gives "Param
                // 7.?".
                bool changed = ApplyArchiveState(
                    actualParam,
                    ArchiveMode.StateOnly,
                    desiredParam.State,
                    context,
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Param {0}.{1}",
                        nodeContext.Model.ID,
                        desiredParam.Name ?? desiredParam.Index?.ToString(CultureInfo.InvariantCulture) ?? "?"));
                // Expiry happens only when a state was supplied and reported as changed. Passing
                // false marks the parameter stale without starting a new solution.
                if (changed && desiredParam.State != null) {
                    actualParam.ExpireSolution(false);
                }
                ApplyParamShellFields(actualParam, desiredParam);
                RegisterRequestedParam(actualParam, desiredParam, context);
            }
        }

        /// <summary>
        /// Records a built component-like node for later lookup. The ID, tag and boundary door go
        /// to the store only for a positive ID when identity is not deferred. The requested-GUID
        /// map is filled in either case. Parameters that do not resolve are left out silently.
        /// </summary>
        private void RegisterNodeMappings(NodeBuildContext nodeContext, ImportContext context) {
            IgniteNodeModel model = nodeContext.Model;
            IGH_DocumentObject obj = nodeContext.Object;
            if (model == null || obj == null) {
                return;
            }

            if (model.ID > 0 && !context.DeferStableIdentity) {
                context.Store.MapSpecificId(obj.InstanceGuid, model.ID, context.Document, true);
            }

            if (!context.DeferStableIdentity && !string.IsNullOrWhiteSpace(model.Tag) && model.ID > 0) {
                context.Store.SetTag(model.ID, model.Tag);
            }
            if (!context.DeferStableIdentity && model.ID > 0) {
                context.Store.SetBoundaryDoor(model.ID, model.BoundaryDoor);
            }

            Guid? requestedNodeGuid = ParseGuid(model.Guid);
            if (requestedNodeGuid.HasValue) {
                // The indexer overwrites, so if two models request the same GUID, the later object
                // wins.
                context.NodesByRequestedGuid[requestedNodeGuid.Value] = obj;
            }

            List<IgniteParamModel> inputs = model.Inputs ?? new List<IgniteParamModel>();

            List<IgniteParamModel> outputs = model.Outputs ?? new List<IgniteParamModel>();

            foreach (IgniteParamModel param in inputs) {
                IGH_Param resolved = ResolveCurrentParam(obj, param, true, false);
                if (resolved != null) {
                    RegisterRequestedParam(resolved, param, context);
                }
            }

            foreach (IgniteParamModel param in outputs) {
                IGH_Param resolved = ResolveCurrentParam(obj, param, false, false);
                if (resolved != null) {
                    RegisterRequestedParam(resolved, param, context);
                }
            }
        }

        /// <summary>
        /// Same bookkeeping as RegisterNodeMappings, for a node that is itself a parameter. Its one
        /// model entry is taken as the first item of Outputs, and any further entries are ignored.
        /// </summary>
        private void RegisterStandaloneParamMappings(NodeBuildContext nodeContext, ImportContext context) {
            IgniteNodeModel model = nodeContext.Model;
            IGH_Param param = nodeContext.Object as IGH_Param;
            if (model == null || param == null) {
                return;
            }

            if (model.ID > 0 && !context.DeferStableIdentity) {
                context.Store.MapSpecificId(param.InstanceGuid, model.ID, context.Document, true);
            }

            if (!context.DeferStableIdentity && !string.IsNullOrWhiteSpace(model.Tag) && model.ID > 0) {
                context.Store.SetTag(model.ID, model.Tag);
            }
            if (!context.DeferStableIdentity && model.ID > 0) {
                context.Store.SetBoundaryDoor(model.ID, model.BoundaryDoor);
            }

            Guid? requestedNodeGuid = ParseGuid(model.Guid);
            if (requestedNodeGuid.HasValue) {
                context.NodesByRequestedGuid[requestedNodeGuid.Value] = param;
            }

            IgniteParamModel paramModel = (model.Outputs ?? new List<IgniteParamModel>()).FirstOrDefault();
            if (paramModel != null) {
                RegisterRequestedParam(param, paramModel, context);
            }
        }

        /// <summary>
        /// A missing or unparseable GUID registers nothing. A repeated GUID replaces the earlier
        /// parameter.
        /// </summary>
        private void RegisterRequestedParam(IGH_Param actual, IgniteParamModel desired, ImportContext context) {
            Guid? requestedParamGuid = ParseGuid(desired?.Guid);
            if (requestedParamGuid.HasValue) {
                context.ParamsByRequestedGuid[requestedParamGuid.Value] = actual;
            }
        }

        /// <summary>
        /// Runs two passes per node. In the input pass, each input that lists connections has all
        /// its sources removed and is rebuilt from the list, so a wire added to it earlier by
        /// another node's output pass is dropped too. Inputs with no listed connections are left as
        /// they are. In the output pass, sources are only added, and an existing link is not
        /// duplicated.
        /// </summary>
        private void ApplyConnections(List<NodeBuildContext> nodeContexts, ImportContext context) {
            foreach (NodeBuildContext nodeContext in nodeContexts) {
                foreach (IgniteParamModel inputModel in (nodeContext.Model.Inputs ?? new List<IgniteParamModel>())
                    .Where(p => p.Connections != null && p.Connections.Count > 0)
                    .OrderBy(p => p.Index ?? int.MaxValue)) {
                    IGH_Param targetParam = ResolveCurrentParam(nodeContext.Object, inputModel, true, false);
                    if (targetParam == null) {
                        context.ConnectionFailures.Add(string.Format(
                            CultureInfo.InvariantCulture,
                            "Node {0}: target input '{1}' not found.",
                            nodeContext.Model.ID,
                            inputModel.Name ?? "<unnamed>"));
                        continue;
                    }

                    try {
                        // A failure to clear sources is ignored, and the new sources are still
                        // added.
                        targetParam.RemoveAllSources();
                    } catch {
                    }

                    foreach (IgniteConnectionModel connection in inputModel.Connections) {
                        IGH_Param sourceParam = ResolveConnectionSource(connection, context);
                        if (sourceParam == null) {
                            // A source that cannot be resolved goes through
                            // RecordUnavailableConnection, while a target that cannot be resolved,
                            // in the output pass, adds its own message directly.
                            RecordUnavailableConnection(context, nodeContext.Model.ID, inputModel, connection, "source endpoint does not resolve");
                            continue;
                        }

                        try {
                            targetParam.AddSource(sourceParam);
                            // The counter rises only after AddSource returns without throwing.
                            context.ConnectionsApplied++;
                        } catch (Exception ex) {
                            context.ConnectionFailures.Add(string.Format(
                                CultureInfo.InvariantCulture,
                                "Node {0} input '{1}': failed to connect source '{2}': {3}",
                                nodeContext.Model.ID,
                                inputModel.Name ?? "<unnamed>",
                                connection.ParamName ?? "<unnamed>",
                                ex.Message));
                        }
                    }
                }

                foreach (IgniteParamModel outputModel in (nodeContext.Model.Outputs ?? new List<IgniteParamModel>())
                    .Where(p => p.Connections != null && p.Connections.Count > 0)
                    .OrderBy(p => p.Index ?? int.MaxValue)) {
                    IGH_Param sourceParam = ResolveCurrentParam(nodeContext.Object, outputModel, false, false);
                    if (sourceParam == null) {
                        context.ConnectionFailures.Add(string.Format(
                            CultureInfo.InvariantCulture,
                            "Node {0}: source output '{1}' not found.",
                            nodeContext.Model.ID,
                            outputModel.Name ?? "<unnamed>"));
                        continue;
                    }

                    foreach (IgniteConnectionModel connection in outputModel.Connections) {
                        IGH_Param targetParam = ResolveConnectionTarget(connection, context);
                        if (targetParam == null) {
                            // The target is named by its node GUID, else its parameter name, else
                            // its numeric node ID.
                            context.ConnectionFailures.Add(string.Format(
                                CultureInfo.InvariantCulture,
                                "Node {0} output '{1}': target '{2}' not found.",
                                nodeContext.Model.ID,
                                outputModel.Name ?? "<unnamed>",
                                connection.NodeGuid ?? connection.ParamName ?? connection.NodeID.ToString(CultureInfo.InvariantCulture)));
                            continue;
                        }

                        try {
                            // A link listed on both its source and its target is added only once,
                            // so it is also counted only once.
                            if (!targetParam.Sources.Contains(sourceParam)) {
                                targetParam.AddSource(sourceParam);
                                context.ConnectionsApplied++;
                            }
                        } catch (Exception ex) {
                            context.ConnectionFailures.Add(string.Format(
                                CultureInfo.InvariantCulture,
                                "Node {0} output '{1}': failed to connect target '{2}': {3}",
                                nodeContext.Model.ID,
                                outputModel.Name ?? "<unnamed>",
                                connection.ParamName ?? "<unnamed>",
                                ex.Message));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the node first by requested GUID, then by a positive NodeID. A parameter found by
        /// requested GUID is accepted only if it is that node's output, or the node itself when the
        /// node is a parameter. If it belongs elsewhere, null is returned with no name fallback.
        /// Otherwise a standalone parameter must match the name. A component prefers the output
        /// whose current instance GUID equals LiveSourceGuid, then a unique name match.
        /// </summary>
        private IGH_Param ResolveConnectionSource(IgniteConnectionModel connection, ImportContext context) {
            if (connection == null) {
                return null;
            }

            IGH_DocumentObject sourceNode = null;
            Guid? requestedNodeGuid = ParseGuid(connection.NodeGuid);
            if (requestedNodeGuid.HasValue && context.NodesByRequestedGuid.TryGetValue(requestedNodeGuid.Value, out IGH_DocumentObject nodeByGuid)) {
                sourceNode = nodeByGuid;
            } else if (connection.NodeID > 0 && context.NodesById.TryGetValue(connection.NodeID, out IGH_DocumentObject nodeById)) {
                sourceNode = nodeById;
            }

            if (sourceNode == null) {
                return null;
            }

            Guid? requestedParamGuid = ParseGuid(connection.ParamGuid);
            if (requestedParamGuid.HasValue && context.ParamsByRequestedGuid.TryGetValue(requestedParamGuid.Value, out IGH_Param paramByGuid)) {
                return ParamBelongsToNode(paramByGuid, sourceNode, false) ? paramByGuid : null;
            }

            if (sourceNode is IGH_Param standaloneParam) {
                return ResolveUniqueConnectionParam(new[] { standaloneParam }, connection.ParamName);
            }

            if (sourceNode is IGH_Component component) {
                // LiveSourceGuid is compared with the live instance GUIDs, not the requested ones,
                // so it matches only objects whose GUID was kept or forced.
                IGH_Param liveSource = connection.LiveSourceGuid.HasValue
                    ? component.Params.Output.FirstOrDefault(p => p.InstanceGuid == connection.LiveSourceGuid.Value)
                    : null;
                return liveSource ?? ResolveUniqueConnectionParam(component.Params.Output, connection.ParamName);
            }

            return null;
        }

        /// <summary>
        /// Mirrors ResolveConnectionSource on the input side, without the LiveSourceGuid shortcut.
        /// </summary>
        private IGH_Param ResolveConnectionTarget(IgniteConnectionModel connection, ImportContext context) {
            if (connection == null) {
                return null;
            }

            IGH_DocumentObject targetNode = null;
            Guid? requestedNodeGuid = ParseGuid(connection.NodeGuid);
            if (requestedNodeGuid.HasValue && context.NodesByRequestedGuid.TryGetValue(requestedNodeGuid.Value, out IGH_DocumentObject nodeByGuid)) {
                targetNode = nodeByGuid;
            } else if (connection.NodeID > 0 && context.NodesById.TryGetValue(connection.NodeID, out IGH_DocumentObject nodeById)) {
                targetNode = nodeById;
            }

            if (targetNode == null) {
                return null;
            }

            Guid? requestedParamGuid = ParseGuid(connection.ParamGuid);
            if (requestedParamGuid.HasValue && context.ParamsByRequestedGuid.TryGetValue(requestedParamGuid.Value, out IGH_Param paramByGuid)) {
                return ParamBelongsToNode(paramByGuid, targetNode, true) ? paramByGuid : null;
            }

            if (targetNode is IGH_Param standaloneParam) {
                return ResolveUniqueConnectionParam(new[] { standaloneParam }, connection.ParamName);
            }

            if (targetNode is IGH_Component component) {
                return ResolveUniqueConnectionParam(component.Params.Input, connection.ParamName);
            }

            return null;
        }

        /// <summary>
        /// Matches the token to Name or NickName, ignoring case, and needs exactly one hit. For
        /// example, two outputs both nicknamed "A" give null for "A", and a blank token always
        /// gives null.
        /// </summary>
        private static IGH_Param ResolveUniqueConnectionParam(IList<IGH_Param> parameters, string token) {
            if (string.IsNullOrWhiteSpace(token)) {
                return null;
            }

            var matches = parameters.Where(param =>
                string.Equals(param.Name, token, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(param.NickName, token, StringComparison.OrdinalIgnoreCase)).ToList();

            return matches.Count == 1 ? matches[0] : null;
        }

        /// <summary>
        /// For a standalone node, membership is reference equality and the side flag plays no part.
        /// For a component, the parameter must be in the chosen input or output list. For any other
        /// node kind, the result is false.
        /// </summary>
        private static bool ParamBelongsToNode(IGH_Param param, IGH_DocumentObject node, bool isInput) {
            if (node is IGH_Param standaloneParam) {
                return param == standaloneParam;
            }

            return node is IGH_Component component &&
                (isInput ? component.Params.Input : component.Params.Output).Any(candidate => candidate == param);
        }
    }
}
