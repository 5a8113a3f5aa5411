// Stand-in for Rhino's RhinoCommon SDK: user data attached to object attributes.
using System.Runtime.InteropServices;
using Rhino.Collections;

namespace Rhino.DocObjects.Custom;

/// <summary>A piece of data a plug-in attaches to an object; its class GUID identifies it.</summary>
public abstract partial class UserData
{
}

/// <summary>User data whose owner is not loaded.</summary>
public partial class UnknownUserData : UserData { }

/// <summary>The shared dictionary of user data.</summary>
[Guid("2544A64E-220D-4D65-B8D4-611BB57B46C7")]
public partial class UserDictionary : UserData
{
	public ArchivableDictionary Dictionary { get; } = new();
}

public partial class UserDataList : IEnumerable<UserData>
{
	private readonly List<UserData> _items = new();

	public int Count => _items.Count;
	public UserData this[int index] => _items[index];

	public bool Add(UserData userdata)
	{
		if (userdata == null || Contains(userdata.GetType().GUID)) return false;
		_items.Add(userdata);
		return true;
	}

	public bool Contains(Guid userdataId) => _items.Any(item => item.GetType().GUID == userdataId);

	/// <summary>A list of the same user data (which nothing here changes once attached).</summary>
	internal UserDataList Duplicate()
	{
		var copy = new UserDataList();
		copy._items.AddRange(_items);
		return copy;
	}

	public IEnumerator<UserData> GetEnumerator() => _items.GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
