/*
 * Routes named native operations to Rhino actions and returns each result as a RavenNativeResult.
 * Dispatch picks a handler by operation name and sends unknown names to an optional registered
 * Grasshopper handler. It also turns any exception a handler throws into a failure result.
 * Arguments come from a JSON object through the Text and Int readers, which fall back to defaults
 * instead of throwing. ExecuteCommand runs a Rhino command inside a native undo record. It writes
 * per-action and per-run JSON files under the workspace's .raven/review/runs folder, and watches a
 * "cancelled" marker file before and after the command.
 */
namespace CybeBex;

using System.Text.Json;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.FileIO;

/// <summary>Execution-independent Rhino operations backing the native daemon control plane.</summary>
public static class RavenNativeOperations
{
    /// <summary>
    /// Has the same shape as Dispatch, so a registered handler receives the unchanged document,
    /// operation name and arguments for any name the switch does not match.
    /// </summary>
    public delegate RavenNativeResult GrasshopperHandler(
        RhinoDoc document,
        string operation,
        JsonElement args);

    /// <summary>
    /// Shared serializer settings: WriteJson copies them and overrides only indentation, and
    /// ReadJson reuses them for deserializing.
    /// </summary>
    internal static readonly JsonSerializerOptions PrettyJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Stays null until RegisterGrasshopperHandler is called; a later registration replaces the
    /// earlier handler.
    /// </summary>
    private static GrasshopperHandler? _grasshopper;

    /// <summary>Registers the optional shared Grasshopper semantic handler.</summary>
    public static void RegisterGrasshopperHandler(GrasshopperHandler handler)
    {
        _grasshopper = handler ?? throw new ArgumentNullException(nameof(handler));
    }

