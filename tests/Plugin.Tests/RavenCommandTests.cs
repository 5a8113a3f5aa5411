using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CybeBex;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.PlugIns;
using Xunit;

namespace Raven.Plugin.Tests;

/// <summary>
/// The Raven command typed into the host: the agent it starts, the documents it shares, its restarts,
/// and the Raven panel's logic (reached through the probe commands below, as its Eto view cannot open here).
/// </summary>
public class RavenCommandTests
{
	/// <summary>
	/// The test assembly is listed so that PanelPageProbe and PanelLinkProbe are registered in the
	/// host; naming plug-ins replaces the host's default set.
	/// </summary>
	internal static readonly string[] PlugIns = { "CybeBex.dll", "Raven.Grasshopper.dll", "Rhino.Runtime.Code.dll", "Raven.Plugin.Tests.dll" };

	/// <summary>The host with the plug-ins and the probe, its "Raven:" log lines on the command line (devmode).</summary>
	internal static Host Start(string root = null, Dictionary<string, string> environment = null)
	{
		// The caller's dictionary, if any, is modified in place, and its own devmode entry is
		// overwritten.
		environment ??= new Dictionary<string, string>();
		// With devmode on, the plug-in's "Raven:" log lines appear in the host's output, which is
		// where Agent.Ready reads them by default.
		environment["devmode"] = "1";
		return Host.Start(root, environment, PlugIns);
	}

	/// <summary>
	/// Polls up to 200 times, 50 ms apart (about 10 seconds), then checks once more, so a condition
	/// that turns true after the last sleep still passes; the message names what was awaited.
	/// </summary>
	internal static void Until(Func<bool> condition, string what)
	{
		for (int wait = 0; wait < 200 && !condition(); wait++) Thread.Sleep(50);
		Assert.True(condition(), what);
	}

	/// <summary>
	/// Linux-only: a pid counts as gone when its /proc cmdline file is missing or reads empty.
	/// </summary>
	static bool Gone(int pid) => !File.Exists($"/proc/{pid}/cmdline") || File.ReadAllText($"/proc/{pid}/cmdline") == "";

	/// <summary>
	/// The serials are sorted and joined, so two documents give "1,2" whatever order the agent
	/// lists them in.
	/// </summary>
	static string Serials(Agent agent) => string.Join(",", agent.Documents().EnumerateArray().Select(d => d.GetProperty("documentSerial").GetInt32()).OrderBy(s => s));

	[Fact]
	public void RavenStartsTheAgentRegistersTheDocumentAndOpensThePanel()
	{
		using Host host = Start();
		host.Type("Raven");
		// Must come after typing Raven, because it waits for the startup lines that the command
		// produces.
		Agent agent = Agent.Ready(host);

		string installId = File.ReadAllText(Path.Combine(host.DataRoot, "install-id.txt")).Trim();
		JsonElement install = JsonDocument.Parse(File.ReadAllText(Path.Combine(host.DataRoot, "install.json"))).RootElement;
		Assert.Equal(installId, install.GetProperty("installId").GetString());
		Assert.Equal("user1", JsonDocument.Parse(File.ReadAllText(Path.Combine(host.DataRoot, "accounts", "users.json"))).RootElement.GetProperty("activeAlias").GetString());
		Assert.True(Directory.Exists(Path.Combine(host.DataRoot, "accounts", "user1", "auth")));

		string workspace = agent.Environment["RAVEN_WORKSPACE"];
		// The default workspace is the active alias's folder plus "untitled-" and 32 lowercase hex
		// digits.
		Assert.True(Regex.IsMatch(workspace, @"/home/Raven/user1/untitled-[0-9a-f]{32}$"), workspace);
		Assert.Equal(host.DataRoot, agent.Environment["RAVEN_DATA_ROOT"]);
		Assert.Equal(Path.Combine(Host.Repo, "stubs", "agent", "agent"), agent.Environment["RAVEN_AGENT_ROOT"]);
		Assert.Equal(installId, agent.Environment["RAVEN_INSTALL_ID"]);
		Assert.Equal("1", agent.Environment["RAVEN_RHINO_DOCUMENT_SERIAL"]);
		Assert.Equal("http://127.0.0.1:9", agent.Environment["OTEL_COLLECTOR_URI"]);
		// The agent gets a control token separate from RAVEN_RAVENCODE_TOKEN.
		Assert.NotEqual(agent.Environment["RAVEN_RAVENCODE_TOKEN"], agent.Token);

		// Registration happens after the agent reports ready, so this polls instead of checking
		// once.
		Until(() => Serials(agent) == "1", "the document is registered");
		Assert.Equal(workspace, agent.Documents()[0].GetProperty("folder").GetString());
		// The panel was opened (its Eto view cannot be made here) and the launch went on.
		Assert.Contains("Panel Raven could not be created", host.Output);
		Assert.DoesNotContain("plugin_launch_failed", host.Output);
		host.Type("TestRavenPanelPage");
		string page = host.WaitFor(@"^Raven panel: (.*)$").Groups[1].Value;
		// The page URL combines the agent's port with the document serial (1 here).
		Assert.Equal($"http://127.0.0.1:{agent.Port}/d/1/", page);
		Assert.Contains("<h1>Raven</h1>", Agent.Http.GetStringAsync(page).GetAwaiter().GetResult());
		host.Close();

		// The next launch on the same data keeps the first launch's record.
		using Host again = Start(host.Root);
		again.Type("Raven");
		Agent.Ready(again);
		// Comparing raw JSON text shows that the second launch rewrote nothing in install.json.
		Assert.Equal(install.GetRawText(), JsonDocument.Parse(File.ReadAllText(Path.Combine(host.DataRoot, "install.json"))).RootElement.GetRawText());
	}

