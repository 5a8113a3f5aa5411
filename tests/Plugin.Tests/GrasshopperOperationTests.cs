/*
 * Drives the Raven plug-in's grasshopper.* and review.* operations end to end against a running
 * host. GhSession starts the host, types the Raven command, waits for the agent and writes a chat
 * folder with an empty meta.json. Tests build GH_Document definitions in memory, save them as .ghx
 * files under the host root and open them through the GrasshopperOpen command. Operations are then
 * posted through Run, and their stdout JSON is parsed. Within a session, operations share the
 * exported canvas.json, settings revisions, undo history and review runs, so the calls in each
 * test depend on their order. The last four tests call RavenCanvasChangePlan, IgniteCanvasService
 * and RavenCleanupDoors directly, without a host.
 */
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using Raven.Core.Services;
using Xunit;

namespace Raven.Plugin.Tests;

/// <summary>
/// The host with the agent running (the Raven command) and a chat workspace; Grasshopper documents are
/// opened from .ghx files as a user opens them, and grasshopper.* operations are posted to the agent as
/// the chat posts them.
/// </summary>
sealed class GhSession : IDisposable
{
	internal readonly Host Host;
	readonly Agent agent;
	/// <summary>
	/// The chat workspace folder. Exported canvases and, unless RAVEN_DIR is set, review runs are
	/// written beneath its .raven folder, as the path assertions below show.
	/// </summary>
	internal readonly string Chat;

	/// <summary>
	/// environment is passed on to the started host; the clean test uses it to set RAVEN_DIR.
	/// Agent.Ready is called only after the Raven command has been typed.
	/// </summary>
	internal GhSession(Dictionary<string, string> environment = null)
	{
		Host = RavenCommandTests.Start(environment: environment);
		Host.Type("Raven");
		agent = Agent.Ready(Host);
		// Chat lies under the host's home, so every session gets a fresh folder. Its .raven folder
		// and meta.json exist before any operation is posted.
		Chat = Path.Combine(Host.Home, "Raven", "user1", "chats", "chat-gh");
		Directory.CreateDirectory(Path.Combine(Chat, ".raven"));
		File.WriteAllText(Path.Combine(Chat, ".raven", "meta.json"), "{}");
	}

	/// <summary>Saves the document as &lt;root&gt;/&lt;file&gt;.ghx and opens it in the host; returns its guid.</summary>
	internal string Open(GH_Document document, string file)
	{
		// file may contain a folder, as in "a/sum", which is why the directory is created first.
		string path = Path.Combine(Host.Root, file + ".ghx");
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		// A failed save fails the test here, before the host is asked to open a file that does not
		// exist.
		Assert.True(new GH_DocumentIO(document).SaveQuiet(path));
		Host.Type("GrasshopperOpen " + path);
		// Waits for the host's open message and returns its second token. For example, in
		// "Grasshopper document sum.ghx <guid> open." the name is skipped and Groups[1] is the
		// guid.
		return Host.WaitFor(@"^Grasshopper document \S+ (\S+) open\.").Groups[1].Value;
	}

	/// <summary>The operation's reply: what the plug-in wrote for it.</summary>
	internal JObject Run(string operation, object args = null) =>
		JObject.Parse(agent.Native(Chat, operation, args).GetProperty("stdout").GetString());

	/// <summary>Exports the canvas and reads it back.</summary>
	internal JObject Canvas(object args = null) => JObject.Parse(File.ReadAllText((string)Run("grasshopper.export", args)["canvasPath"]));

	/// <summary>
	/// Looks up the node with this canvas ID; First throws if there is none. Tests compare these
	/// locations before and after cleanup, undo and redo.
	/// </summary>
	internal static PointF At(JObject canvas, int id)
	{
		JToken location = canvas["Nodes"].First(n => (int)n["ID"] == id)["CanvasLocation"];
		return new PointF((float)location["X"], (float)location["Y"]);
	}

	/// <summary>Waits until the typed command has run (its echo is printed as it starts, on the UI thread that runs operations too).</summary>
	internal void Type(string line)
	{
		Host.Type(line);
		Host.WaitFor("^Command: " + line.Split(' ')[0]);
	}

	/// <summary>The editor's Undo or Redo; what it said.</summary>
	internal string Step(string command)
	{
		// Returns the whole matched line, such as "Grasshopper undo done." or "Nothing to redo.",
		// which the tests compare exactly.
		Host.Type(command);
		return Host.WaitFor(@"^(Grasshopper (undo|redo) done|Nothing to (undo|redo))\.$").Value;
	}

	internal static JObject Json(string path) => JObject.Parse(File.ReadAllText(path));

	public void Dispose() => Host.Dispose();

	/// <summary>
	/// Attributes are created before the pivot is set on them. The object then joins the document,
	/// so the order of Place calls is the order of document.Objects.
	/// </summary>
	internal static T Place<T>(GH_Document document, T obj, float x, float y) where T : IGH_DocumentObject
	{
		obj.CreateAttributes();
		obj.Attributes.Pivot = new PointF(x, y);
		document.AddObject(obj, false);
		return obj;
	}

