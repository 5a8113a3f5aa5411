using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace Raven.Plugin.Tests;

/// <summary>
/// The host stand-in (stubs/Rhino) started as a user starts Rhino: the plug-ins beside it, and a home,
/// data root and Rhino data folder of its own on this machine. Commands are typed on its standard input.
/// </summary>
sealed class Host : IDisposable
{
	internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
	internal static readonly string Repo = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Repo").Value;
	readonly Process process;
	readonly List<string> lines = new();
	int mark;

	internal string Root { get; }
	internal string Home => Path.Combine(Root, "home");
	internal string DataRoot => Path.Combine(Root, "data");
	internal string RhinoData => Path.Combine(Root, "rhino");
	/// <summary>The plug-in's log: always under the default data root (the local application data of the home), whatever RAVEN_DATA_ROOT says.</summary>
	internal string PluginLog => Path.Combine(Home, ".local", "share", "Raven", "logs", "plugin.log");

	Host(string root, IDictionary<string, string> environment, string[] plugIns)
	{
		Root = root;
		Directory.CreateDirectory(Home);
		ProcessStartInfo start = new("mono", string.Join(" ", new[] { "Rhino.exe" }.Concat(plugIns).Select(name => "\"" + Path.Combine(Bin, name) + "\"")))
		{
			UseShellExecute = false,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			WorkingDirectory = Root,
		};
		start.EnvironmentVariables["HOME"] = Home;
		start.EnvironmentVariables["RAVEN_DATA_ROOT"] = DataRoot;
		start.EnvironmentVariables["RHINO_DATA_FOLDER"] = RhinoData;
		// Telemetry goes to a closed port on this machine.
		start.EnvironmentVariables["OTEL_COLLECTOR_URI"] = "http://127.0.0.1:9";
		start.EnvironmentVariables["RAVEN_AGENT_ROOT"] = Path.Combine(Repo, "stubs", "agent", "agent");
		start.EnvironmentVariables["RAVEN_NODE"] = Path.Combine(Repo, "stubs", "agent", "agent", "bin", "node");
		foreach (KeyValuePair<string, string> pair in environment ?? new Dictionary<string, string>())
			start.EnvironmentVariables[pair.Key] = pair.Value;
		process = new Process { StartInfo = start };
		process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
		process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
		process.Start();
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();
	}

	/// <summary>Starts the host on a new root, or again on the root of an earlier run; plug-ins named (files beside it) replace the default ones.</summary>
	internal static Host Start(string root = null, IDictionary<string, string> environment = null, params string[] plugIns) =>
		new(root ?? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "raven-tests", Guid.NewGuid().ToString("N"))).FullName, environment, plugIns);

	internal string Output { get { lock (lines) return string.Join("\n", lines); } }

	/// <summary>Types a command line.</summary>
	internal void Type(string line)
	{
		process.StandardInput.WriteLine(line);
		process.StandardInput.Flush();
	}

	/// <summary>Waits for an output line that matches, after the last one matched; returns it.</summary>
	internal Match WaitFor(string pattern, int timeoutMilliseconds = 60000)
	{
		Regex regex = new(pattern);
		Stopwatch clock = Stopwatch.StartNew();
		while (true)
		{
			// Once the host has exited, its last lines are read before the final look.
			bool exited = process.HasExited;
			if (exited) process.WaitForExit();
			lock (lines)
			{
				for (int index = mark; index < lines.Count; index++)
				{
					Match match = regex.Match(lines[index]);
					if (!match.Success) continue;
					mark = index + 1;
					return match;
				}
			}
			if (clock.ElapsedMilliseconds > timeoutMilliseconds || exited)
				Assert.Fail($"No line matched /{pattern}/. Output:\n{Output}");
			Thread.Sleep(20);
		}
	}

	/// <summary>Ends the input, as closing Rhino does, and waits for the host to exit.</summary>
	internal string Close()
	{
		process.StandardInput.Close();
		if (!process.WaitForExit(60000)) process.Kill();
		process.WaitForExit();
		return Output;
	}

	public void Dispose()
	{
		try { if (!process.HasExited) Close(); } catch (InvalidOperationException) { }
		process.Dispose();
	}
}
