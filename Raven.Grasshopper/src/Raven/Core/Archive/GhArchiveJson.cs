/*
 * Converts archive chunk and item trees to JSON for export, and parses JSON overlays back into
 * those trees under a strict, closed schema. Export recurses from ToJson(chunk) into items and
 * child chunks. Parsing enters at ParseOverlay and recurses through ParseChunk and ParseItem. Each
 * node first rejects unknown keys, then reads typed fields through the ReadOptional helpers. Every
 * failure throws GhArchiveException with a path built from the caller's path, so a path P becomes
 * P.chunks[2].items[0].name for a bad name three levels down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Archive;

internal static class GhArchiveJson
{
    /// <summary>
    /// Ordinal allow-lists checked by RejectUnknownKeys, so any new schema field must be added here
    /// or parsing rejects it. Items also allow type_name, type_code and value, which chunks lack.
    /// </summary>
    private static readonly HashSet<string> ChunkKeys = new(StringComparer.Ordinal)
    {
        "name",
        "index",
        "occurrence",
        "attributes",
        "items",
        "chunks",
        "$replace",
        "$delete",
    };

    private static readonly HashSet<string> ItemKeys = new(StringComparer.Ordinal)
    {
        "name",
        "index",
        "occurrence",
        "type_name",
        "type_code",
        "attributes",
        "value",
        "$replace",
        "$delete",
    };

    /// <summary>
    /// Identity fields (name, index, occurrence) are written only when includeIdentity is set.
    /// Nested chunks are always serialized with identity, so only the top-level call can omit it.
    /// Empty attributes, items and chunks are left out of the output rather than written as empty
    /// containers.
    /// </summary>
    public static JObject ToJson(GhArchiveChunk chunk, bool includeIdentity = false, bool includeTypeNames = true)
    {
        JObject obj = new();
        if (includeIdentity && !string.IsNullOrWhiteSpace(chunk.Name)) obj["name"] = chunk.Name;
        if (includeIdentity && chunk.Index is not null) obj["index"] = chunk.Index;
        if (includeIdentity && chunk.Occurrence.HasValue) obj["occurrence"] = chunk.Occurrence.Value;
        if (chunk.Attributes.Count > 0) obj["attributes"] = JObject.FromObject(chunk.Attributes);
        if (chunk.Items.Count > 0)
            obj["items"] = new JArray(chunk.Items.Select(item => ToJson(item, includeTypeNames)));
        if (chunk.Chunks.Count > 0)
            obj["chunks"] = new JArray(chunk.Chunks.Select(value => ToJson(value, true, includeTypeNames)));
        return obj;
    }

    /// <summary>
    /// Unlike chunks, items always carry name and type_code, and export fails if either is missing
    /// or whitespace. The error path is "State" or "State.&lt;name&gt;", because no JSON path
    /// exists during export.
    /// </summary>
    private static JObject ToJson(GhArchiveItem item, bool includeTypeNames)
    {
        if (string.IsNullOrWhiteSpace(item.Name))
            throw new GhArchiveException("State", "an exported archive item has no name.");
        if (string.IsNullOrWhiteSpace(item.TypeCode))
            throw new GhArchiveException("State." + item.Name, "an exported archive item has no type_code.");

        JObject obj = new()
        {
            ["name"] = item.Name,
            ["type_code"] = item.TypeCode,
        };
        if (item.Index is not null) obj["index"] = item.Index;
        if (item.Occurrence.HasValue) obj["occurrence"] = item.Occurrence.Value;
        if (includeTypeNames && !string.IsNullOrWhiteSpace(item.TypeName)) obj["type_name"] = item.TypeName;
        if (item.Attributes.Count > 0) obj["attributes"] = JObject.FromObject(item.Attributes);
        // A null value becomes an empty string, so "value" is always present. Deep cloning keeps
        // the output from sharing tokens with the item.
        obj["value"] = item.Value?.DeepClone() ?? new JValue(string.Empty);
        return obj;
    }

    /// <summary>
    /// Only the root chunk may omit its name; ParseChunk is called here with root set to true.
    /// </summary>
    public static GhArchiveChunk ParseOverlay(JToken token, string path)
    {
        if (token is not JObject object_) throw new GhArchiveException(path, "must be an object.");
        return ParseChunk(object_, path, root: true);
    }

    private static GhArchiveChunk ParseChunk(JObject obj, string path, bool root)
    {
        RejectUnknownKeys(obj, ChunkKeys, path);
        GhArchiveChunk chunk = new()
        {
            Name = ReadOptionalString(obj, "name", path),
            Index = ReadOptionalString(obj, "index", path),
            Occurrence = ReadOptionalInteger(obj, "occurrence", path),
            Attributes = ReadAttributes(obj, path),
            Replace = ReadOptionalBoolean(obj, "$replace", path),
            Delete = ReadOptionalBoolean(obj, "$delete", path),
        };
        // Child chunks need a name because, unlike the root, they must be addressed within their
        // parent.
        if (!root && string.IsNullOrWhiteSpace(chunk.Name))
            throw new GhArchiveException(path + ".name", "is required for an archive chunk.");
        if (chunk.Replace && chunk.Delete)
            throw new GhArchiveException(path, "$replace and $delete cannot both be true.");

        // When present, items must be an array of objects. Each element's path carries its index,
        // such as P.items[3].
        if (obj.TryGetValue("items", out JToken? itemsToken))
        {
            if (itemsToken is not JArray items)
                throw new GhArchiveException(path + ".items", "must be an array.");
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i] is not JObject item)
                    throw new GhArchiveException(path + $".items[{i}]", "must be an object.");
                chunk.Items.Add(ParseItem(item, path + $".items[{i}]"));
            }
        }

        // Child chunks recurse with root set to false, so every nested level needs a name.
        if (obj.TryGetValue("chunks", out JToken? chunksToken))
        {
            if (chunksToken is not JArray chunks)
                throw new GhArchiveException(path + ".chunks", "must be an array.");
            for (int i = 0; i < chunks.Count; i++)
            {
                if (chunks[i] is not JObject child)
                    throw new GhArchiveException(path + $".chunks[{i}]", "must be an object.");
                chunk.Chunks.Add(ParseChunk(child, path + $".chunks[{i}]", root: false));
            }
        }

        // This check runs after items and chunks are parsed, so nested content counts against
        // $delete. A delete may keep only name, index and occurrence.
        if (chunk.Delete && (chunk.Replace || chunk.Items.Count > 0 || chunk.Chunks.Count > 0 || chunk.Attributes.Count > 0))
            throw new GhArchiveException(path, "$delete may only be combined with address fields.");
        return chunk;
    }

    private static GhArchiveItem ParseItem(JObject obj, string path)
    {
        RejectUnknownKeys(obj, ItemKeys, path);
        GhArchiveItem item = new()
        {
            Name = ReadOptionalString(obj, "name", path),
            Index = ReadOptionalString(obj, "index", path),
            Occurrence = ReadOptionalInteger(obj, "occurrence", path),
            TypeName = ReadOptionalString(obj, "type_name", path),
            TypeCode = ReadOptionalString(obj, "type_code", path),
            Attributes = ReadAttributes(obj, path),
            Replace = ReadOptionalBoolean(obj, "$replace", path),
            Delete = ReadOptionalBoolean(obj, "$delete", path),
        };
        if (string.IsNullOrWhiteSpace(item.Name))
            throw new GhArchiveException(path + ".name", "is required for an archive item.");
        if (item.Replace && item.Delete)
            throw new GhArchiveException(path, "$replace and $delete cannot both be true.");

        // ValueSpecified records that the key was present at all, which is separate from its
        // contents. allowArray is false here, so a bare array as an item value is rejected.
        if (obj.TryGetValue("value", out JToken? value))
        {
            ValidateValue(value, path + ".value", allowArray: false);
            item.Value = value.DeepClone();
            item.ValueSpecified = true;
        }

        // A type_name or type_code that is present blocks $delete even when it is an empty string,
        // because only null counts as absent.
        if (item.Delete && (item.Replace || item.ValueSpecified || item.Attributes.Count > 0 || item.TypeName is not null || item.TypeCode is not null))
            throw new GhArchiveException(path, "$delete may only be combined with address fields.");
        return item;
    }

    /// <summary>
    /// Accepts a string leaf, or an object describing XML content. An object with $xml or $value
    /// may hold only that key plus $attributes. For example,
    /// {"$value":"3","$attributes":{"unit":"mm"}} passes, while {"$value":"3","x":"1"} throws.
    /// </summary>
    private static void ValidateValue(JToken token, string path, bool allowArray)
    {
        if (token.Type == JTokenType.String)
            return;
        if (token is JObject object_)
        {
            bool hasXml = object_.TryGetValue("$xml", out _);
            bool hasValue = object_.TryGetValue("$value", out _);
            // elements counts only keys without a "$" prefix. The Any checks below also catch
            // other "$" keys beside $xml or $value.
            var elements = object_.Properties().Where(property => !property.Name.StartsWith("$", StringComparison.Ordinal)).ToList();
            if (hasXml)
            {
                if (hasValue || elements.Count > 0 || object_.Properties().Any(property => property.Name is not ("$xml" or "$attributes")))
                    throw new GhArchiveException(path, "$xml may only be combined with $attributes.");
            }
            if (hasValue)
            {
                if (elements.Count > 0 || object_.Properties().Any(property => property.Name is not ("$value" or "$attributes")))
                    throw new GhArchiveException(path, "$value may only be combined with $attributes.");
            }
            // Any other key, including an unlisted "$" key when neither $xml nor $value is
            // present, is treated as a child element and validated recursively. Arrays are allowed
            // at this level.
            foreach (JProperty property in object_.Properties())
            {
                if (property.Name == "$xml")
                {
                    if (property.Value.Type != JTokenType.String)
                        throw new GhArchiveException(path + ".$xml", "must be a string.");
                    continue;
                }
                if (property.Name == "$attributes")
                {
                    // $attributes must be an object whose values are all strings; an empty object
                    // passes.
                    if (property.Value is JObject attributes && attributes.Properties().All(value => value.Value.Type == JTokenType.String))
                        continue;
                    throw new GhArchiveException(path + ".$attributes", "must contain string values only.");
                }
                if (property.Name == "$value")
                {
                    if (property.Value.Type != JTokenType.String)
                        throw new GhArchiveException(path + ".$value", "must be a string.");
                    continue;
                }
                ValidateValue(property.Value, path + "." + property.Name, allowArray: true);
            }
            return;
        }
        // An array is allowed only as the value of a named element, where it stands for repeated
        // elements. Its members cannot themselves be arrays, so {"pt":["1","2"]} passes and
        // {"pt":[["1"]]} throws.
        if (token is JArray array)
        {
            if (!allowArray)
                throw new GhArchiveException(path, "arrays are only valid as repeated named XML elements.");
            for (int i = 0; i < array.Count; i++)
                ValidateValue(array[i], path + $"[{i}]", allowArray: false);
            return;
        }
        // Numbers, booleans and null all land here. Every leaf must already be text.
        throw new GhArchiveException(path, "archive leaves must be JSON strings; Raven does not infer archive types.");
    }

    private static void RejectUnknownKeys(JObject obj, HashSet<string> allowed, string path)
    {
        // Only the first unknown key in property order is reported.
        JProperty? unknown = obj.Properties().FirstOrDefault(property => !allowed.Contains(property.Name));
        if (unknown is not null)
            throw new GhArchiveException(path + "." + unknown.Name, "is not part of the archive schema.");
    }

    /// <summary>
    /// Returns an empty ordinal dictionary when "attributes" is absent, never null, so callers can
    /// test Count directly.
    /// </summary>
    private static Dictionary<string, string> ReadAttributes(JObject obj, string path)
    {
        Dictionary<string, string> attributes = new(StringComparer.Ordinal);
        if (!obj.TryGetValue("attributes", out JToken? token)) return attributes;
        if (token is not JObject object_)
            throw new GhArchiveException(path + ".attributes", "must be an object.");
        foreach (JProperty property in object_.Properties())
        {
            if (property.Value.Type != JTokenType.String)
                throw new GhArchiveException(path + ".attributes." + property.Name, "must be a string.");
            attributes[property.Name] = property.Value.Value<string>()!;
        }
        return attributes;
    }

    /// <summary>
    /// Absent keys yield null. A present non-string, including JSON null, throws instead of being
    /// treated as missing.
    /// </summary>
    private static string? ReadOptionalString(JObject obj, string name, string path)
    {
        if (!obj.TryGetValue(name, out JToken? token)) return null;
        if (token.Type != JTokenType.String)
            throw new GhArchiveException(path + "." + name, "must be a string.");
        return token.Value<string>();
    }

    /// <summary>
    /// Only JSON integer tokens are accepted, so 1.0 or "1" throws.
    /// </summary>
    private static int? ReadOptionalInteger(JObject obj, string name, string path)
    {
        if (!obj.TryGetValue(name, out JToken? token)) return null;
        if (token.Type != JTokenType.Integer)
            throw new GhArchiveException(path + "." + name, "must be an integer.");
        return token.Value<int>();
    }

    /// <summary>
    /// A missing flag reads as false, which is why Replace and Delete default to off.
    /// </summary>
    private static bool ReadOptionalBoolean(JObject obj, string name, string path)
    {
        if (!obj.TryGetValue(name, out JToken? token)) return false;
        if (token.Type != JTokenType.Boolean)
            throw new GhArchiveException(path + "." + name, "must be a boolean.");
        return token.Value<bool>();
    }
}
