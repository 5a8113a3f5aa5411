// Stand-in for Rhino's RhinoCommon SDK: curves (line, polyline, arc) and their copies.
using Rhino.DocObjects;

namespace Rhino.Geometry;

public abstract partial class Curve : GeometryBase
{
	public override ObjectType ObjectType => ObjectType.Curve;
	public virtual Curve DuplicateCurve() => (Curve)Duplicate();
}

public partial class LineCurve : Curve
{
	public LineCurve(Line line) { Points.Add(line.From); Points.Add(line.To); }
	public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
	public Line Line => new(Points[0], Points[1]);
	public override bool IsValid => base.IsValid && Line.IsValid;
}

public partial class PolylineCurve : Curve
{
	public PolylineCurve(IEnumerable<Point3d> points) => Points.AddRange(points);
	public override bool IsValid => Points.Count >= 2 && base.IsValid;
}

/// <summary>A circle or an arc; its plane, radius and angle are the defining numbers.</summary>
public partial class ArcCurve : Curve
{
	public ArcCurve(Circle circle) : this(new Arc(circle, 2 * Math.PI)) { }
	public ArcCurve(Arc arc) => Arc = arc;

	public Arc Arc { get; private set; }
	public bool IsCompleteCircle => Math.Abs(Arc.Angle - 2 * Math.PI) < 1e-12;
	public override bool IsValid => Arc.IsValid;

	public override BoundingBox GetBoundingBox(bool accurate) =>
		IsCompleteCircle ? Circle.ArcBox(Arc.Plane, Arc.Radius) : Arc.BoundingBox;

	public override bool Transform(Transform xform)
	{
		var circle = new Circle(Arc.Plane, Arc.Radius);
		circle.Transform(xform);
		Arc = new Arc(circle.Plane, circle.Radius, Arc.Angle) { AngleDomain = Arc.AngleDomain };
		return true;
	}

	internal override IEnumerable<double> Data
	{
		get
		{
			var plane = Arc.Plane;
			return new[]
			{
				plane.Origin.X, plane.Origin.Y, plane.Origin.Z, plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z,
				plane.YAxis.X, plane.YAxis.Y, plane.YAxis.Z, Arc.Radius, Arc.AngleDomain.T0, Arc.AngleDomain.T1,
			};
		}
	}
}
