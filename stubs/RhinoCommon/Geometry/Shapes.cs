// Stand-in for Rhino's RhinoCommon SDK: the value shapes (interval, line, plane, circle, arc, sphere, box, polyline).
namespace Rhino.Geometry;

public struct Interval : IEquatable<Interval>
{
	public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
	public double T0 { get; set; }
	public double T1 { get; set; }
	public double Min => Math.Min(T0, T1);
	public double Max => Math.Max(T0, T1);
	public double Length => T1 - T0;
	public bool Equals(Interval other) => T0 == other.T0 && T1 == other.T1;
	public static bool operator ==(Interval a, Interval b) => a.Equals(b);
	public static bool operator !=(Interval a, Interval b) => !a.Equals(b);
	public override bool Equals(object obj) => obj is Interval other && Equals(other);
	public override int GetHashCode() => (T0, T1).GetHashCode();
	public override string ToString() => Unset.Format(T0, T1);
}

public struct Line : IEquatable<Line>
{
	public Line(Point3d from, Point3d to) { From = from; To = to; }
	public Point3d From { get; set; }
	public Point3d To { get; set; }
	public double Length => From.DistanceTo(To);
	public bool IsValid => From.IsValid && To.IsValid && From != To;
	public BoundingBox BoundingBox => new(new[] { From, To });
	public bool Transform(Transform xform) { From = xform * From; To = xform * To; return true; }
	public bool Equals(Line other) => From == other.From && To == other.To;
	public static bool operator ==(Line a, Line b) => a.Equals(b);
	public static bool operator !=(Line a, Line b) => !a.Equals(b);
	public override bool Equals(object obj) => obj is Line other && Equals(other);
	public override int GetHashCode() => (From, To).GetHashCode();
	public override string ToString() => From + "," + To;
}

public struct Plane : IEquatable<Plane>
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

	public bool IsValid => Origin.IsValid && XAxis.Length > 0 && YAxis.Length > 0 && ZAxis.Length > 0;

	public bool Transform(Transform xform)
	{
		var origin = xform * Origin;
		this = new Plane(origin, xform * (Origin + XAxis) - origin, xform * (Origin + YAxis) - origin);
		return true;
	}

	public bool Equals(Plane other) => Origin == other.Origin && XAxis == other.XAxis && YAxis == other.YAxis && ZAxis == other.ZAxis;
	public static bool operator ==(Plane a, Plane b) => a.Equals(b);
	public static bool operator !=(Plane a, Plane b) => !a.Equals(b);
	public override bool Equals(object obj) => obj is Plane other && Equals(other);
	public override int GetHashCode() => (Origin, XAxis, YAxis).GetHashCode();
	public override string ToString() => $"Origin={Origin} XAxis={XAxis} YAxis={YAxis} ZAxis={ZAxis}";
}

public struct Circle : IEquatable<Circle>
{
	public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
	public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), radius) { }

	public Plane Plane { get; set; }
	public double Radius { get; set; }
	public Point3d Center => Plane.Origin;
	public bool IsValid => Plane.IsValid && Radius > 0;

	public Point3d PointAt(double t) => Plane.Origin + Plane.XAxis * (Radius * Math.Cos(t)) + Plane.YAxis * (Radius * Math.Sin(t));

	public BoundingBox BoundingBox => ArcBox(Plane, Radius);

	/// <summary>The exact box of a full circle: along each world axis the circle reaches radius * |projection of the plane|.</summary>
	internal static BoundingBox ArcBox(Plane plane, double radius)
	{
		double Reach(double x, double y) => radius * Math.Sqrt(x * x + y * y);
		var extent = new Vector3d(Reach(plane.XAxis.X, plane.YAxis.X), Reach(plane.XAxis.Y, plane.YAxis.Y), Reach(plane.XAxis.Z, plane.YAxis.Z));
		return new BoundingBox(plane.Origin - extent, plane.Origin + extent);
	}

	public bool Transform(Transform xform)
	{
		var rim = xform * PointAt(0);
		var plane = Plane;
		plane.Transform(xform);
		Plane = plane;
		Radius = plane.Origin.DistanceTo(rim);
		return true;
	}

	public bool Equals(Circle other) => Plane == other.Plane && Radius == other.Radius;
	public static bool operator ==(Circle a, Circle b) => a.Equals(b);
	public static bool operator !=(Circle a, Circle b) => !a.Equals(b);
	public override bool Equals(object obj) => obj is Circle other && Equals(other);
	public override int GetHashCode() => (Plane, Radius).GetHashCode();
	public override string ToString() => $"Plane={Plane} Radius={Unset.Format(Radius)}";
}

public struct Arc : IEquatable<Arc>
{
	public Arc(Plane plane, double radius, double angleRadians) { Plane = plane; Radius = radius; AngleDomain = new Interval(0, angleRadians); }
	public Arc(Circle circle, double angleRadians) : this(circle.Plane, circle.Radius, angleRadians) { }

