// Stand-in for Rhino's RhinoCommon SDK: facts about the machine the host runs on.
using System.Runtime.InteropServices;

namespace Rhino.Runtime;

public static partial class HostUtils
{
	public static bool RunningOnWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
}
