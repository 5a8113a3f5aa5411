// Stand-in for Rhino's RhinoCommon SDK: the enumerations of object kinds and attribute sources.
namespace Rhino.DocObjects;

/// <summary>
/// Only some of RhinoCommon's members exist here; Rhino also has Light, TextDot and Detail kinds.
/// </summary>
[Flags]
public enum ObjectType : uint
{
	None = 0,
	Point = 1,
	PointSet = 2,
	Curve = 4,
	Surface = 8,
	Brep = 0x10,
	Mesh = 0x20,
	Annotation = 0x200,
	InstanceReference = 0x1000,
	Grip = 0x20000,
	Hatch = 0x10000,
	Extrusion = 0x40000000,
	SubD = 0x1000000,
}

public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2, InstanceDefinitionObject = 3 }
public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1 }
public enum ObjectLinetypeSource { LinetypeFromLayer = 0 }
public enum ObjectPlotColorSource { PlotColorFromLayer = 0 }
public enum ObjectPlotWeightSource { PlotWeightFromLayer = 0 }
public enum ObjectMaterialSource { MaterialFromLayer = 0 }
public enum ObjectDecoration { None = 0 }
public enum ActiveSpace { ModelSpace = 1 }
public enum ClippingPlaneLabelStyle { Default = 0 }
public enum ModelComponentType { Material = 2, LinePattern = 3, Layer = 4, Group = 5, DimStyle = 7, InstanceDefinition = 9 }
