/*
 * Runs one companion session with Raven over a loopback TCP connection. After sending "hello" with
 * the token and process id, a background reader feeds incoming messages into a small channel.
 * Meanwhile the main path walks a fixed exchange: either "screenshot" answered with the image, or
 * "start", "stop" and "transcribe" answered with "listening", "recorded" and "final". The shared
 * complete flag tells the reader when a later read failure is expected rather than fatal. Any
 * failure on the main path is sent back as an "error" message.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using CybeBex;

namespace RavenCompanion;

interface IRecorder
{
	Task StartAsync();
	byte[] Stop();
}

sealed class CompanionSession(Func<IRecorder> recorderFactory, Func<string, string, byte[], Task<string>> transcribe)
{
	readonly Func<IRecorder> recorderFactory = recorderFactory;
	readonly Func<string, string, byte[], Task<string>> transcribe = transcribe;
	/// <summary>
	/// 0 while the session is in progress and 1 once the last reply is about to be written. It is
	/// read and written with Volatile because the reader task and the main path share it.
	/// </summary>
	int complete;

	internal async Task<int> RunAsync(int port, string token)
	{
		using TcpClient client = new() { NoDelay = true };
		using CancellationTokenSource startup = new(TimeSpan.FromSeconds(25));
		await client.ConnectAsync(IPAddress.Loopback, port, startup.Token);
		using NetworkStream stream = client.GetStream();
		RavenSpeechProtocol.Write(stream, "hello", token, Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
		// Eight slots leave room for commands that arrive early. A full channel makes TryWrite
		// fail, which ends the process with code 2.
		Channel<(string Kind, string Value, string Detail)> commands = Channel.CreateBounded<(string, string, string)>(8);
		_ = Task.Run(() =>
		{
			try
			{
				while (Volatile.Read(in complete) == 0)
				{
					(string kind, string value, string detail) = RavenSpeechProtocol.Read(stream);
					// A cancel message ends the process at once with code 0, whatever step the
					// main path is on.
					if (kind == "cancel") { Environment.Exit(0); return; }
					if (!commands.Writer.TryWrite((kind, value, detail))) throw new InvalidDataException("Too many Raven commands.");
				}
			}
			catch { if (Volatile.Read(in complete) == 0) Environment.Exit(2); }
			finally { commands.Writer.TryComplete(); }
		});
		try
		{
			(string kind, string model, string language) = await commands.Reader.ReadAsync();
			if (kind == "screenshot")
			{
				byte[] image = MacScreenCapture.Capture(model);
				// The flag is set before the last write, so the reader's failure when Raven closes
				// the connection does not exit with code 2.
				Volatile.Write(ref complete, 1);
				RavenSpeechProtocol.WriteImage(stream, image);
				return 0;
			}
			if (kind != "start") throw new InvalidDataException("Expected recording start.");
			IRecorder recorder = recorderFactory();
			await recorder.StartAsync();
			RavenSpeechProtocol.Write(stream, "listening");
			(kind, model, language) = await commands.Reader.ReadAsync();
			if (kind != "stop") throw new InvalidDataException("Expected recording stop.");
			byte[] audio = recorder.Stop();
			RavenSpeechProtocol.Write(stream, "recorded");
			(kind, model, language) = await commands.Reader.ReadAsync();
			// Here value carries the model path and detail the language, and both must be
			// non-blank.
			if (kind != "transcribe" || string.IsNullOrWhiteSpace(model) || string.IsNullOrWhiteSpace(language)) throw new InvalidDataException("Expected model and language.");
			string text = await transcribe(model, language, audio);
			Volatile.Write(ref complete, 1);
			RavenSpeechProtocol.Write(stream, "final", text);
			return 0;
		}
		catch (Exception exception)
		{
			Volatile.Write(ref complete, 1);
			RavenSpeechProtocol.Write(stream, "error", exception.Message);
			return 1;
		}
		finally { Volatile.Write(ref complete, 1); }
	}
}

sealed class NativeRecorder : IRecorder
{
	public async Task StartAsync()
	{
		int status = LocalMicrophone.StartCapture();
		// Status 1 is polled every 100 ms. Any status other than 2 afterwards fails with the
		// native error text.
		while (status == 1) { await Task.Delay(100); status = LocalMicrophone.CaptureStatus(); }
		if (status != 2) throw new InvalidOperationException(LocalMicrophone.ReadError() ?? "Raven could not start the microphone.");
	}

	public byte[] Stop()
	{
		if (!LocalMicrophone.TryStop(out short[] audio, out string error)) throw new InvalidOperationException(error);
		// The samples become WAV bytes, the form the transcribe callback receives.
		return LocalMicrophone.ToWavBytes(audio);
	}
}
