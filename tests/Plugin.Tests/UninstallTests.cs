using System.Text.RegularExpressions;
using Xunit;

namespace Raven.Plugin.Tests;

/// <summary>RavenUninstall, typed with its confirmation on the next line as a user answers the prompt.</summary>
public class UninstallTests
{
	static readonly string[] Owned = { "runtime", "node-runtime", "cache", "tmp" };

	/// <summary>A root with a scheme for the toolbar button, the runtime data the plug-in owns and a workspace.</summary>
	static (string Root, string Scheme) Installed()
	{
		string root = ToolbarTests.NewRoot();
		string scheme = ToolbarTests.Scheme(root, "Default", "<containers><name>Default</name></containers>");
		foreach (string name in Owned.Append(Path.Combine("workspaces", "user1")))
			File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "data", name)).FullName, "kept.txt"), name);
		return (root, scheme);
	}

	[Fact]
	public void UninstallStopsTheRuntimeRemovesTheButtonAndRuntimeDataAndKeepsWorkspaces()
	{
		var (root, scheme) = Installed();
		using Host host = Host.Start(root);
		host.WaitFor("^Plug-in CybeBex loaded");
		host.Type("Raven");
		host.WaitFor("^Raven is ready");
		string pid = Regex.Match(File.ReadAllText(host.PluginLog), @"is running \(pid (\d+)\)").Groups[1].Value;
		Assert.True(Directory.Exists("/proc/" + pid));

		host.Type("RavenUninstall");
		host.WaitFor("Type UNINSTALL to continue$");
		host.Type("UNINSTALL");
		// The host runs under mono: no package manager beside it, so the user is told how to finish.
		Match done = host.WaitFor(@"^Raven cleanup completed \((\d+) startup entries, (\d+) runtime paths\)\. Remove R4V3N from Package Manager to finish uninstalling\.$");
		Assert.Equal("2", done.Groups[1].Value);
		Assert.Equal("4", done.Groups[2].Value);
		// Stopped: the agent's stdin is closed, then it is killed; gone, or a zombie with no command line.
		Assert.Contains($"stopping pid {pid}", File.ReadAllText(host.PluginLog));
		for (int wait = 0; wait < 100 && File.Exists($"/proc/{pid}/cmdline") && File.ReadAllText($"/proc/{pid}/cmdline") != ""; wait++) Thread.Sleep(100);
		Assert.False(File.Exists($"/proc/{pid}/cmdline") && File.ReadAllText($"/proc/{pid}/cmdline") != "");

		foreach (string name in Owned) Assert.False(Directory.Exists(Path.Combine(host.DataRoot, name)), name);
		Assert.True(File.Exists(Path.Combine(host.DataRoot, "workspaces", "user1", "kept.txt")));
		Assert.DoesNotContain(ToolbarTests.PlugInId, File.ReadAllText(Path.Combine(scheme, "containers.xml")));
		Assert.DoesNotContain(ToolbarTests.RavenItem, File.ReadAllText(Path.Combine(scheme, ToolbarTests.Override)));
		Assert.Empty(Directory.GetFiles(scheme, "*.cybebex.bak"));
	}

	[Fact]
	public void AnotherAnswerCancels()
	{
		var (root, scheme) = Installed();
		using Host host = Host.Start(root);
		host.Type("RavenUninstall");
		host.WaitFor("Type UNINSTALL to continue$");
		host.Type("uninstall");
		host.Type("SelNone");
		host.WaitFor("^Command: SelNone");
		Assert.DoesNotContain("plugin_shutdown", host.Output);
		host.Close();
		foreach (string name in Owned) Assert.True(Directory.Exists(Path.Combine(host.DataRoot, name)), name);
		Assert.Contains(ToolbarTests.RavenItem, File.ReadAllText(Path.Combine(scheme, ToolbarTests.Override)));
		Assert.Single(Directory.GetFiles(scheme, "*.cybebex.bak"));
	}
}
