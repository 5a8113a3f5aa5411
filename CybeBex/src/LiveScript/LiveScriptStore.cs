/*
 * Converts Live Script definitions to and from string entries in one section of the document's
 * string table. It also reads and writes per-object lists of node GUIDs, stored as JSON in object
 * user strings. Nodes are keyed by the node prefix plus the GUID in D format, and parameters by
 * the parameter prefix plus their name, with any UI text kept under a separate UI-prefixed key.
 * Entries builds these key/value pairs and Load reverses them, rejecting empty IDs, duplicates,
 * unknown keys and UI entries without a parameter. Signature joins every raw key and value of the
 * section into one string.
 */
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;

namespace CybeBex.LiveScript;

/// <summary>
/// Persists complete node bundles in Rhino's model-scoped document string table.
/// </summary>
public static class LiveScriptStore
{
    public const string DocumentSection = "Raven.LiveScripts";
    /// <summary>
    /// User-string key holding a GUID; SetAttachments deletes it once attachments are cleared or no
    /// longer include that GUID.
    /// </summary>
    internal const string EmptyModifierOutputKey = "Raven.LiveScriptEmptyModifierOutput";
    public const string ObjectAttachmentKey = "Raven.LiveScriptIds";
    public const string NodePrefix = "node:";
    public const string ParameterPrefix = "parameter:";
    public const string ParameterUiPrefix = "parameter-ui:";
    /// <summary>
    /// The only parameter-UI name allowed without a matching parameter entry; the selection overlay
    /// always adds it to the names it loads.
    /// </summary>
    public const string PageUiName = "$page";

    /// <summary>
    /// Includes normal, hidden, locked and reference objects, but excludes deleted objects, lights,
    /// grips and instance-definition geometry.
    /// </summary>
    internal static IEnumerable<RhinoObject> Objects(RhinoDoc document)
    {
        return document.Objects.GetObjectList(new ObjectEnumeratorSettings
        {
            NormalObjects = true,
            HiddenObjects = true,
            LockedObjects = true,
            DeletedObjects = false,
            ActiveObjects = true,
            ReferenceObjects = true,
            IncludeLights = false,
            IncludeGrips = false,
            IdefObjects = false
        });
    }

    /// <summary>
    /// Each entry becomes key, NUL, value, and entries are joined by newlines in the order the
    /// string table lists them.
    /// </summary>
    internal static string Signature(RhinoDoc document)
    {
        return string.Join("\n", document.Strings.GetEntryNames(DocumentSection)
            .Select(key => key + "\0" + document.Strings.GetValue(DocumentSection, key)));
    }

    /// <summary>
    /// Loads all node bundles. Their order is not semantically important;
    /// dependencies are identified by GUIDs.
    /// </summary>
    public static IReadOnlyList<LiveScriptDefinition> Load(RhinoDoc document)
    {
        if (document == null)
            throw new ArgumentNullException(nameof(document));
        var entries = document.Strings.GetEntryNames(DocumentSection)
            .Select(key => new KeyValuePair<string, string>(
                key,
                document.Strings.GetValue(DocumentSection, key)))
            .ToArray();
        // JSON, argument and not-supported errors are rethrown as InvalidOperationException
        // carrying the original message; other exceptions pass through unchanged.
        try
        {
            return Load(entries);
        }
        catch (Exception exception)
            when (exception is JsonException or ArgumentException or NotSupportedException)
        {
            throw new InvalidOperationException(
                "The document contains invalid Raven Live Script entries: " + exception.Message,
                exception);
        }
    }

    internal static IReadOnlyDictionary<string, string> Entries(
        IReadOnlyList<LiveScriptDefinition> definitions)
    {
        if (definitions == null)
            throw new ArgumentNullException(nameof(definitions));
        // Ordinal comparers make keys and parameter names case-sensitive, so Width and width are
        // distinct.
        var entries = new Dictionary<string, string>(StringComparer.Ordinal);
        var parameters = new HashSet<string>(StringComparer.Ordinal);
        foreach (var definition in definitions)
        {
            // An empty node ID is rejected here because Load refuses node keys with an empty GUID.
            if (definition is LiveScriptNodeDefinition node && node.Id == Guid.Empty)
                throw new ArgumentException("A persisted Live Script node must have an ID.", nameof(definitions));
            if (definition is LiveScriptParameterDefinition parameter &&
                !parameters.Add(parameter.Name))
            {
                throw new ArgumentException(
                    "Live Script parameter '" + parameter.Name + "' is defined more than once.",
                    nameof(definitions));
            }
            var entry = definition switch
            {
                LiveScriptNodeDefinition nodeDefinition =>
                    new KeyValuePair<string, string>(
                        NodePrefix + nodeDefinition.Id.ToString("D"),
                        LiveScriptJson.SerializeNode(nodeDefinition)),
                LiveScriptParameterDefinition parameterDefinition =>
                    new KeyValuePair<string, string>(
                        ParameterPrefix + parameterDefinition.Name,
                        LiveScriptJson.SerializeParameterValue(parameterDefinition.Value)),
                _ => throw new NotSupportedException(
                    "Unsupported Live Script definition '" + definition.GetType().FullName + "'.")
            };
            // A false result from add_new is treated as a key already present and rejected.
            if (!FrameworkCompatibility.add_new(entries, entry.Key, entry.Value))
                throw new ArgumentException("Live Script entry '" + entry.Key + "' is defined more than once.", nameof(definitions));
            // UI text is written only when the parameter has one; without UI, no UI-prefixed key
            // is produced.
            if (definition is LiveScriptParameterDefinition { Ui: { } ui } uiParameter)
                entries[ParameterUiPrefix + uiParameter.Name] = ui;
        }
        return entries;
    }

