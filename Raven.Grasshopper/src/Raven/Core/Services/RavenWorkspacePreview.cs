/*
 * Holds at most one pending workspace-expansion preview per Grasshopper document. Show checks each
 * proposed rectangle against the document's workspace zones and records which canvas objects would
 * newly fall inside it. It then stores that snapshot and can frame it on the active canvas. Active
 * treats the snapshot as stale, and drops it, once the zone policy or the set of included objects
 * changes. Describe reports the live snapshot, and Accept writes one reviewed expansion back only
 * when the caller quotes the current revision. Update and Run are the entry points that drive
 * these steps.
 */
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Raven.Core.Services;

internal static class RavenWorkspacePreview
{
    /// <summary>
    /// Keyed weakly by document, so a stored preview never keeps a closed document alive.
    /// </summary>
    private static readonly ConditionalWeakTable<GH_Document, Pending> Previews = new();

    internal sealed class Item { internal string ZoneId = ""; internal string Label = ""; internal RectangleF Current, Proposed; internal bool BecomesAreaWorkspace; internal Guid[] IncludedObjects = Array.Empty<Guid>(); }
    /// <summary>
    /// Each Show creates a new Pending and so a fresh revision GUID. Accept refuses any revision
    /// but the current one.
    /// </summary>
    private sealed class Pending { internal string Policy = ""; internal string Revision = Guid.NewGuid().ToString("N"); internal Item[] Items = Array.Empty<Item>(); }
    private static JArray Rect(RectangleF r) => new(r.Left, r.Top, r.Right, r.Bottom);
    /// <summary>
    /// Serializes every zone's fields and its current ground rect, or null when it has none, into
    /// compact JSON. Any change in a zone, in zone order or in bounds gives a different key.
    /// </summary>
    private static string PolicyKey(GH_Document doc, IReadOnlyList<CybeBexZonesService.Zone> zones) => new JArray(zones.Select(z => new JObject { ["id"] = z.Id, ["mode"] = z.Mode, ["group"] = z.Group, ["node"] = z.Node, ["label"] = z.Label, ["allowReferences"] = z.AllowReferences, ["rect"] = CybeBexZonesService.GroundOf(doc, z) is { } r ? Rect(r) : null })).ToString(Formatting.None);

    internal static IReadOnlyList<Item> Active(GH_Document doc)
    {
        if (!Previews.TryGetValue(doc, out var pending)) return Array.Empty<Item>();
        var zones = CybeBexZonesService.Get(doc);
        // The zones changed since Show, so the preview no longer describes the document and is
        // discarded.
        if (PolicyKey(doc, zones) != pending.Policy) { Previews.Remove(doc); return Array.Empty<Item>(); }
        foreach (var item in pending.Items)
        {
            // Objects that were moved into or out of the proposed area also make the preview
            // stale.
            var now = new HashSet<Guid>(Included(doc, item));
            if (!new HashSet<Guid>(item.IncludedObjects).SetEquals(now)) { Previews.Remove(doc); return Array.Empty<Item>(); }
        }
        return pending.Items;
    }

    /// <summary>
    /// Counts non-group objects whose bounds lie fully inside the proposed rect but not fully
    /// inside the current one. With current (0,0,100,100) and proposed (0,0,200,100), bounds
    /// (120,10,140,30) count, and so do straddling bounds (90,10,110,30).
    /// </summary>
    private static Guid[] Included(GH_Document doc, Item item) => doc.Objects
        .Where(o => o is not GH_Group && o.Attributes != null)
        .Where(o => !item.Current.Contains(o.Attributes.Bounds) && item.Proposed.Contains(o.Attributes.Bounds))
        .Select(o => o.InstanceGuid).ToArray();
    internal static void Clear(GH_Document doc)
    {
        // Nothing was pending, so no repaint is needed.
        if (!Previews.Remove(doc)) return;
        if (Instances.ActiveCanvas?.Document == doc) Instances.ActiveCanvas.Refresh();
    }

