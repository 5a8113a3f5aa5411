using System.Text;
using System.Text.Json;

namespace CybeBex.LiveScript;

internal sealed record CodeControlRequest(string Type, string RequestId, string? Name, JsonElement Value, string? Phase);

internal static class CodeControlProtocol
{
    internal const string Scheme = "raven-code-control";
    internal const string Host = "bridge";
    internal const int MaximumPayloadBytes = 64 * 1024;
    /// <summary>
    /// This limit is checked on the still-encoded text, before decoding, so oversized input is
    /// rejected without allocating the decoded bytes.
    /// </summary>
    private const int MaximumEncodedPayloadCharacters = 87385;
    internal static readonly HashSet<string> InteractionPhases = new(StringComparer.Ordinal) { "begin", "update", "commit", "cancel" };

    /// <summary>
    /// Scheme and host are compared case-insensitively, and relative or null URIs never match.
    /// </summary>
    internal static bool IsBridgeNavigation(Uri? uri) =>
        uri?.IsAbsoluteUri == true &&
        string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null URI counts as inline, as does exactly about:blank in any casing.
    /// </summary>
    internal static bool IsInlineDocumentNavigation(Uri? uri) =>
        uri is null || (uri.IsAbsoluteUri && string.Equals(uri.AbsoluteUri, "about:blank", StringComparison.OrdinalIgnoreCase));

    internal static bool TryParse(Uri? uri, out CodeControlRequest? request, out string? error)
    {
        request = null;
        error = null;
        // A non-bridge URI returns false with error still null, which lets callers tell a foreign
        // navigation apart from a malformed bridge request.
        if (!IsBridgeNavigation(uri)) return false;
        try
        {
            var query = ParseQuery(uri!.Query);
            if (!query.TryGetValue("payload", out var encoded)) throw new FormatException("The bridge payload is missing.");
            if (encoded.Length > MaximumEncodedPayloadCharacters) throw new FormatException("The bridge payload is too large.");
            var bytes = DecodeBase64Url(encoded);
            if (bytes.Length > MaximumPayloadBytes) throw new FormatException("The bridge payload is too large.");
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new FormatException("The bridge payload must be an object.");
            var type = RequiredString(root, "type");
            var requestId = RequiredString(root, "requestId");
            if (requestId.Length > 64) throw new FormatException("The request ID is too long.");
            // Clone is required because the JsonDocument is disposed when this method ends. An
            // absent value leaves a default element whose ValueKind is Undefined.
            var value = root.TryGetProperty("value", out var valueElement) ? valueElement.Clone() : default;
            request = new CodeControlRequest(type, requestId, OptionalString(root, "name"), value, OptionalString(root, "phase"));
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            error = ex.Message;
            return false;
        }
    }

    internal static bool TryReadOverlaySize(JsonElement value, out int width, out int height)
    {
        width = 360;
        height = 0;
        // A bare number sets only the height and keeps the default width of 360, so 240 yields 360
        // by 240. Zero, or any value above 10000, fails.
        if (value.ValueKind == JsonValueKind.Number)
            return value.TryGetInt32(out height) && height is >= 1 and <= 10000;
        // The object form needs both fields to be integers in 1..10000. On failure the out values
        // may hold partly read numbers, so they are meaningful only when true is returned.
        return value.ValueKind == JsonValueKind.Object &&
            value.TryGetProperty("width", out var widthValue) && widthValue.ValueKind == JsonValueKind.Number && widthValue.TryGetInt32(out width) &&
            value.TryGetProperty("height", out var heightValue) && heightValue.ValueKind == JsonValueKind.Number && heightValue.TryGetInt32(out height) &&
            width is >= 1 and <= 10000 && height is >= 1 and <= 10000;
    }

    /// <summary>
    /// Whitespace-only strings count as missing, so the same FormatException is thrown for them as
    /// for an absent property.
    /// </summary>
    private static string RequiredString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!
            : throw new FormatException($"'{name}' must be a non-empty string.");

    private static string? OptionalString(JsonElement root, string name)
    {
        // An explicit JSON null is treated like an absent property.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.String) throw new FormatException($"'{name}' must be a string.");
        return value.GetString();
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var pairs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in query.TrimStart('?').Split('&'))
        {
            if (item.Length == 0) continue;
            var separator = item.IndexOf('=');
            var key = Uri.UnescapeDataString(separator < 0 ? item : item[..separator]);
            var value = Uri.UnescapeDataString(separator < 0 ? "" : item[(separator + 1)..]);
            // A repeated key keeps its last value, and a key without '=' maps to an empty string.
            // UnescapeDataString does not turn '+' into a space.
            pairs[key] = value;
        }
        return pairs;
    }

    private static byte[] DecodeBase64Url(string value)
    {
        value = value.Replace('-', '+').Replace('_', '/');
        // Base64url omits padding, so it is restored from the length: a 6-character payload gets
        // '==' to reach 8. A remainder of 1 cannot come from any byte count and is rejected.
        switch (value.Length % 4)
        {
            case 2: value += "=="; break;
            case 3: value += "="; break;
            case 1: throw new FormatException("The bridge payload is not valid base64url.");
        }
        try { return Convert.FromBase64String(value); }
        catch (FormatException) { throw new FormatException("The bridge payload is not valid base64url."); }
    }
}
