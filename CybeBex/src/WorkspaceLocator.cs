/*
 * Decides where the editable Raven workspace lives and classifies volumes as local, network, cloud
 * or unknown. Resolve picks a Raven folder under Documents when the caller reports Documents as
 * portable, otherwise a workspaces folder under the app-local path. GetPortability and
 * GetVolumeClass make that judgement from drive types and OneDrive roots on Windows and from
 * statfs mount flags on macOS. EnsureHintFolder and CreateEditableLink then create a .raven folder
 * and a symbolic link or .lnk shortcut to the workspace. Their short overloads swallow all
 * exceptions, while the overloads taking delegates let the file-system calls be supplied.
 */
using System.Runtime.InteropServices;

namespace CybeBex;

internal sealed record RavenWorkspaceLocation(string EditableRoot, bool UsesLocalFallback);

internal static class RavenWorkspaceLocator
{
    /// <summary>
    /// A set bit means GetMacPortability reports the volume as local.
    /// </summary>
    private const uint MacMountLocal = 0x00001000;
    /// <summary>
    /// Buffer size and byte offset used by TryGetMacFlags to read a 32-bit flags value from the
    /// statfs result.
    /// </summary>
    private const int MacStatFsBufferSize = 2168;
    private const int MacStatFsFlagsOffset = 64;

    /// <summary>
    /// statfs returns 0 on success and fills the caller's buffer.
    /// </summary>
    [DllImport("/usr/lib/libSystem.B.dylib", SetLastError = true)]
    private static extern int statfs(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        nint statfsBuffer);

    internal static RavenWorkspaceLocation Resolve(
        string? documentsPath, string appLocalPath, bool documentsPortable)
    {
    // The Documents folder is used only when it is portable and its path is known; otherwise
    // the workspace falls back to the app-local folder and UsesLocalFallback is
    // set.
    var useDocuments = documentsPortable &&
        !string.IsNullOrWhiteSpace(documentsPath);
    // For example, a portable "D:\Docs" gives D:\Docs\Raven; otherwise the result is
    // appLocalPath\workspaces. GetFullPath then resolves any relative result against the current
    // directory.
    var editableRoot = useDocuments
        ? Path.Combine(documentsPath!, "Raven")
        : Path.Combine(appLocalPath, "workspaces");
    return new RavenWorkspaceLocation(
        Path.GetFullPath(editableRoot), UsesLocalFallback: !useDocuments);
    }

    /// <summary>
    /// On Windows a path is portable only if it is outside OneDrive locations and its drive is not
    /// a network drive. On macOS it is portable unless statfs succeeds and the local-mount bit is
    /// clear. On any other OS it is always portable.
    /// </summary>
    internal static bool GetPortability(string path) =>
        FrameworkCompatibility.IsWindows
            ? !IsCloudPath(path, WindowsKnownCloudRoots()) &&
              GetPortability(
                path,
                p => new DriveInfo(p).DriveType)
            : !FrameworkCompatibility.IsMacOS || IsMacAccessible(path);

