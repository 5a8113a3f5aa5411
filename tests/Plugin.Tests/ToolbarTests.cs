using System.Xml.Linq;
using Xunit;

namespace Raven.Plugin.Tests;

/// <summary>On load, the Raven button is put after Grasshopper on the Standard toolbar of every scheme in the Rhino settings folder.</summary>
public class ToolbarTests
{
	internal const string PlugInId = "5f3a9e39-931e-4200-8555-0dd7b15d6d42";
	internal const string RavenItem = "4b7aeef5-a4b9-4b18-8bc8-7a8f9a842c18";
	internal const string Override = "Rhino.UI.Resources.rui.default_c7da84fc-2991-4824-832a-4f2509bd0ede.xml";
	const string Grasshopper = "e1769652-07b4-40f9-9b08-6b9679c6e479";
	const string Standard = "4bb9c817-d19f-45fd-8af2-39e9805f3e9f";

	internal static string NewRoot() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "raven-tests", Guid.NewGuid().ToString("N"))).FullName;

	/// <summary>A scheme folder of the Rhino data folder under root, with the containers.xml given.</summary>
	internal static string Scheme(string root, string name, string containers)
	{
		string folder = Directory.CreateDirectory(Path.Combine(root, "rhino", "settings", "Scheme__" + name)).FullName;
		File.WriteAllText(Path.Combine(folder, "containers.xml"), containers);
		return folder;
	}

	static string[] StandardBar(string scheme) =>
		XDocument.Load(Path.Combine(scheme, Override)).Descendants("tool_bar").Single(b => (string)b.Attribute("source_guid") == Standard)
			.Element("tool_bar_items").Elements("tool_bar_item").Select(i => (string)i.Attribute("guid") ?? (string)i.Attribute("source_guid")).ToArray();

	static void Registered(string scheme) =>
		Assert.Equal(Path.Combine(Host.Bin, "CybeBex.rui"), Assert.Single(XDocument.Load(Path.Combine(scheme, "containers.xml")).Descendants("file_name"), f => (string)f.Attribute("plug_in_guid") == PlugInId).Value);

	static Dictionary<string, string> Files(string root) =>
		Directory.GetFiles(Path.Combine(root, "rhino", "settings"), "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllText);

	[Fact]
	public void ButtonGoesAfterGrasshopperInEverySchemeWithOneBackup()
	{
		string root = NewRoot();
		string plain = Scheme(root, "Default", "<containers><name>Default</name></containers>");
		// A scheme that already overrides the Standard toolbar, and still names Raven's toolbar file where it was once installed.
		const string moved = "<containers><name>Mine</name><plug_in_files><file_name plug_in_guid=\"" + PlugInId + "\">/old/CybeBex.rui</file_name></plug_in_files></containers>";
		string mine = Scheme(root, "Mine", moved);
		const string bar = "<RhinoUI guid=\"c7da84fc-2991-4824-832a-4f2509bd0ede\"><tool_bars><tool_bar source_guid=\"" + Standard + "\"><tool_bar_items>"
			+ "<tool_bar_item guid=\"a\" /><tool_bar_item guid=\"" + Grasshopper + "\" /><tool_bar_item guid=\"b\" /></tool_bar_items></tool_bar></tool_bars></RhinoUI>";
		File.WriteAllText(Path.Combine(mine, Override), bar);

		using (Host host = Host.Start(root)) host.Close();

		foreach (string scheme in new[] { plain, mine }) Registered(scheme);
		// A new override starts from the host's default Standard toolbar.
		Assert.Equal(new[] { Grasshopper, RavenItem }, StandardBar(plain));
		Assert.Equal(new[] { "a", Grasshopper, RavenItem, "b" }, StandardBar(mine));
		Assert.Equal("<containers><name>Default</name></containers>", File.ReadAllText(Path.Combine(plain, "containers.xml.cybebex.bak")));
		Assert.False(File.Exists(Path.Combine(plain, Override + ".cybebex.bak")));
		Assert.Equal(moved, File.ReadAllText(Path.Combine(mine, "containers.xml.cybebex.bak")));
		Assert.Equal(bar, File.ReadAllText(Path.Combine(mine, Override + ".cybebex.bak")));

		// A later start finds the button in place: nothing is written, no second backup.
		var installed = Files(root);
		using (Host again = Host.Start(root)) again.Close();
		Assert.Equal(installed, Files(root));

		// The scheme was rewritten without Raven's entry: the next start registers it again and keeps the first backup.
		File.WriteAllText(Path.Combine(plain, "containers.xml"), "<containers><name>Default</name><changed /></containers>");
		using (Host third = Host.Start(root)) third.Close();
		Registered(plain);
		Assert.Equal("<containers><name>Default</name></containers>", File.ReadAllText(Path.Combine(plain, "containers.xml.cybebex.bak")));
	}

	[Fact]
	public void AnUnreadableSchemeSkipsTheButtonAndTheLoadGoesOn()
	{
		string root = NewRoot();
		Scheme(root, "Default", "<containers><name>");
		using Host host = Host.Start(root);
		host.WaitFor("^Plug-in CybeBex loaded\\.$");
		host.Close();
		Assert.Contains("Raven toolbar button install skipped: ", File.ReadAllText(host.PluginLog));
	}
}
