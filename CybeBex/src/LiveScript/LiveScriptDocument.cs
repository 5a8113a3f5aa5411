/*
 * Builds the self-contained HTML page that shows Live Script parameter interfaces, and reads those
 * interface sources from the Rhino document's string table. Create first checks the sources and
 * state against their 1 MB byte limits. It then embeds them, the group layout and the host theme
 * as bootstrap JSON, with stylesheets and scripts read from embedded assembly resources. Migrate
 * rewrites stored entries through LiveScriptStore so they read back in the current form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Rhino;

namespace CybeBex.LiveScript
{
    internal static class LiveScriptDocument
    {
        internal const int MaximumSourceBytes = 1_048_576;
        internal const int MaximumStateBytes = 1_048_576;
        private const string CssResource = "CybeBex.Resources.LiveScriptDefaultCss";
        private const string HostCssResource = "CybeBex.Resources.LiveScriptHostCss";
        private const string ReactResource = "CybeBex.Resources.LiveScriptReactJs";
        private const string RuntimeResource = "CybeBex.Resources.LiveScriptRuntimeJs";
        /// <summary>
        /// Copies the shared Live Script JSON options and caps nesting at 128 levels for page data.
        /// </summary>
        internal static readonly JsonSerializerOptions PageJson = new(LiveScriptJson.Options) { MaxDepth = 128 };

        internal static IReadOnlyDictionary<string, string> Sources(RhinoDoc document)
        {
            if (document is null) throw new ArgumentNullException(nameof(document));
            // Each dictionary key is the entry name with "parameter-ui:" removed. A missing value
            // becomes "", which Validate then rejects as empty.
            var sources = document.Strings.GetEntryNames("Raven.LiveScripts")
                .Where(key => key.StartsWith("parameter-ui:", StringComparison.Ordinal))
                .ToDictionary(key => key["parameter-ui:".Length..], key => document.Strings.GetValue("Raven.LiveScripts", key) ?? "", StringComparer.Ordinal);
            Validate(sources);
            return sources;
        }

        internal static void Validate(IReadOnlyDictionary<string, string> sources)
        {
            if (sources is null) throw new ArgumentNullException(nameof(sources));
            var bytes = 0;
            foreach (var pair in sources)
            {
                if (string.IsNullOrWhiteSpace(pair.Key)) throw new ArgumentException("A parameter UI name cannot be empty.", nameof(sources));
                if (string.IsNullOrWhiteSpace(pair.Value)) throw new ArgumentException($"Parameter UI '{pair.Key}' is empty.", nameof(sources));
                // The count is a running total over all pairs, with names included. The limit is
                // therefore 1,048,576 UTF-8 bytes for the whole set, not for each interface.
                bytes += Encoding.UTF8.GetByteCount(pair.Key) + Encoding.UTF8.GetByteCount(pair.Value);
                if (bytes > MaximumSourceBytes) throw new ArgumentException("Live Script interface source exceeds the 1 MB limit.", nameof(sources));
            }
        }

        internal static string Create(
            IReadOnlyDictionary<string, string> sources, IReadOnlyDictionary<string, object?> state, bool readOnly,
            bool presentation = false, IReadOnlyList<LiveScriptGroup>? groups = null)
        {
            Validate(sources);
            // Called only for its size check; the state is serialized again inside the bootstrap
            // object.
            State(state);
            // Serialized twice: the inner call produces JSON text, and the outer call turns that
            // text into a JavaScript string literal that the page passes to JSON.parse.
            var boot = JsonSerializer.Serialize(JsonSerializer.Serialize(new { sources, state, readOnly, presentation, groups, theme = ReadResource(HostCssResource) }, PageJson), PageJson);
            // The Content-Security-Policy allows inline scripts and styles and data/blob images
            // and fonts, and it blocks all network connections. The bootstrap script must come
            // before the React and runtime scripts so window.__RAVEN_BOOTSTRAP__ is set when they
            // run.
            return $"<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; script-src 'unsafe-inline' 'unsafe-eval'; style-src 'unsafe-inline'; img-src data: blob:; font-src data:; connect-src 'none'\"><style>{ReadResource(CssResource)}</style></head><body><div id=\"raven-host\"><main id=\"raven-page\" slot=\"controls\"></main></div><script>window.__RAVEN_BOOTSTRAP__=JSON.parse({boot});</script><script>{ReadResource(ReactResource)}</script><script>{ReadResource(RuntimeResource)}</script></body></html>";
        }

        /// <summary>
        /// Rewrites the stored node and parameter entries in the form this version writes (load, then
        /// LiveScriptStore.Entries), so entries saved in an older form read back the same way. Only
        /// entries whose text differs are written.
        /// </summary>
        internal static void Migrate(RhinoDoc document)
        {
            foreach (var entry in LiveScriptStore.Entries(LiveScriptStore.Load(document)))
                if (document.Strings.GetValue(LiveScriptStore.DocumentSection, entry.Key) != entry.Value)
                    document.Strings.SetString(LiveScriptStore.DocumentSection, entry.Key, entry.Value);
        }

        /// <summary>
        /// Returns the serialized state only if it fits the limit; otherwise ValidateState throws
        /// ArgumentException.
        /// </summary>
        internal static string State(IReadOnlyDictionary<string, object?> state)
        {
            var json = JsonSerializer.Serialize(state, PageJson);
            ValidateState(json);
            return json;
        }

        internal static void ValidateState(string json)
        {
            if (Encoding.UTF8.GetByteCount(json) > MaximumStateBytes) throw new ArgumentException("Live Script state exceeds the 1 MB browser message limit.", nameof(json));
        }
        private static string ReadResource(string resource)
        {
            // Throws if the named resource is not embedded in this assembly.
            using var stream = typeof(LiveScriptDocument).Assembly.GetManifestResourceStream(resource) ?? throw new InvalidOperationException($"Missing embedded Live Script resource '{resource}'.");
            // The true flag lets the reader detect encoding from a byte-order mark and skip it, so
            // the mark is not copied into the page.
            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Names a titled group of parameter names that Create passes to the page inside the bootstrap
    /// data.
    /// </summary>
    internal sealed record LiveScriptGroup(string Id, string Title, IReadOnlyList<string> Parameters);
}
