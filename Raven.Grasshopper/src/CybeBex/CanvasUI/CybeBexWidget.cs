using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Widgets;
using Rhino;

namespace CybeBex.CanvasUI
{
    /// <summary>
    /// The chat launcher on every canvas: a Raven button fixed on screen. A click opens the Raven
    /// chat for the canvas's Rhino document, the same way the Raven command does; a drag moves the
    /// button.
    /// </summary>
    public sealed class CybeBexWidget : GH_Widget
    {
        const float ButtonSize = 26f;
        /// <summary>A press that moves less than this many pixels is a click, not a drag.</summary>
        const float DragThreshold = 3f;

        static readonly Color ButtonFill = Color.FromArgb(235, 248, 248, 246);
        static readonly Color ButtonBorder = Color.FromArgb(160, 80, 80, 84);
        static readonly Bitmap MenuIcon = CybeBexIcon.Bitmap(24);

        /// <summary>Top-left corner of the button in control pixels; the drag moves it.</summary>
        PointF _location = new PointF(12f, 94f);
        Point _pressedAt;
        PointF _locationAtPress;
        bool _pressed;
        bool _dragging;

        public CybeBexWidget()
        {
            ChatWidgetSettings.ResetVisibilityOnNewInstall();
        }

        public override string Name { get { return "Raven UI"; } }
        public override string Description { get { return "Click to open the Raven chat; drag to move the button."; } }
        public override Bitmap Icon_24x24 { get { return MenuIcon; } }

        RectangleF ButtonRect()
        {
            return new RectangleF(_location.X, _location.Y, ButtonSize, ButtonSize);
        }

        public override bool Contains(Point pt_control, PointF pt_canvas)
        {
            // Tested in control coordinates: the button stays put while the canvas pans and zooms.
            return ButtonRect().Contains(pt_control.X, pt_control.Y);
        }

        public override void Render(GH_Canvas canvas)
        {
            var g = canvas.Graphics;
            var container = g.Save();
            g.ResetTransform();
            var rect = ButtonRect();
            using (var fill = new SolidBrush(ButtonFill))
            using (var border = new Pen(ButtonBorder, 1.4f))
            using (var path = CybeBexSearchWidget.RoundedRect(rect, 6f))
            {
                g.FillPath(fill, path);
                g.DrawPath(border, path);
                if (MenuIcon != null) g.DrawImage(MenuIcon, rect.X + 1f, rect.Y + 1f, 24f, 24f);
            }
            g.Restore(container);
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (e.Button != MouseButtons.Left || !Contains(e.ControlLocation, e.CanvasLocation))
                return GH_ObjectResponse.Ignore;
            _pressed = true;
            _dragging = false;
            _pressedAt = e.ControlLocation;
            _locationAtPress = _location;
            return GH_ObjectResponse.Capture;
        }

        public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (!_pressed) return GH_ObjectResponse.Ignore;
            float dx = e.ControlLocation.X - _pressedAt.X, dy = e.ControlLocation.Y - _pressedAt.Y;
            if (!_dragging && Math.Abs(dx) < DragThreshold && Math.Abs(dy) < DragThreshold)
                return GH_ObjectResponse.Handled;
            _dragging = true;
            // Kept inside the control so the button can't be dragged out of reach.
            _location = new PointF(
                Math.Max(0f, Math.Min(sender.ClientSize.Width - ButtonSize, _locationAtPress.X + dx)),
                Math.Max(0f, Math.Min(sender.ClientSize.Height - ButtonSize, _locationAtPress.Y + dy)));
            sender.Refresh();
            return GH_ObjectResponse.Handled;
        }

        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (!_pressed) return GH_ObjectResponse.Ignore;
            bool click = !_dragging;
            _pressed = false;
            _dragging = false;
            if (click)
            {
                RhinoDoc document = sender.Document?.RhinoDocument;
                if (document != null) CybeBexLauncher.Launch(document);
            }
            return GH_ObjectResponse.Release;
        }
    }
}
