// Stand-in for Grasshopper's canvas widgets (overlays that draw on a canvas and answer mouse
// events before the objects do), tag artists (painters called for each canvas layer) and the
// mouse-event and response types they share with the canvas.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.GUI.Canvas
{
	public enum GH_ObjectResponse { Ignore, Capture, Release, Handled }
	public enum GH_CanvasChannel { First, Groups, Wires, Objects, Overlay, Last }

	/// <summary>A mouse event on a canvas, in control pixels and in canvas units.</summary>
	public class GH_CanvasMouseEvent
	{
		public GH_CanvasMouseEvent(GH_Canvas canvas, MouseEventArgs e)
		{
			Button = e.Button;
			ControlLocation = e.Location;
			CanvasLocation = canvas.Viewport.UnprojectPoint(e.Location);
		}
		public MouseButtons Button { get; }
		public Point ControlLocation { get; }
		public PointF CanvasLocation { get; }
	}

	public interface IGH_TagArtist
	{
		void Paint(GH_Canvas canvas, GH_CanvasChannel channel);
	}
}

namespace Grasshopper.GUI.Canvas.TagArtists
{
	public abstract class GH_TagArtist : IGH_TagArtist
	{
		protected GH_TagArtist(Guid id) { }
		public abstract void Paint(GH_Canvas canvas, GH_CanvasChannel channel);
	}
}

namespace Grasshopper.GUI.Canvas.Interaction
{
	/// <summary>An interaction that owns the mouse until it releases it.</summary>
	public interface IGH_MouseInteraction
	{
		GH_Canvas Canvas { get; }
		GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
		GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
	}

	/// <summary>Drags the selected objects of the canvas's document with the mouse.</summary>
	public class GH_DragInteraction : IGH_MouseInteraction
	{
		readonly Dictionary<Kernel.IGH_Attributes, PointF> _start = new Dictionary<Kernel.IGH_Attributes, PointF>();
		readonly PointF _origin;

		public GH_DragInteraction(GH_Canvas canvas, GH_CanvasMouseEvent e)
		{
			Canvas = canvas;
			_origin = e.CanvasLocation;
			if (canvas.Document != null)
				foreach (Kernel.IGH_DocumentObject obj in canvas.Document.Objects)
					if (obj.Attributes?.Selected == true && !(obj is Kernel.Special.GH_Group)) _start[obj.Attributes] = obj.Attributes.Pivot;
		}

		public GH_Canvas Canvas { get; }

		public GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
		{
			float dx = e.CanvasLocation.X - _origin.X, dy = e.CanvasLocation.Y - _origin.Y;
			foreach (KeyValuePair<Kernel.IGH_Attributes, PointF> pair in _start)
			{
				pair.Key.Pivot = new PointF(pair.Value.X + dx, pair.Value.Y + dy);
				pair.Key.ExpireLayout();
			}
			if (Canvas.Document != null)
				foreach (Kernel.Special.GH_Group group in System.Linq.Enumerable.OfType<Kernel.Special.GH_Group>(Canvas.Document.Objects)) group.ExpireCaches();
			sender.Refresh();
			return GH_ObjectResponse.Handled;
		}

		public GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
		{
			if (_start.Count > 0) Canvas.Document?.Modified();
			return GH_ObjectResponse.Release;
		}
	}
}

namespace Grasshopper.GUI.Widgets
{
	public interface IGH_Widget
	{
		string Name { get; }
		string Description { get; }
		Bitmap Icon_24x24 { get; }
		bool Visible { get; set; }
		bool TooltipEnabled { get; }
		bool Contains(Point pt_control, PointF pt_canvas);
		void Render(GH_Canvas canvas);
		GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
		GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
		GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
		GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e);
	}

	public abstract class GH_Widget : IGH_Widget
	{
		public abstract string Name { get; }
		public abstract string Description { get; }
		public abstract Bitmap Icon_24x24 { get; }
		/// <summary>Remembered in the application settings as "Widgets.&lt;Name&gt;.Visible".</summary>
		public virtual bool Visible
		{
			get => Instances.Settings.GetValue("Widgets." + Name + ".Visible", true);
			set => Instances.Settings.SetValue("Widgets." + Name + ".Visible", value);
		}
		public virtual bool TooltipEnabled => false;
		public abstract bool Contains(Point pt_control, PointF pt_canvas);
		public abstract void Render(GH_Canvas canvas);
		public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
		public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
		public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
		public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
	}

	/// <summary>Raised while a canvas builds its widget list, so plug-ins can add theirs.</summary>
	public class GH_CanvasWidgetListEventArgs : EventArgs { }

	public delegate void GH_CanvasWidgetListEventHandler(object sender, GH_CanvasWidgetListEventArgs e);
}
