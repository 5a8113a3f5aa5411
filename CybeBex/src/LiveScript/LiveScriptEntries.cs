/*
 * Turns every entry stored under the "Raven.LiveScripts" section of the document's string table
 * into a display row for a manager list. Read collects the key/value pairs, and Create passes each
 * one to Describe, which sorts it into the Nodes, UI, Parameters or Other group by its key prefix.
 * Node values are parsed with LiveScriptJson; a value that fails to parse is still listed, marked
 * Invalid, so it can be removed. Other values never appear in full: a parameter shows only clipped
 * text, and a UI entry shows only its line count.
 */
using System.Globalization;
using Rhino;

namespace CybeBex.LiveScript;

/// <summary>
/// A bounded manager-facing view of RhinoDoc.Strings. Values are never
/// serialized. It therefore exposes LiveScript graphs and their associated
/// parameter/UI records without arbitrary string or byte selection.
/// </summary>
internal static class LiveScriptEntries
{
    internal static IReadOnlyList<IReadOnlyDictionary<string, object?>> Read(RhinoDoc document)
    {
        if (document is null)
            throw new ArgumentNullException(nameof(document));
        // A key whose value comes back null is listed with an empty value, which a UI entry
        // reports as 0 lines.
        return Create(
            document.Strings.GetEntryNames("Raven.LiveScripts")
                .OrderBy(name => name, StringComparer.Ordinal)
                .Select(key => new KeyValuePair<string, string>(
                    key,
                    document.Strings.GetValue("Raven.LiveScripts", key) ?? string.Empty))
                .ToArray());
    }

    internal static IReadOnlyList<IReadOnlyDictionary<string, object?>> Create(IReadOnlyList<KeyValuePair<string, string>> entries)
    {
        if (entries is null)
            throw new ArgumentNullException(nameof(entries));
        var result = new List<IReadOnlyDictionary<string, object?>>(entries.Count);
        // Sorting again here gives ordinal key order to callers that do not come through Read; for
        // input from Read, the order does not change.
        foreach (var entry in entries.OrderBy(entry => entry.Key, StringComparer.Ordinal))
            result.Add(Describe(entry));
        return result;
    }

    private static IReadOnlyDictionary<string, object?> Describe(KeyValuePair<string, string> entry)
    {
        // Prefix checks are ordinal and case-sensitive, so a key such as "Node:…" falls through to
        // the Other group.
        if (entry.Key.StartsWith("node:", StringComparison.Ordinal))
            return DescribeNode(entry);
        if (entry.Key.StartsWith("parameter-ui:", StringComparison.Ordinal))
        {
            string identity = entry.Key["parameter-ui:".Length..];
            // A trailing newline adds a line: "a\nb" and "a\n" each count 2, and an empty value
            // counts 0.
            int lines = entry.Value.Length == 0 ? 0 : entry.Value.Count(character => character == '\n') + 1;
            // Produces "1 line" for exactly one line and "N lines" for any other count, including
            // "0 lines".
            return Row(entry.Key, "UI", identity, lines.ToString(CultureInfo.InvariantCulture) + (lines == 1 ? " line" : " lines"), false, "Remove this parameter UI entry");
        }
        if (entry.Key.StartsWith("parameter:", StringComparison.Ordinal))
        {
            string identity = entry.Key["parameter:".Length..];
            // The value is flattened to a single line and limited to 42 characters, so long
            // parameter text cannot widen the row.
            return Row(entry.Key, "Parameters", identity, Clip(entry.Value, 42), false, "Remove this parameter and its parameter UI entry");
        }
        // Any other key uses the whole key as its display name, since there is no identity part to
        // strip off.
        return Row(entry.Key, "Other", entry.Key, "Unrecognized", false, "Remove this unrecognized entry");
    }

    private static IReadOnlyDictionary<string, object?> DescribeNode(KeyValuePair<string, string> entry)
    {
        string encoded = entry.Key["node:".Length..];
        LiveScriptNodeDefinition? definition = null;
        // Only the hyphenated 36-character "D" form of a non-empty GUID is parsed; any other
        // suffix leaves definition null, and the row shows as Invalid.
        if (Guid.TryParseExact(encoded, "D", out Guid expectedId)
            && expectedId != Guid.Empty)
        {
            try
            {
                definition = LiveScriptJson.DeserializeNode(expectedId, entry.Value);
            }
            catch
            {
                // A corrupt record remains visible by key and can be removed.
            }
        }
        // When parsing fails, the raw text after "node:" stands in for the id, so the row can
        // still be identified.
        string id = definition?.Id.ToString("D") ?? encoded;
        // A 36-character GUID becomes its first 10 characters plus "…", 11 characters in all; ids
        // of 10 characters or fewer are kept whole.
        string shortId = id.Length > 10 ? id[..10] + "…" : id;
        string name = string.IsNullOrWhiteSpace(definition?.Name) ? shortId : definition!.Name.Trim();
        // Gives, for example, "Python" for an enabled node or "C# · off" for a disabled one.
        string detail = definition is null
            ? "Invalid"
            : Language(definition.Language) + (definition.Enabled ? string.Empty : " · off");
        // Only parsed nodes can be opened; the full id is passed as the title, so the shortened
        // name still has the complete id beside it.
        return Row(entry.Key, "Nodes", name, detail, definition is not null, "Remove this node entry", id);
    }

    private static IReadOnlyDictionary<string, object?> Row(string key, string group, string name, string detail, bool canOpen, string removeTitle, string? title = null)
        => new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["key"] = key, ["group"] = group, ["name"] = name, ["title"] = title ?? name,
            ["detail"] = detail, ["canOpen"] = canOpen, ["removeTitle"] = removeTitle
        };

    /// <summary>
    /// Any language string other than these two is shown exactly as stored.
    /// </summary>
    private static string Language(string value) => value switch { "python" => "Python", "csharp" => "C#", _ => value };

    private static string Clip(string value, int limit)
    {
        // Each CR and each LF becomes one space, so "\r\n" turns into two spaces before the ends
        // are trimmed.
        string text = value.Replace("\r", " ").Replace("\n", " ").Trim();
        // With a limit of 42, a 50-character text becomes its first 41 characters plus "…", 42 in
        // total.
        return text.Length <= limit ? text : text[..(limit - 1)] + "…";
    }
}