    internal static string GetVolumeClass(string path)
    {
    if (string.IsNullOrWhiteSpace(path)) return "missing";
    if (FrameworkCompatibility.IsWindows)
    {
        if (IsCloudPath(path, WindowsKnownCloudRoots())) return "cloud";
        // UNC-style prefixes are classed as network before any drive lookup is attempted.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) ||
            path.StartsWith("//", StringComparison.Ordinal))
            return "network";
        try
        {
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrWhiteSpace(root)) return "unknown";
            return new DriveInfo(root).DriveType switch
            {
                DriveType.Network => "network",
                DriveType.NoRootDirectory or
                    DriveType.Unknown => "unknown",
                _ => "local"
            };
        }
        catch
        {
            return "unknown";
        }
    }
    // Platforms other than Windows and macOS are always classed as "unknown".
    if (!FrameworkCompatibility.IsMacOS) return "unknown";
    // statfs needs an existing path, so the probe walks up to the nearest existing ancestor. For
    // example, /Volumes/X/new/a.3dm, where only /Volumes/X exists, probes /Volumes/X. Reaching the
    // root without a match gives "unknown".
    string? probe = path;
    while (!File.Exists(probe) && !Directory.Exists(probe))
    {
        var parent = Directory.GetParent(probe)?.FullName;
        if (string.IsNullOrWhiteSpace(parent) || parent == probe)
            return "unknown";
        probe = parent;
    }
    // Unlike GetPortability, a failed statfs here yields "unknown" rather than portable.
    if (!TryGetMacFlags(probe, out uint flags)) return "unknown";
    return GetMacPortability(flags)
        ? "local"
        : "network";
    }

    /// <summary>
    /// UNC-style paths are never portable. A drive-letter prefix is sliced directly, so "C:/x"
    /// gives root "C:/". An empty root or any exception counts as portable. For example, "Z:\proj"
    /// whose drive reports Network gives false.
    /// </summary>
    internal static bool GetPortability(
        string path, Func<string, DriveType> driveType)
    {
        if (path.StartsWith(@"\\", StringComparison.Ordinal) ||
            path.StartsWith("//", StringComparison.Ordinal))
            return false;
        try
        {
            var root =
                path.Length >= 3
                    && FrameworkCompatibility.IsAsciiLetter(path[0])
                    && path[1] == ':'
                    && (path[2] == '\\' || path[2] == '/')
                        ? path[..3]
                        : Path.GetPathRoot(path);
            return string.IsNullOrWhiteSpace(root) ||
                   driveType(root) != DriveType.Network;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Paths are normalized to trimmed backslash form. A known root matches only exactly or as a
    /// prefix followed by a backslash, so C:\OneDriveX does not fall under root C:\OneDrive.
    /// Independently of any roots, a component named OneDrive or starting with "OneDrive - " marks
    /// the path as cloud, ignoring case.
    /// </summary>
    internal static bool IsCloudPath(
        string path, IEnumerable<string> knownCloudRoots)
    {
    if (string.IsNullOrWhiteSpace(path)) return false;
    var normalized = NormalizeCloudPath(path);
        foreach (var root in knownCloudRoots)
            if (!string.IsNullOrWhiteSpace(root))
            {
                var cloudRoot = NormalizeCloudPath(root);
                if (string.Equals(normalized, cloudRoot, StringComparison.OrdinalIgnoreCase) ||
                    normalized.StartsWith(cloudRoot + @"\",
                        StringComparison.OrdinalIgnoreCase)) return true;
            }
        return normalized.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(static component =>
                string.Equals(component, "OneDrive", StringComparison.OrdinalIgnoreCase)
                || component.StartsWith(
                    "OneDrive - ", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Unset variables yield empty strings, which IsCloudPath skips.
    /// </summary>
    private static IEnumerable<string> WindowsKnownCloudRoots()
    {
        yield return Environment.GetEnvironmentVariable("OneDrive") ?? "";
        yield return Environment.GetEnvironmentVariable("OneDriveCommercial") ?? "";
        yield return Environment.GetEnvironmentVariable("OneDriveConsumer") ?? "";
    }

    /// <summary>
    /// For example, " C:/Users/a/OneDrive/ " becomes "C:\Users\a\OneDrive".
    /// </summary>
    private static string NormalizeCloudPath(string path) =>
        path.Trim().Replace('/', '\\').TrimEnd('\\');

    internal static bool GetMacPortability(uint flags) =>
        (flags & MacMountLocal) != 0;

    internal static void EnsureHintFolder(string path)
    {
        try
        {
            EnsureHintFolder(
                path,
                isWindows: FrameworkCompatibility.IsWindows,
                File.GetAttributes,
                File.SetAttributes);
        }
        catch
        {
        }
    }

    /// <summary>
    /// CreateDirectory succeeds when the folder already exists. On Windows the Hidden attribute is
    /// added only if missing, keeping the other attributes.
    /// </summary>
    internal static void EnsureHintFolder(
        string path,
        bool isWindows,
        Func<string, FileAttributes> getAttributes,
        Action<string, FileAttributes> setAttributes)
    {
        var hintPath = Path.Combine(path, ".raven");
        Directory.CreateDirectory(hintPath);
        if (!isWindows) return;
        FileAttributes attributes = getAttributes(hintPath);
        if ((attributes & FileAttributes.Hidden) == 0)
            setAttributes(hintPath, attributes | FileAttributes.Hidden);
    }

    /// <summary>
    /// A failed statfs is treated as accessible, so only a readable flags value with the local bit
    /// clear gives false.
    /// </summary>
    private static bool IsMacAccessible(string path)
    {
    return !TryGetMacFlags(path, out uint flags) || GetMacPortability(flags);
    }

    /// <summary>
    /// The buffer is allocated per call and freed in the finally block. flags stays 0 whenever
    /// false is returned.
    /// </summary>
    internal static bool TryGetMacFlags(string path, out uint flags)
    {
        flags = 0;
        nint buffer = Marshal.AllocHGlobal(MacStatFsBufferSize);
        try
        {
            if (statfs(path, buffer) != 0) return false;
            // unchecked keeps the bit pattern when the read int is negative.
            flags = unchecked((uint)Marshal.ReadInt32(
                buffer, MacStatFsFlagsOffset));
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// An empty parent does nothing, and exceptions from creating the link are swallowed.
    /// </summary>
    internal static void CreateEditableLink(
        string parent, string target, RavenWorkspaceLinkKind kind)
    {
        if (string.IsNullOrWhiteSpace(parent)) return;
        try
        {
            CreateEditableLink(
                parent, target, kind, CreateLink);
        }
        catch
        {
        }
    }

    /// <summary>
    /// "Raven" is preferred. If a reparse point there already resolves to the target, nothing is
    /// done. An empty ordinary directory is deleted and the name reused. A non-empty directory, a
    /// reparse point elsewhere or a file switches to "Raven Workspace". Shortcut kinds add ".lnk".
    /// For example, a non-empty Raven folder plus a shortcut gives "Raven Workspace.lnk". If the
    /// final path is taken, nothing is created.
    /// </summary>
    internal static void CreateEditableLink(
        string parent,
        string target,
        RavenWorkspaceLinkKind kind,
        Action<string, string, RavenWorkspaceLinkKind> createLink)
    {
        var path = Path.Combine(parent, "Raven");
        var name = "Raven";
        if (Directory.Exists(path))
        {
            var reparse =
                (File.GetAttributes(path) &
                 FileAttributes.ReparsePoint) != 0;
            if (reparse && LinkTargetsWorkspace(path, target))
                return;
            if (!reparse &&
                !Directory.EnumerateFileSystemEntries(path).Any())
                Directory.Delete(path);
            else name = "Raven Workspace";
        }
        else if (File.Exists(path))
        {
            name = "Raven Workspace";
        }
        var finalPath = Path.Combine(
            parent,
            kind == RavenWorkspaceLinkKind.SymbolicDirectory
                ? name : name + ".lnk");
        if (File.Exists(finalPath) || Directory.Exists(finalPath)) return;
        createLink(finalPath, target, kind);
    }

    /// <summary>
    /// A relative link target is resolved against the link's own directory before comparison.
    /// Comparison ignores case on Windows only, and any exception means no match.
    /// </summary>
    private static bool LinkTargetsWorkspace(string linkPath, string target)
    {
        try
        {
            var linkTarget = new DirectoryInfo(linkPath).LinkTarget;
            if (string.IsNullOrWhiteSpace(linkTarget)) return false;
            var resolved = Path.GetFullPath(Path.IsPathRooted(linkTarget)
                ? linkTarget
                : Path.Combine(
                    Path.GetDirectoryName(linkPath)!, linkTarget));
            var comparison = FrameworkCompatibility.IsWindows
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            return string.Equals(
                resolved, Path.GetFullPath(target), comparison);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Non-symbolic kinds create a shortcut through the late-bound WScript.Shell COM object,
    /// setting both TargetPath and WorkingDirectory to the target. A missing ProgID throws, and the
    /// finally block releases whichever COM objects were created even if a step fails.
    /// </summary>
    private static void CreateLink(
        string finalPath,
        string target,
        RavenWorkspaceLinkKind kind)
    {
    if (kind == RavenWorkspaceLinkKind.SymbolicDirectory)
    {
        Directory.CreateSymbolicLink(finalPath, target);
        return;
    }
    object? shell = null;
    object? shortcut = null;
    try
    {
        var shellType = Type.GetTypeFromProgID(
            "WScript.Shell", throwOnError: true)!;
        shell = Activator.CreateInstance(shellType);
        shortcut = shellType.InvokeMember(
            "CreateShortcut",
            System.Reflection.BindingFlags.InvokeMethod,
            null, shell, new object[] { finalPath });
        var shortcutType = shortcut!.GetType();
        shortcutType.InvokeMember(
            "TargetPath",
            System.Reflection.BindingFlags.SetProperty,
            null, shortcut, new object[] { target });
        shortcutType.InvokeMember(
            "WorkingDirectory",
            System.Reflection.BindingFlags.SetProperty,
            null, shortcut, new object[] { target });
        shortcutType.InvokeMember(
            "Description",
            System.Reflection.BindingFlags.SetProperty,
            null, shortcut, new object[] { "Raven editable workspace" });
        shortcutType.InvokeMember(
            "Save",
            System.Reflection.BindingFlags.InvokeMethod,
            null, shortcut, null);
    }
    finally
    {
        if (shortcut is not null && Marshal.IsComObject(shortcut))
            Marshal.FinalReleaseComObject(shortcut);
        if (shell is not null && Marshal.IsComObject(shell))
            Marshal.FinalReleaseComObject(shell);
    }
    }
}
