// Stand-in for Rhino's RhinoCommon SDK: dockable panels, one instance per document.
using System.Reflection;
using Rhino.PlugIns;

namespace Rhino.UI;

public enum PanelType { PerDoc = 0 }

public enum ShowPanelReason { Show = 0, Hide = 1 }

public interface IPanel
{
	void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
	void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
	void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
}

public static partial class PanelIds
{
	/// <summary>The host's Object Properties panel.</summary>
	public static Guid ObjectProperties { get; } = new("2f3b1c4e-5a6d-4e7f-8091-a2b3c4d5e6f7");
}

public static partial class Panels
{
	private sealed class Registration
	{
		internal Type Type;
		internal string Caption;
		internal readonly Dictionary<uint, object> Instances = new();
		internal readonly HashSet<uint> Visible = new();
	}

	private static readonly Dictionary<Guid, Registration> s_panels = new();
	/// <summary>The id of the one dock bar that holds the open panels.</summary>
	private static readonly Guid s_dockBar = new("0b8d2c71-6f4e-4a3b-9c5d-7e1f2a3b4c5d");

	static Panels()
	{
		RhinoDoc.CloseDocument += (_, e) =>
		{
			foreach (var registration in s_panels.Values)
				if (registration.Instances.TryGetValue(e.Document.RuntimeSerialNumber, out var panel))
				{
					(panel as IPanel)?.PanelClosing(e.Document.RuntimeSerialNumber, true);
					registration.Instances.Remove(e.Document.RuntimeSerialNumber);
					registration.Visible.Remove(e.Document.RuntimeSerialNumber);
				}
		};
	}

	/// <summary>Registers a panel class; its id is the class's GUID.</summary>
	public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Assembly iconAssembly, string iconResourceId, PanelType panelStyle) =>
		s_panels[panelType.GUID] = new Registration { Type = panelType, Caption = caption };

	public static void OpenPanel(Guid panelId, bool makeSelectedPanel) => Show(panelId, RhinoDoc.ActiveDoc);

	public static void OpenPanel(Guid dockBarId, Guid panelId, bool makeSelectedPanel) => Show(panelId, RhinoDoc.ActiveDoc);

	/// <summary>Opens the panel beside another one; false when that one is not open.</summary>
	public static bool OpenPanelAsSibling(Guid panelId, Guid siblingPanelId, bool makeSelectedPanel)
	{
		if (!IsPanelVisible(siblingPanelId)) return false;
		Show(panelId, RhinoDoc.ActiveDoc);
		return true;
	}

	/// <summary>The dock bar holding the panel, or Guid.Empty when it is not open.</summary>
	public static Guid PanelDockBar(Guid panelId) => IsPanelVisible(panelId) ? s_dockBar : Guid.Empty;

	public static bool IsPanelVisible(Guid panelId) =>
		RhinoDoc.ActiveDoc != null && s_panels.TryGetValue(panelId, out var registration) && registration.Visible.Contains(RhinoDoc.ActiveDoc.RuntimeSerialNumber);

	public static void ClosePanel(Guid panelId)
	{
		if (!s_panels.TryGetValue(panelId, out var registration)) return;
		foreach (var serial in registration.Visible.ToArray())
		{
			registration.Visible.Remove(serial);
			(registration.Instances[serial] as IPanel)?.PanelHidden(serial, ShowPanelReason.Hide);
		}
	}

	/// <summary>The document's instance of the panel, once it has been opened.</summary>
	public static T GetPanel<T>(RhinoDoc doc) where T : class =>
		doc != null && s_panels.TryGetValue(typeof(T).GUID, out var registration) && registration.Instances.TryGetValue(doc.RuntimeSerialNumber, out var panel)
			? panel as T
			: null;

	private static void Show(Guid panelId, RhinoDoc doc)
	{
		if (doc == null || !s_panels.TryGetValue(panelId, out var registration)) return;
		var serial = doc.RuntimeSerialNumber;
		if (!registration.Instances.TryGetValue(serial, out var panel))
		{
			var type = registration.Type;
			// A panel that cannot be created is reported on the command line, as the host does; the caller goes on.
			try
			{
				panel = type.GetConstructor(new[] { typeof(RhinoDoc) }) != null ? Activator.CreateInstance(type, doc)
					: type.GetConstructor(new[] { typeof(uint) }) != null ? Activator.CreateInstance(type, serial)
					: Activator.CreateInstance(type);
			}
			catch (System.Reflection.TargetInvocationException error)
			{
				RhinoApp.WriteLine($"Panel {registration.Caption} could not be created: {error.InnerException?.Message}");
				return;
			}
			registration.Instances[serial] = panel;
		}
		if (registration.Visible.Add(serial))
		{
			RhinoApp.WriteLine("Panel opened: " + registration.Caption);
			(panel as IPanel)?.PanelShown(serial, ShowPanelReason.Show);
		}
	}
}
