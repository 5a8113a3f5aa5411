// Stand-in for Grasshopper's part of the host program: after the Grasshopper plug-ins are loaded,
// the editor and its canvas are made when a display exists, and the GrasshopperOpen command opens
// a .gh or .ghx file as a Grasshopper document that belongs to the Rhino document and shows it in the
// editor; GrasshopperUndo and GrasshopperRedo are the editor's Undo and Redo.
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Commands;
using Rhino.Input;

namespace RhinoHost;

internal static class GrasshopperHost
{
	internal static void Start()
	{
		new GrasshopperOpenCommand();
		new GrasshopperUndoCommand();
		new GrasshopperRedoCommand();
		if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
		try { new GH_DocumentEditor { ClientSize = new System.Drawing.Size(1000, 700) }; }
		catch (Exception error) { RhinoApp.WriteLine("Grasshopper editor unavailable: " + (error.InnerException?.Message ?? error.Message)); }
	}

	/// <summary>Undoes or redoes the last record of the document on the canvas (without a canvas, the last one opened).</summary>
	internal static Result Step(bool redo)
	{
		var document = Instances.ActiveCanvas?.Document ?? Instances.DocumentServer.LastOrDefault();
		var done = document != null && (redo ? document.UndoServer.Redo() : document.UndoServer.Undo());
		RhinoApp.WriteLine(done ? $"Grasshopper {(redo ? "redo" : "undo")} done." : $"Nothing to {(redo ? "redo" : "undo")}.");
		return done ? Result.Success : Result.Nothing;
	}
}

internal sealed class GrasshopperUndoCommand : Command
{
	public override string EnglishName => "GrasshopperUndo";
	protected override Result RunCommand(RhinoDoc doc, RunMode mode) => GrasshopperHost.Step(false);
}

internal sealed class GrasshopperRedoCommand : Command
{
	public override string EnglishName => "GrasshopperRedo";
	protected override Result RunCommand(RhinoDoc doc, RunMode mode) => GrasshopperHost.Step(true);
}

internal sealed class GrasshopperOpenCommand : Command
{
	public override string EnglishName => "GrasshopperOpen";

	/// <summary>Reads the file, keeps the document for the Rhino document, shows it on the canvas of the editor and solves it.</summary>
	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		var path = "";
		if (RhinoGet.GetString("Grasshopper file to open", false, ref path) != Result.Success) return Result.Cancel;
		var io = new GH_DocumentIO();
		if (!io.Open(path))
		{
			RhinoApp.WriteLine($"Could not open {path} as a Grasshopper document.");
			return Result.Failure;
		}
		var document = io.Document;
		document.RhinoDocument = doc;
		Instances.DocumentServer.AddDocument(document);
		if (Instances.ActiveCanvas != null) Instances.ActiveCanvas.Document = document;
		Instances.DocumentEditor?.Show();
		document.NewSolution(false);
		RhinoApp.WriteLine($"Grasshopper document {document.DisplayName} {document.DocumentID} open.");
		return Result.Success;
	}
}
