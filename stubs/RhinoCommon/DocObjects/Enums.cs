// Stand-in for Rhino's RhinoCommon SDK: the enumerations of object kinds and attribute sources.
namespace Rhino.DocObjects;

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
public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
public enum ObjectLinetypeSource { LinetypeFromLayer = 0, LinetypeFromObject = 1, LinetypeFromParent = 3 }
public enum ObjectPlotColorSource { PlotColorFromLayer = 0, PlotColorFromObject = 1, PlotColorFromDisplay = 2, PlotColorFromParent = 3 }
public enum ObjectPlotWeightSource { PlotWeightFromLayer = 0, PlotWeightFromObject = 1, PlotWeightFromParent = 3 }
public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }
public enum ObjectDecoration { None = 0, StartArrowhead = 8, EndArrowhead = 16, BothArrowhead = 24 }
public enum ActiveSpace { None = 0, ModelSpace = 1, PageSpace = 2 }
public enum ClippingPlaneLabelStyle { Default = 0, None = 1, Label = 2 }
public enum ModelComponentType { Unset = 0, Material = 2, LinePattern = 3, Layer = 4, Group = 5, DimStyle = 7, InstanceDefinition = 9, ModelGeometry = 10 }
