// Stand-in for Rhino's RhinoCommon SDK: the arguments of the document's object events.
namespace Rhino.DocObjects;

public partial class RhinoObjectEventArgs : EventArgs
{
	internal RhinoObjectEventArgs(RhinoObject rhinoObject) => TheObject = rhinoObject;
	public RhinoObject TheObject { get; }
	public Guid ObjectId => TheObject.Id;
}

public partial class RhinoReplaceObjectEventArgs : EventArgs
{
	internal RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject)
	{
		OldRhinoObject = oldObject;
		NewRhinoObject = newObject;
	}

	public RhinoDoc Document => NewRhinoObject.Document;
	public Guid ObjectId => NewRhinoObject.Id;
	public RhinoObject OldRhinoObject { get; }
	public RhinoObject NewRhinoObject { get; }
}

public partial class RhinoModifyObjectAttributesEventArgs : EventArgs
{
	/// <summary>
	/// RhinoCommon's version also gives NewAttributes; here only the old attributes travel with the
	/// object.
	/// </summary>
	internal RhinoModifyObjectAttributesEventArgs(RhinoObject rhinoObject, ObjectAttributes oldAttributes)
	{
		RhinoObject = rhinoObject;
		OldAttributes = oldAttributes;
	}

	public RhinoDoc Document => RhinoObject.Document;
	public RhinoObject RhinoObject { get; }
	public ObjectAttributes OldAttributes { get; }
}

public partial class RhinoTransformObjectsEventArgs : EventArgs
{
	/// <summary>
	/// RhinoCommon's version also exposes the Transform being applied; this one carries only the
	/// objects and the copy flag.
	/// </summary>
	internal RhinoTransformObjectsEventArgs(RhinoObject[] objects, bool copy)
	{
		Objects = objects;
		ObjectsWillBeCopied = copy;
	}

	public RhinoObject[] Objects { get; }
	/// <summary>Objects whose grips are moved; the stand-in's objects have no grips.</summary>
	public RhinoObject[] GripOwners { get; } = Array.Empty<RhinoObject>();
	public bool ObjectsWillBeCopied { get; }
}

public partial class RhinoObjectSelectionEventArgs : EventArgs
{
	internal RhinoObjectSelectionEventArgs(RhinoDoc document, bool selected, RhinoObject[] objects)
	{
		Document = document;
		Selected = selected;
		RhinoObjects = objects;
	}

	public RhinoDoc Document { get; }
	public bool Selected { get; }
	public RhinoObject[] RhinoObjects { get; }
}

public partial class RhinoDeselectAllObjectsEventArgs : EventArgs
{
	internal RhinoDeselectAllObjectsEventArgs(RhinoDoc document) => Document = document;

	public RhinoDoc Document { get; }
}
