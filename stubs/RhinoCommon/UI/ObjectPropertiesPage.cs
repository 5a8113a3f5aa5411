// Stand-in for Rhino's RhinoCommon SDK: pages a plug-in adds to the Object Properties panel.
using Rhino.DocObjects;

namespace Rhino.UI;

public abstract partial class ObjectPropertiesPage
{
	public abstract string EnglishPageTitle { get; }
	public virtual string PageIconEmbeddedResourceString => null;
	public abstract object PageControl { get; }
	/// <summary>The page's place among the pages.</summary>
	public virtual int Index => 0;
	public virtual bool ShouldDisplay(ObjectPropertiesPageEventArgs e) => true;
	public virtual bool OnActivate(bool active) => true;
	public virtual void UpdatePage(ObjectPropertiesPageEventArgs e) { }
}

public partial class ObjectPropertiesPageEventArgs : EventArgs
{
	public ObjectPropertiesPageEventArgs(RhinoDoc document, RhinoObject[] objects)
	{
		Document = document;
		Objects = objects;
	}

	public RhinoDoc Document { get; }
	public RhinoObject[] Objects { get; }
}

public partial class ObjectPropertiesPageCollection : IEnumerable<ObjectPropertiesPage>
{
	private readonly List<ObjectPropertiesPage> _pages = new();

	public void Add(ObjectPropertiesPage page) => _pages.Add(page);

	public IEnumerator<ObjectPropertiesPage> GetEnumerator() => _pages.OrderBy(p => p.Index).ToList().GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