    internal static JObject Show(GH_Document doc, JArray proposals, bool frame = true)
    {
        // Accepts from one to 32 proposals.
        if (proposals.Count == 0 || proposals.Count > 32) throw new FormatException("Preview requires between one and 32 workspace expansions.");
        _ = CybeBexZonesService.Export(doc);
        var zones = CybeBexZonesService.Get(doc);
        var preview = new List<Item>();
        foreach (var token in proposals)
        {
            if (token is not JObject body) throw new FormatException("Each workspace preview must be an object.");
            var id = (string?)body["zoneId"];
            // When zoneId is given it must match a zone Id. A label match is allowed only when no
            // zoneId is present.
            var selector = id ?? (string?)body["zone"] ?? "";
            if (selector.Length == 0) throw new FormatException("A workspace preview needs a zone ID or label.");
            var target = zones.Where(z => z.Mode == "workspace" && (string.Equals(z.Id, selector, StringComparison.OrdinalIgnoreCase) || (id is null && string.Equals(z.Label, selector, StringComparison.OrdinalIgnoreCase)))).ToList();
            if (target.Count != 1) throw new FormatException($"Workspace preview needs one unambiguous workspace: {selector}");
            var zone = target[0];
            if (CybeBexZonesService.GroundOf(doc, zone) is not { } ground || ground.Width <= 0 || ground.Height <= 0) throw new FormatException("The workspace has no current canvas bounds.");
            if (body["suggestedRect"] is not JArray rect || rect.Count != 4 || rect.Any(v => v.Type != JTokenType.Float && v.Type != JTokenType.Integer)) throw new FormatException("Preview rect must be [left, top, right, bottom].");
            var coords = rect.Select(v => (double)v).ToArray();
            // Coordinates beyond this magnitude are rejected before the cast to float.
            if (coords.Any(v => double.IsNaN(v) || double.IsInfinity(v) || Math.Abs(v) > 8.5070586659632215E+37)) throw new FormatException("Preview coordinates must be finite canvas coordinates.");
            var proposed = RectangleF.FromLTRB((float)coords[0], (float)coords[1], (float)coords[2], (float)coords[3]);
            // The proposed rect must contain the current ground and differ from it. An identical
            // rect is rejected.
            if (proposed.Width <= 0 || proposed.Height <= 0 || !proposed.Contains(ground) || proposed == ground) throw new FormatException("The proposed expansion must contain and enlarge the current workspace.");
            if (preview.Any(i => i.ZoneId == zone.Id)) throw new FormatException("A workspace can have only one proposed expansion.");
            var item = new Item { ZoneId = zone.Id!, Label = zone.Label ?? zone.Id ?? "Workspace", Current = ground, Proposed = proposed, BecomesAreaWorkspace = zone.Bound };
            item.IncludedObjects = Included(doc, item);
            preview.Add(item);
        }
        // ConditionalWeakTable.Add throws if the key already exists, so any earlier preview is
        // removed first.
        Previews.Remove(doc);
        Previews.Add(doc, new Pending { Policy = PolicyKey(doc, zones), Items = preview.ToArray() });
        if (Instances.ActiveCanvas?.Document == doc)
        {
            if (frame)
            {
                // Zooms so the union of proposals, plus 80 units on each side, fits the view,
                // clamped to 0.01–1.25. With a 1000×600 client and 840×200 bounds, the ratios are
                // 1 and about 1.67, so the zoom is 1.
                var bounds = preview.Select(i => i.Proposed).Aggregate(RectangleF.Union); const int margin = 80;
                double ratio = Math.Min(Instances.ActiveCanvas.ClientSize.Width / (bounds.Width + margin * 2f), Instances.ActiveCanvas.ClientSize.Height / (bounds.Height + margin * 2f));
                Instances.ActiveCanvas.Viewport.Zoom = (float)Math.Max(.01, Math.Min(1.25, ratio));
                Instances.ActiveCanvas.Viewport.MidPoint = new PointF(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
            }
            Instances.ActiveCanvas.Refresh();
        }
        return Describe(doc);
    }

    internal static JObject Describe(GH_Document doc)
    {
        // Active runs first so a stale entry is removed before the lookup. The revision is then
        // null and pending is false.
        var active = Active(doc); Previews.TryGetValue(doc, out var pending);
        return new JObject
        {
            ["pending"] = active.Count > 0, ["documentGuid"] = doc.DocumentID.ToString(), ["revision"] = pending?.Revision,
            ["visible"] = Instances.ActiveCanvas?.Document == doc,
            ["proposals"] = new JArray(active.Select(i => new JObject {
                ["zoneId"] = i.ZoneId, ["zone"] = i.Label, ["currentRect"] = Rect(i.Current),
                ["suggestedRect"] = Rect(i.Proposed), ["wouldSwallowOutside"] = i.IncludedObjects.Length,
                ["becomesAreaWorkspace"] = i.BecomesAreaWorkspace,
                ["includedObjects"] = new JArray(i.IncludedObjects.Select(id => new JObject { ["guid"] = id.ToString(), ["name"] = doc.FindObject(id, false)?.NickName }))
            }))
        };
    }
    internal static void Accept(GH_Document doc, string? revision, string? workspace)
    {
        _ = CybeBexZonesService.Export(doc);
        var active = Active(doc);
        if (active.Count == 0 || !Previews.TryGetValue(doc, out var pending) || string.IsNullOrEmpty(revision) || revision != pending.Revision) throw new FormatException("The workspace preview changed or expired. Show it again and request approval for the new preview.");
        // An empty workspace selects every proposal, so it passes the single-selection check only
        // when exactly one proposal is pending.
        var selected = active.Where(i => string.IsNullOrEmpty(workspace) || string.Equals(i.ZoneId, workspace, StringComparison.OrdinalIgnoreCase) || string.Equals(i.Label, workspace, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (selected.Length != 1) throw new FormatException("Select exactly one reviewed workspace with --workspace; accepting one must not expand other workspaces.");
        var zones = CybeBexZonesService.Get(doc).ToList();
        foreach (var item in selected)
        {
            // Active has just confirmed the policy key is unchanged, so the reviewed zone is
            // expected to still be present.
            var zone = zones.Single(z => z.Id == item.ZoneId && z.Mode == "workspace");
            zone.Group = null; zone.Node = null; zone.Rect = item.Proposed;
        }
        // The preview is cleared only after a successful write, so a failed save leaves it
        // available to retry.
        if (!CybeBexZonesService.Write(doc, zones)) throw new FormatException("The workspace expansion could not be saved. The preview has not been accepted.");
        Clear(doc); if (Instances.ActiveCanvas?.Document == doc) Instances.ActiveCanvas.Refresh();
    }
    internal static void Update(GH_Document doc, JObject report)
    {
        // A report without workspace overflow removes any earlier preview.
        if (report["workspaceOverflow"] is not JArray overflow || overflow.Count == 0) { Clear(doc); return; }
        // Show errors are not thrown here. The preview is cleared and the message goes into the
        // report instead.
        try { report["workspacePreview"] = Show(doc, overflow); }
        catch (Exception ex) { Clear(doc); report["workspacePreview"] = new JObject { ["pending"] = false, ["error"] = ex.Message }; }
    }
    internal static CybeBex.RavenNativeResult Run(Rhino.RhinoDoc owner, System.Text.Json.JsonElement args)
    {
        // Returns the resolver's failure result when no document can be resolved.
        var doc = RavenGhNativeDocument.Resolve(owner, args, out var failure); if (doc == null) return failure!;
        var action = RavenGhNativeDocument.Text(args, "action", "get");
        try
        {
            if (action == "clear") Clear(doc);
            else if (action == "accept") Accept(doc, RavenGhNativeDocument.Text(args, "expectedRevision", ""), RavenGhNativeDocument.Text(args, "workspace", ""));
            else if (action == "show")
            {
                var body = JObject.Parse(args.GetRawText());
                // Builds a single proposal without zoneId, so the workspace argument may match
                // either a zone Id or a label.
                Show(doc, new JArray(new JObject { ["zone"] = body["workspace"], ["suggestedRect"] = body["rect"] }));
            } else if (action != "get") throw new FormatException("Workspace preview action must be show, get, accept or clear.");
            // Every successful action returns the current Describe payload. Accept also adds the
            // exported zones.
            var result = Describe(doc); result["ok"] = true; if (action == "accept") { result["applied"] = true; result["zones"] = CybeBexZonesService.Export(doc); }
            // Converts the Newtonsoft result into a System.Text.Json element. Clone keeps it valid
            // after the JsonDocument is disposed. Only FormatException is turned into a failure
            // result.
            using var document = System.Text.Json.JsonDocument.Parse(result.ToString(Formatting.None)); return CybeBex.RavenNativeResult.FromPayload(document.RootElement.Clone());
        }
        catch (FormatException ex) { return CybeBex.RavenNativeResult.Failure(ex.Message); }
    }
}
