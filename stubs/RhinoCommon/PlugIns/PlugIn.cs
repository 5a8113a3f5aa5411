// Stand-in for Rhino's RhinoCommon SDK: plug-ins, their load time and their loading.
using System.Runtime.InteropServices;
using Rhino.UI;

namespace Rhino.PlugIns;

public enum PlugInLoadTime { AtStartup = 1, WhenNeeded = 2 }

public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0 }

public sealed partial class PlugInInfo
{
	internal PlugInInfo(PlugIn plugIn) => PlugIn = plugIn;
	internal PlugIn PlugIn { get; }
	public bool IsLoaded => PlugIn.IsLoaded;
}

/// <summary>A plug-in is known to the host once created; it is loaded (OnLoad) at startup or on demand.</summary>
public abstract partial class PlugIn
{
	private static readonly List<PlugIn> s_plugIns = new();

	protected PlugIn()
	{
		lock (s_plugIns) s_plugIns.Add(this);
	}

	/// <summary>The assembly's Guid attribute, else the class's.</summary>
	public Guid Id =>
		GetType().Assembly.GetCustomAttributes(typeof(GuidAttribute), false).FirstOrDefault() is GuidAttribute guid
			? new Guid(guid.Value)
			: GetType().GUID;

	public string Name => GetType().Assembly.GetName().Name;
	public bool IsLoaded { get; private set; }

	public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

	protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
	protected virtual void OnShutdown() { }
	protected virtual void ObjectPropertiesPages(ObjectPropertiesPageCollection collection) { }

	public static PlugInInfo GetPlugInInfo(Guid pluginId)
	{
		var plugIn = Find(pluginId);
		return plugIn == null ? null : new PlugInInfo(plugIn);
	}

	/// <summary>Loads a known plug-in (calls its OnLoad once); the error message goes to the command line unless suppressed.</summary>
	public static bool LoadPlugIn(Guid pluginId, bool suppressErrorMessage, bool showCancelButton)
	{
		var plugIn = Find(pluginId);
		if (plugIn == null) return false;
		if (plugIn.IsLoaded) return true;
		var errorMessage = "";
		LoadReturnCode code;
		try { code = plugIn.OnLoad(ref errorMessage); }
		catch (Exception error) { code = LoadReturnCode.ErrorShowDialog; errorMessage = error.Message; }
		plugIn.IsLoaded = code == LoadReturnCode.Success;
		if (!plugIn.IsLoaded && !suppressErrorMessage && code == LoadReturnCode.ErrorShowDialog)
			RhinoApp.WriteLine($"Unable to load {plugIn.Name} plug-in: {errorMessage}");
		return plugIn.IsLoaded;
	}

	private static PlugIn Find(Guid id)
	{
		lock (s_plugIns) return s_plugIns.FirstOrDefault(p => p.Id == id);
	}

	// ---- host side: called by the host program's stand-in (stubs/Rhino) ---------------------

	/// <summary>Lets the plug-in add its pages to the host's Object Properties collection.</summary>
	public void CollectObjectPropertiesPages(ObjectPropertiesPageCollection collection) => ObjectPropertiesPages(collection);

	/// <summary>Calls OnShutdown on every loaded plug-in.</summary>
	public static void ShutdownAll()
	{
		PlugIn[] loaded;
		lock (s_plugIns) loaded = s_plugIns.Where(p => p.IsLoaded).ToArray();
		foreach (var plugIn in loaded)
		{
			try { plugIn.OnShutdown(); }
			catch (Exception error) { RhinoApp.WriteLine($"{plugIn.Name} shutdown failed: {error.Message}"); }
			plugIn.IsLoaded = false;
		}
	}
}
