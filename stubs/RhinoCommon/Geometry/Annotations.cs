// Stand-in for Rhino's RhinoCommon SDK: annotations, hatches and block instance geometry, which
// the plug-in recognises and draws; nothing here makes one.
using Rhino.DocObjects;

namespace Rhino.Geometry;

public abstract partial class AnnotationBase : GeometryBase
{
	public override ObjectType ObjectType => ObjectType.Annotation;
}

public partial class TextEntity : AnnotationBase
{
}

public partial class Hatch : GeometryBase
{
	public override ObjectType ObjectType => ObjectType.Hatch;
}

/// <summary>A placement of a block definition.</summary>
public partial class InstanceReferenceGeometry : GeometryBase
{
	public Guid ParentIdefId { get; }
	public Transform Xform { get; }
	public override ObjectType ObjectType => ObjectType.InstanceReference;
}
