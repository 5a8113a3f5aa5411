// Stand-in for Rhino's RhinoCommon SDK: the named components of a document (layers, groups, block definitions).
namespace Rhino.DocObjects;

public abstract partial class ModelComponent
{
	public Guid Id { get; internal set; } = Guid.NewGuid();
	public string Name { get; set; }
	public int Index { get; internal set; }
	public bool IsDeleted { get; internal set; }
	public abstract ModelComponentType ComponentType { get; }
}

public partial class Layer : ModelComponent
{
	public string FullPath => Name;
	public override ModelComponentType ComponentType => ModelComponentType.Layer;
}

public partial class Group : ModelComponent
{
	public override ModelComponentType ComponentType => ModelComponentType.Group;
}

public partial class InstanceDefinition : ModelComponent
{
	public override ModelComponentType ComponentType => ModelComponentType.InstanceDefinition;
	/// <summary>The objects the block is made of: none, as nothing here adds one to a definition.</summary>
	public RhinoObject[] GetObjects() => Array.Empty<RhinoObject>();
}
