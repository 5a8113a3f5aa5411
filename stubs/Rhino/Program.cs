// Stand-in for the Rhino host program: it opens a document, loads the plug-in assemblies named on
// the command line (or CybeBex.dll, Raven.Grasshopper.dll and Rhino.Runtime.Code.dll found beside
// it or in the current folder), then runs each line typed on standard input as a command script
// through RhinoApp.RunScript, raising Idle between them and pumping the Grasshopper editor's window
// messages while it waits. End of input closes the document, raises
// Closing and shuts the plug-ins down.
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoHost;

internal static class Program
{
	private static readonly BlockingCollection<string> s_lines = new();
	private static readonly List<string> s_searchFolders = new();
	private static readonly ObjectPropertiesPageCollection s_pages = new();

	private static int Main(string[] args)
	{
		Console.OutputEncoding = new System.Text.UTF8Encoding(false);
		var hostFolder = Path.GetDirectoryName(typeof(Program).Assembly.Location) ?? ".";
		s_searchFolders.Add(hostFolder);
		AppDomain.CurrentDomain.AssemblyResolve += ResolveBeside;

		new Thread(ReadInput) { IsBackground = true, Name = "stdin" }.Start();
		RhinoApp.StartUiThread(ReadAnswer);
		BuiltInCommands.Register();

		var document = RhinoDoc.Create();
		RhinoApp.WriteLine($"Rhino stand-in {RhinoApp.Version}: document {document.RuntimeSerialNumber} open.");

		var assemblies = new List<Assembly>();
		foreach (var path in PlugInPaths(args, hostFolder))
		{
			try
			{
				s_searchFolders.Add(Path.GetDirectoryName(Path.GetFullPath(path)));
				assemblies.Add(Assembly.LoadFrom(path));
			}
			catch (Exception error) { RhinoApp.WriteLine($"Could not load {path}: {error.Message}"); }
		}
		foreach (var assembly in assemblies) LoadRhinoPlugIn(assembly);
		foreach (var assembly in assemblies) LoadGrasshopperPlugIn(assembly);
		GrasshopperHost.Start();
		WatchSelectionForPropertyPages();

		RunCommandLine();

		foreach (var open in RhinoDoc.OpenDocuments(true)) open.Close();
		RhinoApp.RaiseClosing();
		PlugIn.ShutdownAll();
		RhinoApp.Wait();
		Console.Out.Flush();
		// Plug-ins may leave worker threads or child programs behind; the host ends anyway.
		Environment.Exit(0);
		return 0;
	}

	/// <summary>The paths given, else the plug-ins found beside the host or in the current folder.</summary>
	private static IEnumerable<string> PlugInPaths(string[] args, string hostFolder)
	{
		if (args.Length > 0) return args;
		return new[] { "CybeBex.dll", "Raven.Grasshopper.dll", "Rhino.Runtime.Code.dll" }
			.Select(name => new[] { Path.Combine(hostFolder, name), Path.GetFullPath(name) }.FirstOrDefault(File.Exists))
			.Where(path => path != null)
			.Distinct();
	}

	private static Assembly ResolveBeside(object sender, ResolveEventArgs e)
	{
		var name = new AssemblyName(e.Name).Name;
		var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
		if (loaded != null) return loaded;
		foreach (var folder in s_searchFolders.ToArray())
		{
			var candidate = Path.Combine(folder, name + ".dll");
			if (File.Exists(candidate)) return Assembly.LoadFrom(candidate);
		}
		return null;
	}

	private static Type[] LoadableTypes(Assembly assembly)
	{
		try { return assembly.GetTypes(); }
		catch (ReflectionTypeLoadException error)
		{
			foreach (var cause in error.LoaderExceptions.Where(c => c != null).Select(c => c.Message).Distinct())
				RhinoApp.WriteLine($"{assembly.GetName().Name}: {cause}");
			return error.Types.Where(t => t != null).ToArray();
		}
	}

