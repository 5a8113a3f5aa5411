// Stand-in for Rhino's RhinoCommon SDK: the attributes of a document object (name, colour, groups, user strings, user data).
using System.Collections.Specialized;
using System.Drawing;
using System.Text;
using Rhino.Collections;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;

namespace Rhino.DocObjects;

public partial class ObjectAttributes : IDisposable
{
	private SortedDictionary<string, string> _userStrings = new(StringComparer.Ordinal);
	private List<int> _groups = new();

	public ObjectAttributes() => UserData = new UserDataList();

	public Guid ObjectId { get; set; }
	public string Name { get; set; }
	public string Url { get; set; }
	public ObjectMode Mode { get; set; }
	public bool Visible { get; set; } = true;
	public bool CastsShadows { get; set; } = true;
	public bool ReceivesShadows { get; set; } = true;
	public int LayerIndex { get; set; }
	public int LinetypeIndex { get; set; } = -1;
	public ObjectLinetypeSource LinetypeSource { get; set; }
	public double LinetypePatternScale { get; set; } = 1;
	public ObjectColorSource ColorSource { get; set; }
	public Color ObjectColor { get; set; } = Color.Black;
	public ObjectPlotColorSource PlotColorSource { get; set; }
	public Color PlotColor { get; set; } = Color.Black;
	public ObjectPlotWeightSource PlotWeightSource { get; set; }
	public double PlotWeight { get; set; }
	public int MaterialIndex { get; set; } = -1;
	public ObjectMaterialSource MaterialSource { get; set; }
	public int DisplayOrder { get; set; }
	public ObjectDecoration ObjectDecoration { get; set; }
	public int WireDensity { get; set; } = 1;
	public Guid ViewportId { get; set; }
	public ActiveSpace Space { get; set; } = ActiveSpace.ModelSpace;
	public Color HatchBackgroundFillColor { get; set; } = Color.Empty;
	public bool HatchBoundaryVisible { get; set; }
	public ClippingPlaneLabelStyle ClippingPlaneLabelStyle { get; set; }

	public UserDataList UserData { get; private set; }

	/// <summary>The shared dictionary; reading it attaches one when there is none.</summary>
	public ArchivableDictionary UserDictionary
	{
		get
		{
			if (UserData.OfType<UserDictionary>().FirstOrDefault() is not { } entry) UserData.Add(entry = new UserDictionary());
			return entry.Dictionary;
		}
	}

	public string GetUserString(string key) => key != null && _userStrings.TryGetValue(key, out var value) ? value : null;

	/// <summary>Sets the value; a null value removes the key.</summary>
	public bool SetUserString(string key, string value)
	{
		if (string.IsNullOrEmpty(key)) return false;
		if (value == null) _userStrings.Remove(key);
		else _userStrings[key] = value;
		return true;
	}

	public bool DeleteUserString(string key) => key != null && _userStrings.Remove(key);

	public NameValueCollection GetUserStrings()
	{
		var strings = new NameValueCollection();
		foreach (var pair in _userStrings) strings.Add(pair.Key, pair.Value);
		return strings;
	}

	public int[] GetGroupList() => _groups.Count == 0 ? null : _groups.ToArray();

	public void AddToGroup(int groupIndex)
	{
		if (groupIndex >= 0 && !_groups.Contains(groupIndex)) _groups.Add(groupIndex);
	}

	public void RemoveFromGroup(int groupIndex) => _groups.Remove(groupIndex);
	public void RemoveFromAllGroups() => _groups.Clear();

	public ObjectAttributes Duplicate()
	{
		var copy = (ObjectAttributes)MemberwiseClone();
		copy._userStrings = new SortedDictionary<string, string>(_userStrings, StringComparer.Ordinal);
		copy._groups = new List<int>(_groups);
		copy.UserData = UserData.Duplicate();
		return copy;
	}

	/// <summary>Every attribute written in a fixed order, so equal attributes give equal text.</summary>
	public string ToJSON(SerializationOptions options)
	{
		// The options are ignored here, and each property is written out as text found by
		// reflection; RhinoCommon's ToJSON instead stores the object's encoded 3dm archive data
		// inside the JSON.
		var text = new StringBuilder("{");
		void Add(string name, object value)
		{
			var json = value == null ? "null" : "\"" + Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
			text.Append(text.Length > 1 ? "," : "").Append('"').Append(name).Append("\":").Append(json);
		}
		foreach (var property in typeof(ObjectAttributes).GetProperties()
			.Where(p => p.PropertyType != typeof(UserDataList) && p.PropertyType != typeof(ArchivableDictionary))
			.OrderBy(p => p.Name, StringComparer.Ordinal))
		{
			var value = property.GetValue(this);
			Add(property.Name, value is Color color ? color.ToArgb() : value);
		}
		Add("Groups", string.Join(",", _groups));
		foreach (var pair in _userStrings) Add("UserString:" + pair.Key, pair.Value);
		return text.Append('}').ToString();
	}

	/// <summary>
	/// Does nothing here because the stub holds only managed data, while RhinoCommon's Dispose
	/// releases the native attributes behind the managed object.
	/// </summary>
	public void Dispose() { }
}
