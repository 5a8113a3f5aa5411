// Stand-in for Rhino's RhinoCommon SDK: command prompts, answered by the script or the host's input.
using Rhino.Commands;

namespace Rhino.Input;

public static partial class RhinoGet
{
	public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
	{
		var answer = RhinoApp.ReadAnswer(prompt);
		if (answer == null) return Result.Cancel;
		if (answer.Length == 0) return acceptNothing ? Result.Nothing : Result.Cancel;
		outputString = answer;
		return Result.Success;
	}
}