	/// <summary>
	/// Each value goes into branch {0}. With no values the parameter holds nothing, which makes it
	/// a plain receiver such as node 4, or the empty source in the tree test.
	/// </summary>
	internal static Param_Number Number(GH_Document document, float x, float y, params double[] values)
	{
		Param_Number number = Place(document, new Param_Number(), x, y);
		foreach (double value in values) number.PersistentData.Append(new GH_Number(value), new GH_Path(0));
		return number;
	}

	/// <summary>
	/// Node 1 (2) and node 2 (3) into node 3 (Addition), its result into node 4, all four in group g1
	/// ("Adder"); at the pivots given, else left to right.
	/// </summary>
	internal static GH_Document Sum(params PointF[] at)
	{
		// Default layout: the two inputs at x 0 (y 0 and 60), Addition at (200, 30) and the result
		// at (400, 30), so wires run left to right.
		if (at.Length == 0) at = new[] { new PointF(0, 0), new PointF(0, 60), new PointF(200, 30), new PointF(400, 30) };
		GH_Document document = new();
		// The inputs hold 2 and 3, so once solved the Addition outputs 5, as the solve test
		// checks.
		Param_Number x = Number(document, at[0].X, at[0].Y, 2), y = Number(document, at[1].X, at[1].Y, 3);
		GH_AdditionComponent add = Place(document, new GH_AdditionComponent(), at[2].X, at[2].Y);
		add.Params.Input[0].AddSource(x);
		add.Params.Input[1].AddSource(y);
		Param_Number sum = Number(document, at[3].X, at[3].Y);
		sum.AddSource(add.Params.Output[0]);
		// The group is added last, so document.Objects is x, y, add, sum, group. Index 3 is node
		// 4, and index 4 is the group that the workspace test removes.
		GH_Group group = new() { NickName = "Adder" };
		group.ObjectIDs.AddRange(new[] { x.InstanceGuid, y.InstanceGuid, add.InstanceGuid, sum.InstanceGuid });
		document.AddObject(group, false);
		return document;
	}

	/// <summary>Sum with its wires running right to left, for the cleanup to turn around.</summary>
	internal static GH_Document Backwards() => Sum(new PointF(400, 0), new PointF(400, 100), new PointF(200, 50), new PointF(0, 50));
}

/// <summary>
/// Each test opens its own GhSession, and with it its own host, except the last four, which need
/// none.
/// </summary>
public class GrasshopperOperationTests
{
	[Fact]
	public void ExportWritesTheCanvasAndItsMergeBaseAndSolveReportsOutputsDiagnosticsAndSaves()
	{
		using GhSession gh = new();
		// Sum's objects get node IDs 1 to 4 in the order they were placed; the extra Addition
		// below becomes node 5, outside group g1.
		GH_Document document = GhSession.Sum();
		// Node 5 has no B: it warns that the input collected nothing.
		GhSession.Place(document, new GH_AdditionComponent(), 200, 150).Params.Input[0].AddSource((IGH_Param)document.Objects[0]);
		string guid = gh.Open(document, "sum");

		JObject export = gh.Run("grasshopper.export");
		string canvasPath = (string)export["canvasPath"];
		Assert.Equal(Path.Combine(gh.Chat, ".raven", "gh", "docs", "sum-" + guid.Substring(0, 8), "canvas.json"), canvasPath);
		JObject canvas = JObject.Parse(File.ReadAllText(canvasPath));
		string basePath = Path.Combine(Path.GetDirectoryName(canvasPath), "base-canvas.json");
		// The first export also writes base-canvas.json with the same content, which is kept as
		// the merge base for later edits.
		Assert.True(JToken.DeepEquals(canvas, JObject.Parse(File.ReadAllText(basePath))));
		Assert.Equal("raven.canvas.v1", (string)canvas["SchemaVersion"]);
		Assert.Equal(new[] { 1, 2, 3, 4, 5 }, canvas["Nodes"].Select(n => (int)n["ID"]));
		// Node 3's two inputs are wired from nodes 1 and 2. Node 5 is left out of the group list,
		// which holds only 1 to 4.
		Assert.Equal(new[] { 1, 2 }, canvas["Nodes"][2]["Inputs"].Select(i => (int)i["Connections"][0]["NodeID"]));
		Assert.Equal(new[] { 1, 2, 3, 4 }, canvas["Groups"][0]["Nodes"].Select(n => (int)n));
		string mergeBase = File.ReadAllText(basePath);

		// The full export goes to full-canvas.json and is marked as a read-only projection. The
		// check after it shows that it leaves the merge base byte for byte unchanged.
		JObject full = gh.Run("grasshopper.export", new { full = true });
		Assert.EndsWith("/full-canvas.json", (string)full["canvasPath"]);
		Assert.Equal("read-only-full-projection", (string)JObject.Parse(File.ReadAllText((string)full["canvasPath"]))["Metadata"]["Role"]);
		Assert.Equal(mergeBase, File.ReadAllText(basePath));

		// save = true writes the definition back to the .ghx it was opened from. Node 3's output
		// is 2 + 3 = 5, and node 5, whose B input is unwired, is the only node with a diagnostic.
		JObject solve = gh.Run("grasshopper.solve", new { save = true });
		Assert.True((bool)solve["ok"]);
		Assert.Equal("completed", (string)solve["status"]);
		Assert.Equal("5", (string)solve["outputs"].Single(o => (int)o["nodeId"] == 3)["runtime"]["Content"]);
		JToken diagnostic = Assert.Single(solve["diagnostics"]);
		Assert.Equal(5, (int)diagnostic["nodeId"]);
		Assert.Contains("failed to collect data", (string)diagnostic["warnings"][0]);
		Assert.Equal(Path.Combine(gh.Host.Root, "sum.ghx"), (string)solve["savedPath"]);
		// The file now holds what the plug-in keeps in the definition (its node ids).
		Assert.Contains("raven.ids", File.ReadAllText(Path.Combine(gh.Host.Root, "sum.ghx")));

		// An edited canvas.json is a proposal not yet applied: solving would overwrite it.
		canvas["Nodes"][0]["Nickname"] = "edited";
		// Changing one nickname in canvas.json is enough for solve to refuse with ok false, so the
		// unapplied proposal is not overwritten.
		File.WriteAllText(canvasPath, canvas.ToString());
		JObject refused = gh.Run("grasshopper.solve");
		Assert.False((bool)refused["ok"]);
		Assert.StartsWith("canvas.json has unapplied edits", (string)refused["error"]);
	}

