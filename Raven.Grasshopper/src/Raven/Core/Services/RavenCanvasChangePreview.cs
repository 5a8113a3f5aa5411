/*
 * Keeps at most one pending change plan per Grasshopper document, held weakly so it does not keep
 * the document alive. Show checks that the canvas still matches the caller's "before" export. It
 * then builds the plan and hooks events that discard it. It also records each object's bounds and
 * the value-table policy text, and frames the plan on the active canvas. Active and Describe
 * re-check those records on every read and drop a stale plan.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services
{
    // Holds a local change plan for a document and frames it on the visible canvas.
    //
    // The preview belongs to this plugin instance. It is not a Grasshopper
    // document object, is not saved, and does not mark the document dirty.
    internal static class RavenCanvasChangePreview
    {
        private static readonly ConditionalWeakTable<GH_Document, Pending> Previews = new ConditionalWeakTable<GH_Document, Pending>();
        /// <summary>
        /// Marks documents whose events already call Clear, so repeated Show calls attach the
        /// handlers only once.
        /// </summary>
        private static readonly ConditionalWeakTable<GH_Document, object> Hooked = new ConditionalWeakTable<GH_Document, object>();
        /// <summary>
        /// Same guard per object; objects added later are hooked on the next Show, and ObjectsAdded
        /// clears the plan meanwhile.
        /// </summary>
        private static readonly ConditionalWeakTable<IGH_DocumentObject, object> Watched = new ConditionalWeakTable<IGH_DocumentObject, object>();
        private sealed class Pending { internal JObject Plan; internal Dictionary<Guid, RectangleF> Bounds; internal string Policy = ""; }
        private static string Policy(GH_Document doc)
        {
            // Missing entries become empty text, so one string comparison detects any change to
            // zones, columns or settings.
            return string.Join("\n", new[] { "Raven.Zones", "Raven.Canvas.Columns", "Raven.Canvas.Settings" }.Select(key => doc.ValueTable.ConstainsEntry(key) ? doc.ValueTable.GetValue(key, "") : ""));
        }
        internal static void Clear(GH_Document doc)
        {
            // Refreshes only when a plan was actually removed and its document is on screen.
            if (Previews.Remove(doc) && Instances.ActiveCanvas?.Document == doc) Instances.ActiveCanvas.Refresh();
        }
        internal static JObject Active(GH_Document doc)
        {
            Pending p; if (!Previews.TryGetValue(doc, out p)) return null;
            // A plan is stale if the policy text or object count changed, or any object's bounds
            // moved (no attributes counts as an empty rectangle).
            if (p.Policy != Policy(doc) || doc.Objects.Count != p.Bounds.Count || doc.Objects.Any(o => !p.Bounds.TryGetValue(o.InstanceGuid, out var b) || b != (o.Attributes?.Bounds ?? RectangleF.Empty))) { Clear(doc); return null; }
            return p.Plan;
        }
        private static JObject Snapshot(GH_Document doc) { return RavenLayoutGraph.Parse(new IgniteCanvasService(RavenObjectStore.For(doc)).ExportToJson(doc, true)); }
        internal static JObject Show(GH_Document doc, JObject before, JObject after, JArray violations)
        {
            Clear(doc);
            // Comparing revision keys refuses a plan built from an older canvas before anything is
            // stored.
            if (RavenCanvasChangePlan.Key(Snapshot(doc)) != RavenCanvasChangePlan.Key(before)) throw new FormatException("The canvas changed while preparing the preview. Export and prepare it again.");
            var plan = RavenCanvasChangePlan.Build(before, after, violations);
            if (!RavenLayoutGraph.Objects(plan["items"]).Any()) return Describe(doc);
            if (!Hooked.TryGetValue(doc, out _))
            {
                Hooked.Add(doc, new object());
                doc.ObjectsAdded += (_, __) => Clear(doc);
                doc.ObjectsDeleted += (_, __) => Clear(doc);
                doc.SolutionEnd += (_, __) => Clear(doc);
                doc.UndoStateChanged += (_, __) => Clear(doc);
            }
            foreach (var o in doc.Objects)
                if (!Watched.TryGetValue(o, out _))
                {
                    Watched.Add(o, new object());
                    o.ObjectChanged += (_, __) => Clear(doc);
                }
            Previews.Add(doc, new Pending
            {
                Plan = plan,
                Policy = Policy(doc),
                Bounds = doc.Objects.ToDictionary(o => o.InstanceGuid, o => o.Attributes?.Bounds ?? RectangleF.Empty)
            }); var canvas = Instances.ActiveCanvas;
            if (canvas != null && canvas.Document == doc)
            {
                var rect = CanvasRect.Union(RavenLayoutGraph.Objects(plan["items"]).SelectMany(i => new[] { CanvasRect.From(i["current"]), CanvasRect.From(i["proposed"]) })
                    .Concat(RavenLayoutGraph.Objects(plan["wires"]).SelectMany(w => new[] { CanvasRect.From(w["from"]), CanvasRect.From(w["to"]) })));
                // Fits the union plus 400 by 260 units of margin, clamped to 0.01–1. For example,
                // a 2000x740 union in a 1200x600 view gives min(1200/2400, 600/1000) = 0.5. The
                // view is then centred on the union's midpoint.
                if (rect is CanvasRect r) { canvas.Viewport.Zoom = (float)Math.Max(.01, Math.Min(Math.Min(canvas.ClientSize.Width/(r.Width+400.0),canvas.ClientSize.Height/(r.Height+260.0)),1)); canvas.Viewport.MidPoint=new PointF((float)(r.X+r.Right)/2,(float)(r.Y+r.Bottom)/2); }
                canvas.Refresh();
            }
            return Describe(doc);
        }
        internal static JObject Describe(GH_Document doc, bool verify = false)
        {
            // With verify, a fresh export key must also match baselineRevision, which catches
            // edits that leave bounds and policy unchanged.
            var p = Active(doc); if (verify && p != null && RavenCanvasChangePlan.Key(Snapshot(doc)) != p["baselineRevision"]?.ToString()) { Clear(doc); p = null; }
            // The clone lets callers edit the result without touching the stored plan.
            var o = p == null ? new JObject() : (JObject)p.DeepClone();
            o["pending"] = p != null;
            o["visible"] = p != null && Instances.ActiveCanvas?.Document == doc;
            o["complete"] = p?["complete"]?.DeepClone() ?? new JValue(false);
            o["documentGuid"] = doc.DocumentID.ToString();
            o["authorizesChanges"] = false;
            return o;
        }

        internal static CybeBex.RavenNativeResult Run(Rhino.RhinoDoc owner, System.Text.Json.JsonElement args)
        {
            var doc = RavenGhNativeDocument.Resolve(owner, args, out var failure);
            if (doc == null) return failure;
            // Only get (the default) and clear are accepted, and both return a verified
            // description.
            var action = RavenGhNativeDocument.Text(args, "action", "get");
            if (action == "clear") Clear(doc);
            else if (action != "get") return CybeBex.RavenNativeResult.Failure("Use ravengh apply --preview to prepare changes, or change-preview get/clear.");
            var payload = Describe(doc, true);
            payload["ok"] = true;
            // Converts the Newtonsoft payload into System.Text.Json; Clone keeps the root usable
            // after the JsonDocument is disposed.
            using var document = System.Text.Json.JsonDocument.Parse(payload.ToString(Formatting.None));
            return CybeBex.RavenNativeResult.FromPayload(document.RootElement.Clone());
        }
    }
}
