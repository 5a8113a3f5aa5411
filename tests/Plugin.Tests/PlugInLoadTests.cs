using System.Text.RegularExpressions;
using CybeBex;
using Xunit;

namespace Raven.Plugin.Tests;

/// <summary>The Rhino plug-in's load (OnLoad, from the host's start) and the first-run welcome it leaves for the first idle.</summary>
public class PlugInLoadTests
{
	[Fact]
	public void EveryStageLoadsAndIsReported()
	{
		using Host host = Host.Start();
		host.WaitFor("^Plug-in CybeBex loaded\\.$");
		Assert.DoesNotContain("Raven failed during", host.Close());
		string log = File.ReadAllText(host.PluginLog);
		Assert.True(Regex.IsMatch(log, @"stage=plugin_load outcome=started[\s\S]*stage=plugin_load outcome=succeeded"), log);
		Assert.DoesNotContain("outcome=failed", log);
	}

	[Fact]
	public void FirstStartOnAFreshDataRootTriesTheWelcomeOnceAndALaterStartDoesNot()
	{
		using Host first = Host.Start();
		first.WaitFor("^Plug-in CybeBex loaded");
		// Several idles pass; the welcome is tried on the first only.
		first.Type("SelNone");
		first.Type("SelNone");
		// No Eto platform exists here, so the window fails to open: the report shows the show path ran.
		Assert.Single(Regex.Matches(first.Close(), "^welcome_popup_failed: ", RegexOptions.Multiline));
		Assert.True(File.Exists(Path.Combine(first.DataRoot, "first-run-welcome.txt")));

		using Host again = Host.Start(first.Root);
		again.WaitFor("^Plug-in CybeBex loaded");
		Assert.DoesNotContain("welcome_popup_failed", again.Close());
	}

	[Fact]
	public void AnInstallIdLeftByAnEarlierVersionMeansTheInstallIsNotFresh()
	{
		string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "raven-tests", Guid.NewGuid().ToString("N"))).FullName;
		Assert.True(RavenFirstRunWelcomeFlag.ShouldShow(folder));
		File.WriteAllText(Path.Combine(folder, "install-id.txt"), Guid.NewGuid().ToString());
		Assert.False(RavenFirstRunWelcomeFlag.ShouldShow(folder));
	}
}