	[Fact]
	public void TreeShowsAParametersBranchesItemsMatchesAndTheDocumentsNulls()
	{
		using GhSession gh = new();
		GH_Document document = new();
		// Node 1 holds 1 and 2 in {0} plus 3 in {1}. Node 2 holds nothing, and node 3 merges both,
		// so its output has 3 items in two branches.
		Param_Number branches = GhSession.Number(document, 0, 0, 1, 2);
		branches.PersistentData.Append(new GH_Number(3), new GH_Path(1));
		Param_Number nothing = GhSession.Number(document, 0, 60);
		GH_MergeComponent merge = GhSession.Place(document, new GH_MergeComponent(), 200, 30);
		merge.Params.Input[0].AddSource(branches);
		merge.Params.Input[1].AddSource(nothing);
		gh.Open(document, "tree");
		gh.Run("grasshopper.export");

		// With only a node given, the tree operation summarises its parameters: the Merge's two
		// inputs, then its output.
		JObject summary = gh.Run("grasshopper.tree", new { node = 3 });
		Assert.Equal(new[] { "input", "input", "output" }, summary["params"].Select(p => (string)p["Kind"]));
		Assert.Equal(3, (int)summary["params"][2]["Items"]);
		// The output can be named as "out0", by its name "Result" or by its index "0"; each form
		// reaches the same parameter.
		JObject tree = gh.Run("grasshopper.tree", new { node = 3, param = "out0" });
		Assert.Equal("branches", (string)tree["mode"]);
		Assert.Equal(new[] { "{0}", "{1}" }, tree["branches"].Select(b => (string)b["Path"]));
		JObject items = gh.Run("grasshopper.tree", new { node = 3, param = "Result", path = "{1}" });
		Assert.Equal("3.0", (string)Assert.Single(items["items"])["Preview"]);
		Assert.Equal("branches", (string)gh.Run("grasshopper.tree", new { node = 3, param = "0" })["mode"]);
		// find matches item previews: the value 2 sits only in branch {0}.
		JObject found = gh.Run("grasshopper.tree", new { node = 3, param = "out0", find = "2" });
		Assert.Equal("{0}", (string)Assert.Single(found["matches"])["Path"]);

		// The empty parameter is where the trouble starts; the merge input it feeds only passes it on.
		JObject nulls = gh.Run("grasshopper.tree", new { mode = "nulls" });
		// The nulls mode scans the whole document. Node 2 is the single source, and node 3's input
		// is reported only as carrying the emptiness on.
		Assert.Equal(2, (int)Assert.Single(nulls["sources"])["NodeID"]);
		JToken propagated = Assert.Single(nulls["propagated"]);
		Assert.Equal((3, "input", "empty"), ((int)propagated["NodeID"], (string)propagated["Kind"], (string)propagated["Issue"]));

		// IDs must be numbers: 9 is not found, and the string "3" is rejected outright rather than
		// parsed.
		Assert.StartsWith("No object with ID 9 ", (string)gh.Run("grasshopper.tree", new { node = 9 })["error"]);
		Assert.StartsWith("node ID is required", (string)gh.Run("grasshopper.tree", new { node = "3" })["error"]);
		Assert.Equal("Param 'out5' not found on node 3.", (string)gh.Run("grasshopper.tree", new { node = 3, param = "out5" })["error"]);
	}

