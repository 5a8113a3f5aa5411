using System.Text.RegularExpressions;
using Xunit;

namespace Raven.Plugin.Tests;

/// <summary>
/// Live scripts from the host's start: the graph is written into the document's Raven.LiveScripts
/// text (and objects' Raven.LiveScriptIds) with the host's user-text commands, as a user would, and
/// the plug-in's own run report, preview objects and messages are read back from the command line.
/// </summary>
public class LiveScriptTests
{
	const string A = "11111111-1111-1111-1111-111111111111";
	const string B = "22222222-2222-2222-2222-222222222222";
	internal const string CircleNode = "{'language':'csharp','inputs':['radius'],'outputs':['circle'],'source':'circle = new Rhino.Geometry.ArcCurve(new Rhino.Geometry.Circle(Rhino.Geometry.Plane.WorldXY, (double)radius));'}";

	/// <summary>The command that sets one Raven.LiveScripts entry; JSON is written with ' for ".</summary>
	static string Set(string key, string value) =>
		$"-SetDocumentUserText \"Raven.LiveScripts\\{key}\" \"{value.Replace('\'', '"').Replace("\"", "\"\"")}\"";

	static Host Start()
	{
		Host host = Host.Start();
		host.WaitFor("Plug-in CybeBex loaded");
		return host;
	}

	/// <summary>The host with a circle graph (radius 5) typed into its document.</summary>
	static Host StartCircle()
	{
		Host host = Start();
		host.Type(Set("parameter:radius", "5"));
		host.Type(Set("node:" + A, CircleNode));
		return host;
	}

	static Match Describe(Host host, int count)
	{
		host.Type("SelAll");
		host.WaitFor($"^{count} objects selected");
		host.Type("What");
		Match match = host.WaitFor(@"^What: (\S+) (.*)$");
		host.Type("SelNone");
		return match;
	}

	[Fact]
	public void AGraphRunsWhenItsDocumentChangesAndShowsItsOutputAsAPreview()
	{
		using Host host = StartCircle();
		host.WaitFor("live_script_run_completed .*executed_count=1 ");
		Match preview = Describe(host, 1);
		Assert.Equal($"Curve box=-5,-5,0 - 5,5,0 name=\"Raven Live Script preview\" color=ColorFromObject:74,144,226 groups=__Raven_LiveScriptPreview_{A} " +
			$"text=Raven.LiveScriptPreview=1;Raven.LiveScriptPreviewNodeId={A};Raven.LiveScriptPreviewPiece=0;Raven.LiveScriptPreviewSourceObjectId={Guid.Empty}", preview.Groups[2].Value);

		host.Type(Set("parameter:radius", "7"));
		host.WaitFor("live_script_run_completed .*executed_count=1 ");
		Match replaced = Describe(host, 1);
		Assert.Equal(preview.Groups[1].Value, replaced.Groups[1].Value);
		Assert.StartsWith("Curve box=-7,-7,0 - 7,7,0 ", replaced.Groups[2].Value);
	}

	[Fact]
	public void UndoAndRedoOfAParameterEditRunTheGraphAgain()
	{
		using Host host = StartCircle();
		host.Type(Set("parameter:radius", "7"));
		host.WaitFor("live_script_run_completed .*executed_count=1 ");
		host.Type("Undo");
		host.WaitFor("live_script_run_completed .*executed_count=1 ");
		Assert.StartsWith("Curve box=-5,-5,0 - 5,5,0 ", Describe(host, 1).Groups[2].Value);
		host.Type("Redo");
		host.WaitFor("live_script_run_completed .*executed_count=1 ");
		Assert.StartsWith("Curve box=-7,-7,0 - 7,7,0 ", Describe(host, 1).Groups[2].Value);
	}

	[Fact]
	public void AFailingNodeOrGraphIsReportedWithItsOwnMessage()
	{
		using Host host = Start();
		string Fails(string node)
		{
			host.Type(Set("node:" + A, node));
			return host.WaitFor($"live_script_run_failed .*failed_node_id={A} error=(.*?)( diagnostic=.*)?$").Groups[1].Value;
		}
		Assert.StartsWith("Script does not compile: ", Fails("{'language':'csharp','outputs':['a'],'source':'a = ;'}"));
		Assert.Equal("Script failed: DivideByZeroException: Attempted to divide by zero.", Fails("{'language':'csharp','outputs':['a'],'source':'throw new System.DivideByZeroException();'}"));
		Assert.Equal("No python runtime is registered in RhinoCode.", Fails("{'language':'python','outputs':['a'],'source':'a = 1'}"));
		Assert.Equal("Declared output 'a' was not assigned.", Fails("{'language':'csharp','outputs':['a'],'source':'int b = 1;'}"));
		Assert.Equal("Input 'b' has no unique enabled definition.", Fails("{'language':'csharp','inputs':['b'],'outputs':['a'],'source':'a = b;'}"));
		host.Type(Set("node:" + B, "{'language':'csharp','inputs':['a'],'outputs':['b'],'source':'b = a;'}"));
		Assert.Equal("The node participates in a dependency cycle.", host.WaitFor($"live_script_run_failed .*failed_count=2 .*error=(.*?) diagnostic=").Groups[1].Value);
	}

