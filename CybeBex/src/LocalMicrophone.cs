/*
 * Records microphone audio through a native library that the static constructor loads once, and
 * turns the samples into a base64 WAV string. The constructor binds four C exports to delegates.
 * If the platform is unsupported or loading fails, those delegates stay null and LoadError holds
 * the reason, which Start, TryStop and ReadError return instead of calling native code. Start
 * begins capture, TryStop ends it and copies the 16-bit samples out, and ToWavBase64 wraps those
 * samples in a WAV header.
 */
using System.Text;

namespace CybeBex;

internal static class LocalMicrophone
{
    private static readonly StartDelegate? StartNative;
    private static readonly StopDelegate? StopNative;
    private static readonly CopyDelegate? CopyNative;
    private static readonly ErrorDelegate? ErrorNative;
    private static readonly string? LoadError;

    static LocalMicrophone()
    {
        var library = NativeLibraryName();
        if (library is null)
        {
            LoadError = "Native microphone capture is available on Windows and macOS only.";
            return;
        }

        try
        {
            // The library is looked for beside the assembly's own file. Any load or export failure
            // throws and is caught below.
            var handle = NativeBridge.Load(Path.Combine(Path.GetDirectoryName(typeof(LocalMicrophone).Assembly.Location) ?? "", library));
            StartNative = Export<StartDelegate>(handle, "raven_microphone_start");
            StopNative = Export<StopDelegate>(handle, "raven_microphone_stop");
            CopyNative = Export<CopyDelegate>(handle, "raven_microphone_copy_pcm16");
            ErrorNative = Export<ErrorDelegate>(handle, "raven_microphone_error");
        }
        catch (Exception exception)
        {
            // This message becomes the error text returned wherever a needed delegate is null.
            LoadError = exception.Message;
        }
    }

    internal static string? NativeLibraryName()
    {
        if (FrameworkCompatibility.IsWindows) return "raven_microphone.dll";
        if (FrameworkCompatibility.IsMacOS) return "libraven_microphone.dylib";
        return null;
    }

    internal static bool Start(out string? error)
    {
        error = null;
        if (StartNative is null)
        {
            error = LoadError ?? "Native microphone is unavailable.";
            return false;
        }
        // Native start reports failure with a negative result, so zero or more counts as success.
        if (StartNative() >= 0) return true;
        error = ReadError() ?? "Could not start microphone capture.";
        return false;
    }

    internal static bool TryStop(out short[] pcm, out string? error)
    {
        pcm = [];
        error = null;
        if (StopNative is null || CopyNative is null)
        {
            error = LoadError ?? "Native microphone is unavailable.";
            return false;
        }
        // Stop returns the number of captured samples. Zero or less means there is nothing to
        // copy, and native error text is preferred over the default message.
        var count = StopNative();
        if (count <= 0)
        {
            error = ReadError() ?? "No speech was captured.";
            return false;
        }
        pcm = new short[count];
        // Pinning stops the garbage collector from moving the array while native code writes to
        // its address.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(pcm, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            // Copy returns how many samples it wrote. Any count other than the one Stop reported
            // is rejected.
            if (CopyNative(handle.AddrOfPinnedObject(), count) != count)
            {
                error = "Microphone audio changed while reading.";
                return false;
            }
            return true;
        }
        finally { handle.Free(); }
    }

    internal static string? ReadError()
    {
        if (ErrorNative is null) return LoadError;
        // A zero buffer and capacity ask only for the message length in bytes. The second call
        // gets one extra byte, and only the first size bytes are decoded.
        var size = ErrorNative(0, 0);
        if (size <= 0) return null;
        var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(size + 1);
        try
        {
            ErrorNative(buffer, size + 1);
            var bytes = new byte[size];
            System.Runtime.InteropServices.Marshal.Copy(buffer, bytes, 0, size);
            return Encoding.UTF8.GetString(bytes);
        }
        finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer); }
    }

    private static T Export<T>(nint library, string name) where T : Delegate
    {
        var address = NativeBridge.GetExport(library, name);
        // A zero address is thrown as a missing entry point, which the constructor catches.
        if (address == 0) throw new EntryPointNotFoundException(name);
        return System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer<T>(address);
    }

    internal static string ToWavBase64(short[] pcm)
    {
        // The WAV header is 44 bytes and each sample takes 2 bytes. For example, 16000 samples
        // make 32000 data bytes, a RIFF size of 32036 and a 32044-byte file.
        using var memory = new MemoryStream(44 + pcm.Length * 2);
        using (var writer = new BinaryWriter(memory, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + pcm.Length * 2);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // These fields give a fmt chunk length of 16, PCM format 1 and one channel.
            writer.Write(16); writer.Write((short)1); writer.Write((short)1);
            // The sample rate is 16000 Hz and the byte rate is 32000 (16000 × 2). Block align is 2
            // and there are 16 bits per sample. BinaryWriter writes little-endian, as WAV expects.
            writer.Write(16000); writer.Write(32000); writer.Write((short)2); writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(pcm.Length * 2);
            foreach (var sample in pcm) writer.Write(sample);
        }
        return Convert.ToBase64String(memory.ToArray());
    }

    private static class NativeBridge
    {
        internal static nint Load(string path) => System.Runtime.InteropServices.NativeLibrary.Load(path);
        internal static nint GetExport(nint library, string name) => System.Runtime.InteropServices.NativeLibrary.GetExport(library, name);
    }

    /// <summary>
    /// These Cdecl signatures must match the native exports. Copy and Error take a buffer address
    /// and capacity and return an int.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)] private delegate int StartDelegate();
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)] private delegate int StopDelegate();
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)] private delegate int CopyDelegate(nint output, int capacity);
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)] private delegate int ErrorDelegate(nint output, int capacity);
}
