// Stand-in for Rhino's RhinoCommon SDK: a string-keyed dictionary of values kept with objects.
namespace Rhino.Collections;

public partial class ArchivableDictionary
{
	private readonly Dictionary<string, object> _values = new(StringComparer.Ordinal);

	public int Count => _values.Count;
	public ICollection<string> Keys => _values.Keys;

	public object this[string key]
	{
		get => _values[key];
		set => _values[key] = value;
	}

	public bool TryGetValue(string key, out object value) => _values.TryGetValue(key, out value);

	internal ArchivableDictionary Clone()
	{
		var copy = new ArchivableDictionary();
		foreach (var pair in _values) copy._values[pair.Key] = pair.Value is ArchivableDictionary nested ? nested.Clone() : pair.Value;
		return copy;
	}
}
