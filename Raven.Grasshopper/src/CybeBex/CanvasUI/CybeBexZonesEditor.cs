/*
 * Draws and drives a canvas widget that lets a user author zones on a Grasshopper document.
 * Outside edit mode only a padlock button is drawn and hit-tested. Once that button turns edit
 * mode on, every mouse event on the canvas goes through the RespondTo handlers. Those handlers
 * read the zone list from CybeBexZonesService, change a copy, and write the whole list back. Drag
 * state lives in a few fields: _drag, _dragStart, _dragRect and _resizeAnchor. During a drag only
 * _dragRect changes, and the stored zone is updated only on mouse-up. EnsureContext runs before
 * nearly every entry point and drops all state whenever the canvas document changes or the widget
 * is hidden.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Widgets;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Raven.Core.Services;
using Rhino.UI;

namespace CybeBex.CanvasUI;

/// <summary>
/// The Raven zones authoring tool. A padlock button in the corner toggles
/// edit mode. In edit mode, marquee-drags create workspace zones, and
/// clicking a group toggles a group workspace. Each bound zone shows a
/// button for swapping its mode and a button for deleting it.
/// Right-clicking the padlock opens the lock menu.
/// Edited zones are stored through the zones service.
/// </summary>
public sealed class CybeBexZonesEditor : GH_Widget
{
    /// <summary>
    /// The three button constants are in control pixels, because RenderEditor resets the graphics
    /// transform before it draws the button.
    /// </summary>
    private const float ButtonSize = 26f;
    private const float ButtonX = 12f;
    private const float ButtonY = 128f;
    /// <summary>
    /// This is a screen-pixel size. Callers divide it by zoom, so handles and their grab tolerance
    /// look the same at any zoom. At zoom 0.5, for example, a handle is 14 canvas units wide.
    /// </summary>
    private const float HandleSize = 7f;
    /// <summary>
    /// A marquee narrower or shorter than this in canvas units is dropped on mouse-up and no zone
    /// is created.
    /// </summary>
    private const float MinZoneSize = 30f;    // canvas units

    /// <summary>
    /// The colours are ARGB, and the first argument is alpha.
    /// </summary>
    private static readonly Color ButtonFill = Color.FromArgb(235, 248, 248, 246);
    private static readonly Color ButtonActiveFill = Color.FromArgb(245, 198, 221, 244);
    private static readonly Color ButtonBorder = Color.FromArgb(160, 80, 80, 84);
    private static readonly Color EditFrameColor = Color.FromArgb(220, 70, 135, 195);
    private static readonly Color HandleFill = Color.FromArgb(245, 70, 135, 195);
    private static readonly Color MarqueeBorder = Color.FromArgb(200, 70, 135, 195);

    // EditMode switches the widget to editing. The document is taken
    // at use time.
    private bool EditMode { get; set; }

    /// <summary>
    /// This is true if any editor widget on the canvas is in edit mode. Calling EnsureContext here
    /// can also reset an editor whose document has changed.
    /// </summary>
    public static bool IsEditing(GH_Canvas canvas)
    {
        return canvas.Widgets.OfType<CybeBexZonesEditor>().Any(editor =>
            editor.EnsureContext(canvas) && editor.EditMode);
    }
    /// <summary>
    /// _document is the document that all current state belongs to. EnsureContext replaces it and
    /// clears the selection, hover and drag state along with it.
    /// </summary>
    private GH_Document _document;
    /// <summary>
    /// The selection is kept as a zone id rather than an index, so it still holds after the zone
    /// list is rewritten or reordered.
    /// </summary>
    private string _selectedId;
    private Drag _drag = Drag.None;
    /// <summary>
    /// _dragStart holds the previous cursor position for Move, so each move offsets by the delta
    /// since the last event. For Marquee it holds the fixed starting corner.
    /// </summary>
    private PointF _dragStart;
    /// <summary>
    /// This is the live preview rectangle in canvas units. Rendering and button placement use it in
    /// place of the stored ground during Move or Resize.
    /// </summary>
    private RectangleF _dragRect;
    /// <summary>
    /// The corner opposite the grabbed one. Resizing spans the rectangle between this fixed point
    /// and the cursor.
    /// </summary>
    private PointF _resizeAnchor;

    /// <summary>
    /// The mode button and delete button computed for one zone, in canvas units. Locked records the
    /// zone's mode when the pair was built.
    /// </summary>
    internal sealed class ZoneButtons
    {
        public string Id;
        public bool Locked;
        public RectangleF LockBounds;
        public RectangleF DeleteBounds;
    }

    /// <summary>
    /// The per-object padlock shown in edit mode. OwnLock means a locked zone owns this object
    /// directly. InheritedFrom names a different locked zone that covers it.
    /// </summary>
    internal sealed class ObjectLockButton
    {
        public IGH_DocumentObject Target;
        public RectangleF Bounds;
        public bool OwnLock;
        public string InheritedFrom;

        public bool Locked => OwnLock || InheritedFrom != null;

        /// <summary>
        /// For example, a component with no locks reads "Lock component". An object covered by a
        /// zone labelled "Inputs", with no lock of its own, reads "Protected by Inputs".
        /// </summary>
        public string Hint => InheritedFrom == null
            ? (OwnLock ? "Unlock " : "Lock ") + (Target is GH_Group ? "group" : "component")
            : (OwnLock ? "Remove own lock; still protected by " : "Protected by ") + InheritedFrom;
    }

    /// <summary>
    /// Marquee draws a new zone, Move shifts the selected unbound zone, and Resize drags one of its
    /// corners.
    /// </summary>
    private enum Drag { None, Marquee, Move, Resize }

    // The selected zone index: the stored id mapped to the service's
    // visible order.
    private int _selected
    {
        // The zone list is fetched and scanned on every read. The result is -1 when there is no
        // document, nothing is selected, or the selected id has left the list.
        get
        {
            return (_document != null && _selectedId != null)
                ? CybeBexZonesService.Get(_document).ToList().FindIndex(z => z.Id == _selectedId)
                : -1;
        }
    }

    // The widget outlives any one canvas; re-home it to the active
    // canvas's document on use.
    private bool EnsureContext(GH_Canvas canvas)
    {
        // The reset runs when the document has changed, the utilities widget is hidden for it, or
        // this widget is hidden. It unhooks the key handler from the canvas it was attached to, so
        // no stale canvas keeps calling back.
        if (!ReferenceEquals(_document, canvas.Document) || !CybeBexUtilitiesWidget.VisibleFor(canvas.Document) || !Visible)
        {
            if (_keyCanvas != null) _keyCanvas.KeyDown -= OnCanvasKeyDown;
            _keyCanvas = null;
            _document = canvas.Document;
            _selectedId = null;
            _hoveredLock = null;
            _drag = Drag.None;
            EditMode = false;
        }
        // The widget is usable only with a document while both it and the utilities widget are
        // visible.
        return _document != null && CybeBexUtilitiesWidget.VisibleFor(_document) && Visible;
    }

    public override string Name => "Raven Zones Editor";
    public override string Description => "Draw and edit Raven's zones. Right-click a workspace padlock to unlock its contents.";

    public override Bitmap Icon_24x24 => CybeBexIcon.Bitmap(24);

    public override bool Visible { get; set; } = true;
    public override bool TooltipEnabled => true;

    private static RectangleF ButtonRect()
    {
        return new RectangleF(ButtonX, ButtonY, ButtonSize, ButtonSize);
    }

    // Edit mode claims the whole canvas so its clicks stay ours;
    // otherwise only the button is ours and everything else reaches
    // the canvas.
    public override bool Contains(Point pt_control, PointF pt_canvas)
    {
        // Contains receives no canvas, so the active canvas is used to check context.
        GH_Canvas active = Instances.ActiveCanvas;
        if (active == null || !EnsureContext(active)) return false;
        // Returning true everywhere in edit mode routes all canvas clicks to this widget.
        return ButtonRect().Contains(pt_control.X, pt_control.Y) || EditMode;
    }

    public override void Render(GH_Canvas canvas)
    {
        // Render draws nothing itself. It only makes sure the artist's topmost hook is installed.
        CybeBexCanvasArtist.EnsureTopmostHook(canvas);
    }

    internal void RenderForeground(GH_Canvas canvas)
    {
        RenderEditor(canvas);
        // Zone buttons and object padlocks are drawn only while some editor on this canvas is
        // editing.
        if (IsEditing(canvas))
        {
            PaintZoneControls(canvas);
            PaintObjectLocks(canvas);
        }
    }

    private void RenderEditor(GH_Canvas canvas)
    {
        if (!EnsureContext(canvas)) return;
        Graphics graphics = canvas.Graphics;
        RectangleF button = ButtonRect();

        // The transform is saved and reset so the padlock button and the frame draw in control
        // pixels. Restoring it afterwards lets the zone outlines below draw in canvas units.
        GraphicsState state = graphics.Save();
        graphics.ResetTransform();

        using (var fill = new SolidBrush(EditMode ? ButtonActiveFill : ButtonFill))
        using (var border = new Pen(ButtonBorder, 1.4f))
        using (GraphicsPath path = RoundedRect(button, 6f))
        {
            graphics.FillPath(fill, path);
            graphics.DrawPath(border, path);

            DrawPadlockGlyph(graphics, new RectangleF(button.X + 8f, button.Y + 6f, 10f, 13f));
        }

        if (EditMode)
        {
            using (var frame = new Pen(EditFrameColor, 4f))
            {
                Rectangle client = canvas.ClientRectangle;
                // The frame is inset by 2 pixels on each side so the 4-pixel pen stays inside the
                // client area.
                graphics.DrawRectangle(frame, client.X + 2, client.Y + 2, client.Width - 4, client.Height - 4);
            }
        }

        graphics.Restore(state);

        if (!EditMode) return;
        GH_Document doc = canvas.Document;
        if (doc == null) return;
        // Zoom is clamped at 0.05 so dividing pen widths and sizes by it stays finite. At zoom 0.5
        // a 1.5 width becomes 3 canvas units, which is still 1.5 screen pixels.
        float zoom = Math.Max(0.05f, canvas.Viewport.Zoom);

        if (_drag == Drag.Marquee)
        {
            using (var pen = new Pen(MarqueeBorder, 1.5f / zoom) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                graphics.DrawRectangle(pen, _dragRect.X, _dragRect.Y, _dragRect.Width, _dragRect.Height);
        }

        IReadOnlyList<CybeBexZonesService.Zone> zones = CybeBexZonesService.Get(doc);
        if (_selected < 0 || _selected >= zones.Count) return;
        // While the selected zone is being moved or resized, the preview rectangle is outlined
        // instead of its stored ground.
        RectangleF? selected = _drag is Drag.Move or Drag.Resize
            ? _dragRect
            : CybeBexZonesService.GroundOf(doc, zones[_selected]);
        if (selected == null) return;
        RectangleF rect = selected.Value;

        RectangleF zr = rect;
        using (var handleBrush = new SolidBrush(HandleFill))
        using (var outline = new Pen(HandleFill, 1.6f / zoom))
        {
            graphics.DrawRectangle(outline, zr.X, zr.Y, zr.Width, zr.Height);
            // A bound locked zone gets its outline and nothing more.
            if (zones[_selected].Bound && zones[_selected].Mode == "locked")
            {
                return;
            }

            // Corner handles appear only on unbound zones, because only those can be resized.
            if (!zones[_selected].Bound)
            {
                float h = HandleSize / zoom;
                foreach (PointF corner in Corners(zr))
                    graphics.FillRectangle(handleBrush, corner.X - h / 2f, corner.Y - h / 2f, h, h);
            }
        }
    }

    /// <summary>
    /// Builds one button pair per unbound zone and per bound workspace zone, with bound locked
    /// zones skipped. Each pair is shifted left until it clears every padlock and pair placed
    /// before it.
    /// </summary>
    internal IReadOnlyList<ZoneButtons> ZoneControls(GH_Canvas canvas)
    {
        if (!EnsureContext(canvas) || !EditMode) return Array.Empty<ZoneButtons>();
        GH_Document doc = canvas.Document;
        float zoom = Math.Max(0.05f, canvas.Viewport.Zoom);
        List<ZoneButtons> result = new List<ZoneButtons>();
        // Object padlocks are placed first, so zone buttons move out of their way and never the
        // reverse.
        List<RectangleF> placed = ObjectLocks(canvas).Select(button => button.Bounds).ToList();
        foreach (CybeBexZonesService.Zone zone in CybeBexZonesService.Get(doc))
        {
            if (zone.Bound && zone.Mode != "workspace") continue;
            // The zone being dragged gets its buttons from the preview rectangle, so they follow
            // the cursor.
            RectangleF? ground = zone.Id == _selectedId && _drag is Drag.Move or Drag.Resize
                ? _dragRect
                : CybeBexZonesService.GroundOf(doc, zone);
            // Zones with no ground or a zero-sized ground get no buttons.
            if (ground == null || ground.Value.Width <= 0 || ground.Value.Height <= 0) continue;
            RectangleF modeButton = ModeButtonRect(ground.Value, zoom);
            RectangleF deleteButton = DeleteButtonRect(ground.Value, zoom);
            // Each step moves the pair 23 screen pixels left: an 18-pixel button plus a 5-pixel
            // gap. The loop ends because the set of placed rectangles is finite.
            while (placed.Any(r => r.IntersectsWith(RectangleF.Union(modeButton, deleteButton))))
            {
                modeButton.Offset(-23f / zoom, 0f);
                deleteButton.Offset(-23f / zoom, 0f);
            }
            placed.Add(RectangleF.Union(modeButton, deleteButton));
            result.Add(new ZoneButtons
            {
                Id = zone.Id,
                Locked = zone.Mode == "locked",
                LockBounds = modeButton,
                DeleteBounds = deleteButton,
            });
        }
        return result;
    }

    private ZoneButtons ZoneControlAt(GH_Canvas canvas, PointF point)
    {
        // The last matching pair wins because later zones are painted on top of earlier ones.
        return ZoneControls(canvas).LastOrDefault(button =>
            button.LockBounds.Contains(point) || button.DeleteBounds.Contains(point));
    }

    private void PaintZoneControls(GH_Canvas canvas)
    {
        Graphics graphics = canvas.Graphics;
        float zoom = Math.Max(0.05f, canvas.Viewport.Zoom);
        using var deleteFill = new SolidBrush(Color.FromArgb(240, 222, 92, 92));
        using var deletePen = new Pen(Color.White, 1.6f / zoom);
        using var buttonFill = new SolidBrush(ButtonFill);
        using var buttonBorder = new Pen(ButtonBorder, 1f / zoom);
        foreach (ZoneButtons button in ZoneControls(canvas))
        {
            // Pairs outside the visible clip are skipped.
            if (!graphics.IsVisible(RectangleF.Union(button.LockBounds, button.DeleteBounds))) continue;
            using (GraphicsPath path = RoundedRect(button.DeleteBounds, 3f / zoom))
            {
                graphics.FillPath(deleteFill, path);
                RectangleF xBounds = button.DeleteBounds;
                // Shrinking by 32% on each side leaves the middle 36% of the button for the cross.
                xBounds.Inflate(-xBounds.Width * 0.32f, -xBounds.Height * 0.32f);
                graphics.DrawLine(deletePen, xBounds.Left, xBounds.Top, xBounds.Right, xBounds.Bottom);
                graphics.DrawLine(deletePen, xBounds.Left, xBounds.Bottom, xBounds.Right, xBounds.Top);
            }
            using GraphicsPath lockPath = RoundedRect(button.LockBounds, 3f / zoom);
            graphics.FillPath(buttonFill, lockPath);
            graphics.DrawPath(buttonBorder, lockPath);
            DrawCornerPadlock(graphics, button.LockBounds, zoom, button.Locked);
        }
    }

    /// <summary>
    /// An 18-pixel square, right-aligned with the zone and sitting 6 pixels above its top edge. At
    /// zoom 2 it is 9 units wide, and its top is 9 + 3 units above the zone.
    /// </summary>
    private static RectangleF DeleteButtonRect(RectangleF zone, float zoom)
    {
        float size = 18f / zoom;
        return new RectangleF(zone.Right - size, zone.Top - size - 6f / zoom, size, size);
    }

    /// <summary>
    /// Lists a padlock for each candidate object while editing. When group cards dominate the
    /// candidates are overview groups; otherwise they are all groups, components and parameters.
    /// Each padlock records whether a locked zone owns the object and, if not, whether another
    /// locked zone covers it.
    /// </summary>
    internal static IReadOnlyList<ObjectLockButton> ObjectLocks(GH_Canvas canvas)
    {
        GH_Document doc = canvas.Document;
        if (doc == null || !IsEditing(canvas)) return Array.Empty<ObjectLockButton>();
        float zoom = Math.Max(0.05f, canvas.Viewport.Zoom);
        IEnumerable<IGH_DocumentObject> objects = CybeBexCanvasArtist.GroupCardsDominateFor(doc)
            ? CybeBexCanvasArtist.OverviewGroups(doc, zoom).Cast<IGH_DocumentObject>()
            : doc.Objects.Where(o => o is GH_Group || o is IGH_Component || o is IGH_Param);
        // Only locked zones count toward own or inherited locks.
        var zones = CybeBexZonesService.Get(doc).Where(z => z.Mode == "locked").ToList();
        RavenObjectStore store = RavenObjectStore.For(doc);
        var groups = doc.Objects.OfType<GH_Group>().ToDictionary(g => g.InstanceGuid);
        var members = new Dictionary<string, HashSet<Guid>>();
        // Membership sets are prepared once, for locked zones bound to a group that the object
        // store can resolve to a group in this document.
        foreach (CybeBexZonesService.Zone zone in zones.Where(z => z.Group != null))
        {
            Guid? groupGuid = store.GetGroupGuid(zone.Group);
            if (groupGuid != null && groups.TryGetValue(groupGuid.Value, out GH_Group group))
                members[zone.Group] = RavenCanvasLockService.Members(doc, group);
        }
        var result = new List<ObjectLockButton>();
        // Groups are sorted largest area first, and every non-group sorts as 0 after them. Smaller
        // groups therefore come later, and since ObjectLockAt takes the last hit, a nested group's
        // padlock beats its container's.
        foreach (IGH_DocumentObject obj in objects.OrderByDescending(o => o is GH_Group
            ? (o.Attributes?.Bounds.Width ?? 0) * (o.Attributes?.Bounds.Height ?? 0) : 0))
        {
            RectangleF bounds = obj.Attributes?.Bounds ?? RectangleF.Empty;
            // Objects without a positive-sized bounds get no padlock.
            if (bounds.Width <= 0 || bounds.Height <= 0) continue;
            float size = 18f / zoom;
            ObjectLockButton button = new ObjectLockButton
            {
                Target = obj,
                Bounds = obj is GH_Group
                    ? new RectangleF(bounds.Right - size, bounds.Top - size - 4f / zoom, size, size)
                    : new RectangleF(bounds.Right - size, bounds.Top, size, size),
                OwnLock = zones.Any(z => RavenCanvasLockService.Owns(doc, z, obj)),
            };
            // The inherited lock comes from the first locked zone that does not own the object.
            // Such a zone covers it either through group membership or because it is unbound and
            // its rectangle intersects the object.
            CybeBexZonesService.Zone inherited = zones.FirstOrDefault(z =>
                !RavenCanvasLockService.Owns(doc, z, obj) &&
                ((z.Group != null && members.TryGetValue(z.Group, out HashSet<Guid> memberIds) && memberIds.Contains(obj.InstanceGuid)) ||
                 (!z.Bound && z.Rect?.IntersectsWith(bounds) == true)));
            // A zone with a blank label is shown as "another lock".
            button.InheritedFrom = inherited == null ? null :
                string.IsNullOrWhiteSpace(inherited.Label) ? "another lock" : inherited.Label;
            result.Add(button);
        }
        return result;
    }

    internal static ObjectLockButton ObjectLockAt(GH_Canvas canvas, PointF point)
    {
        // The last hit wins, which lines up with the area ordering in ObjectLocks.
        return ObjectLocks(canvas).LastOrDefault(button => button.Bounds.Contains(point));
    }

    private void PaintObjectLocks(GH_Canvas canvas)
    {
        Graphics graphics = canvas.Graphics;
        float zoom = Math.Max(0.05f, canvas.Viewport.Zoom);
        IReadOnlyList<ObjectLockButton> buttons = ObjectLocks(canvas);

        foreach (ObjectLockButton button in buttons)
        {
            RectangleF rect = button.Bounds;
            if (!graphics.IsVisible(rect)) continue;
            // Own locks get a bluish fill, inherited-only locks a grey fill, and unlocked objects
            // the plain button fill.
            using var fill = new SolidBrush(button.OwnLock
                ? Color.FromArgb(250, 220, 230, 238)
                : button.Locked ? Color.FromArgb(250, 226, 226, 228) : ButtonFill);
            // The hovered padlock's border takes the handle colour.
            using var pen = new Pen(button.Target.InstanceGuid == _hoveredLock ? HandleFill : ButtonBorder, 1f / zoom);
            using GraphicsPath path = RoundedRect(rect, 3f / zoom);
            graphics.FillPath(fill, path);
            graphics.DrawPath(pen, path);
            DrawCornerPadlock(graphics, rect, zoom, button.Locked);
        }

        // The hint is drawn after every padlock, so no button covers it.
        ObjectLockButton hovered = buttons.FirstOrDefault(b => b.Target.InstanceGuid == _hoveredLock);
        if (hovered == null) return;
        // The font size is divided by zoom, so the hint stays about 8 points on screen.
        using var font = new Font(FontFamily.GenericSansSerif, 8f / zoom);
        SizeF size = graphics.MeasureString(hovered.Hint, font);
        RectangleF tip = new RectangleF(hovered.Bounds.Right + 5f / zoom, hovered.Bounds.Top,
            size.Width + 8f / zoom, size.Height + 4f / zoom);
        using var bg = new SolidBrush(Color.FromArgb(250, 250, 250, 248));
        using var tx = new SolidBrush(Color.FromArgb(240, 45, 45, 48));
        graphics.FillRectangle(bg, tip);
        graphics.DrawString(hovered.Hint, font, tx, tip.X + 4f / zoom, tip.Y + 2f / zoom);
    }

    /// <summary>
    /// Sits left of the delete button with a 5-pixel gap, at the same height. Its x is the zone's
    /// right edge minus 2 × 18 + 5 screen pixels.
    /// </summary>
    private static RectangleF ModeButtonRect(RectangleF zone, float zoom)
    {
        float size = 18f / zoom;
        return new RectangleF(zone.Right - 2f * size - 5f / zoom, zone.Top - size - 6f / zoom, size, size);
    }

    /// <summary>
    /// For an unlocked padlock the shackle is moved right and up, so it reads as open.
    /// </summary>
    private static void DrawCornerPadlock(Graphics g, RectangleF rect, float zoom, bool locked)
    {
        using var pen = new Pen(Color.FromArgb(240, 55, 60, 66), 1.4f / zoom);
        using var solid = new SolidBrush(pen.Color);
        RectangleF inner = RectangleF.Inflate(rect, -5f / zoom, -4f / zoom);
        RectangleF shackle = new RectangleF(inner.X + inner.Width * 0.15f, inner.Y,
            inner.Width * 0.7f, inner.Height * 0.65f);
        if (!locked) shackle.Offset(3f / zoom, -1f / zoom);
        g.DrawArc(pen, shackle, 180, 180);
        // The body covers the lower 60% of the inner rectangle and overlaps the bottom of the
        // shackle arc.
        g.FillRectangle(solid, inner.X, inner.Y + inner.Height * 0.4f, inner.Width, inner.Height * 0.6f);
    }

    /// <summary>
    /// Corners run clockwise from the top-left, so index (i + 2) % 4 is always the diagonal
    /// opposite of corner i.
    /// </summary>
    private static PointF[] Corners(RectangleF r)
    {
        return new[]
        {
            new PointF(r.Left, r.Top), new PointF(r.Right, r.Top),
            new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom),
        };
    }

    // A small padlock glyph: a shackle arc over a body rectangle.
    private static void DrawPadlockGlyph(Graphics g, RectangleF r)
    {
        using var ink = new Pen(Color.FromArgb(235, 70, 70, 74), 1.6f);
        using var solid = new SolidBrush(Color.FromArgb(235, 70, 70, 74));
        RectangleF shackle = new RectangleF(r.Left + 1.5f, r.Top, r.Width - 3f, r.Height * 0.55f);
        g.DrawArc(ink, shackle, 180, 180);
        using GraphicsPath body = RoundedRect(new RectangleF(
            r.Left, r.Top + r.Height * 0.4f, r.Width, r.Height * 0.6f), 2f);
        g.FillPath(solid, body);
    }

    /// <summary>
    /// The corner radius is capped at half the shorter side. An 18×18 rectangle with radius 3 gives
    /// arcs 6 wide; a rectangle 4 high with radius 6 gives arcs 4 wide, which makes fully round
    /// ends.
    /// </summary>
    private static GraphicsPath RoundedRect(RectangleF rect, float radius)
    {
        var path = new GraphicsPath();
        float d = Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2f) * 2f;
        var arc = new RectangleF(rect.X, rect.Y, d, d);
        path.AddArc(arc, 180, 90);
        arc.X = rect.Right - d;
        path.AddArc(arc, 270, 90);
        arc.Y = rect.Bottom - d;
        path.AddArc(arc, 0, 90);
        arc.X = rect.Left;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }

    // ---- interaction -------------------------------------------------
    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (!EnsureContext(sender)) return GH_ObjectResponse.Ignore;
        // In edit mode, right-clicking the mode button of an unlocked zone opens the workspace
        // lock menu for that zone.
        if (EditMode && e.Button == MouseButtons.Right)
        {
            ZoneButtons hit = ZoneControlAt(sender, e.CanvasLocation);
            if (hit != null && !hit.Locked && hit.LockBounds.Contains(e.CanvasLocation))
            {
                var menu = new ContextMenuStrip();
                CybeBexLockMenu.AppendWorkspace(menu, sender, hit.Id);
                // Each context menu disposes itself once it closes.
                menu.Closed += (_, __) => menu.Dispose();
                menu.Show(sender, e.ControlLocation);
                return GH_ObjectResponse.Handled;
            }
        }
        // Padlock hits are ignored while the cursor is on the corner button, so the button keeps
        // its own clicks.
        ObjectLockButton objectLock = EditMode && !ButtonRect().Contains(e.ControlLocation)
            ? ObjectLockAt(sender, e.CanvasLocation)
            : null;
        if (objectLock != null)
        {
            if (e.Button == MouseButtons.Left)
            {
                // A left click toggles the object's own lock. If the object is only protected by
                // another zone, nothing changes but the click is still consumed.
                if (objectLock.OwnLock || objectLock.InheritedFrom == null)
                    RavenCanvasLockService.SetLocks(sender.Document, new[] { objectLock.Target }, !objectLock.OwnLock);
                _selectedId = null;
                _drag = Drag.None;
                sender.Refresh();
                return GH_ObjectResponse.Handled;
            }
            if (e.Button == MouseButtons.Right)
            {
                var menu = new ContextMenuStrip();
                CybeBexLockMenu.Append(menu, sender, new[] { objectLock.Target });
                menu.Closed += (_, __) => menu.Dispose();
                menu.Show(sender, e.ControlLocation);
                return GH_ObjectResponse.Handled;
            }
        }
        // Right-clicking the corner button opens the general lock menu with no target objects.
        if (e.Button == MouseButtons.Right && ButtonRect().Contains(e.ControlLocation))
        {
            var menu = new ContextMenuStrip();
            CybeBexLockMenu.Append(menu, sender, null);
            menu.Closed += (_, __) => menu.Dispose();
            menu.Show(sender, e.ControlLocation);
            return GH_ObjectResponse.Handled;
        }
        GH_Document menuDoc;
        // In edit mode, right-clicking inside a locked zone offers to toggle AllowReferences on
        // the topmost such zone.
        if (e.Button == MouseButtons.Right && EditMode && (menuDoc = sender.Document) != null)
        {
            CybeBexZonesService.Zone selectedZone = CybeBexZonesService.Get(menuDoc)
                .LastOrDefault(z => z.Mode == "locked" && CybeBexZonesService.GroundOf(menuDoc, z) is RectangleF r && r.Contains(e.CanvasLocation));
            if (selectedZone != null)
            {
                var menu = new ContextMenuStrip();
                ToolStripMenuItem reference = new ToolStripMenuItem("Allow Raven to reference outputs")
                { Checked = selectedZone.AllowReferences };
                reference.Click += (_, __) =>
                {
                    // The handler runs later, so it first checks that the same document is still
                    // active. It then re-reads the zones, so the write starts from the current
                    // list and not the one captured when the menu opened.
                    if (!ReferenceEquals(menuDoc, sender.Document)) return;
                    List<CybeBexZonesService.Zone> current = CybeBexZonesService.Get(menuDoc).ToList();
                    CybeBexZonesService.Zone target = current.FirstOrDefault(z => z.Id == selectedZone.Id);
                    if (target == null) return;
                    // The new value is the opposite of what the menu showed when it opened.
                    target.AllowReferences = !selectedZone.AllowReferences;
                    CybeBexZonesService.Write(menuDoc, current);
                    sender.Refresh();
                };
                menu.Items.Add(reference);
                menu.Closed += (_, __) => menu.Dispose();
                menu.Show(sender, e.ControlLocation);
                return GH_ObjectResponse.Handled;
            }
        }

        // Nothing from here on handles any button other than the left.
        if (e.Button != MouseButtons.Left) return GH_ObjectResponse.Ignore;

        // The button toggles editing, in both modes.
        if (ButtonRect().Contains(e.ControlLocation))
        {
            ToggleEditMode(sender);
            return GH_ObjectResponse.Handled;
        }
        if (!EditMode) return GH_ObjectResponse.Ignore;

        GH_Document doc = sender.Document;
        if (doc == null) return GH_ObjectResponse.Ignore;
        // A mutable copy is made, because every branch below edits the list and writes it whole.
        var zones = new List<CybeBexZonesService.Zone>(CybeBexZonesService.Get(doc));
        PointF point = e.CanvasLocation;

        // Zone buttons are tested before resize handles, zones and groups, so they take priority
        // wherever they overlap.
        ZoneButtons control = ZoneControlAt(sender, point);
        if (control != null)
        {
            CybeBexZonesService.Zone zone = zones.FirstOrDefault(z => z.Id == control.Id);
            // A pair whose zone has vanished from the list still consumes the click.
            if (zone == null) return GH_ObjectResponse.Handled;
            if (control.DeleteBounds.Contains(point))
            {
                zones.Remove(zone);
                if (_selectedId == zone.Id) _selectedId = null;
            }
            else
            {
                // Swapping the mode also renames generated labels and selects the zone.
                zone.Mode = zone.Mode == "locked" ? "workspace" : "locked";
                zone.Label = FlipLabel(zone.Label, zone.Mode);
                _selectedId = zone.Id;
            }
            _drag = Drag.None;
            CybeBexZonesService.Write(doc, zones);
            sender.Refresh();
            return GH_ObjectResponse.Handled;
        }

        // Grabbing the selected zone's corner resizes it.
        if (_selected >= 0 && _selected < zones.Count && !zones[_selected].Bound && CybeBexZonesService.GroundOf(doc, zones[_selected]) is RectangleF bounds)
        {
            // The grab tolerance matches the handle size on screen: a cursor within 7 screen
            // pixels of a corner on both axes starts a resize.
            float grab = HandleSize / Math.Max(0.05f, sender.Viewport.Zoom);
            PointF[] corners = Corners(bounds);
            for (int i = 0; i < corners.Length; i++)
            {
                if (Math.Abs(point.X - corners[i].X) <= grab && Math.Abs(point.Y - corners[i].Y) <= grab)
                {
                    _drag = Drag.Resize;
                    _resizeAnchor = corners[(i + 2) % 4]; // the opposite corner stays put
                    _dragRect = bounds;
                    return GH_ObjectResponse.Capture;
                }
            }
        }

        // A group's workspace covers the group, so a click on a group that has one removes it
        // before any zone is selected. Otherwise an existing zone takes precedence: clicking it
        // selects it.
        GH_Group group = GroupAt(doc, point);
        // Groups the object store has no id for get a null id, so they skip straight to the zone
        // search.
        string groupId = group == null ? null : RavenObjectStore.For(doc).GetGroupId(group.InstanceGuid);
        if (!string.IsNullOrWhiteSpace(groupId) && zones.Any(z => z.Group == groupId && z.Mode == "workspace"))
        {
            ToggleGroupZone(sender, doc, zones, group);
            return GH_ObjectResponse.Handled;
        }
        // The scan runs from the end because later zones are on top, so the topmost zone under the
        // cursor is selected.
        for (int i = zones.Count - 1; i >= 0; i--)
        {
            if (CybeBexZonesService.GroundOf(doc, zones[i]) is RectangleF ground && ground.Contains(point))
            {
                _selectedId = zones[i].Id;
                // A bound zone follows its group, so it is selected but never dragged.
                if (!zones[i].Bound)
                {
                    _drag = Drag.Move;
                    _dragStart = point;
                    _dragRect = ground;
                    return GH_ObjectResponse.Capture;
                }
                sender.Refresh();
                return GH_ObjectResponse.Handled;
            }
        }

        // A group with no workspace, reached only when no zone contains the point, gets a new
        // group workspace.
        if (group != null)
        {
            ToggleGroupZone(sender, doc, zones, group);
            return GH_ObjectResponse.Handled;
        }

        // New empty zone: nothing under the cursor, so marquee.
        _selectedId = null;
        _drag = Drag.Marquee;
        _dragStart = point;
        _dragRect = new RectangleF(point, SizeF.Empty);
        return GH_ObjectResponse.Capture;
    }

    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // If the context has been lost mid-drag, the mouse capture is released.
        if (!EnsureContext(sender)) return GH_ObjectResponse.Release;
        if (_drag == Drag.None)
        {
            // Hover state changes only while no drag is running, and the canvas is redrawn only
            // when the hovered padlock actually changes.
            Guid? hovered = EditMode ? ObjectLockAt(sender, e.CanvasLocation)?.Target.InstanceGuid : null;
            if (hovered != _hoveredLock)
            {
                _hoveredLock = hovered;
                sender.Refresh();
            }
            // In edit mode every move is consumed and shows a plain arrow. Outside edit mode the
            // arrow is set over the button only, and the event still passes to the canvas.
            if (EditMode || ButtonRect().Contains(e.ControlLocation))
            {
            Instances.CursorServer.AttachCursor(sender, "GH_ArrowPlain");
                return EditMode ? GH_ObjectResponse.Handled : GH_ObjectResponse.Ignore;
            }
            return GH_ObjectResponse.Ignore;
        }
        PointF point = e.CanvasLocation;
        switch (_drag)
        {
            case Drag.Marquee:
                // The rectangle is rebuilt from both points so dragging up or left still gives a
                // positive size. Starting at (100,100) with the cursor at (40,70) gives left 40,
                // top 70, width 60, height 30.
                _dragRect = RectangleF.FromLTRB(
                    Math.Min(_dragStart.X, point.X), Math.Min(_dragStart.Y, point.Y),
                    Math.Max(_dragStart.X, point.X), Math.Max(_dragStart.Y, point.Y));
                break;
            case Drag.Move:
                // The rectangle moves by the delta since the last event, and that event's point
                // becomes the new start.
                _dragRect.Offset(point.X - _dragStart.X, point.Y - _dragStart.Y);
                _dragStart = point;
                break;
            case Drag.Resize:
            {
                // Resizing works like the marquee, with the opposite corner fixed. Passing the
                // anchor flips the rectangle rather than giving it a negative size.
                PointF anchor = _resizeAnchor;
                _dragRect = RectangleF.FromLTRB(
                    Math.Min(anchor.X, point.X), Math.Min(anchor.Y, point.Y),
                    Math.Max(anchor.X, point.X), Math.Max(anchor.Y, point.Y));
                break;
            }
        }
        sender.Refresh();
        return GH_ObjectResponse.Handled;
    }

    public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (!EnsureContext(sender)) return GH_ObjectResponse.Release;
        if (_drag == Drag.None) return GH_ObjectResponse.Ignore;

        GH_Document doc = sender.Document;

        // The label is numbered from the count of existing workspace zones, taken before the new
        // zone is added. With two workspaces already present, the new one becomes "Workspace 3".
        if (_drag == Drag.Marquee && doc != null && _dragRect.Width >= MinZoneSize && _dragRect.Height >= MinZoneSize)
        {
            var zones = new List<CybeBexZonesService.Zone>(CybeBexZonesService.Get(doc));
            zones.Add(new CybeBexZonesService.Zone
            {
                Mode = "workspace",
                Rect = _dragRect,
                Label = $"Workspace {zones.Count(z => z.Mode == "workspace") + 1}",
            });
            CybeBexZonesService.Write(doc, zones);
            // The new zone is selected through the Id it carries after the write.
            _selectedId = zones[zones.Count - 1].Id;
        }
        // A move or resize is stored only now, and the preview rectangle becomes the zone's Rect.
        if (_drag is Drag.Move or Drag.Resize) CommitSelectedRect(sender);

        _drag = Drag.None;
        sender.Refresh();
        return GH_ObjectResponse.Release;
    }

    public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (!EnsureContext(sender)) return GH_ObjectResponse.Ignore;
        if (!EditMode || e.Button != MouseButtons.Left) return GH_ObjectResponse.Ignore;
        // Double-clicks on padlocks or zone buttons are consumed so they never open the rename
        // box.
        if (ObjectLockAt(sender, e.CanvasLocation) != null || ZoneControlAt(sender, e.CanvasLocation) != null)
        {
            return GH_ObjectResponse.Handled;
        }
        GH_Document doc = sender.Document;
        if (doc == null) return GH_ObjectResponse.Ignore;
        var zones = new List<CybeBexZonesService.Zone>(CybeBexZonesService.Get(doc));
        // Only the topmost zone under the cursor is renamed.
        for (int i = zones.Count - 1; i >= 0; i--)
        {
            if (CybeBexZonesService.GroundOf(doc, zones[i]) is RectangleF b && b.Contains(e.CanvasLocation))
            {
                string current = zones[i].Label ?? "";
                // A cancelled dialog or blank text leaves the label unchanged, and accepted text
                // is trimmed.
                if (Dialogs.ShowEditBox("Raven zone", "Zone name:", current, false, out string typed)
                    && !string.IsNullOrWhiteSpace(typed))
                {
                    zones[i].Label = typed.Trim();
                    CybeBexZonesService.Write(doc, zones);
                    sender.Refresh();
                }
                return GH_ObjectResponse.Handled;
            }
        }
        return GH_ObjectResponse.Ignore;
    }

    // ---- edit mode ---------------------------------------------------
    private void ToggleEditMode(GH_Canvas canvas)
    {
        // Toggling in either direction clears hover, selection and drag. The key handler is
        // attached only while editing, and always to the canvas that turned editing on.
        EditMode = !EditMode;
        _hoveredLock = null;
        _selectedId = null;
        _drag = Drag.None;
        if (EditMode)
        {
            _keyCanvas = canvas;
            canvas.KeyDown += OnCanvasKeyDown;
        }
        else if (_keyCanvas != null)
        {
            _keyCanvas.KeyDown -= OnCanvasKeyDown;
            _keyCanvas = null;
        }
        canvas.Refresh();
    }

    private void OnCanvasKeyDown(object sender, KeyEventArgs e)
    {
        // Keys count only while this editor is in context and editing on that canvas.
        if (sender is not GH_Canvas canvas || !EnsureContext(canvas) || !EditMode) return;
        GH_Document doc = canvas.Document;
        if (e.KeyCode == Keys.Escape)
        {
            // Escape steps back one level at a time. The first press cancels a drag and leaves the
            // stored zone untouched. The next clears the selection, and the last leaves edit mode.
            if (_drag != Drag.None) _drag = Drag.None;
            else if (_selected >= 0) _selectedId = null;
            else ToggleEditMode(canvas);
            e.Handled = true;
            canvas.Refresh();
        }
        else if (e.KeyCode == Keys.Delete && doc != null && _selected >= 0)
        {
            var zones = new List<CybeBexZonesService.Zone>(CybeBexZonesService.Get(doc));
            if (_selected < zones.Count)
            {
                zones.RemoveAt(_selected);
                CybeBexZonesService.Write(doc, zones);
            }
            _selectedId = null;
            e.Handled = true;
            canvas.Refresh();
        }
    }

    /// <summary>
    /// The canvas holding the KeyDown subscription, kept so the subscription can be removed from
    /// that same canvas.
    /// </summary>
    private GH_Canvas _keyCanvas;
    /// <summary>
    /// The InstanceGuid of the object whose padlock is under the cursor, or null when none is.
    /// </summary>
    private Guid? _hoveredLock;

    /// <summary>
    /// Copies the preview rectangle into the selected zone and writes the list. Bound zones and
    /// stale selections are left alone.
    /// </summary>
    private void CommitSelectedRect(GH_Canvas canvas)
    {
        GH_Document doc = canvas.Document;
        if (doc == null || _selected < 0) return;
        var zones = new List<CybeBexZonesService.Zone>(CybeBexZonesService.Get(doc));
        if (_selected >= zones.Count || zones[_selected].Bound) return;
        zones[_selected].Rect = _dragRect;
        CybeBexZonesService.Write(doc, zones);
    }

    /// <summary>
    /// Returns null if any non-group object lies under the point, so clicks on components never
    /// toggle group workspaces. Otherwise it returns the smallest-area group containing the point,
    /// which is the innermost of any nested groups.
    /// </summary>
    private static GH_Group GroupAt(GH_Document doc, PointF pt)
    {
        foreach (IGH_DocumentObject c in doc.Objects)
        {
            if (c is GH_Group) continue;
            RectangleF b = c.Attributes?.Bounds ?? RectangleF.Empty;
            if (!b.IsEmpty && b.Contains(pt)) return null;
        }
        return doc.Objects
            .OfType<GH_Group>()
            .Where(g => (g.Attributes?.Bounds ?? RectangleF.Empty).Contains(pt))
            .OrderBy(g => g.Attributes.Bounds.Width * g.Attributes.Bounds.Height)
            .FirstOrDefault();
    }

    /// <summary>
    /// Adds or removes the workspace for a group, using its object store id as the zone's Group
    /// key. Groups without an id are reported as a warning and left unzoned.
    /// </summary>
    private void ToggleGroupZone(GH_Canvas canvas, GH_Document doc, List<CybeBexZonesService.Zone> zones, GH_Group group)
    {
        RavenObjectStore store = RavenObjectStore.For(doc);
        string groupId = store.GetGroupId(group.InstanceGuid);
        if (string.IsNullOrWhiteSpace(groupId))
        {
            CybeBexDiagnostics.Report("gh_zone_group_unmapped",
                "This group is not in the canvas mirror yet; run a Raven export before zoning it.", RavenLogLevel.Warn);
            return;
        }
        // The check looks only for a workspace-mode zone, so a locked zone bound to the same group
        // does not block adding a workspace.
        int existing = zones.FindIndex(z => z.Group == groupId && z.Mode == "workspace");
        if (existing >= 0)
        {
            zones.RemoveAt(existing);
            _selectedId = null;
        }
        else
        {
            string gName = group.NickName;
            zones.Add(new CybeBexZonesService.Zone
            {
                Mode = "workspace",
                Group = groupId,
                Rect = group.Attributes?.Bounds,
                Label = string.IsNullOrWhiteSpace(gName) || gName == "Group" ? "Group workspace" : "Workspace: " + gName,
            });
            _selectedId = zones[zones.Count - 1].Id;
        }
        CybeBexZonesService.Write(doc, zones);
        canvas.Refresh();
    }

    // A zone's label is kept in step with its new mode.
    private static string FlipLabel(string label, string newMode)
    {
        // Null or blank labels come back unchanged.
        if (string.IsNullOrWhiteSpace(label)) return label;
        // Only the generated prefixes are swapped, for example "Workspace: Inputs" becomes
        // "Locked: Inputs" and "Workspace 2" becomes "Locked 2". Custom names are kept.
        if (System.Text.RegularExpressions.Regex.IsMatch(label, @"^(Workspace|Locked) \d+$"))
            return (newMode == "locked" ? "Locked" : "Workspace") + label.Substring(label.IndexOf(' '));
        if (newMode == "locked" && label.StartsWith("Workspace: "))
            return "Locked: " + label.Substring("Workspace: ".Length);
        if (newMode == "workspace" && label.StartsWith("Locked: "))
            return "Workspace: " + label.Substring("Locked: ".Length);
        // These two fixed labels are the names ToggleGroupZone generates, and they map onto each
        // other.
        if (newMode == "locked" && label == "Group workspace")
            return "Locked group";
        if (newMode == "workspace" && label == "Locked group")
            return "Group workspace";
        // Any other label is a custom name and comes back as given.
        return label;
    }
}
