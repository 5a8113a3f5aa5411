/*
 * Loads a platform-specific native library from this assembly's directory and exposes Rhino undo
 * and redo history through its C exports. The static constructor resolves the exports once. A load
 * failure is kept as a message instead of being thrown, so each public method falls back to a
 * no-op or a false result. InitializeAtStartup reports unavailability, and Calibrate forwards an
 * expected description to an optional export. TryRead uses Snapshot to fix a record count, then
 * reads each description by first asking for its size and then filling a buffer.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace CybeBex;

/// <summary>Calibrates and inspects the Raven-owned Rhino document history.</summary>
public static class RhinoHistory
{
    /// <summary>
    /// As used below, the nint and capacity pairs receive UTF-8 bytes into a caller-allocated
    /// buffer. A call with a zero pointer and zero capacity returns the byte count needed.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int AvailableDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SnapshotDelegate(uint documentSerial, int redo);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DescriptionDelegate(int index, nint output, int capacity);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CalibrateDelegate(uint documentSerial, uint undoSerial, string expectedUtf8);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int TextDelegate(nint output, int capacity);

    private static readonly AvailableDelegate? Available;
    private static readonly SnapshotDelegate? Snapshot;
    private static readonly TextDelegate? InitializationError;
    private static readonly DescriptionDelegate? Description;
    private static readonly CalibrateDelegate? CalibrateNative;
    /// <summary>
    /// GetExport throws for a missing required export. Exports resolved before the failure stay
    /// set, later ones stay null, and this field holds the exception message.
    /// </summary>
    private static readonly string? LoadError;

    static RhinoHistory()
    {
        try
        {
            // A null directory name falls back to an empty string, which leaves just the library
            // file name as the path.
            var path = Path.Combine(Path.GetDirectoryName(typeof(RhinoHistory).Assembly.Location) ?? "", NativeLibraryName());
            var module = NativeLibraryCompat.LoadLibrary(path);
            Available = GetExport<AvailableDelegate>(module, "raven_rhino_history_available");
            Snapshot = GetExport<SnapshotDelegate>(module, "raven_rhino_history_snapshot");
            InitializationError = GetExport<TextDelegate>(module, "raven_rhino_history_initialization_error");
            Description = GetExport<DescriptionDelegate>(module, "raven_rhino_history_description");
            // Calibration is optional: TryGetExport leaves CalibrateNative null without raising,
            // unlike the required exports above.
            if (NativeLibraryCompat.TryGetExport(module, "raven_rhino_history_calibrate", out var calibrate) &&
                calibrate != 0)
            {
                CalibrateNative = Marshal.GetDelegateForFunctionPointer<CalibrateDelegate>(calibrate);
            }
        }
        catch (Exception exception) { LoadError = exception.Message; }
    }

    /// <summary>
    /// The throw on other platforms lands in the static constructor's catch, so its message becomes
    /// LoadError.
    /// </summary>
    private static string NativeLibraryName() =>
        FrameworkCompatibility.IsWindows ? "raven_rhino_history.dll" :
        FrameworkCompatibility.IsMacOS ? "libraven_rhino_history.dylib" :
        RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "libraven_rhino_history.so" :
        throw new PlatformNotSupportedException("Native Rhino history is unavailable on this platform.");
    /// <summary>
    /// Only a native result of exactly 1 counts as ready; a missing export or any other value does
    /// not.
    /// </summary>
    private static bool Ready => Available != null && Available() == 1;

    /// <summary>Reports an unavailable native history capability during Rhino startup.</summary>
    public static void InitializeAtStartup()
    {
        if (Ready) return;
        // A load error takes precedence over the native initialization error text.
        var error = LoadError ?? ReadText(InitializationError);
        // When the calibration export exists, this one error is not reported; any other error
        // still produces the warning.
        if (CalibrateNative != null &&
            string.Equals(error, "the Rhino undo record description member was not located", StringComparison.Ordinal)) return;
        CybeBexDiagnostics.WriteLine("Raven warning: native Rhino history is unavailable: " +
            (error ?? "required Rhino history APIs were not found"));
    }

    /// <summary>Passes the document serial, undo serial and expected description to the native calibration.</summary>
    public static void Calibrate(uint documentSerial, uint undoSerial, string description)
    {
        // Null or empty descriptions are skipped, and the native return value is not inspected.
        if (CalibrateNative == null || string.IsNullOrEmpty(description)) return;
        CalibrateNative(documentSerial, undoSerial, description);
    }

    /// <summary>Reads native undo or redo record descriptions.</summary>
    public static bool TryRead(uint documentSerial, bool redo,
        out IReadOnlyList<string> records, out string? error)
    {
        records = Array.Empty<string>();
        error = null;
        if (Snapshot == null || Description == null || !Ready)
        {
            error = "Native Rhino history is unavailable.";
            return false;
        }
        // Per the messages below, -2 is reported as the document being closed and any other
        // negative value as a generic read failure. The descriptions are then read at indexes 0 to
        // count-1.
        var count = Snapshot(documentSerial, redo ? 1 : 0);
        if (count < 0)
        {
            error = count == -2
                ? "The Raven-owned Rhino document is closed."
                : "Rhino history could not be read.";
            return false;
        }
        var values = new List<string>(count);
        for (var index = 0; index < count; index++)
        {
            // A negative length is reported as the history changing mid-read.
            var needed = Description(index, 0, 0);
            if (needed < 0)
            {
                error = "Rhino history changed while it was being read.";
                return false;
            }
            // One extra byte is allocated, but only needed bytes are decoded, so any trailing
            // terminator is dropped. For example, needed = 5 allocates 6 bytes and decodes 5.
            var output = Marshal.AllocHGlobal(needed + 1);
            try
            {
                // The fill call must report the same length as the size query. Any difference
                // aborts the read, and the finally block still frees the buffer.
                if (Description(index, output, needed + 1) != needed)
                {
                    error = "Rhino history changed while it was being read.";
                    return false;
                }
                var bytes = new byte[needed];
                Marshal.Copy(output, bytes, 0, needed);
                values.Add(Encoding.UTF8.GetString(bytes));
            }
            finally
            {
                Marshal.FreeHGlobal(output);
            }
        }
        // records is replaced only after every description was read; each failure path leaves it
        // as an empty array.
        records = values;
        return true;
    }

    private static T GetExport<T>(nint module, string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibraryCompat.GetExport(module, name));

    /// <summary>
    /// Uses the same two-call pattern as TryRead, but a zero or negative length yields null, and
    /// the fill call's result is not checked.
    /// </summary>
    private static string? ReadText(TextDelegate? read)
    {
        if (read == null) return null;
        var needed = read(0, 0);
        if (needed <= 0) return null;
        var output = Marshal.AllocHGlobal(needed + 1);
        try
        {
            read(output, needed + 1);
            var bytes = new byte[needed];
            Marshal.Copy(output, bytes, 0, needed);
            return Encoding.UTF8.GetString(bytes);
        }
        finally { Marshal.FreeHGlobal(output); }
    }
    private static class NativeLibraryCompat
    {
        internal static nint LoadLibrary(string path) =>
            NativeLibrary.Load(path);

        internal static nint GetExport(nint module, string name) =>
            NativeLibrary.GetExport(module, name);

        internal static bool TryGetExport(
            nint module, string name, out nint address) =>
            NativeLibrary.TryGetExport(module, name, out address);
    }
}
