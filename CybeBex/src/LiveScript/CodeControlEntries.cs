/*
 * Turns every document string in the live-script section into one display row for a read-only
 * listing. Entries are sorted by key with ordinal comparison. Each one is then classified by a
 * case-sensitive key prefix: "node:" values are parsed as node definitions, "parameter-ui:" and
 * "parameter:" entries become UI and Parameters rows, and anything else becomes an Other row.
 * Every row comes from Row, so each carries the same seven keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;

namespace CybeBex.LiveScript;

/// <summary>Builds the read-only advanced view of Raven's namespaced Rhino document strings.</summary>
internal static class CodeControlEntries
{
    /// <summary>
    /// Values are read by name from the sorted entry names, and a missing value becomes "", which
    /// later counts as zero lines or an Invalid node.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyDictionary<string, object?>> Create(RhinoDoc document)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        return Create(document.Strings.GetEntryNames("Raven.LiveScripts")
            .OrderBy(static name => name, StringComparer.Ordinal)
            .Select(name => new KeyValuePair<string, string>(name, document.Strings.GetValue("Raven.LiveScripts", name) ?? ""))
            .ToArray());
    }

    internal static IReadOnlyList<IReadOnlyDictionary<string, object?>> Create(IReadOnlyList<KeyValuePair<string, string>> entries)
    {
        if (entries is null) throw new ArgumentNullException(nameof(entries));
        var result = new List<IReadOnlyDictionary<string, object?>>(entries.Count);
        // Ordinal order is case-sensitive and byte-like, so "parameter-ui:x" sorts before
        // "parameter:x" because '-' is below ':'.
        foreach (var entry in entries.OrderBy(static item => item.Key, StringComparer.Ordinal))
            result.Add(Describe(entry));
        return result;
    }

    private static IReadOnlyDictionary<string, object?> Describe(KeyValuePair<string, string> entry)
    {
        if (entry.Key.StartsWith("node:", StringComparison.Ordinal))
            return Node(entry);

        if (entry.Key.StartsWith("parameter-ui:", StringComparison.Ordinal))
        {
            var name = entry.Key["parameter-ui:".Length..];
            // An empty value counts as 0 lines; otherwise it is newlines plus one, so "a\nb" and
            // "a\n" both give "2 lines" and "a" gives "1 line".
            var lines = entry.Value.Length == 0 ? 0 : entry.Value.Count(static character => character == '\n') + 1;
            return Row(entry.Key, "UI", name, lines.ToString(CultureInfo.InvariantCulture) + (lines == 1 ? " line" : " lines"), false, "Remove this parameter UI entry");
        }

        if (entry.Key.StartsWith("parameter:", StringComparison.Ordinal))
        {
            var name = entry.Key["parameter:".Length..];
            return Row(entry.Key, "Parameters", name, Compact(entry.Value, 42), false, "Remove this parameter and its parameter UI entry");
        }

        // Keys with no known prefix, including "Node:" in another case, show the whole key as
        // their name.
        return Row(entry.Key, "Other", entry.Key, "Unrecognized", false, "Remove this unrecognized entry");
    }

    private static IReadOnlyDictionary<string, object?> Node(KeyValuePair<string, string> entry)
    {
        var raw = entry.Key["node:".Length..];
        LiveScriptNodeDefinition? definition = null;
        // Parsing is tried only for a hyphenated non-empty GUID, and any deserialization exception
        // leaves definition null, so the row reads "Invalid" and cannot be opened.
        if (Guid.TryParseExact(raw, "D", out var id) && id != Guid.Empty)
        {
            try { definition = LiveScriptJson.DeserializeNode(id, entry.Value); }
            catch { }
        }
        var fullId = definition?.Id.ToString("D") ?? raw;
        // A 36-character GUID is cut to its first 10 characters plus "…".
        var shortId = fullId.Length > 10 ? fullId[..10] + "…" : fullId;
        var name = string.IsNullOrWhiteSpace(definition?.Name) ? shortId : definition!.Name.Trim();
        // For example, a disabled node with language "csharp" shows "C# · off", and unknown
        // languages show their raw text.
        var detail = definition is null ? "Invalid" : LanguageName(definition.Language) + (definition.Enabled ? "" : " · off");
        return Row(entry.Key, "Nodes", name, detail, definition is not null, "Remove this node entry", fullId);
    }

    /// <summary>
    /// The title defaults to the name, but node rows pass the full id so the complete identifier
    /// stays available when the name is shortened.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> Row(string key, string group, string name, string detail, bool canOpen, string removeTitle, string? title = null) => new Dictionary<string, object?>(StringComparer.Ordinal)
    {
        ["key"] = key,
        ["group"] = group,
        ["name"] = name,
        ["title"] = title ?? name,
        ["detail"] = detail,
        ["canOpen"] = canOpen,
        ["removeTitle"] = removeTitle
    };

    private static string LanguageName(string language) => language switch
    {
        "python" => "Python",
        "csharp" => "C#",
        _ => language
    };

    private static string Compact(string value, int maximumLength)
    {
        var normalized = value.Replace("\r", " ").Replace("\n", " ").Trim();
        // Line breaks become spaces before trimming; with a maximum of 42, a 50-character text
        // becomes its first 41 characters plus "…", 42 in total.
        return normalized.Length <= maximumLength ? normalized : normalized[..(maximumLength - 1)] + "…";
    }
}
