/*
 * Refusal exception carrying a message, details that are never null, and an optional preview
 * canvas; deriving from FormatException lets FormatException handlers catch it.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Raven.Core.Services
{
    internal sealed class RavenCleanupRefusal : FormatException
    {
        internal JObject Details { get; }
        internal JObject PreviewCanvas { get; }
        internal RavenCleanupRefusal(string message, JObject details = null, JObject previewCanvas = null) : base(message)
        {
            Details = details ?? new JObject();
            PreviewCanvas = previewCanvas;
        }
    }
}
