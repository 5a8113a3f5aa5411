/*
 * Immutable record of one Live Script run: the document epoch it ran against, UTC start and
 * completion times, whether it was superseded, and graph and per-node evidence, defaulting to
 * empty.
 */
namespace CybeBex.LiveScript;

using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

public sealed record LiveScriptRunEvidence
{
    public long DocumentEpoch { get; init; }

    public DateTime StartedAtUtc { get; init; }

    public DateTime CompletedAtUtc { get; init; }

    public bool Superseded { get; init; }

    public IReadOnlyList<LiveScriptDiagnostic> GraphDiagnostics { get; init; } =
        Array.Empty<LiveScriptDiagnostic>();

    public IReadOnlyList<LiveScriptNodeEvidence> Nodes { get; init; } =
        Array.Empty<LiveScriptNodeEvidence>();
}
