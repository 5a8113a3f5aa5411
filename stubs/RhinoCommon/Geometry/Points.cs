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

public struct Point3d
{
	public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

	public double X { get; set; }
	public double Y { get; set; }
	public double Z { get; set; }

	public static Point3d Origin => new(0, 0, 0);
	public static Point3d Unset => new(Geometry.Unset.Value, Geometry.Unset.Value, Geometry.Unset.Value);
	public bool IsValid => Geometry.Unset.IsValid(X) && Geometry.Unset.IsValid(Y) && Geometry.Unset.IsValid(Z);

	public double DistanceTo(Point3d other) => (this - other).Length;

	public static Point3d operator +(Point3d point, Vector3d vector) => new(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
	public static Point3d operator -(Point3d point, Vector3d vector) => new(point.X - vector.X, point.Y - vector.Y, point.Z - vector.Z);
	public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

	public override string ToString() => Geometry.Unset.Format(X, Y, Z);
}

public struct Point2d
{
	public double X { get; set; }
	public double Y { get; set; }
	public override string ToString() => Unset.Format(X, Y);
}

public struct Point4d
{
	public double X { get; set; }
	public double Y { get; set; }
	public double Z { get; set; }
	public double W { get; set; }
	public override string ToString() => Unset.Format(X, Y, Z, W);
}

public struct Vector2d
{
	public double X { get; set; }
	public double Y { get; set; }
	public override string ToString() => Unset.Format(X, Y);
}

public struct Vector3d
{
	public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

	public double X { get; set; }
	public double Y { get; set; }
	public double Z { get; set; }

	public static Vector3d XAxis => new(1, 0, 0);
	public static Vector3d YAxis => new(0, 1, 0);

	public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
	public bool IsValid => Unset.IsValid(X) && Unset.IsValid(Y) && Unset.IsValid(Z);

	public bool Unitize()
	{
		var length = Length;
		if (length == 0 || !IsValid) return false;
		this = this / length;
		return true;
	}

	public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
		new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

	public static Vector3d operator *(Vector3d a, double t) => new(a.X * t, a.Y * t, a.Z * t);
	public static Vector3d operator /(Vector3d a, double t) => new(a.X / t, a.Y / t, a.Z / t);

	public override string ToString() => Unset.Format(X, Y, Z);
}