	[Fact]
	public void IndexListsTheComponentServerOnceAndAdoptsALegacyPerDocumentIndex()
	{
		using GhSession gh = new();
		gh.Open(GhSession.Sum(), "sum");
		// The index is built once per installation under the host home's Raven/.raven/gh, not per
		// chat, and the first call reports cached false.
		JObject built = gh.Run("grasshopper.index");
		Assert.True((bool)built["ok"]);
		Assert.False((bool)built["cached"]);
		string index = (string)built["path"];
		Assert.Equal(Path.Combine(gh.Host.Home, "Raven", ".raven", "gh", "component-index.jsonl"), index);
		string[] records = File.ReadAllLines(index);
		// Each component is written as three records, so the line count is exactly three times the
		// component count; Signature and Prototype records are among them.
		Assert.Equal((int)built["components"] * 3, records.Length);
		Assert.Contains(records, r => r.Contains("\"Signature\"") && r.Contains("\"Maths.Operators.Addition\""));
		Assert.Contains(records, r => r.Contains("\"Prototype\"") && r.Contains("\"Sets.Tree.Merge\""));
		Assert.True((bool)gh.Run("grasshopper.index")["cached"]);

		// An index left in the document's own folder by an earlier version moves to the installation.
		string legacy = Path.Combine(gh.Chat, ".raven", "gh");
		Directory.CreateDirectory(legacy);
		string[] files = { "component-index.jsonl", "component-index.meta.json", "component-index.failures.json" };
		// The three index files are moved into the chat's .raven/gh folder, which is where an
		// older per-document index would sit.
		foreach (string file in files) File.Move(Path.Combine(Path.GetDirectoryName(index), file), Path.Combine(legacy, file));
		// The next call finds the index in the chat folder and moves it back: it reports cached,
		// the installation copy has the same lines, and no file is left in the chat folder.
		JObject adopted = gh.Run("grasshopper.index");
		Assert.True((bool)adopted["cached"]);
		Assert.Equal(records, File.ReadAllLines(index));
		Assert.DoesNotContain(files, file => File.Exists(Path.Combine(legacy, file)));
	}

	[Fact]
	public void FocusShowsTheTargetOnTheCanvasAndSelectorsThatMatchNoneOrSeveralListTheOpenDocuments()
	{
		using GhSession gh = new();
		// Both documents are saved as sum.ghx, in the folders a and data, so a bare "sum" selector
		// is ambiguous.
		gh.Open(GhSession.Sum(), "a/sum");
		// "a/sum.ghx" names the folder a, so it does not match data/sum.ghx.
		gh.Open(GhSession.Sum(), "data/sum");

		// With two documents open and none pinned, the operation fails but still lists both open
		// documents.
		JObject unpinned = gh.Run("grasshopper.export");
		Assert.StartsWith("Multiple Grasshopper documents are open and none is pinned.", (string)unpinned["error"]);
		Assert.Equal(2, unpinned["openDocuments"].Count());
		JObject several = gh.Run("grasshopper.export", new { doc = "sum" });
		Assert.Equal("selector 'sum' matches 2 open documents", (string)several["error"]);
		JObject none = gh.Run("grasshopper.export", new { doc = "nothing" });
		Assert.Equal("no open Grasshopper document matches 'nothing'", (string)none["error"]);
		// The document opened last is on the canvas.
		Assert.True(none["openDocuments"][1]["isActive"].Value<bool>(), gh.Host.Output);

		// The selector "a/sum.ghx" names one document, so the export and focus calls that follow
		// act on it alone.
		gh.Run("grasshopper.export", new { doc = "a/sum.ghx" });
		JObject group = gh.Run("grasshopper.focus", new { doc = "a/sum.ghx", group = "g1" });
		Assert.Equal("Adder", (string)group["label"]);
		// The members' bounds and the group's margin of 6.
		Assert.Equal(new[] { -31f, -16f, 431f, 76f }, group["bounds"].Select(v => (float)v));
		// Focusing a/sum.ghx brings it onto the canvas: it is now the active one of the two open
		// documents.
		Assert.Equal(new[] { true, false }, gh.Run("grasshopper.export", new { doc = "nothing" })["openDocuments"].Select(d => (bool)d["isActive"]));
		// ID 99 does not exist and is skipped, so only two nodes are focused. With pivots (0,0)
		// and (0,60) the nodes span X -25 to 25 and Y -10 to 70, with no group margin.
		JObject nodes = gh.Run("grasshopper.focus", new { doc = "a/sum.ghx", nodes = "1,2,99" });
		Assert.Equal(2, (int)nodes["focused"]);
		Assert.Equal(new[] { -25f, -10f, 25f, 70f }, nodes["bounds"].Select(v => (float)v));
		Assert.Equal("no group 'g9' in this document", (string)gh.Run("grasshopper.focus", new { doc = "a/sum.ghx", group = "g9" })["error"]);
	}

