// Stand-in for Grasshopper's kernel enumerations that the plug-in reads and writes.
namespace Grasshopper.Kernel
{
	public enum GH_ParamAccess { item, list, tree }
	public enum GH_ParamWireDisplay { @default, faint, hidden }
	public enum GH_ParameterSide { Input, Output }
	public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
	public enum GH_SolutionPhase { Blank, Collecting, Collected, Computing, Computed, Failed }
	public enum GH_IconDisplayMode { application, icon, name }
	public enum GH_LoadingInstruction { Proceed, Abort }
}
