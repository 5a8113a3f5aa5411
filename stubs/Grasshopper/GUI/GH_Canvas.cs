// Stand-in for Grasshopper's canvas: a WinForms control that shows one document through a
// viewport (zoom and mid point), paints its groups, wires and objects with the tag artists called
// for each layer, then its widgets, then the post-widget paint event; mouse events go to the
// running interaction, then to the widgets (topmost first), then select and drag objects; the
// wheel zooms about the cursor.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas.Interaction;
using Grasshopper.GUI.Widgets;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Grasshopper.GUI.Canvas
{
	/// <summary>How the canvas maps canvas units to control pixels.</summary>
	public sealed class GH_Viewport
	{
		float _zoom = 1f;
		PointF? _midPoint;
		internal GH_Viewport(Control owner) { Owner = owner; }
		Control Owner { get; }
		public float Zoom { get => _zoom; set => _zoom = Math.Max(0.01f, Math.Min(25f, value)); }
		/// <summary>The canvas point at the control's centre; until one is set, the canvas origin sits at the top-left corner.</summary>
		public PointF MidPoint { get => _midPoint ?? new PointF(Width / 2f / _zoom, Height / 2f / _zoom); set => _midPoint = value; }
		public int Width => Owner.ClientSize.Width;
		public int Height => Owner.ClientSize.Height;

		public void ApplyProjection(Graphics graphics)
		{
			graphics.TranslateTransform(Width / 2f, Height / 2f);
			graphics.ScaleTransform(_zoom, _zoom);
			graphics.TranslateTransform(-MidPoint.X, -MidPoint.Y);
		}

		public PointF UnprojectPoint(PointF control) =>
			new PointF((control.X - Width / 2f) / _zoom + MidPoint.X, (control.Y - Height / 2f) / _zoom + MidPoint.Y);
	}

	public delegate void GH_CanvasPostPaintWidgetsEventHandler(GH_Canvas sender);

	public class GH_Canvas : Control
	{
		readonly List<IGH_TagArtist> _artists = new List<IGH_TagArtist>();
		IGH_Widget _capturedWidget;
		GH_Document _document;

		public GH_Canvas()
		{
			Viewport = new GH_Viewport(this);
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
			WidgetListCreated?.Invoke(this, new GH_CanvasWidgetListEventArgs());
			Instances.OnCanvasCreated(this);
		}

		/// <summary>Raised by every new canvas while its widget list is being filled.</summary>
		public static event GH_CanvasWidgetListEventHandler WidgetListCreated;
		/// <summary>Raised after the widgets are drawn, while Graphics is still valid.</summary>
		public event GH_CanvasPostPaintWidgetsEventHandler CanvasPostPaintWidgets;

		public GH_Viewport Viewport { get; }
		public List<IGH_Widget> Widgets { get; } = new List<IGH_Widget>();
		/// <summary>The graphics being painted on; null outside a paint.</summary>
		public Graphics Graphics { get; private set; }
		public IGH_MouseInteraction ActiveInteraction { get; set; }
		public bool IsActiveInteraction => ActiveInteraction != null;

		public GH_Document Document
		{
			get => _document;
			set { _document = value; Invalidate(); }
		}

		/// <summary>Opacity (0-255) of details that fade out below medium zoom on the active canvas.</summary>
		public static int ZoomFadeMedium => Fade(0.5f, 0.8f);
		/// <summary>Opacity (0-255) of details that fade out only at low zoom on the active canvas.</summary>
		public static int ZoomFadeLow => Fade(0.25f, 0.45f);
		static int Fade(float hidden, float shown)
		{
			float zoom = Instances.ActiveCanvas?.Viewport.Zoom ?? 1f;
			return (int)Math.Round(255 * Math.Max(0f, Math.Min(1f, (zoom - hidden) / (shown - hidden))));
		}

		public void AddTagArtist(IGH_TagArtist artist) { if (artist != null && !_artists.Contains(artist)) _artists.Add(artist); }

		/// <summary>Asks for a repaint after delay milliseconds (at once here).</summary>
		public void ScheduleRegen(int delay) => Invalidate();

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			Graphics = g;
			try
			{
				g.Clear(Color.FromArgb(212, 208, 200));
				g.SmoothingMode = SmoothingMode.AntiAlias;
				Viewport.ApplyProjection(g);
				if (_document != null)
				{
					// Objects lay out first, so their parameters' grips are in place for the wires.
					foreach (IGH_DocumentObject obj in _document.Objects) _ = obj.Attributes?.Bounds;
					PaintGroups(g);
					Channel(GH_CanvasChannel.Groups);
					PaintWires(g);
					Channel(GH_CanvasChannel.Wires);
					PaintObjects(g);
					Channel(GH_CanvasChannel.Objects);
				}
				foreach (IGH_Widget widget in Widgets.ToList())
					if (widget.Visible) widget.Render(this);
				CanvasPostPaintWidgets?.Invoke(this);
			}
			finally { Graphics = null; }
		}

		void Channel(GH_CanvasChannel channel)
		{
			foreach (IGH_TagArtist artist in _artists.ToList())
			{
				GraphicsState state = Graphics.Save();
				try { artist.Paint(this, channel); }
				finally { Graphics.Restore(state); }
			}
		}

		void PaintGroups(Graphics g)
		{
			foreach (GH_Group group in _document.Objects.OfType<GH_Group>())
			{
				RectangleF b = group.Attributes.Bounds;
				if (b.IsEmpty) continue;
				using (var fill = new SolidBrush(group.Colour)) g.FillRectangle(fill, b);
				if (!string.IsNullOrEmpty(group.NickName)) g.DrawString(group.NickName, GH_FontServer.Standard, Brushes.Black, b.Left + 2f, b.Top + 2f);
			}
		}

		void PaintWires(Graphics g)
		{
			var all = _document.Objects.SelectMany(o => o is IGH_Component c ? c.Params.Input : o is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>());
			foreach (IGH_Param target in all)
				foreach (IGH_Param source in target.Sources)
				{
					if (target.WireDisplay == GH_ParamWireDisplay.hidden) continue;
					PointF a = source.Attributes.OutputGrip, b = target.Attributes.InputGrip;
					float bend = Math.Max(20f, Math.Abs(b.X - a.X) / 2f);
					using (var pen = new Pen(target.WireDisplay == GH_ParamWireDisplay.faint ? Color.FromArgb(60, 0, 0, 0) : Color.Black, 1.5f))
						g.DrawBezier(pen, a, new PointF(a.X + bend, a.Y), new PointF(b.X - bend, b.Y), b);
				}
		}

		void PaintObjects(Graphics g)
		{
			foreach (IGH_DocumentObject obj in _document.Objects)
			{
				if (obj is GH_Group) continue;
				RectangleF b = obj.Attributes.Bounds;
				Color fill = obj is IGH_ActiveObject active && active.RuntimeMessages(GH_RuntimeMessageLevel.Error).Count > 0 ? Color.IndianRed
					: obj is IGH_ActiveObject warned && warned.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Count > 0 ? Color.Orange : Color.Gainsboro;
				using (var brush = new SolidBrush(obj.Attributes.Selected ? Color.LightGreen : fill)) g.FillRectangle(brush, b);
				g.DrawRectangle(Pens.Black, b.X, b.Y, b.Width, b.Height);
				g.DrawString(obj.NickName ?? "", GH_FontServer.Standard, Brushes.Black, b.X + 2f, b.Y + 2f);
				if (obj is IGH_Component component)
					foreach (IGH_Param p in component.Params.Input.Concat(component.Params.Output))
					{
						RectangleF pb = p.Attributes.Bounds;
						g.DrawRectangle(Pens.DimGray, pb.X, pb.Y, pb.Width, pb.Height);
						g.DrawString(p.NickName ?? "", GH_FontServer.Small, Brushes.Black, pb.X + 1f, pb.Y + 2f);
					}
			}
		}

		IEnumerable<IGH_Widget> HitWidgets(GH_CanvasMouseEvent e) =>
			Widgets.AsEnumerable().Reverse().Where(w => w.Visible && w.Contains(e.ControlLocation, e.CanvasLocation)).ToList();

		protected override void OnMouseDown(MouseEventArgs me)
		{
			base.OnMouseDown(me);
			var e = new GH_CanvasMouseEvent(this, me);
			foreach (IGH_Widget widget in HitWidgets(e))
			{
				GH_ObjectResponse response = widget.RespondToMouseDown(this, e);
				// A widget that starts an interaction hands the mouse to it.
				if (response == GH_ObjectResponse.Capture && ActiveInteraction == null) _capturedWidget = widget;
				if (response != GH_ObjectResponse.Ignore) return;
			}
			if (_document == null || me.Button != MouseButtons.Left) return;
			// Plain canvas behaviour: the topmost object under the mouse becomes the selection and
			// is dragged; a click on empty canvas clears the selection.
			IGH_DocumentObject hit = _document.Objects.LastOrDefault(o => !(o is GH_Group) && o.Attributes.Bounds.Contains(e.CanvasLocation));
			if (hit == null || !hit.Attributes.Selected)
				foreach (IGH_DocumentObject obj in _document.Objects) obj.Attributes.Selected = obj == hit;
			if (hit != null) ActiveInteraction = new GH_DragInteraction(this, e);
			Refresh();
		}

		protected override void OnMouseMove(MouseEventArgs me)
		{
			base.OnMouseMove(me);
			var e = new GH_CanvasMouseEvent(this, me);
			if (_capturedWidget != null)
			{
				if (_capturedWidget.RespondToMouseMove(this, e) == GH_ObjectResponse.Release) _capturedWidget = null;
				return;
			}
			if (ActiveInteraction != null)
			{
				if (ActiveInteraction.RespondToMouseMove(this, e) == GH_ObjectResponse.Release) ActiveInteraction = null;
				return;
			}
			foreach (IGH_Widget widget in HitWidgets(e))
				if (widget.RespondToMouseMove(this, e) != GH_ObjectResponse.Ignore) return;
		}

		protected override void OnMouseUp(MouseEventArgs me)
		{
			base.OnMouseUp(me);
			var e = new GH_CanvasMouseEvent(this, me);
			if (_capturedWidget != null)
			{
				IGH_Widget widget = _capturedWidget;
				_capturedWidget = null;
				widget.RespondToMouseUp(this, e);
				return;
			}
			if (ActiveInteraction != null)
			{
				ActiveInteraction.RespondToMouseUp(this, e);
				ActiveInteraction = null;
				Refresh();
			}
		}

		/// <summary>Each wheel notch zooms in or out by a quarter, keeping the canvas point under the cursor in place.</summary>
		protected override void OnMouseWheel(MouseEventArgs me)
		{
			base.OnMouseWheel(me);
			PointF at = Viewport.UnprojectPoint(me.Location);
			Viewport.Zoom *= (float)Math.Pow(1.25, me.Delta / 120.0);
			Viewport.MidPoint = new PointF(at.X - (me.X - Viewport.Width / 2f) / Viewport.Zoom, at.Y - (me.Y - Viewport.Height / 2f) / Viewport.Zoom);
			Refresh();
		}

		protected override void OnMouseDoubleClick(MouseEventArgs me)
		{
			base.OnMouseDoubleClick(me);
			var e = new GH_CanvasMouseEvent(this, me);
			foreach (IGH_Widget widget in HitWidgets(e))
				if (widget.RespondToMouseDoubleClick(this, e) != GH_ObjectResponse.Ignore) return;
		}
	}
}
