using System.Text;
using System.Text.Json;
using CybeBex.LiveScript;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Xunit;

namespace Raven.Plugin.Tests;

/// <summary>
/// Parallelization is off, so these tests never overlap with others that read the process-wide
/// environment variables or the static Opened path.
/// </summary>
[CollectionDefinition(nameof(LiveScriptSessionTests), DisableParallelization = true)]
public class LiveScriptSessionCollection { }

/// <summary>
/// What the Live Script panel, its page, the bake dialog and the Script Editor hand-off do, called
/// here under their Eto views (which cannot open on this machine): documents are made in this
/// process with the live-script hub started as the plug-in starts it, and the script engine
/// stand-in beside the tests.
/// </summary>
[Collection(nameof(LiveScriptSessionTests))]
public class LiveScriptSessionTests
{
	/// <summary>
	/// Document string section where the tests write keys prefixed "parameter:", "parameter-ui:"
	/// and "node:" directly.
	/// </summary>
	const string Section = "Raven.LiveScripts";
	const string A = "11111111-1111-1111-1111-111111111111";
	const string B = "22222222-2222-2222-2222-222222222222";
	/// <summary>
	/// A node that reads the input size and outputs a point at x = size, so with size 3 the point
	/// sits at (3, 0, 0).
	/// </summary>
	const string Dot = "{\"language\":\"csharp\",\"inputs\":[\"size\"],\"outputs\":[\"dot\"],\"source\":\"dot = new Rhino.Geometry.Point(new Rhino.Geometry.Point3d((double)size, 0, 0));\"}";
	/// <summary>
	/// Replaces the single quotes of the shared circle node with double quotes so the stored value
	/// is JSON.
	/// </summary>
	static readonly string Circle = LiveScriptTests.CircleNode.Replace('\'', '"');

