using System;

namespace CybeBex
{
    internal static class FolderReferenceNavigation
    {
        public static bool IsFolderNavigation(Uri uri)
        {
            return uri != null &&
                string.Equals(uri.Scheme, "raven", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(uri.Host, "folder", StringComparison.OrdinalIgnoreCase);
        }

        public static bool TryParseSelection(Uri uri, out Guid requestId)
        {
            requestId = Guid.Empty;
            // Only the exact path /select passes; any user info, fragment or explicit non-default
            // port rejects the link.
            if (!IsFolderNavigation(uri) || !string.Equals(uri.AbsolutePath, "/select", StringComparison.Ordinal) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) || !uri.IsDefaultPort)
                return false;
            var query = uri.Query;
            // The query must be a single request parameter, so any '&' fails, and Substring(9)
            // skips the nine characters of "?request=".
            if (!query.StartsWith("?request=", StringComparison.Ordinal) || query.IndexOf('&') >= 0)
                return false;
            return Guid.TryParseExact(Uri.UnescapeDataString(query.Substring(9)), "N", out requestId);
        }

        public static bool TryGetRequestId(Uri uri, out Guid requestId)
        {
            requestId = Guid.Empty;
            if (!IsFolderNavigation(uri))
                return false;
            // Any path and extra parameters are tolerated, and the first request value that
            // unescapes to a 32-hex-digit Guid wins.
            foreach (var parameter in uri.Query.TrimStart('?').Split('&'))
            {
                var parts = parameter.Split(new[] { '=' }, 2);
                if (parts.Length == 2 && string.Equals(parts[0], "request", StringComparison.Ordinal) && Guid.TryParseExact(Uri.UnescapeDataString(parts[1]), "N", out requestId))
                    return true;
            }
            return false;
        }
    }
}
