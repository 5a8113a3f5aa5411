/*
 * Makes Raven's overview group cards and protection menu work on the Grasshopper canvas, and adds
 * a search button. The cards widget draws nothing: its hit test finds a group card under the
 * cursor, and a left press selects that group's contents and starts a drag. The lock menu helper
 * builds context-menu items from RavenCanvasLockService and CybeBexZonesService state. Its click
 * handlers keep the document captured at build time and do nothing if the canvas has moved to
 * another document. The search widget draws a fixed screen-space button that opens
 * CybeBexSearchBar, and GroupHit carries one search result.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Security.Cryptography;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Canvas.Interaction;
using Grasshopper.GUI.Widgets;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Raven.Core;
using Raven.Core.Services;
using Rhino;
using CybeBex.CanvasUI;

namespace CybeBex.CanvasUI
{
    /// <summary>
    /// Canvas widget for the group overview cards: pressing a card selects the
    /// group's contents and starts dragging them together.
    /// </summary>
    public sealed class CybeBexGroupCardsWidget : GH_Widget
    {
        /// <summary>
        /// Created once and shared by every instance of the widget.
        /// </summary>
        private static readonly Bitmap MenuIcon = CybeBexIcon.Bitmap(24);
        private readonly GH_Canvas _canvas;

        public CybeBexGroupCardsWidget(GH_Canvas canvas)
        {
            _canvas = canvas;
        }

        public override string Name { get { return "Raven Group Cards"; } }
        public override string Description { get { return "Show overview group cards and drag their contents together."; } }
        public override Bitmap Icon_24x24 { get { return MenuIcon; } }

        /// <summary>
        /// The flag is read and written through the settings service under a per-document key, so
        /// it follows whichever document the canvas shows rather than this widget instance.
        /// </summary>
        public override bool Visible
        {
            get { return RavenCanvasSettingsService.Visible(_canvas.Document, "ui.groupCardsVisible"); }
            set { RavenCanvasSettingsService.SetVisible(_canvas.Document, "ui.groupCardsVisible", value); }
        }

        /// <summary>
        /// Reports a hit only over a card and never while zones are being edited, so clicks
        /// elsewhere reach the normal canvas handling.
        /// </summary>
        public override bool Contains(Point pt_control, PointF pt_canvas)
        {
            return !CybeBexZonesEditor.IsEditing(_canvas)
                   && CybeBexCanvasArtist.GroupCardAt(_canvas, pt_canvas) != null;
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Right clicks, clicks during another active interaction and clicks during zone
            // editing are left to their existing owners.
            if (e.Button != System.Windows.Forms.MouseButtons.Left || sender.IsActiveInteraction
                || CybeBexZonesEditor.IsEditing(sender))
                return GH_ObjectResponse.Ignore;

            var group = CybeBexCanvasArtist.GroupCardAt(sender, e.CanvasLocation);
            if (group == null)
                return GH_ObjectResponse.Ignore;

            // The group's contents are gathered at the click point so the document selects them as
            // one selection, which the drag then moves together.
            var selection = new GH_RelevantObjectData(e.CanvasLocation);
            selection.CreateGroupData(group);
            sender.Document.Select(selection);
            // A drag starts only if something was selected; a press on an empty group's card is
            // still captured but moves nothing.
            if (sender.Document.SelectedCount > 0)
                sender.ActiveInteraction = new GH_DragInteraction(sender, e);
            sender.Refresh();
            return GH_ObjectResponse.Capture;
        }

        /// <summary>
        /// Intentionally empty: the widget supplies only hit testing and mouse handling.
        /// </summary>
        public override void Render(GH_Canvas canvas)
        {
        }

    }

    /// <summary>
    /// Context-menu actions for Raven.Core's protection features.
    /// Pure UI — all logic lives in Raven.Core.Services.RavenCanvasLockService and
    /// CybeBexZonesService. Most on-canvas protection is invisible, so this menu
    /// is how the user learns *why* something won't move or delete.
    /// </summary>
    internal static class CybeBexLockMenu
    {
        /// <summary>
        /// Appends the action that removes the locks contained in a workspace,
        /// keeping the workspace boundary itself.
        /// </summary>
        internal static void AppendWorkspace(ContextMenuStrip menu, GH_Canvas canvas, string workspaceId)
        {
            var doc = canvas.Document;
            if (doc == null) return;

            // The count is taken when the menu is built; it labels the item and disables it at
            // zero, and is not recomputed before the click.
            int count = RavenCanvasLockService.WorkspaceLocks(doc, workspaceId).Count;
            var item = new ToolStripMenuItem("Unlock all in this workspace (" + count + ")")
            {
                Enabled = count > 0,
                ToolTipText = "Remove contained component, group and area locks. Keep the workspace boundary and locks extending outside it. Undo restores all removed locks."
            };
            // Ignored if the canvas switched documents after the menu opened, so the unlock never
            // lands on the wrong document.
            item.Click += (_, __) => { if (canvas.Document != doc) return; RavenCanvasLockService.UnlockWorkspace(doc, workspaceId); canvas.Refresh(); };
            menu.Items.Add(item);
        }

        /// <summary>
        /// Appends lock actions for the selected components — or the given objects,
        /// so a group's menu can address its own members.
        /// </summary>
        public static void Append(ContextMenuStrip menu, GH_Canvas canvas,
                                  IEnumerable<IGH_DocumentObject> objects = null)
        {
            var doc = canvas.Document;
            if (doc == null) return;

            // With no explicit objects the current selection is used, and both cases are copied to
            // a list so later checks see one fixed set.
            var list = (objects ?? doc.Objects.Where(o => o.Attributes?.Selected == true)).ToList();

            // A member already bounded by one of these groups is covered by its lock:
            // locking it again would only manufacture a second copy of the same lock,
            // and then the menu could never remove it because the inherited zone also
            // claims the object. Skip it.
            var inherited = new HashSet<Guid>(list.OfType<GH_Group>()
                .SelectMany(g => RavenCanvasLockService.Members(doc, g)));

            // Groups stay in the targets and only their bounded members are dropped; selecting
            // group G and its member C gives targets = [G].
            var targets = list
                .Where(o => !inherited.Contains(o.InstanceGuid))
                .ToArray();

            menu.Items.Add(new ToolStripSeparator());

            // Reached when nothing is selected or the given objects are empty; a disabled hint
            // replaces the lock actions.
            if (targets.Length == 0)
            {
                menu.Items.Add(new ToolStripMenuItem("Select components or groups to lock")
                { Enabled = false });
                return;
            }

            // Zones this service owns for at least one target; zones that only cover a target from
            // outside are excluded.
            var own = CybeBexZonesService.Get(doc).Where(z => targets.Any(o => RavenCanvasLockService.Owns(doc, z, o))).ToList();
            // True only when every target has its own zone: one locked and one unlocked target
            // gives false, so the click locks both. With no targets owned, it is false.
            bool allLocked = targets.All(o => own.Any(z => RavenCanvasLockService.Owns(doc, z, o)));

            var lockItem = new ToolStripMenuItem(allLocked ? "Remove own Raven locks" : "Lock selection from Raven")
            {
                ToolTipText = "Protect values, code, wiring and positions. Grasshopper continues to compute. Group and area locks still apply."
            };
            lockItem.Click += (_, __) =>
            {
                // Besides the document check, every target must still exist, since objects may
                // have been deleted between opening the menu and clicking.
                if (canvas.Document != doc || !targets.All(doc.Objects.Contains)) return;
                // Toggles: if every target was locked this removes the own locks, otherwise it
                // locks them all.
                RavenCanvasLockService.SetLocks(doc, targets, !allLocked);
                canvas.Refresh();
            };
            menu.Items.Add(lockItem);

            // Locks inherited from groups or the canvas: shown so the reason a
            // component won't move isn't a mystery, but they aren't ours to remove.
            foreach (var label in targets.SelectMany(o => RavenCanvasLockService.LocksFor(doc, o)
                                                              .Where(z => !RavenCanvasLockService.Owns(doc, z, o)))
                                             .Select(z => z.Label ?? z.Id ?? "another lock").Distinct())
                menu.Items.Add(new ToolStripMenuItem("Protected by " + label) { Enabled = false });

            // Checked only when every own zone allows references; with no own zones All would be
            // true, but the item is then disabled.
            var references = new ToolStripMenuItem("Allow Raven to reference outputs")
            {
                Checked = own.All(z => z.AllowReferences),
                Enabled = own.Count > 0,
                ToolTipText = "Turning this off prevents new references. Existing connections keep working."
            };
            references.Click += (_, __) =>
            {
                if (canvas.Document != doc || !targets.All(doc.Objects.Contains)) return;
                // Zones are reloaded at click time instead of reusing the build-time list, so the
                // full current list can be written back with only the owned zones changed.
                var all = CybeBexZonesService.Get(doc).ToList();
                // The flag is set to the opposite of the shown check: checked (all allow) turns
                // references off for all, and any refusal turns them on for all.
                foreach (var z in all.Where(z => targets.Any(o => RavenCanvasLockService.Owns(doc, z, o))))
                    z.AllowReferences = !references.Checked;
                CybeBexZonesService.Write(doc, all);
                canvas.Refresh();
            };
            menu.Items.Add(references);
        }
    }

    /// <summary>
    /// Canvas button that opens the group search bar (a magnifier-style button),
    /// shown only while the utilities widget is visible.
    /// </summary>
    public sealed class CybeBexSearchWidget : GH_Widget
    {
        /// <summary>
        /// These are control pixels, not canvas coordinates, so the button stays put while the
        /// canvas pans or zooms.
        /// </summary>
        const float ButtonSize = 26f;
        const float ButtonX = 12f;
        const float ButtonY = 162f;

        static readonly Color ButtonFill = Color.FromArgb(235, 248, 248, 246);
        static readonly Color ButtonBorder = Color.FromArgb(160, 80, 80, 84);
        static readonly Color GlyphColor = Color.FromArgb(235, 70, 70, 74);

        /// <summary>
        /// Contains receives no canvas, so the document is cached from the last Render or mouse
        /// press.
        /// </summary>
        GH_Document _document;

        public CybeBexSearchWidget()
        {
        }

        public override string Name { get { return "Raven Search"; } }
        public override string Description { get { return "Search groups across your documents."; } }
        /// <summary>
        /// A plain in-memory flag starting true; unlike the cards widget it is not stored per
        /// document.
        /// </summary>
        public override bool Visible { get; set; } = true;
        public override Bitmap Icon_24x24 { get { return CybeBexIcon.Bitmap(24); } }

        static RectangleF ButtonRect()
        {
            return new RectangleF(ButtonX, ButtonY, ButtonSize, ButtonSize);
        }

        public override bool Contains(Point pt_control, PointF pt_canvas)
        {
            // Tests the control point against the fixed rectangle, matching where Render draws the
            // button.
            if (!CybeBexUtilitiesWidget.VisibleFor(_document)) return false;
            return ButtonRect().Contains(pt_control.X, pt_control.Y);
        }

        public override void Render(GH_Canvas canvas)
        {
            // Stored before the visibility check so Contains uses the current document even when
            // nothing is drawn.
            _document = canvas.Document;
            if (!CybeBexUtilitiesWidget.VisibleFor(canvas.Document)) return;
            var g = canvas.Graphics;
            var container = g.Save();
            // Drawing happens in untransformed screen space; Restore brings back the canvas zoom
            // and pan afterwards.
            g.ResetTransform();
            var rect = ButtonRect();
            using (var fill = new SolidBrush(ButtonFill))
            using (var border = new Pen(ButtonBorder, 1.4f))
            using (var glyph = new Pen(GlyphColor, 1.8f))
            using (var path = RoundedRect(rect, 6f))
            {
                g.FillPath(fill, path);
                g.DrawPath(border, path);
                // A magnifier glyph: a circle with a short handle.
                var circle = new RectangleF(rect.X + 6f, rect.Y + 6f, 10f, 10f);
                g.DrawEllipse(glyph, circle);
                g.DrawLine(glyph, circle.Right - 1f, circle.Bottom - 1f, rect.Right - 6f, rect.Bottom - 6f);
            }
            g.Restore(container);
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Refreshed before the hit test so a press on a newly shown document checks visibility
            // for that document.
            _document = sender.Document;
            if (e.Button != System.Windows.Forms.MouseButtons.Left || !Contains(e.ControlLocation, e.CanvasLocation))
                return GH_ObjectResponse.Ignore;
            // A failure to open is reported as a warning and the click is still captured, so the
            // canvas does not treat it as its own press.
            try
            {
                CybeBexSearchBar.Show(sender);
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.Report("gh_search_open_failed",
                    "the search bar failed to open: " + ex.Message, RavenLogLevel.Warn, ex, null);
            }
            return GH_ObjectResponse.Capture;
        }

        internal static GraphicsPath RoundedRect(RectangleF rect, float radius)
        {
            var path = new GraphicsPath();
            // The corner diameter is clamped to the shorter side: a 26×26 rectangle with radius 6
            // gives 12, while a 10-high one gives 10, making the ends fully round.
            float arc = Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2f) * 2f;
            var arcRect = new RectangleF(rect.X, rect.Y, arc, arc);
            // Corners go clockwise from top-left, and each AddArc joins the previous arc with a
            // straight edge; CloseFigure adds the last edge. The caller disposes the path.
            path.AddArc(arcRect, 180, 90);
            arcRect.X = rect.Right - arc;
            path.AddArc(arcRect, 270, 90);
            arcRect.Y = rect.Bottom - arc;
            path.AddArc(arcRect, 0, 90);
            arcRect.X = rect.Left;
            path.AddArc(arcRect, 90, 90);
            path.CloseFigure();
            return path;
        }
    }

    /// <summary>One entry in the search result list.</summary>
    internal sealed class GroupHit
    {
        /// <summary>
        /// Every field starts with a value (Kind is "group", the strings are empty and ServesGroups
        /// is an empty list), so readers need not check for null.
        /// </summary>
        public string Kind = "group";
        public string Role = "";

        public string DocSlug = "";
        public string DocGuid = "";
        public string GroupId = "";
        public string Nickname = "";

        public string Doors = "";
        public string Description = "";

        public string Haystack = "";

        public string MirrorPath = "";

        public string NodeIds = "";

        public string OriginId = "";

        public string FromText = "";

        public System.Collections.Generic.List<(string Title, string Description)> ServesGroups
            = new System.Collections.Generic.List<(string Title, string Description)>();
    }
}
