// Stand-in for Rhino's RhinoCommon SDK: the geometry base class. Each geometry keeps the points
// that define it, so boxes, transforms, copies and comparisons are real arithmetic on them.
using Rhino.DocObjects;

namespace Rhino.Geometry;

public abstract partial class GeometryBase : IDisposable
{
	internal List<Point3d> Points = new();

	public abstract ObjectType ObjectType { get; }

	public virtual bool IsValid => Points.Count > 0 && Points.All(p => p.IsValid);

	/// <summary>True for the geometry that a document object owns.</summary>
	public bool IsDocumentControlled { get; internal set; }

	public virtual BoundingBox GetBoundingBox(bool accurate) => new(Points);

	public virtual bool Transform(Transform xform)
	{
		for (var i = 0; i < Points.Count; i++) Points[i] = xform * Points[i];
		return true;
	}

	public GeometryBase Duplicate()
	{
		var copy = (GeometryBase)MemberwiseClone();
		copy.Points = new List<Point3d>(Points);
		copy.IsDocumentControlled = false;
		return copy;
	}

	/// <summary>The numbers that define the geometry, for comparison and CRC.</summary>
	internal virtual IEnumerable<double> Data => Points.SelectMany(p => new[] { p.X, p.Y, p.Z });

	public uint DataCRC(uint currentRemainder)
	{
		var crc = ~currentRemainder;
		foreach (var value in Data.Prepend((double)ObjectType))
			foreach (var b in BitConverter.GetBytes(value))
			{
				crc ^= b;
				for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
			}
		return ~crc;
	}

	public static bool GeometryEquals(GeometryBase first, GeometryBase second) =>
		ReferenceEquals(first, second) ||
		first != null && second != null && first.GetType() == second.GetType() && first.Data.SequenceEqual(second.Data);

	public void Dispose() { }
}

public partial class Point : GeometryBase
{
	public Point(Point3d location) => Points.Add(location);
	public Point3d Location { get => Points[0]; set => Points[0] = value; }
	public override ObjectType ObjectType => ObjectType.Point;
}

public partial class PointCloud : GeometryBase
{
	public override ObjectType ObjectType => ObjectType.PointSet;
}
