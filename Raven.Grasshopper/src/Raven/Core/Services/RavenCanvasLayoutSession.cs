/*
 * Plans one canvas rearrangement for a Grasshopper document and guards its commit against
 * configuration drift. The constructor snapshots settings and column definitions, and Place
 * computes the candidate canvas and stores the pending columns, the accepted zones and, on the
 * column path, a column plan. Check reports violations for a candidate, and CommitMetadata, called
 * after the change lands, validates the snapshots before publishing. Each Place replaces what an
 * earlier one stored.
 */
namespace Raven.Core.Services;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;

/// A set of placements checked against one configuration revision.
public sealed class RavenCanvasLayoutSession {
   private readonly GH_Document _document;
   private readonly RavenCanvasSettings _settings;
   private readonly JObject _columns;
   private JArray? _acceptedZones;
   /// <summary>
   /// Null until Place runs, which makes CommitMetadata publish nothing.
   /// </summary>
   private JObject? _pendingColumns;
   /// <summary>
   /// Set only when the column path finishes without a refusal.
   /// </summary>
   private RavenSemanticColumns.Plan? _columnPlan;

   /// <summary>
   /// Either source enables the boundary relaxation in Check, even when Place did not take the
   /// column path.
   /// </summary>
   public bool HasColumns => RavenSemanticColumns.Enabled(_columns)
      || _settings.Flag("layout.columns.autoAssign");

   public void ClearPreview() {
      RavenCanvasChangePreview.Clear(_document);
      RavenWorkspacePreview.Clear(_document);
   }

   public string Preview(string previousJson, string candidateJson, string violationsJson)
      => RavenCanvasChangePreview.Show(_document,
            RavenLayoutGraph.Parse(previousJson),
            RavenLayoutGraph.Parse(candidateJson),
            RavenLayoutGraph.ParseArray(violationsJson))
         .ToString(Formatting.None);

   public RavenCanvasLayoutSession(GH_Document document) {
      _document = document ?? throw new ArgumentNullException(nameof(document));
      _settings = RavenCanvasSettingsService.Get(document);
      _columns = RavenCanvasColumnsService.Get(document);
   }

   public string Place(string canvasJson, string? existingJson, string zonesJson, bool force, string? workspace) {
      JObject canvas = RavenLayoutGraph.Parse(canvasJson);
      JObject? existing = existingJson == null ? null : RavenLayoutGraph.Parse(existingJson);
      // A null zones string yields an empty array.
      JArray zones = zonesJson == null ? new JArray() : RavenLayoutGraph.ParseArray(zonesJson);
      RavenGhIndexService.MeasureNewPlacementBodies(canvas, existing);
      // Without an existing layout the snapshot columns are used unchanged.
      JObject columns = existing == null ? _columns
         : RavenSemanticColumns.Assign(canvas, existing, _columns, _settings, workspace);
      // Cleared so Check and CommitMetadata never act on a plan or zones from an earlier Place.
      _columnPlan = null;
      _acceptedZones = null;
      _pendingColumns = columns;
      JObject report;
      if (RavenSemanticColumns.Enabled(columns) && existing != null) {
         // The existing layout's Zones win over the zones argument when they form an array;
         // cloning keeps later edits out of what Validate compares.
         _acceptedZones = (JArray)(existing["Zones"] as JArray ?? zones).DeepClone();
         _columnPlan = null;
         try {
            // Preserve locked sketch, then replace unlocked arrangement in one semantic column frame.
            var locked = new JArray(zones.OfType<JObject>()
               .Where(z => z["mode"]?.ToString() == "locked")
               .Select(z => z.DeepClone()));
            // Only locked zones constrain this pass, and the column plan built next replaces its
            // canvas.
            report = new RavenCanvasPlacement(_settings).Place(canvas, existing, locked, force);
            _columnPlan = RavenSemanticColumns.Build(canvas, existing, columns, _settings, workspace);
            canvas = _columnPlan.Canvas;
            report["mode"] = "preserve-arrangement";
            report["semanticColumns"] = (JObject)_columnPlan.Report.DeepClone();
         } catch (RavenCleanupRefusal error) {
            report = (JObject)error.Details.DeepClone();
            report["blocked"] = true;
            report["error"] = error.Message;
         }
      } else report = new RavenCanvasPlacement(_settings).Place(canvas, existing, zones, force, workspace);
      RavenWorkspacePreview.Update(_document, report);
      return new JObject { ["canvas"] = canvas, ["report"] = report }.ToString(Formatting.None);
   }

