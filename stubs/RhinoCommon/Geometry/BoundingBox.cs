// Stand-in for Rhino's RhinoCommon SDK: axis-aligned bounding boxes.
namespace Rhino.Geometry;

public struct BoundingBox
{
	public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

	public BoundingBox(IEnumerable<Point3d> points) : this(Point3d.Unset, Point3d.Unset)
	{
		foreach (var point in points) Union(point);
	}

	public Point3d Min { get; set; }
	public Point3d Max { get; set; }

	/// <summary>
	/// RhinoCommon's Empty box runs from (1,0,0) to (-1,0,0), not between unset points.
	/// </summary>
	public static BoundingBox Empty => new(Point3d.Unset, Point3d.Unset);

	public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

	public void Union(Point3d point)
	{
		if (!point.IsValid) return;
		if (!IsValid) { Min = point; Max = point; return; }
		Min = new Point3d(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
		Max = new Point3d(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
	}

	public void Union(BoundingBox other)
	{
		if (!other.IsValid) return;
		Union(other.Min);
		Union(other.Max);
	}

	public static BoundingBox Union(BoundingBox a, BoundingBox b)
	{
		a.Union(b);
		return a;
	}

	public override string ToString() => Min + " - " + Max;
}