    internal static IReadOnlyList<LiveScriptDefinition> Load(
        IEnumerable<KeyValuePair<string, string>> entries)
    {
        var result = new List<LiveScriptDefinition>();
        // UI entries are collected before the main loop so each parameter finds its UI whatever
        // order the entries arrive in.
        var parameterUis = entries
            .Where(item => item.Key.StartsWith(ParameterUiPrefix, StringComparison.Ordinal))
            .ToDictionary(
                item => item.Key[ParameterUiPrefix.Length..],
                item => item.Value,
                StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            if (entry.Key.StartsWith(NodePrefix, StringComparison.Ordinal))
            {
                // The key suffix must be a non-empty GUID in exact D format, i.e. 36 characters
                // with hyphens; braces or other formats fail.
                if (!Guid.TryParseExact(entry.Key[NodePrefix.Length..], "D", out var id) ||
                    id == Guid.Empty)
                {
                    throw new ArgumentException(
                        "Live Script node entry '" + entry.Key + "' has an invalid ID.", nameof(entries));
                }
                result.Add(LiveScriptJson.DeserializeNode(id, entry.Value));
                continue;
            }
            // UI entries were already folded into parameters above and are validated after the
            // loop.
            if (entry.Key.StartsWith(ParameterUiPrefix, StringComparison.Ordinal))
                continue;
            if (entry.Key.StartsWith(ParameterPrefix, StringComparison.Ordinal))
            {
                var name = entry.Key[ParameterPrefix.Length..];
                result.Add(new LiveScriptParameterDefinition
                {
                    Name = name,
                    Value = LiveScriptJson.DeserializeParameterValue(entry.Value),
                    Ui = parameterUis.TryGetValue(name, out var ui) ? ui : null
                });
                continue;
            }
            throw new ArgumentException(
                "Unknown Live Script entry '" + entry.Key + "'.", nameof(entries));
        }
        var parameterNames = result.OfType<LiveScriptParameterDefinition>()
            .Select(item => item.Name)
            .ToHashSet(StringComparer.Ordinal);
        // For example, a UI entry for width with no parameter entry for width throws, while one
        // for the page name is accepted.
        var invalidParameterUi = parameterUis.Keys
            .FirstOrDefault(name => name != PageUiName && !parameterNames.Contains(name));
        if (invalidParameterUi != null)
            throw new ArgumentException(
                "Parameter UI '" + invalidParameterUi + "' has no matching parameter entry.",
                nameof(entries));
        return result;
    }

    public static IReadOnlyList<Guid> GetAttachments(RhinoObject rhinoObject)
    {
        if (rhinoObject == null)
            throw new ArgumentNullException(nameof(rhinoObject));
        return ParseAttachments(rhinoObject.Attributes.GetUserString(ObjectAttachmentKey));
    }

    /// <summary>
    /// Blank input, JSON null or malformed JSON all yield an empty list; empty GUIDs and duplicates
    /// are dropped from valid arrays.
    /// </summary>
    public static IReadOnlyList<Guid> ParseAttachments(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Array.Empty<Guid>();
        try
        {
            return (JsonSerializer.Deserialize<Guid[]>(value) ?? Array.Empty<Guid>())
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToArray();
        }
        catch (JsonException)
        {
            return Array.Empty<Guid>();
        }
    }

    internal static void SetAttachments(
        Rhino.DocObjects.ObjectAttributes attributes,
        IEnumerable<Guid> ids)
    {
        var array = ids.Where(id => id != Guid.Empty).Distinct().ToArray();
        // An object can be removed after an empty modifier scope has emitted all
        // geometry. Keep only the transient marker while that output is displayed.
        if (array.Length == 0 ||
            Guid.TryParse(attributes.GetUserString(EmptyModifierOutputKey), out var emptyOutputId) &&
            !array.Contains(emptyOutputId))
            attributes.DeleteUserString(EmptyModifierOutputKey);
        // An empty list removes the key rather than storing an empty JSON array.
        if (array.Length == 0)
            attributes.DeleteUserString(ObjectAttachmentKey);
        else
            attributes.SetUserString(ObjectAttachmentKey, JsonSerializer.Serialize(array));
    }

    internal static bool SetAttachments(
        RhinoDoc document,
        RhinoObject rhinoObject,
        IEnumerable<Guid> ids)
    {
        // Changes are made on a copy of the attributes and applied through ModifyAttributes, whose
        // success result is returned.
        var attributes = rhinoObject.Attributes.Duplicate();
        SetAttachments(attributes, ids);
        return document.Objects.ModifyAttributes(rhinoObject, attributes, true);
    }
}
