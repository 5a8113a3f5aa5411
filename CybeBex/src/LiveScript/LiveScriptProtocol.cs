/*
 * Immutable records describe a live script node, the diagnostics reported against it, and the
 * evidence captured from a run. Each node evidence record is keyed by a node id and holds the
 * input and output values it saw, with each value tagged with its producing node, revision and
 * document epoch.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CybeBex.LiveScript;

public sealed record LiveScriptNodeDefinition : LiveScriptDefinition
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// When left unset, a definition defaults to Python source with the "rhino" execution value,
    /// enabled, and with no inputs, outputs or baked instances.
    /// </summary>
    public string Language { get; init; } = "python";
    public string Source { get; init; } = "";
    public bool Enabled { get; init; } = true;
    public IReadOnlyList<string> Inputs { get; init; } = [];
    public string Execution { get; init; } = "rhino";
    public IReadOnlyList<string> Outputs { get; init; } = [];
    public string? GeometryOutput { get; init; }
    public IReadOnlyList<Guid> BakedInstances { get; init; } = [];
}

public sealed record LiveScriptDiagnostic(
    string Code,
    string Message,
    Guid? NodeId = null,
    string? Symbol = null);

public sealed record LiveScriptValueEvidence(
    string Name,
    object? Value,
    Guid? ProducerNodeId,
    long Revision,
    long DocumentEpoch);

public sealed record LiveScriptNodeEvidence
{
    public Guid NodeId { get; init; }
    public LiveScriptNodeState State { get; init; }
    public long DocumentEpoch { get; init; }
    /// <summary>
    /// The start time is whole Unix milliseconds, while the duration is fractional milliseconds.
    /// </summary>
    public long StartedAtUnixMilliseconds { get; init; }
    public double DurationMilliseconds { get; init; }
    public IReadOnlyList<LiveScriptValueEvidence> Inputs { get; init; } = [];
    public IReadOnlyList<LiveScriptValueEvidence> Outputs { get; init; } = [];
    public IReadOnlyList<string> Logs { get; init; } = [];
    public IReadOnlyList<LiveScriptDiagnostic> Diagnostics { get; init; } = [];
    public string? Error { get; init; }
    public bool PreviewIsStale { get; init; }
}
