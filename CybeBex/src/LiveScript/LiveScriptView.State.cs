/*
 * LiveScriptViewState builds one snapshot of the panel. It holds the definitions, a graph built
 * from them, the document's sources, the runtime's last run, and two dictionaries with their JSON
 * text: Controls holds parameters, outputs and status, and Full adds the stored entries and
 * telemetry. The constructor's order matters. A failed source read can extend the error before
 * Controls and telemetry use it, and outputs.Fit runs on Full before either JSON string is
 * produced. LiveScriptSnapshot.Create builds the Controls dictionary.
 */
using Rhino;

namespace CybeBex.LiveScript;

internal sealed class LiveScriptViewState
{
    internal IReadOnlyList<LiveScriptDefinition> Definitions { get; }
    internal LiveScriptGraph Graph { get; }
    internal IReadOnlyDictionary<string, string> Sources { get; }
    internal IReadOnlyDictionary<string, object?> Controls { get; }
    internal IReadOnlyDictionary<string, object?> Full { get; }
    internal string ControlsJson { get; }
    internal string FullJson { get; }
    internal LiveScriptRunEvidence? Run { get; }
    internal bool Paused { get; }
    internal bool Pending { get; }

    internal LiveScriptViewState(
        RhinoDoc document,
        IReadOnlyList<LiveScriptDefinition> definitions,
        LiveScriptRuntime runtime,
        long epoch,
        bool paused,
        bool pending,
        string? error)
    {
        // LastRun is read once, so Run, Controls and telemetry all describe the same run even if
        // the runtime publishes a newer one meanwhile.
        LiveScriptRunEvidence? evidence = runtime.LastRun;
        Definitions = definitions;
        Graph = LiveScriptModifiers.BuildGraph(document, definitions);
        Run = evidence;
        Paused = paused;
        Pending = pending;
        // Storage is more tolerant than runtime validity. A corruption-shaped
        // entry otherwise removes the whole graph from the panel and prevents
        // targeted removal.
        try { Sources = LiveScriptDocument.Sources(document); }
        catch (ArgumentException exception)
        {
            // Only an ArgumentException is caught; the panel then shows no sources but keeps the
            // graph and entries.
            Sources = new Dictionary<string, string>();
            // The source error is appended to any existing error on a new line, so both messages
            // reach status and telemetry.
            error = error is null ? exception.Message : error + "\n" + exception.Message;
        }
        // Outputs are taken at the given epoch and shared by Controls and Full.
        var outputs = LiveScriptOutputs.Snapshot(runtime, epoch);
        Controls = LiveScriptSnapshot.Create(definitions, evidence, outputs, paused, pending, error);
        // A shallow copy: Full gets its own top-level keys, but its nested values are the same
        // objects held by Controls.
        var full = Controls.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        full["entries"] = LiveScriptEntries.Read(document);
        full["telemetry"] = LiveScriptTelemetry.Create(definitions, evidence, error);
        Full = full;
        // Called after entries and telemetry are added and before serialization, so both JSON
        // strings reflect its effect.
        outputs.Fit(Full);
        ControlsJson = LiveScriptDocument.State(Controls);
        FullJson = LiveScriptDocument.State(Full);
    }
}

internal static class LiveScriptSnapshot
{
    internal static IReadOnlyDictionary<string, object?> Create(
        IReadOnlyList<LiveScriptDefinition> definitions,
        LiveScriptRunEvidence? run,
        LiveScriptOutputs outputs,
        bool paused,
        bool pending,
        string? loadError)
    {
        // ToDictionary throws if two parameters share a name; names that differ only in case are
        // kept as separate keys.
        var parameters = definitions
            .OfType<LiveScriptParameterDefinition>()
            .ToDictionary(
                definition => definition.Name,
                definition => (object?)ValueSnapshots.ToSummary(definition.Value, 0),
                StringComparer.Ordinal);
        // Without a run, the run fields are null, superseded is false, and diagnostics and nodes
        // are empty arrays, so the status always has the same keys.
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["parameters"] = parameters,
            ["outputs"] = outputs.Values,
            ["outputErrors"] = outputs.Errors,
            ["status"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["paused"] = paused,
                ["pending"] = pending,
                ["loadError"] = loadError,
                ["documentEpoch"] = run?.DocumentEpoch,
                ["startedAt"] = run?.StartedAtUtc,
                ["completedAt"] = run?.CompletedAtUtc,
                ["superseded"] = run?.Superseded ?? false,
                ["diagnostics"] = run?.GraphDiagnostics.Select(diagnostic => new Dictionary<string, object?>
                {
                    ["code"] = diagnostic.Code,
                    ["message"] = diagnostic.Message,
                    ["nodeId"] = diagnostic.NodeId?.ToString("D"),
                    ["symbol"] = diagnostic.Symbol
                }).ToArray() ?? Array.Empty<object?>(),
                ["nodes"] = run?.Nodes.Select(evidence => new Dictionary<string, object?>
                {
                    ["id"] = evidence.NodeId.ToString("D"),
                    ["state"] = evidence.State.ToString().ToLowerInvariant(),
                    ["durationMilliseconds"] = evidence.DurationMilliseconds,
                    ["error"] = evidence.Error,
                    ["previewIsStale"] = evidence.PreviewIsStale
                }).ToArray() ?? Array.Empty<object?>()
            }
        };
    }
}
