// Stand-in for Rhino's RhinoCommon SDK: a 4x4 transformation matrix with real arithmetic.
namespace Rhino.Geometry;

public struct Transform : IEquatable<Transform>
{
	private readonly double[] _m; // row-major 4x4; null stands for the zero matrix

	private Transform(double[] m) => _m = m;

	/// <summary>
	/// Read-only in this stub, while RhinoCommon's Transform indexer can also set an element.
	/// </summary>
	public double this[int row, int column] => _m == null ? 0 : _m[row * 4 + column];

	public static Transform Identity => new(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

	public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

	public static Transform Translation(double dx, double dy, double dz) =>
		new(new double[] { 1, 0, 0, dx, 0, 1, 0, dy, 0, 0, 1, dz, 0, 0, 0, 1 });

	public static Transform operator *(Transform a, Transform b)
	{
		var m = new double[16];
		for (var i = 0; i < 4; i++)
			for (var j = 0; j < 4; j++)
			{
				double sum = 0;
				for (var k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
				m[i * 4 + j] = sum;
			}
		return new Transform(m);
	}

	public static Point3d operator *(Transform m, Point3d p)
	{
		var w = m[3, 0] * p.X + m[3, 1] * p.Y + m[3, 2] * p.Z + m[3, 3];
		if (w == 0) w = 1;
		return new Point3d(
			(m[0, 0] * p.X + m[0, 1] * p.Y + m[0, 2] * p.Z + m[0, 3]) / w,
			(m[1, 0] * p.X + m[1, 1] * p.Y + m[1, 2] * p.Z + m[1, 3]) / w,
			(m[2, 0] * p.X + m[2, 1] * p.Y + m[2, 2] * p.Z + m[2, 3]) / w);
	}

	public static bool operator ==(Transform a, Transform b) => a.Equals(b);
	public static bool operator !=(Transform a, Transform b) => !a.Equals(b);

	public bool Equals(Transform other)
	{
		for (var i = 0; i < 16; i++)
			if (this[i / 4, i % 4] != other[i / 4, i % 4]) return false;
		return true;
	}

	public override bool Equals(object obj) => obj is Transform other && Equals(other);

	public override int GetHashCode()
	{
		var hash = 17;
		for (var i = 0; i < 16; i++) hash = hash * 31 + this[i / 4, i % 4].GetHashCode();
		return hash;
	}

	public override string ToString()
	{
		var m = this;
		return string.Join(";", Enumerable.Range(0, 4).Select(r => Unset.Format(m[r, 0], m[r, 1], m[r, 2], m[r, 3])));
	}
}
