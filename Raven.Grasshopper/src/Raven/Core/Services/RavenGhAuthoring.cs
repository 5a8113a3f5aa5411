/*
 * Puts Grasshopper documents into a deferred state. Acquire disables a document and records its
 * earlier Enabled value, plus the conditions that mark the scope as abandoned. Release drops the
 * scope and restores Enabled if the document is still disabled. The static constructor hooks
 * Rhino's idle event, which runs Cleanup at most every 250 ms. It also hooks document close, which
 * releases scopes for Grasshopper documents bound to the closing Rhino document.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino;
using CybeBex;

namespace Raven.Core.Services;

internal static class RavenGhAuthoring
{
    private static readonly Dictionary<GH_Document, Scope> Scopes = new();
    private static DateTime _lastCheck;

    static RavenGhAuthoring()
    {
        RhinoApp.Idle += (_, _) => Cleanup();
        RhinoDoc.CloseDocument += (_, args) =>
        {
            foreach (var document in Scopes.Keys.Where(doc => doc.RhinoDocument == args.Document).ToList()) Release(document);
        };
    }

    internal static bool IsDeferred(GH_Document doc) => Scopes.ContainsKey(doc);

    internal static void Acquire(GH_Document doc, string runDirectory, int ownerPid)
    {
        if (Scopes.TryGetValue(doc, out var existing))
        {
            // The same run directory and owner on a still-disabled document is a repeat call;
            // otherwise the old scope is released first so its saved Enabled value is restored
            // before being captured again.
            if (existing.RunDirectory == runDirectory && existing.OwnerPid == ownerPid && !doc.Enabled) return;
            Release(doc);
        }

        // Registered and RuntimeOwned are snapshots, so Cleanup treats unregistration or a stopped
        // server as abandonment only if that condition held when the scope began.
        Scopes[doc] = new Scope
        {
            Enabled = doc.Enabled,
            Registered = RavenGhDocuments.IsRegistered(doc),
            RuntimeOwned = CybeBexServer.IsRunning(),
            OwnerPid = ownerPid,
            RunDirectory = runDirectory ?? ""
        };
        doc.Enabled = false;
    }

    internal static void Release(GH_Document doc)
    {
        if (!Scopes.TryGetValue(doc, out var scope)) return;
        Scopes.Remove(doc);
        // If something else already re-enabled the document, that state is left alone.
        if (!doc.Enabled) doc.Enabled = scope.Enabled;
    }

    private sealed class Scope
    {
        internal bool Enabled;
        internal bool Registered;
        internal bool RuntimeOwned;
        internal int OwnerPid;
        internal string RunDirectory = "";
    }

    private static bool OwnerExited(int pid)
    {
        // A non-positive pid means there is no owner process to watch.
        if (pid <= 0) return false;
        // GetProcessById throws ArgumentException when no process has that id, which counts as
        // exited; any other failure is treated as still running.
        try { using var process = System.Diagnostics.Process.GetProcessById(pid); return process.HasExited; }
        catch (ArgumentException) { return true; }
        catch { return false; }
    }

    private static void Cleanup()
    {
        if (DateTime.UtcNow - _lastCheck < TimeSpan.FromMilliseconds(250)) return;
        _lastCheck = DateTime.UtcNow;
        // Iterates a copy because Release removes entries from Scopes.
        foreach (var item in Scopes.ToList())
        {
            var scope = item.Value;
            bool abandoned = (scope.Registered && !RavenGhDocuments.IsRegistered(item.Key))
                || OwnerExited(scope.OwnerPid)
                || (scope.RuntimeOwned && !CybeBexServer.IsRunning())
                || (scope.RunDirectory.Length > 0 && (File.Exists(Path.Combine(scope.RunDirectory, "finished")) || File.Exists(Path.Combine(scope.RunDirectory, "cancelled"))));
            // A document re-enabled from outside also ends its scope, even when not abandoned.
            if (item.Key.Enabled || abandoned) Release(item.Key);
        }
    }
}
