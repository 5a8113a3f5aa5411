// Stand-in for Rhino's RhinoCommon SDK: curves (polyline, circle) and their copies.
using Rhino.DocObjects;

namespace Rhino.Geometry;

public abstract partial class Curve : GeometryBase
{
	public override ObjectType ObjectType => ObjectType.Curve;
	public virtual Curve DuplicateCurve() => (Curve)Duplicate();
}

public partial class PolylineCurve : Curve
{
	public PolylineCurve(IEnumerable<Point3d> points) => Points.AddRange(points);
	public override bool IsValid => Points.Count >= 2 && base.IsValid;
}

/// <summary>A circle; its plane and radius are the defining numbers.</summary>
public partial class ArcCurve : Curve
{
	/// <summary>
	/// Only full circles are held here, while RhinoCommon's ArcCurve also holds arcs.
	/// </summary>
	private Circle _circle;

	public ArcCurve(Circle circle) => _circle = circle;

	public override bool IsValid => _circle.IsValid;
	public override BoundingBox GetBoundingBox(bool accurate) => _circle.BoundingBox;

	public override bool Transform(Transform xform) => _circle.Transform(xform);

	internal override IEnumerable<double> Data
	{
		get
		{
			var plane = _circle.Plane;
			return new[]
			{
				plane.Origin.X, plane.Origin.Y, plane.Origin.Z, plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z,
				plane.YAxis.X, plane.YAxis.Y, plane.YAxis.Z, _circle.Radius,
			};
		}
	}
}