	[Fact]
	public void SettingsAreSetAndResetPerUserAndPerDefinitionAndAStaleRevisionConflicts()
	{
		using GhSession gh = new();
		gh.Open(GhSession.Sum(), "sum");
		// The user revision is read first because each set is checked against the revision it
		// expects.
		string start = (string)gh.Run("grasshopper.settings", new { scope = "user" })["revision"];

		JObject user = gh.Run("grasshopper.settings", new { scope = "user", action = "set", key = "layout.cleanup.rowGap", value = 30, expectedRevision = start });
		Assert.True((bool)user["changed"]);
		Assert.Equal(("user", 30.0), ((string)user["origins"]["layout"]["cleanup"]["rowGap"], (double)user["effective"]["layout"]["cleanup"]["rowGap"]));
		Assert.Equal(30, (int)JObject.Parse(File.ReadAllText((string)user["preferencesPath"]))["layout"]["cleanup"]["rowGap"]);

		// start is stale after the first set, so this set conflicts and reports the current
		// revision, which is the one the first set returned.
		JObject stale = gh.Run("grasshopper.settings", new { scope = "user", action = "set", key = "layout.cleanup.rowGap", value = 50, expectedRevision = start });
		Assert.Equal((false, true, (string)user["revision"]), ((bool)stale["ok"], (bool)stale["conflict"], (string)stale["revision"]));
		// A negative gap is rejected even when no expectedRevision is given.
		Assert.False((bool)gh.Run("grasshopper.settings", new { scope = "user", action = "set", key = "layout.cleanup.rowGap", value = -5 })["ok"]);

		// The definition's own value wins over the user's, and is undone with the definition.
		JObject definition = gh.Run("grasshopper.settings", new { action = "set", key = "layout.cleanup.rowGap", value = 40 });
		Assert.Equal(("definition", 40.0), ((string)definition["origins"]["layout"]["cleanup"]["rowGap"], (double)definition["effective"]["layout"]["cleanup"]["rowGap"]));
		// Undoing removes the definition's 40, so the user's 30 is effective again.
		Assert.Equal("Grasshopper undo done.", gh.Step("GrasshopperUndo"));
		Assert.Equal(30.0, (double)gh.Run("grasshopper.settings")["effective"]["layout"]["cleanup"]["rowGap"]);

		// With the definition value undone and the user value reset, the built-in 20 is what is
		// left.
		JObject reset = gh.Run("grasshopper.settings", new { scope = "user", action = "reset", key = "layout.cleanup.rowGap" });
		Assert.Equal(("builtIn", 20.0), ((string)reset["origins"]["layout"]["cleanup"]["rowGap"], (double)reset["effective"]["layout"]["cleanup"]["rowGap"]));
	}

	[Fact]
	public void ColumnsAreSetUndoneAndClearedAgainstTheirRevision()
	{
		using GhSession gh = new();
		gh.Open(GhSession.Sum(), "sum");
		gh.Run("grasshopper.export");
		// Before any set, columns are disabled; the revision read here guards the first set.
		JObject empty = gh.Run("grasshopper.columns");
		Assert.False((bool)empty["enabled"]);
		object[] columns = { new { id = "c1", label = "Stage", groups = new[] { "g1" } } };

		JObject set = gh.Run("grasshopper.columns", new { action = "set", columns, expectedRevision = (string)empty["revision"] });
		Assert.True((bool)set["enabled"]);
		Assert.Equal("c1", (string)set["definition"]["columns"][0]["id"]);
		// Setting again with the old revision fails, because the first set changed it.
		Assert.Equal("Semantic columns changed; read them again before editing.", (string)gh.Run("grasshopper.columns", new { action = "set", columns, expectedRevision = (string)empty["revision"] })["error"]);
		// Two columns claiming the same group g1 are refused.
		Assert.False((bool)gh.Run("grasshopper.columns", new { action = "set", columns = new[] { columns[0], new { id = "c2", label = "Again", groups = new[] { "g1" } } } })["ok"]);

		// Columns are stored in the definition, so its Undo and Redo move the revision back and
		// forth between the states before and after the set.
		Assert.Equal("Grasshopper undo done.", gh.Step("GrasshopperUndo"));
		Assert.Equal((string)empty["revision"], (string)gh.Run("grasshopper.columns")["revision"]);
		Assert.Equal("Grasshopper redo done.", gh.Step("GrasshopperRedo"));
		Assert.Equal((string)set["revision"], (string)gh.Run("grasshopper.columns")["revision"]);
		Assert.Empty(gh.Run("grasshopper.columns", new { action = "clear" })["definition"]["columns"]);
	}