    /// <summary>
    /// Any exception from a handler becomes a failure carrying only the exception message. A
    /// Grasshopper handler that returns null gets the same "Unknown native operation" failure as
    /// having no handler at all.
    /// </summary>
    public static RavenNativeResult Dispatch(
        RhinoDoc document,
        string operation,
        JsonElement args)
    {
        try
        {
            return operation switch
            {
                "rhino.command" => ExecuteCommand(document, args),
                "rhino.docs" => ListDocuments(),
                "rhino.export" => ExportDocument(document, args),
                "rhino.logs" => ReadPluginLog(args),
                "rhino.live_script_screenshot" => CaptureLiveScriptScreenshot(document, args),
                _ => _grasshopper?.Invoke(document, operation, args) ??
                    RavenNativeResult.Failure($"Unknown native operation: {operation}")
            };
        }
        catch (Exception ex)
        {
            return RavenNativeResult.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Non-string JSON values are returned as their text form, so a number 5 gives "5". A missing
    /// property, or args that are not an object (such as the default Undefined element), gives the
    /// fallback.
    /// </summary>
    private static string Text(JsonElement args, string name, string fallback = "")
    {
        return args.ValueKind == JsonValueKind.Object &&
            args.TryGetProperty(name, out var value)
                ? value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? fallback
                    : value.ToString()
                : fallback;
    }

    /// <summary>
    /// Only a JSON number that fits in Int32 counts; the string "5", the value 2.5 or a value above
    /// Int32.MaxValue all give the fallback.
    /// </summary>
    private static int Int(JsonElement args, string name, int fallback)
    {
        return args.ValueKind == JsonValueKind.Object &&
            args.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt32(out var result)
                ? result
                : fallback;
    }

    private static RavenNativeResult ReadPluginLog(JsonElement args)
    {
        var tail = Int(args, "tail", 200);
        // Range check after defaulting: a missing tail means 200, but an explicit 0 or 5000 is
        // rejected rather than clamped.
        if (tail is < 1 or > 1000)
        {
            return RavenNativeResult.Failure("tail must be 1..1000");
        }
        var path = CybeBexDiagnostics.LogPath;
        if (!File.Exists(path))
        {
            return RavenNativeResult.Failure("The Raven plugin log does not exist yet.");
        }
        return RavenNativeResult.FromText(RavenPluginLogTail.ReadLastLogLines(path, tail));
    }

    private static RavenNativeResult CaptureLiveScriptScreenshot(
        RhinoDoc document,
        JsonElement args)
    {
        var output = Text(args, "output");
        // The anchored pattern allows exactly one file directly under files/, starting with a
        // letter or digit, with no slashes. "files/shot-1.png" passes, while "files/../x.png",
        // "files/a/b.png" and a name with a trailing newline fail.
        if (!Regex.IsMatch(output, @"\Afiles/[A-Za-z0-9][A-Za-z0-9._-]{0,100}\.png\z", RegexOptions.CultureInvariant))
        {
            return RavenNativeResult.Failure("output must be files/NAME.png in the chat workspace.");
        }
        var workspace = CybeBexServer.ResolveDocumentWorkspace(document);
        var filesDirectory = Path.Combine(workspace, "files");
        // The reparse-point check runs before CreateDirectory, so an existing linked files folder
        // is refused instead of being written through.
        if (Directory.Exists(filesDirectory) &&
            (File.GetAttributes(filesDirectory) & FileAttributes.ReparsePoint) != 0)
        {
            return RavenNativeResult.Failure("The chat's files directory must not be a symbolic link.");
        }
        Directory.CreateDirectory(filesDirectory);
        // Removes the "files/" prefix, so "files/shot-1.png" becomes shot-1.png inside
        // filesDirectory.
        var destinationPath = Path.Combine(filesDirectory, output["files/".Length..]);
        // Existing screenshots are never overwritten; the caller must pick a new name.
        if (File.Exists(destinationPath))
        {
            return RavenNativeResult.Failure("Screenshot already exists; choose another --output name.");
        }
        CybeBex.LiveScript.LiveScriptPanel.CaptureScreenshot(document, destinationPath);
        return RavenNativeResult.FromPayload(new { output }, true, 0);
    }

    /// <summary>
    /// Produces one numbered action under a run. The action directory, command.txt, action.json and
    /// the run's run.json are written on every path except early argument rejection and a
    /// cancellation seen before execution.
    /// </summary>
    private static RavenNativeResult ExecuteCommand(RhinoDoc document, JsonElement args)
    {
        var command = Text(args, "command").Trim();
        if (command.Length == 0)
        {
            return RavenNativeResult.Failure("command is required");
        }

        var runId = Text(args, "runId");
        if (runId.Length == 0)
        {
            // Generated ids are the UTC time as yyyyMMdd-HHmmss- followed by the first 8 hex
            // characters of a new GUID.
            runId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-") +
                Guid.NewGuid().ToString("N")[..8];
        }
        // Missing, non-numeric and values below 1 all become 1. The value is zero-padded to three
        // digits, so 7 gives "007", while 1234 stays "1234".
        var actionId = Math.Max(1, Int(args, "actionIndex", 1)).ToString("000");
        // Rejects "." and "..", anything with a directory part, and characters invalid in file
        // names, so runId cannot leave the runs folder.
        if (runId is "." or ".." ||
            Path.GetFileName(runId) != runId ||
            runId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return RavenNativeResult.Failure("runId must be a single file name.");
        }
        var workspace = CybeBexServer.ResolveDocumentWorkspace(document);
        var runsDir = Path.Combine(workspace, ".raven", "review", "runs");
        var runDir = Path.Combine(runsDir, runId);
        // A second check on the resolved full paths: the run directory's parent must equal the
        // runs directory exactly, with an ordinal comparison.
        if (!string.Equals(
                Path.GetDirectoryName(Path.GetFullPath(runDir)),
                Path.GetFullPath(runsDir),
                StringComparison.Ordinal))
        {
            return RavenNativeResult.Failure("runId must be a single file name.");
        }
        var cancelledPath = Path.Combine(runDir, "cancelled");
        var actionDir = Path.Combine(runDir, "actions", actionId);
        Directory.CreateDirectory(actionDir);

        // A marker file present before execution stops the run with nothing recorded; action.json
        // and run.json are not written on this path.
        if (File.Exists(cancelledPath))
        {
            return RavenNativeResult.Failure(
                "Raven command was interrupted before execution.",
                1,
                new Dictionary<string, object?>
                {
                    ["ok"] = false,
                    ["cancelled"] = true,
                    ["error"] = "Raven command was interrupted before execution.",
                });
        }

        // Outcome flags filled in across try/finally and then read when building action.json,
        // run.json and the response.
        var undoSerial = 0u;
        var recorded = false;
        var visualCaptureStarted = false;
        string? error = null;
        var success = false;
        var cancelled = false;
        var cancellationObserved = false;
        try
        {
            // A visual diff that fails to start is logged and does not stop the command; Refresh
            // later runs only if BeginCapture returned true.
            try
            {
                visualCaptureStarted = RhinoVisualDiffService.BeginCapture(document, runId);
            }
            catch (Exception ex)
            {
                CybeBexDiagnostics.Report(
                    "rhino_visual_diff_start_failed",
                    $"could not start Rhino visual diff: {ex.Message}",
                    RavenLogLevel.Error,
                    ex);
            }
            // The undo record is opened before RunScript so the command's changes are grouped
            // under one description. A zero serial means no record was opened, and closing is
            // skipped.
            undoSerial = document.BeginUndoRecord(
                CybeBexReviewCoordinator.RecordDescription(runId, actionId));
            success = RhinoApp.RunScript(document.RuntimeSerialNumber, command, false);
            if (!success)
            {
                error = "Rhino command returned false";
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            // Cancellation is sampled before and again after closing the undo record, so a marker
            // written while the command or EndRecord was running is still seen.
            cancellationObserved = File.Exists(cancelledPath);
            if (undoSerial != 0)
            {
                try
                {
                    // Always close the native group, even after interruption.
                    recorded = CybeBexReviewCoordinator.EndRecord(
                        document,
                        undoSerial,
                        runId,
                        actionId);
                }
                catch (Exception ex)
                {
                    // ??= keeps an earlier command error as the reported cause; a close failure
                    // only fills an empty error.
                    error ??= $"Could not close Raven undo record: {ex.Message}";
                    success = false;
                }
            }
            cancellationObserved = cancellationObserved || File.Exists(cancelledPath);
            // A cancelled run whose change was recorded is undone. Clearing redo records after a
            // successful undo stops the reverted change from coming back through Redo.
            if (cancellationObserved && recorded)
            {
                var reverted = false;
                try
                {
                    reverted = document.Undo();
                    if (reverted)
                    {
                        document.ClearRedoRecords();
                    }
                }
                catch
                {
                    reverted = false;
                }
                // After cancellation the action is never reviewable or successful, whether or not
                // the revert worked.
                recorded = false;
                success = false;
                error = reverted
                    ? "Raven command was interrupted and reverted."
                    : "Raven command was interrupted but its native undo record could not be reverted.";
            }
            else if (cancellationObserved)
            {
                success = false;
                error = "Raven command was interrupted; Rhino recorded no undoable change.";
            }
            // Refresh runs in finally, so the diff is updated even after a failed or cancelled
            // command.
            if (visualCaptureStarted)
            {
                try
                {
                    RhinoVisualDiffService.Refresh(document, runId);
                }
                catch (Exception ex)
                {
                    CybeBexDiagnostics.Report(
                        "rhino_visual_diff_update_failed",
                        $"could not update Rhino visual diff: {ex.Message}",
                        RavenLogLevel.Error,
                        ex);
                }
            }
        }

        var now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        var commandPath = Path.Combine(actionDir, "command.txt");
        // The command is written as UTF-8 without a byte-order mark and ends with a newline.
        File.WriteAllText(commandPath, command + Environment.NewLine, new System.Text.UTF8Encoding(false));

        // "applied" depends only on whether cancellation was observed; "reviewable" is true only
        // when the undo record closed as recorded and was not reverted.
        var action = new Dictionary<string, object?>
        {
            ["id"] = actionId,
            ["runId"] = runId,
            ["system"] = "rhino",
            ["applied"] = !cancellationObserved,
            ["reviewable"] = recorded,
            ["ok"] = success,
            ["cancelled"] = cancellationObserved,
            ["error"] = error,
            ["command"] = command,
            ["createdAt"] = now,
            ["commandFile"] = commandPath,
        };

        WriteJson(Path.Combine(actionDir, "action.json"), action);
        var manifestPath = Path.Combine(runDir, "run.json");
        // Keys already in run.json are kept and merged. id and createdAt are set only when absent,
        // so the first action of a run fixes them, and status and updatedAt are overwritten each
        // time.
        var manifest = ReadJson(manifestPath);
        if (!manifest.ContainsKey("id"))
        {
            manifest["id"] = runId;
        }
        if (!manifest.ContainsKey("createdAt"))
        {
            manifest["createdAt"] = now;
        }
        // A failure gives "failed"; success with a recorded undo gives "pending"; success with
        // nothing recorded gives "completed".
        manifest["status"] = !success ? "failed" : recorded ? "pending" : "completed";
        manifest["updatedAt"] = now;
        WriteJson(manifestPath, manifest);

        var response = new Dictionary<string, object?>
        {
            ["ok"] = success,
            ["runId"] = runId,
            ["actionId"] = actionId,
            ["action"] = action,
        };
        return success
            ? RavenNativeResult.FromPayload(response)
            : RavenNativeResult.Failure(error ?? "Rhino command failed", payload: response);
    }

    private static RavenNativeResult ListDocuments()
    {
        var active = RhinoDoc.ActiveDoc?.DocumentId;
        var documents = RhinoDoc.OpenDocuments(false)
            .Select(d => Summary(d, active))
            .ToList();
        return RavenNativeResult.FromPayload(new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["action"] = "docs",
            ["openDocuments"] = documents,
        });
    }

    /// <summary>
    /// isActive is true only when an active document id was supplied and equals this document's id.
    /// Null name and path become empty strings.
    /// </summary>
    private static Dictionary<string, object?> Summary(RhinoDoc document, int? activeId = null)
    {
        return new Dictionary<string, object?>
        {
            ["id"] = document.DocumentId.ToString(),
            ["runtimeSerial"] = document.RuntimeSerialNumber,
            ["name"] = document.Name ?? "",
            ["path"] = document.Path ?? "",
            ["objectCount"] = document.Objects.Count,
            ["isActive"] = activeId is { } id && id == document.DocumentId,
        };
    }

    /// <summary>
    /// Exports the <b>live, in-memory Rhinoceros document</b> into the chat
    /// workspace.
    /// </summary>
    private static RavenNativeResult ExportDocument(RhinoDoc document, JsonElement args)
    {
        // On a selection failure the payload also lists every open document so the caller can
        // choose a valid selector.
        var routed = ResolveDocument(args, document, out var selectError, out var summaries);
        if (routed is null)
        {
            return RavenNativeResult.Failure(
                selectError!,
                payload: new Dictionary<string, object?>
                {
                    ["ok"] = false,
                    ["error"] = selectError,
                    ["openDocuments"] = summaries,
                });
        }

        // The workspace comes from the resolved document, not the routed one, so exporting another
        // open document writes into that document's workspace.
        var count = RavenRhinoMirror.Export(routed, CybeBexServer.ResolveDocumentWorkspace(routed));
        var payload = new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["action"] = "export",
            ["path"] = ".raven/rhino/current/",
            ["tableCount"] = count,
        };
        return RavenNativeResult.FromText(".raven/rhino/current/" + Environment.NewLine, payload);
    }

    /// <summary>
    /// Resolves the live Rhinoceros document the export targets: the routed
    /// document when no selector is given, otherwise the single open document
    /// whose ID, saved path, or title matches the selector.
    /// </summary>
    private static RhinoDoc? ResolveDocument(
        JsonElement args,
        RhinoDoc routed,
        out string? error,
        out System.Collections.Generic.List<Dictionary<string, object?>> summaries)
    {
        // Summaries are built for every open document before any check, so they are available to
        // the failure payload in ExportDocument.
        var open = RhinoDoc.OpenDocuments(false).ToList();
        summaries = [.. open.Select(d => Summary(d, RhinoDoc.ActiveDoc?.DocumentId))];

        if (open.Count == 0)
        {
            error = "No Rhino document is open.";
            return null;
        }
        // The "doc" argument takes priority; "document" is read only when "doc" is missing or
        // empty.
        var selector = Text(args, "doc");
        if (selector.Length == 0)
        {
            selector = Text(args, "document");
        }
        if (selector.Length == 0)
        {
            error = null;
            return routed;
        }

        // A document matches by exact id text, by full path, by path suffix at a folder boundary,
        // or by name, with case ignored except for the id. For example "models\box.3dm" becomes
        // "models/box.3dm" and matches a saved path ending in "/models/box.3dm", but not one
        // ending in "/mymodels/box.3dm".
        var normalized = selector.Replace('\\', '/');
        var matches = open
            .Where(d =>
                d.DocumentId.ToString() == selector ||
                // `Path` is null for an unsaved scratch document.
                string.Equals((d.Path ?? "").Replace('\\', '/'), normalized, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrEmpty(d.Path) &&
                    d.Path.Replace('\\', '/').EndsWith(
                        "/" + normalized, StringComparison.OrdinalIgnoreCase)) ||
                string.Equals(d.Name ?? "", selector, StringComparison.OrdinalIgnoreCase))
            .Distinct()
            .ToList();
        // Only an unambiguous match is returned; several matches and no match produce different
        // error texts.
        if (matches.Count == 1)
        {
            error = null;
            return matches[0];
        }

        error = matches.Count > 1
            ? $"selector '{selector}' matches {matches.Count} open documents"
            : $"no open Rhino document matches '{selector}'";
        return null;
    }

    /// <summary>
    /// The parent directory is created first, then the JSON goes to a sibling .tmp file as UTF-8
    /// without a BOM. That file and the target path are then passed to
    /// FrameworkCompatibility.replace_file.
    /// </summary>
    internal static void WriteJson(string path, object value, bool indented = true)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        var options = new JsonSerializerOptions(PrettyJson)
        {
            WriteIndented = indented,
        };
        File.WriteAllText(
            temporary,
            JsonSerializer.Serialize(value, options),
            new System.Text.UTF8Encoding(false));
        FrameworkCompatibility.replace_file(temporary, path);
    }

    /// <summary>
    /// A missing file, a parse failure and a JSON null all give an empty dictionary, so
    /// ExecuteCommand then fills id and createdAt again.
    /// </summary>
    private static Dictionary<string, object?> ReadJson(string path)
    {
        if (!File.Exists(path))
        {
            return [];
        }
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, object?>>(
                File.ReadAllText(path), PrettyJson) ?? [];
        }
        catch
        {
            return [];
        }
    }
}
