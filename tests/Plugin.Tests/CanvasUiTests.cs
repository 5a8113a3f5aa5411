/*
 * Drives the Grasshopper plug-in's canvas UI inside the test process. Studio loads the plug-in,
 * builds one document editor, and feeds mouse events, key events and paint calls to its canvas by
 * calling the controls' protected handlers through reflection. Tests then read results from widget
 * hit tests, rendered pixels, the zones service and files under a per-run temp folder. KeptValues
 * sets up an Eto platform whose handlers only store property values, so the search window's Eto
 * code runs without showing anything. The canvas collection runs its tests one at a time, and each
 * one sets Studio's environment variables for its run through CanvasTest and restores them
 * afterwards.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using CybeBex;
using CybeBex.CanvasUI;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Raven.Core.Services;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Xunit;

namespace Raven.Plugin.Tests;

/// <summary>
/// The Grasshopper plug-in loaded into this process as the host loads it (the component server's
/// LoadAssembly), then one editor made as the host makes it; documents made by the tests are shown
/// on its canvas at zoom 1 with canvas units equal to control pixels, and the mouse and keys reach
/// the canvas through its own handlers.
/// </summary>
static class Studio
{
	/// <summary>
	/// Made on first use of Canvas and kept for the rest of the process, so every test works on
	/// this one editor and canvas and must leave widgets where it found them.
	/// </summary>
	static GH_DocumentEditor editor;
	/// <summary>
	/// A new folder for each test process, so files from an earlier run are never read back.
	/// </summary>
	static readonly string Root = Path.Combine(Path.GetTempPath(), "raven-tests", "canvas-" + Guid.NewGuid().ToString("N"));
	/// <summary>
	/// This machine's places for the plug-in: mono keeps the home it started with, so the documents
	/// folder is the dev-mode workspace and the settings and log folders are the XDG ones.
	/// </summary>
	internal static readonly Dictionary<string, string> Environment = new()
	{
		["devmode"] = "1",
		["RAVEN_WORKSPACE"] = Path.Combine(Root, "home", "Raven", "user1", "canvas"),
		["RAVEN_DATA_ROOT"] = Path.Combine(Root, "data"),
		["RHINO_DATA_FOLDER"] = Path.Combine(Root, "rhino"),
		["XDG_CONFIG_HOME"] = Path.Combine(Root, "home", ".config"),
		["XDG_DATA_HOME"] = Path.Combine(Root, "home", ".local", "share"),
		["OTEL_COLLECTOR_URI"] = "http://127.0.0.1:9",
	};
	/// <summary>
	/// The documents folder the plug-in uses here; the search test puts a second mirror beside it.
	/// </summary>
	internal static string Workspace => Environment["RAVEN_WORKSPACE"];

	internal static GH_Canvas Canvas
	{
		get
		{
			if (editor != null) return editor.Canvas;
			// The plug-in assembly is loaded before the editor is made, in the order the host
			// uses.
			Instances.ComponentServer.LoadAssembly(typeof(CybeBexAssemblyPriority).Assembly);
			editor = new GH_DocumentEditor { ClientSize = new Size(900, 600) };
			// Forces the window handles to be created without showing the form, so the canvas can
			// paint and handle events.
			editor.CreateControl();
			return editor.Canvas;
		}
	}

	/// <summary>
	/// Single throws unless exactly one widget of that type is on the canvas.
	/// </summary>
	internal static T Widget<T>() => Canvas.Widgets.OfType<T>().Single();

	/// <summary>Shows a new document of the given objects on the canvas.</summary>
	internal static GH_Document Show(params IGH_DocumentObject[] objects)
	{
		GH_Canvas canvas = Canvas;
		// Each shown document gets a new Rhino document of its own; the plug-in's folder for the
		// document (ZonesFile, CanvasPath) is derived from that pair.
		var doc = new GH_Document { RhinoDocument = RhinoDoc.Create() };
		foreach (IGH_DocumentObject obj in objects) doc.AddObject(obj, false);
		Instances.DocumentServer.AddDocument(doc);
		// The zoom is reset before the document is attached, so every test starts with canvas
		// units equal to control pixels even after an earlier test zoomed out.
		Zoom(1f);
		canvas.Document = doc;
		return doc;
	}

	/// <summary>Zooms about the point that stays at the control's top-left corner (0,0).</summary>
	internal static void Zoom(float zoom)
	{
		Canvas.Viewport.Zoom = zoom;
		// MidPoint is the canvas point at the control's centre. Setting it to half the client size
		// divided by the zoom pins canvas (0,0) to the control's corner, so a control pixel equals
		// the canvas point times the zoom. For example, at zoom 0.3 canvas point (400,350) lands
		// on control pixel (120,105).
		Canvas.Viewport.MidPoint = new PointF(Canvas.ClientSize.Width / 2f / zoom, Canvas.ClientSize.Height / 2f / zoom);
	}

	internal static T At<T>(T obj, float x, float y, string nick = null) where T : IGH_DocumentObject
	{
		// Attributes are created on demand. ExpireLayout makes the bounds follow the new pivot,
		// which the padlock and halo tests read from.
		if (obj.Attributes == null) obj.CreateAttributes();
		if (nick != null) obj.NickName = nick;
		obj.Attributes.Pivot = new PointF(x, y);
		obj.Attributes.ExpireLayout();
		return obj;
	}

	internal static GH_Group Group(string name, params IGH_DocumentObject[] members)
	{
		var group = new GH_Group { NickName = name };
		// The group only records member instance ids, so its members must be added to the same
		// document.
		foreach (IGH_DocumentObject member in members) group.ObjectIDs.Add(member.InstanceGuid);
		return group;
	}

	/// <summary>
	/// Calls the control's protected handler directly, so the canvas or widget code runs without a
	/// window message or focus; the target defaults to the shared canvas.
	/// </summary>
	internal static void Raise(string handler, EventArgs e, Control canvas = null) =>
		typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(canvas ?? Canvas, new object[] { e });

	/// <summary>
	/// Coordinates are truncated to whole pixels; the down event counts one click.
	/// </summary>
	internal static void Down(float x, float y, MouseButtons button = MouseButtons.Left) => Raise("OnMouseDown", new MouseEventArgs(button, 1, (int)x, (int)y, 0));
	/// <summary>
	/// A move reports zero clicks but keeps the left button held, so handlers read it as a drag.
	/// </summary>
	internal static void Move(float x, float y) => Raise("OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, (int)x, (int)y, 0));
	internal static void Up(float x, float y) => Raise("OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, (int)x, (int)y, 0));
	internal static void Click(float x, float y) { Down(x, y); Up(x, y); }
	/// <summary>
	/// The drag passes through its midpoint, so the handlers see two moves before the release.
	/// </summary>
	internal static void Drag(float x0, float y0, float x1, float y1) { Down(x0, y0); Move((x0 + x1) / 2, (y0 + y1) / 2); Move(x1, y1); Up(x1, y1); }
	/// <summary>
	/// Returns whether a handler marked the key as handled; the tests use this to tell whether the
	/// zones editor still listens.
	/// </summary>
	internal static bool Key(Keys key) { var e = new KeyEventArgs(key); Raise("OnKeyDown", e); return e.Handled; }

	/// <summary>The canvas painted by its own paint into a bitmap.</summary>
	internal static Bitmap Render()
	{
		GH_Canvas canvas = Canvas;
		var bitmap = new Bitmap(canvas.ClientSize.Width, canvas.ClientSize.Height);
		using (Graphics g = Graphics.FromImage(bitmap))
			typeof(GH_Canvas).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(canvas, new object[] { new PaintEventArgs(g, canvas.ClientRectangle) });
		return bitmap;
	}

	/// <summary>
	/// Renders a fresh bitmap on every call, so each pixel reflects the state at that moment.
	/// </summary>
	internal static Color Pixel(float x, float y) { using Bitmap b = Render(); return b.GetPixel((int)x, (int)y); }
	/// <summary>
	/// The colour expected where nothing is drawn over the canvas.
	/// </summary>
	internal static readonly Color Background = Color.FromArgb(212, 208, 200);
}

/// <summary>
/// An Eto platform whose every handler only keeps the values set on it: Eto's own widget code and
/// the plug-in's code under its windows run, and nothing is shown (no Eto platform is served here).
/// </summary>
public class KeptValues : DispatchProxy
{
	/// <summary>
	/// Values are keyed by property name, so a set followed by a get returns the value; each
	/// handler proxy has its own dictionary.
	/// </summary>
	readonly Dictionary<string, object> values = new();
	protected override object Invoke(MethodInfo method, object[] args)
	{
		// A setter with one argument stores it under the property name without the "set_" prefix.
		if (method.Name.StartsWith("set_") && args.Length == 1) { values[method.Name.Substring(4)] = args[0]; return null; }
		if (method.Name.StartsWith("get_") && values.TryGetValue(method.Name.Substring(4), out object value)) return value;
		// Any other call gets a default: zero, false or a default struct for value types, and null
		// for reference types and void. For example, a bool getter that was never set returns
		// false.
		return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
	}

	sealed class Platform : Eto.Platform
	{
		public override string ID => "kept-values";
		public Platform()
		{
			MethodInfo create = typeof(DispatchProxy).GetMethod("Create");
			// Registers a proxy factory for every public nested, non-generic IHandler interface in
			// Eto's assembly. The foreach variable is fresh for each pass, so each lambda creates
			// a proxy of its own interface type.
			foreach (Type type in typeof(Eto.Widget).Assembly.GetTypes().Where(t => t.IsInterface && t.IsNestedPublic && t.Name == "IHandler" && !t.ContainsGenericParameters))
				Add(type, () => create.MakeGenericMethod(type, typeof(KeptValues)).Invoke(null, null));
		}
	}

	/// <summary>
	/// The Eto application is process-wide, so it is created only once and later calls keep the
	/// first one.
	/// </summary>
	internal static void Start() { if (Eto.Forms.Application.Instance == null) new Eto.Forms.Application(new Platform()); }
}

/// <summary>The canvas tests run alone, so the environment they set reaches no host that other tests start.</summary>
[CollectionDefinition("canvas", DisableParallelization = true)]
public class CanvasCollection { }

/// <summary>Sets Studio's environment for one test and puts the process's back after it.</summary>
public abstract class CanvasTest : IDisposable
{
	/// <summary>
	/// Field initializers run before the constructor body, so these are the values from before the
	/// test. A variable that was unset is saved as null, and setting null on Dispose removes it
	/// again.
	/// </summary>
	readonly Dictionary<string, string> saved = Studio.Environment.Keys.ToDictionary(k => k, System.Environment.GetEnvironmentVariable);
	protected CanvasTest() { foreach (var pair in Studio.Environment) System.Environment.SetEnvironmentVariable(pair.Key, pair.Value); }
	public void Dispose() { foreach (var pair in saved) System.Environment.SetEnvironmentVariable(pair.Key, pair.Value); }
}

[Collection("canvas")]
public class CanvasUiTests : CanvasTest
{
	static IReadOnlyList<CybeBexZonesService.Zone> Zones(GH_Document doc) => CybeBexZonesService.Get(doc);
	/// <summary>
	/// Each document's zones are also written as zones.json in the plug-in's folder for that
	/// document.
	/// </summary>
	static string ZonesFile(GH_Document doc) => Path.Combine(RavenGhNativeDocument.DocumentDirectory(doc.RhinoDocument, doc), "zones.json");

	[Fact]
	public void ChatWidgetDragsAndItsVisibilityComesBackOnANewVersion()
	{
		Studio.Show();
		var chat = Studio.Widget<CybeBexWidget>();
		Assert.Equal("Raven UI", chat.Name);
		// The widget starts at control point (25,107) and the drag moves it by (200,200).
		Assert.True(chat.Contains(new Point(25, 107), PointF.Empty));
		Studio.Drag(25, 107, 225, 307);
		Assert.True(chat.Contains(new Point(225, 307), PointF.Empty));
		Assert.False(chat.Contains(new Point(25, 107), PointF.Empty));

		// Hidden by the user: a canvas made by the same version keeps it hidden, one made after an
		// upgrade shows it again.
		chat.Visible = false;
		// Creating a new canvas makes the plug-in decide the widget's visibility again from the
		// stored version.
		new GH_Canvas().Dispose();
		Assert.False(chat.Visible);
		// Stores an older version, as if the current one had just been installed over it.
		Instances.Settings.SetValue("Raven.ChatWidget.LastInstalledVersion", "0.0.1.0");
		new GH_Canvas().Dispose();
		Assert.True(chat.Visible);
		// Drags the widget back so later tests on the shared canvas find it at (25,107).
		Studio.Drag(225, 307, 25, 107);
		Assert.Equal(typeof(CybeBexWidget).Assembly.GetName().Version.ToString(), Instances.Settings.GetValue("Raven.ChatWidget.LastInstalledVersion", ""));
	}

	[Fact]
	public void TagChipClickTogglesItsTextAndTagsToggleForEachDocument()
	{
		var sum = Studio.At(new GH_AdditionComponent(), 300, 200);
		GH_Document doc = Studio.Show(sum);
		var store = RavenObjectStore.For(doc);
		int id = store.GetOrAssignId(sum.InstanceGuid);
		store.SetTag(id, "total of the inputs");
		Studio.Render();
		// Scans rows 150 to 189 at x 300 for the chip of this tag; the chip checks run after a
		// Render so they see the chips as last drawn.
		float y = Enumerable.Range(150, 40).First(v => CybeBexCanvasArtist.TagAt(new PointF(300, v)) == id);
		// The chip's right edge is the last x in 300..599 that still hits the tag.
		float Right() => Enumerable.Range(300, 300).Last(x => CybeBexCanvasArtist.TagAt(new PointF(x, y)) == id);
		float shortChip = Right();

		Studio.Click(300, y);
		Studio.Render();
		// The first click widens the chip by more than 40 pixels to show the text; the second
		// click brings back the exact short width.
		Assert.True(Right() > shortChip + 40);
		Studio.Click(300, y);
		Studio.Render();
		Assert.Equal(shortChip, Right());

		// Hidden for this document only: its chips go and clicks pass to the canvas.
		CybeBexTagsWidget.TagsVisible = false;
		Studio.Render();
		Assert.Null(CybeBexCanvasArtist.TagAt(new PointF(300, y)));
		Assert.False(Studio.Widget<CybeBexTagsWidget>().Visible);
		var other = Studio.Show();
		Assert.True(CybeBexTagsWidget.TagsVisible);
		Studio.Canvas.Document = doc;
		Assert.False(CybeBexTagsWidget.TagsVisible);
		// Turned back on so later tests on the same document start with tags visible.
		CybeBexTagsWidget.TagsVisible = true;
	}

	[Fact]
	public void UtilitiesToggleGatesZonesDoorsSearchButtonAndZonesEditor()
	{
		var source = Studio.At(new Param_Number(), 200, 300, "a");
		var door = Studio.At(new Param_GenericObject(), 350, 300, "door");
		var sink = Studio.At(new GH_AdditionComponent(), 500, 300);
		GH_Document doc = Studio.Show(source, door, sink, Studio.Group("In", source));
		door.AddSource(source);
		sink.Params.Input[0].AddSource(door);
		// A locked zone spanning (600,100) to (750,220); pixel (700,190) lies inside it.
		CybeBexZonesService.Write(doc, new[] { new CybeBexZonesService.Zone { Mode = "locked", Rect = new RectangleF(600, 100, 150, 120) } });
		var search = Studio.Widget<CybeBexSearchWidget>();

		// Each Pixel call renders again. The door parameter between source and sink is drawn with
		// a blue tint inside it.
		Color zone = Studio.Pixel(700, 190), doorInside = Studio.Pixel(365, 306);
		Assert.NotEqual(Studio.Background.ToArgb(), zone.ToArgb());
		Assert.True(doorInside.B > doorInside.R + 20);
		Studio.Render();
		Assert.True(search.Contains(new Point(25, 175), PointF.Empty));

		// With utilities off, the zone is not drawn, the door paints plain Gainsboro, the search
		// button stops hit-testing, and the zones button at (25,141) does nothing.
		CybeBexUtilitiesWidget.UtilitiesVisible = false;
		Assert.Equal(Studio.Background.ToArgb(), Studio.Pixel(700, 190).ToArgb());
		Assert.Equal(Color.Gainsboro.ToArgb(), Studio.Pixel(365, 306).ToArgb());
		Assert.False(search.Contains(new Point(25, 175), PointF.Empty));
		Studio.Click(25, 141);
		Assert.False(CybeBexZonesEditor.IsEditing(Studio.Canvas));

		CybeBexUtilitiesWidget.UtilitiesVisible = true;
		Studio.Click(25, 141);
		Assert.True(CybeBexZonesEditor.IsEditing(Studio.Canvas));
		// The last click leaves edit mode, so the next test on the shared canvas starts outside
		// it.
		Studio.Click(25, 141);
	}

	[Fact]
	public void ZonesEditorCreatesMovesResizesRenamesSwitchesAndDeletesZones()
	{
		var free = Studio.At(new GH_AdditionComponent(), 650, 450);
		GH_Document doc = Studio.Show(free);
		Studio.Click(25, 141);
		Assert.True(CybeBexZonesEditor.IsEditing(Studio.Canvas));

		// A 20-pixel drag makes no zone; the 100 by 80 drag below makes one.
		Studio.Drag(300, 300, 320, 320);
		Assert.Empty(Zones(doc));
		Studio.Drag(300, 300, 400, 380);
		var zone = Assert.Single(Zones(doc));
		// The first zone is a workspace with a numbered default label, and its id is stored both
		// in the document's value table and in zones.json.
		Assert.Equal(("workspace", "Workspace 1", new RectangleF(300, 300, 100, 80)), (zone.Mode, zone.Label, zone.Rect.Value));
		Assert.Contains(zone.Id, doc.ValueTable.GetValue("Raven.Zones", ""));
		Assert.Contains(zone.Id, File.ReadAllText(ZonesFile(doc)));

		// A drag from inside the zone moves it by (50,20): (300,300) becomes (350,320) and the
		// size stays 100 by 80.
		Studio.Drag(350, 340, 400, 360);
		Assert.Equal(new RectangleF(350, 320, 100, 80), Zones(doc)[0].Rect);
		// A drag from the bottom-right corner (450,400) by (50,30) resizes the zone to 150 by 110
		// and keeps its top-left corner.
		Studio.Drag(450, 400, 500, 430);
		Assert.Equal(new RectangleF(350, 320, 150, 110), Zones(doc)[0].Rect);
		Studio.Render();

		// The mode button sits left of the delete button above the zone's top-right corner; the
		// default name follows the mode.
		Studio.Click(500 - 18 - 5 - 9, 320 - 6 - 9);
		Assert.Equal(("locked", "Locked 1"), (Zones(doc)[0].Mode, Zones(doc)[0].Label));

		// A double-click renames the zone to the name typed at the prompt.
		_ = new CanvasMouseProbe();
		// The probe takes the handler name and coordinates as its three answers, and the rename
		// prompt takes "Inputs". If no prompt took that word, RunScript would try it as a command
		// and return false.
		Assert.True(RhinoApp.RunScript("TestCanvasMouse OnMouseDoubleClick 400 350 Inputs", false));
		Assert.Equal("Inputs", Zones(doc)[0].Label);

		// Object padlocks lock and unlock the object under them.
		RectangleF b = free.Attributes.Bounds;
		// The padlock sits 9 pixels in from the object's top-right corner. The first click adds a
		// zone whose Node is the object's store id, and the second click removes it.
		Studio.Click(b.Right - 9, b.Top + 9);
		var own = Zones(doc).Single(z => z.Node != null);
		Assert.Equal(RavenObjectStore.For(doc).GetId(free.InstanceGuid), own.Node);
		Studio.Click(b.Right - 9, b.Top + 9);
		Assert.DoesNotContain(Zones(doc), z => z.Node != null);

		// Esc backs out of the selection, Delete removes the selected zone, the delete button too.
		Studio.Click(400, 350);
		// A click inside the zone selects it. Escape is handled and clears the selection, so the
		// following Delete is not handled.
		Assert.True(Studio.Key(Keys.Escape));
		Assert.False(Studio.Key(Keys.Delete));
		Studio.Click(400, 350);
		Assert.True(Studio.Key(Keys.Delete));
		Assert.Empty(Zones(doc));
		Studio.Drag(100, 100, 200, 200);
		// The new 100 by 100 zone's delete button is at (191,85), 9 pixels left of the right edge
		// and 15 pixels above the top.
		Studio.Click(200 - 9, 100 - 6 - 9);
		Assert.Empty(Zones(doc));
		// The JSON is parsed and written again without formatting, so layout differences in the
		// file do not matter.
		Assert.Equal("{\"zones\":[]}", JObject.Parse(File.ReadAllText(ZonesFile(doc))).ToString(Newtonsoft.Json.Formatting.None));

		// Esc with nothing selected leaves edit mode and unhooks the keys.
		Assert.True(Studio.Key(Keys.Escape));
		Assert.False(CybeBexZonesEditor.IsEditing(Studio.Canvas));
		// Once edit mode is left, Escape is no longer handled because the editor has released the
		// keys.
		Assert.False(Studio.Key(Keys.Escape));
	}

	[Fact]
	public void ZonesEditorClickOnAGroupTogglesItsWorkspace()
	{
		var a = Studio.At(new Param_Number(), 200, 200, "a");
		var b = Studio.At(new Param_Number(), 400, 300, "b");
		GH_Document doc = Studio.Show(a, b, Studio.Group("Inputs", a, b));
		// A Raven export gives the group its id.
		new IgniteCanvasService(RavenObjectStore.For(doc)).ExportToJson(doc);
		Studio.Click(25, 141);

		// (300,250) lies between the two members, inside the group's bounds. The first click adds
		// a workspace named after the group, and the second click removes it.
		Studio.Click(300, 250);
		var zone = Assert.Single(Zones(doc));
		Assert.Equal(("workspace", "Workspace: Inputs"), (zone.Mode, zone.Label));
		Studio.Click(300, 250);
		Assert.Empty(Zones(doc));
		// Leaves edit mode for later tests.
		Studio.Click(25, 141);
	}
}

[Collection("canvas")]
public class CanvasDrawingTests : CanvasTest
{
	[Fact]
	public void GroupCardsShowAtOverviewZoomAndAPressDragsTheGroupsContents()
	{
		var a = Studio.At(new Param_Number(), 200, 200, "a");
		var b = Studio.At(new GH_AdditionComponent(), 600, 450);
		var group = Studio.Group("Inputs", a, b);
		group.Description = "Numbers that feed the sum";
		GH_Document doc = Studio.Show(a, b, group);
		// No card is found at zoom 1.
		Assert.Null(CybeBexCanvasArtist.GroupCardAt(Studio.Canvas, new PointF(400, 300)));
		Color plain = Studio.Pixel(400, 350);
		Studio.Zoom(0.3f);
		// At zoom 0.3 the control point is the canvas point times 0.3 (see Studio.Zoom).
		Color card = Studio.Pixel(400 * 0.3f, 350 * 0.3f);
		Studio.Render();
		Assert.True(card.G > plain.G + 30, card + " over " + plain);

		// A 9-pixel drag at zoom 0.3 is 30 canvas units, so member a moves from (200,200) to
		// (230,230) and both members end up selected.
		Studio.Drag(400 * 0.3f, 350 * 0.3f, 430 * 0.3f, 380 * 0.3f);
		Assert.Equal(2, doc.SelectedCount);
		Assert.Equal(new PointF(230, 230), a.Attributes.Pivot);

		// The lock menu locks the group, then offers to remove its own lock; members show who protects them.
		var menu = new ContextMenuStrip();
		CybeBexLockMenu.Append(menu, Studio.Canvas, new[] { group });
		menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Lock selection from Raven").PerformClick();
		var zone = Assert.Single(CybeBexZonesService.Get(doc));
		Assert.Equal(("locked", RavenObjectStore.For(doc).GetGroupId(group.InstanceGuid)), (zone.Mode, zone.Group));
		menu = new ContextMenuStrip();
		CybeBexLockMenu.Append(menu, Studio.Canvas, new[] { a });
		// A member's menu shows which lock protects it as a disabled item.
		Assert.Contains(menu.Items.OfType<ToolStripMenuItem>(), i => i.Text == "Protected by Locked: Inputs" && !i.Enabled);
		menu = new ContextMenuStrip();
		CybeBexLockMenu.Append(menu, Studio.Canvas, new[] { group });
		menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Allow Raven to reference outputs").PerformClick();
		Assert.False(CybeBexZonesService.Get(doc)[0].AllowReferences);
		menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Remove own Raven locks").PerformClick();
		Assert.Empty(CybeBexZonesService.Get(doc));
	}

	[Fact]
	public void ArtistDrawsReviewHalosFocusAndTheChangePreview()
	{
		var created = Studio.At(new GH_AdditionComponent(), 200, 200);
		var edited = Studio.At(new GH_AdditionComponent(), 450, 200);
		var moved = Studio.At(new GH_AdditionComponent(), 700, 200);
		var focused = Studio.At(new Param_Number(), 200, 420, "f");
		GH_Document doc = Studio.Show(created, edited, moved, focused);
		CanvasOverlayService.SetDiff(doc.DocumentID, new[] { created.InstanceGuid }, new[] { edited.InstanceGuid }, new[] { moved.InstanceGuid });
		CanvasFocusHighlight.Set(doc, new[] { focused.InstanceGuid });
		// The before graph is an export of the document; the after graph is a copy with the moved
		// node placed 250 units lower, and the change list names only that node.
		var before = RavenLayoutGraph.Parse(new IgniteCanvasService(RavenObjectStore.For(doc)).ExportToJson(doc, true));
		var after = (JObject)before.DeepClone();
		var node = after["Nodes"].Single(n => (int)n["ID"] == RavenObjectStore.For(doc).GetId(moved.InstanceGuid));
		node["CanvasLocation"]["Y"] = (float)node["CanvasLocation"]["Y"] + 250;
		RavenCanvasChangePreview.Show(doc, before, after, new JArray(new JObject { ["node"] = node["ID"].ToString() }));
		// The zoom is set again after the preview is shown, so the positions below are canvas
		// positions.
		Studio.Zoom(1f);

		using Bitmap canvas = Studio.Render();
		// Each halo is sampled 4 pixels left of the object's bounds and 10 pixels below its top.
		Color Halo(IGH_DocumentObject obj) => canvas.GetPixel((int)obj.Attributes.Bounds.Left - 4, (int)obj.Attributes.Bounds.Top + 10);
		Color green = Halo(created), amber = Halo(edited), grey = Halo(moved), blue = Halo(focused), legend = canvas.GetPixel(300, 20);
		// The overlay is cleared before the checks, so it is gone even when one of them fails.
		CanvasOverlayService.Clear(doc.DocumentID);
		Assert.True(green.G > green.R + 10, "created " + green);
		Assert.True(amber.R > amber.B + 40, "edited " + amber);
		Assert.True(grey.R < Studio.Background.R - 10 && Math.Abs(grey.R - grey.B) < 10, "moved " + grey);
		Assert.True(blue.B > blue.R + 20, "focused " + blue);
		Assert.True(legend.R > 245 && legend.B < 240, "legend " + legend);
	}

	static void Open(ToolStripMenuItem item) =>
		typeof(ToolStripDropDownItem).GetMethod("OnDropDownShow", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(item, new object[] { EventArgs.Empty });

	static ToolStripMenuItem Row(ToolStripMenuItem menu, string text) => menu.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == text);

	[Fact]
	public void DisplayMenuTogglesRavenUnderSunglassesAndDropsItsWidgetRows()
	{
		Studio.Show();
		// Runs queued UI work and the Idle handlers before the menu is read.
		RhinoApp.RaiseIdle();
		var display = Instances.DocumentEditor.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "&Display");
		Open(display);
		var widgets = Row(display, "Canvas Widgets");
		Open(widgets);
		Assert.Equal(new[] { "Raven UI", "Raven Search" }, widgets.DropDownItems.OfType<ToolStripMenuItem>().Select(i => i.Text));

		var sunglasses = Row(display, "Sunglasses");
		Open(sunglasses);
		var tags = Row(sunglasses, "Raven Tags");
		var cards = Row(sunglasses, "Raven Group Cards");
		Assert.True(tags.Checked && cards.Checked);
		tags.PerformClick();
		cards.PerformClick();
		Assert.False(CybeBexTagsWidget.TagsVisible || CybeBexCanvasArtist.GroupCardsVisible);
		// A new document gets tags and cards back on, and reopening the menu must not add a second
		// "Raven Tags" row.
		Studio.Show();
		Open(display);
		Open(sunglasses);
		Assert.Single(sunglasses.DropDownItems.OfType<ToolStripMenuItem>(), i => i.Text == "Raven Tags");
		Assert.True(Row(sunglasses, "Raven Tags").Checked && Row(sunglasses, "Raven Group Cards").Checked);
	}

	static void Raise(Eto.Widget control, string handler, EventArgs e) =>
		control.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(control, new object[] { e });

	[Fact]
	public void SearchFindsGroupsInEveryMirrorFocusesThemAndKeepsHistory()
	{
		// The Eto platform must exist before the search window is made.
		KeptValues.Start();
		var x = Studio.At(new Param_Number(), 200, 300, "x");
		var group = Studio.Group("Inputs", x);
		group.Description = "the numbers";
		GH_Document doc = Studio.Show(x, group);
		string mirror = RavenGhNativeDocument.CanvasPath(doc.RhinoDocument, doc);
		Directory.CreateDirectory(Path.GetDirectoryName(mirror));
		// The mirror of the open document is written where the plug-in looks for it.
		File.WriteAllText(mirror, new IgniteCanvasService(RavenObjectStore.For(doc)).ExportToJson(doc));
		// A second mirror, for a document that is not open, placed in a folder beside the
		// workspace.
		string other = Path.Combine(Path.GetDirectoryName(Studio.Workspace), "other", ".raven", "gh", "docs", "other-1a2b3c4d", "canvas.json");
		Directory.CreateDirectory(Path.GetDirectoryName(other));
		File.WriteAllText(other, new JObject
		{
			["DocumentGuid"] = Guid.NewGuid().ToString(),
			["Nodes"] = new JArray(new JObject { ["ID"] = 1, ["QualifiedName"] = "Params.Primitive.Data", ["Nickname"] = "total" }),
			["Groups"] = new JArray(new JObject { ["ID"] = "g1", ["Nickname"] = "Outputs", ["Nodes"] = new JArray(1) }),
		}.ToString());

		Studio.Render();
		// A click on the search button opens the search window, which is the last form Eto knows.
		Studio.Click(25, 175);
		var form = Eto.Forms.Application.Instance.Windows.OfType<Eto.Forms.Form>().Last();
		var box = form.FindChild<Eto.Forms.TextBox>("search-query");
		var list = form.FindChild<Eto.Forms.ListBox>("search-results");
		var status = form.FindChild<Eto.Forms.Label>("search-status");
		var back = form.FindChild<Eto.Forms.Button>("search-back");
		var forward = form.FindChild<Eto.Forms.Button>("search-forward");
		var lockButton = form.FindChild<Eto.Forms.Button>("search-lock");
		string[] Rows() => list.Items.Select(i => i.Text).ToArray();
		void Search(string text)
		{
			box.Text = text;
			Raise(box, "OnTextChanged", EventArgs.Empty);
			// Text is set, then TextChanged and Enter are raised, as typing and pressing Enter
			// would.
			Raise(box, "OnKeyDown", new Eto.Forms.KeyEventArgs(Eto.Forms.Keys.Enter, Eto.Forms.KeyEventType.KeyDown));
		}
		Assert.Equal(new[] { "Inputs   " }, Rows());

		Search("outputs");
		// A match from the other mirror can only be previewed, and the status line says so.
		Assert.Equal(new[] { "Outputs   ⇄ 1   — other" }, Rows());
		Assert.Equal("Preview only · this document is not open.", status.Text);
		Search("numbers");
		Assert.Equal("", status.Text);
		Assert.Contains(group.InstanceGuid, CanvasFocusHighlight.Active(doc));
		// Matching the description focuses the open group and centres the viewport on it
		// horizontally.
		Assert.Equal(group.Attributes.Bounds.Left + group.Attributes.Bounds.Width / 2, Studio.Canvas.Viewport.MidPoint.X);

		// Back returns to the preview result with both buttons enabled; Forward then returns to
		// the newest result and disables itself.
		Raise(back, "OnClick", EventArgs.Empty);
		Assert.Equal("Preview only · this document is not open.", status.Text);
		Assert.True(back.Enabled && forward.Enabled);
		Raise(forward, "OnClick", EventArgs.Empty);
		Assert.Equal("", status.Text);
		Assert.False(forward.Enabled);

		Assert.Equal("Lock", lockButton.Text);
		// Lock adds a locked zone for the focused group and the button flips to Unlock.
		Raise(lockButton, "OnClick", EventArgs.Empty);
		Assert.Equal("Unlock", lockButton.Text);
		Assert.Equal(RavenObjectStore.For(doc).GetGroupId(group.InstanceGuid), Assert.Single(CybeBexZonesService.Get(doc)).Group);
		// Closed so a later search test finds its own form last.
		form.Close();
	}
}

/// <summary>TestCanvasMouse &lt;handler&gt; x y: a left-button mouse event on the active Grasshopper canvas, at that control point.</summary>
public sealed class CanvasMouseProbe : Command
{
	public override string EnglishName => "TestCanvasMouse";

	/// <summary>
	/// Prompts for three answers in order, taken from the script's words or the host's input. Any
	/// answer that is not Success, including an empty one since acceptNothing is false, cancels.
	/// The coordinates must parse as integers.
	/// </summary>
	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		string handler = "", x = "", y = "";
		if (RhinoGet.GetString("Handler", false, ref handler) != Result.Success || RhinoGet.GetString("X", false, ref x) != Result.Success
			|| RhinoGet.GetString("Y", false, ref y) != Result.Success) return Result.Cancel;
		// Sent to the active canvas, so the probe also works in a host where the test has no
		// reference to the editor.
		Studio.Raise(handler, new MouseEventArgs(MouseButtons.Left, 1, int.Parse(x), int.Parse(y), 0), Instances.ActiveCanvas);
		return Result.Success;
	}
}

/// <summary>The canvas UI as the host stand-in puts it up at its start, on a canvas showing a document that is opened there.</summary>
public class CanvasHostTests
{
	[Fact]
	public void AClickOnTheChatWidgetOpensChatAsTheRavenCommandDoes()
	{
		using Host host = RavenCommandTests.Start();
		string ghx = Path.Combine(host.Root, "sum.ghx");
		var io = new GH_DocumentIO(new GH_Document());
		io.Document.AddObject(Studio.At(new GH_AdditionComponent(), 300, 200), false);
		// The saved file holds one addition component at (300,200).
		Assert.True(io.SaveQuiet(ghx));
		host.Type("GrasshopperOpen " + ghx);
		host.WaitFor(@"^Grasshopper document sum \S+ open\.");
		Assert.Contains("Raven loaded. Click the Raven canvas widget to open chat, or drag it to reposition.", host.Output);

		// Press and release over the chat widget's starting point.
		host.Type("TestCanvasMouse OnMouseDown 25 107");
		host.Type("TestCanvasMouse OnMouseUp 25 107");
		Agent.Ready(host);
		// In this host the chat panel's constructor fails, and Panels reports that as "could not
		// be created"; the test expects this and no launch failure.
		Assert.Contains("Panel Raven could not be created", host.Output);
		Assert.DoesNotContain("plugin_launch_failed", host.Output);
	}
}
