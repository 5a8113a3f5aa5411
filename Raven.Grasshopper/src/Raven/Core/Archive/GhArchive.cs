/*
 * Defines the tree model for a Grasshopper archive edit. Chunks hold items and nested chunks, and
 * both carry name, index and occurrence selectors, ordinal-keyed attributes, and replace/delete
 * flags. An item can also carry a JSON value with a separate flag for whether that value was
 * supplied. The Clone methods build deep copies, so a copy can be changed without touching the
 * source tree.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Compression;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Raven.Core.Archive;

internal sealed class GhArchiveException : Exception
{
    /// <summary>
    /// The message puts the path in front, so path "a/b" with message "bad" reads "a/b: bad". The
    /// raw path is also kept separately.
    /// </summary>
    public GhArchiveException(string path, string message) : base($"{path}: {message}") => Path = path;
    public string Path { get; }
}

internal sealed class GhArchiveItem
{
    public string? Name { get; set; }
    public string? Index { get; set; }
    public int? Occurrence { get; set; }
    public string? TypeName { get; set; }
    public string? TypeCode { get; set; }
    public Dictionary<string, string> Attributes { get; set; } = new(StringComparer.Ordinal);
    public JToken? Value { get; set; }
    public bool ValueSpecified { get; set; }
    public bool Replace { get; set; }
    public bool Delete { get; set; }

    /// <summary>
    /// Copies the attribute dictionary with the same ordinal comparer and deep-clones the JSON
    /// value, so no mutable state is shared with the copy.
    /// </summary>
    public GhArchiveItem Clone() => new()
    {
        Name = Name,
        Index = Index,
        Occurrence = Occurrence,
        TypeName = TypeName,
        TypeCode = TypeCode,
        Attributes = new Dictionary<string, string>(Attributes, StringComparer.Ordinal),
        Value = Value?.DeepClone(),
        ValueSpecified = ValueSpecified,
        Replace = Replace,
        Delete = Delete,
    };
}

internal sealed class GhArchiveChunk
{
    public string? Name { get; set; }
    public string? Index { get; set; }
    public int? Occurrence { get; set; }
    public Dictionary<string, string> Attributes { get; set; } = new(StringComparer.Ordinal);
    public List<GhArchiveItem> Items { get; set; } = new();
    public List<GhArchiveChunk> Chunks { get; set; } = new();
    public bool Replace { get; set; }
    public bool Delete { get; set; }

    /// <summary>
    /// Recursive deep copy: every nested item and chunk is cloned through its own Clone, down the
    /// whole subtree.
    /// </summary>
    public GhArchiveChunk Clone() => new()
    {
        Name = Name,
        Index = Index,
        Occurrence = Occurrence,
        Attributes = new Dictionary<string, string>(Attributes, StringComparer.Ordinal),
        Items = Items.Select(item => item.Clone()).ToList(),
        Chunks = Chunks.Select(chunk => chunk.Clone()).ToList(),
        Replace = Replace,
        Delete = Delete,
    };
}
