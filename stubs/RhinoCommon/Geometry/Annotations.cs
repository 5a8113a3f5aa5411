// Stand-in for Rhino's RhinoCommon SDK: annotations, hatches and block instance geometry.
using Rhino.DocObjects;

namespace Rhino.Geometry;

public abstract partial class AnnotationBase : GeometryBase
{
	public override ObjectType ObjectType => ObjectType.Annotation;
	public string PlainText { get; set; } = "";
}

public partial class TextEntity : AnnotationBase
{
	public TextEntity(Point3d location, string text) { Points.Add(location); PlainText = text; }
}

/// <summary>A hatch kept as its boundary points.</summary>
public partial class Hatch : GeometryBase
{
	internal Hatch(IEnumerable<Point3d> boundary) => Points.AddRange(boundary);
	public override ObjectType ObjectType => ObjectType.Hatch;
}

/// <summary>A placement of a block definition.</summary>
public partial class InstanceReferenceGeometry : GeometryBase
{
	public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
	{
		ParentIdefId = instanceDefinitionId;
		Xform = transform;
		Points.Add(transform * Point3d.Origin);
	}

	public Guid ParentIdefId { get; }
	public Transform Xform { get; private set; }
	public override ObjectType ObjectType => ObjectType.InstanceReference;

	public override bool Transform(Transform xform)
	{
		Xform = xform * Xform;
		return base.Transform(xform);
	}

	internal override IEnumerable<double> Data => base.Data.Concat(Enumerable.Range(0, 16).Select(i => Xform[i / 4, i % 4]));
}
