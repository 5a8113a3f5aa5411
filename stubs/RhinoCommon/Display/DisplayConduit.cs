// Stand-in for Rhino's RhinoCommon SDK: display conduits and their draw event arguments. A view's
// redraw runs every enabled conduit over the document's objects, as the host's pipeline does; there
// is no screen, so the draw calls draw nothing.
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display;

public abstract partial class DisplayConduit
{
	private static readonly List<DisplayConduit> s_enabled = new();
	private HashSet<Guid> _filter;
	private bool _enabled;

	public bool Enabled
	{
		get => _enabled;
		set
		{
			_enabled = value;
			lock (s_enabled)
			{
				s_enabled.Remove(this);
				if (value) s_enabled.Add(this);
			}
		}
	}

	/// <summary>Limits ObjectCulling and PreDrawObject to these objects.</summary>
	public void SetObjectIdFilter(IEnumerable<Guid> ids) => _filter = new HashSet<Guid>(ids);

	protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
	protected virtual void ObjectCulling(CullObjectEventArgs e) { }
	protected virtual void PreDrawObject(DrawObjectEventArgs e) { }
	protected virtual void PostDrawObjects(DrawEventArgs e) { }
	protected virtual void DrawForeground(DrawEventArgs e) { }

	private bool Sees(RhinoObject item) => _filter == null || _filter.Contains(item.Id);

	/// <summary>One frame of a view: bounding boxes, culling, objects (with their pre-draw), then post-draw and foreground.</summary>
	internal static void DrawFrame(RhinoView view)
	{
		DisplayConduit[] conduits;
		lock (s_enabled) conduits = s_enabled.ToArray();
		var pipeline = view.DisplayPipeline;
		var doc = view.Document;
		pipeline.DisplayPipelineAttributes = new DisplayPipelineAttributes();
		var bounds = new CalculateBoundingBoxEventArgs(pipeline, doc);
		// The box the conduits build here is never read afterwards; in Rhino it widens the view's
		// clipping bounds, so drawing outside the objects' extents is not cut off.
		foreach (var conduit in conduits) conduit.CalculateBoundingBox(bounds);
		foreach (var item in doc.Objects.Where(o => o.Visible))
		{
			var cull = new CullObjectEventArgs(pipeline, doc, item);
			foreach (var conduit in conduits.Where(c => c.Sees(item))) conduit.ObjectCulling(cull);
			if (cull.CullObject) continue;
			pipeline.DisplayPipelineAttributes = new DisplayPipelineAttributes();
			var draw = new DrawObjectEventArgs(pipeline, doc, item);
			// Setting DrawObject to false in PreDrawObject has no effect here, because the flag is
			// never read; in Rhino it stops that object from being drawn.
			foreach (var conduit in conduits.Where(c => c.Sees(item))) conduit.PreDrawObject(draw);
		}
		var post = new DrawEventArgs(pipeline, doc);
		foreach (var conduit in conduits) conduit.PostDrawObjects(post);
		foreach (var conduit in conduits) conduit.DrawForeground(post);
	}
}

public partial class DrawEventArgs : EventArgs
{
	internal DrawEventArgs(DisplayPipeline display, RhinoDoc doc) { Display = display; RhinoDoc = doc; }
	public DisplayPipeline Display { get; }
	public RhinoDoc RhinoDoc { get; }
}

public partial class CalculateBoundingBoxEventArgs : DrawEventArgs
{
	internal CalculateBoundingBoxEventArgs(DisplayPipeline display, RhinoDoc doc) : base(display, doc) { }
	public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;
	public void IncludeBoundingBox(BoundingBox box) => BoundingBox = BoundingBox.Union(BoundingBox, box);
}

public partial class CullObjectEventArgs : DrawEventArgs
{
	internal CullObjectEventArgs(DisplayPipeline display, RhinoDoc doc, RhinoObject rhinoObject) : base(display, doc) => RhinoObject = rhinoObject;
	public RhinoObject RhinoObject { get; }
	public bool CullObject { get; set; }
}

