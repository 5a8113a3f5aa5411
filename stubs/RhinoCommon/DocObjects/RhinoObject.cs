// Stand-in for Rhino's RhinoCommon SDK: a document object (geometry + attributes) and references to it.
using Rhino.Geometry;

namespace Rhino.DocObjects;

public partial class RhinoObject
{
	private static uint s_lastSerial;
	private static readonly Dictionary<uint, WeakReference<RhinoObject>> s_bySerial = new();
	private bool _selected;

	internal RhinoObject(RhinoDoc document, GeometryBase geometry, ObjectAttributes attributes)
	{
		Document = document;
		Geometry = geometry;
		Attributes = attributes;
		if (geometry != null) geometry.IsDocumentControlled = true;
		lock (s_bySerial)
		{
			RuntimeSerialNumber = ++s_lastSerial;
			s_bySerial[RuntimeSerialNumber] = new WeakReference<RhinoObject>(this);
		}
	}

	public Guid Id => Attributes.ObjectId;
	public uint RuntimeSerialNumber { get; }
	public RhinoDoc Document { get; }
	public GeometryBase Geometry { get; }
	public ObjectAttributes Attributes { get; internal set; }
	public bool IsDeleted { get; internal set; }
	public bool IsReference => false;
	public bool IsInstanceDefinitionGeometry => Attributes.Mode == ObjectMode.InstanceDefinitionObject;
	public ObjectType ObjectType => Geometry?.ObjectType ?? ObjectType.None;
	public bool Visible => !IsDeleted && Attributes.Visible && Attributes.Mode != ObjectMode.Hidden;
	public bool IsSelectable => Visible && Attributes.Mode == ObjectMode.Normal;

	public static RhinoObject FromRuntimeSerialNumber(uint serialNumber)
	{
		lock (s_bySerial)
			return s_bySerial.TryGetValue(serialNumber, out var reference) && reference.TryGetTarget(out var found) ? found : null;
	}

	/// <summary>0 when not selected, 1 when selected (the stand-in's geometry has no selectable parts).</summary>
	public int IsSelected(bool checkSubObjects) => _selected ? 1 : 0;

	/// <summary>Selects or deselects the object, raising the document's selection events; returns the number changed.</summary>
	public int Select(bool on) => Select(on, true);

	public int Select(bool on, bool syncHighlight)
	{
		if (on == _selected || on && !IsSelectable) return 0;
		_selected = on;
		Document?.RaiseSelection(on, new[] { this });
		return 1;
	}

	/// <summary>The stand-in has no screen to show a highlight on.</summary>
	public bool Highlight(bool enable) => true;

	/// <summary>Selects one part of the geometry (an edge, a vertex...); 0, as the stand-in's geometry has no parts.</summary>
	public int SelectSubObject(ComponentIndex componentIndex, bool select, bool syncHighlight, bool persistentSelect) => 0;

	internal void ClearSelection() => _selected = false;
}

/// <summary>A reference to a document object, or to one part of it.</summary>
public partial class ObjRef : IDisposable
{
	private readonly RhinoDoc _document;

	public ObjRef(RhinoDoc doc, Guid id) : this(doc, id, ComponentIndex.Unset) { }

	public ObjRef(RhinoDoc doc, Guid id, ComponentIndex ci)
	{
		_document = doc;
		ObjectId = id;
		GeometryComponentIndex = ci;
	}

	public Guid ObjectId { get; }
	public ComponentIndex GeometryComponentIndex { get; }

	public RhinoObject Object() => _document?.Objects.FindId(ObjectId);

	/// <summary>The object's geometry (the stand-in's geometry has no parts to refer to).</summary>
	public GeometryBase Geometry() => Object()?.Geometry;

	public void Dispose() { }
}

public partial class ObjectEnumeratorSettings
{
	public bool NormalObjects { get; set; } = true;
	public bool LockedObjects { get; set; } = true;
	public bool HiddenObjects { get; set; }
	public bool ActiveObjects { get; set; } = true;
	public bool ReferenceObjects { get; set; } = true;
	public bool DeletedObjects { get; set; }
	public bool IdefObjects { get; set; }
	public bool IncludeLights { get; set; }
	public bool IncludeGrips { get; set; }
	public bool IncludePhantoms { get; set; }

	internal bool Accepts(RhinoObject item)
	{
		if (item.IsDeleted && !DeletedObjects) return false;
		if (item.IsInstanceDefinitionGeometry) return IdefObjects;
		if (item.IsReference ? !ReferenceObjects : !ActiveObjects) return false;
		return item.Attributes.Mode switch
		{
			ObjectMode.Hidden => HiddenObjects,
			ObjectMode.Locked => LockedObjects,
			_ => NormalObjects && (item.Attributes.Visible || HiddenObjects),
		};
	}
}
