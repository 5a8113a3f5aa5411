/*
 * Writes a snapshot of an open Rhino document as JSON Lines files. Each table-like public property
 * of RhinoDoc gets one file, the "Raven.LiveScripts" string entries get another, and a
 * document.jsonl root record lists them all. Export writes everything into a "next" folder and
 * then swaps it into "current", keeping "previous" so that an interrupted swap can be undone on
 * the next run. Rows are mirrored by reflection. Properties whose types pass
 * IsDirectlySerializable are serialized; the rest are listed under "_omitted" with a reason.
 * RhinoObject rows also get attributes, user strings, user data and a rounded bounding box, and
 * their serialized bytes are cached by id for the length of one export.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace CybeBex;

/// <summary>
/// Exports the public RhinoDoc property surface as directly serializable JSON Lines.
/// </summary>
internal static class RavenRhinoMirror
{
    /// <summary>
    /// TryGetSharedUserDictionary looks for this id in the attributes' UserData list before reading
    /// attributes.UserDictionary.
    /// </summary>
    private static readonly Guid SharedUserDictionaryId = new("2544A64E-220D-4D65-B8D4-611BB57B46C7");

    /// <summary>
    /// Same location that Export publishes to, relative to the local data folder, written with
    /// forward slashes and a trailing slash.
    /// </summary>
    internal const string RelativeDirectory = ".raven/rhino/current/";
    /// <summary>
    /// Written into the "Schema" key of the document.jsonl root record.
    /// </summary>
    private const string Schema = "raven.rhino.public.v1";
    private const int OutputBufferSize = 1024 * 64;
    /// <summary>
    /// Upper limit on the total bytes held by ObjectRowCache in one export. Rows past the limit are
    /// still written, just not cached.
    /// </summary>
    private const long MaxObjectRowCacheBytes = 64L * 1024L * 1024L;
    /// <summary>
    /// Filled through GetOrAdd, so reflection runs once per run-time type for the life of the
    /// process.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> PublicProperties = new();
    private static readonly JsonSerializerOptions Json = CreateJsonOptions();
    /// <summary>
    /// Built by the same factory as Json. The static constructor then gives it a rounding
    /// converter, so only bounding boxes lose precision while every other number is written in
    /// full.
    /// </summary>
    private static readonly JsonSerializerOptions BoundingBoxJson = CreateJsonOptions();

    static RavenRhinoMirror()
    {
        // The converter is added here, before either options instance is used, because
        // System.Text.Json does not allow options to change once they have been used for
        // serialization.
        BoundingBoxJson.Converters.Add(new RoundedDoubleConverter());
    }

    /// <summary>
    /// Rounds every double to two decimals through BoundingBoxJson. For example, a corner
    /// coordinate of 12.3456 is written as 12.35, and -0.125 as -0.13.
    /// </summary>
    internal static JsonElement CreateBoundingBoxMirror(BoundingBox box)
    {
        return JsonSerializer.SerializeToElement(box, BoundingBoxJson);
    }

    /// <summary>
    /// Returns the number of table files written, which does not include raven-live-scripts.jsonl
    /// or document.jsonl. If writing fails, the staged folder is removed and the exception is
    /// rethrown, and "current" is left as it was.
    /// </summary>
    internal static int Export(RhinoDoc document, string localDataFolder)
    {
        string metadataRoot = Path.Combine(localDataFolder, ".raven", "rhino");
        string current = Path.Combine(metadataRoot, "current");
        string next = Path.Combine(metadataRoot, "next");
        string previous = Path.Combine(metadataRoot, "previous");

        Directory.CreateDirectory(metadataRoot);
        // Must run before PublishStaged. PublishStaged deletes "previous" first, which would
        // destroy the only good copy if an earlier swap stopped after moving "current" aside.
        RestorePreviousIfRequired(current, previous);
        // Clears files left by an interrupted export so they cannot mix into this one.
        DeleteIfExists(next);
        Directory.CreateDirectory(next);

        try
        {
            int tableCount = WriteExport(document, next);
            PublishStaged(current, next, previous);
            return tableCount;
        }
        catch
        {
            TryDeleteIfExists(next);
            throw;
        }
    }

    internal static void PublishStaged(string current, string next, string previous)
    {
        // Directory.Move throws when the destination already exists, so "previous" must be emptied
        // before "current" is moved onto it.
        DeleteIfExists(previous);
        if (Directory.Exists(current)) Directory.Move(current, previous);
        try
        {
            Directory.Move(next, current);
        }
        catch
        {
            // Rolls back only when "current" is missing, so a folder that already reached
            // "current" is never overwritten by the older copy.
            if (!Directory.Exists(current) && Directory.Exists(previous))
            {
                Directory.Move(previous, current);
            }
            throw;
        }
        // Best-effort cleanup. If this delete fails, the next Export's RestorePreviousIfRequired
        // deletes the folder, because "current" exists by then.
        TryDeleteIfExists(previous);
    }

    /// <summary>
    /// Readable table properties of RhinoDoc, ordered by name.
    /// </summary>
    internal static IReadOnlyList<PropertyInfo> GetPublicTableProperties()
    {
        // Indexed properties are excluded because GetValue would need arguments. Ordinal ordering
        // keeps the file list and the Tables entries in the same order on every run.
        return typeof(RhinoDoc)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.GetIndexParameters().Length == 0)
            .Where(property => IsTableProperty(property.PropertyType))
            .OrderBy(property => property.Name, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// PascalCase property names are split into kebab-case and given a ".jsonl" suffix.
    /// </summary>
    internal static string FileNameFor(string propertyName)
    {
        // Splits only where a lowercase letter or digit is followed by a capital.
        // "InstanceDefinitions" becomes "instance-definitions.jsonl", while the capital run in
        // "HTMLTable" is not split and gives "htmltable.jsonl".
        string kebabCase = Regex.Replace(propertyName, "([a-z0-9])([A-Z])", "$1-$2");
        return kebabCase.ToLowerInvariant() + ".jsonl";
    }

    /// <summary>
    /// Either test is enough. A type passes if it lives in the tables namespace or if its name ends
    /// in "Table".
    /// </summary>
    private static bool IsTableProperty(Type type)
        => type.Namespace == "Rhino.DocObjects.Tables" || type.Name.EndsWith("Table", StringComparison.Ordinal);

    private static int WriteExport(RhinoDoc document, string next)
    {
        var tables = new List<object>();
        // Throws rather than letting two tables write to the same file. A case-insensitive
        // comparison also catches names that differ only in case, which would collide on
        // case-insensitive file systems.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Shared by all tables, so a RhinoObject that appears in more than one table is serialized
        // once and its bytes are reused.
        var objectRows = new ObjectRowCache();
        foreach (PropertyInfo property in GetPublicTableProperties())
        {
            string fileName = FileNameFor(property.Name);
            if (!usedNames.Add(fileName))
            {
                throw new InvalidOperationException("Duplicate Rhino table filename: " + fileName);
            }

            // A null table aborts the whole export; Export then deletes the staged folder.
            object value = property.GetValue(document)
                ?? throw new InvalidOperationException("RhinoDoc." + property.Name + " returned null.");

            (int rows, string status) = WriteRows(value, Path.Combine(next, fileName), objectRows);
            // One entry per file for the root record's Tables list. Status is "ok" for enumerated
            // tables and "not-enumerable" for single wrapper rows.
            tables.Add(new
            {
                Property = property.Name,
                CSharpType = property.PropertyType.FullName ?? property.PropertyType.Name,
                Name = fileName,
                Rows = rows,
                Status = status
            });
        }

        // GetEntryNames may return null, which is treated as no entries. The file is still created
        // even when it has zero rows, so readers always find it.
        int documentRows = WriteRows((document.Strings.GetEntryNames("Raven.LiveScripts") ?? Array.Empty<string>())
            .Select(key => new KeyValuePair<string, string>(key, document.Strings.GetValue("Raven.LiveScripts", key))),
            Path.Combine(next, "raven-live-scripts.jsonl"));

        // Starts from RhinoDoc's own directly serializable properties. The assignments below
        // replace any property with the same key.
        var root = ReadPublicProperties(document);
        root["PersistentData"] = new[]
        {
            new
            {
                Kind = "Strings",
                Section = "Raven.LiveScripts",
                Name = "raven-live-scripts.jsonl",
                Rows = documentRows,
                Status = "ok"
            }
        };
        root["Schema"] = Schema;
        root["ReadOnly"] = true;
        // Whole-second UTC time with a literal Z, formatted with the invariant culture so the
        // output does not depend on the machine's locale.
        root["ExportedAt"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        // Describes to readers of the export what was and was not included.
        root["_scope"] = new Dictionary<string, object>
        {
            ["included"] = "directly serializable public readable instance properties, public IEnumerable rows, persistent Raven.LiveScripts string entries, and lightweight RhinoObject navigation context",
            ["methods"] = "Live Script persistence reads Strings.GetEntryNames/GetValue; object enrichment reads attribute user strings, existing user dictionaries and user data, plus GeometryBase.GetBoundingBox(false)",
            ["referenceProperties"] = "omitted except for shallow RhinoObject.Attributes"
        };
        root["Tables"] = tables;

        // Written last, after every file it lists already exists in the staged folder.
        WriteJsonLine(Path.Combine(next, "document.jsonl"), root);
        return tables.Count;
    }

    /// <summary>
    /// Writes one line per entry with the section name, key and value, and returns the number of
    /// lines. A null value drops the Value member, because the options ignore null properties.
    /// </summary>
    internal static int WriteRows(IEnumerable<KeyValuePair<string, string>> entries, string filePath)
    {
        using var stream = OpenOutput(filePath);
        int rows = 0;
        foreach (KeyValuePair<string, string> entry in entries)
        {
            var lineInput = new
            {
                Section = "Raven.LiveScripts",
                Key = entry.Key,
                Value = entry.Value
            };
            WriteJsonLine(stream, lineInput);
            rows++;
        }
        return rows;
    }

    /// <summary>
    /// Entry point that uses no cache, so every RhinoObject row is mirrored afresh.
    /// </summary>
    internal static (int Rows, string Status) WriteRows(object value, string filePath)
    {
        return WriteRows(value, filePath, null);
    }

    private static (int Rows, string Status) WriteRows(object value, string filePath, ObjectRowCache? objectRows)
    {
        // A table that cannot be enumerated becomes one row holding the table's own properties
        // plus a "_rows" marker, and counts as one row.
        if (value is not System.Collections.IEnumerable enumerable)
        {
            var wrapper = ReadPublicProperties(value);
            wrapper["_rows"] = new Dictionary<string, object>
            {
                ["status"] = "not-enumerable",
                ["reason"] = "the public RhinoCommon table does not implement IEnumerable"
            };
            WriteJsonLine(filePath, wrapper);
            return (1, "not-enumerable");
        }

        int rows = 0;
        using var stream = OpenOutput(filePath);
        // Each element becomes exactly one line, and the returned count equals the number of lines
        // written.
        foreach (object row in enumerable)
        {
            WriteJsonLine(stream, row, objectRows);
            rows++;
        }
        return (rows, "ok");
    }

    /// <summary>
    /// For RhinoObject rows, each enrichment step has its own try block, so a failing step records
    /// an omission and the other steps still run. Only a failing Attributes getter ends early,
    /// because every later step needs the attributes.
    /// </summary>
    private static Dictionary<string, object> ReadPublicProperties(object value)
    {
        var result = ReadPublicPropertiesCore(value);
        if (value is not RhinoObject rhinoObject)
        {
            return result;
        }

        ObjectAttributes attributes;
        try
        {
            // Attributes are read before any user metadata getter or GeometryBase method is called.
            attributes = rhinoObject.Attributes;
            result["Attributes"] = ReadPublicPropertiesCore(attributes);
            // Any Attributes entry that the reflected mirror put in "_omitted" is removed now that
            // a shallow copy sits under "Attributes".
            RemoveAttributesFailure(result);
        }
        catch (Exception exception)
        {
            // RecordFailure replaces any earlier Attributes entry, so that property appears in
            // "_omitted" only once, with reason "getter-threw".
            RecordFailure(result, nameof(RhinoObject.Attributes), typeof(ObjectAttributes).FullName, "getter-threw", exception);
            return result;
        }

        try
        {
            // A null collection becomes an empty dictionary, so the UserStrings key is present
            // whenever this step succeeds.
            result["UserStrings"] = CopyNameValueCollection(attributes.GetUserStrings());
        }
        catch (Exception exception)
        {
            AddOmitted(result, "UserStrings", typeof(System.Collections.Specialized.NameValueCollection).FullName, "method-threw", exception);
        }

        try
        {
            CopyObjectUserData(attributes, result);
        }
        catch (Exception exception)
        {
            AddOmitted(result, "UserData", typeof(UserDataList).FullName, "method-threw", exception);
        }

        try
        {
            GeometryBase? geometry = rhinoObject.Geometry;
            // Always emitted; objects without geometry report null.
            result["BoundingBox"] = geometry is null ? null : CreateBoundingBoxMirror(geometry.GetBoundingBox(false));
        }
        catch (Exception exception)
        {
            AddOmitted(result, "BoundingBox", typeof(BoundingBox).FullName, "method-threw", exception);
        }

        return result;
    }

    /// <summary>
    /// Returns early when the list is empty. The shared dictionary lives in this list, so it cannot
    /// be present in that case.
    /// </summary>
    private static void CopyObjectUserData(ObjectAttributes attributes, Dictionary<string, object> result)
    {
        UserDataList entries = attributes.UserData;
        int count = entries.Count;
        if (count == 0)
        {
            return;
        }

        var data = new List<Dictionary<string, object>>(count);
        for (int index = 0; index < count; index++)
        {
            // A null entry still gets a placeholder, so the Index values line up with the
            // positions in the native list.
            UserData? item = entries[index];
            if (item is null)
            {
                data.Add(new Dictionary<string, object>
                {
                    ["_type"] = "native-user-data",
                    ["Index"] = index,
                    ["Kind"] = "native"
                });
                continue;
            }

            if (item is UserDictionary)
            {
                // The shared dictionary copy below is authoritative.
                data.Add(new Dictionary<string, object>
                {
                    ["_type"] = item.GetType().FullName,
                    ["Index"] = index,
                    ["Kind"] = "user-dictionary",
                    ["ExportedAs"] = "UserDictionary"
                });
                continue;
            }

            // Other entries are mirrored by reflection and tagged with their list position and
            // their kind. They also record the assembly name and type GUID of the managed class,
            // which identify the class that produced the data.
            Dictionary<string, object> copiedItem = ReadPublicPropertiesCore(item);
            Type itemType = item.GetType();
            copiedItem["Index"] = index;
            copiedItem["Kind"] = item is UnknownUserData ? "unknown" : "custom";
            copiedItem["Assembly"] = itemType.Assembly.GetName().Name;
            copiedItem["TypeGuid"] = itemType.GUID.ToString();
            data.Add(copiedItem);
        }

        // We only read user data. The dictionary is read only if it already exists,
        // so that reading never attaches a new one to the object.
        ArchivableDictionary? sharedDictionary = TryGetSharedUserDictionary(attributes);
        // Each key is added only when it has content, so objects without user data have neither
        // key.
        if (sharedDictionary is not null && sharedDictionary.Count > 0)
        {
            result["UserDictionary"] = CopyArchivableDictionary(sharedDictionary);
        }
        if (data.Count > 0)
        {
            result["UserData"] = data;
        }
    }

    /// <summary>
    /// Returns the shared user dictionary only when it is already attached.
    /// </summary>
    internal static ArchivableDictionary? TryGetSharedUserDictionary(ObjectAttributes attributes)
    {
        if (!attributes.UserData.Contains(SharedUserDictionaryId)) return null;
        return attributes.UserDictionary;
    }

    /// <summary>
    /// Each key has its own try block, so one failing value is replaced by a marker and the other
    /// keys are still copied. Depth starts at 0.
    /// </summary>
    internal static Dictionary<string, object?> CopyArchivableDictionary(ArchivableDictionary dictionary, int depth = 0)
    {
        var copy = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (string key in dictionary.Keys)
        {
            try
            {
                // A key that is listed but whose lookup fails gets a "value-unavailable" marker
                // instead of being dropped.
                copy[key] = dictionary.TryGetValue(key, out object? value)
                    ? CopyDictionaryValue(value, depth)
                    : CreateOmitted(null, "value-unavailable");
            }
            catch (Exception exception)
            {
                copy[key] = CreateOmitted(null, "getter-threw", Unwrap(exception).GetType().Name);
            }
        }
        return copy;
    }

    private static object? CopyDictionaryValue(object? value, int depth)
    {
        if (value is null) return null;
        if (value is ArchivableDictionary nested)
        {
            // Levels 0, 1 and 2 are copied. A dictionary nested at level 3 is replaced by a
            // "depth-limit" marker.
            return depth >= 2 ? CreateOmitted(value.GetType(), "depth-limit") : CopyArchivableDictionary(nested, depth + 1);
        }
        // Strings that parse as JSON are embedded as JSON. For example, "42" becomes the number
        // 42, while "north" passes the first-character check, fails to parse and stays a string.
        // Clone is needed because the parsed document is disposed.
        if (value is string text && LooksLikeJsonValue(text))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(text);
                return document.RootElement.Clone();
            }
            catch (JsonException)
            {
                // Preserve ordinary string values unchanged.
            }
        }
        if (IsDirectlySerializable(value.GetType()) && TrySerialize(value, value.GetType(), out JsonElement element))
        {
            return element;
        }
        // Values that are neither directly serializable nor serializable by the options get a
        // "reference-type" marker with their type name.
        return CreateOmitted(value.GetType(), "reference-type");
    }

    /// <summary>
    /// Checks only the first character that is not whitespace, so parsing is attempted only for
    /// plausible values. An empty or all-whitespace string returns false.
    /// </summary>
    private static bool LooksLikeJsonValue(string text)
    {
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c)) continue;
            return c is '{' or '[' or '"' or 't' or 'f' or 'n' or '-' || (c >= '0' && c <= '9');
        }
        return false;
    }

    /// <summary>
    /// Builds the marker used for single values. It has the same shape as a mirrored object, with
    /// one omitted "Value" entry, and a null type is written as "unknown".
    /// </summary>
    private static Dictionary<string, object?> CreateOmitted(Type? type, string reason, string? error = null)
    {
        return new Dictionary<string, object?>
        {
            ["_type"] = type?.FullName ?? "unknown",
            ["_omitted"] = new[] { new OmittedProperty("Value", type?.FullName, reason, error) }
        };
    }

    private static Dictionary<string, object> ReadPublicPropertiesCore(object value)
    {
        var result = new Dictionary<string, object>
        {
            ["_type"] = value?.GetType().FullName ?? "null"
        };
        if (value is null)
        {
            return result;
        }

        // Serializable values, including any struct, are written whole under "Value". If
        // serialization fails, the code falls through to copying properties one at a time.
        if (IsDirectlySerializable(value.GetType()) && TrySerialize(value, value.GetType(), out JsonElement element))
        {
            result["Value"] = element;
            return result;
        }

        var omitted = new List<OmittedProperty>();

        foreach (PropertyInfo property in GetDirectProperties(value.GetType()))
        {
            // A property whose type is not serializable is skipped before its getter is called, so
            // getters of reference-typed properties never run.
            if (!IsDirectlySerializable(property.PropertyType))
            {
                omitted.Add(new OmittedProperty(property.Name, property.PropertyType.FullName, "reference-type"));
                continue;
            }

            object? propertyValue;
            try
            {
                propertyValue = property.GetValue(value);
            }
            catch (Exception exception)
            {
                // Records only the type name of the exception thrown by the getter, not its
                // message.
                omitted.Add(new OmittedProperty(property.Name, property.PropertyType.FullName, "getter-threw", Unwrap(exception).GetType().Name));
                continue;
            }

            if (propertyValue is null)
            {
                result[property.Name] = null;
                continue;
            }
            // Serialized by run-time type, so a value held in a property of a base type writes its
            // actual members.
            if (!TrySerialize(propertyValue, propertyValue.GetType(), out JsonElement propertyElement))
            {
                omitted.Add(new OmittedProperty(property.Name, propertyValue.GetType().FullName, "serialization-failed"));
                continue;
            }
            result[property.Name] = propertyElement;
        }

        if (omitted.Count > 0)
        {
            result["_omitted"] = omitted;
        }
        return result;
    }

    /// <summary>
    /// Readable, non-indexed public instance properties of the run-time type,
    /// ordered by name and cached per type.
    /// </summary>
    private static PropertyInfo[] GetDirectProperties(Type type)
    {
        return PublicProperties.GetOrAdd(type, static directType => directType
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(property => property.CanRead && property.GetIndexParameters().Length == 0)
            .OrderBy(property => property.Name, StringComparer.Ordinal)
            .ToArray());
    }

    internal static bool IsDirectlySerializable(Type type)
    {
        // Nullable wrappers are removed first, so int? is judged as int.
        Type target = Nullable.GetUnderlyingType(type) ?? type;
        // These handle and pointer types are value types or handles, and are rejected before the
        // value-type rule below could accept them.
        if (target == typeof(IntPtr) || target == typeof(UIntPtr) || target == typeof(System.Runtime.InteropServices.HandleRef) || typeof(System.Runtime.InteropServices.SafeHandle).IsAssignableFrom(target)
            || target.IsPointer || target.IsByRef)
        {
            return false;
        }
        if (IsSerializableScalar(target) || target.IsValueType)
        {
            return true;
        }
        if (target.IsArray)
        {
            Type? element = target.GetElementType();
            // Arrays pass only when their element is a scalar or a value type. For example,
            // Point3d[] passes.
            return element is not null && (IsSerializableScalar(element) || element.IsValueType);
        }
        // Other types pass when the first IEnumerable<T> they implement has a scalar T. So
        // List<Guid> passes, while List<Point3d> fails because Point3d is not in the scalar list.
        Type? enumerableInterface = target.GetInterfaces().Concat(new[] { target })
            .FirstOrDefault(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        return enumerableInterface is not null && IsSerializableScalar(enumerableInterface.GetGenericArguments()[0]);
    }

    private static bool IsSerializableScalar(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive
            || type.IsEnum
            || type == typeof(string)
            || type == typeof(decimal)
            || type == typeof(Guid)
            || type == typeof(DateTime)
            || type == typeof(DateTimeOffset)
            || type == typeof(TimeSpan)
            || type == typeof(Uri)
            || type == typeof(Version);
    }

    /// <summary>
    /// Any exception, including going past MaxDepth, becomes false, so callers record
    /// "serialization-failed" instead of aborting the export.
    /// </summary>
    private static bool TrySerialize(object value, Type type, out JsonElement element)
    {
        try
        {
            element = JsonSerializer.SerializeToElement(value, type, Json);
            return true;
        }
        catch
        {
            element = default;
            return false;
        }
    }

    /// <summary>
    /// Reflection's GetValue wraps a getter's exception in TargetInvocationException. One level is
    /// unwrapped, so the reported name is the getter's own exception.
    /// </summary>
    private static Exception Unwrap(Exception exception)
        => exception is TargetInvocationException { InnerException: { } inner } ? inner : exception;

    private static void RecordFailure(Dictionary<string, object> result, string property, string? type, string reason, Exception exception)
    {
        RemoveOmitted(result, property);
        AddOmitted(result, property, type, reason, exception);
    }

    private static void AddOmitted(Dictionary<string, object> result, string property, string? type, string reason, Exception exception)
    {
        // Appends to the list that ReadPublicPropertiesCore created, or creates one when the row
        // had no omissions yet.
        if (!result.TryGetValue("_omitted", out object? value) || value is not List<OmittedProperty> omitted)
        {
            omitted = new List<OmittedProperty>();
            result["_omitted"] = omitted;
        }
        omitted.Add(new OmittedProperty(property, type, reason, Unwrap(exception).GetType().Name));
    }

    private static void RemoveAttributesFailure(Dictionary<string, object> result) => RemoveOmitted(result, nameof(RhinoObject.Attributes));

    private static void RemoveOmitted(Dictionary<string, object> result, string property)
    {
        if (!result.TryGetValue("_omitted", out object? value) || value is not List<OmittedProperty> omitted)
        {
            return;
        }

        omitted.RemoveAll(item => string.Equals(item.Property, property, StringComparison.Ordinal));
        // The key is removed once the list is empty, so rows with nothing omitted have no
        // "_omitted" key.
        if (omitted.Count == 0)
        {
            result.Remove("_omitted");
        }
    }

    /// <summary>
    /// NameValueCollection can hold several values under one key; its indexer
    /// returns them joined, so duplicates are not hidden.
    /// </summary>
    private static Dictionary<string, string?> CopyNameValueCollection(System.Collections.Specialized.NameValueCollection? collection)
    {
        var copy = new Dictionary<string, string?>(StringComparer.Ordinal);
        if (collection is null)
        {
            return copy;
        }

        // NameValueCollection allows a null key. Such entries are skipped because the copy uses
        // string keys.
        foreach (string? key in collection.AllKeys)
        {
            if (key is not null)
            {
                // The indexer joins multiple values with commas, so values "a" and "b" stored
                // under "k" are written as "a,b".
                copy[key] = collection[key];
            }
        }
        return copy;
    }

    /// <summary>
    /// Compact output keeps every record on one line, as JSON Lines requires. Null properties are
    /// dropped, and enums are written by name.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() => new()
    {
        WriteIndented = false,
        MaxDepth = 8,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters =
        {
            new JsonStringEnumConverter()
        }
    };
    private static FileStream OpenOutput(string filePath)
    {
        string? folder = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
        // FileMode.Create truncates any existing file. FileShare.Read lets other processes read
        // the file while it is being written.
        return new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read, OutputBufferSize, FileOptions.SequentialScan);
    }

    private static void WriteJsonLine(string filePath, object value)
    {
        using FileStream stream = OpenOutput(filePath);
        WriteJsonLine(stream, value);
    }

    private static void WriteJsonLine(Stream stream, object value)
    {
        // Serializes by run-time type, so anonymous types and dictionaries write all their
        // members. The options never indent, and JSON escapes newlines inside strings, so the
        // added newline is the only line break in the record.
        JsonSerializer.Serialize(stream, value, value.GetType(), Json);
        stream.WriteByte((byte)'\n');
    }

    /// <summary>
    /// The cache is used only for RhinoObject rows with a non-empty id, and only when a cache was
    /// passed in.
    /// </summary>
    private static void WriteJsonLine(Stream stream, object row, ObjectRowCache? objectRows)
    {
        Guid id = Guid.Empty;
        if (row is RhinoObject rhinoObject && objectRows is not null)
        {
            // A failing Id getter leaves the id empty, so the row is mirrored and written but
            // never cached.
            try { id = rhinoObject.Id; } catch { }
            if (id != Guid.Empty && objectRows.TryGet(id, out byte[]? cachedBytes))
            {
                stream.Write(cachedBytes!, 0, cachedBytes!.Length);
                stream.WriteByte((byte)'\n');
                return;
            }
        }

        Dictionary<string, object> mirroredRow = ReadPublicProperties(row);
        if (id == Guid.Empty || objectRows is null)
        {
            WriteJsonLine(stream, mirroredRow);
            return;
        }

        // The row is serialized to bytes so the same bytes are written now and stored in the
        // cache, which makes a later cache hit produce an identical line.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(mirroredRow, Json);
        stream.Write(bytes, 0, bytes.Length);
        stream.WriteByte((byte)'\n');
        objectRows.Add(id, bytes);
    }

    /// <summary>
    /// Recovers from a crash in PublishStaged after current was moved aside but before next took
    /// its place. In that case previous still holds the last good copy and
    /// is moved back. If current exists, the leftover copy is stale and is deleted.
    /// </summary>
    internal static void RestorePreviousIfRequired(string current, string previous)
    {
        if (!Directory.Exists(current) && Directory.Exists(previous))
        {
            Directory.Move(previous, current);
        }
        else if (Directory.Exists(current))
        {
            DeleteIfExists(previous);
        }
    }

    /// <summary>
    /// Deletes recursively, so a folder that still contains export files is removed with everything
    /// in it.
    /// </summary>
    private static void DeleteIfExists(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }

    private static void TryDeleteIfExists(string path)
    {
        try
        {
            DeleteIfExists(path);
        }
        catch
        {
            // Cleanup must not hide the original export failure.
        }
    }

    /// <summary>
    /// One "_omitted" entry. JSON names are lowercase, and Error holds an exception type name or
    /// null, which is then left out of the output.
    /// </summary>
    private sealed record OmittedProperty(
        [property: JsonPropertyName("property")] string Property,
        [property: JsonPropertyName("type")] string? Type,
        [property: JsonPropertyName("reason")] string Reason,
        [property: JsonPropertyName("error")] string? Error = null);

    /// <summary>
    /// Caches serialized object rows by object id, up to MaxObjectRowCacheBytes in total.
    /// </summary>
    private sealed class ObjectRowCache
    {
        private readonly Dictionary<Guid, byte[]> _rows = new();
        /// <summary>
        /// Running total of the bytes of all cached rows, compared against MaxObjectRowCacheBytes
        /// on every Add.
        /// </summary>
        private long _size;

        internal bool TryGet(Guid id, out byte[]? bytes) => _rows.TryGetValue(id, out bytes);

        internal void Add(Guid id, byte[] bytes)
        {
            // A row that would go past the limit is skipped, but smaller rows can still be cached
            // later. For example, at 63.9 MiB a 200 KiB row is rejected while a 50 KiB row still
            // fits.
            if (id == Guid.Empty || _rows.ContainsKey(id) || _size + bytes.Length > MaxObjectRowCacheBytes) return;
            _rows.Add(id, bytes);
            _size += bytes.Length;
        }
    }

    /// <summary>
    /// Registered only on BoundingBoxJson. Read returns the number as it is, and only Write rounds.
    /// </summary>
    private sealed class RoundedDoubleConverter : JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.GetDouble();

        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
            => writer.WriteNumberValue(Math.Round(value, 2, MidpointRounding.AwayFromZero));
    }
}