public partial class DrawObjectEventArgs : DrawEventArgs
{
	internal DrawObjectEventArgs(DisplayPipeline display, RhinoDoc doc, RhinoObject rhinoObject) : base(display, doc) => RhinoObject = rhinoObject;
	public RhinoObject RhinoObject { get; }
	public bool DrawObject { get; set; } = true;
}

public enum PointStyle { RoundActivePoint = 5 }

public enum CoordinateSystem { Screen = 3 }

/// <summary>A material to draw with; there is no screen, so its colour is not kept.</summary>
public partial class DisplayMaterial
{
	public DisplayMaterial(Color diffuse) { }
	public DisplayMaterial(Color diffuse, double transparency) => Transparency = transparency;
	public double Transparency { get; set; }
}

public partial class DisplayPen
{
	public Color Color { get; set; }
	public float Thickness { get; set; } = 1;
	public CoordinateSystem ThicknessSpace { get; set; }
}

public partial class DisplayPipelineAttributes
{
	public bool UseCustomObjectColor { get; set; }
	public Color ObjectColor { get; set; }
	public bool ShadingEnabled { get; set; }
	public MeshDisplayAttributes MeshSpecificAttributes { get; } = new();

	public class MeshDisplayAttributes
	{
		public bool ShowMeshWires { get; set; }
	}
}

/// <summary>The drawing of one view; there is no screen, so each draw call draws nothing.</summary>
public partial class DisplayPipeline
{
	public DisplayPipelineAttributes DisplayPipelineAttributes { get; internal set; } = new();
	/// <summary>True while the view is being rotated or panned; the stand-in only draws still frames.</summary>
	public bool IsDynamicDisplay => false;

	public void DrawPoint(Point3d point, Color color) { }
	public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
	public void DrawPointCloud(PointCloud cloud, float size, Color color) { }
	public void DrawCurve(Curve curve, Color color, int thickness) { }
	public void DrawCurve(Curve curve, DisplayPen pen) { }
	public void DrawBrepWires(Brep brep, Color color, int wireDensity) { }
	public void DrawBrepShaded(Brep brep, DisplayMaterial material) { }
	public void DrawExtrusionWires(Extrusion extrusion, Color color, int wireDensity) { }
	public void DrawSurface(Surface surface, Color wireColor, int wireDensity) { }
	public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) { }
	public void DrawMeshWires(Mesh mesh, Color color) { }
	public void DrawSubDShaded(SubD subd, DisplayMaterial material) { }
	public void DrawSubDWires(SubD subd, Color color, float thickness) { }
	public void DrawHatch(Hatch hatch, Color hatchColor, Color boundaryColor) { }
	public void DrawText(TextEntity text, Color color) { }
	public void DrawAnnotation(AnnotationBase annotation, Color color) { }
}

public partial class RhinoViewport
{
	private readonly RhinoView _view;
	internal RhinoViewport(RhinoView view) => _view = view;

	/// <summary>Zooms to the box of the selected objects (there is no camera to move); false when nothing is selected.</summary>
	public bool ZoomExtentsSelected()
	{
		var box = BoundingBox.Empty;
		foreach (var item in _view.Document.Objects.GetSelectedObjects(false, false))
			if (item.Geometry != null) box.Union(item.Geometry.GetBoundingBox(true));
		return box.IsValid;
	}
}

public partial class RhinoView
{
	internal RhinoView(RhinoDoc document)
	{
		Document = document;
		ActiveViewport = new RhinoViewport(this);
	}

	public RhinoDoc Document { get; }
	public RhinoViewport ActiveViewport { get; }
	public DisplayPipeline DisplayPipeline { get; } = new();
	/// <summary>
	/// This is always a fixed 1280 by 800 rectangle at the origin, whereas Rhino gives the view's
	/// actual position and size on screen.
	/// </summary>
	public Rectangle ScreenRectangle => new(0, 0, 1280, 800);

	public void Redraw() => DisplayConduit.DrawFrame(this);
}
