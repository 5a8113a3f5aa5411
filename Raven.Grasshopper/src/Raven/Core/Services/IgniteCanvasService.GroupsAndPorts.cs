/*
 * Applies an imported canvas model's groups and component ports to a live Grasshopper document.
 * ApplyGroups reuses or creates GH_Group objects and stages each group's members in a local map.
 * It then checks group-in-group links for cycles with ReachesGroup and writes membership back only
 * where the set of members changed. The port methods stamp live parameter GUIDs into node models,
 * merge authored port edits onto a configured port list, snapshot a component's interface as JSON,
 * and reconcile ports through a build-then-apply plan. Every step reports problems by appending to
 * the ImportContext warning and failure lists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Raven.Core.Services
{
    public partial class IgniteCanvasService
    {
        /// <summary>
        /// When retained is given, groups whose normalized ID is a key are updated in place instead
        /// of created, and GroupsRebuilt is set from the changes. Models with a blank ID still get
        /// a group but cannot be referenced as members of other groups.
        /// </summary>
        private void ApplyGroups(
            List<IgniteGroupModel> groups,
            ImportContext context,
            IReadOnlyDictionary<string, GH_Group> retained = null)
        {
            var appliedGroups = new List<(IgniteGroupModel Model, GH_Group Native)>();
            var groupById = new Dictionary<string, GH_Group>(StringComparer.OrdinalIgnoreCase);
            // Staged member GUIDs per native group; nothing touches GH_Group.ObjectIDs until the
            // final pass compares these sets.
            var memberships = new Dictionary<GH_Group, List<Guid>>();
            var changedGroups = new HashSet<GH_Group>();
            // Number of distinct groups each group reaches through nested group links, used only
            // to order processing.
            var containsCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var childrenOf = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (var group in groups)
            {
                if (string.IsNullOrWhiteSpace(group.ID)) continue;
                // Keys and child IDs are both normalized so later lookups match however the IDs
                // were written.
                childrenOf[RavenObjectStore.NormalizeGroupId(group.ID)] = (group.Groups ?? new List<string>())
                    .Select(RavenObjectStore.NormalizeGroupId)
                    .ToList();
            }

            foreach (var key in childrenOf.Keys)
            {
                var reachable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var queue = new Queue<string>(childrenOf[key]);
                while (queue.Count > 0)
                {
                    var id = queue.Dequeue();
                    // Add happens before the self-check, so a cycle back to the key counts the key
                    // once but stops expanding there, which keeps the walk finite.
                    if (!reachable.Add(id) || string.Equals(id, key, StringComparison.OrdinalIgnoreCase)) continue;
                    if (childrenOf.TryGetValue(id, out var children))
                    {
                        foreach (var child in children) queue.Enqueue(child);
                    }
                }
                containsCount[key] = reachable.Count;
            }

            // Groups that contain the most nested groups are created and added first; ties are
            // ordered by normalized ID so the result does not depend on input order. Example: A
            // contains B, and B contains C, so A (count 2) comes before B (1), then C (0).
            foreach (var groupModel in groups.OrderByDescending(g =>
                containsCount.TryGetValue(RavenObjectStore.NormalizeGroupId(g.ID ?? string.Empty), out var count) ? count : 0)
                .ThenBy(g => RavenObjectStore.NormalizeGroupId(g.ID ?? string.Empty), StringComparer.OrdinalIgnoreCase))
            {
                var groupKey = RavenObjectStore.NormalizeGroupId(groupModel.ID ?? string.Empty);
                GH_Group group;
                Color? previousColour = null;
                // Old nickname, description and colour are captured first, so a retained group is
                // marked changed only if ApplyGroupMetadata actually alters one of them.
                if (retained != null && retained.TryGetValue(groupKey, out var existingGroup))
                {
                    group = existingGroup;
                    previousColour = group.Colour;
                    var nickName = group.NickName;
                    var description = group.Description;
                    var colour = group.Colour;
                    ApplyGroupMetadata(group, groupModel);
                    if (nickName != group.NickName || description != group.Description || colour != group.Colour) changedGroups.Add(group);
                }
                else
                {
                    group = new GH_Group();
                    // A model with no colour gets a default tint with alpha 80 instead of a fully
                    // transparent group.
                    if (groupModel.Color == null && group.Colour.A == 0) group.Colour = Color.FromArgb(80, 100, 135, 190);
                    // The second argument is false, so the document is not asked to update as each
                    // group is added.
                    context.Document.AddObject(group, false, int.MaxValue);
                    context.GroupsCreated++;
                    ApplyGroupIdentity(group, groupModel, context);
                    changedGroups.Add(group);
                }
                // Staging starts empty for every group, so a retained group's old members are
                // dropped unless the model lists them again.
                memberships[group] = new List<Guid>();
                if (group.Colour.A == 0)
                {
                    // The warning is skipped only when a retained group was already at alpha 0. A
                    // new group has no previous colour, so null != 0 holds and it is warned about.
                    var groupAlpha = previousColour?.A;
                    byte? canvasAlpha = groupAlpha;
                    int? alpha = canvasAlpha;
                    if (alpha != 0) context.GroupWarnings.Add($"Group {groupKey} is fully transparent (alpha 0). Color uses #AARRGGBB, not #RRGGBBAA. Use #RRGGBB for an opaque color; retain alpha 0 only when the user requested transparency.");
                }
                // Only groups with an ID are registered in the store and in groupById, which the
                // second pass uses to resolve group members.
                if (!string.IsNullOrWhiteSpace(groupModel.ID))
                {
                    context.Store.MapGroupId(group.InstanceGuid, groupModel.ID, context.Document);
                    groupById[RavenObjectStore.NormalizeGroupId(groupModel.ID)] = group;
                }

                foreach (var id in groupModel.Nodes ?? new List<int>())
                {
                    // Node members resolve through NodesById. A missing ID is recorded and
                    // skipped, and duplicates are ignored, so the staged list holds each GUID
                    // once.
                    if (!context.NodesById.TryGetValue(id, out var member) || member == null)
                    {
                        context.GroupFailures.Add($"Group {groupModel.ID ?? "<no-id>"}: member node {id} not found.");
                        continue;
                    }
                    try
                    {
                        if (!memberships[group].Contains(member.InstanceGuid)) memberships[group].Add(member.InstanceGuid);
                    }
                    catch (Exception ex)
                    {
                        context.GroupFailures.Add($"Group {groupModel.ID ?? "<no-id>"}: failed to add node {id}: {ex.Message}");
                    }
                }
                appliedGroups.Add((groupModel, group));
            }

            // Resolve group-to-group references only now — the target group does not
            // exist yet in the first pass above.
            var groupMemberLinks = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var (groupModel, _) in appliedGroups)
            {
                if (string.IsNullOrWhiteSpace(groupModel.ID)) continue;
                // The authored link graph used for cycle checks, built from every applied group,
                // including links that will later be rejected.
                groupMemberLinks[RavenObjectStore.NormalizeGroupId(groupModel.ID)] = (groupModel.Groups ?? new List<string>())
                    .Select(RavenObjectStore.NormalizeGroupId)
                    .ToList();
            }

            foreach (var (groupModel, group) in appliedGroups)
            {
                if (groupModel.Groups == null || groupModel.Groups.Count == 0) continue;
                var owningKey = RavenObjectStore.NormalizeGroupId(groupModel.ID ?? string.Empty);
                foreach (var id in groupModel.Groups)
                {
                    var memberKey = RavenObjectStore.NormalizeGroupId(id ?? string.Empty);
                    if (!groupById.TryGetValue(memberKey, out var member) || member == null)
                    {
                        context.GroupFailures.Add($"Group {groupModel.ID ?? "<no-id>"}: member group {id ?? "<no-id>"} not found.");
                        continue;
                    }
                    // The check runs over the full authored graph, not only the links accepted so
                    // far. A self-link is rejected at once, and a two-way pair (A lists B, B lists
                    // A) is rejected in both directions, so neither nests. A group with an empty
                    // key is skipped, since no other group can name it as a member.
                    if (owningKey.Length > 0
                        && ReachesGroup(groupMemberLinks, memberKey, owningKey))
                    {
                        context.GroupFailures.Add($"Group {groupModel.ID ?? "<no-id>"}: member group {id} would nest a group inside itself.");
                        continue;
                    }
                    // Only the staged ownership is written.
                    try
                    {
                        if (!memberships[group].Contains(member.InstanceGuid)) memberships[group].Add(member.InstanceGuid);
                    }
                    catch (Exception ex)
                    {
                        context.GroupFailures.Add($"Group {groupModel.ID ?? "<no-id>"}: failed to add group {id}: {ex.Message}");
                    }
                }
            }

            // Write the staged membership back only where it differs, as a set, from the
            // group's current object ids; changed groups get their caches and layout expired.
            foreach (var (_, group) in appliedGroups)
            {
                // Set comparison, so a difference in order alone causes no rewrite.
                var isChanged = !new HashSet<Guid>(group.ObjectIDs).SetEquals(memberships[group]);
                if (isChanged)
                {
                    group.ObjectIDs.Clear();
                    group.ObjectIDs.AddRange(memberships[group]);
                    changedGroups.Add(group);
                }
                // Groups changed by metadata, by creation or by membership all get their caches
                // and layout expired; a failure in ExpireLayout is ignored.
                if (changedGroups.Contains(group))
                {
                    group.ExpireCaches();
                    try { group.Attributes?.ExpireLayout(); } catch { }
                }
            }
            // Counts only groups that were created or actually changed, and only in the retained
            // (update) path.
            if (retained != null) context.GroupsRebuilt = changedGroups.Count;
        }

        // Explicit reachability over the group-member graph, used only to reject
        // cyclic group membership before GH_Group.ObjectIDs would be asked to hold
        // one. Visits each group at most once, so it stays linear.
        private static bool ReachesGroup(Dictionary<string, List<string>> childrenOf, string from, string target)
        {
            // Breadth-first search from the member group. Because the start node is compared too,
            // from == target returns true.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<string>();
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // Already-visited groups are skipped, which keeps cyclic graphs from looping
                // forever.
                if (!seen.Add(current)) continue;
                if (string.Equals(current, target, StringComparison.OrdinalIgnoreCase)) return true;
                if (childrenOf.TryGetValue(current, out var children))
                {
                    foreach (var child in children) queue.Enqueue(child);
                }
            }
            return false;
        }

        // Re-keys every port identity of the node, and of its port intent, from the
        // live component's currently resolving parameters.
        private void BindPortIdentities(IGH_Component component, IgniteNodeModel node)
        {
            // Inputs are handled first, then outputs; a missing side is treated as empty.
            foreach (var isInput in new[] { true, false })
            {
                var side = (isInput ? node.Inputs : node.Outputs) ?? new List<IgniteParamModel>();
                foreach (var port in side)
                {
                    var current = ResolveCurrentParam(component, port, isInput);
                    // Ports that do not resolve keep their previous Guid unchanged.
                    if (current != null) port.Guid = current.InstanceGuid.ToString();
                }
                // PortIntent entries are edited in place inside the JSON, so only the
                // Identity.Guid value is rewritten and the other intent fields are kept.
                foreach (var identity in (node.PortIntent[isInput ? "Inputs" : "Outputs"] as Newtonsoft.Json.Linq.JArray
                    ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>())
                {
                    var portModel = identity["Identity"]!.ToObject<IgniteParamModel>()!;
                    var current = ResolveCurrentParam(component, portModel, isInput);
                    if (current != null) identity["Identity"]![nameof(IgniteParamModel.Guid)] = current.InstanceGuid.ToString();
                }
            }
        }

        /// <summary>
        /// Returns the configured port list for one side after carrying over authored connections
        /// and applying PortIntent deletes and edits. Find searches the list being built, so
        /// earlier deletes, additions and replacements affect later lookups.
        /// </summary>
        private List<IgniteParamModel> RebaseConfiguredPorts(
            IGH_Component component,
            Newtonsoft.Json.Linq.JObject configured,
            IgniteNodeModel node,
            bool input,
            ImportContext context)
        {
            var side = input ? "Inputs" : "Outputs";
            var result = configured[side]!.ToObject<List<IgniteParamModel>>()!;

            IgniteParamModel? Find(IgniteParamModel model)
            {
                // GUID and index identify a port instance; a name can also be the identity
                // of a renamed port. Apply the strongest unambiguous identifier first and
                // never satisfy a GUID/index contract by silently targeting a same-named port.
                if (!string.IsNullOrWhiteSpace(model.Guid))
                {
                    // A non-blank Guid decides alone; if no port has it, the result is null and
                    // name and index are not tried.
                    return result.FirstOrDefault(projected => string.Equals(
                        projected.Guid, model.Guid, StringComparison.OrdinalIgnoreCase));
                }

                if (!string.IsNullOrWhiteSpace(model.Name)
                    && result
                        .Where(projected => string.Equals(projected.Name, model.Name, StringComparison.OrdinalIgnoreCase))
                        .Take(2)
                        .Count() == 1)
                {
                    return result.First(projected => string.Equals(
                        projected.Name, model.Name, StringComparison.OrdinalIgnoreCase));
                }

                // The uint casts reject negative indexes as well, because -1 becomes a very large
                // value. When a name is ambiguous (two ports called "x"), the index is accepted
                // only if the port at that position is also named "x".
                if (model.Index is not null
                    && (uint)model.Index.Value < (uint)result.Count
                    && (string.IsNullOrWhiteSpace(model.Name)
                        || string.Equals(result[model.Index.Value].Name, model.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    return result[model.Index.Value];
                }
                return null;
            }

            // Carry the authored connection intent onto the configured ports. A wired input
            // whose port no longer resolves is recorded instead of silently dropped.
            foreach (var authoredPort in (input ? node.Inputs : node.Outputs) ?? new List<IgniteParamModel>())
            {
                var projectedPort = Find(authoredPort);
                if (projectedPort != null)
                {
                    // Unmatched output ports are dropped without a record; only inputs report lost
                    // wires.
                    projectedPort.Connections = authoredPort.Connections;
                }
                else if (input)
                {
                    // Only connections with WasConnected set are reported, so unwired connection
                    // entries on a vanished port leave no trace.
                    foreach (var connection in (authoredPort.Connections ?? new List<IgniteConnectionModel>())
                        .Where(connection => connection.WasConnected))
                    {
                        RecordUnavailableConnection(context, node.ID, authoredPort, connection, "target port no longer resolves");
                    }
                }
            }

            foreach (var portJson in (node.PortIntent[side] as Newtonsoft.Json.Linq.JArray
                ?? new Newtonsoft.Json.Linq.JArray()).OfType<Newtonsoft.Json.Linq.JObject>())
            {
                var fullIdentity = portJson["Identity"]!.ToObject<IgniteParamModel>()!;
                var liveTarget = Find(fullIdentity);

                // A delete whose target is not found is a no-op, not a failure.
                if (((bool?)portJson["Delete"]).GetValueOrDefault())
                {
                    if (liveTarget != null) result.Remove(liveTarget);
                    continue;
                }

                var changes = portJson["Changes"] as Newtonsoft.Json.Linq.JObject
                    ?? new Newtonsoft.Json.Linq.JObject();
                // An empty Changes object also falls into the failure branch, because All is true
                // for no properties.
                if (liveTarget == null)
                {
                    // A runtime-discovered port is not authored intent. Identity-only
                    // metadata must not invent it; only a substantive contract/data change
                    // may create it, and then only with its exact verified identifier.
                    if (changes.Properties().All(
                        prop => prop.Name is nameof(IgniteParamModel.Connections) or nameof(IgniteParamModel.Name)
                            or nameof(IgniteParamModel.Nickname) or nameof(IgniteParamModel.Index) or nameof(IgniteParamModel.Guid)))
                    {
                        // The message lists the names still present on this side, after any
                        // earlier deletes and additions.
                        context.ParamFailures.Add($"Node {node.ID}: {side} port '{fullIdentity.Name}' is unavailable after configuration. Available: {string.Join(", ", result.Select(p => p.Name))}.");
                        continue;
                    }
                    // The authored identity becomes the new port, with Guid and Index cleared, so
                    // it is appended at the end of the list.
                    liveTarget = fullIdentity;
                    liveTarget.Guid = null;
                    liveTarget.Index = null;
                    result.Add(liveTarget);
                }

                // Arrays in Changes replace whole arrays, and an explicit null in Changes
                // overwrites the value instead of being ignored.
                var mergedJson = Newtonsoft.Json.Linq.JObject.FromObject(liveTarget);
                mergedJson.Merge(changes, new Newtonsoft.Json.Linq.JsonMergeSettings
                {
                    MergeArrayHandling = Newtonsoft.Json.Linq.MergeArrayHandling.Replace,
                    MergeNullValueHandling = Newtonsoft.Json.Linq.MergeNullValueHandling.Merge
                });
                var merged = mergedJson.ToObject<IgniteParamModel>()!;
                // Connection intent was already carried over from the node model above. Preserve
                // the authored value when the edit artifact did not explicitly change connections, so
                // unrelated hints or post-run projections cannot delete the plan.
                if (changes["Connections"] is null
                    || Newtonsoft.Json.Linq.JToken.DeepEquals(
                        changes["Connections"],
                        Newtonsoft.Json.Linq.JToken.FromObject(
                            liveTarget.Connections ?? new List<IgniteConnectionModel>())))
                {
                    // Keeps the connection plan carried over from the node model unless Changes
                    // explicitly supplies a different list.
                    merged.Connections = liveTarget.Connections;
                }
                // The merged model takes the old port's slot, so port order is kept.
                result[result.IndexOf(liveTarget)] = merged;
            }

            return result;
        }

        // Captures the component's current input and output ports as port model JSON.
        private static Newtonsoft.Json.Linq.JObject SnapshotInterface(IGH_Component component)
        {
            // Index is the zero-based position on its side, and keys use IgniteParamModel property
            // names, so ToObject can read these entries back as port models. Access is the
            // lowercased GH_ParamAccess name, such as "item", "list" or "tree".
            Newtonsoft.Json.Linq.JArray Side(IList<IGH_Param> ports) => new Newtonsoft.Json.Linq.JArray(ports.Select(
                (p, index) => new Newtonsoft.Json.Linq.JObject
                {
                    [nameof(IgniteParamModel.Guid)] = p.InstanceGuid.ToString(),
                    [nameof(IgniteParamModel.Index)] = index,
                    [nameof(IgniteParamModel.Name)] = p.Name,
                    [nameof(IgniteParamModel.Nickname)] = p.NickName,
                    [nameof(IgniteParamModel.DataType)] = p.TypeName,
                    [nameof(IgniteParamModel.Access)] = p.Access.ToString().ToLowerInvariant(),
                    [nameof(IgniteParamModel.Optional)] = p.Optional
                }));

            return new Newtonsoft.Json.Linq.JObject
            {
                [nameof(IgniteNodeModel.Inputs)] = Side(component.Params.Input),
                [nameof(IgniteNodeModel.Outputs)] = Side(component.Params.Output)
            };
        }

        // Reconciles a component's input and output ports toward the model's interface.
        // A side the model leaves out is not touched; failures are appended to
        // ParamFailures, so earlier-node failures are never cleared.
        private void ReconcileInterface(
            IGH_DocumentObject obj, IgniteNodeModel model, ImportContext context,
            bool allowInterfaceReplacement)
        {
            // Objects that are not components have no port interface and are left as they are.
            if (obj is not IGH_Component component) return;
            // A null side is skipped, but an empty list is reconciled toward an interface with no
            // ports on that side.
            if (model.Inputs != null)
                ReconcileParamSide(component, model.Inputs, true, context, model.ID, allowInterfaceReplacement);
            if (model.Outputs != null)
                ReconcileParamSide(component, model.Outputs, false, context, model.ID, allowInterfaceReplacement);
        }

        private void ReconcileParamSide(
            IGH_Component component, List<IgniteParamModel> desired, bool isInput,
            ImportContext context, int nodeId, bool allowInterfaceReplacement)
        {
            // The plan is applied only if it could be built; the || short-circuits, so either
            // step's failure reason ends up in the same message.
            if (!TryBuildParamInterfacePlan(
                    isInput ? component.Params.Input : component.Params.Output,
                    desired,
                    allowInterfaceReplacement,
                    out var plan,
                    out var reason)
                || !TryApplyParamInterfacePlan(
                    component,
                    desired,
                    isInput,
                    plan,
                    normalizeDesiredIndexes: true,
                    out reason))
            {
                // Appended, not set, so failures from other nodes and sides stay in the list.
                context.ParamFailures.Add(
                    $"Node {nodeId}: could not reconcile {(isInput ? "input" : "output")} interface: {reason}");
            }
        }
    }
}
