// Stand-in for the Rhino host program's own commands: the few that a user of the stand-in types to
// make, select, describe, move, copy and delete objects, set document and object user text, save the
// document, open and close documents and step through the undo history.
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
		new NewCommand();
		new CloseCommand();
		new PointCommand();
		new CircleCommand();
		new SelAllCommand();
		new SelNoneCommand();
		new DeleteCommand();
		new MoveCommand();
		new CopyCommand();
		new SetDocumentUserTextCommand();
		new SetUserTextCommand();
		new WhatCommand();
	}

	/// <summary>Reads "x,y,z" (a missing z is 0).</summary>
	internal static bool GetPoint(string prompt, out Point3d point)
	{
		// Unlike Rhino, which also takes points picked in a viewport, only typed text is read
		// here: "1,2" gives (1,2,0), while "1,2,3,4" or any part that does not parse as an
		// invariant-culture number makes the prompt count as cancelled.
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

/// <summary>Opens a new, untitled document, which becomes the active one.</summary>
internal sealed class NewCommand : Command
{
	public override string EnglishName => "New";

	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		RhinoApp.WriteLine($"Document {RhinoDoc.Create().RuntimeSerialNumber} open.");
		return Result.Success;
	}
}

/// <summary>Closes the active document; another open one becomes active.</summary>
internal sealed class CloseCommand : Command
{
	public override string EnglishName => "Close";

	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		if (doc == null) return Result.Nothing;
		doc.Close();
		RhinoApp.WriteLine($"Document {doc.RuntimeSerialNumber} closed.");
		return Result.Success;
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
		// With nothing selected, Rhino's Delete prompts for objects to delete; this one deletes
		// nothing and returns Nothing.
		var count = doc.Objects.GetSelectedObjects(false, false).Count(o => doc.Objects.Delete(o, true));
		RhinoApp.WriteLine($"{count} objects deleted.");
		return count > 0 ? Result.Success : Result.Nothing;
	}
}

internal class MoveCommand : Command
{
	public override string EnglishName => "Move";
	/// <summary>Copy leaves the selected objects where they are and adds moved copies.</summary>
	protected virtual bool Copies => false;

	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		var selected = doc.Objects.GetSelectedObjects(false, false).ToArray();
		// Rhino's Move and Copy ask for a point to move from and one to move to; here one typed
		// point is the displacement from the origin, so "2,0,0" shifts each selected object two
		// units along x.
		if (selected.Length == 0 || !BuiltInCommands.GetPoint($"Distance to {EnglishName.ToLowerInvariant()} (x,y,z)", out var motion)) return Result.Cancel;
		var move = Transform.Translation(motion - Point3d.Origin);
		foreach (var item in selected) doc.Objects.Transform(item, move, deleteOriginal: !Copies);
		RhinoApp.WriteLine($"{selected.Length} objects {(Copies ? "copied" : "moved")}.");
		return Result.Success;
	}
}

internal sealed class CopyCommand : MoveCommand
{
	public override string EnglishName => "Copy";
	protected override bool Copies => true;
}

/// <summary>Sets a document user text entry, its key given as "Section\Entry"; an empty value deletes it.</summary>
internal sealed class SetDocumentUserTextCommand : Command
{
	public override string EnglishName => "SetDocumentUserText";

	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		string key = "", value = "";
		if (RhinoGet.GetString("Key", false, ref key) != Result.Success || key.IndexOf('\\') <= 0) return Result.Cancel;
		var answer = RhinoGet.GetString("Value", true, ref value);
		if (answer == Result.Cancel) return Result.Cancel;
		var section = key.Substring(0, key.IndexOf('\\'));
		var entry = key.Substring(section.Length + 1);
		if (answer == Result.Nothing) doc.Strings.Delete(section, entry);
		else doc.Strings.SetString(section, entry, value);
		return Result.Success;
	}
}

/// <summary>Sets a user text entry on the selected objects; an empty value deletes it.</summary>
internal sealed class SetUserTextCommand : Command
{
	public override string EnglishName => "SetUserText";

	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		var selected = doc.Objects.GetSelectedObjects(false, false).ToArray();
		string key = "", value = "";
		// Rhino prompts for objects when none are selected; here an empty selection cancels.
		if (selected.Length == 0 || RhinoGet.GetString("Key", false, ref key) != Result.Success) return Result.Cancel;
		var answer = RhinoGet.GetString("Value", true, ref value);
		if (answer == Result.Cancel) return Result.Cancel;
		foreach (var item in selected)
		{
			var attributes = item.Attributes.Duplicate();
			if (answer == Result.Nothing) attributes.DeleteUserString(key);
			else attributes.SetUserString(key, value);
			doc.Objects.ModifyAttributes(item, attributes, true);
		}
		return Result.Success;
	}
}

/// <summary>Describes each selected object: id, type, bounding box, name, colour, groups and user text.</summary>
internal sealed class WhatCommand : Command
{
	public override string EnglishName => "What";

	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		// With nothing selected this writes nothing and returns Nothing rather than prompting for
		// objects as Rhino does.
		var selected = doc.Objects.GetSelectedObjects(false, false).ToArray();
		foreach (var item in selected)
		{
			var attributes = item.Attributes;
			var color = attributes.ObjectColor;
			var groups = (attributes.GetGroupList() ?? Array.Empty<int>()).Select(doc.Groups.GroupName);
			var text = attributes.GetUserStrings();
			RhinoApp.WriteLine($"What: {item.Id} {item.ObjectType} box={item.Geometry?.GetBoundingBox(true)} name=\"{attributes.Name}\" "
				+ $"color={attributes.ColorSource}:{color.R},{color.G},{color.B} groups={string.Join(",", groups)} "
				+ $"text={string.Join(";", text.AllKeys.Select(key => key + "=" + text[key]))}");
		}
		return selected.Length > 0 ? Result.Success : Result.Nothing;
	}
}
