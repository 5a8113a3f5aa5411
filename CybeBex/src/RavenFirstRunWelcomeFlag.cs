/*
 * Tracks the welcome with two files in one directory: it is due only when neither the flag nor the
 * install id exists, and consuming it writes the flag with the current UTC time, returning false
 * on any failure.
 */
namespace CybeBex;

internal static class RavenFirstRunWelcomeFlag
{
  private const string FlagFileName = "first-run-welcome.txt";
  private const string InstallIdFileName = "install-id.txt";

  internal static bool ShouldShow(string dir)
  {
    return !File.Exists(Path.Combine(dir, FlagFileName))
        && !File.Exists(Path.Combine(dir, InstallIdFileName));
  }

  internal static bool TryConsumeFlag(string dir)
  {
    try
    {
      Directory.CreateDirectory(dir);
      File.WriteAllText(
          Path.Combine(dir, FlagFileName),
          DateTime.UtcNow.ToString("o"));
      return true;
    }
    catch
    {
      return false;
    }
  }
}
