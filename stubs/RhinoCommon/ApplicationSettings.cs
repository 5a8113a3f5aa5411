// Stand-in for Rhino's RhinoCommon SDK: application settings. The folders point at this machine:
// RHINO_DATA_FOLDER names the data folder (its "settings" subfolder holds the toolbar schemes),
// RHINO_DEFAULT_RUI_FILE the default toolbar file.
namespace Rhino.ApplicationSettings;

public static partial class FileSettings
{
	/// <summary>RHINO_DATA_FOLDER; null when it is not set (the stand-in host has no data folder of its own).</summary>
	public static string GetDataFolder(bool currentUser) => Environment.GetEnvironmentVariable("RHINO_DATA_FOLDER");

	/// <summary>RHINO_DEFAULT_RUI_FILE; empty when not set (the default toolbar is then read from this assembly).</summary>
	public static string DefaultRuiFile => Environment.GetEnvironmentVariable("RHINO_DEFAULT_RUI_FILE") ?? "";
}

public static partial class ModelAidSettings
{
	public static bool AutoGumballEnabled { get; set; }
}
