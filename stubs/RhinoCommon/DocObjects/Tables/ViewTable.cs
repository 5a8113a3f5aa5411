// Stand-in for Rhino's RhinoCommon SDK: the document's views (one perspective view) and redraw.
using Rhino.Display;

namespace Rhino.DocObjects.Tables;

public sealed partial class ViewTable : IEnumerable<RhinoView>
{
	private readonly List<RhinoView> _views = new();

	internal ViewTable(RhinoDoc doc) => _views.Add(new RhinoView(doc));

	public RhinoView ActiveView => _views.FirstOrDefault();
	public bool RedrawEnabled { get; set; } = true;

	/// <summary>
	/// The redrawLayers argument is ignored here, while Rhino also refreshes its layer interface.
	/// </summary>
	public void EnableRedraw(bool enable, bool redrawDocument, bool redrawLayers)
	{
		RedrawEnabled = enable;
		if (enable && redrawDocument) Redraw();
	}

	public void Redraw()
	{
		if (!RedrawEnabled) return;
		foreach (var view in _views) view.Redraw();
	}

	public IEnumerator<RhinoView> GetEnumerator() => _views.ToList().GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
