// Stand-in for Rhino's RhinoCommon SDK: the value shapes (interval, line, plane, circle, arc, sphere, box, polyline).
namespace Rhino.Geometry;

public struct Interval
{
	public double T0 { get; set; }
	public double T1 { get; set; }
	public override string ToString() => Unset.Format(T0, T1);
}

public struct Line
{
	public Point3d From { get; set; }
	public Point3d To { get; set; }
	public override string ToString() => From + "," + To;
}

public struct Plane
{
	public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
	{
		xDirection.Unitize();
		var z = Vector3d.CrossProduct(xDirection, yDirection);
		z.Unitize();
		var y = Vector3d.CrossProduct(z, xDirection);
		Origin = origin; XAxis = xDirection; YAxis = y; ZAxis = z;
	}

	public Point3d Origin { get; set; }
	public Vector3d XAxis { get; set; }
	public Vector3d YAxis { get; set; }
	public Vector3d ZAxis { get; set; }

	public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

	/// <summary>
	/// Checks only the origin and that each axis has nonzero length; RhinoCommon's Plane.IsValid
	/// also requires the three axes to form an orthonormal frame.
	/// </summary>
	public bool IsValid => Origin.IsValid && XAxis.Length > 0 && YAxis.Length > 0 && ZAxis.Length > 0;

	public bool Transform(Transform xform)
	{
		var origin = xform * Origin;
		this = new Plane(origin, xform * (Origin + XAxis) - origin, xform * (Origin + YAxis) - origin);
		return true;
	}

	public override string ToString() => $"Origin={Origin} XAxis={XAxis} YAxis={YAxis} ZAxis={ZAxis}";
}

public struct Circle
{
	public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
	public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), radius) { }

	public Plane Plane { get; set; }
	public double Radius { get; set; }
	public bool IsValid => Plane.IsValid && Radius > 0;

	/// <summary>The exact box: along each world axis the circle reaches radius * |projection of the plane|.</summary>
	public BoundingBox BoundingBox
	{
		get
		{
			var plane = Plane;
			var radius = Radius;
			double Reach(double x, double y) => radius * Math.Sqrt(x * x + y * y);
			var extent = new Vector3d(Reach(plane.XAxis.X, plane.YAxis.X), Reach(plane.XAxis.Y, plane.YAxis.Y), Reach(plane.XAxis.Z, plane.YAxis.Z));
			return new BoundingBox(plane.Origin - extent, plane.Origin + extent);
		}
	}

	public bool Transform(Transform xform)
	{
		var rim = xform * (Plane.Origin + Plane.XAxis * Radius);
		var plane = Plane;
		plane.Transform(xform);
		Plane = plane;
		Radius = plane.Origin.DistanceTo(rim);
		return true;
	}

	public override string ToString() => $"Plane={Plane} Radius={Unset.Format(Radius)}";
}

public struct Arc
{
	public Plane Plane { get; set; }
	public double Radius { get; set; }
	public Interval AngleDomain { get; set; }
	public override string ToString() => $"Plane={Plane} Radius={Unset.Format(Radius)} Angle={AngleDomain}";
}

public struct Sphere
{
	public Point3d Center { get; set; }
	public double Radius { get; set; }
	public override string ToString() => $"Center={Center} Radius={Unset.Format(Radius)}";
}

public struct Box
{
	public Plane Plane { get; set; }
	public Interval X { get; set; }
	public Interval Y { get; set; }
	public Interval Z { get; set; }
	public override string ToString() => $"Plane={Plane} X={X} Y={Y} Z={Z}";
}

/// <summary>An ordered list of points.</summary>
public partial class Polyline : List<Point3d>
{
}
