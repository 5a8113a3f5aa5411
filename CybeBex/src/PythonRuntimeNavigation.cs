using System;

namespace CybeBex
{
    internal static class PythonRuntimeNavigation
    {
        public static bool IsPythonNavigation(Uri uri) => uri != null
            && string.Equals(uri.Scheme, "raven", StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, "python", StringComparison.OrdinalIgnoreCase);

        public static bool TryParseSelection(Uri uri, out Guid requestId)
        {
            requestId = Guid.Empty;
            if (!IsPythonNavigation(uri)
                || !string.Equals(uri.AbsolutePath, "/select", StringComparison.Ordinal)
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Fragment)
                || !uri.IsDefaultPort)
            {
                return false;
            }
            var query = uri.Query;
            const string prefix = "?request=";
            // "?request=<32 hex digits>" passes, but any extra parameter such as "&x=1", or a
            // different first name, rejects the URI.
            if (!query.StartsWith(prefix, StringComparison.Ordinal) || query.IndexOf('&') >= 0)
            {
                return false;
            }
            // Format "N" requires 32 hex digits without hyphens or braces. On failure requestId is
            // left as Guid.Empty.
            return Guid.TryParseExact(Uri.UnescapeDataString(query.Substring(prefix.Length)), "N", out requestId);
        }

        public static bool TryGetRequestId(Uri uri, out Guid requestId)
        {
            requestId = Guid.Empty;
            if (!IsPythonNavigation(uri))
            {
                return false;
            }
            foreach (var item in uri.Query.TrimStart('?').Split('&'))
            {
                // Splits on the first "=" only, so a value containing "=" stays intact and simply
                // fails to parse.
                var parts = item.Split(new[] { '=' }, 2);
                // A request entry that fails to parse does not stop the scan, so a later valid one
                // still wins. If none parses, false is returned with requestId Guid.Empty.
                if (parts.Length == 2 && string.Equals(parts[0], "request", StringComparison.Ordinal)
                    && Guid.TryParseExact(Uri.UnescapeDataString(parts[1]), "N", out requestId))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
