// Stand-in for Rhino's RhinoCommon SDK: application settings. The folders point at this machine:
// RHINO_DATA_FOLDER names the data folder (its "settings" subfolder holds the toolbar schemes),
// RHINO_DEFAULT_RUI_FILE the default toolbar file.
namespace Rhino.ApplicationSettings;

public static partial class FileSettings
{
	/// <summary>RHINO_DATA_FOLDER, else "McNeel/Rhinoceros/&lt;major&gt;.0" under the user's (or the machine's) application data.</summary>
	public static string GetDataFolder(bool currentUser)
	{
		var configured = Environment.GetEnvironmentVariable("RHINO_DATA_FOLDER");
		if (!string.IsNullOrWhiteSpace(configured)) return configured;
		var root = Environment.GetFolderPath(currentUser ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.CommonApplicationData);
		return string.IsNullOrWhiteSpace(root) ? null : Path.Combine(root, "McNeel", "Rhinoceros", RhinoApp.Version.Major + ".0");
	}

	/// <summary>RHINO_DEFAULT_RUI_FILE; empty when not set (the default toolbar is then read from this assembly).</summary>
	public static string DefaultRuiFile => Environment.GetEnvironmentVariable("RHINO_DEFAULT_RUI_FILE") ?? "";
}

public static partial class ModelAidSettings
{
	public static bool AutoGumballEnabled { get; set; }
}
