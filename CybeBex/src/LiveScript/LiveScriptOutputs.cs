/*
 * Turns a runtime's current outputs into JSON elements that fit a page-state byte budget,
 * recording a per-output error instead of a partial value. Snapshot visits outputs in the
 * runtime's order. It serializes each one through the recursive Write, using the budget still
 * unspent, parses the bytes back into a JsonElement and remembers the size. Fit later drops the
 * largest outputs first until the caller's state serializes under the limit minus 1024 bytes.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace CybeBex.LiveScript;

/// <summary>
/// User-value transfer. Accepted output payloads are copied whole within the
/// origin's page-state budget; values that cannot fit or cross the boundary are not encoded.
/// </summary>
internal sealed class LiveScriptOutputs
{
    internal const int MaximumBytes = LiveScriptDocument.MaximumStateBytes; // UTF-8 bytes in the origin page state.
    /// <summary>
    /// 2^53 − 1, the largest integer a JavaScript double holds exactly.
    /// </summary>
    private const long MaximumSafeInteger = 9007199254740991L;

    internal Dictionary<string, object> Values { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, string> Errors { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Each pass serializes the whole state again and returns at the first fit. With sizes a=600k,
    /// b=300k and c=10k, a is removed first, then the state is measured again.
    /// </summary>
    internal void Fit(IReadOnlyDictionary<string, object?> state)
    {
        foreach (var output in _sizes.OrderByDescending(pair => pair.Value).Select(pair => pair.Key))
        {
            if (Encoding.UTF8.GetByteCount(System.Text.Json.JsonSerializer.Serialize(state, LiveScriptDocument.PageJson)) <=
                MaximumBytes - 1024) return;
            Values.Remove(output);
            Errors[output] = $"Live Script output '{output}': complete value does not fit the remaining page-state budget. No partial value was transferred.";
        }
    }

    /// <summary>
    /// Payload byte length of each accepted output, which sets Fit's removal order.
    /// </summary>
    private readonly Dictionary<string, int> _sizes = new(StringComparer.Ordinal);

    internal static LiveScriptOutputs Snapshot(LiveScriptRuntime runtime, long documentEpoch)
    {
        var result = new LiveScriptOutputs();
        // Two bytes are reserved for the enclosing object's braces.
        var remaining = MaximumBytes - 2;
        runtime.VisitCurrentOutputs(documentEpoch, evidence =>
        {
            try
            {
                // '{"' + output + '":' + value + '}'.
                var fixedBytes = Encoding.UTF8.GetByteCount(System.Text.Json.JsonSerializer.Serialize(evidence.Name)) + 2;
                var valueBudget = remaining - fixedBytes;
                using var payload = new MemoryStream();
                // The backstop counter is fresh for each output. Write enforces the value budget
                // as it goes.
                using (var writer = new Utf8JsonWriter(payload)) { var backstop = 100000; Write(writer, evidence.Value, "$", 0, ref backstop, valueBudget); writer.Flush(); }
                // MaxDepth 128 exceeds Write's 64-level limit. Clone lets the element outlive the
                // disposed document.
                using var document = JsonDocument.Parse(payload.ToArray(), new JsonDocumentOptions { MaxDepth = 128 });
                result.Values.Add(evidence.Name, document.RootElement.Clone());
                result._sizes.Add(evidence.Name, checked((int)payload.Length));
                // Only accepted outputs use up budget; a failed output costs nothing.
                remaining -= fixedBytes + checked((int)payload.Length);
            }
            catch (Exception error) when (error is ArgumentException or JsonException or NotSupportedException)
            {
                result.Errors[evidence.Name] = $"Live Script output '{evidence.Name}': {error.Message}";
            }
        });
        return result;
    }

    /// <summary>
    /// The second argument makes invalid text such as a lone surrogate throw
    /// EncoderFallbackException when counting bytes.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    private static void Write(
        Utf8JsonWriter writer, object? value, string path, int depth, ref int backstop, int budget)
    {
        // Hard backstop against deeply nested or very large values, independent of the byte budget.
        if (depth > 64 || --backstop < 0)
            throw new ArgumentException(path + " exceeds the transfer safety limit (64 levels or 100,000 values).");

        switch (value)
        {
            case null: writer.WriteNullValue(); break;
            case string text:
                EnsureUtf8(text, path, budget);
                writer.WriteStringValue(text);
                break;
            case char character:
                var characterText = character.ToString();
                EnsureUtf8(characterText, path, budget);
                writer.WriteStringValue(characterText);
                break;
            case bool boolean: writer.WriteBooleanValue(boolean); break;
            case byte or sbyte or short or ushort or int or uint or long or ulong:
                // Converting through decimal compares ulong values exactly; 9007199254740992 is
                // rejected.
                var integer = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                if (integer < -MaximumSafeInteger || integer > MaximumSafeInteger)
                    throw new ArgumentException(path + " is outside JavaScript's safe integer range.");
                writer.WriteNumberValue(integer);
                break;
            case float single when float.IsNaN(single) || float.IsInfinity(single): throw new ArgumentException(path + " is not a finite number.");
            case float single: writer.WriteNumberValue(single); break;
            case double number when double.IsNaN(number) || double.IsInfinity(number): throw new ArgumentException(path + " is not a finite number.");
            case double number: writer.WriteNumberValue(number); break;
            case decimal number:
                // Accepted only if the value survives a double round trip: 0.1m gives "0.1" and
                // passes, while 0.1000000000000000000001m parses back as 0.1 and throws.
                var roundTripText = ((double)number).ToString("R", CultureInfo.InvariantCulture);
                if (!decimal.TryParse(roundTripText, NumberStyles.Float, CultureInfo.InvariantCulture, out var roundTrip) || roundTrip != number)
                    throw new ArgumentException(path + " cannot be represented as a JavaScript number without losing precision.");
                writer.WriteNumberValue(number);
                break;
            // Must come before the IEnumerable case because dictionaries are enumerable too;
            // strings never reach it since they are matched earlier.
            case System.Collections.IDictionary map:
                {
                    writer.WriteStartObject();
                    foreach (System.Collections.DictionaryEntry entry in map)
                    {
                        if (entry.Key is not string key) throw new ArgumentException(path + " has a non-string object key.");
                        EnsureUtf8(key, path, budget);
                        writer.WritePropertyName(key);
                        // Keys longer than 80 characters are shortened in the path, which appears
                        // only in error messages.
                        Write(writer, entry.Value, path + "." + (key.Length > 80 ? key[..80] + "…" : key), depth + 1, ref backstop, budget);
                    }
                    writer.WriteEndObject();
                    break;
                }
            case System.Collections.IEnumerable enumerable:
                {
                    writer.WriteStartArray();
                    var index = 0;
                    foreach (var item in enumerable) Write(writer, item, path + "[" + index++ + "]", depth + 1, ref backstop, budget);
                    writer.WriteEndArray();
                    break;
                }
            default: throw new NotSupportedException(path + " contains '" + value.GetType().Name + "', which cannot be transferred to JavaScript as data.");
        }

        // Checks the running total for the whole value, not just this element, after every write.
        if (writer.BytesCommitted + writer.BytesPending > budget) throw Overflow();
    }

    private static void EnsureUtf8(string text, string path, int bytes)
    {
        // Rejects an oversized string before it is written; growth from escaping is caught by the
        // later size check.
        try { if (StrictUtf8.GetByteCount(text) > bytes) throw Overflow(); }
        catch (EncoderFallbackException) { throw new ArgumentException(path + " contains invalid Unicode."); }
    }
    /// <summary>
    /// An ArgumentException, so Snapshot's filter records it as an output error.
    /// </summary>
    private static ArgumentException Overflow() =>
        new("Complete output does not fit the 1 MiB page-state budget. No partial value was transferred.");
}
