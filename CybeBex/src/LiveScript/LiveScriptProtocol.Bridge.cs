/*
 * Turns bridge URLs with a fixed scheme and host into typed requests. TryParse checks the URL and
 * takes the payload query parameter. It then base64url-decodes the payload, with size limits
 * before and after decoding, and reads a JSON object into a LiveScriptRequest. Format and JSON
 * failures come back as an error message rather than an exception. TryReadSize separately
 * validates a size value taken from a request.
 */
using System.Text;
using System.Text.Json;

namespace CybeBex.LiveScript;

internal sealed record LiveScriptRequest(
  string Type,
  string RequestId,
  string Name,
  JsonElement Value,
  string Phase);

internal static class LiveScriptProtocol {
  internal const string Scheme = "raven-live-script";
  internal const string Host = "bridge";
  /// <summary>
  /// Ordinal comparison, so phase names match only in exact case.
  /// </summary>
  internal static readonly HashSet<string> InteractionPhases = new(StringComparer.Ordinal) {
    "begin", "update", "commit", "cancel"
  };
  internal const int MaximumPayloadBytes = 64 * 1024;
  /// <summary>
  /// Base64 expands data by 4/3, and the extra 4 allows for padding and rounding: 65536 * 4 / 3 + 4
  /// = 87385 characters.
  /// </summary>
  private const int MaximumEncodedPayloadCharacters = MaximumPayloadBytes * 4 / 3 + 4;

  internal static bool IsBridgeUrl(Uri? source) =>
    source?.IsAbsoluteUri == true &&
    string.Equals(source.Scheme, Scheme, StringComparison.OrdinalIgnoreCase) &&
    string.Equals(source.Host, Host, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// True only when there is no URL or it is exactly about:blank, compared without regard to case.
  /// </summary>
  internal static bool IsNavigable(Uri? source) =>
    source is null ||
    source.IsAbsoluteUri && string.Equals(source.AbsoluteUri, "about:blank",
      StringComparison.OrdinalIgnoreCase);

  internal static bool TryParse(Uri? source, out LiveScriptRequest? request,
      out string? error) {
    request = null;
    error = null;
    if (!IsBridgeUrl(source)) return false;

    try {
      var query = ParseQuery(source!.Query);
      if (!query.TryGetValue("payload", out var encoded))
        throw new FormatException("The bridge payload is missing.");
      // Rejects an oversized string cheaply before decoding; the byte check after decoding
      // enforces the exact limit.
      if (encoded.Length > MaximumEncodedPayloadCharacters)
        throw new FormatException("The bridge payload is too large.");

      var payload = DecodeBase64Url(encoded);
      if (payload.Length > MaximumPayloadBytes)
        throw new FormatException("The bridge payload is too large.");

      using var document = JsonDocument.Parse(payload);
      var root = document.RootElement;
      if (root.ValueKind != JsonValueKind.Object)
        throw new FormatException("The bridge payload must be an object.");

      var type = RequireString(root, "type");
      var requestId = RequireString(root, "requestId");
      if (requestId.Length > 64)
        throw new FormatException("The request ID is too long.");
      var name = OptionalString(root, "name");
      var phase = OptionalString(root, "phase");
      // Clone detaches the value from the document, which is disposed when the method returns; a
      // missing value leaves the default element, whose ValueKind is Undefined.
      var value = root.TryGetProperty("value", out var valueElement)
        ? valueElement.Clone()
        : default;
      // Name and phase are null here when they are absent or JSON null.
      request = new LiveScriptRequest(type, requestId, name!, value, phase!);
      return true;
    } catch (Exception ex) when (
        ex is FormatException or JsonException) {
      error = ex.Message;
      return false;
    }
  }

  /// <summary>
  /// A bare number is read as the height, with the width left at 360, so 250 gives 360 by 250. An
  /// object needs integer width and height, each from 1 to 10000. On failure, the out values may be
  /// partly set.
  /// </summary>
  internal static bool TryReadSize(JsonElement value, out int width, out int height) {
    width = 360;
    height = 0;
    if (value.ValueKind == JsonValueKind.Number)
      return value.TryGetInt32(out height) && height is >= 1 and <= 10000;
    return value.ValueKind == JsonValueKind.Object &&
      value.TryGetProperty("width", out var widthElement) &&
      widthElement.ValueKind == JsonValueKind.Number &&
      widthElement.TryGetInt32(out width) &&
      value.TryGetProperty("height", out var heightElement) &&
      heightElement.ValueKind == JsonValueKind.Number &&
      heightElement.TryGetInt32(out height) &&
      width is >= 1 and <= 10000 &&
      height is >= 1 and <= 10000;
  }

  private static string RequireString(JsonElement root, string name) {
    // Missing, non-string, empty or whitespace-only values all fail.
    if (!root.TryGetProperty(name, out var value) ||
        value.ValueKind != JsonValueKind.String ||
        string.IsNullOrWhiteSpace(value.GetString()))
      throw new FormatException($"'{name}' must be a non-empty string.");
    return value.GetString()!;
  }

  private static string? OptionalString(JsonElement root, string name) {
    // Absent and JSON null both give null, while any other non-string kind throws.
    if (!root.TryGetProperty(name, out var value) ||
        value.ValueKind == JsonValueKind.Null) return null;
    if (value.ValueKind != JsonValueKind.String)
      throw new FormatException($"'{name}' must be a string.");
    return value.GetString();
  }

  private static Dictionary<string, string> ParseQuery(string query) {
    var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
    // The key ends at the first '=', and a pair with no '=' gets an empty value. A repeated key
    // keeps its last value, so "?a=1&a=2" gives a=2. UnescapeDataString leaves '+' as '+'.
    foreach (var pair in query.TrimStart('?').Split('&')) {
      if (pair.Length == 0) continue;
      var separator = pair.IndexOf('=');
      var key = Uri.UnescapeDataString(separator < 0 ? pair : pair[..separator]);
      var rawValue = separator < 0 ? "" : pair[(separator + 1)..];
      parameters[key] = Uri.UnescapeDataString(rawValue);
    }
    return parameters;
  }

  private static byte[] DecodeBase64Url(string value) {
    // Maps the URL-safe alphabet back to standard base64, then pads to a multiple of 4: a length
    // of 6 gets "==" to reach 8. A remainder of 1 can never be valid base64.
    var base64 = value.Replace('-', '+').Replace('_', '/');
    var remainder = base64.Length % 4;
    switch (remainder) {
      case 0:
        break;
      case 2:
        base64 += "==";
        break;
      case 3:
        base64 += "=";
        break;
      default:
        throw new FormatException("The bridge payload is not valid base64url.");
    }
    try {
      return Convert.FromBase64String(base64);
    } catch (FormatException) {
      throw new FormatException("The bridge payload is not valid base64url.");
    }
  }
}
