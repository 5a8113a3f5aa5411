/*
 * Collects everything the code-control page shows for one document into an immutable snapshot,
 * computed eagerly in the constructor. Interface sources are loaded from the document, and a load
 * failure is folded into the error text instead of being thrown. The state exists in two shapes:
 * Controls holds parameters, outputs and run status, and Full adds document entries and telemetry.
 * Each shape is serialized up front, so an oversized state throws while the object is being built.
 */
using Rhino;

namespace CybeBex.LiveScript;

internal sealed class CodeControlViewState
{
    internal IReadOnlyList<LiveScriptDefinition> Definitions { get; }
    internal LiveScriptGraph Graph { get; }
    internal IReadOnlyDictionary<string, string> Sources { get; }
    internal IReadOnlyDictionary<string, object?> Controls { get; }
    /// <summary>
    /// Full is a copy of Controls with two extra keys, so both share the same parameter, output and
    /// status objects.
    /// </summary>
    internal IReadOnlyDictionary<string, object?> Full { get; }
    internal string ControlsJson { get; }
    internal string FullJson { get; }
    internal LiveScriptRunEvidence? Run { get; }
    internal bool Paused { get; }
    internal bool Pending { get; }

    internal CodeControlViewState(RhinoDoc document, IReadOnlyList<LiveScriptDefinition> definitions, LiveScriptRunEvidence? run, bool paused, bool pending, string? error)
    {
        Definitions = definitions;
        Graph = LiveScriptModifiers.Graph(document, definitions);
        Run = run;
        Paused = paused;
        Pending = pending;
        // Only source loading is guarded. The size checks in SerializeState below still throw
        // ArgumentException out of the constructor.
        try
        {
            Sources = CodeControlDocument.LoadSources(document);
        }
        catch (ArgumentException ex)
        {
            Sources = new Dictionary<string, string>();
            // The incoming error and the load message are joined by a newline so both are kept.
            // Sources is left empty, so no interface sources reach the page.
            error = error is null ? ex.Message : $"{error}\n{ex.Message}";
        }
        Controls = CodeControlSnapshot.Create(definitions, run, paused, pending, error);
        var full = Controls.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        full["entries"] = CodeControlEntries.Create(document);
        full["telemetry"] = CodeControlTelemetry.Create(definitions, run, error);
        Full = full;
        // Both JSON strings are produced from the very dictionaries exposed as Controls and Full,
        // so each matches its dictionary.
        ControlsJson = CodeControlDocument.SerializeState(Controls);
        FullJson = CodeControlDocument.SerializeState(Full);
    }
}

internal static class CodeControlSnapshot
{
    internal static IReadOnlyDictionary<string, object?> Create(
        IReadOnlyList<LiveScriptDefinition> definitions,
        LiveScriptRunEvidence? run,
        bool paused,
        bool pending,
        string? loadError)
    {
        // Parameter names are the keys and are compared ordinally. Two parameters with the same
        // name make ToDictionary throw.
        var parameters = definitions.OfType<LiveScriptParameterDefinition>().ToDictionary(
            item => item.Name,
            item => ValueSnapshots.Summarize(item.Value),
            StringComparer.Ordinal);
        var outputs = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (run is not null)
        {
            // Only successful or degraded nodes contribute outputs, in run order, so a later
            // node's output overwrites an earlier one with the same name.
            foreach (var node in run.Nodes.Where(item => item.State is LiveScriptNodeState.Success or LiveScriptNodeState.Degraded))
                foreach (var output in node.Outputs)
                    outputs[output.Name] = output.Value;
        }
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["parameters"] = parameters,
            ["outputs"] = outputs,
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
                    ["symbol"] = diagnostic.Symbol,
                }).ToArray() ?? Array.Empty<object>(),
                ["nodes"] = run?.Nodes.Select(node => new Dictionary<string, object?>
                {
                    ["id"] = node.NodeId.ToString("D"),
                    ["state"] = node.State.ToString().ToLowerInvariant(),
                    ["durationMilliseconds"] = node.DurationMilliseconds,
                    ["error"] = node.Error,
                    ["previewIsStale"] = node.PreviewIsStale,
                }).ToArray() ?? Array.Empty<object>(),
            }
        };
    }
}
