/*
 * Decodes one base64 request from the pipe, checks its token, and builds a validated
 * RavenNativeRequest; any bad field throws instead of returning a partial request.
 * RavenOwnedCleanup deletes a fixed set of runtime folders under a data root. It deletes only
 * those that resolve to direct children of that root, and it removes a linked folder without
 * walking into its target.
 */
namespace CybeBex;

using System.Text.Json;

using Rhino;
using Rhino.FileIO;

/// <summary>One authenticated native-control request.</summary>
public sealed record RavenNativeRequest(
    string RequestId,
    uint DocumentSerial,
    string ChatCwd,
    string Operation,
    JsonElement Args,
    int TimeoutMs);

/// <summary>Pipe protocol parsing.</summary>
public static class RavenNativeProtocol
{
    /// <summary>
    /// Validation throws InvalidDataException for shape problems and UnauthorizedAccessException
    /// for a token mismatch; JSON that does not parse fails in JsonDocument.Parse.
    /// </summary>
    public static RavenNativeRequest ParseRequest(string encoded, string expectedToken)
    {
        // Checks the encoded text against a 16 MiB cap before decoding.
        if (string.IsNullOrEmpty(encoded) || encoded.Length > 16 * 1024 * 1024)
        {
            throw new InvalidDataException("Malformed native request.");
        }
        byte[] raw;
        try
        {
            raw = Convert.FromBase64String(encoded);
        }
        catch (FormatException)
        {
            throw new InvalidDataException("Malformed native request.");
        }

        using var document = JsonDocument.Parse(raw);
        var root = document.RootElement;
        var token = root.TryGetProperty("token", out var tokenValue) ? tokenValue.GetString() : null;
        // An empty expected token rejects every request. The tokens are compared as UTF-8 bytes
        // through FrameworkCompatibility.secure_equals, and a missing token is compared as "".
        if (string.IsNullOrEmpty(expectedToken) ||
            !FrameworkCompatibility.secure_equals(System.Text.Encoding.UTF8.GetBytes(token ?? ""),
                System.Text.Encoding.UTF8.GetBytes(expectedToken)))
        {
            throw new UnauthorizedAccessException("Invalid native control token.");
        }

        var requestId = root.TryGetProperty("requestId", out var requestElement)
            ? requestElement.GetString()
            : null;
        // requestId must be a non-blank string of at most 128 characters.
        if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128)
        {
            throw new InvalidDataException("requestId is required.");
        }

        // documentSerial must fit in UInt32 and be non-zero.
        if (!root.TryGetProperty("documentSerial", out var serialElement) ||
            !serialElement.TryGetUInt32(out var serial) || serial == 0)
        {
            throw new InvalidDataException("A positive documentSerial is required.");
        }

        var chatCwd = root.TryGetProperty("chatCwd", out var cwdValue) ? cwdValue.GetString() : null;
        if (string.IsNullOrWhiteSpace(chatCwd) || chatCwd.Length > 32768)
        {
            throw new InvalidDataException("chatCwd is required.");
        }
        var operation = root.TryGetProperty("operation", out var opValue)
            ? opValue.GetString()
            : null;
        if (string.IsNullOrWhiteSpace(operation))
        {
            throw new InvalidDataException("operation is required.");
        }
        // Clone keeps args usable after the using-scoped JsonDocument is disposed. A missing args
        // property gives the default element, whose kind is Undefined.
        var args = root.TryGetProperty("args", out var argsElement)
            ? argsElement.Clone()
            : default;
        // Only an object or an absent value is allowed, so arrays, strings and null are rejected.
        if (args.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Object))
        {
            throw new InvalidDataException("args must be a JSON object.");
        }
        if (!root.TryGetProperty("timeoutMs", out var timeoutElement) ||
            !timeoutElement.TryGetInt32(out var timeout) || timeout <= 0)
        {
            throw new InvalidDataException("A positive timeoutMs is required.");
        }

        return new RavenNativeRequest(requestId, serial, chatCwd, operation, args, timeout);
    }
}

/// <summary>Operation-filtered deletion of dependency-free generated daemon state.</summary>
public static class RavenOwnedCleanup
{
    /// <summary>
    /// Only these names are ever deleted, each joined directly to the data root.
    /// </summary>
    private static readonly string[] RuntimeDirectoryNames = ["runtime", "node-runtime", "cache", "tmp"];

    /// <summary>
    /// Returns the full paths of folders actually deleted; missing folders are skipped, so an empty
    /// root gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> RemoveRuntimeArtifacts(string dataRoot)
    {
        var removed = new List<string>();
        var root = Path.GetFullPath(dataRoot);
        foreach (var name in RuntimeDirectoryNames)
        {
            var target = Path.GetFullPath(Path.Combine(root, name));
            if (!Directory.Exists(target) || !IsDirectChild(root, target))
            {
                continue;
            }
            DeleteOwnedTree(target);
            removed.Add(target);
        }
        return removed;
    }

    /// <summary>
    /// Compares the parent's full path to the root, ignoring case only on Windows.
    /// </summary>
    private static bool IsDirectChild(string root, string target)
    {
        return string.Equals(Directory.GetParent(target)?.FullName, root,
            FrameworkCompatibility.IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    private static void DeleteOwnedTree(string path)
    {
        // A reparse point is deleted non-recursively, so deletion never descends into the link's
        // target.
        var isLink = (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        Directory.Delete(path, recursive: !isLink);
    }
}
