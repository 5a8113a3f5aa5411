// Stand-in for Rhino's RhinoCommon SDK: the document's object table. Every change raises the
// document's object event and is recorded in the open undo record.
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public sealed partial class ObjectTable : IEnumerable<RhinoObject>
{
	private readonly RhinoDoc _doc;
	private readonly List<RhinoObject> _objects = new(); // deleted objects stay until purged

	internal ObjectTable(RhinoDoc doc) => _doc = doc;

	public int Count => _objects.Count(o => !o.IsDeleted);

	/// <summary>Finds an object by id, deleted or not.</summary>
	public RhinoObject FindId(Guid id) =>
		_objects.FirstOrDefault(o => o.Id == id && !o.IsDeleted) ?? _objects.FirstOrDefault(o => o.Id == id);

	private RhinoObject FindLive(Guid id) => _objects.FirstOrDefault(o => o.Id == id && !o.IsDeleted);

	public Guid Add(GeometryBase geometry) => Add(geometry, null);

	/// <summary>Adds a copy of the geometry; the attributes' ObjectId is kept unless another object uses it.</summary>
	public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
	{
		if (geometry == null || !geometry.IsValid) return Guid.Empty;
		var copy = attributes?.Duplicate() ?? new ObjectAttributes();
		if (copy.ObjectId == Guid.Empty || FindLive(copy.ObjectId) != null) copy.ObjectId = Guid.NewGuid();
		_objects.RemoveAll(o => o.Id == copy.ObjectId);
		var item = new RhinoObject(_doc, geometry.Duplicate(), copy);
		_objects.Add(item);
		_doc.OnAdd(item);
		_doc.RecordUndo(() => SetDeleted(item, true), () => SetDeleted(item, false));
		return item.Id;
	}

	public bool Delete(Guid objectId, bool quiet) => Delete(FindLive(objectId), quiet);

	public bool Delete(RhinoObject obj, bool quiet)
	{
		if (obj == null || obj.IsDeleted || !_objects.Contains(obj)) return false;
		SetDeleted(obj, true);
		_doc.RecordUndo(() => SetDeleted(obj, false), () => SetDeleted(obj, true));
		return true;
	}

	private void SetDeleted(RhinoObject item, bool deleted)
	{
		if (!_objects.Contains(item)) return; // purged since
		item.IsDeleted = deleted;
		if (deleted)
		{
			item.ClearSelection();
			_doc.OnDelete(item);
		}
		else _doc.OnUndelete(item);
	}

	/// <summary>Removes the object for good: it cannot be undone.</summary>
	public bool Purge(RhinoObject rhinoObject)
	{
		if (rhinoObject == null || !_objects.Remove(rhinoObject)) return false;
		rhinoObject.IsDeleted = true;
		_doc.OnPurge(rhinoObject);
		return true;
	}

	/// <summary>Puts a new object with the same id and attributes, holding a copy of the geometry, in place of the old one.</summary>
	public bool Replace(Guid objectId, GeometryBase geometry, bool ignoreModes)
	{
		var old = FindLive(objectId);
		if (old == null || geometry == null || !geometry.IsValid) return false;
		if (!ignoreModes && old.Attributes.Mode != ObjectMode.Normal) return false;
		var replacement = new RhinoObject(_doc, geometry.Duplicate(), old.Attributes.Duplicate());
		Swap(old, replacement);
		_doc.RecordUndo(() => Swap(replacement, old), () => Swap(old, replacement));
		return true;
	}

	private void Swap(RhinoObject old, RhinoObject replacement)
	{
		var index = _objects.IndexOf(old);
		if (index < 0) return;
		var selected = old.IsSelected(false) > 0;
		old.ClearSelection();
		old.IsDeleted = true;
		replacement.IsDeleted = false;
		_objects[index] = replacement;
		_doc.OnReplace(old, replacement);
		if (selected) replacement.Select(true);
	}

	public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) =>
		ModifyAttributes(FindLive(objectId), newAttributes, quiet);

	/// <summary>Gives the object a copy of the attributes (its id is kept).</summary>
	public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
	{
		if (obj == null || obj.IsDeleted || newAttributes == null || !_objects.Contains(obj)) return false;
		var old = obj.Attributes;
		var next = newAttributes.Duplicate();
		next.ObjectId = obj.Id;
		SetAttributes(obj, next, old);
		_doc.RecordUndo(() => SetAttributes(obj, old, next), () => SetAttributes(obj, next, old));
		return true;
	}

	private void SetAttributes(RhinoObject obj, ObjectAttributes attributes, ObjectAttributes previous)
	{
		if (!_objects.Contains(obj)) return; // purged or replaced since
		obj.Attributes = attributes;
		if (!obj.IsSelectable) obj.ClearSelection();
		_doc.OnModifyAttributes(obj, previous);
	}

	/// <summary>Moves the object (deleteOriginal) or adds a moved copy; returns the id of the result.</summary>
	public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
	{
		if (obj == null || obj.IsDeleted || obj.Geometry == null) return Guid.Empty;
		_doc.OnBeforeTransform(new[] { obj }, !deleteOriginal);
		var moved = obj.Geometry.Duplicate();
		if (!moved.Transform(xform)) return Guid.Empty;
		if (deleteOriginal) return Replace(obj.Id, moved, true) ? obj.Id : Guid.Empty;
		var attributes = obj.Attributes.Duplicate();
		attributes.ObjectId = Guid.Empty;
		return Add(moved, attributes);
	}

	public bool Select(Guid objectId) => Select(objectId, true, true);

	public bool Select(Guid objectId, bool select, bool syncHighlight)
	{
		var item = FindLive(objectId);
		if (item == null) return false;
		item.Select(select, syncHighlight);
		return (item.IsSelected(false) > 0) == select;
	}

	/// <summary>Deselects every object; returns how many were selected.</summary>
	public int UnselectAll()
	{
		var selected = _objects.Where(o => o.IsSelected(true) > 0).ToArray();
		foreach (var item in selected) item.ClearSelection();
		if (selected.Length > 0) _doc.OnDeselectAll();
		return selected.Length;
	}

	public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
		_objects.Where(o => !o.IsDeleted && o.IsSelected(false) > 0).ToArray();

	public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
		_objects.Where(settings.Accepts).ToArray();

	public IEnumerator<RhinoObject> GetEnumerator() => _objects.Where(o => !o.IsDeleted).ToList().GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
