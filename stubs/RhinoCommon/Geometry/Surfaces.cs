// Stand-in for Rhino's RhinoCommon SDK: breps, surfaces, extrusions, meshes and SubDs. The plug-in
// recognises, draws and outlines these, but nothing here makes one: each is only the geometry's
// points, so a brep has no edge curves of its own and a mesh no faces.
using Rhino.DocObjects;

namespace Rhino.Geometry;

public partial class Brep : GeometryBase
{
	public override ObjectType ObjectType => ObjectType.Brep;
	public BrepEdge[] Edges => Array.Empty<BrepEdge>();
}

public partial class BrepEdge : Curve
{
}

public partial class Surface : GeometryBase
{
	public override ObjectType ObjectType => ObjectType.Surface;
	/// <summary>A brep of the same points.</summary>
	public Brep ToBrep() => new() { Points = new List<Point3d>(Points) };
}

public partial class Extrusion : Surface
{
	public override ObjectType ObjectType => ObjectType.Extrusion;
}

public partial class Mesh : GeometryBase
{
	public override ObjectType ObjectType => ObjectType.Mesh;
	/// <summary>The outlines of the edges only one face uses; null, as the mesh has no faces.</summary>
	public Polyline[] GetNakedEdges() => null;
}

public partial class SubD : GeometryBase
{
	public override ObjectType ObjectType => ObjectType.SubD;
}
