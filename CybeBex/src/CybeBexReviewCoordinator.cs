/*
 * Ties each reviewable Rhino action to a Rhino undo record whose label names its run and action.
 * It then keeps the "applied" flag in that action's action.json in step with whether the label
 * sits on the document's undo or redo list. EndRecord closes a record, checks that its label shows
 * up in the undo list, and keeps the run folder for that label. MoveCheckpoint undoes or redoes
 * enough steps to carry a run's labels to the other list, then re-reads history and rewrites the
 * flags. Typed Undo and Redo reach the same flag rewrite through the event handler attached in the
 * static constructor, and every write of action.json happens under the FileGate lock.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

using Rhino;
using Rhino.Commands;

namespace CybeBex;

/// <summary>
/// Bridges the Raven-owned document, Rhino's undo history, and restart-durable
/// Raven action state. Each reviewable Rhino action is tied to one searchable Rhino undo record.
/// </summary>
public static class CybeBexReviewCoordinator
{
    /// <summary>
    /// Labels take the form prefix + runId + "/" + actionId + "]", and TryParseDescription depends
    /// on exactly this shape when reading labels back.
    /// </summary>
    private const string RecordPrefix = "Raven action [";
    /// <summary>
    /// Serializes the read-modify-write of action.json files in PersistActionState and
    /// PersistAccepted, so two writers cannot interleave on one file.
    /// </summary>
    private static readonly object FileGate = new();
    /// <summary>
    /// The run folder of each record, by document and label, kept from EndRecord: the action is
    /// written there (inside the chat's scope), and a typed Undo or Redo runs outside that scope.
    /// </summary>
    private static readonly ConcurrentDictionary<(uint, string), string> RecordRunDirs = new();

    /// <summary>Registers process-global undo/redo synchronization exactly once.</summary>
    static CybeBexReviewCoordinator()
    {
        // A static constructor runs on first use of any member, so undo and redo events that
        // happen before the class is first touched are not synchronized.
        Command.UndoRedo += OnUndoRedo;
    }

    /// <summary>Returns the durable and searchable record description for one Rhino ledger entry.</summary>
    public static string RecordDescription(string runId, string actionId)
    {
        // For example, runId "r1" and actionId "a7" give "Raven action [r1/a7]", which is later
        // matched by ordinal string comparison.
        return RecordPrefix + runId + "/" + actionId + "]";
    }

    /// <summary>
    /// Ends an application-owned Rhino undo record and requires immediate read-back of its exact
    /// searchable description from the same runtime document.
    /// </summary>
    public static bool EndRecord(
        RhinoDoc document,
        uint undoSerial,
        string runId,
        string actionId)
    {
        // A zero runtime serial or undo serial is rejected before anything is stored, so no run
        // folder is kept for a record that was never opened.
        if (document == null || document.RuntimeSerialNumber == 0 || undoSerial == 0)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(runId) || string.IsNullOrWhiteSpace(actionId))
        {
            return false;
        }

        var description = RecordDescription(runId, actionId);
        // Keyed by document serial and full label, so the same label in two documents resolves
        // separately; entries are only added or overwritten, and the entry stays even if ending
        // the record fails below.
        RecordRunDirs[(document.RuntimeSerialNumber, description)] = ReviewRunDir(document, runId);
        RhinoHistory.Calibrate(document.RuntimeSerialNumber, undoSerial, description);
        if (!document.EndUndoRecord(undoSerial))
        {
            return false;
        }

        // Success needs both a closed record and the exact label in the undo list; if the label is
        // absent after closing, the call returns false even though the record was ended.
        return RhinoHistory.TryRead(
                document.RuntimeSerialNumber,
                redo: false,
                out var undoLabels,
                out _)
            && undoLabels.Contains(description, StringComparer.Ordinal);
    }

    /// <summary>
    /// Moves the Rhino document to a turn whose last Rhino ledger entry is applied or removed.
    /// </summary>
    public static bool MoveCheckpoint(
        RhinoDoc document,
        string runId,
        bool applied,
        out string error)
    {
        error = null;
        if (document == null)
        {
            error = "The Raven-owned Rhino document is closed.";
            return false;
        }

        // Ids come only from reviewable "rhino" action files whose stored runId matches; an empty
        // list means there is nothing to navigate.
        var recordIds = RhinoRecordIds(document, runId);
        if (recordIds.Count == 0)
        {
            error = "This turn's Rhino history markers are not available.";
            return false;
        }
        if (!TryReadRhinoHistory(document, out var undoLabels, out var redoLabels, out error))
        {
            return false;
        }

        var expected = recordIds
            .Select(actionId => RecordDescription(runId, actionId))
            .ToArray();
        var undoSet = undoLabels.ToHashSet(StringComparer.Ordinal);
        var redoSet = redoLabels.ToHashSet(StringComparer.Ordinal);
        // Every expected label must still be on one of the two lists before anything moves; if any
        // is on neither, the call stops with the document untouched.
        if (expected.Any(description => !undoSet.Contains(description) && !redoSet.Contains(description)))
        {
            error = applied
                ? "This turn's Rhino redo checkpoint is no longer reachable."
                : "This turn's Rhino undo checkpoint is no longer reachable.";
            return false;
        }

        // Applying means redoing, so the target labels are searched in the redo list; removing
        // means undoing, so they are searched in the undo list.
        var navigableLabels = applied ? redoLabels : undoLabels;
        var expectedSet = expected.ToHashSet(StringComparer.Ordinal);
        // Finds the deepest position of any expected label, since every entry above it must be
        // replayed too. For example, redo labels [X, r1/a2, Y, r1/a1] give highestMarker 3 and
        // four redos, which also replay X and Y; if no expected label is in this list, stepCount
        // is 0 and only the check below runs.
        var highestMarker = -1;
        for (var index = 0; index < navigableLabels.Count; index++)
        {
            if (expectedSet.Contains(navigableLabels[index]))
            {
                highestMarker = index;
            }
        }
        var stepCount = highestMarker + 1;

        // Each command consumes one item from the current Rhino stack.
        for (var step = 0; step < stepCount; step++)
        {
            bool replayed;
            // Starts true so that a replay which leaves no record open passes the check below.
            var replacementRecordClosed = true;
            try
            {
                replayed = applied ? document.Redo() : document.Undo();

                // Replaying an application-owned undo record re-enters that record.
                // Close it immediately so repeated Raven navigation cannot leave the
                // replacement record open and invalid for the next Rhino command.
                var openRecord = document.CurrentUndoRecordSerialNumber;
                if (replayed && openRecord != 0)
                {
                    replacementRecordClosed = document.EndUndoRecord(openRecord);
                }
            }
            catch (Exception ex)
            {
                // The exception text becomes the error, and any steps already replayed in earlier
                // iterations stay in place.
                error = ex.Message;
                return false;
            }
            if (!replayed || !replacementRecordClosed)
            {
                error = !replayed
                    ? applied
                        ? "This turn's Rhino redo checkpoint is no longer reachable."
                        : "This turn's Rhino undo checkpoint is no longer reachable."
                    : "Rhino could not close the replacement history record.";
                return false;
            }
        }

        // Re-reads both lists after moving and requires every expected label to sit on the
        // destination list: undo when applied, redo when removed.
        if (!TryReadRhinoHistory(document, out undoLabels, out redoLabels, out error))
        {
            return false;
        }
        var destination = (applied ? undoLabels : redoLabels).ToHashSet(StringComparer.Ordinal);
        if (expected.Any(description => !destination.Contains(description)))
        {
            error = applied
                ? "This turn's Rhino redo checkpoint is no longer reachable."
                : "This turn's Rhino undo checkpoint is no longer reachable.";
            return false;
        }

        // Rewrites flags from the new lists; RefreshHistoryState only schedules refreshes for runs
        // whose flags changed, so the direct refresh here also covers a move where no flag
        // differed.
        RefreshHistoryState(document, undoLabels, redoLabels);
        RhinoVisualDiffService.Refresh(document, runId);
        return true;
    }

    /// <summary>Persists the restart-durable applied flag for one Raven action.</summary>
    public static void PersistActionState(
        string runDir,
        string actionId,
        bool applied)
    {
        // Blank inputs are ignored without reporting anything.
        if (string.IsNullOrWhiteSpace(runDir) || string.IsNullOrWhiteSpace(actionId))
        {
            return;
        }

        lock (FileGate)
        {
            try
            {
                var path = Path.Combine(runDir, "actions", actionId, "action.json");
                var action = ReadObject(path);
                // A missing file, or JSON that is not an object, leaves nothing written, so no
                // action file is created here.
                if (action == null)
                {
                    return;
                }
                // Only "applied" is replaced; every other property is written back as read.
                action["applied"] = applied;
                WriteObject(path, action);
            }
            catch (Exception ex)
            {
                // Failures are reported rather than thrown, so callers such as RefreshHistoryState
                // continue with their remaining labels.
                CybeBexDiagnostics.Report(
                    "history_persist_failed",
                    "could not persist history state: " + ex.Message,
                    RavenLogLevel.Error,
                    ex);
            }
        }
    }

    /// <summary>Records explicit human acknowledgement of the verified checkpoint cut.</summary>
    public static bool PersistAccepted(
        RhinoDoc document,
        string runId,
        string system,
        out string error)
    {
        error = null;
        // Because && binds tighter than ||, this rejects a null document, a runId that fails the
        // component check, or any system other than the two named values.
        if (document == null || !RhinoHistoryNavigation.IsAsciiSafeComponent(runId)
            || system != "rhino" && system != "grasshopper")
        {
            error = "Invalid review checkpoint.";
            return false;
        }
        // Grasshopper checkpoints are written under RAVEN_DIR when it is set, so they are read there.
        var stateRoot = system == "grasshopper" ? Environment.GetEnvironmentVariable("RAVEN_DIR") : null;
        // With RAVEN_DIR set for "grasshopper", the folder is RAVEN_DIR/review/runs/runId;
        // otherwise it is the document workspace's .raven/review/runs/runId.
        var runDir = string.IsNullOrWhiteSpace(stateRoot)
            ? ReviewRunDir(document, runId)
            : Path.Combine(stateRoot, "review", "runs", runId);
        lock (FileGate)
        {
            try
            {
                // One round-trip UTC timestamp is shared by all actions accepted in this call.
                var now = DateTime.UtcNow.ToString("O");
                // Searches action.json at any depth under actions; a missing folder yields no
                // files and leads to the "no review checkpoint" error.
                var files = Directory.Exists(Path.Combine(runDir, "actions"))
                    ? Directory.EnumerateFiles(
                        Path.Combine(runDir, "actions"), "action.json", SearchOption.AllDirectories)
                    : Enumerable.Empty<string>();
                var accepted = false;
                foreach (var file in files)
                {
                    var action = ReadObject(file);
                    // A property of the wrong JSON type makes GetValue throw, which ends the whole
                    // loop through the catch below, while files already written stay accepted.
                    if (action == null
                        || action["reviewable"]?.GetValue<bool>() != true
                        || action["system"]?.GetValue<string>() != system)
                    {
                        continue;
                    }
                    action["accepted"] = true;
                    action["acceptedAt"] = now;
                    WriteObject(file, action);
                    accepted = true;
                }
                if (!accepted)
                {
                    error = "This turn has no " + system + " review checkpoint.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                CybeBexDiagnostics.Report(
                    "review_accept_failed",
                    "could not accept review checkpoint: " + ex.Message,
                    RavenLogLevel.Error,
                    ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Synchronizes persisted action state with every open document's history
    /// whenever a Rhino undo or redo ends.
    /// </summary>
    private static void OnUndoRedo(object sender, UndoRedoEventArgs args)
    {
        // Only the end of an undo or redo proceeds; begin notifications return at once.
        if (!args.IsEndUndo && !args.IsEndRedo)
        {
            return;
        }

        // Every open document is refreshed, not only the sender. Each document's markers resolve
        // against the run folders kept for its records, so one failing document is reported
        // without stopping the others.
        foreach (var document in RhinoDoc.OpenDocuments(includeEmpty: false))
        {
            try
            {
                // A document whose history cannot be read is skipped quietly, and its panel is
                // refreshed only when at least one flag was rewritten.
                if (TryReadRhinoHistory(document, out var undoLabels, out var redoLabels, out _)
                    && RefreshHistoryState(document, undoLabels, redoLabels))
                {
                    CybeBexPanel.RefreshReviewSafelyForDocument(document);
                }
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.Report(
                    "rhino_history_sync_failed",
                    "could not synchronize Rhino history: " + ex.Message,
                    RavenLogLevel.Error,
                    ex);
            }
        }
    }

    private static bool RefreshHistoryState(
        RhinoDoc document,
        IReadOnlyList<string> undoLabels,
        IReadOnlyList<string> redoLabels)
    {
        // Collects the runs whose flags changed, so each run's visual diff is scheduled once
        // however many of its actions changed.
        var changedRuns = new HashSet<string>(StringComparer.Ordinal);
        // Labels on the undo list count as applied and labels on the redo list as not applied.
        ApplyState(undoLabels, applied: true);
        ApplyState(redoLabels, applied: false);
        foreach (var runId in changedRuns)
        {
            RhinoVisualDiffService.ScheduleRefresh(document, runId);
        }
        return changedRuns.Count > 0;

        void ApplyState(IReadOnlyList<string> labels, bool applied)
        {
            foreach (var label in labels)
            {
                if (!TryParseDescription(
                        label,
                        out var markerRunId,
                        out var actionId))
                {
                    continue;
                }

                // When no folder was kept, for instance after a process restart empties the static
                // dictionary, the path is rebuilt from the runId parsed out of the label.
                var runDir = RecordRunDirs.TryGetValue((document.RuntimeSerialNumber, label), out var kept)
                    ? kept
                    : ReviewRunDir(document, markerRunId);
                var actionPath = Path.Combine(
                    runDir,
                    "actions",
                    actionId,
                    "action.json");
                var marker = ReadObject(actionPath);
                // Labels belonging to other systems or to non-reviewable actions are left
                // unchanged.
                if (marker == null
                    || marker["reviewable"]?.GetValue<bool>() != true
                    || marker["system"]?.GetValue<string>() != "rhino")
                {
                    continue;
                }

                // A missing "applied" counts as true, so an action without the flag is left alone
                // on the undo list but written false when its label is on the redo list.
                if ((marker["applied"]?.GetValue<bool>() ?? true) != applied)
                {
                    PersistActionState(
                        runDir,
                        actionId,
                        applied);
                    changedRuns.Add(markerRunId);
                }
            }
        }
    }

    private static bool TryReadRhinoHistory(
        RhinoDoc document,
        out IReadOnlyList<string> undoLabels,
        out IReadOnlyList<string> redoLabels,
        out string error)
    {
        // Both outputs are preset to empty; if the redo read fails, undoLabels still holds the
        // list already read.
        undoLabels = Array.Empty<string>();
        redoLabels = Array.Empty<string>();
        if (!RhinoHistory.TryRead(
                document.RuntimeSerialNumber,
                redo: false,
                out undoLabels,
                out error))
        {
            return false;
        }
        return RhinoHistory.TryRead(
            document.RuntimeSerialNumber,
            redo: true,
            out redoLabels,
            out error);
    }

    /// <summary>
    /// Lists the action ids of one run's reviewable Rhino actions by scanning its action files on
    /// disk.
    /// </summary>
    private static List<string> RhinoRecordIds(RhinoDoc document, string runId)
    {
        var result = new List<string>();
        if (document == null)
        {
            return result;
        }
        try
        {
            var actionsRoot = Path.Combine(ReviewRunDir(document, runId), "actions");
            if (!Directory.Exists(actionsRoot))
            {
                return result;
            }
            foreach (var file in Directory.EnumerateFiles(
                         actionsRoot,
                         "action.json",
                         SearchOption.AllDirectories))
            {
                var action = ReadObject(file);
                if (action == null
                    || action["reviewable"]?.GetValue<bool>() != true
                    || action["system"]?.GetValue<string>() != "rhino")
                {
                    continue;
                }
                var actionRunId = action["runId"]?.GetValue<string>();
                var actionId = action["id"]?.GetValue<string>();
                // Files whose stored runId differs from the requested one, or that lack an id, are
                // skipped.
                if (actionRunId == runId && !string.IsNullOrWhiteSpace(actionId))
                {
                    result.Add(actionId);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are reported and the ids gathered so far are returned, so MoveCheckpoint may
            // see a partial list.
            CybeBexDiagnostics.Report(
                "review_actions_read_failed",
                "could not read review actions: " + ex.Message,
                RavenLogLevel.Error,
                ex);
        }
        return result;
    }
    private static bool TryParseDescription(
        string description,
        out string runId,
        out string actionId)
    {
        runId = "";
        actionId = "";
        // Example: "Raven action [r1/a7]" gives key "r1/a7", separator 2, runId "r1" and actionId
        // "a7". Because LastIndexOf is used, "Raven action [a/b/c]" gives runId "a/b" and actionId
        // "c", and an empty part on either side is rejected.
        if (!description.StartsWith(RecordPrefix, StringComparison.Ordinal) ||
            !description.EndsWith("]", StringComparison.Ordinal))
        {
            return false;
        }
        var recordKey = description[
            RecordPrefix.Length..^1];
        var separator = recordKey.LastIndexOf('/');
        if (separator <= 0 || separator == recordKey.Length - 1)
        {
            return false;
        }
        runId = recordKey[..separator];
        actionId = recordKey[(separator + 1)..];
        return true;
    }

    /// <summary>
    /// Resolves to &lt;workspace&gt;/.raven/review/runs/&lt;runId&gt;, the folder that EndRecord
    /// keeps and RhinoRecordIds scans.
    /// </summary>
    private static string ReviewRunDir(RhinoDoc document, string runId)
    {
        return Path.Combine(
            CybeBexServer.ResolveDocumentWorkspace(document),
            ".raven",
            "review",
            "runs",
            runId);
    }

    private static JsonObject ReadObject(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        // A missing file or non-object JSON gives null, while malformed text lets the parse
        // exception reach the caller.
        return JsonNode.Parse(FrameworkCompatibility.read_shared_text(path)) as JsonObject;
    }

    private static void WriteObject(string path, JsonObject value)
    {
        // Writes indented JSON through the atomic write helper, replacing the whole file.
        FrameworkCompatibility.write_atomic_with_retry(path, value.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
        }));
    }
}
