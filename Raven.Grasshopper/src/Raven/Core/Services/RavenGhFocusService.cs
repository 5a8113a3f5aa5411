/*
 * Picks canvas targets for a resolved document and focuses the view on them. A group id is tried
 * first, then a case-insensitive group-name fragment, then a comma-separated list of node ids.
 * FocusTargets does the shared work: it unions the targets' bounds and registers them with
 * CanvasFocusHighlight for its default 8 seconds. It then switches the canvas to the document,
 * zooms and centers it. FocusGroup and FocusNodes repeat the same lookups without error messages
 * and report only success.
 */
using System.Drawing;
using System.Linq;
using System.Text.Json;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using CybeBex;

namespace Raven.Core.Services;

internal static class RavenGhFocusService
{
    internal static RavenNativeResult Run(RhinoDoc owner, JsonElement args)
    {
        var doc = RavenGhNativeDocument.Resolve(owner, args, out var failure);
        if (doc is null) return failure!;

        var store = RavenObjectStore.For(doc);
        var targets = new List<IGH_DocumentObject>();
        string? label = null;
        // Only the first non-empty filter in the order group, name, nodes is used; an empty one
        // counts as absent.
        string groupFilter = RavenGhNativeDocument.Text(args, "group");
        string nameFilter = RavenGhNativeDocument.Text(args, "name");
        string nodeFilter = RavenGhNativeDocument.Text(args, "nodes");

        GH_Group? group = null;
        if (groupFilter.Length > 0)
        {
            var groupGuid = store.GetGroupGuid(groupFilter);
            group = groupGuid is null ? null : doc.Objects.OfType<GH_Group>().FirstOrDefault(g => g.InstanceGuid == groupGuid.Value);
            if (group is null) return Fail($"no group '{groupFilter}' in this document");
        }
        else if (nameFilter.Length > 0)
        {
            // When several nicknames contain the fragment, the first group in document order wins.
            group = doc.Objects.OfType<GH_Group>().FirstOrDefault(candidate => (candidate.NickName ?? "").IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0);
            if (group is null)
            {
                var known = doc.Objects.OfType<GH_Group>().Select(candidate => candidate.NickName).Where(nick => !string.IsNullOrWhiteSpace(nick)).ToList();
                // The error lists every non-blank group nickname so the caller can retry with a
                // valid name.
                return Fail($"no group matching '{nameFilter}'. Groups here: {string.Join(", ", known)}");
            }
        }

        if (group is not null)
        {
            label = group.NickName;
            targets.Add(group);
        }
        else if (nodeFilter.Length > 0)
        {
            // Unparsable tokens and ids with no object are skipped; for "12, x,14" only 12 and 14
            // are looked up, and the call fails only if none resolve.
            foreach (var token in nodeFilter.Split(','))
            {
                if (!int.TryParse(token.Trim(), out int id)) continue;
                var guid = store.GetGuid(id);
                var obj = guid is null ? null : doc.FindObject(guid.Value, true);
                if (obj is not null) targets.Add(obj);
            }
            if (targets.Count == 0) return Fail("none of the requested node ids exist in this document");
        }
        else
        {
            return Fail("pass --arg group=g5, --arg name=\"crown slit\", or --arg nodes=12,14");
        }

        var bounds = FocusTargets(doc, targets);
        // Reached when no target has non-empty attribute bounds.
        if (bounds.IsEmpty) return Fail("the target has no canvas bounds");
        return RavenNativeResult.FromPayload(new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["focused"] = targets.Count,
            ["label"] = label,
            ["bounds"] = new[] { bounds.Left, bounds.Top, bounds.Right, bounds.Bottom },
        }, true);
    }

    /// <summary>Focus and highlight canvas targets as one mutation intent.</summary>
    internal static RectangleF FocusTargets(GH_Document doc, IReadOnlyList<IGH_DocumentObject> targets, GH_Canvas? canvas = null)
    {
        var bounds = RectangleF.Empty;
        foreach (var target in targets)
        {
            var attributeBounds = target.Attributes?.Bounds;
            // The first non-empty bounds seeds the result because a union with RectangleF.Empty
            // would stretch the box to the origin; targets with no attributes or empty bounds are
            // ignored.
            if (attributeBounds is
                { IsEmpty: false })
                bounds = bounds.IsEmpty ? attributeBounds.Value : RectangleF.Union(bounds, attributeBounds.Value);
        }
        // With no bounds nothing is highlighted and the view is not moved.
        if (bounds.IsEmpty) return bounds;

        CanvasFocusHighlight.Set(doc, targets.Select(target => target.InstanceGuid));

        canvas ??= Grasshopper.Instances.ActiveCanvas;
        if (canvas is not null)
        {
            // The canvas is switched first so the zoom and midpoint apply to the document being
            // highlighted.
            if (canvas.Document != doc) canvas.Document = doc;
            // Adds 160 canvas units of padding; for a 1600x900 client and 640x290 bounds both
            // ratios are 2, which the next line clamps to 1.25.
            float zoom = Math.Min(canvas.ClientSize.Width / (bounds.Width + 160), canvas.ClientSize.Height / (bounds.Height + 160));
            canvas.Viewport.Zoom = Math.Max(0.05f, Math.Min(1.25f, zoom));
            canvas.Viewport.MidPoint = new PointF(bounds.X + bounds.Width / 2f, bounds.Y + bounds.Height / 2f);
            canvas.Refresh();
        }
        return bounds;
    }

    internal static bool FocusGroup(GH_Document doc, string groupId, GH_Canvas? canvas = null)
    {
        var groupGuid = RavenObjectStore.For(doc).GetGroupGuid(groupId);
        var group = groupGuid is null ? null : doc.Objects.OfType<GH_Group>().FirstOrDefault(candidate => candidate.InstanceGuid == groupGuid.Value);
        // A missing group or a group without bounds both give false.
        return group is not null && !FocusTargets(doc, new[] { group }, canvas).IsEmpty;
    }

    internal static bool FocusNodes(GH_Document doc, IEnumerable<int> nodeIds, GH_Canvas? canvas = null)
    {
        var store = RavenObjectStore.For(doc);
        var targets = new List<IGH_DocumentObject>();
        foreach (int id in nodeIds)
        {
            var guid = store.GetGuid(id);
            var obj = guid is null ? null : doc.FindObject(guid.Value, true);
            if (obj is not null) targets.Add(obj);
        }
        // False only when no id resolves or no resolved object has bounds.
        return targets.Count > 0 && !FocusTargets(doc, targets, canvas).IsEmpty;
    }

    private static RavenNativeResult Fail(string message) => RavenNativeResult.Failure(message);
}
