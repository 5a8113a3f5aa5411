// Stand-in for the Rhino host program's own commands: the few that a user of the stand-in types to
// make, select, move and delete objects, save the document and step through its undo history.
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;

namespace RhinoHost;

internal static class BuiltInCommands
{
	internal static void Register()
	{
		new UndoCommand();
		new RedoCommand();
		new SaveAsCommand();
		new PointCommand();
		new CircleCommand();
		new SelAllCommand();
		new SelNoneCommand();
		new DeleteCommand();
		new MoveCommand();
	}

	/// <summary>Reads "x,y,z" (a missing z is 0).</summary>
	internal static bool GetPoint(string prompt, out Point3d point)
	{
		point = Point3d.Unset;
		var text = "";
		if (RhinoGet.GetString(prompt, false, ref text) != Result.Success) return false;
		var parts = text.Split(',').Select(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN).ToArray();
		if (parts.Length is < 2 or > 3 || parts.Any(double.IsNaN)) return false;
		point = new Point3d(parts[0], parts[1], parts.Length == 3 ? parts[2] : 0);
		return true;
	}
}

internal sealed class UndoCommand : Command
{
	public override string EnglishName => "Undo";
	protected override Result RunCommand(RhinoDoc doc, RunMode mode) => doc.Undo() ? Result.Success : Result.Nothing;
}

internal sealed class RedoCommand : Command
{
	public override string EnglishName => "Redo";
	protected override Result RunCommand(RhinoDoc doc, RunMode mode) => doc.Redo() ? Result.Success : Result.Nothing;
}

internal sealed class SaveAsCommand : Command
{
	public override string EnglishName => "SaveAs";

	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		var path = "";
		if (RhinoGet.GetString("File name to save", false, ref path) != Result.Success) return Result.Cancel;
		return doc.SaveAs(path) ? Result.Success : Result.Failure;
	}
}

internal sealed class PointCommand : Command
{
	public override string EnglishName => "Point";

	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		if (!BuiltInCommands.GetPoint("Location of point object", out var location)) return Result.Cancel;
		RhinoApp.WriteLine("Added " + doc.Objects.Add(new Rhino.Geometry.Point(location)));
		return Result.Success;
	}
}

internal sealed class CircleCommand : Command
{
	public override string EnglishName => "Circle";

	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		var radius = "";
		if (!BuiltInCommands.GetPoint("Center of circle", out var center)
			|| RhinoGet.GetString("Radius", false, ref radius) != Result.Success
			|| !double.TryParse(radius, NumberStyles.Float, CultureInfo.InvariantCulture, out var r))
			return Result.Cancel;
		var id = doc.Objects.Add(new ArcCurve(new Circle(center, r)));
		if (id == Guid.Empty) return Result.Failure;
		RhinoApp.WriteLine("Added " + id);
		return Result.Success;
	}
}

internal sealed class SelAllCommand : Command
{
	public override string EnglishName => "SelAll";

	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		var count = doc.Objects.Sum(o => o.Select(true));
		RhinoApp.WriteLine($"{count} objects selected.");
		return Result.Success;
	}
}

internal sealed class SelNoneCommand : Command
{
	public override string EnglishName => "SelNone";
	protected override Result RunCommand(RhinoDoc doc, RunMode mode) => doc.Objects.UnselectAll() > 0 ? Result.Success : Result.Nothing;
}

internal sealed class DeleteCommand : Command
{
	public override string EnglishName => "Delete";

	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		var count = doc.Objects.GetSelectedObjects(false, false).Count(o => doc.Objects.Delete(o, true));
		RhinoApp.WriteLine($"{count} objects deleted.");
		return count > 0 ? Result.Success : Result.Nothing;
	}
}

internal sealed class MoveCommand : Command
{
	public override string EnglishName => "Move";

	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		var selected = doc.Objects.GetSelectedObjects(false, false).ToArray();
		if (selected.Length == 0 || !BuiltInCommands.GetPoint("Distance to move (x,y,z)", out var motion)) return Result.Cancel;
		var move = Transform.Translation(motion - Point3d.Origin);
		foreach (var item in selected) doc.Objects.Transform(item, move, deleteOriginal: true);
		RhinoApp.WriteLine($"{selected.Length} objects moved.");
		return Result.Success;
	}
}
