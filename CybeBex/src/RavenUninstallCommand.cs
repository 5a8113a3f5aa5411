/*
 * Rhino command that, once the user types UNINSTALL exactly, stops the launcher, removes the
 * toolbar and registration entries and the runtime artifacts under the data root, and then tries
 * to remove the package with the yak tool found next to Rhino's executable. After confirmation,
 * every path returns Success, and the outcome is reported only through the command-line message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Input;

namespace CybeBex;

[Guid("5c788fc4-6ef4-46ec-b67c-337d9445ad40")]
public sealed class RavenUninstallCommand : Command
{
    public override string EnglishName => "RavenUninstall";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var confirm = string.Empty;
        // The comparison is ordinal and case-sensitive, so "uninstall" or a cancelled prompt
        // returns Cancel before anything is removed.
        if (RhinoGet.GetString("This removes Raven runtime/cache data and startup registrations, but preserves all workspaces. Type UNINSTALL to continue", false, ref confirm) != Result.Success ||
            !string.Equals(confirm, "UNINSTALL", StringComparison.Ordinal))
        {
            return Result.Cancel;
        }

        // The launcher is shut down before any toolbar entries or runtime files are removed.
        CybeBexLauncher.Shutdown();
        var toolbarEntriesRemoved = RavenToolbarOverrideInstaller.Uninstall();
        var removedRuntimePaths = RavenOwnedCleanup.RemoveRuntimeArtifacts(ResolveDataRoot());

        var yakPath = ResolveYak();
        if (yakPath is null)
        {
            RhinoApp.WriteLine($"Raven cleanup completed ({toolbarEntriesRemoved} startup entries, {removedRuntimePaths.Count} runtime paths). Remove R4V3N from Package Manager to finish uninstalling.");
            return Result.Success;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = yakPath,
                Arguments = "uninstall R4V3N",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(psi);
            // The wait is capped at 15000 ms. No process, a timeout or a nonzero exit code all
            // lead to the manual-removal message.
            if (process is null || !process.WaitForExit(15000) || process.ExitCode != 0)
            {
                RhinoApp.WriteLine("Raven cleanup completed, but Package Manager did not finish. Remove R4V3N manually and restart Rhino.");
                return Result.Success;
            }

            RhinoApp.WriteLine("Raven was uninstalled. Your Raven workspaces were preserved; restart Rhino to finish.");
            return Result.Success;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"Raven cleanup completed, but package removal failed: {ex.Message}. Remove R4V3N manually and restart Rhino.");
            return Result.Success;
        }
    }

    private static string ResolveDataRoot()
    {
        // A non-blank RAVEN_DATA_ROOT overrides the default and is made absolute relative to the
        // current directory.
        var configured = Environment.GetEnvironmentVariable("RAVEN_DATA_ROOT");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return Path.GetFullPath(configured);
        }

        return RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Raven")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Raven");
    }

    private static string? ResolveYak()
    {
        try
        {
            // On macOS, yak is looked up two levels from the executable's folder:
            // ".../Contents/MacOS/Rhinoceros" gives ".../Contents/Resources/bin/yak". Elsewhere it
            // is yak.exe in the executable's own folder. Any error, or a missing file, returns
            // null.
            var executable = Process.GetCurrentProcess().MainModule?.FileName;
            var parent = string.IsNullOrWhiteSpace(executable)
                ? null
                : Path.GetDirectoryName(executable);
            if (string.IsNullOrWhiteSpace(parent))
            {
                return null;
            }

            var candidate = RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                ? Path.Combine(Path.GetDirectoryName(parent)!, "Resources", "bin", "yak")
                : Path.Combine(parent, "yak.exe");
            return File.Exists(candidate) ? candidate : null;
        }
        catch
        {
            return null;
        }
    }
}