	static LiveScriptSessionTests()
	{
		// A new folder per test process, so home and data root start empty.
		string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "raven-tests", "live-" + Guid.NewGuid().ToString("N"))).FullName;
		Environment.SetEnvironmentVariable("HOME", Path.Combine(root, "home"));
		Environment.SetEnvironmentVariable("RAVEN_DATA_ROOT", Path.Combine(root, "data"));
		Environment.SetEnvironmentVariable("OTEL_COLLECTOR_URI", "http://127.0.0.1:9");
		// The variables are set before Initialize, so the orchestrator starts with this root
		// already in place.
		RhinoLiveScriptOrchestrator.Initialize();
		// The instance is made once here; the Script Editor test reads the path it received from
		// its static Opened field.
		new ScriptEditorCommand();
	}

	/// <summary>A document holding a circle graph (radius 5), run once.</summary>
	static RhinoDoc CircleDocument(string ui = null)
	{
		RhinoDoc doc = RhinoDoc.Create();
		doc.Strings.SetString(Section, "parameter:radius", "5");
		// The UI entry is written only when given, so documents without it hold exactly two
		// entries.
		if (ui != null) doc.Strings.SetString(Section, "parameter-ui:radius", ui);
		doc.Strings.SetString(Section, "node:" + A, Circle);
		// RunNow finishes the first run, so previews exist when the document is returned.
		RhinoLiveScriptOrchestrator.RunNow(doc);
		return doc;
	}

	/// <summary>
	/// Radius uses Single, which throws unless exactly one preview exists; the tests compare its
	/// box's maximum X with the radius set.
	/// </summary>
	static RhinoObject[] Previews(RhinoDoc doc) => doc.Objects.Where(LiveScriptPreviewObjects.IsPreview).ToArray();
	static double Radius(RhinoDoc doc) => Previews(doc).Single().Geometry.GetBoundingBox(true).Max.X;

	/// <summary>Raises Idle, as the host does between commands, until the document's queued run is done.</summary>
	static void Idle(RhinoDoc doc)
	{
		// At most 500 ticks of 10 ms sleep, about five seconds plus Idle time, before failing.
		for (int tick = 0; tick < 500; tick++)
		{
			RhinoApp.RaiseIdle();
			// Checked right after raising Idle, so a run that ends on the first tick returns
			// without sleeping.
			if (!RhinoLiveScriptOrchestrator.IsRunPending(doc)) return;
			Thread.Sleep(10);
		}
		Assert.Fail("The Live Script run did not finish.");
	}

	[Fact]
	public async Task PauseHoldsRunsBackWhileRequestedAndForcedRunsStillGo()
	{
		RhinoDoc doc = CircleDocument();
		RhinoLiveScriptOrchestrator.SetPaused(doc, true);
		// While paused, this change only queues; the radius stays 5 until RequestRun forces a run
		// to 7.
		doc.Strings.SetString(Section, "parameter:radius", "7");
		Idle(doc);
		Assert.Equal(5, Radius(doc));
		RhinoLiveScriptOrchestrator.RequestRun(doc);
		Idle(doc);
		Assert.Equal(7, Radius(doc));
		doc.Strings.SetString(Section, "parameter:radius", "8");
		Idle(doc);
		Assert.Equal(7, Radius(doc));
		// A forced RunNowAsync goes through despite the pause and publishes 8; unpausing then runs
		// the held change to 9.
		Assert.Equal(LiveScriptNodeState.Succeeded, (await RhinoLiveScriptOrchestrator.RunNowAsync(doc)).Nodes.Single().State);
		Assert.Equal(8, Radius(doc));
		doc.Strings.SetString(Section, "parameter:radius", "9");
		RhinoLiveScriptOrchestrator.SetPaused(doc, false);
		Idle(doc);
		Assert.Equal(9, Radius(doc));
		doc.Close();
	}

	[Fact]
	public void SpeedModeRunsForTheDisplayOnlyAndLeavingItPublishesAgain()
	{
		RhinoDoc doc = CircleDocument();
		Guid preview = Previews(doc).Single().Id;
		RhinoLiveScriptOrchestrator.SetSpeedMode(doc, true);
		doc.Strings.SetString(Section, "parameter:radius", "7");
		Idle(doc);
		// In speed mode the status already shows input 7 while the published preview still
		// measures 5.
		Assert.Equal("7", Convert.ToString(RhinoLiveScriptOrchestrator.Status(doc).Nodes.Single().Inputs.Single().Value));
		Assert.Equal(5, Radius(doc));
		RhinoLiveScriptOrchestrator.SetSpeedMode(doc, false);
		Idle(doc);
		Assert.Equal(7, Radius(doc));
		// Leaving speed mode republishes into the same preview object rather than replacing it.
		Assert.Equal(preview, Previews(doc).Single().Id);
		doc.Close();
	}

	/// <summary>What the bake dialog does once the user confirms: the plan baked as the session's definition update.</summary>
	static void Bake(RhinoDoc doc, LiveScriptBakePlan plan) =>
		RhinoLiveScriptOrchestrator.Publish(doc, () => LiveScriptBaker.Bake(doc, plan));

	[Fact]
	public void ABakeOfTheSelectedGraphThenOfTheDocumentLeavesOrdinaryObjects()
	{
		RhinoDoc doc = CircleDocument();
		doc.Strings.SetString(Section, "parameter:size", "3");
		doc.Strings.SetString(Section, "node:" + B, Dot);
		RhinoLiveScriptOrchestrator.RunNow(doc);
		RhinoObject circle = Previews(doc).Single(item => item.ObjectType == ObjectType.Curve);
		doc.Objects.Select(circle.Id);
		LiveScriptBakePlan plan = LiveScriptBaker.PlanSelected(doc);
		// The selected circle yields one node, one object and two entry keys, the circle node and
		// its radius parameter.
		Assert.Equal((1, 1, 2), (plan.NodeIds.Count, plan.ObjectIds.Count, plan.EntryKeys.Count));

		Bake(doc, plan);
		Assert.Equal(ObjectType.Point, Previews(doc).Single().ObjectType);
		// Only the dot node and its size parameter remain after the first bake.
		Assert.Equal(new[] { "node:" + B, "parameter:size" }, doc.Strings.GetEntryNames(Section).OrderBy(key => key, StringComparer.Ordinal));
		RhinoObject baked = doc.Objects.FindId(circle.Id);
		Assert.Equal(5, baked.Geometry.GetBoundingBox(true).Max.X);
		Assert.DoesNotContain(baked.Attributes.GetUserStrings().AllKeys, key => key.StartsWith("Raven."));

		Bake(doc, LiveScriptBaker.PlanAll(doc));
		Assert.Empty(Previews(doc));
		Assert.Empty(doc.Strings.GetEntryNames(Section));
		// After baking everything, the circle and the point are the two ordinary objects left.
		Assert.Equal(2, doc.Objects.Count);
		doc.Close();
	}

	[Fact]
	public void AnOutputBakeFreezesThePreviewAndKeepsTheGraph()
	{
		RhinoDoc doc = CircleDocument();
		RhinoObject preview = Previews(doc).Single();
		doc.Objects.Select(preview.Id);
		Bake(doc, LiveScriptBaker.PlanSelectedOutputs(doc));
		RhinoLiveScriptOrchestrator.RunNow(doc);
		Assert.Empty(Previews(doc));
		Assert.False(LiveScriptPreviewObjects.IsPreview(doc.Objects.FindId(preview.Id)));
		// The output bake adds a bakedInstances list to the node's JSON, and both the node and
		// radius entries stay.
		Assert.Contains($"\"bakedInstances\":[\"{Guid.Empty}\"]", doc.Strings.GetValue(Section, "node:" + A));
		Assert.Equal(2, doc.Strings.GetEntryNames(Section).Length);
		doc.Close();
	}

	[Fact]
	public void ThePageIsBuiltFromTheViewStateWithItsScriptsAndStyles()
	{
		RhinoDoc doc = CircleDocument("return React.createElement('b', null, props.value);");
		LiveScriptViewState state = RhinoLiveScriptOrchestrator.GetViewState(doc);
		using JsonDocument full = JsonDocument.Parse(state.FullJson);
		Assert.Equal(5, full.RootElement.GetProperty("parameters").GetProperty("radius").GetInt32());
		Assert.Equal("succeeded", full.RootElement.GetProperty("status").GetProperty("nodes")[0].GetProperty("state").GetString());
		Assert.Equal(new[] { "node:" + A, "parameter-ui:radius", "parameter:radius" },
			full.RootElement.GetProperty("entries").EnumerateArray().Select(entry => entry.GetProperty("key").GetString()).OrderBy(key => key, StringComparer.Ordinal));
		// The controls JSON carries no entries, unlike the full JSON.
		Assert.False(JsonDocument.Parse(state.ControlsJson).RootElement.TryGetProperty("entries", out _));

		string html = LiveScriptDocument.Create(state.Sources, state.Controls, false, presentation: true);
		// Cuts out the argument of JSON.parse; it is a JSON string literal, so it is deserialized
		// to a string and then parsed again.
		string boot = html.Split(new[] { "window.__RAVEN_BOOTSTRAP__=JSON.parse(" }, StringSplitOptions.None)[1].Split(new[] { ");</script>" }, StringSplitOptions.None)[0];
		using JsonDocument bootstrap = JsonDocument.Parse(JsonSerializer.Deserialize<string>(boot));
		Assert.Equal("return React.createElement('b', null, props.value);", bootstrap.RootElement.GetProperty("sources").GetProperty("radius").GetString());
		Assert.True(bootstrap.RootElement.GetProperty("presentation").GetBoolean());
		Assert.Contains("--raven-text", bootstrap.RootElement.GetProperty("theme").GetString());
		Assert.Contains("@license React", html);
		Assert.Contains("raven-live-script://bridge?payload=", html);
		doc.Close();
	}

	[Fact]
	public void BridgeEditsClaimTheParameterCommitUndoablyAndRelease()
	{
		RhinoDoc doc = CircleDocument();
		// Base64url without padding: '+' becomes '-', '/' becomes '_' and trailing '=' are
		// dropped.
		static Uri Bridge(string json) => new("raven-live-script://bridge?payload=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_'));
		Assert.True(LiveScriptProtocol.TryParse(Bridge("{\"type\":\"set\",\"requestId\":\"1\",\"name\":\"radius\",\"value\":7,\"phase\":\"commit\"}"), out LiveScriptRequest request, out _));
		Assert.False(LiveScriptProtocol.TryParse(Bridge("{\"type\":\"set\"}"), out _, out string error));
		Assert.Equal("'requestId' must be a non-empty string.", error);

		Guid panel = Guid.NewGuid(), overlay = Guid.NewGuid();
		RhinoLiveScriptOrchestrator.BeginParameterEdit(doc, "radius", panel);
		Assert.Equal("Parameter 'radius' is being edited in another control.",
			Assert.Throws<InvalidOperationException>(() => RhinoLiveScriptOrchestrator.SetParameterValue(doc, "radius", 8L, overlay)).Message);
		RhinoLiveScriptOrchestrator.SetParameterValue(doc, request.Name, LiveScriptJson.Normalize(request.Value), panel);
		Idle(doc);
		Assert.Equal(7, Radius(doc));
		// This overlay write raises no error; Undo then reverts it alone, leaving the panel's
		// committed 7.
		RhinoLiveScriptOrchestrator.SetParameterValue(doc, "radius", 8L, overlay);
		Assert.True(doc.Undo());
		Idle(doc);
		Assert.Equal("7", doc.Strings.GetValue(Section, "parameter:radius"));
		Assert.Equal(7, Radius(doc));
		RhinoLiveScriptOrchestrator.BeginParameterEdit(doc, "radius", overlay);
		RhinoLiveScriptOrchestrator.ReleaseParameters(doc, overlay, "radius");
		// The panel can claim again once the overlay has released the parameter.
		RhinoLiveScriptOrchestrator.BeginParameterEdit(doc, "radius", panel);
		doc.Close();
	}

	[Fact]
	public void ANodeEditedInScriptEditorComesBackAsOneUndoableEdit()
	{
		RhinoDoc doc = CircleDocument();
		LiveScriptNodeEditor editor = new(doc.RuntimeSerialNumber);
		// Only "node:" keys can be edited; a parameter key throws.
		Assert.Throws<ArgumentException>(() => editor.EditNode(doc, "parameter:radius"));
		editor.EditNode(doc, "node:" + A);
		string file = ScriptEditorCommand.Opened;
		Assert.EndsWith(".cs", file);
		Assert.StartsWith("circle = new Rhino.Geometry.ArcCurve(", File.ReadAllText(file));

		// Doubling radius in the file and synchronizing gives a radius of 10; one Undo brings back
		// 5.
		File.WriteAllText(file, File.ReadAllText(file).Replace("(double)radius", "(double)radius * 2"));
		editor.SynchronizeOpenNodeScripts(doc);
		Idle(doc);
		Assert.Equal(10, Radius(doc));
		Assert.True(doc.Undo());
		Idle(doc);
		Assert.Equal(5, Radius(doc));

		// After the undo, the document no longer matches the last synchronized source and the file
		// changed too, so synchronizing reports a conflict.
		File.WriteAllText(file, "circle = null;");
		Assert.Contains("changed in both the document and Script Editor",
			Assert.Throws<InvalidOperationException>(() => editor.SynchronizeOpenNodeScripts(doc)).Message);
		doc.Close();
	}

	/// <summary>Rhino's Script Editor as `_-ScriptEditor _Open "path"` reaches it: the file it was asked to open.</summary>
	sealed class ScriptEditorCommand : Command
	{
		internal static string Opened;
		public override string EnglishName => "ScriptEditor";

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			string option = "", path = "";
			// Reads the option, then the file path; if either prompt does not succeed the command
			// cancels, and a missing file gives Failure.
			if (RhinoGet.GetString("Option", false, ref option) != Result.Success || RhinoGet.GetString("File", false, ref path) != Result.Success) return Result.Cancel;
			Opened = path;
			return File.Exists(path) ? Result.Success : Result.Failure;
		}
	}
}
