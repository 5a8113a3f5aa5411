// Stand-in for Rhino's RhinoCommon SDK: commands, their results and the undo/redo event.
namespace Rhino.Commands;

public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

public enum RunMode { Interactive = 0, Scripted = 1 }

[Flags]
public enum Style { Hidden = 1, ScriptRunner = 2, DoNotRepeat = 8 }

[AttributeUsage(AttributeTargets.Class)]
public sealed partial class CommandStyleAttribute : Attribute
{
	public CommandStyleAttribute(Style styles) { }
}

/// <summary>A command runs by its English name; creating one registers it.</summary>
public abstract partial class Command
{
	private static readonly List<Command> s_commands = new();

	protected Command()
	{
		lock (s_commands) s_commands.Add(this);
	}

	public abstract string EnglishName { get; }

	protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

	public static event EventHandler<UndoRedoEventArgs> UndoRedo;

	/// <summary>Finds a registered command by its English name; leading "_", "-", "!" and "'" are ignored.</summary>
	internal static Command Find(string name)
	{
		var bare = (name ?? "").TrimStart('_', '-', '!', '\'');
		lock (s_commands)
			return s_commands.LastOrDefault(c => string.Equals(c.EnglishName, bare, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Runs the command inside its own undo record (unless one is open already), as the host
	/// does; an exception is written to the command line and the command fails.
	/// </summary>
	internal Result Run(RhinoDoc doc, RunMode mode)
	{
		uint record = 0;
		if (doc != null)
		{
			doc.CommandDepth++;
			if (!doc.HasOpenUndoRecord) record = doc.BeginUndoRecord(EnglishName, dropIfEmpty: true);
		}
		try
		{
			return RunCommand(doc, mode);
		}
		catch (Exception error)
		{
			var cause = error is System.Reflection.TargetInvocationException { InnerException: { } inner } ? inner : error;
			RhinoApp.WriteLine($"{EnglishName} failed: {cause.GetType().Name}: {cause.Message}");
			return Result.Failure;
		}
		finally
		{
			if (doc != null)
			{
				if (record != 0) doc.EndUndoRecord(record);
				doc.CommandDepth--;
			}
			RhinoApp.CommandEnded(doc);
		}
	}

	internal static void RaiseUndoRedo(RhinoDoc doc, UndoRedoEventArgs args) => UndoRedo?.Invoke(doc, args);
}

public partial class UndoRedoEventArgs : EventArgs
{
	internal UndoRedoEventArgs(bool undo, bool begin)
	{
		IsBeginUndo = undo && begin;
		IsEndUndo = undo && !begin;
		IsBeginRedo = !undo && begin;
		IsEndRedo = !undo && !begin;
	}

	public bool IsBeginUndo { get; }
	public bool IsEndUndo { get; }
	public bool IsBeginRedo { get; }
	public bool IsEndRedo { get; }
}
