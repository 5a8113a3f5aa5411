// Stand-in for Rhino's RhinoCommon SDK: a string-keyed dictionary of values kept with objects; the
// plug-in only reads it.
namespace Rhino.Collections;

public partial class ArchivableDictionary
{
	private readonly Dictionary<string, object> _values = new(StringComparer.Ordinal);

	public int Count => _values.Count;
	public ICollection<string> Keys => _values.Keys;

	public bool TryGetValue(string key, out object value) => _values.TryGetValue(key, out value);
}
