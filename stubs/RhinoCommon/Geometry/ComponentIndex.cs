// Stand-in for Rhino's RhinoCommon SDK: indexes of the parts of a geometry (an edge, a vertex...).
namespace Rhino.Geometry;

/// <summary>The kinds of parts; the plug-in reads them by name from reference links.</summary>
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

public struct ComponentIndex
{
	public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }

	public ComponentIndexType ComponentIndexType { get; }
	public int Index { get; }

	public static ComponentIndex Unset => new(ComponentIndexType.InvalidType, -1);

	public bool IsUnset() => ComponentIndexType == ComponentIndexType.InvalidType && Index == -1;

	public override string ToString() => ComponentIndexType + ":" + Index;
}
