// Stand-in for Rhino's RhinoCommon SDK: points and vectors, with real arithmetic.
using System.Globalization;

namespace Rhino.Geometry;

internal static class Unset
{
	internal const double Value = -1.23432101234321e+308;
	internal static bool IsValid(double value) => value != Value && !double.IsNaN(value) && !double.IsInfinity(value);
	internal static string Format(params double[] values) =>
		string.Join(",", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
}

public struct Point3d : IEquatable<Point3d>
{
	public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

	public double X { get; set; }
	public double Y { get; set; }
	public double Z { get; set; }

	public static Point3d Origin => new(0, 0, 0);
	public static Point3d Unset => new(Geometry.Unset.Value, Geometry.Unset.Value, Geometry.Unset.Value);
	public bool IsValid => Geometry.Unset.IsValid(X) && Geometry.Unset.IsValid(Y) && Geometry.Unset.IsValid(Z);

	public double DistanceTo(Point3d other) => (this - other).Length;

	public void Transform(Transform xform) => this = xform * this;

	public static Point3d operator +(Point3d point, Vector3d vector) => new(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
	public static Point3d operator +(Point3d a, Point3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static Point3d operator -(Point3d point, Vector3d vector) => new(point.X - vector.X, point.Y - vector.Y, point.Z - vector.Z);
	public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static Point3d operator *(Point3d point, double t) => new(point.X * t, point.Y * t, point.Z * t);
	public static Point3d operator /(Point3d point, double t) => new(point.X / t, point.Y / t, point.Z / t);
	public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
	public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);

	public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;
	public override bool Equals(object obj) => obj is Point3d other && Equals(other);
	public override int GetHashCode() => (X, Y, Z).GetHashCode();
	public override string ToString() => Geometry.Unset.Format(X, Y, Z);
}

public struct Point2d : IEquatable<Point2d>
{
	public Point2d(double x, double y) { X = x; Y = y; }
	public double X { get; set; }
	public double Y { get; set; }
	public bool Equals(Point2d other) => X == other.X && Y == other.Y;
	public override bool Equals(object obj) => obj is Point2d other && Equals(other);
	public override int GetHashCode() => (X, Y).GetHashCode();
	public override string ToString() => Unset.Format(X, Y);
}

public struct Point4d : IEquatable<Point4d>
{
	public Point4d(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }
	public double X { get; set; }
	public double Y { get; set; }
	public double Z { get; set; }
	public double W { get; set; }
	public bool Equals(Point4d other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
	public override bool Equals(object obj) => obj is Point4d other && Equals(other);
	public override int GetHashCode() => (X, Y, Z, W).GetHashCode();
	public override string ToString() => Unset.Format(X, Y, Z, W);
}

public struct Vector2d : IEquatable<Vector2d>
{
	public Vector2d(double x, double y) { X = x; Y = y; }
	public double X { get; set; }
	public double Y { get; set; }
	public double Length => Math.Sqrt(X * X + Y * Y);
	public bool Equals(Vector2d other) => X == other.X && Y == other.Y;
	public override bool Equals(object obj) => obj is Vector2d other && Equals(other);
	public override int GetHashCode() => (X, Y).GetHashCode();
	public override string ToString() => Unset.Format(X, Y);
}

public struct Vector3d : IEquatable<Vector3d>
{
	public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

	public double X { get; set; }
	public double Y { get; set; }
	public double Z { get; set; }

	public static Vector3d Zero => new(0, 0, 0);
	public static Vector3d XAxis => new(1, 0, 0);
	public static Vector3d YAxis => new(0, 1, 0);
	public static Vector3d ZAxis => new(0, 0, 1);

	public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
	public bool IsValid => Unset.IsValid(X) && Unset.IsValid(Y) && Unset.IsValid(Z);

	public bool Unitize()
	{
		var length = Length;
		if (length == 0 || !IsValid) return false;
		this = this / length;
		return true;
	}

	public void Transform(Transform xform) => this = xform * this;

	public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
		new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

	public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
	public static Vector3d operator *(Vector3d a, double t) => new(a.X * t, a.Y * t, a.Z * t);
	public static Vector3d operator *(double t, Vector3d a) => a * t;
	public static Vector3d operator /(Vector3d a, double t) => new(a.X / t, a.Y / t, a.Z / t);
	/// <summary>The dot product.</summary>
	public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
	public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
	public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);

	public bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;
	public override bool Equals(object obj) => obj is Vector3d other && Equals(other);
	public override int GetHashCode() => (X, Y, Z).GetHashCode();
	public override string ToString() => Unset.Format(X, Y, Z);
}
