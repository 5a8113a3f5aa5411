/*
 * Converts the XML form of a GH archive into a tree of chunks and items, and splices an edited
 * tree back into the original XML. ReadContainer and ReplaceContainer look up the same target: the
 * first Container chunk inside the first Object chunk, or the Object chunk itself when none is
 * nested. A tree read from a document can therefore be written back to the same place. Item values
 * become JSON: plain text becomes a string, cleanly structured elements become objects and arrays,
 * and any other content is kept as raw inner XML under "$xml". Writing reverses this mapping and
 * accepts only strings and objects.
 */
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Archive;

internal static class GhArchiveXmlCodec
{
    public static GhArchiveChunk ReadContainer(string xml)
    {
        // Matching uses local names only, so namespaces are ignored, and the chunk name is
        // compared case-insensitively. Descendants runs in document order, so the first matching
        // chunk wins.
        var root = XDocument.Parse(xml, LoadOptions.PreserveWhitespace).Descendants()
            .FirstOrDefault(element => element.Name.LocalName == "chunk" &&
                string.Equals((string?)element.Attribute("name"), "Object", StringComparison.OrdinalIgnoreCase));
        if (root is null)
        {
            throw new GhArchiveException("State", "the GH archive has no Object chunk.");
        }

        var container = root.DescendantsAndSelf().FirstOrDefault(element =>
            element.Name.LocalName == "chunk" &&
            string.Equals((string?)element.Attribute("name"), "Container", StringComparison.OrdinalIgnoreCase));
        // Without a nested Container chunk, the Object chunk itself is read as the container.
        return ReadChunk(container ?? root);
    }

    public static string ReplaceContainer(string baselineXml, GhArchiveChunk container)
    {
        var document = XDocument.Parse(baselineXml, LoadOptions.PreserveWhitespace);
        var root = document.Descendants().FirstOrDefault(element =>
            element.Name.LocalName == "chunk" &&
            string.Equals((string?)element.Attribute("name"), "Object", StringComparison.OrdinalIgnoreCase));
        if (root is null)
        {
            throw new GhArchiveException("State", "the GH archive has no Object chunk.");
        }

        // The lookup must stay identical to ReadContainer's, or an edited tree would overwrite a
        // different chunk than the one it was read from.
        var target = root.DescendantsAndSelf().FirstOrDefault(element =>
            element.Name.LocalName == "chunk" &&
            string.Equals((string?)element.Attribute("name"), "Container", StringComparison.OrdinalIgnoreCase))
            ?? root;

        var replacement = WriteChunk(container);
        // The replacement takes the target's existing name, so a tree read through the Object
        // fallback is written back still named Object and is found again on the next read.
        replacement.SetAttributeValue("name", (string?)target.Attribute("name") ?? container.Name ?? "Container");
        target.ReplaceWith(replacement);
        // DisableFormatting keeps the whitespace that was preserved at parse time instead of
        // reindenting the document.
        return document.ToString(SaveOptions.DisableFormatting);
    }

    private static GhArchiveChunk ReadChunk(XElement element)
    {
        var chunk = new GhArchiveChunk
        {
            Name = (string?)element.Attribute("name"),
            Index = (string?)element.Attribute("index"),
        };
        // Extra attributes are keyed by local name, so namespace prefixes are lost, and two
        // attributes with the same local name keep only the last value.
        foreach (var attribute in element.Attributes())
        {
            if (attribute.Name.LocalName is not ("name" or "index"))
            {
                chunk.Attributes[attribute.Name.LocalName] = attribute.Value;
            }
        }

        // Wrapped children (items/chunks) and bare item/chunk children are both accepted and
        // merged in document order; any other child element is dropped. WriteChunk always emits
        // the wrapped form.
        foreach (var child in element.Elements())
        {
            if (child.Name.LocalName == "items")
            {
                chunk.Items.AddRange(child.Elements().Where(value => value.Name.LocalName == "item").Select(ReadItem));
            }
            else if (child.Name.LocalName == "chunks")
            {
                chunk.Chunks.AddRange(child.Elements().Where(value => value.Name.LocalName == "chunk").Select(ReadChunk));
            }
            else if (child.Name.LocalName == "item")
            {
                chunk.Items.Add(ReadItem(child));
            }
            else if (child.Name.LocalName == "chunk")
            {
                chunk.Chunks.Add(ReadChunk(child));
            }
        }

        AssignOccurrences(chunk.Items, item => item.Name, item => item.Index, (item, value) => item.Occurrence = value);
        AssignOccurrences(chunk.Chunks, value => value.Name, value => value.Index, (value, occurrence) => value.Occurrence = occurrence);
        return chunk;
    }

