/*
 * Converts Live Script definitions to and from JSON using one shared option set. CloneDefinitions
 * deep-copies a definition list by sending each node through SerializeNode and DeserializeNode,
 * and each parameter value through SerializeParameterValue and DeserializeParameterValue. Node
 * documents go through the private StoredNode record, which leaves out the default execution
 * "rhino" and empty baked-instance lists; DeserializeNode puts those defaults back. Parameter
 * values are checked by IsJsonValue before writing, and Normalize turns parsed JsonElement values
 * back into plain values: long or double, string, bool, object arrays and ordinal string-keyed
 * dictionaries.
 */
namespace CybeBex.LiveScript;

using System.Collections;
using System.Text.Json;
using System.Text.Json.Serialization;

internal static class LiveScriptJson
{
    /// <summary>
    /// WhenWritingNull drops null StoredNode members from the output, and DeserializeNode replaces
    /// each missing one with its default; case-insensitive reading accepts keys in any casing.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    internal static IReadOnlyList<LiveScriptDefinition> CloneDefinitions(
        IReadOnlyList<LiveScriptDefinition> definitions)
    {
        // Only a parameter's Value is round-tripped; Ui is assigned as-is. Node ids are not
        // written into the JSON, so the original id is passed back to DeserializeNode. Any other
        // definition subtype throws.
        return definitions is null
            ? throw new ArgumentNullException(nameof(definitions))
            : definitions.Select<LiveScriptDefinition, LiveScriptDefinition>(definition => definition switch
            {
                LiveScriptParameterDefinition parameter => new LiveScriptParameterDefinition
                {
                    Name = parameter.Name,
                    Value = DeserializeParameterValue(
                        SerializeParameterValue(parameter.Value)),
                    Ui = parameter.Ui
                },
                LiveScriptNodeDefinition node => DeserializeNode(
                    node.Id,
                    SerializeNode(node)),
                _ => throw new NotSupportedException(
                    $"Unsupported Live Script definition '{definition.GetType().FullName}'.")
            }).ToArray();
    }

    internal static string SerializeNode(LiveScriptNodeDefinition definition)
    {
        // Execution "rhino" and an empty BakedInstances list become null so they are omitted. For
        // example, a node with Execution "rhino" and no bakes writes neither key, and reading it
        // back yields "rhino" and an empty array. A null Execution is also omitted and comes back
        // as "rhino".
        var stored = new StoredNode
        {
            Name = definition.Name,
            Language = definition.Language,
            Source = definition.Source,
            Enabled = definition.Enabled,
            Inputs = definition.Inputs,
            Execution =
                definition.Execution == "rhino"
                    ? null
                    : definition.Execution,
            Outputs = definition.Outputs,
            GeometryOutput = definition.GeometryOutput,
            BakedInstances =
                definition.BakedInstances.Count == 0
                    ? null
                    : definition.BakedInstances
        };
        return JsonSerializer.Serialize(stored, Options);
    }

    internal static LiveScriptNodeDefinition DeserializeNode(Guid id, string document)
    {
        // A JSON literal null deserializes to null and is rejected here.
        var stored = JsonSerializer.Deserialize<StoredNode>(document, Options)
            ?? throw new JsonException("The Live Script node is empty.");
        // Name gets no default. Enabled comes from the StoredNode initializer, so a document
        // without an "enabled" key gives an enabled node.
        return new LiveScriptNodeDefinition
        {
            Id = id,
            Name = stored.Name,
            Language = stored.Language ?? "python",
            Source = stored.Source ?? "",
            Enabled = stored.Enabled,
            Inputs = stored.Inputs ?? Array.Empty<string>(),
            Execution = stored.Execution ?? "rhino",
            Outputs = stored.Outputs ?? Array.Empty<string>(),
            GeometryOutput = stored.GeometryOutput,
            BakedInstances = stored.BakedInstances ?? Array.Empty<Guid>()
        };
    }

    internal static string SerializeParameterValue(object value)
    {
        // Validation happens before serializing, so values such as a dictionary with non-string
        // keys or a Guid are rejected with ArgumentException.
        if (!IsJsonValue(value))
        {
            throw new ArgumentException(
                "A Live Script parameter must be a JSON scalar, array, or string-keyed object.",
                nameof(value));
        }

        return JsonSerializer.Serialize(value, Options);
    }

    internal static object DeserializeParameterValue(string document)
    {
        // The parsed element is normalized, so callers get long, double, string, bool, object[] or
        // Dictionary<string, object> rather than a JsonElement.
        return Normalize(JsonSerializer.Deserialize<JsonElement>(document, Options));
    }

    internal static object Normalize(object value)
    {
        if (value is not JsonElement element)
        {
            return value;
        }

        // Values that are not JsonElement pass through unchanged. A number is read as long when it
        // fits ("7" gives 7L) and otherwise as double ("7.5" or "1e30"). An object that repeats a
        // property name makes ToDictionary throw.
        return element.ValueKind switch
        {
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            JsonValueKind.String => element.GetString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => element.TryGetInt64(out var integer)
                ? integer
                : element.GetDouble(),
            JsonValueKind.Array =>
                element.EnumerateArray().Select(static item => Normalize(item.Clone())).ToArray(),
            JsonValueKind.Object => element.EnumerateObject().ToDictionary(
                static property => property.Name,
                static property => Normalize(property.Value.Clone()),
                StringComparer.Ordinal),
            _ => null
        };
    }

    internal static bool IsJsonValue(object value)
    {
        // The budget counts every value visited anywhere in the tree. Together with the depth
        // limit of 64, a tree that is too large or too deep is reported invalid instead of raising
        // an error.
        var budget = 100000;
        return IsJsonValue(value, 0, ref budget);
    }

    private static bool IsJsonValue(object value, int depth, ref int budget)
    {
        if (depth > 64 || --budget < 0)
        {
            return false;
        }

        // Normalizing first means a JsonElement argument is checked as its plain equivalent.
        value = Normalize(value);
        if (value is null or string or bool or byte or sbyte or short or ushort or int
            or uint or long or ulong or float or double or decimal)
        {
            return true;
        }

        // Dictionaries are tested before IEnumerable because they also enumerate, but their keys
        // must each be strings. Strings are IEnumerable too, yet they are accepted above.
        if (value is IDictionary dictionary)
        {
            foreach (DictionaryEntry entry in dictionary)
            {
                if (entry.Key is not string || !IsJsonValue(entry.Value, depth + 1, ref budget))
                {
                    return false;
                }
            }

            return true;
        }

        if (value is IEnumerable enumerable)
        {
            foreach (var item in enumerable)
            {
                if (!IsJsonValue(item, depth + 1, ref budget))
                {
                    return false;
                }
            }

            return true;
        }

        // Anything that is neither scalar nor enumerable, for example a Guid, is rejected.
        return false;
    }

    private sealed record StoredNode
    {
        public string Name { get; init; }

        public string Language { get; init; }

        public string Source { get; init; }

        public bool Enabled { get; init; } = true;

        public IReadOnlyList<string> Inputs { get; init; }

        public string Execution { get; init; }

        public IReadOnlyList<string> Outputs { get; init; }

        public string GeometryOutput { get; init; }

        public IReadOnlyList<Guid> BakedInstances { get; init; }
    }
}