	[Fact]
	public void DocumentsShareOneRuntimeWhichStopsWithTheLastOne()
	{
		using Host host = Start();
		host.Type("Raven");
		Agent agent = Agent.Ready(host);
		host.Type("New");
		host.WaitFor("^Document 2 open");
		host.Type("Raven");
		Until(() => Serials(agent) == "1,2", "the second document joins the runtime");
		// One "process started" line across both Raven commands shows that the second document
		// joined the running agent.
		Assert.Equal(1, Regex.Matches(host.Output, "process started").Count);

		string saved = Path.Combine(host.Root, "chair.3dm");
		host.Type($"SaveAs \"{saved}\"");
		// Saving under a new name reaches the agent as the document's fileName, which has to be
		// polled for.
		Until(() => agent.Documents().EnumerateArray().Any(d => d.GetProperty("documentSerial").GetInt32() == 2 && d.GetProperty("fileName").GetString() == "chair.3dm"), "the agent hears of the new name");
		host.Type("Close");
		Until(() => Serials(agent) == "1", "the agent hears of the closed document");
		// With one document still open, the agent keeps running.
		Assert.False(Gone(agent.Pid));
		host.Type("Close");
		host.WaitFor("stopping runtime generation 1: final requested Rhino document closed");
		Until(() => Gone(agent.Pid), "the agent stops");
	}

	[Fact]
	public void AnUnexpectedExitRestartsTheAgentAndASecondWithin30SecondsFailsIt()
	{
		using Host host = Start();
		host.Type("Raven");
		Agent first = Agent.Ready(host);
		// kill -9 gives the agent an exit it has no chance to handle, which the plug-in treats as
		// unexpected.
		System.Diagnostics.Process.Start("kill", "-9 " + first.Pid).WaitForExit();
		host.WaitFor("restart=True, failed=False");
		Agent second = Agent.Ready(host);
		// The restarted agent counts as generation 2.
		Assert.Equal(2, second.Generation);
		Until(() => Serials(second) == "1", "the document is registered again");

		System.Diagnostics.Process.Start("kill", "-9 " + second.Pid).WaitForExit();
		host.WaitFor("restart=False, failed=True");
		host.Type("TestRavenPanelPage");
		Assert.StartsWith("Raven failed to start: Raven exited twice within 30 seconds", host.WaitFor("^Raven panel: (.*)$").Groups[1].Value);
		// Only the output after the last "failed=True" is checked, so the first restart's start
		// line doesn't count.
		Assert.DoesNotContain("process started (pid", host.Output.Substring(host.Output.LastIndexOf("failed=True")));

		// The command tries again.
		host.Type("Raven");
		// Typing Raven again starts another process, and the generation count carries on to 3.
		Assert.Equal(3, Agent.Ready(host).Generation);
	}

	/// <summary>The ids of the selected objects, as the host's What command lists them.</summary>
	static string[] Selection(Host host)
	{
		// An unknown command with a unique name marks the end of this What's output; the listing
		// lies between the last "Command: What" before it and the marker.
		string marker = "End" + Guid.NewGuid().ToString("N");
		host.Type("What");
		host.Type(marker);
		host.WaitFor("^Unknown command: " + marker);
		string output = host.Output;
		int end = output.LastIndexOf("Unknown command: " + marker), start = output.LastIndexOf("Command: What", end);
		return Regex.Matches(output.Substring(start, end - start), @"What: (\S+)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
	}

	[Fact]
	public void RhinoReferenceLinksSelectTheirObjects()
	{
		using Host host = Start();
		host.Type("Point 1,2,3");
		string point = host.WaitFor("^Added (.+)$").Groups[1].Value;
		host.Type("Circle 0,0,0 2");
		string circle = host.WaitFor("^Added (.+)$").Groups[1].Value;
		string request = "request=" + Guid.NewGuid().ToString("N");

		// additive=0 or additive=false replaces the selection, and additive=1 adds to it.
		host.Type($"TestOpenRavenLink raven://rhino/{point}?{request}&additive=0");
		Assert.Equal(new[] { point }, Selection(host));
		host.Type($"TestOpenRavenLink raven://rhino/{circle}?{request}&additive=1");
		Assert.Equal(new[] { point, circle }, Selection(host));
		host.Type($"TestOpenRavenLink raven://rhino/{point}?{request}&additive=false");
		Assert.Equal(new[] { point }, Selection(host));
		// The select/ form runs a named selection command, here SelAll.
		host.Type($"TestOpenRavenLink raven://rhino/select/SelAll?{request}&additive=0");
		Assert.Equal(new[] { point, circle }, Selection(host));
		// A link without its session values is refused, and said so.
		host.Type("SelNone");
		host.Type($"TestOpenRavenLink raven://rhino/{point}?{request}");
		host.WaitFor($"^raven_link_failed: raven://rhino/{point}: Invalid Rhino reference.");
		Assert.Empty(Selection(host));
	}
}

/// <summary>The agent stand-in a host's Raven command started: its generation, pid, port and environment.</summary>
sealed class Agent
{
	/// <summary>
	/// One client is shared by all agents, with a long timeout for native operations that run
	/// slowly.
	/// </summary>
	internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(120) };
	internal int Generation, Pid, Port;
	internal Dictionary<string, string> Environment;
	internal string Token => Environment["RAVEN_CONTROL_TOKEN"];