    private static GhArchiveItem ReadItem(XElement element)
    {
        var item = new GhArchiveItem
        {
            Name = (string?)element.Attribute("name"),
            Index = (string?)element.Attribute("index"),
            TypeName = (string?)element.Attribute("type_name"),
            TypeCode = (string?)element.Attribute("type_code"),
            Value = ReadValue(element),
            ValueSpecified = true,
        };
        // The item's own attributes stay in these fields and never enter Value, unlike attributes
        // of nested elements.
        foreach (var attribute in element.Attributes())
        {
            if (attribute.Name.LocalName is not ("name" or "index" or "type_name" or "type_code"))
            {
                item.Attributes[attribute.Name.LocalName] = attribute.Value;
            }
        }

        return item;
    }

    private static JToken ReadValue(XElement element)
    {
        if (!element.HasElements)
        {
            // A leaf returns its text as a string, for example <item>5</item> gives "5", and an
            // empty element gives "".
            return new JValue(element.Value ?? string.Empty);
        }

        return NeedsXmlFallback(element) ? new JObject { ["$xml"] = string.Concat(element.Nodes().Select(NodeXml)) } : ReadChildren(element);
    }

    private static JToken ReadElementValue(XElement element)
    {
        JToken value;
        if (!element.HasElements)
        {
            value = new JValue(element.Value ?? string.Empty);
        }
        else if (NeedsXmlFallback(element))
        {
            value = new JObject { ["$xml"] = string.Concat(element.Nodes().Select(NodeXml)) };
        }
        else
        {
            value = ReadChildren(element);
        }

        if (!element.HasAttributes)
        {
            return value;
        }

        // Non-object values are boxed so attributes can sit beside them: <x a="1">5</x> becomes
        // {"$attributes":{"a":"1"},"$value":"5"}. For an object, "$attributes" is inserted as its
        // first property.
        var metadata = value as JObject ?? new JObject { ["$value"] = value };
        metadata.AddFirst(new JProperty("$attributes", JObject.FromObject(element.Attributes().ToDictionary(attribute => attribute.Name.LocalName, attribute => attribute.Value, StringComparer.Ordinal))));
        return metadata;
    }

    private static JObject ReadChildren(XElement element)
    {
        var result = new JObject();
        // GroupBy keeps the order in which names first appear, and NeedsXmlFallback has already
        // ruled out interleaved names, so grouping never reorders siblings. For example,
        // <p/><p/><q/> becomes {"p":["",""],"q":""}.
        foreach (var group in element.Elements().GroupBy(value => value.Name.LocalName, StringComparer.Ordinal))
        {
            var values = group.Select(ReadElementValue).ToList();
            result[group.Key] = values.Count == 1 ? values[0] : new JArray(values);
        }

        return result;
    }

    private static bool NeedsXmlFallback(XElement element)
    {
        // Falls back on content JSON cannot carry: comments or processing instructions,
        // non-whitespace text beside elements, namespaced names or attributes, and "$" names that
        // would clash with the metadata keys. CDATA derives from XText and passes the first test.
        if (element.Nodes().Any(node => node is not XElement and not XText)
            || element.Nodes().OfType<XText>().Any(text => !string.IsNullOrWhiteSpace(text.Value))
            || element.Elements().Any(child => child.Name.Namespace != XNamespace.None || child.Name.LocalName.StartsWith("$", StringComparison.Ordinal) || child.Attributes().Any(attribute => attribute.Name.Namespace != XNamespace.None)))
        {
            return true;
        }

        // Each name must appear in one contiguous run. Trace for names a, b, a: at b, a is added
        // to seen; at the second a, b is added and a is found, so the result is true.
        var names = element.Elements().Select(value => value.Name.LocalName).ToList();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? previous = null;
        foreach (var name in names)
        {
            if (previous is not null && name != previous)
            {
                seen.Add(previous);
            }

            if (seen.Contains(name))
            {
                return true;
            }

            previous = name;
        }

        return false;
    }

