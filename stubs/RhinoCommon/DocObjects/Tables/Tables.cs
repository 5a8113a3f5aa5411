// Stand-in for Rhino's RhinoCommon SDK: the document's layer, group, string, manifest and block definition tables.
namespace Rhino.DocObjects.Tables;

public sealed partial class LayerTable : IEnumerable<Layer>
{
	private readonly List<Layer> _layers = new() { new Layer { Name = "Default", Index = 0 } };
	private readonly HashSet<int> _selected = new();

	/// <summary>Selects layers in the layer list, optionally deselecting the others first.</summary>
	public bool Select(IEnumerable<int> layerIndices, bool deselectOthers)
	{
		if (deselectOthers) _selected.Clear();
		var found = false;
		foreach (var index in layerIndices.Where(i => i >= 0 && i < _layers.Count && !_layers[i].IsDeleted))
		{
			_selected.Add(index);
			found = true;
		}
		return found;
	}

	internal Layer FindId(Guid id) => _layers.FirstOrDefault(l => l.Id == id);

	public IEnumerator<Layer> GetEnumerator() => _layers.ToList().GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed partial class GroupTable : IEnumerable<Group>
{
	private readonly RhinoDoc _doc;
	private readonly List<Group> _groups = new();

	internal GroupTable(RhinoDoc doc) => _doc = doc;

	/// <summary>Adds a group and returns its index.</summary>
	public int Add(string groupName)
	{
		_groups.Add(new Group { Name = groupName, Index = _groups.Count });
		return _groups.Count - 1;
	}

	/// <summary>The index of the group with this name, or -1.</summary>
	public int Find(string groupName) => _groups.FindIndex(g => !g.IsDeleted && g.Name == groupName);

	public string GroupName(int groupIndex) => groupIndex >= 0 && groupIndex < _groups.Count ? _groups[groupIndex].Name : null;

	/// <summary>The objects (deleted ones too, until purged) whose attributes list the group.</summary>
	public RhinoObject[] GroupMembers(int groupIndex) =>
		_doc.Objects.GetObjectList(new ObjectEnumeratorSettings { DeletedObjects = true, HiddenObjects = true, IdefObjects = false })
			.Where(o => o.Attributes.GetGroupList()?.Contains(groupIndex) == true).ToArray();

	public bool Delete(int groupIndex)
	{
		if (groupIndex < 0 || groupIndex >= _groups.Count || _groups[groupIndex].IsDeleted) return false;
		_groups[groupIndex].IsDeleted = true;
		return true;
	}

	internal Group FindId(Guid id) => _groups.FirstOrDefault(g => g.Id == id);

	public IEnumerator<Group> GetEnumerator() => _groups.ToList().GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>The document's text strings, kept as "Section\Entry" keys; changes raise UserStringChanged and are undoable.</summary>
public sealed partial class StringTable
{
	private readonly RhinoDoc _doc;
	private readonly List<KeyValuePair<string, string>> _entries = new();

	internal StringTable(RhinoDoc doc) => _doc = doc;

	private static string Key(string section, string entry) => section + "\\" + entry;
	private int IndexOf(string key) => _entries.FindIndex(e => e.Key == key);

	internal IEnumerable<string> Sections => _entries.Select(e => e.Key.Substring(0, e.Key.IndexOf('\\'))).Distinct();

	public string[] GetEntryNames(string section) =>
		_entries.Where(e => e.Key.StartsWith(section + "\\", StringComparison.Ordinal))
			.Select(e => e.Key.Substring(section.Length + 1)).ToArray();

	public string GetValue(string section, string entry)
	{
		var index = IndexOf(Key(section, entry));
		return index < 0 ? null : _entries[index].Value;
	}

	/// <summary>Sets the value and returns the previous one (null when there was none).</summary>
	public string SetString(string section, string entry, string value)
	{
		var key = Key(section, entry);
		var previous = GetValue(section, entry);
		Set(key, value);
		_doc.RecordUndo(() => Set(key, previous), () => Set(key, value));
		return previous;
	}

	public void Delete(string section, string entry)
	{
		var key = Key(section, entry);
		var previous = GetValue(section, entry);
		if (previous == null) return;
		Set(key, null);
		_doc.RecordUndo(() => Set(key, previous), () => Set(key, null));
	}

	private void Set(string key, string value)
	{
		var index = IndexOf(key);
		if (value == null) { if (index >= 0) _entries.RemoveAt(index); }
		else if (index >= 0) _entries[index] = new KeyValuePair<string, string>(key, value);
		else _entries.Add(new KeyValuePair<string, string>(key, value));
		_doc.OnUserStringChanged();
	}
}

/// <summary>All the named components of the document, found by id.</summary>
public sealed partial class ManifestTable : IEnumerable<ModelComponent>
{
	private readonly RhinoDoc _doc;
	internal ManifestTable(RhinoDoc doc) => _doc = doc;

	public ModelComponent FindId(Guid id) =>
		(ModelComponent)_doc.Layers.FindId(id) ?? (ModelComponent)_doc.Groups.FindId(id) ?? _doc.InstanceDefinitions.FindId(id);

	public IEnumerator<ModelComponent> GetEnumerator() =>
		_doc.Layers.Cast<ModelComponent>().Concat(_doc.Groups).Concat(_doc.InstanceDefinitions).ToList().GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>The document's block definitions: none, as nothing here adds one.</summary>
public sealed partial class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
{
	public InstanceDefinition FindId(Guid id) => null;

	public IEnumerator<InstanceDefinition> GetEnumerator() => Enumerable.Empty<InstanceDefinition>().GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