	[Fact]
	public void CleanIsOneReviewableUndoableActionWithItsCheckpoints()
	{
		// Checkpoints go where RAVEN_DIR says, and are read back from there.
		string ravenDir = Path.Combine(Path.GetTempPath(), "raven-tests", Guid.NewGuid().ToString("N"), ".raven");
		using GhSession gh = new(new Dictionary<string, string> { ["RAVEN_DIR"] = ravenDir });
		// Backwards places the chain right to left, so the cleanup has to move node 4, whose place
		// is recorded before it does.
		string guid = gh.Open(GhSession.Backwards(), "sum");
		PointF before = GhSession.At(gh.Canvas(), 4);

		// attachInputs is a setting given for this call over the document's.
		JObject clean = gh.Run("grasshopper.clean", new { attachInputs = true });
		Assert.True((bool)clean["applied"]);
		// The first action in a run is numbered 001.
		Assert.Equal("001", (string)clean["actionId"]);
		JObject canvas = gh.Canvas();
		// After cleanup the chain runs left to right: input, Addition, result.
		Assert.True(GhSession.At(canvas, 1).X < GhSession.At(canvas, 3).X && GhSession.At(canvas, 3).X < GhSession.At(canvas, 4).X);
		PointF after = GhSession.At(canvas, 4);

		// Runs and their actions are stored under RAVEN_DIR's
		// review/runs/<runId>/actions/<actionId>.
		string turn = Path.Combine(ravenDir, "review", "runs", (string)clean["runId"]), step = Path.Combine(turn, "actions", "001");
		JObject action = GhSession.Json(Path.Combine(step, "action.json"));
		Assert.Equal(("grasshopper", "grasshopper.clean", true, true), ((string)action["system"], (string)action["operation"], (bool)action["applied"], (bool)action["reviewable"]));
		Assert.Equal((guid, "ghx-v1"), ((string)action["gh"]["checkpoint"]["documentGuid"], (string)action["gh"]["checkpoint"]["format"]));
		Assert.True(File.Exists((string)action["gh"]["diffPath"]));
		Assert.Equal("pending", (string)GhSession.Json(Path.Combine(turn, "run.json"))["status"]);
		// The checkpoints are the whole definition before and after.
		Assert.Equal(new[] { before, after }, new[] { "grasshopper-before.ghx", "grasshopper-after.ghx" }.Select(name =>
		{
			GH_DocumentIO checkpoint = new();
			Assert.True(checkpoint.Open(Path.Combine(step, name)));
			// Objects[3] is the result parameter, node 4, whose pivot the canvas also reports, so
			// the two checkpoints match the positions seen before and after.
			return checkpoint.Document.Objects[3].Attributes.Pivot;
		}));

		Assert.Equal("Grasshopper undo done.", gh.Step("GrasshopperUndo"));
		Assert.Equal(before, GhSession.At(gh.Canvas(), 4));
		// Undo keeps action.json in step: applied turns false, and Redo turns it back to true.
		Assert.False((bool)GhSession.Json(Path.Combine(step, "action.json"))["applied"]);
		Assert.Equal("Grasshopper redo done.", gh.Step("GrasshopperRedo"));
		Assert.Equal(after, GhSession.At(gh.Canvas(), 4));
		Assert.True((bool)GhSession.Json(Path.Combine(step, "action.json"))["applied"]);

		// Cleaning an already cleaned canvas reports no change.
		Assert.False((bool)gh.Run("grasshopper.clean")["changed"]);
		Assert.True((bool)gh.Run("review.clear", new { runId = (string)clean["runId"], system = "grasshopper" })["scheduled"]);
		// The accept link is opened as a user would click it, and names the run and the chat
		// folder it belongs to.
		gh.Type($"TestOpenRavenLink raven://rhino/history/grasshopper/accept?run={(string)clean["runId"]}&request={Guid.NewGuid():N}&chatCwd={Uri.EscapeDataString(gh.Chat)}");
		gh.Run("grasshopper.change-preview");
		Assert.DoesNotContain("review_clear_failed", gh.Host.Output);
		Assert.True((bool)GhSession.Json(Path.Combine(step, "action.json"))["accepted"]);
	}

	[Fact]
	public void ASettledCanvasCleansToNoChangeAndAReusedActionIndexLeavesTheEarlierAction()
	{
		using GhSession gh = new();
		// Where the cleanup lays the chain out with a column gap of 7.12, but for node 3; node 4's
		// float pivot holds the planned X of 187.12 only nearly.
		gh.Open(GhSession.Sum(new PointF(0, 0), new PointF(0, 26), new PointF(105, 20), new PointF(187.12f, 13)), "sum");
		// Without a scope this gap is the definition's own. The first clean moves only node 3, and
		// the second finds node 4's nearly equal X settled.
		gh.Run("grasshopper.settings", new { action = "set", key = "layout.cleanup.columnGap", value = 7.12 });
		var clean = new { attachInputs = true, runId = "turn-1" };
		Assert.Equal(1, (int)gh.Run("grasshopper.clean", clean)["import"]["nodesUpdated"]);
		Assert.False((bool)gh.Run("grasshopper.clean", new { attachInputs = true })["changed"]);

		// Without RAVEN_DIR, runs go under the chat's .raven folder. The action's file is kept to
		// compare after the refused clean.
		string action = Path.Combine(gh.Chat, ".raven", "review", "runs", "turn-1", "actions", "001", "action.json"), kept = File.ReadAllText(action);
		// The wider gap makes a clean change something again, so the reused runId really reaches
		// action 001 and is refused, leaving its checkpoint untouched.
		gh.Run("grasshopper.settings", new { action = "set", key = "layout.cleanup.columnGap", value = 9 });
		Assert.Equal("This action ID already has a checkpoint; use a new actionIndex.", (string)gh.Run("grasshopper.clean", clean)["error"]);
		Assert.Equal(kept, File.ReadAllText(action));
	}

	[Fact]
	public void ReviewLinksRevertReapplyAndAcceptATurnAndClearsReportWhatTheyCannotFind()
	{
		using GhSession gh = new();
		gh.Open(GhSession.Backwards(), "sum");
		PointF before = GhSession.At(gh.Canvas(), 4);
		string run = (string)gh.Run("grasshopper.clean")["runId"];
		PointF after = GhSession.At(gh.Canvas(), 4);
		string action = Path.Combine(gh.Chat, ".raven", "review", "runs", run, "actions", "001", "action.json");
		// Opens a history link for the given run with a fresh request id and the chat folder, and
		// waits until its command has started.
		void Link(string verb, string id) =>
			gh.Type($"TestOpenRavenLink raven://rhino/history/grasshopper/{verb}?run={id}&request={Guid.NewGuid():N}&chatCwd={Uri.EscapeDataString(gh.Chat)}");

		Link("undo", run);
		Assert.Equal(before, GhSession.At(gh.Canvas(), 4));
		Assert.False((bool)GhSession.Json(action)["applied"]);
		// The restore stands outside the definition's own undo history.
		Assert.Equal("Nothing to undo.", gh.Step("GrasshopperUndo"));
		Link("redo", run);
		Assert.Equal(after, GhSession.At(gh.Canvas(), 4));
		Assert.True((bool)GhSession.Json(action)["applied"]);
		Link("accept", run);
		Assert.True((bool)GhSession.Json(action)["accepted"]);

		// A run with no checkpoints fails asynchronously; the failure shows up only as a line in
		// the host output.
		Link("undo", "other");
		gh.Host.WaitFor("^raven_link_failed: raven://rhino/history/grasshopper/undo: This turn's Grasshopper checkpoint files are not available.");
		Assert.True((bool)gh.Run("review.clear", new { runId = "other", system = "grasshopper" })["scheduled"]);
		gh.Host.WaitFor("^review_clear_failed: could not clear grasshopper review other: This turn's Grasshopper checkpoint files are not available.");
		// An unknown system is treated as missing.
		Assert.Equal("runId and system are required", (string)gh.Run("review.clear", new { runId = run, system = "other" })["error"]);
		Assert.True((bool)gh.Run("review.clear-all")["scheduled"]);
	}

