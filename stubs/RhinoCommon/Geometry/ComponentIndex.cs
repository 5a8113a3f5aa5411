// Stand-in for Rhino's RhinoCommon SDK: indexes of the parts of a geometry (an edge, a vertex...).
namespace Rhino.Geometry;

public enum ComponentIndexType
{
	InvalidType = -1,
	NoType = 0,
	BrepVertex = 1,
	BrepEdge = 2,
	BrepFace = 3,
	MeshVertex = 11,
	MeshFace = 13,
	PolycurveSegment = 21,
	PointCloudPoint = 22,
}

public struct ComponentIndex : IEquatable<ComponentIndex>
{
	public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }

	public ComponentIndexType ComponentIndexType { get; }
	public int Index { get; }

	public static ComponentIndex Unset => new(ComponentIndexType.InvalidType, -1);

	public bool IsUnset() => ComponentIndexType == ComponentIndexType.InvalidType && Index == -1;

	public bool Equals(ComponentIndex other) => ComponentIndexType == other.ComponentIndexType && Index == other.Index;
	public override bool Equals(object obj) => obj is ComponentIndex other && Equals(other);
	public override int GetHashCode() => ((int)ComponentIndexType, Index).GetHashCode();
	public static bool operator ==(ComponentIndex a, ComponentIndex b) => a.Equals(b);
	public static bool operator !=(ComponentIndex a, ComponentIndex b) => !a.Equals(b);
	public override string ToString() => ComponentIndexType + ":" + Index;
}
