using System;
using System.Collections.Generic;
using System.IO;

namespace CybeBex
{
    internal static class ImageNavigationProtocol
    {
        public static bool IsImage(Uri uri) => uri?.Scheme == "raven" && uri.Host == "image";

        public static ImageNavigation Parse(Uri uri)
        {
            if (!IsImage(uri) || uri.AbsoluteUri.Length > 40960 || uri.UserInfo != "" || uri.Fragment != "" || !uri.IsDefaultPort)
                throw new InvalidDataException("Invalid image request.");
            var query = new Dictionary<string, string>();
            foreach (var part in uri.Query.TrimStart('?').Split('&'))
            {
                var kv = part.Split(new[] { '=' }, 2);
                // Every part must be key=value with one of four known keys and no repeats, so an
                // empty query also fails here.
                if (kv.Length != 2 || query.ContainsKey(kv[0]) || kv[0] is not ("request" or "chat" or "file" or "drawing")) throw new InvalidDataException("Invalid image request.");
                // Plus signs become spaces before unescaping, so a literal plus must arrive as
                // %2B.
                query.Add(kv[0], Uri.UnescapeDataString(kv[1].Replace("+", " ")));
            }
            if (!query.TryGetValue("request", out var requestText) || !Guid.TryParseExact(requestText, "N", out var request)) throw new InvalidDataException("Invalid image request identifier.");
            var action = uri.AbsolutePath.TrimStart('/');
            query.TryGetValue("chat", out var chat); query.TryGetValue("file", out var file); query.TryGetValue("drawing", out var drawing);
            // Chat must be a rooted path. Edit requires a file, capture and cancel carry neither
            // file nor drawing, and any drawing must be a 32-hex-digit Guid.
            if (string.IsNullOrWhiteSpace(chat) || !Path.IsPathRooted(chat) || action is not ("capture" or "edit" or "cancel") || (action == "edit" && string.IsNullOrEmpty(file)) || (action != "edit" && (file != null || drawing != null)) || (drawing != null && !Guid.TryParseExact(drawing, "N", out _))) throw new InvalidDataException("Invalid image action.");
            return new ImageNavigation(request, action, chat, file, drawing);
        }
    }
    internal sealed record ImageNavigation(Guid RequestId, string Action, string ChatCwd, string File, string Drawing);
}
