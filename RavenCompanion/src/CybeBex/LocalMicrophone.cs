/*
 * Drives a native microphone library loaded from the application directory and turns its captured
 * 16-bit samples into a WAV file. StartCapture begins recording, CaptureStatus is polled until
 * capture is running, and TryStop ends it, copying the samples into a pinned managed array.
 * ReadError supplies the native error text when a step fails. ToWavBytes then wraps the samples in
 * a mono 16 kHz PCM WAV header, the form NativeRecorder hands to transcription. Export looks each
 * function up by name in the one loaded library handle.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace CybeBex;

static class LocalMicrophone
{
	static class Native
	{
		internal static readonly nint Library = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, NativeLibraryName()));
		internal static T Export<T>(string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(Library, name));
		internal static readonly StartDelegate Start = Export<StartDelegate>("raven_microphone_start");
		internal static readonly StopDelegate Stop = Export<StopDelegate>("raven_microphone_stop");
		internal static readonly CopyDelegate Copy = Export<CopyDelegate>("raven_microphone_copy_pcm16");
		internal static readonly ErrorDelegate Error = Export<ErrorDelegate>("raven_microphone_error");

	}

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int StartDelegate();
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int StopDelegate();
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CopyDelegate(nint output, int capacity);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int ErrorDelegate(nint output, int capacity);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void RunLoopDelegate();

	internal static string NativeLibraryName() => OperatingSystem.IsWindows() ? "raven_microphone.dll" : OperatingSystem.IsMacOS() ? "libraven_microphone.dylib" : null;

	internal static int StartCapture()
	{
		int status = Native.Start();
		// A native start result of 0 is reported as 2, the value NativeRecorder treats as capture
		// running. Any other value is passed through unchanged, including 1, which NativeRecorder
		// keeps polling on.
		return status != 0 ? status : 2;
	}

	/// <summary>
	/// Outside macOS the status is reported as 2 without asking the library. Both exports on these
	/// two lines are resolved again on every call rather than cached in Native.
	/// </summary>
	internal static int CaptureStatus() => OperatingSystem.IsMacOS() ? Native.Export<StartDelegate>("raven_microphone_status")() : 2;
	internal static void RunApplicationLoop() => Native.Export<RunLoopDelegate>("raven_microphone_run_application")();

	internal static bool TryStop(out short[] pcm, out string error)
	{
		pcm = [];
		error = null;
		int count = Native.Stop();
		// The stop call returns the captured sample count. Zero, a negative count or more than
		// 4,800,000 samples counts as a failed capture; that limit is 9,600,000 bytes, so the WAV
		// stays under WhisperPipeProtocol.MaxAudioBytes.
		if (count is <= 0 or > 4800000)
		{
			error = ReadError() ?? "No audio was captured. After granting Raven microphone access, hold the microphone button again to record.";
			return false;
		}
		pcm = new short[count];
		// Pinning keeps the array from moving while native code writes count samples to its
		// address. A copy result other than count is reported as an error.
		GCHandle buffer = GCHandle.Alloc(pcm, GCHandleType.Pinned);
		try
		{
			if (Native.Copy(buffer.AddrOfPinnedObject(), count) != count) { error = "Microphone audio changed while reading."; return false; }
			return true;
		}
		finally { buffer.Free(); }
	}

	internal static string ReadError()
	{
		// The first call passes no buffer and only asks for the message length. The text is capped
		// at 32 KiB and read with a second call into a buffer one byte larger, of which only
		// length bytes are decoded as UTF-8.
		int length = Native.Error(nint.Zero, 0);
		if (length <= 0) return null;
		length = Math.Min(length, 32 * 1024);
		nint buffer = Marshal.AllocHGlobal(length + 1);
		try
		{
			_ = Native.Error(buffer, length + 1);
			byte[] bytes = new byte[length];
			Marshal.Copy(buffer, bytes, 0, length);
			return Encoding.UTF8.GetString(bytes);
		}
		finally { Marshal.FreeHGlobal(buffer); }
	}

	internal static string ToWavBase64(short[] pcm) => Convert.ToBase64String(ToWavBytes(pcm));

	internal static byte[] ToWavBytes(short[] pcm)
	{
		using MemoryStream stream = new(capacity: 44 + pcm.Length * 2);
		using BinaryWriter writer = new(stream, Encoding.ASCII, leaveOpen: true);
		writer.Write(Encoding.ASCII.GetBytes("RIFF"));
		// The RIFF size counts everything after this field: 36 header bytes plus the data. For
		// example, 16,000 samples give 32,000 data bytes and 32,036 here.
		writer.Write(36 + pcm.Length * 2);
		writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
		writer.Write(16);
		// Format 1 (PCM) and one channel. At 16,000 samples a second and 2 bytes each, the byte
		// rate is 32,000 and each block is 2 bytes.
		writer.Write((short)1);
		writer.Write((short)1);
		writer.Write(16000);
		writer.Write(32000);
		writer.Write((short)2);
		writer.Write((short)16);
		writer.Write(Encoding.ASCII.GetBytes("data"));
		writer.Write(pcm.Length * 2);
		foreach (short sample in pcm) writer.Write(sample);
		return stream.ToArray();
	}
}