	/// <summary>
	/// Creates the assembly's plug-in and its commands (creating a command registers it), loads
	/// the plug-in now when it asks to load at startup, and collects its Object Properties pages.
	/// </summary>
	private static void LoadRhinoPlugIn(Assembly assembly)
	{
		var types = LoadableTypes(assembly).Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToArray();
		var plugIns = types.Where(t => typeof(PlugIn).IsAssignableFrom(t)).Select(t => (PlugIn)Activator.CreateInstance(t)).ToList();
		if (plugIns.Count == 0) return;
		var commands = new List<string>();
		foreach (var type in types.Where(t => typeof(Command).IsAssignableFrom(t)))
		{
			try { commands.Add(((Command)Activator.CreateInstance(type)).EnglishName); }
			catch (Exception error) { RhinoApp.WriteLine($"Command {type.Name} could not be created: {error.InnerException?.Message ?? error.Message}"); }
		}
		RhinoApp.WriteLine($"{assembly.GetName().Name}: commands {string.Join(", ", commands)}");
		foreach (var plugIn in plugIns)
		{
			if (plugIn.LoadTime != PlugInLoadTime.AtStartup) continue;
			var loaded = PlugIn.LoadPlugIn(plugIn.Id, suppressErrorMessage: false, showCancelButton: false);
			RhinoApp.WriteLine($"Plug-in {plugIn.Name} {(loaded ? "loaded" : "failed to load")}.");
			if (!loaded) continue;
			try { plugIn.CollectObjectPropertiesPages(s_pages); }
			catch (Exception error) { RhinoApp.WriteLine($"{plugIn.Name}: Object Properties pages unavailable: {error.InnerException?.Message ?? error.Message}"); }
		}
	}

	/// <summary>An assembly that holds a GH_AssemblyPriority is a Grasshopper plug-in: the component server loads it and runs its PriorityLoad.</summary>
	private static void LoadGrasshopperPlugIn(Assembly assembly)
	{
		if (!LoadableTypes(assembly).Any(t => !t.IsAbstract && typeof(GH_AssemblyPriority).IsAssignableFrom(t))) return;
		try
		{
			var loaded = Instances.ComponentServer.LoadAssembly(assembly);
			RhinoApp.WriteLine($"Grasshopper plug-in {assembly.GetName().Name} {(loaded ? "loaded" : "asked to abort loading")}.");
		}
		catch (Exception error)
		{
			RhinoApp.WriteLine($"Grasshopper plug-in {assembly.GetName().Name} failed to load: {error.InnerException?.Message ?? error.Message}");
		}
	}

	/// <summary>The Object Properties panel: on every selection change its pages are shown for the selected objects.</summary>
	private static void WatchSelectionForPropertyPages()
	{
		var active = new HashSet<ObjectPropertiesPage>();
		void Update(RhinoDoc doc)
		{
			var selected = doc.Objects.GetSelectedObjects(false, false).ToArray();
			var args = new ObjectPropertiesPageEventArgs(doc, selected);
			foreach (var page in s_pages)
			{
				try
				{
					var show = selected.Length > 0 && page.ShouldDisplay(args);
					if (show && active.Add(page)) page.OnActivate(true);
					if (show) page.UpdatePage(args);
					if (!show && active.Remove(page)) page.OnActivate(false);
				}
				catch (Exception error) { RhinoApp.WriteLine($"Object Properties page {page.EnglishPageTitle} failed: {error.Message}"); }
			}
		}
		RhinoDoc.SelectObjects += (_, e) => Update(e.Document);
		RhinoDoc.DeselectObjects += (_, e) => Update(e.Document);
		RhinoDoc.DeselectAllObjects += (_, e) => Update(e.Document);
	}

	private static void ReadInput()
	{
		string line;
		while ((line = Console.In.ReadLine()) != null) s_lines.Add(line);
		s_lines.CompleteAdding();
	}

	/// <summary>Answers a command's prompt with the next input line, running UI work while it waits; null at end of input.</summary>
	private static string ReadAnswer(string prompt)
	{
		RhinoApp.WriteLine(prompt);
		while (true)
		{
			if (RhinoApp.CancelPosted) return null;
			if (s_lines.TryTake(out var line)) return line;
			if (s_lines.IsCompleted) return null;
			WaitForUiWork();
		}
	}

	/// <summary>Runs each input line as a script on the UI thread; between lines, UI work runs, window messages are pumped and Idle is raised.</summary>
	private static void RunCommandLine()
	{
		RhinoApp.RaiseIdle();
		while (!s_lines.IsCompleted)
		{
			if (s_lines.TryTake(out var line))
			{
				if (!string.IsNullOrWhiteSpace(line))
					RhinoApp.RunScript(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0, line, true);
				RhinoApp.RaiseIdle();
				continue;
			}
			if (!WaitForUiWork()) RhinoApp.RaiseIdle();
		}
	}

	/// <summary>Runs the UI work that arrives within a moment; with the Grasshopper editor made, its window messages are pumped too.</summary>
	private static bool WaitForUiWork()
	{
		if (Instances.DocumentEditor == null) return RhinoApp.WaitForUiWork(50);
		System.Windows.Forms.Application.DoEvents();
		return RhinoApp.WaitForUiWork(10);
	}
}
