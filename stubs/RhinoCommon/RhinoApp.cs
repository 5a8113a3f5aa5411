// Stand-in for Rhino's RhinoCommon SDK: RhinoApp (command line on stdout, Idle, scripts, the UI thread).
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using Rhino.Commands;

namespace Rhino;

public static partial class RhinoApp
{
	private static readonly BlockingCollection<Action> s_uiQueue = new();
	private static int s_uiThreadId;
	private static Func<string, string> s_readLine;
	private static readonly Queue<string> s_scriptTokens = new();
	private static volatile bool s_cancelPosted;

	public static Version Version { get; } = new Version(8, 0, 0, 0);

	public static event EventHandler Idle;
	public static event EventHandler Closing;

	public static void WriteLine(string message) => Console.Out.WriteLine(message);

	// ---- the UI thread ----------------------------------------------------------------------

	private static bool HasPump => s_uiThreadId != 0;
	private static bool OnUiThread => !HasPump || Thread.CurrentThread.ManagedThreadId == s_uiThreadId;

	/// <summary>Queues the work for the UI thread (runs it at once when no host pump is running).</summary>
	public static void InvokeOnUiThread(Delegate method, params object[] args)
	{
		if (!HasPump) { method.DynamicInvoke(args); return; }
		s_uiQueue.Add(() => method.DynamicInvoke(args));
	}

	public static void InvokeAndWait(Action action)
	{
		if (OnUiThread) { action(); return; }
		Exception failure = null;
		using var done = new ManualResetEventSlim(false);
		s_uiQueue.Add(() =>
		{
			try { action(); }
			catch (Exception error) { failure = error; }
			finally { done.Set(); }
		});
		done.Wait();
		if (failure != null) throw new System.Reflection.TargetInvocationException(failure);
	}

	/// <summary>Runs the UI work that is waiting, as a message pump would.</summary>
	public static void Wait()
	{
		if (!HasPump || !OnUiThread) return;
		while (s_uiQueue.TryTake(out var work)) RunUiWork(work);
	}

	private static void RunUiWork(Action work)
	{
		try { work(); }
		catch (Exception error)
		{
			var inner = error is System.Reflection.TargetInvocationException { InnerException: { } cause } ? cause : error;
			WriteLine("Unhandled exception on the UI thread: " + inner);
		}
	}

	// ---- scripts ----------------------------------------------------------------------------

	public static bool RunScript(string script, bool echoToCommandLine) =>
		RunScript(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0, script, echoToCommandLine);

	/// <summary>
	/// Runs each command of the script by its English name (a leading "_", "-" or "!" is
	/// ignored); the words after a command are the answers to its prompts. False when a
	/// command is not known.
	/// </summary>
	public static bool RunScript(uint documentSerialNumber, string script, bool echo)
	{
		// Commands run on the UI thread; a script started elsewhere waits for it there.
		if (!OnUiThread)
		{
			var result = false;
			InvokeAndWait(() => result = RunScript(documentSerialNumber, script, echo));
			return result;
		}
		var document = RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber) ?? RhinoDoc.ActiveDoc;
		var tokens = Tokenize(script);
		var saved = s_scriptTokens.ToArray();
		s_scriptTokens.Clear();
		foreach (var token in tokens) s_scriptTokens.Enqueue(token);
		var ok = true;
		try
		{
			while (s_scriptTokens.Count > 0)
			{
				var name = s_scriptTokens.Dequeue();
				// "_Enter" ends a command's prompts; with nothing to end it does nothing.
				if (name.TrimStart('_', '-').Equals("Enter", StringComparison.OrdinalIgnoreCase)) continue;
				if (echo) WriteLine("Command: " + name);
				var command = Command.Find(name);
				if (command == null)
				{
					WriteLine("Unknown command: " + name);
					ok = false;
					break;
				}
				// The dash form ("-Name", "_-Name") is the scripted one, without dialogs.
				command.Run(document, name.TrimStart('_').StartsWith("-") ? RunMode.Scripted : RunMode.Interactive);
			}
		}
		finally
		{
			s_scriptTokens.Clear();
			foreach (var token in saved) s_scriptTokens.Enqueue(token);
		}
		return ok;
	}

	/// <summary>Asks the command running in the document to stop: its next prompt is cancelled.</summary>
	public static void PostCancelEvent(uint runtimeDocSerialNumber)
	{
		if (RhinoDoc.FromRuntimeSerialNumber(runtimeDocSerialNumber)?.IsCommandRunning == true) s_cancelPosted = true;
	}

	/// <summary>The next answer for a prompt: the script's next word, else a line from the host; null cancels.</summary>
	internal static string ReadAnswer(string prompt)
	{
		if (s_cancelPosted) { s_cancelPosted = false; return null; }
		if (s_scriptTokens.Count > 0) return s_scriptTokens.Dequeue();
		return s_readLine?.Invoke(prompt);
	}

	internal static void CommandEnded(RhinoDoc doc)
	{
		if (doc == null || !doc.IsCommandRunning) s_cancelPosted = false;
	}

	private static List<string> Tokenize(string script)
	{
		var tokens = new List<string>();
		var current = new StringBuilder();
		var quoted = false;
		var inToken = false;
		for (var i = 0; i < (script ?? "").Length; i++)
		{
			var c = script[i];
			if (quoted)
			{
				if (c == '"' && i + 1 < script.Length && script[i + 1] == '"') { current.Append('"'); i++; }
				else if (c == '"') quoted = false;
				else current.Append(c);
			}
			else if (c == '"') { quoted = true; inToken = true; }
			else if (char.IsWhiteSpace(c))
			{
				if (inToken) tokens.Add(current.ToString());
				current.Clear();
				inToken = false;
			}
			else { current.Append(c); inToken = true; }
		}
		if (inToken) tokens.Add(current.ToString());
		return tokens;
	}

	// ---- host side: called by the host program's stand-in (stubs/Rhino) ---------------------

	/// <summary>
	/// Makes the calling thread the UI thread: work invoked for it waits until that thread calls
	/// Wait or RaiseIdle. readLine answers prompts that a script does not answer.
	/// </summary>
	public static void StartUiThread(Func<string, string> readLine)
	{
		s_uiThreadId = Thread.CurrentThread.ManagedThreadId;
		s_readLine = readLine;
	}

	/// <summary>Waits up to the timeout for UI work to arrive and runs it.</summary>
	public static bool WaitForUiWork(int millisecondsTimeout)
	{
		if (!s_uiQueue.TryTake(out var work, millisecondsTimeout)) return false;
		RunUiWork(work);
		return true;
	}

	public static void RaiseIdle()
	{
		Wait();
		try { Idle?.Invoke(null, EventArgs.Empty); }
		catch (Exception error) { WriteLine("Idle handler failed: " + error); }
	}

	public static void RaiseClosing() => Closing?.Invoke(null, EventArgs.Empty);

	/// <summary>True once PostCancelEvent asked the running command to stop: a prompt waiting for the host's input gives up.</summary>
	public static bool CancelPosted => s_cancelPosted;
}