	[Fact]
	public void ModifiersRunOnEachAttachedObjectInChainOrder()
	{
		using Host host = Start();
		// Move by 10 in x, then mark twice the moved maximum x: the other order would give 12 and 14. The
		// entries are written in another order than the chain's: the chain alone says whose output is shown.
		host.Type(Set("node:" + B, "{'language':'csharp','inputs':['geometry'],'outputs':['marked'],'geometryOutput':'marked','source':'var box = ((Rhino.Geometry.GeometryBase)geometry).GetBoundingBox(true); marked = new Rhino.Geometry.Point(new Rhino.Geometry.Point3d(box.Max.X * 2, 0, 0));'}"));
		host.Type(Set("node:" + A, "{'language':'csharp','inputs':['geometry'],'outputs':['moved'],'geometryOutput':'moved','source':'var g = ((Rhino.Geometry.GeometryBase)geometry).Duplicate(); g.Transform(Rhino.Geometry.Transform.Translation(10, 0, 0)); moved = g;'}"));
		host.Type("Circle 0,0,0 1");
		host.Type("Circle 0,0,0 2");
		host.Type("SelAll");
		host.Type($"-SetUserText Raven.LiveScriptIds \"[\"\"{A}\"\",\"\"{B}\"\"]\"");
		host.Type("SelNone");
		host.WaitFor("live_script_run_completed .*executed_count=2 ");
		string saved = Path.Combine(host.Root, "saved.txt");
		host.Type($"SaveAs \"{saved}\"");
		host.Close();
		string[] objects = File.ReadAllLines(saved).Where(line => line.StartsWith("object\t")).Select(line => line.Split('\t')[2] + " " + line.Split('\t')[3]).OrderBy(line => line).ToArray();
		Assert.Equal(new[] { "Curve -1,-1,0 - 1,1,0", "Curve -2,-2,0 - 2,2,0", "Point 22,0,0 - 22,0,0", "Point 24,0,0 - 24,0,0" }, objects);
	}

	[Fact]
	public void ACopyOfAPreviewStaysAPreview()
	{
		using Host host = StartCircle();
		host.WaitFor("live_script_run_completed");
		host.Type("SelAll");
		host.Type("Copy 10,0,0");
		host.WaitFor("^1 objects copied");
		host.Type("SelNone");
		Assert.All(new[] { Describe(host, 2), host.WaitFor("^What: .*") }, what => Assert.Contains(" text=Raven.LiveScriptPreview=1;", what.Value));
	}

	[Fact]
	public void TheBakeCommandsPlanFirstAndAskBeforeBaking()
	{
		using Host host = StartCircle();
		host.WaitFor("live_script_run_completed");
		host.Type("RavenBakeLiveScripts");
		host.WaitFor("^Select Live Script output geometry or an attached source first.$");
		host.Type("RavenBakeLiveScriptOutputs");
		host.WaitFor("^Select Live Script output geometry or an attached source first.$");
		// With something to bake the command goes on to its confirmation dialog, which needs an Eto
		// platform this machine lacks; nothing is baked.
		host.Type("RavenBakeAllLiveScripts");
		host.WaitFor("^Platform instance is null");
		Assert.Contains("text=Raven.LiveScriptPreview=1;", Describe(host, 1).Groups[2].Value);
	}

	[Fact]
	public void TheParameterOverlayComesUpForASelectionWhoseScriptsReadAParameterWithAUi()
	{
		using Host host = StartCircle();
		host.WaitFor("live_script_run_completed");
		Describe(host, 1);
		host.Type(Set("parameter-ui:radius", "return React.createElement('b', null, props.value);"));
		host.Type("SelAll");
		// The overlay goes as far as making its window, which needs an Eto platform this machine lacks.
		host.WaitFor("^live_script_selection_overlay_failed: Platform instance is null");
		Assert.Single(Regex.Matches(host.Close(), "live_script_selection_overlay_failed"));
	}
}
