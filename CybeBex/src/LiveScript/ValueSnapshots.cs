/*
 * Deep-copies script values into snapshots made of scalars, duplicated Rhino geometry,
 * string-keyed dictionaries and lists, and releases any geometry those snapshots own. It also
 * hashes values into stable structural fingerprints and builds bounded, JSON-friendly summaries.
 * TryCreate and Write walk the same set of supported types. Geometry can be snapshotted and
 * summarized but never fingerprinted. Callers that keep a snapshot own its geometry and free it
 * through Dispose.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace CybeBex.LiveScript;

internal static class ValueSnapshots
{
  internal static void Dispose(IEnumerable<object> values)
  {
    foreach (var value in values) Dispose(value);
  }

  /// <summary>
  /// Only GeometryBase objects are disposed; dictionaries are walked by value and other sequences
  /// by item, while strings are skipped so their characters are not enumerated.
  /// </summary>
  private static void Dispose(object value)
  {
    if (value is GeometryBase geometry) geometry.Dispose();
    else if (value is IDictionary dictionary)
      foreach (System.Collections.DictionaryEntry entry in dictionary) Dispose(entry.Value);
    else if (value is IEnumerable sequence and not string)
      foreach (var item in sequence) Dispose(item);
  }

  internal static bool TryCreate(object value, out object snapshot, out string error)
  {
    // The budget is passed by reference through the whole recursive walk, so it caps the total
    // values visited, containers included: a list of three ints uses four.
    var itemCount = 100_000;
    return TryCreate(value, out snapshot, out error, 0, ref itemCount);
  }

  private static bool TryCreate(object value, out object snapshot, out string error, int depth, ref int itemCount)
  {
    error = "";
    // Depth starts at 0, so a value nested 65 levels deep is rejected; the budget is decremented
    // before any type check, so null entries count too.
    if (depth > 64 || --itemCount < 0)
    {
      snapshot = null!;
      error = "Value exceeds the snapshot limit (64 levels or 100,000 items); check for cyclic or unbounded output.";
      return false;
    }

    switch (value)
    {
      case null:
        snapshot = null!;
        return true;
      // These scalars, strings and Rhino value types are stored as they are, with no deep copy.
      case string or bool or byte or sbyte or short or ushort or int or uint or long or ulong
        or float or double or decimal or char or System.Guid or System.DateTime or System.DateTimeOffset
        or Point2d or Point3d or Point4d or Vector2d or Vector3d or Line or Plane or Circle or Arc or Sphere or Box or Transform or System.Drawing.Color:
        snapshot = value;
        return true;
      case GeometryBase geometry:
        // Duplicating gives the snapshot its own geometry, which Dispose later releases.
        snapshot = geometry.Duplicate()!;
        if (snapshot != null) return true;
        error = geometry.GetType().Name + " could not be duplicated.";
        return false;
      case IDictionary dictionary:
        // On any failure, children already copied are disposed before returning, so a failed
        // dictionary or sequence keeps no duplicated geometry alive.
        var structuralDictionary = new Dictionary<string, object>(System.StringComparer.Ordinal);
        foreach (System.Collections.DictionaryEntry entry in dictionary)
        {
          if (entry.Key is not string key) { Dispose(structuralDictionary.Values); snapshot = null!; error = "Only string-keyed dictionaries are supported."; return false; }
          if (!TryCreate(entry.Value, out var child, out error, depth + 1, ref itemCount)) { Dispose(structuralDictionary.Values); snapshot = null!; return false; }
          structuralDictionary[key] = child;
        }
        snapshot = structuralDictionary;
        return true;
      // Strings never reach this case because the scalar case matches them first.
      case IEnumerable sequence:
        var structuralSequence = new List<object>();
        foreach (var item in sequence)
        {
          if (!TryCreate(item, out var child, out error, depth + 1, ref itemCount)) { Dispose(structuralSequence); snapshot = null!; return false; }
          structuralSequence.Add(child);
        }
        snapshot = structuralSequence;
        return true;
      default:
        snapshot = null!;
        error = $"Type '{value.GetType().FullName}' is not a supported scalar or Rhino geometry value.";
        return false;
    }
  }

  /// <summary>
  /// Deep copy through TryCreate; a value that cannot be copied throws with TryCreate's error.
  /// </summary>
  internal static object Snapshot(object value) =>
    TryCreate(value, out var snapshot, out var error) ? snapshot : throw new System.ArgumentException(error, nameof(value));

  /// <summary>
  /// Yields the geometry objects themselves, not copies, in enumeration order; any other value
  /// yields nothing.
  /// </summary>
  internal static IEnumerable<GeometryBase> GeometryObjects(object value)
  {
    switch (value)
    {
      case GeometryBase geometry: yield return geometry; yield break;
      case IDictionary dictionary: foreach (System.Collections.DictionaryEntry entry in dictionary) foreach (var item in GeometryObjects(entry.Value)) yield return item; yield break;
      case IEnumerable sequence when sequence is not string:
        foreach (var item in sequence) foreach (var geometry in GeometryObjects(item)) yield return geometry;
        break;
    }
  }

  internal static string Fingerprint(object value)
  {
    if (TryFingerprint(value, out var fingerprint)) return fingerprint;
    throw new System.ArgumentException("The value does not have a stable structural fingerprint.", nameof(value));
  }

  /// <summary>
  /// Builds a canonical text with Write, hashes its UTF-8 bytes with SHA-256 and Base64-encodes the
  /// 32-byte digest into 44 characters.
  /// </summary>
  internal static bool TryFingerprint(object value, out string fingerprint)
  {
    var builder = new System.Text.StringBuilder();
    if (!Write(value, builder)) { fingerprint = ""; return false; }
    using var sha = System.Security.Cryptography.SHA256.Create();
    fingerprint = System.Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(builder.ToString())));
    return true;
  }

  /// <summary>
  /// Every value is prefixed with its full type name, so int 1 and long 1 differ: the int writes
  /// System.Int32:1;. False abandons the whole fingerprint for geometry, non-string keys or
  /// unsupported types.
  /// </summary>
  private static bool Write(object value, System.Text.StringBuilder builder)
  {
    if (value == null) { builder.Append("null;"); return true; }
    if (value is GeometryBase) return false;
    builder.Append(value.GetType().FullName).Append(':');
    switch (value)
    {
      // The length prefix keeps text containing ';' from merging with later tokens: "ab" becomes
      // System.String:2:ab;.
      case string text: builder.Append(text.Length).Append(':').Append(text).Append(';'); return true;
      case bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal or char or System.Guid or System.DateTime or System.DateTimeOffset
        or Point2d or Point3d or Point4d or Vector2d or Vector3d or Line or Plane or Circle or Arc or Sphere or Box or Transform or System.Drawing.Color:
        builder.Append(value is System.IFormattable formattable ? formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)).Append(';');
        return true;
      case IDictionary dictionary:
        var entries = new List<System.Collections.DictionaryEntry>();
        foreach (System.Collections.DictionaryEntry entry in dictionary) entries.Add(entry);
        // Entries are sorted by ordinal key, so dictionaries with equal contents but different
        // insertion order hash alike; sequences keep their order.
        if (entries.Any(entry => entry.Key is not string)) return false;
        foreach (var entry in entries.OrderBy(entry => (string)entry.Key, System.StringComparer.Ordinal))
          if (!Write(entry.Key, builder) || !Write(entry.Value, builder)) return false;
        // End markers close each container, so [[1],2] and [[1,2]] produce different text.
        builder.Append("end-dictionary;");
        return true;
      case IEnumerable sequence:
        foreach (var item in sequence) if (!Write(item, builder)) return false;
        builder.Append("end-sequence;");
        return true;
      default:
        return false;
    }
  }

  /// <summary>Creates JSON-safe summary data for a value, limiting nesting depth and collection size.</summary>
  internal static object ToSummary(object value, int depth = 0)
  {
    // Values are unwrapped through Normalize first, so the type checks below apply to the
    // unwrapped value.
    value = LiveScriptJson.Normalize(value);
    if (value is null or string or bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal) return value;
    if (value is GeometryBase geometry) return Geometry(geometry);
    // Primitives and geometry are returned before this check, so they still appear in full at
    // depth 5; deeper containers and other values become a summary.
    if (depth >= 5) return Summary(value, "Maximum summary depth reached");
    if (value is IDictionary dictionary)
    {
      var result = new Dictionary<string, object>(System.StringComparer.Ordinal); var count = 0;
      foreach (System.Collections.DictionaryEntry entry in dictionary)
        if (entry.Key is string key) { if (count++ == 100) { result["$truncated"] = true; break; } result[key] = ToSummary(entry.Value, depth + 1); }
      return new System.Collections.ObjectModel.ReadOnlyDictionary<string, object>(result);
    }
    if (value is IEnumerable sequence)
    {
      // After 100 items a summary entry is appended as a 101st element and the rest are dropped.
      var list = new List<object>(); foreach (var item in sequence) { if (list.Count == 100) { list.Add(Summary(value, "Sequence truncated")); break; } list.Add(ToSummary(item, depth + 1)); }
      return list.AsReadOnly();
    }
    // Remaining values become a summary using invariant-culture text, or the type name when that
    // text is null.
    return Summary(value, System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? value.GetType().Name);
  }

  private static System.Collections.Generic.IReadOnlyDictionary<string, object> Geometry(GeometryBase value)
  {
    // Passing false asks for the fast bounding box, which may be looser than the exact one; an
    // invalid box is reported as null.
    var box = value.GetBoundingBox(false);
    return new Dictionary<string, object>(System.StringComparer.Ordinal)
    {
      ["kind"] = "geometry", ["type"] = value.GetType().Name, ["isValid"] = value.IsValid,
      ["boundingBox"] = box.IsValid ? new Dictionary<string, object> { ["min"] = new[] { box.Min.X, box.Min.Y, box.Min.Z }, ["max"] = new[] { box.Max.X, box.Max.Y, box.Max.Z } } : null!
    };
  }

  private static System.Collections.Generic.IReadOnlyDictionary<string, object> Summary(object value, string description) =>
    new Dictionary<string, object>(System.StringComparer.Ordinal) { ["kind"] = "summary", ["type"] = value.GetType().Name, ["text"] = description.Length <= 240 ? description : description[..239] + "…" };
}
