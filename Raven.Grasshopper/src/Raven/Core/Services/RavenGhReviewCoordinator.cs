/*
 * Records Raven edits to Grasshopper documents as native undo records, and moves those documents
 * between stored before and after XML checkpoints for a review run. Commit captures the after
 * state, pushes the undo record and registers the action weakly in a table keyed by Rhino runtime
 * serial, run and action id; a document-close handler purges that table by serial. MoveCheckpoint
 * reads checkpoint metadata from action.json files under the state root and picks one snapshot per
 * Grasshopper document. It restores them, rolling back to in-memory binary copies on failure, then
 * refreshes caches and overlays and rewrites the applied flag of every action on those documents.
 * Notify and UpdateVisualDiff keep the canvas overlay in step with an action's applied and
 * accepted state.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Undo;
using Newtonsoft.Json.Linq;
using CybeBex;
using Rhino;
using Rhino.UI;

namespace Raven.Core.Services;

/// <summary>
/// Owns review semantics for a Raven-owned Grasshopper document.
/// </summary>
public static class RavenGhReviewCoordinator
{
    /// <summary>
    /// LoadCheckpoints skips any action whose checkpoint metadata carries a different format tag.
    /// </summary>
    const string SnapshotFormat = "ghx-v1";
    const string BeforeSnapshotName = "grasshopper-before.ghx";
    const string AfterSnapshotName = "grasshopper-after.ghx";
    /// <summary>
    /// Weak references keep this table from holding undo actions alive on its own; dead entries are
    /// skipped by TryGetTarget in PersistRestoredStates.
    /// </summary>
    static readonly ConcurrentDictionary<ActionKey, WeakReference<RavenGhUndoAction>> Actions = new();

    /// <summary>
    /// Runs once, on first use of the class, so the close handler is subscribed a single time.
    /// </summary>
    static RavenGhReviewCoordinator()
    {
        // Runtime serial numbers can be reused after a Rhino document closes.
        // Never discover by serial across that boundary.
        RhinoDoc.CloseDocument += (_, args) => ForgetDocument(args.Document.RuntimeSerialNumber);
    }

    /// <summary>
    /// The action is neither recorded nor tracked until Commit is called with it.
    /// </summary>
    public static RavenGhUndoAction Begin(GH_Document document, string runId, string actionId)
    {
        return new RavenGhUndoAction(document, runId, actionId);
    }

    /// <summary>
    /// The owner check comes first so no undo record is pushed for an ownerless document. The after
    /// state is captured before RecordEvent, and Attach plus registration happen only once
    /// Grasshopper confirms the record, so a failure leaves nothing in Actions.
    /// </summary>
    public static void Commit(GH_Document document, RavenGhUndoAction action)
    {
        var documentOwner = document.RhinoDocument
            ?? throw new InvalidOperationException("Grasshopper document has no owning Rhino document.");
        action.CaptureAfter(document);

        var undoEvent = document.UndoUtil.RecordEvent("Raven action", action);
        if (undoEvent == Guid.Empty)
        {
            throw new InvalidOperationException("Grasshopper did not create a Raven undo record.");
        }
        CybeBexDiagnostics.Report("gh_undo_record", $"apply {action.RunId}/{action.ActionId} pushed a native undo record; {DescribeUndoStack(document)}", RavenLogLevel.Info);

        action.Attach(document, documentOwner.RuntimeSerialNumber);
        // A repeat commit with the same serial, run and action id replaces the earlier entry.
        Actions[new ActionKey(documentOwner.RuntimeSerialNumber, action.RunId, action.ActionId)] =
            new WeakReference<RavenGhUndoAction>(action);
    }

    /// <summary>
    /// With applied true, each affected document moves to the after snapshot of its latest action
    /// in the run; with false, to the before snapshot of its earliest action. Any validation
    /// failure returns false with an error before a document is touched.
    /// </summary>
    public static bool MoveCheckpoint(RhinoDoc? owner, string runId, bool applied, out string? error)
    {
        error = null;
        if (owner == null)
        {
            error = "The Raven-owned Rhino document is closed.";
            return false;
        }

        // LoadCheckpoints is lazy, so ToArray reads the action files once.
        var checkpoints = LoadCheckpoints(owner, runId).ToArray();
        if (checkpoints.Length == 0)
        {
            error = "This turn's Grasshopper checkpoint files are not available.";
            return false;
        }

        var selected = new List<(GH_Document Document, RhinoDoc Owner, StoredCheckpoint Checkpoint, string TargetPath)>();
        // This loop only validates and selects; a closed document or missing file aborts before
        // any restore starts.
        foreach (var group in checkpoints.GroupBy(checkpoint => checkpoint.DocumentId))
        {
            var document = RavenGhDocuments.Find(group.Key);
            if (document == null)
            {
                error = $"The target Grasshopper document {group.Key} is closed.";
                return false;
            }
            if (document.RhinoDocument is not RhinoDoc documentOwner)
            {
                error = "The target Grasshopper document has no owning Rhino document.";
                return false;
            }

            // Ties on Order fall back to ordinal action id. Example: a(5), b(5), c(9) sorts as a,
            // b, c; applied picks c's after file, otherwise a's before file.
            var documentCheckpoints = group
                .OrderBy(checkpoint => checkpoint.Order)
                .ThenBy(checkpoint => checkpoint.ActionId, StringComparer.Ordinal)
                .ToArray();
            var target = applied ? documentCheckpoints[^1] : documentCheckpoints[0];
            var path = applied ? target.AfterPath : target.BeforePath;
            if (!File.Exists(path))
            {
                error = $"Grasshopper checkpoint file is missing: {path}";
                return false;
            }
            selected.Add((document, documentOwner, target, path));
        }

        // Current states are captured before any restore, so every document has a rollback copy.
        var recoveryStates = selected.ToDictionary(item => item.Document, item => CaptureBinary(item.Document));
        var restored = new List<GH_Document>();
        try
        {
            foreach (var item in selected)
            {
                // Added before restoring, so a document that fails partway (after Clear has
                // emptied it) is rolled back too.
                restored.Add(item.Document);
                RestoreSnapshot(item.Document, item.TargetPath);
            }
        }
        catch (Exception exception)
        {
            // Rollback runs in reverse order and swallows its own failures, so every touched
            // document is attempted and the original error message is returned.
            foreach (var document in restored.AsEnumerable().Reverse())
            {
                try
                {
                    RestoreBinary(document, recoveryStates[document]);
                }
                catch
                {
                }
            }
            error = exception.Message;
            return false;
        }

        foreach (var item in selected)
        {
            try
            {
                // Restore is an external history operation, not a new user
                // edit. Discard stale native records deliberately.
                item.Document.UndoServer.Clear();
                // Cached lookups would refer to objects the restore replaced; UpdateVisualDiff
                // below resolves ids through this same store.
                RavenObjectStore.For(item.Document).InvalidateCaches();
                item.Document.NewSolution(false);
                RavenGhNativeDocument.RefreshMirror(item.Owner, item.Document, "history-restore");
            }
            catch (Exception exception)
            {
                // A refresh failure is only reported; the overlay and persisted states are still
                // updated for this document.
                CybeBexDiagnostics.Report("gh_restore_refresh_incomplete", $"restored Grasshopper checkpoint but post-restore refresh was incomplete: {exception.Message}", RavenLogLevel.Info, exception);
            }
            UpdateVisualDiff(item.Document, item.Checkpoint.DiffPath, applied);
        }
        PersistRestoredStates(owner, selected, applied);
        return true;
    }

    /// <summary>
    /// Clears overlays on every Grasshopper document owned by the Rhino document; a null owner does
    /// nothing.
    /// </summary>
    public static void ClearAllReviews(RhinoDoc? owner)
    {
        if (owner == null)
        {
            return;
        }
        foreach (var document in RavenGhDocuments.OwnedBy(owner.RuntimeSerialNumber))
        {
            CanvasOverlayService.Clear(document.DocumentID);
        }
    }

    /// <summary>
    /// Acceptance restores no snapshot and writes no state; it only clears overlays, skipping
    /// documents that are already closed.
    /// </summary>
    public static bool AcceptCheckpoint(RhinoDoc? owner, string runId, out string? error)
    {
        error = null;
        if (owner == null)
        {
            error = "The Raven-owned Rhino document is closed.";
            return false;
        }
        var checkpoints = LoadCheckpoints(owner, runId).ToArray();
        if (checkpoints.Length == 0)
        {
            error = "This turn's Grasshopper checkpoint files are not available.";
            return false;
        }
        // One checkpoint per document is enough because only its DocumentId is used.
        foreach (var checkpoint in checkpoints.GroupBy(checkpoint => checkpoint.DocumentId).Select(group => group.First()))
        {
            var document = RavenGhDocuments.Find(checkpoint.DocumentId);
            if (document != null)
            {
                CanvasOverlayService.Clear(document.DocumentID);
            }
        }
        return true;
    }

    public static void ForgetDocument(uint documentSerial)
    {
        // ConcurrentDictionary allows removal while its keys are enumerated.
        foreach (var key in Actions.Keys)
        {
            if (key.DocumentSerial == documentSerial)
            {
                Actions.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// Reads undo counts by reflection for diagnostic text only: UndoCount with Count as fallback,
    /// plus RedoCount. Missing properties print "?", and any exception yields "stack unreadable".
    /// </summary>
    internal static string DescribeUndoStack(GH_Document document)
    {
        try
        {
            var server = document.UndoServer;
            var type = server.GetType();
            object? Read(string name) => type.GetProperty(name)?.GetValue(server);
            var undoCount = Read("UndoCount") ?? Read("Count");
            var redoCount = Read("RedoCount");
            return $"stack undo={undoCount ?? "?"} redo={redoCount ?? "?"}";
        }
        catch
        {
            return "stack unreadable";
        }
    }

    /// <summary>
    /// A zero serial means Commit has not attached the action, so nothing is persisted. Otherwise
    /// the applied flag is written, then action.json is re-read and the overlay shows only while
    /// the action is applied and not yet accepted.
    /// </summary>
    internal static void Notify(RavenGhUndoAction action)
    {
        if (action.DocumentSerial == 0)
        {
            return;
        }
        CybeBexReviewCoordinator.PersistActionState(
            action.RunDirectory,
            action.ActionId,
            action.Applied
        );
        if (action.TryGetDocument(out var document))
        {
            var actionFile = Path.Combine(action.RunDirectory, "actions", action.ActionId, "action.json");
            var diffPath = "";
            var accepted = false;
            try
            {
                var root = JObject.Parse(File.ReadAllText(actionFile));
                diffPath = root["gh"]?["diffPath"]?.Value<string>() ?? "";
                accepted = root["accepted"]?.Value<bool>() ?? false;
            }
            catch (Exception exception)
            {
                CybeBexDiagnostics.Report("gh_visual_diff_read_failed", $"could not read Grasshopper visual diff: {exception.Message}", RavenLogLevel.Warn, exception);
            }
            UpdateVisualDiff(document, diffPath, action.Applied && !accepted);
        }
    }
    /// <summary>
    /// A lazy iterator; a null runId scans every run (as PersistRestoredStates does), and a missing
    /// review root yields nothing.
    /// </summary>
    static IEnumerable<StoredCheckpoint> LoadCheckpoints(RhinoDoc owner, string? runId = null)
    {
        var reviewRoot = Path.Combine(
            StateRoot(owner),
            "review",
            "runs"
        );
        if (!Directory.Exists(reviewRoot))
        {
            yield break;
        }
        // A given runId is not checked here; a missing run directory is skipped by the actionsRoot
        // check below.
        var runDirectories = runId == null
            ? Directory.EnumerateDirectories(reviewRoot)
            : new[] { Path.Combine(reviewRoot, runId) };
        foreach (var runDirectory in runDirectories)
        {
            var actionsRoot = Path.Combine(runDirectory, "actions");
            if (!Directory.Exists(actionsRoot))
            {
                continue;
            }
            foreach (var actionDirectory in Directory.EnumerateDirectories(actionsRoot))
            {
                var actionFile = Path.Combine(actionDirectory, "action.json");
                JObject? root;
                try
                {
                    root = File.Exists(actionFile) ? JObject.Parse(File.ReadAllText(actionFile)) : null;
                }
                catch
                {
                    continue;
                }
                // Only reviewable Grasshopper actions with a checkpoint object in SnapshotFormat
                // and a parseable document Guid are yielded.
                if (root == null
                    || root["reviewable"]?.Value<bool>() != true
                    || root["system"]?.Value<string>() != "grasshopper"
                    || root["gh"]?["checkpoint"] is not JObject checkpoint
                    || checkpoint["format"]?.Value<string>() != SnapshotFormat
                    || !Guid.TryParse(checkpoint["documentGuid"]?.Value<string>(), out var documentId))
                {
                    continue;
                }
                // Missing ids fall back to the run and action directory names.
                var runIdValue = root["runId"]?.Value<string>() ?? Path.GetFileName(runDirectory);
                var actionIdValue = root["id"]?.Value<string>() ?? Path.GetFileName(actionDirectory);
                // Order comes from checkpoint.order, else createdAt as UTC ticks, else 0, so
                // actions with neither sort first.
                var checkpointOrder = checkpoint["order"]?.Value<long?>() ?? ParseOrder(root["createdAt"]?.Value<string>());
                yield return new StoredCheckpoint(
                    runIdValue,
                    actionIdValue,
                    documentId,
                    checkpointOrder,
                    runDirectory,
                    Path.Combine(actionDirectory, BeforeSnapshotName),
                    Path.Combine(actionDirectory, AfterSnapshotName),
                    root["gh"]?["diffPath"]?.Value<string>() ?? ""
                );
            }
        }
    }

    static void UpdateVisualDiff(GH_Document document, string diffPath, bool applied)
    {
        // A not-applied action, an absent path or a missing file all clear the overlay instead of
        // drawing it.
        if (!applied || string.IsNullOrWhiteSpace(diffPath) || !File.Exists(diffPath))
        {
            CanvasOverlayService.Clear(document.DocumentID);
            return;
        }
        try
        {
            var root = JObject.Parse(File.ReadAllText(diffPath));
            var added = ResolveDiffGuids(document, root["added"]);
            var changed = ResolveDiffGuids(document, root["changed"]);
            var moved = ResolveDiffGuids(document, root["movedOnly"]);
            CanvasOverlayService.SetDiff(document.DocumentID, added, changed, moved);
        }
        catch (Exception exception)
        {
            CanvasOverlayService.Clear(document.DocumentID);
            CybeBexDiagnostics.Report("gh_visual_diff_restore_failed", $"could not restore Grasshopper visual diff: {exception.Message}", RavenLogLevel.Warn, exception);
        }
    }

    /// <summary>
    /// Each diff item is either an object with a "Guid" string, used directly, or an integer id
    /// (bare or under "ID") mapped through the object store. Example: {"ID": 7} and 7 both become
    /// store.GetGuid(7); items that resolve to nothing are dropped.
    /// </summary>
    static IEnumerable<Guid> ResolveDiffGuids(GH_Document document, JToken? items)
    {
        if (items is not JArray array)
        {
            yield break;
        }
        var store = RavenObjectStore.For(document);
        foreach (var item in array)
        {
            if (item is JObject identified
                && Guid.TryParse(identified["Guid"]?.Value<string>(), out var guid))
            {
                yield return guid;
                continue;
            }

            // An object without "ID" stays an object token, fails the Integer test and is skipped.
            var value = item is JObject ? item["ID"] ?? item : item;
            if (value.Type == JTokenType.Integer
                && store.GetGuid(value.Value<int>()) is Guid id)
            {
                yield return id;
            }
        }
    }

    /// <summary>
    /// Parsing uses the current culture; unparseable or missing timestamps give 0.
    /// </summary>
    static long ParseOrder(string? value)
    {
        return DateTime.TryParse(value, out var timestamp)
            ? timestamp.ToUniversalTime().Ticks
            : 0;
    }

    static void PersistRestoredStates(RhinoDoc owner, IEnumerable<(GH_Document Document, RhinoDoc Owner, StoredCheckpoint Checkpoint, string TargetPath)> selected, bool applied)
    {
        // Gathers checkpoints from every requested Rhino document plus the owner, deduplicated by
        // serial and then by run directory and action id, so an action seen twice counts once.
        var checkpoints = RavenRhinoRuntimeCoordinator.RequestedDocumentSerials()
            .Select(RhinoDoc.FromRuntimeSerialNumber)
            .Where(document => document != null)
            .Cast<RhinoDoc>()
            .Concat(new[] { owner })
            .GroupBy(document => document.RuntimeSerialNumber)
            .Select(group => group.First())
            .ToArray()
            .SelectMany(document => LoadCheckpoints(document))
            .GroupBy(checkpoint => Path.Combine(checkpoint.RunDirectory, checkpoint.ActionId))
            .Select(group => group.First())
            .ToArray();

        foreach (var item in selected)
        {
            var selectedOrder = item.Checkpoint.Order;
            foreach (var checkpoint in checkpoints.Where(checkpoint => checkpoint.DocumentId == item.Checkpoint.DocumentId))
            {
                // Example with selected order 10: applied marks orders 5 and 10 applied and 12
                // not; not applied marks only 5 applied.
                var checkpointApplied = applied
                    ? checkpoint.Order <= selectedOrder
                    : checkpoint.Order < selectedOrder;
                // Matches live actions by run and action id under any serial, so in-memory flags
                // follow the persisted ones.
                foreach (var pair in Actions.Where(pair =>
                    pair.Key.RunId == checkpoint.RunId
                    && pair.Key.ActionId == checkpoint.ActionId))
                {
                    if (pair.Value.TryGetTarget(out var action))
                    {
                        action.SetApplied(checkpointApplied);
                    }
                }
                CybeBexReviewCoordinator.PersistActionState(
                    checkpoint.RunDirectory,
                    checkpoint.ActionId,
                    checkpointApplied
                );
            }
        }
    }

    static void RestoreSnapshot(GH_Document document, string path)
    {
        var archive = new GH_Archive();
        // A failed XML parse throws, which MoveCheckpoint catches and answers with rollback.
        if (!archive.Deserialize_Xml(File.ReadAllText(path)))
        {
            throw new InvalidOperationException("Could not deserialize Grasshopper checkpoint: " + path);
        }
        RestoreArchive(document, archive);
    }

    static byte[] CaptureBinary(GH_Document document)
    {
        var archive = new GH_Archive();
        // Stored under "Definition", the same key RestoreArchive extracts.
        if (!archive.AppendObject(document, "Definition"))
        {
            throw new InvalidOperationException("Could not capture the Grasshopper definition.");
        }
        return archive.Serialize_Binary();
    }

    static void RestoreBinary(GH_Document document, byte[] state)
    {
        var archive = new GH_Archive();
        if (!archive.Deserialize_Binary(state))
        {
            throw new InvalidOperationException("Could not deserialize the Grasshopper recovery definition.");
        }
        RestoreArchive(document, archive);
    }

    static void RestoreArchive(GH_Document document, GH_Archive archive)
    {
        // The document stays disabled while objects are removed and re-added; the finally block
        // restores the prior flag even when extraction throws.
        var wasEnabled = document.Enabled;
        document.Enabled = false;
        try
        {
            Clear(document);
            if (!archive.ExtractObject(document, "Definition"))
            {
                throw new InvalidOperationException("Could not restore the Grasshopper definition.");
            }
        }
        finally
        {
            document.Enabled = wasEnabled;
        }
    }

    static void Clear(GH_Document document)
    {
        // Iterates a copy because RemoveObject changes document.Objects.
        foreach (var item in new List<IGH_DocumentObject>(document.Objects))
        {
            document.RemoveObject(item, false);
        }
    }

    internal static void WriteSnapshot(string path, GH_Archive archive)
    {
        // The XML goes to a uniquely named temp file beside the target, and replace_file then
        // moves it over path, so the target is only touched after serialization succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(tempPath, archive.Serialize_Xml());
        FrameworkCompatibility.replace_file(tempPath, path);
    }

    /// <summary>
    /// RAVEN_DIR, when set, overrides the workspace location; checkpoints are written and read
    /// under the same root.
    /// </summary>
    static string StateRoot(RhinoDoc owner)
    {
        // A whitespace-only value counts as unset.
        var stateRoot = Environment.GetEnvironmentVariable("RAVEN_DIR");
        return string.IsNullOrWhiteSpace(stateRoot)
            ? Path.Combine(CybeBexServer.ResolveDocumentWorkspace(owner), ".raven")
            : stateRoot;
    }

    /// <summary>
    /// Must match the directory layout LoadCheckpoints scans, or written checkpoints will not be
    /// found.
    /// </summary>
    internal static string ActionDirectory(
        RhinoDoc owner,
        string runId,
        string actionId
    )
    {
        return Path.Combine(
            StateRoot(owner),
            "review",
            "runs",
            runId,
            "actions",
            actionId
        );
    }

    /// <summary>
    /// Value equality on all three fields lets a re-commit overwrite the same entry.
    /// </summary>
    readonly record struct ActionKey(uint DocumentSerial, string RunId, string ActionId);

    /// <summary>
    /// Order sorts checkpoints within a document; DiffPath may be empty when action.json names no
    /// diff.
    /// </summary>
    sealed record StoredCheckpoint(
        string RunId,
        string ActionId,
        Guid DocumentId,
        long Order,
        string RunDirectory,
        string BeforePath,
        string AfterPath,
        string DiffPath
    );
}
