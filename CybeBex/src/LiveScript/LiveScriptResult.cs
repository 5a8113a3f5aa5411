namespace CybeBex.LiveScript;

/// <summary>
/// Outcome of one script run: on success the outputs read back by name and the log lines; on
/// failure the error with its diagnostics and whatever the script printed.
/// </summary>
public sealed record LiveScriptResult(
    bool Succeeded,
    IReadOnlyDictionary<string, object?> Outputs,
    string? Error,
    IReadOnlyList<LiveScriptDiagnostic> Diagnostics,
    IReadOnlyList<string> Logs)
{
    public static LiveScriptResult Success(IReadOnlyDictionary<string, object?> outputs, IReadOnlyList<string> logs) =>
        new(true, outputs, null, Array.Empty<LiveScriptDiagnostic>(), logs);

    public static LiveScriptResult Failure(
        string error,
        IReadOnlyList<LiveScriptDiagnostic>? diagnostics = null,
        IReadOnlyList<string>? messages = null) =>
        new(false, new Dictionary<string, object?>(), error,
            diagnostics ?? Array.Empty<LiveScriptDiagnostic>(), messages ?? Array.Empty<string>());
}
