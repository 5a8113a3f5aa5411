/*
 * Executes native requests against the Rhino document named by a runtime serial number. The cancel
 * and command-state requests are answered at once, and the two clear requests are queued on the UI
 * thread and answered without waiting. Any other operation is parked in a single pending slot, and
 * RunScript starts the hidden RavenNativeDispatch command, whose Dispatch runs the operation and
 * completes the slot. The caller blocks until completion or TimeoutMs. Complete accepts only the
 * first result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using Rhino;
using Rhino.Commands;

namespace CybeBex;

[System.Runtime.InteropServices.Guid("7e84482b-d018-4f3c-b4cb-90532bde9d4c")]
public sealed class RavenCommand : Command
{
    public override string EnglishName => "Raven";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        CybeBexLauncher.Launch(doc);
        return Result.Success;
    }
}

internal static class RavenNativeCommandExecutor
{
    /// <summary>
    /// Sync guards _pending, which holds at most one in-flight request: Execute fills it, Dispatch
    /// reads it, and Complete or the finally in Execute clears it.
    /// </summary>
    private static readonly object Sync = new();
    private static PendingRequest? _pending;

    internal static RavenNativeResult Execute(RavenNativeRequest request)
    {
        if (request.Operation == "rhino.cancel-active-command") return CancelActiveCommand(request);
        if (request.Operation == "rhino.command-state") return CommandState(request);
        if (request.Operation == "review.clear-all") return ScheduleAllReviewsClear(request);
        if (request.Operation == "review.clear") return ScheduleReviewClear(request);
        // The using disposes the completion event when Execute returns, after the finally has
        // released the slot.
        using var pending = new PendingRequest(request);
        lock (Sync)
        {
            // A second request while one is pending is rejected with status 409 rather than
            // queued.
            if (_pending != null)
                return RavenNativeResult.Failure("Another native Rhino command is already pending.", 409);
            _pending = pending;
        }
        try
        {
            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    // A false return means the hidden command never started, so the slot is failed
                    // here instead of being left to time out.
                    if (!RhinoApp.RunScript(request.DocumentSerial, "_-RavenNativeDispatch", false))
                        Complete(pending, RavenNativeResult.Failure("Rhino could not start Raven's native command."));
                }
                catch (Exception error)
                {
                    Complete(pending, RavenNativeResult.Failure(error.Message));
                }
            });
            // Without completion within TimeoutMs the slot is failed with status 124; whichever of
            // this and Dispatch completes first wins, and the other is ignored.
            if (!pending.Completed.Wait(request.TimeoutMs))
            {
                Complete(
                    pending,
                    RavenNativeResult.Failure(
                        $"Rhino native dispatch timed out after {request.TimeoutMs} ms.",
                        124
                    )
                );
            }
            return pending.Result
                ?? RavenNativeResult.Failure("Native operation returned no result.");
        }
        finally
        {
            // The slot is cleared only if it still holds this request, so an early return or
            // exception cannot leave it occupied and a newer request is not evicted.
            lock (Sync)
            {
                if (ReferenceEquals(_pending, pending))
                    _pending = null;
            }
        }
    }

    private static RavenNativeResult CommandState(RavenNativeRequest request)
    {
        // The document is looked up by runtime serial; a closed document yields status 404.
        var document = RhinoDoc.FromRuntimeSerialNumber(request.DocumentSerial);
        if (document == null)
            return RavenNativeResult.Failure(
                "The Raven-owned Rhino document is closed.",
                status: 404
            );
        return RavenNativeResult.FromPayload(
            new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["commandRunning"] = document.IsCommandRunning,
            }
        );
    }

    private static RavenNativeResult CancelActiveCommand(RavenNativeRequest request)
    {
        var document = RhinoDoc.FromRuntimeSerialNumber(request.DocumentSerial);
        if (document == null)
            return RavenNativeResult.Failure(
                "The Raven-owned Rhino document is closed.",
                status: 404
            );
        // The flag is read once and reused, so cancelPosted reports exactly whether
        // PostCancelEvent was called.
        var commandRunning = document.IsCommandRunning;
        if (commandRunning)
            RhinoApp.PostCancelEvent(request.DocumentSerial);
        return RavenNativeResult.FromPayload(
            new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["commandRunning"] = commandRunning,
                ["cancelPosted"] = commandRunning,
            }
        );
    }

    private static RavenNativeResult ScheduleAllReviewsClear(RavenNativeRequest request)
    {
        try
        {
            // Clearing runs on the UI thread under the request's chat workspace; a closed document
            // is skipped without error, and the reply reports scheduled rather than the outcome of
            // the clear.
            RhinoApp.InvokeOnUiThread(() =>
            {
                var document = RhinoDoc.FromRuntimeSerialNumber(request.DocumentSerial);
                if (document != null)
                    using (CybeBexServer.UseNativeChatWorkspace(request.ChatCwd))
                        RavenHistoryCheckpointCoordinator.ClearAll(document);
            });
            return RavenNativeResult.FromPayload(
                new Dictionary<string, object?> { ["ok"] = true, ["scheduled"] = true }
            );
        }
        catch (Exception error)
        {
            return RavenNativeResult.Failure(error.Message);
        }
    }

    private static RavenNativeResult ScheduleReviewClear(RavenNativeRequest request)
    {
        var runId = Text(request.Args, "runId");
        var system = Text(request.Args, "system");
        // Both values are required, and system must match rhino or grasshopper exactly, so "Rhino"
        // fails this check.
        if (string.IsNullOrWhiteSpace(runId) || system is not ("rhino" or "grasshopper"))
            return RavenNativeResult.Failure("runId and system are required");
        try
        {
            RhinoApp.InvokeOnUiThread(() =>
            {
                var document = RhinoDoc.FromRuntimeSerialNumber(request.DocumentSerial);
                string? reason = null;
                // A closed document or a false return from Clear sets reason, which is only logged
                // as a warning; the reply still says scheduled.
                if (document == null)
                    reason = "document is closed";
                else
                    using (CybeBexServer.UseNativeChatWorkspace(request.ChatCwd))
                    {
                        if (!RavenHistoryCheckpointCoordinator.Clear(document, runId, system, out reason))
                            reason ??= "review clear failed";
                    }
                if (reason != null)
                    CybeBexDiagnostics.Report(
                        "review_clear_failed",
                        $"could not clear {system} review {runId}: {reason ?? "document is closed"}",
                        RavenLogLevel.Warn);
            });
            return RavenNativeResult.FromPayload(
                new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["runId"] = runId,
                    ["system"] = system,
                    ["scheduled"] = true,
                });
        }
        catch (Exception error)
        {
            return RavenNativeResult.Failure(error.Message);
        }
    }

    /// <summary>
    /// Reads a named argument as text: a JSON string yields its value and any other kind yields its
    /// raw JSON, so 42 becomes "42"; a missing property or non-object args yields an empty string.
    /// </summary>
    private static string Text(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var value)
            ? value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? ""
                : value.ToString()
            : "";

    /// <summary>
    /// Runs inside the hidden command. With no pending request it returns Nothing, and a document
    /// whose serial differs from the request's fails that request.
    /// </summary>
    internal static Result Dispatch(RhinoDoc document)
    {
        PendingRequest? pending;
        lock (Sync)
        {
            // Only a snapshot is taken under the lock; the operation runs unlocked, and Complete
            // later rechecks that the slot still holds this request.
            pending = _pending;
        }
        if (pending == null)
            return Result.Nothing;
        if (document.RuntimeSerialNumber != pending.Request.DocumentSerial)
        {
            Complete(
                pending,
                RavenNativeResult.Failure(
                    "Rhino opened Raven's native command for the wrong document."
                )
            );
            return Result.Failure;
        }
        RavenNativeResult result;
        try
        {
            using (CybeBexServer.UseNativeChatWorkspace(pending.Request.ChatCwd))
                result = RavenNativeOperations.Dispatch(
                    document,
                    pending.Request.Operation,
                    pending.Request.Args
                );
        }
        catch (Exception error)
        {
            result = RavenNativeResult.Failure(error.Message);
        }
        Complete(pending, result);
        return result.Ok ? Result.Success : Result.Failure;
    }

    private static void Complete(
        PendingRequest pending,
        RavenNativeResult result)
    {
        lock (Sync)
        {
            // First completion wins: a slot already replaced or already set is left untouched, so
            // a timeout and a late dispatch cannot overwrite each other.
            if (!ReferenceEquals(_pending, pending) || pending.Completed.IsSet)
                return;
            // Result is assigned before Set so the waiting thread sees it once it wakes.
            pending.Result = result;
            _pending = null;
            pending.Completed.Set();
        }
    }

    private sealed class PendingRequest : IDisposable
    {
        internal PendingRequest(RavenNativeRequest request)
        {
            Request = request;
        }

        internal RavenNativeRequest Request { get; }
        internal ManualResetEventSlim Completed { get; } = new(false);
        internal RavenNativeResult? Result { get; set; }

        public void Dispose()
        {
            Completed.Dispose();
        }
    }
}

/// <summary>
/// Hidden from the command list and started by RunScript in Execute; DoNotRepeat keeps it from
/// being repeated as the last command.
/// </summary>
[System.Runtime.InteropServices.Guid("65f40c24-cf53-4d7b-82f5-1b7808077bbb")]
[CommandStyle(Style.Hidden | Style.ScriptRunner | Style.DoNotRepeat)]
public sealed class RavenNativeDispatchCommand : Command
{
    public override string EnglishName => "RavenNativeDispatch";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        return RavenNativeCommandExecutor.Dispatch(doc);
    }
}
