using Xunit;

namespace Raven.Plugin.Tests;

public class PlugInLoadTests
{
	[Fact]
	public void EveryStageLoadsAndIsReported()
	{
		using Host host = Host.Start();
		host.WaitFor("Plug-in .* loaded");
		Assert.DoesNotContain("Raven failed during", host.Close());
	}
}
