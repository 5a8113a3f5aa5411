// Stand-in for Grasshopper's object attributes: where an object sits on the canvas (pivot), the
// box it takes (bounds), its selection state, its parent, and the wire grips of parameters.
using System;
using System.Drawing;
using GH_IO.Serialization;
using Grasshopper.Kernel.Parameters;

namespace Grasshopper.Kernel
{
	public interface IGH_Attributes : GH_ISerializable
	{
		IGH_DocumentObject DocObject { get; }
		IGH_Attributes Parent { get; set; }
		IGH_Attributes GetTopLevel { get; }
		PointF Pivot { get; set; }
		RectangleF Bounds { get; set; }
		bool Selected { get; set; }
		PointF InputGrip { get; }
		PointF OutputGrip { get; }
		void ExpireLayout();
		void PerformLayout();
	}

	/// <summary>Plain box attributes: the object is a box of fixed size whose top-left corner
	/// follows the pivot; parameters of a component are laid out down its left or right side.</summary>
	public class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
	{
		PointF _pivot;
		bool _layoutExpired = true;
		RectangleF _bounds;

		public GH_Attributes(T owner) { Owner = owner; }
		public T Owner { get; }
		public IGH_DocumentObject DocObject => Owner;
		public IGH_Attributes Parent { get; set; }
		public IGH_Attributes GetTopLevel => Parent == null ? this : Parent.GetTopLevel;
		public bool Selected { get; set; }

		public PointF Pivot
		{
			get => _pivot;
			set { _pivot = value; _layoutExpired = true; }
		}

		public RectangleF Bounds
		{
			get { if (_layoutExpired) PerformLayout(); return _bounds; }
			set { _bounds = value; _layoutExpired = false; }
		}

		public PointF InputGrip { get { RectangleF b = Bounds; return new PointF(b.Left, b.Top + b.Height / 2f); } }
		public PointF OutputGrip { get { RectangleF b = Bounds; return new PointF(b.Right, b.Top + b.Height / 2f); } }

		public void ExpireLayout() => _layoutExpired = true;

		/// <summary>Computes the bounds from the pivot and the owner's size.</summary>
		public virtual void PerformLayout()
		{
			_layoutExpired = false;
			SizeF size = Size();
			_bounds = new RectangleF(_pivot.X - size.Width / 2f, _pivot.Y - size.Height / 2f, size.Width, size.Height);
			if (Owner is IGH_Component component)
			{
				// Inputs down the left edge, outputs down the right edge, each a 30 by 20 box
				// inside the component's bounds.
				LayoutSide(component.Params.Input, _bounds.Left);
				LayoutSide(component.Params.Output, _bounds.Right - 30f);
			}
		}

		void LayoutSide(System.Collections.Generic.List<IGH_Param> side, float left)
		{
			float top = _bounds.Top + (_bounds.Height - side.Count * 20f) / 2f;
			for (int i = 0; i < side.Count; i++)
			{
				IGH_Attributes a = side[i].Attributes;
				if (a == null) continue;
				a.Parent = this;
				a.Pivot = new PointF(left + 15f, top + i * 20f + 10f);
				a.Bounds = new RectangleF(left, top + i * 20f, 30f, 20f);
			}
		}

		SizeF Size()
		{
			if (Owner is IGH_Component component)
				return new SizeF(100f, Math.Max(1, Math.Max(component.Params.Input.Count, component.Params.Output.Count)) * 20f);
			return new SizeF(50f, 20f);
		}

		public bool Write(GH_IWriter writer)
		{
			writer.SetDrawingRectangleF("Bounds", Bounds);
			writer.SetDrawingPointF("Pivot", Pivot);
			if (Selected) writer.SetBoolean("Selected", true);
			return true;
		}

		public bool Read(GH_IReader reader)
		{
			Pivot = reader.GetDrawingPointF("Pivot");
			bool selected = false;
			reader.TryGetBoolean("Selected", ref selected);
			Selected = selected;
			return true;
		}
	}
}
