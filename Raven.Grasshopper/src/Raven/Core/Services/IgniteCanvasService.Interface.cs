/*
 * Plans and applies edits that make a Grasshopper component's input or output parameter list match
 * a desired list of parameter models. TryBuildParamInterfacePlan pairs each desired entry with a
 * live parameter in four passes: by Guid, then by Index confirmed by name, then by unique name,
 * then by Index alone. It rejects any pairing that would reorder live ports, and records unpaired
 * live ports as removals and unpaired desired entries as insertions. TryApplyParamInterfacePlan
 * runs the removals and insertions through the variable-parameter interface, runs parameter
 * maintenance and checks the final count. The remaining helpers resolve a single parameter and
 * copy model fields onto canvas objects.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;

namespace Raven.Core.Services;

public partial class IgniteCanvasService
{
    /// <summary>
    /// Fills plan.Retained, keyed by desired index, with the live parameter each desired entry
    /// keeps. The used list stops one live parameter from being claimed by two entries. A null
    /// desired list means no edit and returns true with an empty plan.
    /// </summary>
    private bool TryBuildParamInterfacePlan(
        IList<IGH_Param> current,
        List<IgniteParamModel>? desired,
        bool allowInterfaceReplacement,
        out ParamInterfacePlan plan,
        out string error)
    {
        plan = new ParamInterfacePlan();
        error = string.Empty;
        if (desired is null)
            return true;

        // A list snapshot is needed because the later passes index into it and call FindIndex on
        // it.
        var currentList = current.ToList();
        var used = new List<IGH_Param>();
        var retained = plan.Retained;
        var desiredGuids = new HashSet<Guid>();

        for (var desiredIndex = 0; desiredIndex < desired.Count; desiredIndex++)
        {
            var item = desired[desiredIndex];
            // Entries with a blank Guid skip this pass and can only be matched by the Index and
            // name passes below.
            if (string.IsNullOrWhiteSpace(item.Guid))
                continue;
            var desiredGuid = ParseGuid(item.Guid);
            if (desiredGuid is null)
            {
                error = $"parameter Guid '{item.Guid}' is invalid";
                return false;
            }
            // Two desired entries that carry the same Guid fail at once rather than competing for
            // one live port.
            if (!desiredGuids.Add(desiredGuid.Value))
            {
                error = $"parameter Guid '{item.Guid}' is reused by multiple desired ports";
                return false;
            }

            var matches = currentList.Where(param => param.InstanceGuid == desiredGuid.Value)
                .ToList();
            // A Guid that matches no live port, several ports or an already claimed port is an
            // error unless replacement is allowed. With replacement allowed, the entry falls
            // through to the later passes.
            if (matches.Count == 1 &&
                !used.Any(param => ReferenceEquals(param, matches[0])))
            {
                retained[desiredIndex] = matches[0];
                used.Add(matches[0]);
            }
            else if (!allowInterfaceReplacement)
            {
                error = $"parameter Guid '{item.Guid}' does not identify one live port";
                return false;
            }
        }

        // Preserve exact table indices before any name-only match.
        for (var desiredIndex = 0; desiredIndex < desired.Count; desiredIndex++)
        {
            if (retained.ContainsKey(desiredIndex))
                continue;
            var item = desired[desiredIndex];
            if (!item.Index.HasValue)
                continue;
            // Index is zero-based into the live list. Out-of-range values are skipped here, not
            // reported.
            var zeroBased = item.Index.Value;
            if (zeroBased < 0 || zeroBased >= currentList.Count)
                continue;
            var candidate = currentList[zeroBased];
            if (used.Any(param => ReferenceEquals(param, candidate)))
                continue;
            // In this pass a position only counts when one of the names also agrees, so a
            // different port sitting at that slot is not silently reused.
            if (!ParamNamesMatch(candidate, item))
                continue;
            retained[desiredIndex] = candidate;
            used.Add(candidate);
        }

        // Name-only pass: the match must be unique among unclaimed ports. For example, two free
        // live ports both named "x" leave the entry unmatched.
        for (var desiredIndex = 0; desiredIndex < desired.Count; desiredIndex++)
        {
            if (retained.ContainsKey(desiredIndex))
                continue;
            var candidates = currentList
                .Where(candidate =>
                    !used.Any(param => ReferenceEquals(param, candidate)) &&
                    ParamNamesMatch(candidate, desired[desiredIndex]))
                .ToList();
            if (candidates.Count != 1)
                continue;
            retained[desiredIndex] = candidates[0];
            used.Add(candidates[0]);
        }

        // Last resort: the Index alone claims a free port even when its names differ, so a port
        // renamed in place is retained rather than replaced.
        for (var desiredIndex = 0; desiredIndex < desired.Count; desiredIndex++)
        {
            if (retained.ContainsKey(desiredIndex))
                continue;
            var zeroBased = desired[desiredIndex].Index;
            if (!zeroBased.HasValue || zeroBased.Value < 0 || zeroBased.Value >= currentList.Count)
                continue;
            var candidate = currentList[zeroBased.Value];
            if (used.Any(param => ReferenceEquals(param, candidate)))
                continue;
            retained[desiredIndex] = candidate;
            used.Add(candidate);
        }

        // Maps each retained entry, in desired order, to its live position; these positions must
        // strictly increase. Example: desired 0 kept live 2 and desired 1 kept live 0 give [2, 0],
        // which is rejected.
        var retainedCurrentOrder = retained
            .OrderBy(pair => pair.Key)
            .Select(pair => currentList.FindIndex(param => ReferenceEquals(param, pair.Value)))
            .ToList();
        for (var position = 1; position < retainedCurrentOrder.Count; position++)
        {
            if (retainedCurrentOrder[position] <= retainedCurrentOrder[position - 1])
            {
                error = "reordering existing variable ports is ambiguous; retain their order and edit by Index";
                return false;
            }
        }

        // Every live port no pass claimed is removed, and every desired index without a retained
        // port becomes an insertion.
        var removals = currentList
            .Where(candidate => !used.Any(param => ReferenceEquals(param, candidate)))
            .ToList();
        var added = Enumerable.Range(0, desired.Count)
            .Where(index => !retained.ContainsKey(index))
            .ToList();
        // Without replacement, one plan may only shrink or only grow the list. Example: 3 live
        // ports, 2 desired entries and 1 unmatched entry fail here.
        if (!allowInterfaceReplacement)
        {
            // Require removal and insertion to be applied as separate steps.
            if (currentList.Count > desired.Count && added.Count > 0)
            {
                error = "live interface edit combines removals with new ports; split removal and insertion into separate apply steps";
                return false;
            }
            if (currentList.Count < desired.Count && removals.Count > 0)
            {
                error = "live interface edit combines insertions with removed ports; split removal and insertion into separate apply steps";
                return false;
            }
            // Equal counts with any removal or insertion would mean swapping ports, so this case
            // is refused too.
            if (currentList.Count == desired.Count && (removals.Count > 0 || added.Count > 0))
            {
                error = string.Format(
                    CultureInfo.InvariantCulture,
                    "live interface would replace {0} existing port(s) with {1} new port(s); split removal and insertion into separate apply steps or add a new node",
                    removals.Count,
                    added.Count);
                return false;
            }
        }

        plan.Removals.AddRange(removals);
        foreach (var desiredIndex in added)
            plan.Insertions.Add(new ParamInsertion(desiredIndex, desired[desiredIndex]));
        var finalCount = currentList.Count - plan.Removals.Count + plan.Insertions.Count;
        // A plan is pure when it removes exactly the surplus or inserts exactly the shortfall.
        // Example: 3 live ports and 5 desired entries need 0 removals and 2 insertions.
        var pureOperations =
            plan.Removals.Count == Math.Max(0, currentList.Count - desired.Count) &&
            plan.Insertions.Count == Math.Max(0, desired.Count - currentList.Count);
        if (finalCount != desired.Count ||
            (!allowInterfaceReplacement && !pureOperations))
        {
            error = "interface edit does not have an unambiguous add/remove plan";
            return false;
        }
        return true;
    }

    /// <summary>
    /// True when either live name (Name or NickName) equals either desired name (Name or Nickname),
    /// ignoring case. Blank names are dropped first, so when either side has only blank names the
    /// result is false.
    /// </summary>
    private bool ParamNamesMatch(IGH_Param current, IgniteParamModel desired)
    {
        var currentNames = new[] { current.Name, current.NickName }
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();
        var desiredNames = new[] { desired.Name, desired.Nickname }
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();
        return currentNames.Any(left =>
            desiredNames.Any(right =>
                string.Equals(left, right, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Re-reads the live list, then applies the plan. materialized starts as a copy of Retained and
    /// gains each created port, so later insertions can find their neighbours.
    /// </summary>
    private bool TryApplyParamInterfacePlan(
        IGH_Component component,
        List<IgniteParamModel>? desired,
        bool isInput,
        ParamInterfacePlan plan,
        bool normalizeDesiredIndexes,
        out string error)
    {
        error = string.Empty;
        if (desired is null)
            return true;

        var current = (isInput ? component.Params.Input : component.Params.Output).ToList();
        var variable = component as IGH_VariableParameterComponent;
        var side = isInput
            ? GH_ParameterSide.Input
            : GH_ParameterSide.Output;

        // A plan with structural changes on a component without IGH_VariableParameterComponent
        // fails before anything is touched.
        if (plan.HasStructuralChanges && variable is null)
        {
            error = "the installed component has a fixed interface";
            return false;
        }

        var materialized = new Dictionary<int, IGH_Param>(plan.Retained);
        var insertionFirst = false;
        // When the plan both removes and inserts, the component is asked whether the
        // lowest-indexed insertion is accepted at its position in the list before any removal. An
        // exception from that check counts as "no".
        if (variable is not null && plan.Removals.Count > 0 && plan.Insertions.Count > 0)
        {
            var first = plan.Insertions.OrderBy(item => item.DesiredIndex).First();
            var insertIndex = PlannedInsertionIndex(current, materialized, first.DesiredIndex);
            try
            {
                insertionFirst = variable.CanInsertParameter(side, insertIndex);
            }
            catch
            {
                insertionFirst = false;
            }
        }

        if (insertionFirst)
        {
            // Insert first when the component allows it, so removing a port
            // cannot take away the insertion boundary.
            if (!TryApplyParamInsertions(component, current, variable, side, isInput, plan, materialized, out error) ||
                !TryApplyParamRemovals(component, current, variable, side, plan, out error))
                return false;
        }
        else if (!TryApplyParamRemovals(component, current, variable, side, plan, out error) ||
                 !TryApplyParamInsertions(component, current, variable, side, isInput, plan, materialized, out error))
        {
            return false;
        }

        try
        {
            // Maintenance runs after all edits. Components that do not implement the variable
            // interface get a VariableParameterMaintenance method looked up by reflection and
            // invoked only if one exists.
            component.Params.OnParametersChanged();
            if (variable is not null)
                variable.VariableParameterMaintenance();
            else
                component.GetType()
                    .GetMethod("VariableParameterMaintenance",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    ?.Invoke(component, null);
        }
        catch (Exception ex)
        {
            error = $"parameter maintenance failed: {ex.Message}";
            return false;
        }

        var finalCount = isInput
            ? component.Params.Input.Count
            : component.Params.Output.Count;
        // Maintenance can change the port list itself, so the count is checked against the desired
        // list afterwards.
        if (finalCount != desired.Count)
        {
            error = string.Format(
                CultureInfo.InvariantCulture,
                "maintenance produced {0} ports instead of {1}",
                finalCount,
                desired.Count);
            return false;
        }

        // Each desired model's Index is overwritten with its own position in the list, which the
        // loop treats as its final table position.
        if (normalizeDesiredIndexes)
        {
            // Report the final table positions back to the caller.
            for (var desiredIndex = 0; desiredIndex < desired.Count; desiredIndex++)
                desired[desiredIndex].Index = desiredIndex;
        }
        return true;
    }

    /// <summary>
    /// Removes ports from the highest live position down, so each removal leaves the positions of
    /// the ports still waiting unchanged. A removal succeeds only if the component allows it,
    /// destroys the parameter and unregisters it; current is then kept in step with the component.
    /// </summary>
    private bool TryApplyParamRemovals(
        IGH_Component component,
        List<IGH_Param> current,
        IGH_VariableParameterComponent? variable,
        GH_ParameterSide side,
        ParamInterfacePlan plan,
        out string error)
    {
        error = string.Empty;
        foreach (var candidate in plan.Removals.OrderByDescending(param =>
                     current.FindIndex(live => ReferenceEquals(live, param))))
        {
            // The position is found again for each port because current shrinks as the loop runs.
            var index = current.FindIndex(param => ReferenceEquals(param, candidate));
            if (index < 0)
            {
                error = "a planned removal no longer identifies a live parameter";
                return false;
            }
            try
            {
                if (variable is null ||
                    !variable.CanRemoveParameter(side, index) ||
                    !variable.DestroyParameter(side, index) ||
                    !component.Params.UnregisterParameter(candidate, false))
                {
                    error = $"the component rejected removal of parameter {index.ToString(CultureInfo.InvariantCulture)}";
                    return false;
                }
                current.RemoveAt(index);
            }
            catch (Exception ex)
            {
                error = $"parameter removal failed: {ex.Message}";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Creates ports in ascending desired order through the variable interface. Shell fields are
    /// copied onto each new port before registration, and current and materialized are updated so
    /// the next insertion can anchor on it.
    /// </summary>
    private bool TryApplyParamInsertions(
        IGH_Component component,
        List<IGH_Param> current,
        IGH_VariableParameterComponent? variable,
        GH_ParameterSide side,
        bool isInput,
        ParamInterfacePlan plan,
        Dictionary<int, IGH_Param> materialized,
        out string error)
    {
        error = string.Empty;
        foreach (var insertion in plan.Insertions.OrderBy(item => item.DesiredIndex))
        {
            var insertIndex = PlannedInsertionIndex(current, materialized, insertion.DesiredIndex);
            if (variable is null)
            {
                error = "the installed component has a fixed interface";
                return false;
            }
            IGH_Param created;
            try
            {
                if (!variable.CanInsertParameter(side, insertIndex))
                {
                    error = $"the component rejected insertion of parameter {insertIndex.ToString(CultureInfo.InvariantCulture)}";
                    return false;
                }
                created = variable.CreateParameter(side, insertIndex);
            }
            catch (Exception ex)
            {
                error = $"parameter creation failed: {ex.Message}";
                return false;
            }
            if (created is null)
            {
                error = $"the component could not create parameter {insertIndex.ToString(CultureInfo.InvariantCulture)}";
                return false;
            }
            ApplyParamShellFields(created, insertion.Model);
            try
            {
                if (isInput)
                    component.Params.RegisterInputParam(created, insertIndex);
                else
                    component.Params.RegisterOutputParam(created, insertIndex);
                current.Insert(insertIndex, created);
                materialized[insertion.DesiredIndex] = created;
            }
            catch (Exception ex)
            {
                error = $"parameter registration failed: {ex.Message}";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Puts a new port right after the live port of the nearest lower desired index. If there is
    /// none, it goes before the nearest higher one, and otherwise at the end. Example: materialized
    /// {0: A, 2: C} with current [A, C] gives position 1 for desired index 1.
    /// </summary>
    private int PlannedInsertionIndex(
        List<IGH_Param> current,
        Dictionary<int, IGH_Param> materialized,
        int desiredIndex)
    {
        var predecessor = materialized
            .Where(pair =>
                pair.Key < desiredIndex &&
                current.Any(param => ReferenceEquals(param, pair.Value)))
            .OrderByDescending(pair => pair.Key)
            .FirstOrDefault();
        // FirstOrDefault on an empty sequence yields a default pair whose Value is null, which
        // means no neighbour was found.
        if (predecessor.Value is not null)
        {
            var index = current.FindIndex(param => ReferenceEquals(param, predecessor.Value));
            if (index >= 0)
                return index + 1;
        }
        var successor = materialized
            .Where(pair =>
                pair.Key > desiredIndex &&
                current.Any(param => ReferenceEquals(param, pair.Value)))
            .OrderBy(pair => pair.Key)
            .FirstOrDefault();
        if (successor.Value is not null)
        {
            var index = current.FindIndex(param => ReferenceEquals(param, successor.Value));
            if (index >= 0)
                return index;
        }
        return current.Count;
    }

    /// <summary>
    /// Finds the live port a desired model refers to. A bare parameter object is returned as is,
    /// and a component is searched on the chosen side. A Guid hit wins; in strict mode a Guid miss
    /// returns null.
    /// </summary>
    private IGH_Param? ResolveCurrentParam(IGH_DocumentObject? obj, IgniteParamModel desired, bool isInput, bool strict = false)
    {
        if (obj is null || desired is null)
            return null;

        if (obj is IGH_Param directParam)
            return directParam;

        if (obj is not IGH_Component component)
            return null;

        var desiredGuid = ParseGuid(desired.Guid);
        var ps = isInput ? component.Params.Input : component.Params.Output;
        if (desiredGuid is not null)
        {
            var byGuid = ps.FirstOrDefault(p => p.InstanceGuid == desiredGuid.Value);
            if (byGuid is not null)
                return byGuid;

            if (strict)
                return null;
        }

        // In strict mode a position is accepted only if the names also agree; otherwise exactly
        // one name match is required, and ambiguity yields null.
        if (strict && (!string.IsNullOrWhiteSpace(desired.Name) || desiredGuid is not null))
        {
            if (desired.Index is int preferredIndex &&
                preferredIndex >= 0 &&
                preferredIndex < ps.Count &&
                ParamNamesMatch(ps[preferredIndex], desired))
            {
                return ps[preferredIndex];
            }

            var matches = ps.Where(p => ParamNamesMatch(p, desired)).ToList();
            return matches.Count == 1 ? matches[0] : null;
        }

        // In non-strict mode an in-range Index wins outright. Otherwise the first port whose Name
        // or NickName equals the model's Name or Nickname is returned, ignoring case.
        if (desired.Index is int idx && idx >= 0 && idx < ps.Count)
            return ps[idx];

        return ps.FirstOrDefault(p =>
            string.Equals(p.Name, desired.Name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(p.NickName, desired.Nickname, StringComparison.OrdinalIgnoreCase)
            || string.Equals(p.NickName, desired.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies node-level fields onto a canvas object; null model fields leave the object's values
    /// as they are. Components receive only NickName here, while standalone parameters also get
    /// Name and Description.
    /// </summary>
    private void ApplyNodeShellFields(IGH_DocumentObject obj, IgniteNodeModel model)
    {
        if (obj is null || model is null)
            return;

        if (model.IconDisplayMode is not null)
        {
            // Only the exact lowercase strings are accepted; anything else throws FormatException
            // to the caller.
            obj.IconDisplayMode = model.IconDisplayMode switch
            {
                "application" => GH_IconDisplayMode.application,
                "icon" => GH_IconDisplayMode.icon,
                "name" => GH_IconDisplayMode.name,
                _ => throw new FormatException("IconDisplayMode must be name, icon or application.")
            };
            obj.Attributes?.ExpireLayout();
        }
        var param = obj as IGH_Param;
        if (param is not null && obj is not IGH_Component)
        {
            if (model.Name is not null) param.Name = model.Name;
            if (model.Nickname is not null) param.NickName = model.Nickname;
            if (model.Description is not null) param.Description = model.Description;
        }
        else if (obj is IGH_Component component && model.Nickname is not null)
            component.NickName = model.Nickname;
        if (obj is not IGH_Component)
        {
            if (model.Nickname is not null) obj.NickName = model.Nickname;
            if (model.Description is not null) obj.Description = model.Description;
        }

        // Attributes are created if missing so a location can be applied; a failure here is
        // swallowed and the location is skipped.
        try { if (obj.Attributes is null) obj.CreateAttributes(); } catch { }
        if (obj.Attributes is not null && model.CanvasLocation is not null)
        {
            // The model's coordinates become the attribute pivot, narrowed to float.
            obj.Attributes.Pivot = new System.Drawing.PointF(
                (float)model.CanvasLocation.X,
                (float)model.CanvasLocation.Y
            );
            obj.Attributes.ExpireLayout();
        }
    }

    /// <summary>
    /// Copies port fields from the model, leaving any field whose model value is null or blank
    /// unchanged. Access and WireDisplay are parsed with the port's current value passed as the
    /// fallback.
    /// </summary>
    private void ApplyParamShellFields(IGH_Param param, IgniteParamModel? model)
    {
        if (param is null || model is null)
            return;

        if (model.Name is not null) param.Name = model.Name;
        if (model.Nickname is not null) param.NickName = model.Nickname;
        if (model.Description is not null) param.Description = model.Description;
        if (model.Optional is not null) param.Optional = model.Optional.Value;
        if (!string.IsNullOrWhiteSpace(model.Access))
            param.Access = ParseParamAccess(model.Access, param.Access);
        if (!string.IsNullOrWhiteSpace(model.WireDisplay))
            param.WireDisplay = ParseWireDisplay(model.WireDisplay, param.WireDisplay);
    }

    /// <summary>
    /// Matching ignores surrounding spaces and case, so " Hidden " gives hidden; any other text
    /// returns the fallback unchanged.
    /// </summary>
    private static GH_ParamWireDisplay ParseWireDisplay(string value, GH_ParamWireDisplay fallback)
        => value.Trim().ToLowerInvariant() switch
        {
            "default" => GH_ParamWireDisplay.@default,
            "faint" => GH_ParamWireDisplay.faint,
            "hidden" => GH_ParamWireDisplay.hidden,
            _ => fallback
        };
}