	[Fact]
	public void AWorkspaceTooSmallForTheCleanupIsPreviewedGrownOnApprovalAndAProtectedChangeIsPreviewed()
	{
		using GhSession gh = new();
		// Stacked pivots put the whole chain in one column, so the cleanup has to spread it
		// sideways.
		PointF[] stack = { new(0, 0), new(0, 40), new(0, 100), new(0, 160) };
		GH_Document narrow = GhSession.Sum(stack), locked = GhSession.Sum(stack);
		// Objects[4] is the group that Sum adds last; both copies lose it.
		foreach (GH_Document document in new[] { narrow, locked }) document.RemoveObject(document.Objects[4], false);
		// The workspace W is 120 wide (-60 to 60), too narrow for the chain laid out left to
		// right.
		narrow.ValueTable.SetValue("Raven.Zones", "{\"zones\":[{\"id\":\"w1\",\"mode\":\"workspace\",\"label\":\"W\",\"rect\":[-60,-20,60,190]}]}");
		// A locked area where the cleanup would lay the chain out.
		locked.ValueTable.SetValue("Raven.Zones", "{\"zones\":[{\"id\":\"l1\",\"mode\":\"locked\",\"label\":\"L\",\"rect\":[60,-50,400,250]}]}");
		gh.Open(narrow, "narrow");
		gh.Open(locked, "locked");
		var doc = new { doc = "narrow" };
		gh.Run("grasshopper.export", doc);

		// The overflow applies nothing but leaves a pending workspace preview that proposes a
		// bigger rectangle.
		JObject overflow = gh.Run("grasshopper.clean", new { doc = "narrow", workspace = "W" });
		Assert.Equal("cleaned content exceeds its workspace; no changes applied", (string)overflow["error"]);
		Assert.True((bool)overflow["workspacePreview"]["pending"]);
		JObject shown = gh.Run("grasshopper.workspace-preview", doc);
		Assert.Equal(overflow["workspaceOverflow"][0]["suggestedRect"], shown["proposals"][0]["suggestedRect"]);
		// Showing a rectangle of its own replaces the proposal and gives it a new revision.
		JObject wider = gh.Run("grasshopper.workspace-preview", new { doc = "narrow", action = "show", workspace = "W", rect = new[] { -60, -20, 300, 190 } });
		Assert.NotEqual((string)shown["revision"], (string)wider["revision"]);
		// Accepting against the replaced revision fails, so only the rectangle last shown can be
		// accepted.
		Assert.StartsWith("The workspace preview changed or expired.", (string)gh.Run("grasshopper.workspace-preview", new { doc = "narrow", action = "accept", workspace = "W", expectedRevision = (string)shown["revision"] })["error"]);
		JObject accepted = gh.Run("grasshopper.workspace-preview", new { doc = "narrow", action = "accept", workspace = "W", expectedRevision = (string)wider["revision"] });
		Assert.Equal((true, false), ((bool)accepted["applied"], (bool)accepted["pending"]));
		Assert.Equal(new[] { -60, -20, 300, 190 }, accepted["zones"][0]["rect"].Select(v => (int)v));
		// With W widened to 300 on the right, the same cleanup now fits and is applied.
		Assert.True((bool)gh.Run("grasshopper.clean", new { doc = "narrow", workspace = "W" })["applied"]);
		gh.Run("grasshopper.workspace-preview", new { doc = "narrow", action = "show", workspace = "W", rect = new[] { -60, -20, 400, 190 } });
		Assert.False((bool)gh.Run("grasshopper.workspace-preview", new { doc = "narrow", action = "clear" })["pending"]);

		gh.Run("grasshopper.export", new { doc = "locked" });
		// The locked zone L covers the place the chain would move to, so the clean is refused and
		// a change preview is left instead.
		JObject refused = gh.Run("grasshopper.clean", new { doc = "locked" });
		Assert.Equal("cleanup would change protected content", (string)refused["error"]);
		JObject preview = gh.Run("grasshopper.change-preview", new { doc = "locked" });
		Assert.True((bool)preview["pending"]);
		// Nodes 3 and 4 would move into L; each item names that zone as its reason.
		Assert.Equal(new[] { "3", "4" }, preview["items"].Select(item => (string)item["id"]));
		Assert.All(preview["items"], item => Assert.Equal("L", (string)item["reasons"][0]["zone"]));
		Assert.False((bool)gh.Run("grasshopper.change-preview", new { doc = "locked", action = "clear" })["pending"]);
	}

