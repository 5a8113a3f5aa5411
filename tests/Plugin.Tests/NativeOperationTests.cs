/*
 * Each test starts a Session: a host with its own temporary root, a chat workspace folder holding
 * .raven/meta.json, the Raven command typed and an Agent made ready for that host. Native then
 * posts one operation for the workspace and returns its JSON, which the tests read as ok/error,
 * bridge, status and stdout. Run records are read back from disk under the workspace's
 * .raven/review/runs folder. Calls that block while a command waits go through Later, so the test
 * can probe state, cancel or type input meanwhile.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using CybeBex;
using Xunit;

namespace Raven.Plugin.Tests;

/// <summary>
/// Native operations posted to the agent stand-in, which hands them to the plug-in as RAVEN_NATIVE_REQUEST
/// lines and returns its RAVEN_NATIVE_RESULT; then the review of Raven actions through Rhino's undo history.
/// </summary>
public class NativeOperationTests
{
	/// <summary>A host whose Raven command started the agent, and a chat workspace of the account.</summary>
	sealed class Session : IDisposable
	{
		internal Host Host;
		internal Agent Agent;
		/// <summary>
		/// The workspace sent with each request unless a call names another through Native's chat
		/// argument.
		/// </summary>
		internal string Chat;

		/// <summary>
		/// devmode picks the start path: RavenCommandTests.Start(root) when true, otherwise
		/// Host.Start with root, null and RavenCommandTests.PlugIns; the same flag goes to
		/// Agent.Ready.
		/// </summary>
		internal static Session Start(bool devmode = true)
		{
			// A fresh GUID folder per session, so runs and workspace files of one test are not
			// seen by another.
			string root = Path.Combine(Path.GetTempPath(), "raven-tests", Guid.NewGuid().ToString("N"));
			// The account's workspace root is the Documents folder's Raven (the home's, under mono).
			string chat = Path.Combine(root, "home", "Raven", "user1", "chats", "chat-1");
			// The folder's place matters as well as its meta.json:
			// RequestsAreCheckedAndOneRunsAtATime makes chat-2 directly under user1 with the same
			// file and gets 403.
			File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(chat, ".raven")).FullName, "meta.json"), "{}");
			Host host = devmode ? RavenCommandTests.Start(root) : Host.Start(root, null, RavenCommandTests.PlugIns);
			// Raven is typed before Agent.Ready is given the host.
			host.Type("Raven");
			return new Session { Host = host, Agent = Agent.Ready(host, devmode), Chat = chat };
		}

		/// <summary>
		/// serial goes to the agent as the document serial; the tests use 1 for the open document,
		/// and 9 draws a 404.
		/// </summary>
		internal JsonElement Native(string operation, object args = null, uint serial = 1, int timeoutMs = 60000, string chat = null) =>
			Agent.Native(chat ?? Chat, operation, args, serial, timeoutMs);

		/// <summary>
		/// Reads the first listed document's count; used inside Until polls to wait for undo, redo
		/// and cancel to take effect.
		/// </summary>
		internal int ObjectCount() => Native("rhino.docs").GetProperty("bridge").GetProperty("openDocuments")[0].GetProperty("objectCount").GetInt32();

		/// <summary>
		/// Only builds the path; a test that needs the folder before any request, as for the
		/// cancelled marker, creates it itself.
		/// </summary>
		internal string Run(string runId) => Path.Combine(Chat, ".raven", "review", "runs", runId);

		public void Dispose() => Host.Dispose();
	}

	/// <summary>Starts the call on its own thread; the function returned waits for its result.</summary>
	static Func<JsonElement> Later(Func<JsonElement> call)
	{
		// Written on the worker thread and read only after Join, which makes the write visible;
		// calling the returned function again joins again and returns the same value.
		JsonElement result = default;
		Thread thread = new(() => result = call());
		thread.Start();
		return () => { thread.Join(); return result; };
	}

	/// <summary>
	/// Clone gives an element that no longer depends on the parsed JsonDocument.
	/// </summary>
	static JsonElement Json(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement.Clone();

	static string Error(JsonElement result)
	{
		// A successful response fails here, before its error text is compared.
		Assert.False(result.GetProperty("ok").GetBoolean());
		return result.GetProperty("error").GetString();
	}

	static JsonElement Bridge(JsonElement result)
	{
		// The raw response is the assertion message, so a failure shows the whole reply.
		Assert.True(result.GetProperty("ok").GetBoolean(), result.GetRawText());
		return result.GetProperty("bridge");
	}

	[Fact]
	public void CommandRunsInOneRavenUndoRecordAndWritesItsRun()
	{
		using Session session = Session.Start();
		// actionIndex 2 comes back as id "002"; with no index the tests expect action folder 001.
		JsonElement action = Bridge(session.Native("rhino.command", new { command = "Point 1,1,1 Point 2,2,2", runId = "run1", actionIndex = 2 })).GetProperty("action");
		Assert.Equal("002", action.GetProperty("id").GetString());
		// Reviewable: the record "Raven action [run1/002]" was read back from the document's history.
		Assert.True(action.GetProperty("reviewable").GetBoolean());
		string actionDir = Path.Combine(session.Run("run1"), "actions", "002");
		Assert.Equal("Point 1,1,1 Point 2,2,2", File.ReadAllText(Path.Combine(actionDir, "command.txt")).Trim());
		Assert.True(Json(Path.Combine(actionDir, "action.json")).GetProperty("applied").GetBoolean());
		JsonElement run = Json(Path.Combine(session.Run("run1"), "run.json"));
		Assert.Equal("pending", run.GetProperty("status").GetString());

		// A second action in the same run: run.json keeps the createdAt it got from the first.
		Bridge(session.Native("rhino.command", new { command = "Point 3,3,3", runId = "run1", actionIndex = 3 }));
		Assert.Equal(run.GetProperty("createdAt").GetString(), Json(Path.Combine(session.Run("run1"), "run.json")).GetProperty("createdAt").GetString());
		// Three points exist now; the first Undo removes action 003's point (3 to 2), the second
		// removes both points of action 002 (2 to 0).
		session.Host.Type("Undo");
		RavenCommandTests.Until(() => session.ObjectCount() == 2, "one undo takes back one action");
		session.Host.Type("Undo");
		RavenCommandTests.Until(() => session.ObjectCount() == 0, "one undo takes back both commands of one action");
	}

	[Fact]
	public void CommandHonoursTheCancelledMarkerAndReportsFailures()
	{
		using Session session = Session.Start();
		// The marker is written before the request, so the command is refused unrun,
		// bridge.cancelled is true and no object is added.
		Directory.CreateDirectory(session.Run("run2"));
		File.WriteAllText(Path.Combine(session.Run("run2"), "cancelled"), "");
		JsonElement result = session.Native("rhino.command", new { command = "Point 1,2,3", runId = "run2" });
		Assert.Equal("Raven command was interrupted before execution.", Error(result));
		Assert.True(result.GetProperty("bridge").GetProperty("cancelled").GetBoolean());
		Assert.Equal(0, session.ObjectCount());

		// A command that fails still leaves a run.json, with status failed.
		Assert.Equal("Rhino command returned false", Error(session.Native("rhino.command", new { command = "NoSuchCommand", runId = "run3" })));
		Assert.Equal("failed", Json(Path.Combine(session.Run("run3"), "run.json")).GetProperty("status").GetString());
		// ".." is refused as a runId.
		Assert.Equal("runId must be a single file name.", Error(session.Native("rhino.command", new { command = "Point 1,2,3", runId = ".." })));
	}

	[Fact]
	public void CancelStopsTheRunningCommandAndItsChangeIsTakenBack()
	{
		using Session session = Session.Start();
		// The second Point waits for its location.
		Func<JsonElement> running = Later(() => session.Native("rhino.command", new { command = "Point 1,1,1 Point", runId = "run4" }));
		// Waiting for commandRunning makes the cancel reach a command that is actually waiting for
		// input.
		RavenCommandTests.Until(() => session.Native("rhino.command-state").GetProperty("bridge").GetProperty("commandRunning").GetBoolean(), "the command runs");
		// The marker written while running makes the result "interrupted and reverted": the first
		// point, already added, is taken back too, so the count is 0.
		File.WriteAllText(Path.Combine(session.Run("run4"), "cancelled"), "");
		JsonElement cancel = Bridge(session.Native("rhino.cancel-active-command"));
		Assert.True(cancel.GetProperty("cancelPosted").GetBoolean());

		JsonElement result = running();
		Assert.Equal("Raven command was interrupted and reverted.", Error(result));
		Assert.False(result.GetProperty("bridge").GetProperty("action").GetProperty("applied").GetBoolean());
		Assert.Equal(0, session.ObjectCount());
		// With nothing running, a second cancel reports cancelPosted false.
		Assert.False(Bridge(session.Native("rhino.cancel-active-command")).GetProperty("cancelPosted").GetBoolean());
	}

	[Fact]
	public void RequestsAreCheckedAndOneRunsAtATime()
	{
		using Session session = Session.Start();
		Assert.Equal("Unknown native operation: rhino.nothing", Error(session.Native("rhino.nothing")));
		JsonElement closed = session.Native("rhino.command-state", serial: 9);
		Assert.Equal(404, closed.GetProperty("status").GetInt32());
		string outside = Directory.CreateDirectory(Path.Combine(session.Host.Home, "Raven", "user1", "chat-2")).FullName;
		File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(outside, ".raven")).FullName, "meta.json"), "{}");
		JsonElement refused = session.Native("rhino.docs", chat: outside);
		Assert.Equal(403, refused.GetProperty("status").GetInt32());
		Assert.Equal("chatCwd must be a Raven chat workspace.", Error(refused));

		// A bare Point waits for its location; the 3000 ms timeout ends the call with status 124
		// while the command keeps waiting, and until it finishes rhino.docs gets 409.
		Func<JsonElement> waiting = Later(() => session.Native("rhino.command", new { command = "Point" }, timeoutMs: 3000));
		RavenCommandTests.Until(() => session.Native("rhino.command-state").GetProperty("bridge").GetProperty("commandRunning").GetBoolean(), "the command runs");
		Assert.Equal(409, session.Native("rhino.docs").GetProperty("status").GetInt32());
		Assert.Equal(124, waiting().GetProperty("status").GetInt32());
		// Answering the prompt lets the command end; one object then exists.
		session.Host.Type("1,2,3");
		RavenCommandTests.Until(() => session.ObjectCount() == 1, "the answered command finishes and the slot is free");
	}

	[Fact]
	public void OnlyTheAgentsTokenIsAccepted()
	{
		// The request is base64 of UTF-8 JSON carrying the token, which ParseRequest compares with
		// the expected one.
		string Encoded(string token) => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { token, requestId = "r", documentSerial = 1, chatCwd = "/c", operation = "rhino.docs", timeoutMs = 1 })));
		Assert.Equal("rhino.docs", RavenNativeProtocol.ParseRequest(Encoded("right"), "right").Operation);
		// The pair of empty tokens is refused too, not only a mismatch.
		foreach (var (sent, expected) in new[] { ("wrong", "right"), ("", "") })
		{
			try { RavenNativeProtocol.ParseRequest(Encoded(sent), expected); Assert.Fail("accepted token " + sent); }
			catch (UnauthorizedAccessException) { }
		}
	}

	[Fact]
	public void DocsExportAndLogsDescribeTheLiveDocument()
	{
		using Session session = Session.Start();
		session.Host.Type("Point 1,2,3");
		// The captured text after "Added" is later searched for in the exported objects.jsonl.
		string point = session.Host.WaitFor("^Added (.+)$").Groups[1].Value;
		session.Host.Type($"SaveAs \"{Path.Combine(session.Host.Root, "banana.3dm")}\"");
		// Polled because the listed name can lag behind SaveAs.
		RavenCommandTests.Until(() => Bridge(session.Native("rhino.docs")).GetProperty("openDocuments")[0].GetProperty("name").GetString() == "banana.3dm", "the document is listed by its name");
		JsonElement listed = Bridge(session.Native("rhino.docs")).GetProperty("openDocuments")[0];
		Assert.Equal(1, listed.GetProperty("objectCount").GetInt32());
		Assert.True(listed.GetProperty("isActive").GetBoolean());

		JsonElement exported = session.Native("rhino.export", new { doc = "banana.3dm" });
		// stdout names the mirror folder relative to the chat workspace.
		Assert.Equal(".raven/rhino/current/", exported.GetProperty("stdout").GetString().Trim());
		Assert.True(Bridge(exported).GetProperty("tableCount").GetInt32() > 0);
		string mirror = Path.Combine(session.Chat, ".raven", "rhino", "current");
		Assert.True(File.Exists(Path.Combine(mirror, "document.jsonl")));
		Assert.Contains(point, File.ReadAllText(Path.Combine(mirror, "objects.jsonl")));
		// A selector matches a whole file name, not the end of another one.
		JsonElement unmatched = session.Native("rhino.export", new { doc = "a.3dm" });
		Assert.Equal("no open Rhino document matches 'a.3dm'", Error(unmatched));
		Assert.Single(unmatched.GetProperty("bridge").GetProperty("openDocuments").EnumerateArray());

		// Each of the three returned lines must appear in the plug-in log; tail 0 is outside
		// 1..1000.
		string[] tail = session.Native("rhino.logs", new { tail = 3 }).GetProperty("stdout").GetString().TrimEnd('\n').Split('\n');
		Assert.Equal(3, tail.Length);
		Assert.All(tail, line => Assert.Contains(line, File.ReadAllText(session.Host.PluginLog)));
		Assert.Equal("tail must be 1..1000", Error(session.Native("rhino.logs", new { tail = 0 })));
	}

	[Fact]
	public void ScreenshotTakesANewFileNameAndAnOpenLiveScript()
	{
		using Session session = Session.Start();
		// The output name is checked first, then whether the file exists, then whether the panel
		// is open.
		Assert.Equal("output must be files/NAME.png in the chat workspace.", Error(session.Native("rhino.live_script_screenshot", new { output = "files/../shot.png" })));
		File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(session.Chat, "files")).FullName, "old.png"), "");
		Assert.Equal("Screenshot already exists; choose another --output name.", Error(session.Native("rhino.live_script_screenshot", new { output = "files/old.png" })));
		// The Live Script panel is an Eto view, which cannot open here.
		Assert.Equal("Live Script is closed; open the panel before capturing it.", Error(session.Native("rhino.live_script_screenshot", new { output = "files/shot.png" })));
	}

	[Fact]
	public void ReviewClearsAreScheduledAndTheirFailuresReported()
	{
		using Session session = Session.Start();
		// scheduled only says the clear was queued; a failing clear shows later as a
		// review_clear_failed line in the host output.
		Assert.True(Bridge(session.Native("review.clear", new { runId = "run1", system = "rhino" })).GetProperty("scheduled").GetBoolean());
		Assert.True(Bridge(session.Native("review.clear-all")).GetProperty("scheduled").GetBoolean());
		Assert.Equal("runId and system are required", Error(session.Native("review.clear", new { runId = "run1", system = "other" })));
		Bridge(session.Native("review.clear", new { runId = "a/b", system = "rhino" }));
		session.Host.WaitFor("^review_clear_failed: could not clear rhino review a/b: Invalid review checkpoint.");
		// The valid run1 clear produced no failure line.
		Assert.DoesNotContain("could not clear rhino review run1", session.Host.Output);
	}

	[Fact]
	public void UndoAndRedoKeepTheActionsAppliedFlagInStep()
	{
		// As a user runs it: no devmode, no RAVEN_WORKSPACE; the run is in the chat folder, not the document's.
		using Session session = Session.Start(devmode: false);
		Bridge(session.Native("rhino.command", new { command = "Point 1,2,3", runId = "run5" }));
		string action = Path.Combine(session.Run("run5"), "actions", "001", "action.json");
		session.Host.Type("Undo");
		// Polled, since the applied flag in action.json is rewritten after the undo.
		RavenCommandTests.Until(() => !Json(action).GetProperty("applied").GetBoolean(), "undo marks the action not applied");
		session.Host.Type("Redo");
		RavenCommandTests.Until(() => Json(action).GetProperty("applied").GetBoolean(), "redo marks it applied again");
	}

	[Fact]
	public void HistoryLinksMoveAndAcceptTheRunsCheckpoint()
	{
		using Session session = Session.Start();
		Bridge(session.Native("rhino.command", new { command = "Point 1,2,3", runId = "run6" }));
		string action = Path.Combine(session.Run("run6"), "actions", "001", "action.json");
		// Each link gets a new request GUID; chatCwd is URI-escaped and defaults to the session's
		// workspace.
		string Link(string what, string chat = null) =>
			$"TestOpenRavenLink raven://rhino/history/rhino/{what}?run=run6&request={Guid.NewGuid():N}&chatCwd={Uri.EscapeDataString(chat ?? session.Chat)}";

		session.Host.Type(Link("undo"));
		RavenCommandTests.Until(() => session.ObjectCount() == 0, "the undo link takes the run back");
		Assert.False(Json(action).GetProperty("applied").GetBoolean());
		session.Host.Type(Link("redo"));
		RavenCommandTests.Until(() => session.ObjectCount() == 1, "the redo link applies the run again");
		Assert.True(Json(action).GetProperty("applied").GetBoolean());
		session.Host.Type(Link("accept"));
		RavenCommandTests.Until(() => Json(action).TryGetProperty("accepted", out JsonElement accepted) && accepted.GetBoolean(), "the accept link records the acceptance");

		// The home folder as chatCwd is refused, and the object stays (count 1).
		session.Host.Type(Link("undo", session.Host.Home));
		session.Host.WaitFor("^raven_link_failed: raven://rhino/history/rhino/undo: chatCwd must be a Raven chat workspace.");
		Assert.Equal(1, session.ObjectCount());
	}
}