   /// <summary>Rejects the proposal if its reviewed configuration or lock surface changed.</summary>
   public void Validate() {
      // The zone check runs only when the column path recorded zones.
      if (RavenCanvasSettingsService.Get(_document).Revision != _settings.Revision)
         throw new InvalidOperationException("Canvas layout settings changed during apply. Retry with the current settings.");
      if (!JToken.DeepEquals(_columns, RavenCanvasColumnsService.Get(_document)))
         throw new InvalidOperationException("Semantic columns changed during apply. Retry with the current assignments.");
      if (_acceptedZones != null && !JToken.DeepEquals(_acceptedZones, CybeBexZonesService.Export(_document)))
         throw new InvalidOperationException("Workspace or lock policy changed during apply. Retry with the current policy.");
   }

   public string Check(string candidateJson, string previousJson, bool preflight, bool nativeFrames) {
      JObject candidate = RavenLayoutGraph.Parse(candidateJson);
      JObject before = RavenLayoutGraph.Parse(previousJson);
      // With a plan, non-preflight checks use only its violations.
      if (!preflight && _columnPlan != null)
         return _columnPlan.Violations(candidate, before, nativeFrames).ToString(Formatting.None);

      var beforeGraph = new RavenLayoutGraph(before);
      var after = new RavenLayoutGraph(candidate);
      var policy = new RavenCanvasAuthority((before["Zones"] as JArray) ?? new JArray(), beforeGraph);
      JArray result = policy.Violations(after, beforeGraph, nativeFrames);
      if (preflight && HasColumns) {
         // A column applies only when requested. Its full group may move together, but no
         // object outside its selected workspace may be carried across a boundary.
         var assigned = RavenSemanticColumns.Assign(candidate, before, _columns, _settings);
         var eligibleGroups = new HashSet<string>();
         var eligibleNodes = new HashSet<string>();
         foreach (string groupId in RavenLayoutGraph.Objects(assigned["columns"]).SelectMany(c => RavenLayoutGraph.Ids(c["groups"]))) {
            if (!after.Members.TryGetValue(groupId, out _)) continue;
            // A group is eligible when it is new or every node it had before lies within the
            // authority's area; a group with no earlier nodes qualifies, and an earlier node
            // missing from the graph disqualifies it.
            if (!beforeGraph.Members.TryGetValue(groupId, out var beforeNodes)
               || beforeNodes.All(n => beforeGraph.Nodes.TryGetValue(n, out var o) && policy.Within(RavenLayoutGraph.Box(o)))) {
               eligibleGroups.Add(groupId);
               eligibleGroups.UnionWith(after.Descendants[groupId]);
               // Only members that are new or lay within before are exempt, so a node carried in
               // from outside still reports.
               eligibleNodes.UnionWith(after.Members[groupId].Where(n => !beforeGraph.Nodes.TryGetValue(n, out var o) || policy.Within(RavenLayoutGraph.Box(o))));
            }
         }
         // Only hits tagged outside every workspace are dropped, and only for eligible groups or
         // nodes.
         result = new JArray(result.Where(h => h["zone"]?.ToString() != "outside every workspace"
            || (!eligibleGroups.Contains(h["node"]!.ToString()) && !eligibleNodes.Contains(h["node"]!.ToString()))));
      }
      return result.ToString(Formatting.None);
   }

   /// <summary>Publishes contracts only after the change they describe lands.</summary>
   public void CommitMetadata() {
      Validate();
      // With no prior Place nothing is published, though Validate has run.
      if (_pendingColumns == null) return;
      // Publishing raises no settings change, so the revision just validated stays as it is.
      RavenCanvasColumnsService.Publish(_document, _columnPlan?.Definition ?? _pendingColumns);
      // Zones are written only when the plan changed them.
      if (_columnPlan != null && !JToken.DeepEquals(_acceptedZones, _columnPlan.Zones))
         CybeBexZonesService.PublishLayout(_document, _columnPlan.Zones);
   }
}
