/*
 * Finds the bundled Raven companion executable for the current platform and quotes arguments for a
 * Windows command line. ExecutablePath accepts only Windows x64 and macOS x64 or Arm64, then looks
 * for speech/<platform>/<executable> near the assembly.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace CybeBex;

internal static class RavenCompanionLocation
{
  internal static string ExecutablePath(string assemblyPath)
  {
    var architecture = RuntimeInformation.ProcessArchitecture;
    var platform = FrameworkCompatibility.IsWindows && architecture == Architecture.X64 ? "win-x64" :
      FrameworkCompatibility.IsMacOS && architecture == Architecture.Arm64 ? "osx-arm64" :
      FrameworkCompatibility.IsMacOS && architecture == Architecture.X64 ? "osx-x64" : null;
    if (platform == null)
      throw new PlatformNotSupportedException("Raven dictation requires Windows x64 or macOS Intel/Apple Silicon.");
    var executable = FrameworkCompatibility.IsMacOS
      ? Path.Combine("Raven.app", "Contents", "MacOS", "Raven") : "Raven.exe";
    var directory = new DirectoryInfo(Path.GetDirectoryName(assemblyPath)!);
    // Checks the assembly directory and up to three parents; for an assembly in C:\a\b\c\d that is
    // d, c, b, then a.
    for (var depth = 0; directory != null && depth < 4; depth++, directory = directory.Parent)
    {
      var candidate = Path.Combine(directory.FullName, "speech", platform, executable);
      if (File.Exists(candidate)) return candidate;
    }
    throw new FileNotFoundException("The Raven companion is missing. Reinstall the plug-in (developers: run npm run speech:build).");
  }

  /// <summary>CommandLineToArgv-compatible quoting for one Windows argument.</summary>
  internal static string WindowsArg(string value)
  {
    // Backslashes are counted and doubled only before a quote or the closing quote: x"y becomes
    // "x\"y", C:\dir\ becomes "C:\dir\\", and an empty value becomes "".
    var result = new StringBuilder("\"");
    var backslashes = 0;
    foreach (var character in value)
    {
      if (character == '\\') { backslashes++; continue; }
      result.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
      result.Append(character);
      backslashes = 0;
    }
    return result.Append('\\', backslashes * 2).Append('"').ToString();
  }
}
