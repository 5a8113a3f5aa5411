/*
 * Entry point with two modes. With no arguments, it reads one request from standard input,
 * transcribes it with Whisper.net and prints the reply line. Run as "--connect port token", it
 * joins Raven's loopback session using a native recorder and the same Transcribe method. On macOS
 * the session runs on a background task while the main thread enters the native application loop,
 * and the process ends through Environment.Exit with the session's code.
 */
using System.IO;
using System.Text;
using RavenCompanion;
using CybeBex;
using Whisper.net;

static class Program
{
	[System.Runtime.InteropServices.DllImport("kernel32.dll")]
	static extern uint SetErrorMode(uint mode);

	static int Main(string[] args)
	{
		if (OperatingSystem.IsWindows()) SetErrorMode(3); // suppress Windows' native missing-DLL/runtime dialogs
		Console.OutputEncoding = new UTF8Encoding(false);
		if (args.Length == 0) return TranscribePipe().GetAwaiter().GetResult();
		// Any other argument shape, or a port outside 1 to 65535, exits with 64 and no output.
		if (args.Length != 3 || args[0] != "--connect" || !int.TryParse(args[1], out int port) || port is < 1 or > 65535) return 64;
		CompanionSession session = new(() => new NativeRecorder(), Transcribe);
		if (!OperatingSystem.IsMacOS()) return session.RunAsync(port, args[2]).GetAwaiter().GetResult();
		_ = Task.Run(async () =>
		{
			int code = 1;
			try { code = await session.RunAsync(port, args[2]); }
			catch (Exception exception) { Console.Error.WriteLine(exception.Message); }
			finally { Environment.Exit(code); }
		});
		// The session's exit code reaches the OS through Environment.Exit in the task above, not
		// through the return below.
		LocalMicrophone.RunApplicationLoop();
		return 0;
	}

	static async Task<int> TranscribePipe()
	{
		Stream input = Console.OpenStandardInput();
		try
		{
			(string model, string language, byte[] wav) = WhisperPipeProtocol.ReadRequest(input);
			// Once the request is read, a background read waits for more input or end of stream on
			// standard input, then exits with code 2. This ends the helper when the parent closes
			// its end.
			_ = Task.Run(() => { try { _ = input.ReadByte(); } finally { Environment.Exit(2); } });
			string transcript = await Transcribe(model, language, wav);
			WhisperPipeProtocol.WriteResponse(Console.Out, true, transcript);
		}
		catch (Exception exception) { WhisperPipeProtocol.WriteResponse(Console.Out, false, "Local transcription failed: " + exception.Message); }
		return 0;
	}

	static async Task<string> Transcribe(string model, string language, byte[] wav)
	{
		using MemoryStream audio = new(wav, false);
		using WhisperFactory factory = WhisperFactory.FromPath(model);
		using WhisperProcessor processor = factory.CreateBuilder().WithLanguage(language).Build();
		StringBuilder transcript = new();
		// Segments are trimmed, blank ones are dropped and the rest are joined with single spaces.
		// A transcript longer than 128 Ki characters aborts the run.
		await foreach (SegmentData segment in processor.ProcessAsync(audio))
		{
			string text = segment.Text?.Trim();
			if (string.IsNullOrWhiteSpace(text)) continue;
			if (transcript.Length > 0) transcript.Append(' ');
			transcript.Append(text);
			if (transcript.Length > 128 * 1024) throw new InvalidDataException("Speech transcript is too large.");
		}
		return transcript.ToString();
	}
}
