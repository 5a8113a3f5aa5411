/*
 * Keeps a JSON definition of semantic columns and uses it to lay out the top-level groups of a
 * canvas. The definition has schemaVersion 1, a columns array of id, label and groups, and an
 * optional state holding an anchor and per-column x and width. Read validates that shape, and
 * Assign rebuilds the automatic columns from the candidate and previous canvases. Build works on
 * deep clones of the candidate and the definition. It places each column's groups in dependency
 * order, or keeps current boxes when arrange is false, then moves member nodes, grows workspaces
 * and checks the result with Plan.Violations. PreserveOrigins separately translates unprotected
 * top-level groups back to their previous frame origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services {
  static class RavenSemanticColumns {
    /// <summary>
    /// Returns a fresh definition that passes Read and has no columns, so Enabled reports false for
    /// it.
    /// </summary>
    internal static JObject Empty() =>
      new JObject { ["schemaVersion"] = 1, ["columns"] = new JArray() };
    internal static bool Enabled(JObject definition) =>
      ((JArray)definition["columns"]).Count > 0;

    /// <summary>
    /// Returns a modified clone of definition and leaves the argument untouched. Stale automatic
    /// columns are pruned first. Only when the autoAssign flag is on are unassigned top-level
    /// groups added, regrouped into one automatic column per workspace.
    /// </summary>
    internal static JObject Assign(JObject candidate, JObject previous,
        JObject definition, RavenCanvasSettings settings, string workspace = null,
        System.Collections.Generic.IEnumerable<string> selected = null) {
      JObject definitionNext = (JObject)definition.DeepClone();
      bool automatic = settings.Flag("layout.columns.autoAssign");
      // With auto-assignment off and no automatic column present there is nothing to prune, so the
      // clone is returned as is.
      if (!automatic && !RavenLayoutGraph.Objects(definitionNext["columns"]).Any(
          c => c["automatic"]?.Value<bool>() == true))
        return definitionNext;
      RavenLayoutGraph graph = new RavenLayoutGraph(candidate);
      RavenLayoutGraph before = new RavenLayoutGraph(previous);
      // Both authorities use the previous canvas zones. policy judges old positions against the
      // previous graph, while nextPolicy judges locks on the candidate graph.
      RavenCanvasAuthority policy = new RavenCanvasAuthority(previous["Zones"] as JArray ?? new JArray(), before);
      RavenCanvasAuthority nextPolicy = new RavenCanvasAuthority(previous["Zones"] as JArray ?? new JArray(), graph);
      // Holds every group that appears as a descendant of another group; only top-level groups may
      // own a column.
      var nested = new HashSet<string>(graph.Descendants.Values.SelectMany(g => g));

      JArray columnsArray = (JArray)definitionNext["columns"];
      // ToList snapshots the automatic columns so that removing one does not disturb the
      // enumeration.
      foreach (JObject column in columnsArray.OfType<JObject>().Where(c =>
          c["automatic"]?.Value<bool>() == true).ToList()) {
        // Keeps the groups that still exist in the candidate and are still top-level; a column
        // left with no groups is dropped.
        var kept = RavenLayoutGraph.Ids(column["groups"])
            .Where(g => graph.Groups.ContainsKey(g) && !nested.Contains(g)).ToList();
        if (kept.Count == 0) column.Remove();
        else column["groups"] = new JArray(kept);
      }
      // With the flag off, pruning is the only change made.
      if (!automatic) return definitionNext;

      // Covers manual and automatic columns, so a group already placed anywhere is never offered
      // again.
      var assignedGroups = new HashSet<string>(RavenLayoutGraph.Objects(columnsArray)
          .SelectMany(c => RavenLayoutGraph.Ids(c["groups"])));
      // Starts from the surviving automatic groups; all automatic columns are rebuilt from this
      // list further down.
      var newGroups = RavenLayoutGraph.Objects(columnsArray)
          .Where(c => c["automatic"]?.Value<bool>() == true)
          .SelectMany(c => RavenLayoutGraph.Ids(c["groups"]))
          .Distinct()
          .ToList();
      var requested = selected == null ? null : new HashSet<string>(selected);

      // A workspace argument of null or "*" keeps every workspace; any other value matches a
      // workspace id exactly or a label case-insensitively.
      var workspaces = policy.Workspaces
          .Where(z => workspace == null ||
                      workspace == "*" ||
                      (z["id"]?.ToString() == workspace ||
                       string.Equals(z["label"]?.ToString(), workspace,
                           StringComparison.OrdinalIgnoreCase)))
          .ToList();
      // Ordinal order makes the result independent of dictionary order.
      foreach (string group in graph.Groups.Keys
          .Where(g => !nested.Contains(g) && !assignedGroups.Contains(g))
          .OrderBy(g => g, StringComparer.Ordinal)) {
        var members = graph.Members[group]
            .Where(graph.Nodes.ContainsKey).ToList();
        // Members are limited to nodes present in the candidate; a group with none is skipped.
        if (members.Count == 0) continue;
        // When a selection is given, a group qualifies only if at least one of its members is
        // selected.
        if (requested != null && !members.Any(requested.Contains)) continue;
        // Do not create a column for a group while its members are owned by
        // a lock before or after this response.
        if (members.Any(n => nextPolicy.LockFor(graph.Nodes[n], graph) != null)) continue;
        // Only members that already existed are checked against locks, workspace bounds and
        // workspace rectangles.
        var old = members.Where(before.Nodes.ContainsKey).ToList();
        if (old.Any(n => policy.LockFor(before.Nodes[n], before) != null ||
            !policy.Within(RavenLayoutGraph.Box(before.Nodes[n])))) continue;
        // When workspaces exist, one of the filtered workspaces must contain every old member box.
        // An empty old list satisfies All, and the next check handles that case.
        if (policy.Workspaces.Count > 0 && !workspaces.Any(z =>
            old.All(n => CanvasRect.From(z["rect"]).Value.Contains(
                RavenLayoutGraph.Box(before.Nodes[n]))))) continue;
        // A group made only of new nodes needs exactly one filtered workspace to land in;
        // otherwise it stays unassigned.
        if (old.Count == 0 && policy.Workspaces.Count > 0 && workspaces.Count != 1)
          continue;
        newGroups.Add(group);
      }

      // All automatic columns are removed here and rebuilt below from newGroups.
      foreach (JObject column in columnsArray.OfType<JObject>().Where(c =>
          c["automatic"]?.Value<bool>() == true).ToList())
        column.Remove();

      // Automatic groups are collected into one workflow column per fixed
      // workspace that holds their members.
      var allWorkspaces = policy.Workspaces;
      // Ids of the remaining manual columns, so generated names do not collide with them.
      var used = new HashSet<string>(RavenLayoutGraph.Objects(columnsArray)
          .Select(c => c["id"].ToString()));
      // The key is the index in the full workspace list. Groups with old members use the first
      // workspace holding them all, and all-new groups use the single filtered workspace.
      // FindIndex yields -1 when nothing matches.
      foreach (var grouped in newGroups.GroupBy(group => {
          var members = graph.Members[group].Where(before.Nodes.ContainsKey).ToList();
          return allWorkspaces.FindIndex(z => members.Count == 0
            ? workspaces.Count == 1 && ReferenceEquals(z, workspaces[0])
            : members.All(n => CanvasRect.From(z["rect"]).Value.Contains(
                RavenLayoutGraph.Box(before.Nodes[n]))));
        }).OrderBy(g => g.Key)) {
        int fixedIndex = grouped.Key;
        // Index 0 gives "auto-workflow-1" and -1 gives "auto-workflow-0".
        string name = "auto-workflow-" + (fixedIndex + 1);
        // On a clash the name gets a counter: "auto-workflow-1" becomes "auto-workflow-1-1", then
        // "auto-workflow-1-2", until used.Add succeeds.
        for (int tries = 1; !used.Add(name); tries++)
          name = "auto-workflow-" + (fixedIndex + 1) + "-" + tries;
        columnsArray.Add(new JObject { ["id"] = name, ["label"] = "Workflow",
          ["groups"] = new JArray(grouped
            .OrderBy(id => id, StringComparer.Ordinal)), ["automatic"] = true });
      }
      return definitionNext;
    }

    /// <summary>
    /// Parses and validates a definition and returns it unchanged; any rule broken throws
    /// FormatException. A null text yields Empty().
    /// </summary>
    internal static JObject Read(string text) {
      JObject definition = text == null ? Empty() : RavenLayoutGraph.Parse(text);
      // schemaVersion must be the integer token 1 and columns must be an array; a string "1" or a
      // float fails.
      if (definition["schemaVersion"]?.Type != JTokenType.Integer ||
          definition["schemaVersion"]!.Value<int>() != 1 ||
          !(definition["columns"] is JArray columns)) {
        throw new System.FormatException("Semantic columns require schemaVersion 1 and a columns array.");
      }
      var ids = new HashSet<string>();
      var assigned = new HashSet<string>();
      foreach (JToken token in columns) {
        // Each column must be an object with a non-blank string id that no earlier column used, a
        // non-blank string label and a groups array.
        if (!(token is JObject column) || column["id"]?.Type != JTokenType.String ||
            string.IsNullOrWhiteSpace(column["id"]!.ToString()) || !ids.Add(column["id"]!.ToString()) ||
            column["label"]?.Type != JTokenType.String ||
            string.IsNullOrWhiteSpace(column["label"]!.ToString()) ||
            !(column["groups"] is JArray groups)) {
          throw new System.FormatException("Each column needs a unique id, a label and a groups array.");
        }
        foreach (JToken group in groups) {
          // Group ids are collected across all columns, so a group repeated inside one column or
          // across two columns is rejected.
          if (group.Type != JTokenType.String || string.IsNullOrWhiteSpace(group.ToString()) ||
              !assigned.Add(group.ToString())) {
            throw new System.FormatException("A group can belong to only one semantic column.");
          }
        }
      }
      // state is optional. When present it must be an object whose anchor is exactly two numbers.
      if (definition["state"] is JObject state) {
        if (!(state["anchor"] is JArray anchor) || anchor.Count != 2 ||
            anchor.Any(t => !RavenLayoutGraph.Number(t).HasValue))
          throw new System.FormatException("Invalid semantic column anchor.");
        // Each stored slot needs numeric x and width, and width must not be negative; x may be any
        // number.
        foreach (JObject slot in RavenLayoutGraph.Objects(state["columns"])) {
          if (!RavenLayoutGraph.Number(slot["x"]).HasValue || !RavenLayoutGraph.Number(slot["width"]).HasValue ||
              slot["width"]!.Value<double>() < 0) {
            throw new System.FormatException("Invalid semantic column slot.");
          }
        }
      } else if (definition["state"] != null) throw new System.FormatException("Semantic column state must be an object.");
      return definition;
    }

    // Top-level groups without protected members are translated back to the
    // origin they had in the previous canvas.
    internal static void PreserveOrigins(JObject candidate, JObject previous,
        System.Collections.Generic.IEnumerable<string> protectedNodes) {
      // Groups nested in another group are skipped. Only groups with a frame in both canvases and
      // no member in protectedNodes are shifted.
      RavenLayoutGraph graph = new RavenLayoutGraph(candidate);
      RavenLayoutGraph before = new RavenLayoutGraph(previous);
      var newFrames = graph.Frames();
      var oldFrames = before.Frames();
      var protect = new HashSet<string>(protectedNodes);
      foreach (string group in graph.Groups.Keys.Where(g => !graph.Descendants.Values
          .Any(children => children.Contains(g)))) {
        if (!oldFrames.TryGetValue(group, out var oldFrame) || !oldFrame.HasValue) continue;
        var newFrame = newFrames[group];
        if (!newFrame.HasValue || graph.Members[group].Any(protect.Contains)) continue;
        // Offset from the new frame origin back to the old one. A frame now at (120, 80) that was
        // at (100, 50) gives dx = -20 and dy = -30, and every member point moves by that amount.
        double dx = oldFrame.Value.X - newFrame.Value.X;
        double dy = oldFrame.Value.Y - newFrame.Value.Y;
        // Shifts below a thousandth of a unit in both axes are treated as no movement.
        if (Math.Abs(dx) < .001 && Math.Abs(dy) < .001) continue;
        foreach (string member in graph.Members[group].Where(graph.Nodes.ContainsKey)) {
          // Members without a readable point are left where they are.
          if (RavenLayoutGraph.Point(graph.Nodes[member]) is not { } point) continue;
          RavenLayoutGraph.SetPoint(graph.Nodes[member], point.Item1 + dx, point.Item2 + dy);
          // The stored Bounds no longer match the moved point, so they are dropped.
          if (graph.Nodes[member]["Geometry"] is JObject geometry)
            geometry.Remove("Bounds");
        }
      }
    }

    /// <summary>
    /// Stable topological sort: each step takes the earliest id in input order that has no incoming
    /// edge from a still-remaining id. Self-links and links leaving the set are ignored. For ids
    /// [A, B, C] with C→A, the result is [B, C, A].
    /// </summary>
    static List<string> Ordered(List<string> ids,
        System.Collections.Generic.IEnumerable<(string From, string To)> links,
        string kind) {
      var set = new HashSet<string>(ids);
      var edges = links.Where(e => e.From != e.To && set.Contains(e.From) && set.Contains(e.To))
          .Distinct().ToList();
      var output = new List<string>();
      var remaining = new HashSet<string>(ids);
      while (remaining.Count > 0) {
        string first = ids.FirstOrDefault(id => remaining.Contains(id) &&
            !edges.Any(e => e.To == id && remaining.Contains(e.From)));
        // No candidate means every remaining id waits on another, which is a cycle; the remaining
        // ids are reported as the conflict.
        if (first == null)
          throw new RavenCleanupRefusal($"Cyclic {kind} dependencies. Split the semantic areas into stages before arranging columns.", new JObject {
            ["columnConflict"] = new JArray(ids.Where(remaining.Contains)) });
        output.Add(first); remaining.Remove(first);
      }
      return output;
    }

    /// <summary>
    /// Result of Build: the rearranged canvas and definition, the groups and node blocks that may
    /// only move as a whole, and a report.
    /// </summary>
    internal sealed class Plan {
      internal JObject Canvas;
      internal JObject Definition;
      /// <summary>
      /// Rebuilt on every read as the union of all rigid blocks.
      /// </summary>
      internal HashSet<string> RigidNodes {
        get {
          return new HashSet<string>(RigidBlocks.SelectMany(b => b));
        }
      }
      /// <summary>
      /// Zones of the planned canvas; Build replaces them with a clone of the previous canvas
      /// zones, possibly grown.
      /// </summary>
      internal JArray Zones { get { return (JArray)Canvas["Zones"]; } }

      // Ordered component blocks, not arbitrary descendants. Moving the member
      // nodes without also taking their virtual group would add a second
      // protected P&ID guide even when they retain their relative positions.
      internal readonly List<HashSet<string>> RigidBlocks = new List<HashSet<string>>();
      /// <summary>
      /// Top-level ids of rigid groups plus their previous descendants.
      /// </summary>
      internal readonly HashSet<string> RigidGroups = new HashSet<string>();
      internal JObject Report = new JObject();

      /// <summary>
      /// Compares a candidate canvas with the previous one. Rigid blocks must keep authored content
      /// and size within 0.5 and sit where the plan put them within 0.5. Every node in a block must
      /// move by the same offset within 0.02.
      /// </summary>
      internal JArray Violations(JObject candidate, JObject previous,
          bool nativeFrames = false) {
        RavenLayoutGraph next = new RavenLayoutGraph(candidate);
        RavenLayoutGraph old = new RavenLayoutGraph(previous);
        var safeNodes = new HashSet<string>();
        var safeGroups = new HashSet<string>();
        var violations = new JArray();
        RavenLayoutGraph plan = new RavenLayoutGraph(Canvas);
        foreach (HashSet<string> block in RigidBlocks) {
          (double X, double Y)? delta = null; bool same = true;
          foreach (string id in block) {
            JObject before, after;
            if (!(old.Nodes.TryGetValue(id, out before) &&
                next.Nodes.TryGetValue(id, out after) &&
                JToken.DeepEquals(RavenCanvasAuthority.Authored(after),
                    RavenCanvasAuthority.Authored(before)) &&
                RavenLayoutGraph.Point(after) is (double x, double y) && RavenLayoutGraph.Point(before) is (double sx, double sy) &&
                RavenLayoutGraph.Box(after) is CanvasRect ab && RavenLayoutGraph.Box(before) is CanvasRect bb &&
                Math.Abs(ab.Width - bb.Width) <= .5 && Math.Abs(ab.Height - bb.Height) <= .5)) {
              same = false; break;
            }
            // Compares against the planned canvas built by Build, not only against the previous
            // canvas.
            if (!plan.Nodes.TryGetValue(id, out var planned) ||
                RavenLayoutGraph.Point(planned) is not (double px, double py) ||
                Math.Abs(px - x) > .5 || Math.Abs(py - y) > .5) {
              same = false; break;
            }
            (double X, double Y) moved = (x - sx, y - sy);
            if (delta is (double dx, double dy) &&
                (Math.Abs(dx - moved.X) > .02 || Math.Abs(dy - moved.Y) > .02)) {
              same = false;
              break;
            }
            delta = moved;
          }
          // A failing block is reported once, under its ordinally smallest node id.
          if (same) safeNodes.UnionWith(block);
          else violations.Add(new JObject { ["node"] = block.OrderBy(id => id,
            StringComparer.Ordinal).First(), ["zone"] = "semantic layout-only group",
            ["edit"] = "not the planned rigid translation" });
        }
        // A rigid group is safe only if it exists in both canvases with equal authored content and
        // all its old members are safe nodes.
        foreach (string id in RigidGroups) {
          if (old.Groups.TryGetValue(id, out var before) &&
              next.Groups.TryGetValue(id, out var after) &&
              JToken.DeepEquals(RavenCanvasAuthority.Authored(after),
                  RavenCanvasAuthority.Authored(before)) &&
              old.Members[id].IsSubsetOf(safeNodes))
            safeGroups.Add(id);
        }
        RavenCanvasAuthority policy = new RavenCanvasAuthority(Zones, old);
        // General zone violations come from the authority built over the plan's zones.
        JArray exact = policy.Violations(next, old, nativeFrames);
        // An outside P&ID block is semantically unchanged, yet its "previous"
        // rectangle is regenerated around its new place. Comparing that virtual
        // rectangle against the user's old window reports a false geometry
        // change. The separate group/node violations above remain authoritative.
        foreach (string id in RigidGroups.Except(safeGroups)) {
          violations.Add(new JObject { ["node"] = id,
            ["zone"] = "semantic layout-only group", ["edit"] = "group content changed" });
        }
        // Only "outside every workspace" entries for safe nodes or groups are dropped. All other
        // authority violations are kept, and the block and group violations are appended.
        return new JArray(exact.Where(v => v["zone"]?.ToString() !=
            "outside every workspace" || (!safeNodes.Contains(v["node"].ToString()) &&
            !safeGroups.Contains(v["node"].ToString()))).Concat(violations));
      }
    }

    /// <summary>
    /// Validates the definition, maps each top-level group to its column, then positions the
    /// groups. With arrange they are laid out column by column from the anchor; without it current
    /// boxes are kept and new groups are slotted in. Members are moved, workspaces grown, and the
    /// outcome checked. Any problem throws FormatException or RavenCleanupRefusal.
    /// </summary>
    internal static Plan Build(JObject candidate, JObject previous, JObject definition,
        RavenCanvasSettings settings, string workspace = null,
        System.Collections.Generic.IEnumerable<string> layoutOnly = null,
        bool arrange = true) {
      // Round-trips through text so the same Read rules apply; the parsed result is discarded.
      Read(definition.ToString());
      Plan plan = new Plan { Canvas = (JObject)candidate.DeepClone(),
        Definition = (JObject)definition.DeepClone() };
      if (!arrange) plan.Definition.Remove("state");
      RavenLayoutGraph graph = new RavenLayoutGraph(plan.Canvas);
      RavenLayoutGraph before = new RavenLayoutGraph(previous);
      // Zones always come from the previous canvas, cloned so growth edits the plan and not
      // previous.
      JArray zones = (JArray)(previous["Zones"] as JArray ?? new JArray()).DeepClone();
      plan.Canvas["Zones"] = zones;
      RavenCanvasAuthority policy = new RavenCanvasAuthority(zones, before);
      Dictionary<string, JObject> columns = RavenLayoutGraph.Objects(definition["columns"])
          .ToDictionary(c => c["id"].ToString());
      var owner = new Dictionary<string, string>();
      var home = new Dictionary<string, string>();
      // Groups listed in a column but absent from the candidate are ignored. Nested groups and a
      // node owned by two groups both throw.
      foreach (var kvp in columns) {
        foreach (string group in RavenLayoutGraph.Ids(kvp.Value["groups"]).Where(graph.Groups.ContainsKey)) {
          if (graph.Descendants.Any(d => d.Value.Contains(group)))
            throw new System.FormatException($"Assign top-level groups to columns; nested group {group} follows its parent.");
          home[group] = kvp.Key;
          foreach (string node in graph.Members[group].Where(graph.Nodes.ContainsKey)) {
            if (owner.ContainsKey(node)) throw new System.FormatException($"Semantic groups share component {node}; assign disjoint top-level groups.");
            owner[node] = group;
          }
        }
      }
      var frames = graph.Frames(); var oldFrames = before.Frames();
      // Only groups with a frame in the candidate take part; with none, the plan returns with a
      // zero count in its report.
      var movedGroups = home.Keys.Where(g => frames[g].HasValue).ToList();
      if (movedGroups.Count == 0) { plan.Report["groups"] = 0; return plan; }
      var links = new HashSet<(string From, string To)>();
      // An edge producer→consumer is recorded when an owned node's input connection comes from a
      // node owned by a different group.
      foreach (string node in owner.Keys) foreach (JObject connection in RavenLayoutGraph.Objects(graph.Nodes[node]["Inputs"])
          .SelectMany(p => RavenLayoutGraph.Objects(p["Connections"]))) {
        string source = graph.Signal(connection).Item1;
        if (owner.TryGetValue(source, out string producer) && producer != owner[node])
          links.Add((producer, owner[node]));
      }
      // Column order lifts the group edges to their columns, so edges between groups of one column
      // become self-links that Ordered drops. Without arrange, dictionary order is kept.
      var ordered = arrange ? Ordered(columns.Keys.ToList(), links.Select(e => (home[e.From], home[e.To])), "column") : columns.Keys.ToList();
      var orderedGroups = arrange ? Ordered(movedGroups, links, "group") : movedGroups;
      var workspaces = policy.Workspaces;
      // A named workspace must exist, even when no group needs it.
      if (workspace != null && workspace != "*" && !workspaces.Any(z =>
        z["id"]?.ToString() == workspace ||
        string.Equals(z["label"]?.ToString(), workspace, StringComparison.OrdinalIgnoreCase)))
        throw new System.FormatException($"No matching workspace: {workspace}");
      var assigned = new Dictionary<string, JObject>();
      var assignedExisting = new HashSet<string>();
      var layoutOnlyIds = new HashSet<string>(layoutOnly ?? System.Array.Empty<string>());
      foreach (string id in movedGroups) {
        HashSet<string> previousMembers;
        // Old members are the previous members of the group that still exist in the previous
        // canvas; a group new to this canvas has none.
        var oldMembers = before.Members.TryGetValue(id, out previousMembers)
            ? previousMembers.Where(before.Nodes.ContainsKey).ToList()
            : new List<string>();
        // For existing groups, the candidates are the workspaces whose rectangles hold every old
        // member box.
        var choices = workspaces.Where(z => oldMembers.Count > 0 &&
          oldMembers.All(n => CanvasRect.From(z["rect"])!.Value.Contains(RavenLayoutGraph.Box(before.Nodes[n])))).ToList();
        // New groups choose by argument: with null only a lone workspace qualifies, "*" takes all,
        // and a name takes its match. Anything other than exactly one throws, so "*" with two
        // workspaces fails.
        if (oldMembers.Count == 0 && workspaces.Count > 0)
          choices = workspaces.Where(z => workspace == null ? workspaces.Count == 1 :
            workspace == "*" || z["id"]?.ToString() == workspace ||
            string.Equals(z["label"]?.ToString(), workspace,
                StringComparison.OrdinalIgnoreCase)).ToList();
        if (oldMembers.Count == 0 && workspaces.Count > 0 && choices.Count != 1)
          throw new System.FormatException($"Choose one workspace for new semantic group {id}.");
        // The choice counts as explicit when an old member is marked layout-only, or when a named
        // workspace was given but none of the containing workspaces matches it.
        bool explicitChoice = oldMembers.Any(layoutOnlyIds.Contains) ||
            (workspace != null && workspace != "*" && choices.Count > 0 &&
            !choices.Any(z => z["id"]?.ToString() == workspace ||
                string.Equals(z["label"]?.ToString(), workspace,
                    StringComparison.OrdinalIgnoreCase)));
        if (choices.Count > 0 && !explicitChoice) assigned[id] = choices[0];
        // A group with any locked old member is kept in place and becomes an obstacle below.
        if (oldMembers.Any(n => policy.LockFor(before.Nodes[n], before) != null)) assignedExisting.Add(id);
        // Layout-only, locked, or outside every workspace: such a group may only translate as a
        // unit. Its member set and authored group must be unchanged, and it is recorded as rigid.
        if (oldMembers.Count > 0 && (explicitChoice || assignedExisting.Contains(id) ||
            (workspaces.Count > 0 && choices.Count == 0))) {
          if (!before.Members[id].SetEquals(graph.Members[id]) ||
              !JToken.DeepEquals(RavenCanvasAuthority.Authored(graph.Groups[id]),
                RavenCanvasAuthority.Authored(before.Groups[id])))
            throw new System.FormatException($"Outside or locked semantic group {id} may only move as an intact block.");
          plan.RigidBlocks.Add(new HashSet<string>(oldMembers));
          plan.RigidGroups.Add(id);
          plan.RigidGroups.UnionWith(before.Descendants[id]);
        }
      }

      double pad = settings.Number("layout.placement.boxGap");
      double columnGap = settings.Number("layout.columns.columnGap");
      double groupGap = settings.Number("layout.columns.groupGap");
      // The stored state is ignored unless arranging.
      JObject state = arrange ? definition["state"] as JObject : null;
      // The anchor falls back to the smallest old frame X, or current X for new groups, over the
      // moved groups; the next line does the same for Y.
      double originX = RavenLayoutGraph.Number(state?["anchor"]?[0]) ?? movedGroups.Min(g => oldFrames.TryGetValue(g, out var old) && old.HasValue ? old.Value.X : frames[g].Value.X);
      double originY = RavenLayoutGraph.Number(state?["anchor"]?[1]) ?? movedGroups.Min(g => oldFrames.TryGetValue(g, out var old) && old.HasValue ? old.Value.Y : frames[g].Value.Y);
      var columnSlots = RavenLayoutGraph.Objects(state?["columns"]).ToDictionary(c => c["id"].ToString());
      var columnArray = new JArray();
      var positioned = new Dictionary<string, CanvasRect>();
      // Obstacles: boxes of unowned nodes, frames of groups with no owned member, locked zones not
      // bound to a group or node, and frames of locked groups.
      var reserved = graph.Nodes.Where(p => !owner.ContainsKey(p.Key))
        .Select(p => RavenLayoutGraph.Box(p.Value)).Where(b => b.HasValue).Select(b => b.Value).ToList();
      reserved.AddRange(frames.Where(p => p.Value.HasValue &&
          graph.Members[p.Key].All(n => !owner.ContainsKey(n))).Select(p => p.Value.Value));
      reserved.AddRange(policy.Zones.Where(z => z["mode"]?.ToString() == "locked" &&
          z["group"] == null && z["node"] == null).Select(z => CanvasRect.From(z["rect"])).Where(b => b.HasValue).Select(b => b.Value));
      foreach (string id in assignedExisting)
        reserved.Add(frames[id]!.Value);
      if (!arrange) {
        // Positions for newly born components are decided while reading their
        // authored neighbourhood below. Existing columns keep their current
        // boxes instead of resetting to the anchor and downstream-shifting an
        // already good layout.
        foreach (string id in movedGroups) positioned[id] = frames[id]!.Value;
        // A new group goes below the lowest previously existing group of its column, at the
        // leftmost such group's X. When it has a workspace, only groups in that same workspace
        // count. With dependencies at X 100 and 140 and bottoms 300 and 260, and groupGap 20, it
        // lands at (100, 320).
        foreach (string id in movedGroups.Where(g => !before.Groups.ContainsKey(g))) {
          var dependencies = movedGroups.Where(d => d != id && home[d] == home[id] &&
              before.Groups.ContainsKey(d) && (!assigned.TryGetValue(id, out var wanted) ||
              (assigned.TryGetValue(d, out var other) && ReferenceEquals(wanted, other)))).ToList();
          CanvasRect current = positioned[id];
          double x = current.X;
          double y = current.Y;
          if (dependencies.Count > 0) {
            x = dependencies.Min(d => positioned[d].X);
            y = dependencies.Max(d => positioned[d].Bottom) + groupGap;
          }
          // Without dependencies it starts at the workspace corner inset by pad; with them it is
          // only pushed inside that corner.
          if (assigned.TryGetValue(id, out var zone)) {
            var rect = CanvasRect.From(zone["rect"])!.Value;
            x = dependencies.Count == 0 ? rect.X + pad : Math.Max(x, rect.X + pad);
            y = dependencies.Count == 0 ? rect.Y + pad : Math.Max(y, rect.Y + pad);
          }
          positioned[id] = new CanvasRect(x, y, x + current.Width, y + current.Height);
        }
        // The relaxation then settles overlaps with obstacles and between groups.
        MakeRoom(positioned, oldFrames, assignedExisting, reserved, pad, columnGap, groupGap);
      } else {
      double x = originX;
      foreach (string column in ordered) {
        var members = orderedGroups.Where(g => home[g] == column).ToList();
        // Column width is the larger of the stored slot width and the widest member frame.
        double width = Math.Max(columnSlots.TryGetValue(column, out var old) ? RavenLayoutGraph.Number(old["width"]) ?? 0 : 0,
          members.Select(g => frames[g]!.Value.Width).DefaultIfEmpty(0).Max());
        // The column never starts left of its stored slot or left of any member's assigned
        // workspace plus pad.
        x = Math.Max(x, RavenLayoutGraph.Number(columnSlots.TryGetValue(column, out old) ? old["x"] : null) ?? x);
        foreach (string g in members.Where(assigned.ContainsKey))
          x = Math.Max(x, CanvasRect.From(assigned[g]["rect"])!.Value.X + pad);
        double y = originY;
        foreach (string id in members) {
          var source = frames[id]!.Value;
          // When layoutOnly is passed, rigid groups keep their current frame; MakeRoom settles the
          // others around them afterwards.
          if (layoutOnly != null && plan.RigidGroups.Contains(id)) {
            positioned[id] = source; continue;
          }
          // A semantic column is an order, not a request to flatten authored
          // vertical structure. With a stored arrangement every child starts
          // no higher than its prior location.
          if (state != null && oldFrames.TryGetValue(id, out var prior) && prior.HasValue)
            y = Math.Max(y, prior.Value.Y);
          // A group with a workspace starts no higher than that workspace's top plus pad.
          if (assigned.TryGetValue(id, out var mine))
            y = Math.Max(y, CanvasRect.From(mine["rect"])!.Value.Y + pad);
          // Upstream groups already placed push this one below their bottom plus groupGap.
          // Topological column and group order places producers first.
          foreach (var edge in links.Where(e => e.To == id)) {
            if (positioned.TryGetValue(edge.From, out var dependency)) y = Math.Max(y, dependency.Bottom + groupGap);
          }
          if (assignedExisting.Contains(id)) {
            // A locked group cannot move: it must already be at the column X within 0.02, and the
            // computed Y must not lie below it.
            if (Math.Abs(x - source.X) > .02 || y > source.Y + .02) throw new RavenCleanupRefusal("A locked group blocks semantic column reflow.", new JObject { ["lockedGroup"] = id });
            y = source.Y; // Locked groups may lower a later movable group downstream.
          } else for (int tries = 0; tries <= reserved.Count; tries++) {
            var box = new CanvasRect(x, y, x + source.Width, y + source.Height);
            var overlaps = reserved.Where(b => box.Expand(pad).Intersects(b)).ToList();
            if (overlaps.Count == 0) break;
            y = overlaps.Max(b => b.Bottom) + pad;
          }
          positioned[id] = new CanvasRect(x, y, x + source.Width, y + source.Height);
          // The next group in the column starts groupGap below this one.
          y += source.Height + groupGap;
        }
        columnArray.Add(new JObject { ["id"] = column, ["x"] = x, ["width"] = width });
        // With width 200 and columnGap 40, a column at X 0 sends the next one to X 240, unless its
        // stored slot or workspace pushes it further right.
        x += width + columnGap;
      }
      if (layoutOnly != null)
        MakeRoom(positioned, oldFrames, assignedExisting, reserved, pad, columnGap, groupGap);
      }
      // Every member node is shifted by the offset between the planned box and the current frame.
      // A member without a point throws.
      foreach (string id in movedGroups) {
        CanvasRect after = positioned[id], from = frames[id]!.Value;
        double dx = after.X - from.X, dy = after.Y - from.Y;
        if (Math.Abs(dx) < .001 && Math.Abs(dy) < .001) continue;
        foreach (string member in graph.Members[id].Where(graph.Nodes.ContainsKey)) {
          if (RavenLayoutGraph.Point(graph.Nodes[member]) is not (double x, double y)) throw new System.FormatException($"Unplaced component in semantic group {id}");
          RavenLayoutGraph.SetPoint(graph.Nodes[member], x + dx, y + dy);
          if (graph.Nodes[member]["Geometry"] is JObject geometry) geometry.Remove("Bounds");
        }
      }
      // A moved member may deliberately cross its authored zone during guided reflow. Stretch
      // that workspace around the accepted block instead of recording a geometry edit,
      // while still rejecting growth over outside content or a bound node/group workspace.
      JArray workspaceGrowth = new JArray();
      foreach (JObject workspaceZone in workspaces) {
        var rect = CanvasRect.From(workspaceZone["rect"])!.Value;
        // Boxes of the groups assigned to this workspace, combined with pad.
        var moved = CanvasRect.Union(positioned
          .Where(p => assigned.TryGetValue(p.Key, out var z) && ReferenceEquals(z, workspaceZone))
          .Select(p => (CanvasRect?)p.Value).ToList(), pad);
        if (moved is CanvasRect block && !rect.Contains(block)) {
          // Growth keeps the top-left corner and extends only right and down far enough to hold
          // the block.
          var proposed = new CanvasRect(rect.X, rect.Y,
            Math.Max(rect.Right, block.Right), Math.Max(rect.Bottom, block.Bottom));
          // Previous nodes that lay outside the workspace but would fall inside the grown
          // rectangle.
          var outside = before.Nodes.Keys.Where(n => !rect.Contains(RavenLayoutGraph.Box(before.Nodes[n])) &&
            graph.Nodes.TryGetValue(n, out var after) &&
            proposed.Contains(RavenLayoutGraph.Box(after)))
            .ToList();
          // policy was built over the same cloned zones array, so its index addresses the plan's
          // copy.
          var planZone = (JObject)zones[policy.Zones.IndexOf(workspaceZone)];
          var report = new JObject { ["zoneId"] = workspaceZone["id"]?.DeepClone(),
            ["zone"] = workspaceZone["label"]?.DeepClone() ?? workspaceZone["id"]?.DeepClone(),
            ["suggestedRect"] = proposed.Json(),
            ["wouldSwallowOutside"] = outside.Count };
          // Growth that would swallow outside nodes, or a workspace bound to a group or node, is
          // refused with the report attached.
          if (outside.Count > 0 || planZone["group"] != null || planZone["node"] != null)
            throw new RavenCleanupRefusal("Workspace growth needs review before including outside content or changing a bound workspace.",
              new JObject { ["workspaceOverflow"] = new JArray(report),
                ["outsideNodes"] = new JArray(outside) });
          planZone["rect"] = proposed.Json();
          workspaceGrowth.Add(report);
        }
      }
      // The finished plan is checked against the previous canvas; any violation aborts.
      JArray violations = plan.Violations(plan.Canvas, previous, false);
      if (violations.Count > 0) throw new RavenCleanupRefusal(
        "Semantic layout would change protected content.",
        new JObject { ["violations"] = violations });
      foreach (var block in plan.RigidBlocks) foreach (string id in block)
        if (!graph.Nodes.TryGetValue(id, out var after) || !JToken.DeepEquals(
            RavenCanvasAuthority.Authored(after), RavenCanvasAuthority.Authored(before.Nodes[id])))
          throw new System.FormatException($"Outside semantic component {id} has an authored edit.");
      // The anchor and column slots are saved only when arranging, and later runs start from them;
      // otherwise the state is dropped.
      if (arrange) plan.Definition["state"] = new JObject { ["anchor"] = new JArray(originX, originY), ["columns"] = columnArray };
      else plan.Definition.Remove("state");
      plan.Report = new JObject { ["groups"] = movedGroups.Count, ["columns"] = columnArray.DeepClone(),
        ["workspaceGrowth"] = workspaceGrowth,
        ["mode"] = arrange ? "arrange-groups" : "preserve-arrangement",
        ["layoutOnlyGroups"] = new JArray(plan.RigidGroups.OrderBy(id => id, StringComparer.Ordinal)) };
      return plan;
    }

    /// <summary>
    /// Iterative relaxation over boxes. It pushes movable boxes below obstacles, then separates
    /// overlapping pairs until a pass changes nothing. Boxes listed in fixedGroups never move.
    /// </summary>
    static void MakeRoom(Dictionary<string, CanvasRect> boxes, Dictionary<string, CanvasRect?> before,
        HashSet<string> fixedGroups, List<CanvasRect> obstacles, double pad, double gap, double row) {
      void Shift(string id, double dx, double dy) {
        CanvasRect b = boxes[id]; boxes[id] = new CanvasRect(b.X + dx, b.Y + dy, b.Right + dx, b.Bottom + dy);
      }
      var ids = boxes.Keys.ToList();
      // Pass limit: the larger of 8 and twice the box and obstacle counts; running out throws.
      for (int pass = 0; pass < Math.Max(8, ids.Count * 2 + obstacles.Count * 2); pass++) {
        bool changed = false;
        foreach (string id in ids.Where(id => !fixedGroups.Contains(id))) {
          CanvasRect box = boxes[id];
          var hits = obstacles.Where(b => box.Expand(pad).Intersects(b)).ToList();
          if (hits.Count > 0) { Shift(id, 0, hits.Max(b => b.Bottom) + pad - box.Y); changed = true; }
        }
        // Pairs are visited in key order. Overlap uses the first box grown by pad, and pairs where
        // both boxes are fixed are skipped.
        for (int i = 0; i < ids.Count; i++) for (int j = i + 1; j < ids.Count; j++) {
          string left = ids[i], right = ids[j]; CanvasRect a = boxes[left], b = boxes[right];
          if (!a.Expand(pad).Intersects(b) || (fixedGroups.Contains(left) && fixedGroups.Contains(right))) continue;
          CanvasRect? oldA = before.TryGetValue(left, out var ob) ? ob : null, oldB = before.TryGetValue(right, out var pb) ? pb : null;
          // Pairs that were previously side by side, within 0.5, are separated horizontally; other
          // pairs are separated vertically.
          bool beside = oldA.HasValue && oldB.HasValue && (oldA.Value.Right <= oldB.Value.X + .5 || oldB.Value.Right <= oldA.Value.X + .5);
          // When side by side, the box that was further right moves; otherwise the box that is
          // currently lower or level moves. For stacked boxes at Y 0 and 40, the second moves to
          // the first box's bottom plus row.
          string mover = beside ? (oldA.Value.X <= oldB.Value.X ? right : left) : a.Y <= b.Y ? right : left;
          // A box with no previous frame is the one that moves; if both lack one, the right box
          // moves.
          if (!oldA.HasValue) mover = left;
          if (!oldB.HasValue) mover = right;
          // A fixed mover hands the move to its partner.
          if (fixedGroups.Contains(mover)) mover = mover == left ? right : left;
          CanvasRect other = boxes[mover == left ? right : left];
          CanvasRect cur = boxes[mover];
          if (beside) Shift(mover, other.Right + gap - cur.X, 0); else Shift(mover, 0, other.Bottom + row - cur.Y);
          changed = true;
        }
        if (!changed) return;
      }
      throw new RavenCleanupRefusal("The current arrangement has no clear placement around its fixed obstacles.");
    }
  }
}