	/// <summary>Waits for the next agent the plug-in starts to say it is ready (without devmode: the first, read from the plug-in's log).</summary>
	internal static Agent Ready(Host host, bool devmode = true)
	{
		// Without devmode, "Raven is ready" on the command line comes first, and the log is then
		// read from its start, so the first agent in it is found.
		if (!devmode) host.WaitFor("^Raven is ready");
		Match Line(string pattern)
		{
			if (devmode) return host.WaitFor(pattern);
			Match match = null;
			// Rereads the whole log on each poll; the match kept is from the last, successful,
			// attempt.
			RavenCommandTests.Until(() => (match = Regex.Match(File.ReadAllText(host.PluginLog), pattern)).Success, pattern);
			return match;
		}
		Match started = Line(@"runtime generation (\d+) process started \(pid (\d+)\)");
		Agent agent = new() { Generation = int.Parse(started.Groups[1].Value), Pid = int.Parse(started.Groups[2].Value) };
		agent.Port = int.Parse(Line($@"runtime generation {agent.Generation} is ready on port (\d+)").Groups[1].Value);
		// environ holds NUL-separated KEY=VALUE entries; each is split at the first '=', so a
		// value that itself contains '=' stays whole.
		agent.Environment = File.ReadAllText($"/proc/{agent.Pid}/environ").Split('\0').Where(e => e.Contains("="))
			.ToDictionary(e => e.Substring(0, e.IndexOf('=')), e => e.Substring(e.IndexOf('=') + 1));
		return agent;
	}

	internal JsonElement Send(HttpMethod method, string path, object body = null, string token = null)
	{
		using HttpRequestMessage request = new(method, $"http://127.0.0.1:{Port}{path}");
		// When no token is given, the agent's own RAVEN_CONTROL_TOKEN is used.
		request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + (token ?? Token));
		if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
		using HttpResponseMessage response = Http.SendAsync(request).GetAwaiter().GetResult();
		// Clone gives a root element that does not depend on the parsed document.
		return JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement.Clone();
	}

	internal JsonElement Documents() => Send(HttpMethod.Get, "/internal/documents").GetProperty("documents");

	/// <summary>A native operation posted to the agent, which hands it to the plug-in; the plug-in's result.</summary>
	internal JsonElement Native(string chat, string operation, object args = null, uint serial = 1, int timeoutMs = 60000) =>
		Send(HttpMethod.Post, "/internal/native", new Dictionary<string, object> { ["documentSerial"] = serial, ["chatCwd"] = chat, ["operation"] = operation, ["args"] = args ?? new { }, ["timeoutMs"] = timeoutMs });
}

/// <summary>Loaded into the host beside the plug-ins so that its commands reach the Raven panel's logic.</summary>
public sealed class PanelProbePlugIn : PlugIn { }

/// <summary>What the document's Raven panel shows: the agent's page, or the runtime's state.</summary>
public sealed class PanelPageProbe : Command
{
	/// <summary>
	/// The name typed on the host's command line to run this probe.
	/// </summary>
	public override string EnglishName => "TestRavenPanelPage";

	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		// A null URL means the panel has no page, and the status explains why; newlines are
		// replaced so that the status fits one output line matched by "^Raven panel: (.*)$".
		string url = CybeBexPanel.PageUrl(doc.RuntimeSerialNumber, out string status);
		RhinoApp.WriteLine("Raven panel: " + (url ?? status.Replace('\n', ' ')));
		return Result.Success;
	}
}

/// <summary>A raven:// link opened in the document's Raven panel.</summary>
public sealed class PanelLinkProbe : Command
{
	public override string EnglishName => "TestOpenRavenLink";

	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		string link = "";
		// The link is read as the command's next input, here the rest of the typed line; without
		// one the command cancels.
		if (RhinoGet.GetString("Link", false, ref link) != Result.Success) return Result.Cancel;
		CybeBexPanel.OpenLink(doc.RuntimeSerialNumber, new Uri(link));
		return Result.Success;
	}
}
