/*
 * Builds the diagnostic summary dictionary from the script definitions, the latest run evidence
 * (null when nothing has run) and an optional load error. Create computes timings, the enabled
 * node count and the cache share. Errors collects trimmed, length-capped and deduplicated messages
 * in a fixed order: the load error, then graph diagnostics, then for each failed or skipped node
 * its error, diagnostics and logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CybeBex.LiveScript;

/// <summary>Converts an evaluation result into the authored code control's diagnostic view.</summary>
internal static class CodeControlTelemetry
{
    private const int MaximumVisibleErrors = 12;
    private const int MaximumErrorCharacters = 500;

    internal static IReadOnlyDictionary<string, object?> Create(IReadOnlyList<LiveScriptDefinition> definitions, LiveScriptRunEvidence? run, string? loadError)
    {
        var captures = run?.Nodes ?? Array.Empty<LiveScriptNodeEvidence>();
        var errors = Errors(definitions, run, loadError);
        // Timing values are null without a run, and cachePercent is null with no captured nodes.
        // Math.Round rounds half to even, so 3 cached of 8 gives 37.5 and then 38. With 15 errors,
        // "errors" holds 12 messages plus "… 3 more" while errorCount stays 15.
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["elapsedMilliseconds"] = run is null ? null : (run.CompletedAtUtc - run.StartedAtUtc).TotalMilliseconds,
            ["nodeMilliseconds"] = run?.Nodes.Sum(node => node.DurationMilliseconds),
            ["enabledNodes"] = definitions.OfType<LiveScriptNodeDefinition>().Count(node => node.Enabled),
            ["cachePercent"] = captures.Count == 0 ? null : Math.Round(100.0 * captures.Count(node => node.State == LiveScriptNodeState.Cached) / captures.Count),
            ["errorCount"] = errors.Count,
            ["errors"] = errors.Count <= MaximumVisibleErrors
                ? errors.ToArray()
                : errors.Take(MaximumVisibleErrors).Append($"… {errors.Count - MaximumVisibleErrors} more").ToArray()
        };
    }

    private static IReadOnlyList<string> Errors(IReadOnlyList<LiveScriptDefinition> definitions, LiveScriptRunEvidence? run, string? loadError)
    {
        // Ids are grouped so duplicated node ids keep the first name, and Guid.Empty is left out
        // so it never names a node.
        var names = definitions
            .OfType<LiveScriptNodeDefinition>()
            .Where(node => node.Id != Guid.Empty)
            .GroupBy(node => node.Id)
            .ToDictionary(group => group.Key, group => group.First().Name);
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Deduplication runs after trimming and truncation, so two messages that differ only
        // beyond the cap count as one.
        void add(string? message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            var normalized = message.Trim();
            // A 600-character message is cut to 499 characters plus "…", which is exactly 500.
            if (normalized.Length > MaximumErrorCharacters) normalized = normalized[..(MaximumErrorCharacters - 1)] + "…";
            if (seen.Add(normalized)) result.Add(normalized);
        }

        add(loadError is null ? null : "Load: " + loadError);
        // Without a run, only the load error can appear.
        if (run is null) return result;
        foreach (var diagnostic in run.GraphDiagnostics) add("Graph " + diagnostic.Code + ": " + diagnostic.Message);
        foreach (var node in run.Nodes.Where(node => node.State is LiveScriptNodeState.Failed or LiveScriptNodeState.Skipped))
        {
            // The prefix uses the node's name, or the first 8 characters of its id if it has none,
            // for example "3f2a9c1b [failed]: ".
            var prefix = (names.TryGetValue(node.NodeId, out var name) && !string.IsNullOrWhiteSpace(name) ? name : node.NodeId.ToString("D")[..8]) + " [" + node.State.ToString().ToLowerInvariant() + "]: ";
            if (!string.IsNullOrWhiteSpace(node.Error)) add(prefix + node.Error);
            foreach (var diagnostic in node.Diagnostics) add(prefix + diagnostic.Code + ": " + diagnostic.Message);
            foreach (var log in node.Logs) add(prefix + log);
        }
        return result;
    }
}
