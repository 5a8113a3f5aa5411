// Stand-in for Rhino's RhinoCommon SDK: breps, surfaces, extrusions, meshes and SubDs.
using Rhino.DocObjects;

namespace Rhino.Geometry;

/// <summary>A brep kept as its edge curves.</summary>
public partial class Brep : GeometryBase
{
	private List<Curve> _edges = new();

	internal Brep(IEnumerable<Curve> edges) => _edges.AddRange(edges);

	/// <summary>The twelve edges of a box.</summary>
	public static Brep CreateFromBox(BoundingBox box)
	{
		var c = box.GetCorners();
		if (c == null) return null;
		int[][] pairs = { new[] { 0, 1 }, new[] { 1, 2 }, new[] { 2, 3 }, new[] { 3, 0 }, new[] { 4, 5 }, new[] { 5, 6 }, new[] { 6, 7 }, new[] { 7, 4 }, new[] { 0, 4 }, new[] { 1, 5 }, new[] { 2, 6 }, new[] { 3, 7 } };
		return new Brep(pairs.Select(p => new LineCurve(c[p[0]], c[p[1]])));
	}

	public override ObjectType ObjectType => ObjectType.Brep;
	public BrepEdge[] Edges => _edges.Select((curve, index) => new BrepEdge(curve, index)).ToArray();
	public override bool IsValid => _edges.Count > 0 && _edges.All(e => e.IsValid);

	public override BoundingBox GetBoundingBox(bool accurate)
	{
		var box = BoundingBox.Empty;
		foreach (var edge in _edges) box.Union(edge.GetBoundingBox(accurate));
		return box;
	}

	public override bool Transform(Transform xform) => _edges.All(e => e.Transform(xform));
	internal override void CopyParts() => _edges = _edges.Select(e => e.DuplicateCurve()).ToList();
	internal override IEnumerable<double> Data => _edges.SelectMany(e => e.Data.Prepend(e.GetType().Name.Length));
}

/// <summary>An edge of a brep: a curve that knows its index.</summary>
public partial class BrepEdge : Curve
{
	private readonly Curve _curve;
	internal BrepEdge(Curve curve, int edgeIndex) { _curve = curve; EdgeIndex = edgeIndex; }
	public int EdgeIndex { get; }
	public override Curve DuplicateCurve() => _curve.DuplicateCurve();
	public override BoundingBox GetBoundingBox(bool accurate) => _curve.GetBoundingBox(accurate);
	public override bool Transform(Transform xform) => _curve.Transform(xform);
	public override bool IsValid => _curve.IsValid;
	internal override IEnumerable<double> Data => _curve.Data;
}

/// <summary>A surface kept as the closed outline of its points.</summary>
public partial class Surface : GeometryBase
{
	internal Surface(IEnumerable<Point3d> outline) => Points.AddRange(outline);
	public override ObjectType ObjectType => ObjectType.Surface;
	public Brep ToBrep() => new(new[] { new PolylineCurve(Points.Append(Points[0])) });
}

/// <summary>A profile outline swept along a direction.</summary>
public partial class Extrusion : Surface
{
	internal Extrusion(IEnumerable<Point3d> profile, Vector3d direction) : base(profile) => Points.AddRange(profile.Select(p => p + direction));
	public override ObjectType ObjectType => ObjectType.Extrusion;

	public new Brep ToBrep()
	{
		var half = Points.Count / 2;
		var bottom = Points.Take(half).ToList();
		var top = Points.Skip(half).ToList();
		var edges = new List<Curve> { new PolylineCurve(bottom.Append(bottom[0])), new PolylineCurve(top.Append(top[0])) };
		edges.AddRange(bottom.Select((p, i) => new LineCurve(p, top[i])));
		return new Brep(edges);
	}
}

public partial class Mesh : GeometryBase
{
	private List<int[]> _faces = new();

	public Mesh() { Vertices = new MeshVertexList(this); Faces = new MeshFaceList(this); }

	public override ObjectType ObjectType => ObjectType.Mesh;
	public MeshVertexList Vertices { get; private set; }
	public MeshFaceList Faces { get; private set; }
	public override bool IsValid => Points.Count > 0 && _faces.Count > 0 && _faces.All(f => f.All(i => i >= 0 && i < Points.Count));

	/// <summary>The outlines made of edges that only one face uses.</summary>
	public Polyline[] GetNakedEdges()
	{
		var uses = new Dictionary<(int, int), int>();
		var order = new List<(int, int)>();
		foreach (var face in _faces)
			for (var i = 0; i < face.Length; i++)
			{
				int a = face[i], b = face[(i + 1) % face.Length];
				var key = (Math.Min(a, b), Math.Max(a, b));
				if (!uses.ContainsKey(key)) { uses[key] = 0; order.Add((a, b)); }
				uses[key]++;
			}
		var naked = order.Where(e => uses[(Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2))] == 1).ToList();
		if (naked.Count == 0) return null;
		var outlines = new List<Polyline>();
		while (naked.Count > 0)
		{
			var chain = new List<int> { naked[0].Item1, naked[0].Item2 };
			naked.RemoveAt(0);
			for (var next = naked.FindIndex(e => e.Item1 == chain[chain.Count - 1]); next >= 0; next = naked.FindIndex(e => e.Item1 == chain[chain.Count - 1]))
			{
				chain.Add(naked[next].Item2);
				naked.RemoveAt(next);
			}
			outlines.Add(new Polyline(chain.Select(i => Points[i])));
		}
		return outlines.ToArray();
	}

	internal override void CopyParts()
	{
		_faces = _faces.Select(f => (int[])f.Clone()).ToList();
		Vertices = new MeshVertexList(this);
		Faces = new MeshFaceList(this);
	}

	internal override IEnumerable<double> Data => base.Data.Concat(_faces.SelectMany(f => f.Select(i => (double)i).Append(-1)));

	public sealed class MeshVertexList
	{
		private readonly Mesh _mesh;
		internal MeshVertexList(Mesh mesh) => _mesh = mesh;
		public int Count => _mesh.Points.Count;
		public Point3d this[int index] => _mesh.Points[index];
		public int Add(double x, double y, double z) { _mesh.Points.Add(new Point3d(x, y, z)); return Count - 1; }
	}

	public sealed class MeshFaceList
	{
		private readonly Mesh _mesh;
		internal MeshFaceList(Mesh mesh) => _mesh = mesh;
		public int Count => _mesh._faces.Count;
		public int AddFace(int vertex1, int vertex2, int vertex3) { _mesh._faces.Add(new[] { vertex1, vertex2, vertex3 }); return Count - 1; }
		public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) { _mesh._faces.Add(new[] { vertex1, vertex2, vertex3, vertex4 }); return Count - 1; }
	}
}

/// <summary>A subdivision object kept as its control points.</summary>
public partial class SubD : GeometryBase
{
	internal SubD(IEnumerable<Point3d> controlPoints) => Points.AddRange(controlPoints);
	public override ObjectType ObjectType => ObjectType.SubD;
}
