/*
 * Summarises one run for display: elapsed wall time, summed node durations, the enabled node
 * count, the percentage of nodes served from cache, and a capped list of error lines. Metrics that
 * need a run are null when there is none. CollectErrors gathers the load error first, then graph
 * diagnostics, then messages from failed or blocked nodes. Each line is trimmed, limited to 500
 * characters and dropped if an identical line was already seen, so the list keeps first-seen
 * order.
 */
namespace CybeBex.LiveScript;

/// <summary>
/// Bounded, copyable diagnostics derived from an immutable run. It deliberately
/// does not hold graph/runtime references or keep old evidence alive after a
/// newer run has been published.
/// </summary>
internal static class LiveScriptTelemetry
{
    /// <summary>
    /// Past this count, the list shows the first 12 lines plus one "… N more" line.
    /// </summary>
    private const int MaximumVisibleErrors = 12;
    private const int MaximumErrorCharacters = 500;

    internal static IReadOnlyDictionary<string, object?> Create(
        IReadOnlyList<LiveScriptDefinition> definitions,
        LiveScriptRunEvidence? run,
        string? loadError)
    {
        // With no run this is empty, which makes cachePercent null rather than a division by zero.
        IReadOnlyList<LiveScriptNodeEvidence> evidence = run?.Nodes ?? Array.Empty<LiveScriptNodeEvidence>();
        var errors = CollectErrors(definitions, run, loadError);
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["elapsedMilliseconds"] = run is null ? null : (run.CompletedAtUtc - run.StartedAtUtc).TotalMilliseconds,
            ["nodeMilliseconds"] = run?.Nodes.Sum(evidence => evidence.DurationMilliseconds),
            ["enabledNodes"] = definitions.OfType<LiveScriptNodeDefinition>().Count(definition => definition.Enabled),
            ["cachePercent"] = evidence.Count == 0
                ? null
                : Math.Round(100d * evidence.Count(entry => entry.State == LiveScriptNodeState.Cached) / evidence.Count),
            ["errorCount"] = errors.Count,
            ["errors"] = errors.Count <= MaximumVisibleErrors
                ? errors.ToArray()
                : errors.Take(MaximumVisibleErrors).Concat(new[] { $"… {errors.Count - MaximumVisibleErrors} more" }).ToArray()
        };
    }

    private static IReadOnlyList<string> CollectErrors(
        IReadOnlyList<LiveScriptDefinition> definitions,
        LiveScriptRunEvidence? run,
        string? loadError)
    {
        // Empty ids are skipped, and when several definitions share an id, the first name wins.
        var names = definitions.OfType<LiveScriptNodeDefinition>()
            .Where(definition => definition.Id != Guid.Empty)
            .GroupBy(definition => definition.Id)
            .ToDictionary(group => group.Key, group => group.First().Name);
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Add(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            string normalized = text.Trim();
            // A line over 500 characters becomes its first 499 characters plus "…", 500 in total.
            if (normalized.Length > MaximumErrorCharacters)
                normalized = normalized[..(MaximumErrorCharacters - 1)] + "…";
            // Duplicates are compared after trimming and truncation, using an ordinal comparison.
            if (seen.Add(normalized))
                result.Add(normalized);
        }

        // The load error is added first and stays at the front of the list.
        Add(loadError is null ? null : "Load: " + loadError);
        // Without a run, the load error is the only possible line.
        if (run is null)
            return result;

        foreach (var diagnostic in run.GraphDiagnostics)
            Add("Graph " + diagnostic.Code + ": " + diagnostic.Message);

        // Only failed or blocked nodes contribute, each labelled by its name or the first eight
        // characters of its id.
        foreach (var node in run.Nodes.Where(evidence => evidence.State is LiveScriptNodeState.Failed or LiveScriptNodeState.Blocked))
        {
            string label = names.TryGetValue(node.NodeId, out var name) && !string.IsNullOrWhiteSpace(name)
                ? name
                : node.NodeId.ToString("D")[..8];
            // Builds a prefix such as "Solver [failed]: ", using the lower-cased state name.
            string prefix = label + " [" + node.State.ToString().ToLowerInvariant() + "]: ";
            // For each node, its error comes first, then its diagnostics, then its logs.
            if (!string.IsNullOrWhiteSpace(node.Error))
                Add(prefix + node.Error);
            foreach (var diagnostic in node.Diagnostics)
                Add(prefix + diagnostic.Code + ": " + diagnostic.Message);
            foreach (string log in node.Logs)
                Add(prefix + log);
        }
        return result;
    }
}