    private static string NodeXml(XNode node) => node.ToString(SaveOptions.DisableFormatting);

    /// <summary>
    /// Occurrence is not written, and an empty list produces no wrapper element.
    /// </summary>
    private static XElement WriteChunk(GhArchiveChunk chunk)
    {
        var element = new XElement("chunk");
        if (chunk.Name is not null) element.SetAttributeValue("name", chunk.Name);
        if (chunk.Index is not null) element.SetAttributeValue("index", chunk.Index);
        foreach (var attribute in chunk.Attributes)
        {
            element.SetAttributeValue(attribute.Key, attribute.Value);
        }

        if (chunk.Items.Count > 0)
        {
            element.Add(new XElement("items", chunk.Items.Select(WriteItem)));
        }

        if (chunk.Chunks.Count > 0)
        {
            element.Add(new XElement("chunks", chunk.Chunks.Select(WriteChunk)));
        }

        return element;
    }

    private static XElement WriteItem(GhArchiveItem item)
    {
        var element = new XElement("item");
        if (item.Name is not null) element.SetAttributeValue("name", item.Name);
        if (item.TypeName is not null) element.SetAttributeValue("type_name", item.TypeName);
        if (item.TypeCode is not null) element.SetAttributeValue("type_code", item.TypeCode);
        if (item.Index is not null) element.SetAttributeValue("index", item.Index);
        foreach (var attribute in item.Attributes)
        {
            element.SetAttributeValue(attribute.Key, attribute.Value);
        }

        // The path only labels errors; a null value is written as empty text.
        WriteValue(element, item.Value ?? JValue.CreateString(string.Empty), "State." + (item.Name ?? "<item>"));
        return element;
    }

    private static void WriteValue(XElement parent, JToken value, string path)
    {
        if (value.Type == JTokenType.String)
        {
            parent.Add(new XText(value.Value<string>() ?? string.Empty));
            return;
        }

        // Numbers, booleans, nulls and arrays are rejected when they appear here as a value.
        if (value is not JObject obj)
        {
            throw new GhArchiveException(path, "archive leaves must be strings.");
        }

        if (obj.TryGetValue("$attributes", out var attributes))
        {
            foreach (var property in ((JObject)attributes).Properties())
            {
                parent.SetAttributeValue(property.Name, property.Value.Value<string>());
            }
        }

        // The fragment is parsed inside a temporary root so several top-level nodes or bare text
        // still parse. Only the root's children are added, and the early return ignores any
        // "$value" or named properties beside "$xml".
        if (obj.TryGetValue("$xml", out var xml))
        {
            var fragment = XElement.Parse("<r>" + xml.Value<string>() + "</r>", LoadOptions.PreserveWhitespace);
            parent.Add(fragment.Nodes());
            return;
        }

        if (obj.TryGetValue("$value", out var text))
        {
            parent.Add(new XText(text.Value<string>() ?? string.Empty));
        }

        // An array expands into repeated sibling elements with the same name, reversing the
        // grouping done in ReadChildren.
        foreach (var property in obj.Properties().Where(value => !value.Name.StartsWith("$", StringComparison.Ordinal)))
        {
            if (property.Value is JArray array)
            {
                foreach (var entry in array)
                {
                    WriteNamedValue(parent, property.Name, entry, path + "." + property.Name);
                }
            }
            else
            {
                WriteNamedValue(parent, property.Name, property.Value, path + "." + property.Name);
            }
        }
    }

    private static void WriteNamedValue(XElement parent, string name, JToken value, string path)
    {
        var element = new XElement(name);
        WriteValue(element, value, path);
        parent.Add(element);
    }

    private static void AssignOccurrences<T>(IReadOnlyList<T> values, Func<T, string?> name, Func<T, string?> index, Action<T, int?> set)
    {
        // Only entries without an index are counted, grouped by name (null is treated as empty).
        // Each group of two or more gets 0, 1, 2… in document order, so three unindexed "Value"
        // items get 0, 1 and 2. A lone name is left unset.
        foreach (var group in values.Where(value => index(value) is null).GroupBy(value => name(value) ?? string.Empty, StringComparer.Ordinal))
        {
            if (group.Count() < 2) continue;
            var ordinal = 0;
            foreach (var value in group)
            {
                set(value, ordinal++);
            }
        }
    }
}