	public Plane Plane { get; set; }
	public double Radius { get; set; }
	public Interval AngleDomain { get; set; }
	public double Angle => AngleDomain.Length;
	public bool IsValid => Plane.IsValid && Radius > 0 && AngleDomain.Length > 0 && AngleDomain.Length <= 2 * Math.PI;
	public Point3d StartPoint => PointAt(AngleDomain.T0);
	public Point3d EndPoint => PointAt(AngleDomain.T1);
	public Point3d PointAt(double t) => new Circle(Plane, Radius).PointAt(t);

	public BoundingBox BoundingBox
	{
		get
		{
			var box = new BoundingBox(new[] { StartPoint, EndPoint });
			// The extreme points of the circle along each world axis, kept when the arc passes them.
			foreach (var axis in new[] { Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis })
			{
				var peak = Math.Atan2(Plane.YAxis * axis, Plane.XAxis * axis);
				foreach (var angle in new[] { peak, peak + Math.PI })
					if (Contains(angle)) box.Union(PointAt(angle));
			}
			return box;
		}
	}

	private bool Contains(double angle)
	{
		var offset = (angle - AngleDomain.T0) % (2 * Math.PI);
		if (offset < 0) offset += 2 * Math.PI;
		return offset <= AngleDomain.Length;
	}

	public bool Equals(Arc other) => Plane == other.Plane && Radius == other.Radius && AngleDomain == other.AngleDomain;
	public static bool operator ==(Arc a, Arc b) => a.Equals(b);
	public static bool operator !=(Arc a, Arc b) => !a.Equals(b);
	public override bool Equals(object obj) => obj is Arc other && Equals(other);
	public override int GetHashCode() => (Plane, Radius, AngleDomain).GetHashCode();
	public override string ToString() => $"Plane={Plane} Radius={Unset.Format(Radius)} Angle={AngleDomain}";
}

public struct Sphere : IEquatable<Sphere>
{
	public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }
	public Point3d Center { get; set; }
	public double Radius { get; set; }
	public bool IsValid => Center.IsValid && Radius > 0;
	public BoundingBox BoundingBox => new(Center - new Vector3d(Radius, Radius, Radius), Center + new Vector3d(Radius, Radius, Radius));
	public bool Equals(Sphere other) => Center == other.Center && Radius == other.Radius;
	public static bool operator ==(Sphere a, Sphere b) => a.Equals(b);
	public static bool operator !=(Sphere a, Sphere b) => !a.Equals(b);
	public override bool Equals(object obj) => obj is Sphere other && Equals(other);
	public override int GetHashCode() => (Center, Radius).GetHashCode();
	public override string ToString() => $"Center={Center} Radius={Unset.Format(Radius)}";
}

public struct Box : IEquatable<Box>
{
	public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { Plane = basePlane; X = xSize; Y = ySize; Z = zSize; }
	public Box(BoundingBox bbox) : this(Plane.WorldXY, new Interval(bbox.Min.X, bbox.Max.X), new Interval(bbox.Min.Y, bbox.Max.Y), new Interval(bbox.Min.Z, bbox.Max.Z)) { }

	public Plane Plane { get; set; }
	public Interval X { get; set; }
	public Interval Y { get; set; }
	public Interval Z { get; set; }
	public bool IsValid => Plane.IsValid && X.Length != 0 && Y.Length != 0 && Z.Length != 0;

	public Point3d[] GetCorners()
	{
		var plane = Plane;
		Point3d At(double x, double y, double z) => plane.Origin + plane.XAxis * x + plane.YAxis * y + plane.ZAxis * z;
		return new[]
		{
			At(X.T0, Y.T0, Z.T0), At(X.T1, Y.T0, Z.T0), At(X.T1, Y.T1, Z.T0), At(X.T0, Y.T1, Z.T0),
			At(X.T0, Y.T0, Z.T1), At(X.T1, Y.T0, Z.T1), At(X.T1, Y.T1, Z.T1), At(X.T0, Y.T1, Z.T1),
		};
	}

	public BoundingBox BoundingBox => new(GetCorners());

	public bool Equals(Box other) => Plane == other.Plane && X == other.X && Y == other.Y && Z == other.Z;
	public static bool operator ==(Box a, Box b) => a.Equals(b);
	public static bool operator !=(Box a, Box b) => !a.Equals(b);
	public override bool Equals(object obj) => obj is Box other && Equals(other);
	public override int GetHashCode() => (Plane, X, Y, Z).GetHashCode();
	public override string ToString() => $"Plane={Plane} X={X} Y={Y} Z={Z}";
}

/// <summary>An ordered list of points.</summary>
public partial class Polyline : List<Point3d>
{
	public Polyline() { }
	public Polyline(IEnumerable<Point3d> collection) : base(collection) { }
}
