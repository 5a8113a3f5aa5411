/*
 * Turns named interface sources stored in the Rhino document, plus a state dictionary, into one
 * self-contained HTML page. LoadSources reads the sources, and Build checks them again, together
 * with the state, against byte limits before anything is assembled. The page carries the sources,
 * state and flags as a JSON bootstrap object. Its CSS and JavaScript are inlined from embedded
 * assembly resources, and its content policy allows no network connections.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Rhino;

namespace CybeBex.LiveScript;

internal sealed record CodeControlGroup(string Id, string Title, IReadOnlyList<string> Parameters);

internal static class CodeControlDocument
{
    /// <summary>
    /// Both limits are counted in UTF-8 bytes, not characters. The source limit applies to the sum
    /// over all entries, while the state limit applies to a single serialized state.
    /// </summary>
    internal const int MaximumSourceBytes = 1024 * 1024;
    internal const int MaximumStateBytes = 1024 * 1024;

    private const string CssResource = "CybeBex.Resources.CodeControlDefaultCss";
    private const string HostCssResource = "CybeBex.Resources.CodeControlHostCss";
    private const string ReactResource = "CybeBex.Resources.CodeControlReactJs";
    private const string RuntimeResource = "CybeBex.Resources.CodeControlRuntimeJs";

    internal static IReadOnlyDictionary<string, string> LoadSources(RhinoDoc document)
    {
        if (document is null) throw new ArgumentNullException(nameof(document));
        // Only entries whose name starts with this prefix are interface sources, and the rest of
        // the name becomes the key, so 'parameter-ui:slider' is stored under 'slider'. A name that
        // is exactly the prefix yields an empty key, which ValidateSources rejects.
        var prefix = "parameter-ui:";
        // A missing value becomes an empty string, so ValidateSources reports it as empty instead
        // of a null being stored.
        var sources = document.Strings.GetEntryNames("Raven.LiveScripts")
            .Where(name => name.StartsWith(prefix, StringComparison.Ordinal))
            .ToDictionary(name => name[prefix.Length..], name => document.Strings.GetValue("Raven.LiveScripts", name) ?? "", StringComparer.Ordinal);
        ValidateSources(sources);
        return sources;
    }

    internal static void ValidateSources(IReadOnlyDictionary<string, string> sources)
    {
        if (sources is null) throw new ArgumentNullException(nameof(sources));
        var total = 0;
        foreach (var pair in sources)
        {
            if (string.IsNullOrWhiteSpace(pair.Key)) throw new ArgumentException("A parameter UI name cannot be empty.", nameof(sources));
            if (string.IsNullOrWhiteSpace(pair.Value)) throw new ArgumentException($"Parameter UI '{pair.Key}' is empty.", nameof(sources));
            // The running total adds the key and value bytes of every entry, so the check fails on
            // the first entry that pushes the sum past the limit. For example, a one-byte key with
            // a two-byte 'é' value adds 3. An empty dictionary passes.
            total += Encoding.UTF8.GetByteCount(pair.Key) + Encoding.UTF8.GetByteCount(pair.Value);
            if (total > MaximumSourceBytes) throw new ArgumentException("Code Control interface source exceeds the 1 MB limit.", nameof(sources));
        }
    }

    internal static string Build(
        IReadOnlyDictionary<string, string> sources,
        IReadOnlyDictionary<string, object?> state,
        bool recovery,
        bool selectionOverlay = false,
        IReadOnlyList<CodeControlGroup>? groups = null)
    {
        ValidateSources(sources);
        // This call is made only for its size check. The JSON it returns is discarded, and the
        // state is serialized again below as part of the bootstrap.
        SerializeState(state);
        // The object is serialized twice: the inner call yields JSON text, and the outer call
        // wraps that text as an escaped JSON string literal, which JSON.parse in the page turns
        // back into an object.
        var bootstrap = JsonSerializer.Serialize(JsonSerializer.Serialize(new
        {
            sources,
            state,
            recovery,
            selectionOverlay,
            groups,
            hostStyles = Resource(HostCssResource),
        }, LiveScriptJson.Options), LiveScriptJson.Options);
        // The content policy allows inline and eval'd scripts and inline styles, takes images from
        // data or blob URLs and fonts from data URLs, and blocks network connections. The
        // bootstrap script runs before the React and runtime scripts, so
        // window.__RAVEN_BOOTSTRAP__ exists when they start.
        return "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; script-src 'unsafe-inline' 'unsafe-eval'; style-src 'unsafe-inline'; img-src data: blob:; font-src data:; connect-src 'none'\"><style>" + Resource(CssResource) + "</style></head><body><div id=\"raven-host\"><main id=\"raven-page\" slot=\"controls\"></main></div><script>window.__RAVEN_BOOTSTRAP__=JSON.parse(" + bootstrap + ");</script><script>" + Resource(ReactResource) + "</script><script>" + Resource(RuntimeResource) + "</script></body></html>";
    }

    internal static string SerializeState(IReadOnlyDictionary<string, object?> state)
    {
        var json = JsonSerializer.Serialize(state, LiveScriptJson.Options);
        ValidateBrowserMessage(json);
        return json;
    }

    internal static void ValidateBrowserMessage(string json)
    {
        if (Encoding.UTF8.GetByteCount(json) > MaximumStateBytes)
            throw new ArgumentException("Code Control state exceeds the 1 MB browser message limit.", nameof(json));
    }

    private static string Resource(string name)
    {
        // This throws InvalidOperationException when the named resource is not embedded in this
        // assembly. The text is read whole as UTF-8.
        using var stream = typeof(CodeControlDocument).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Missing embedded Code Control resource '{name}'.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