	[Fact]
	public void AChangePlanProposesNewBoundsAndFramesAGroupWhoseNodeIsPlacedByItsTopLevelPoint()
	{
		// Node 1 gives its place as CanvasLocation and its box as Bounds; node 2 gives a top-level
		// X and Y and a size as W and H. Group g frames node 2.
		JObject before = JObject.Parse("{'Nodes':[{'ID':'1','CanvasLocation':{'X':10,'Y':20},'Geometry':{'Bounds':{'X':5,'Y':15,'Width':40,'Height':30}}},{'ID':'2','X':100,'Y':100,'Geometry':{'W':64,'H':30}}],'Groups':[{'ID':'g','Nodes':['2']}]}");
		JObject after = (JObject)before.DeepClone();
		after["Nodes"][0]["Geometry"]["Bounds"]["Width"] = 80;
		JObject plan = RavenCanvasChangePlan.Build(before, after, JArray.Parse("[{'node':'1'},{'node':'g'}]"));
		// Bounds are X, Y, X+W, Y+H: widening node 1 to 80 gives 5, 15, 85, 45.
		Assert.Equal("[5.0,15.0,85.0,45.0]", plan["items"][0]["proposed"].ToString(Newtonsoft.Json.Formatting.None));
		// Node 2's 64 by 30 box centred on (100,100) runs from 68,85 to 132,115, and the group's
		// frame adds 12 on every side, giving 56, 73, 144, 127.
		Assert.Equal("[56.0,73.0,144.0,127.0]", plan["items"][1]["current"].ToString(Newtonsoft.Json.Formatting.None));
	}

	[Fact]
	public void AWireWhoseSourceLeftTheProposalIsReportedByName()
	{
		GH_Document document = GhSession.Sum();
		// No host here: the service exports a snapshot straight from the in-memory definition, and
		// the proposal starts as its copy.
		var service = new IgniteCanvasService(RavenObjectStore.For(document));
		JObject live = service.ExportSnapshot(document), proposal = (JObject)live.DeepClone();
		// Removing node 1 leaves node 3's input A wired to a source that no longer exists in the
		// proposal.
		proposal["Nodes"].First(n => (int)n["ID"] == 1).Remove();
		JToken change = Assert.Single(service.ImportPrepared(document, proposal, live).Result["connectionChanges"]);
		Assert.Equal(("unexpectedRemoval", 1, "A", "source endpoint no longer resolves"),
			((string)change["Change"], (int)change["Source"]["NodeID"], (string)change["Target"]["Name"], (string)change["Reason"]));
	}

	[Fact]
	public void ANewNodeWithoutAnIdLeavesTheNextIdToTheNodeThatAsksForIt()
	{
		GH_Document document = GhSession.Sum();
		var service = new IgniteCanvasService(RavenObjectStore.For(document));
		JObject live = service.ExportSnapshot(document), proposal = (JObject)live.DeepClone();
		// Two copies of node 4: one without an ID, listed first, and one asking for 5, the ID the store hands out next.
		foreach (int id in new[] { 0, 5 })
		{
			JObject copy = (JObject)proposal["Nodes"].First(n => (int)n["ID"] == 4).DeepClone();
			copy["ID"] = id;
			copy.Remove("Guid");
			((JArray)proposal["Nodes"]).Add(copy);
		}
		// Both copies are added, so the document holds the original four objects plus two, not
		// counting groups.
		Assert.Equal(2, (int)service.ImportPrepared(document, proposal, live).Result["nodesAdded"]);
		Assert.Equal(6, document.Objects.Count(o => o is not GH_Group));
	}

	[Fact]
	public void ARelayInAGroupIsTheDoorOfTheWiresLeavingThroughItWhereAPlainParameterGetsOne()
	{
		// Doors are built with built-in settings only, both setting layers being empty.
		var doors = new RavenCleanupDoors(RavenCanvasSettings.Resolve(RavenCanvasSettings.Empty(), RavenCanvasSettings.Empty()));
		JObject Node(string id, bool relay, params string[] sources) => new()
		{
			["instanceGuid"] = id, ["passthrough"] = relay, ["bounds"] = new JObject { ["y"] = 0, ["height"] = 20 },
			["inputs"] = new JArray(new JObject { ["instanceGuid"] = id + ":in", ["sources"] = new JArray(sources) }),
			["outputs"] = new JArray(new JObject { ["instanceGuid"] = id + ":out" }),
		};
		// r sits in group g and feeds n outside it.
		int Created(bool relay) => doors.Boundary(new JObject { ["objects"] = new JArray(Node("r", relay), Node("n", false, "r:out")) },
			new Dictionary<string, CleanupNode> { ["r"] = new() { Id = "r", W = 50, H = 20 }, ["n"] = new() { Id = "n", X = 300, W = 100, H = 20 } },
			new[] { new JObject { ["id"] = "g", ["memberIds"] = new JArray("r") } }, () => Guid.NewGuid().ToString())["create"].Count();
		// When r is a relay, the wire leaving group g passes through r itself and no door is
		// created; when r is a plain parameter, one door is created.
		Assert.Equal((0, 1), (Created(true), Created(false)));
	}
}
