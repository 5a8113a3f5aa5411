using System.Collections.Generic;

namespace CybeBex;

internal sealed record RhinoHistoryNavigationRequest(
    string RunId, string System, string Action, Guid RequestId, string ChatCwd);

internal static class RhinoHistoryNavigation
{
    public static bool TryParse(Uri? uri, out RhinoHistoryNavigationRequest? request)
    {
        request = null;
        try
        {
            // Exactly three query keys are allowed, so an extra key rejects the URI. The request
            // value must be a Guid in "N" form (32 hex digits, no hyphens), chatCwd must be a
            // rooted path, and run must pass IsAsciiSafeComponent.
            if (uri is null || !string.Equals(uri.Scheme, "raven", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(uri.Host, "rhino", StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) ||
                !uri.IsDefaultPort || !TryParseQuery(uri.Query, out var query) || query.Count != 3 ||
                !query.TryGetValue("run", out var run) || !query.TryGetValue("request", out var requestText) ||
                !query.TryGetValue("chatCwd", out var workingDirectory) ||
                !Guid.TryParseExact(requestText, "N", out var requestId) ||
                string.IsNullOrWhiteSpace(workingDirectory) || !Path.IsPathRooted(workingDirectory) ||
                !IsAsciiSafeComponent(run)) return false;
            // The path is unescaped before splitting, so encoded slashes act as separators. Empty
            // segments are dropped, so /history//rhino/undo still yields three segments.
            var segments = Uri.UnescapeDataString(uri.AbsolutePath).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length != 3 || !string.Equals(segments[0], "history", StringComparison.Ordinal)) return false;
            var system = segments[1];
            if (system != "rhino" && system != "grasshopper") return false;
            var action = segments[2];
            if (action != "undo" && action != "redo" && action != "accept") return false;
            request = new RhinoHistoryNavigationRequest(run, system, action, requestId, workingDirectory);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Only the prefix is checked here; the system and action segments are not validated.
    /// </summary>
    public static bool IsHistoryNavigation(Uri? uri) =>
        uri is not null &&
        string.Equals(uri.Scheme, "raven", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(uri.Host, "rhino", StringComparison.OrdinalIgnoreCase) &&
        uri.AbsolutePath.StartsWith("/history/", StringComparison.Ordinal);

    /// <summary>
    /// A malformed query, a missing request key or a non-"N" Guid returns false, with requestId
    /// left as Guid.Empty.
    /// </summary>
    public static bool TryGetRequestId(Uri? uri, out Guid requestId)
    {
        requestId = Guid.Empty;
        return IsHistoryNavigation(uri) && TryParseQuery(uri!.Query, out var query) &&
               query.TryGetValue("request", out var text) &&
               Guid.TryParseExact(text, "N", out requestId);
    }

    /// <summary>
    /// Values over 128 characters are rejected. Besides
    /// FrameworkCompatibility.IsAsciiLetterOrDigit, only hyphen, dot and underscore are allowed.
    /// </summary>
    internal static bool IsAsciiSafeComponent(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 128 &&
        value.All(character => FrameworkCompatibility.IsAsciiLetterOrDigit(character) ||
            character is '-' or '.' or '_');

    /// <summary>
    /// An empty query succeeds with no keys. Keys and values are unescaped only after splitting, so
    /// an encoded &amp; or = inside a value does not split it. A pair without '=', an empty key, or
    /// a false result from FrameworkCompatibility.add_new fails the whole parse.
    /// </summary>
    private static bool TryParseQuery(string query, out Dictionary<string, string> values)
    {
        values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(query)) return true;
        foreach (var pair in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // The limit of 2 keeps later '=' characters in the value; for example, a=b=c gives key
            // a and value b=c.
            var parts = pair.Split(new[] { '=' }, 2);
            if (parts.Length != 2) return false;
            var key = Uri.UnescapeDataString(parts[0]);
            var value = Uri.UnescapeDataString(parts[1]);
            if (string.IsNullOrEmpty(key) ||
                !FrameworkCompatibility.add_new(values, key, value)) return false;
        }
        return true;
    }
}
