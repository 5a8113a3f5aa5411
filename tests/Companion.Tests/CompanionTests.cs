/*
 * Runs the companion program as a child process through dotnet and checks its two modes. In pipe
 * mode, one request written to standard input gets a response on standard output. With --connect,
 * the program dials a loopback listener, greets with the token and its process id, then answers
 * each command with one reply. Start and Finish wrap every run, and TestModel builds the model
 * file once into the temp folder with a Python script. The tests expect exit code 0 for a served
 * request, 2 when more input follows it, 64 for bad connect arguments and 1 when a session ends.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using CybeBex;
using Xunit;

namespace Raven.Companion.Tests;

/// <summary>
/// Runs the companion program the way the Rhino plug-in does: a child process over standard
/// input and output, or connected back to a loopback listener.
/// </summary>
public class CompanionTests
{
	/// <summary>
	/// The file of the companion's own assembly, which the dotnet host is asked to run; the
	/// protocol type is used only to find it.
	/// </summary>
	static readonly string Program = typeof(WhisperPipeProtocol).Assembly.Location;

	static Process Start(params string[] arguments)
	{
		// All three streams are redirected, which needs UseShellExecute off, so the test can write
		// requests and read responses as the plug-in does.
		ProcessStartInfo start = new("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
		start.ArgumentList.Add(Program);
		foreach (string argument in arguments) start.ArgumentList.Add(argument);
		return Process.Start(start);
	}

	static (int Code, string Output) Finish(Process process)
	{
		// Output is read to its end before waiting, so a child that fills the pipe is not left
		// blocked while the test waits for it; the wait fails the test after two minutes.
		string output = process.StandardOutput.ReadToEnd();
		Assert.True(process.WaitForExit(120000));
		return (process.ExitCode, output);
	}

	/// <summary>Makes the random-weight test model with ../shared/whisper (see its README).</summary>
	static string TestModel()
	{
		// The Repo value comes from assembly metadata; Single throws when that entry is missing or
		// appears twice.
		string repo = typeof(CompanionTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Repo").Value;
		string whisper = Path.Combine(repo, "..", "shared", "whisper"), model = Path.Combine(Path.GetTempPath(), "raven-tests-whisper.bin");
		// Once the file exists under this temp name it is reused, so only the first run pays for
		// generating it.
		if (File.Exists(model)) return model;
		using Process python = Process.Start("python3", [Path.Combine(whisper, "gen_tiny_model.py"), Path.Combine(whisper, "for-tests-ggml-tiny.bin"), model + ".part"]);
		python.WaitForExit();
		Assert.Equal(0, python.ExitCode);
		// The generator writes a .part file that is then moved into place, so a run cut short
		// never leaves a half-written file under the name the check above accepts.
		File.Move(model + ".part", model, true);
		return model;
	}

	/// <summary>
	/// 16000 samples of a sine with amplitude 8000 and a step of 0.05 radians per sample, so one
	/// cycle takes about 2π/0.05 ≈ 126 samples.
	/// </summary>
	static byte[] Speech() => LocalMicrophone.ToWavBytes(Enumerable.Range(0, 16000).Select(index => (short)(Math.Sin(index * 0.05) * 8000)).ToArray());

	[Fact]
	public void PipeTranscribesOneRequest()
	{
		using Process process = Start();
		WhisperPipeProtocol.WriteRequest(process.StandardInput.BaseStream, TestModel(), "en", Speech());
		(int code, string output) = Finish(process);
		Assert.Equal(0, code);
		(bool ok, string text) = WhisperPipeProtocol.ReadResponse(output);
		// When ok is false, text carries the companion's error and becomes the assertion message.
		Assert.True(ok, text);
	}

	[Fact]
	public void PipeRefusesBadRequests()
	{
		using Process wrongMagic = Start();
		// Sixteen zero bytes do not begin with the expected magic, so the reply must name an
		// unsupported protocol.
		wrongMagic.StandardInput.BaseStream.Write(new byte[16]);
		// Closing standard input gives the companion end of file, so it answers and exits instead
		// of waiting for more bytes.
		wrongMagic.StandardInput.Close();
		(bool ok, string text) = WhisperPipeProtocol.ReadResponse(Finish(wrongMagic).Output);
		Assert.False(ok);
		Assert.Contains("Unsupported speech protocol", text);

		using Process emptyField = Start();
		// The expected magic is followed by a zero length for the first field. BinaryWriter writes
		// both ints little-endian, and its last argument leaves the stream open so the next line
		// can close it.
		using (BinaryWriter writer = new(emptyField.StandardInput.BaseStream, Encoding.UTF8, true)) { writer.Write(0x52575031); writer.Write(0); }
		emptyField.StandardInput.Close();
		(ok, text) = WhisperPipeProtocol.ReadResponse(Finish(emptyField).Output);
		Assert.False(ok);
		Assert.Contains("Invalid speech request field length", text);
	}

	[Fact]
	public void PipeExitsWithTwoWhenTheParentSendsMore()
	{
		using Process process = Start();
		WhisperPipeProtocol.WriteRequest(process.StandardInput.BaseStream, TestModel(), "en", Speech());
		// One extra byte after a complete request; the flush pushes it through while standard
		// input stays open.
		process.StandardInput.BaseStream.WriteByte(1);
		process.StandardInput.BaseStream.Flush();
		Assert.Equal(2, Finish(process).Code);
	}

	[Fact]
	public void ConnectRefusesBadArguments()
	{
		// Port 0 and a missing token are both refused with the same code.
		Assert.Equal(64, Finish(Start("--connect", "0", "token")).Code);
		Assert.Equal(64, Finish(Start("--connect", "123")).Code);
	}

	/// <summary>
	/// The listener binds port 0 so the system picks a free port. The companion connects back and
	/// must first send hello with the token and its process id. Each command is
	/// "kind|value|detail", with missing parts sent as empty strings. The loop stops at the first
	/// error reply, and that reply, or the default when there are no commands, is returned.
	/// </summary>
	static (string Kind, string Value, string Detail) Session(string token, params string[] commands)
	{
		TcpListener listener = new(IPAddress.Loopback, 0);
		listener.Start();
		try
		{
			using Process process = Start("--connect", ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), token);
			using TcpClient client = listener.AcceptTcpClient();
			using NetworkStream stream = client.GetStream();
			(string kind, string value, string detail) = RavenSpeechProtocol.Read(stream);
			Assert.Equal(("hello", token, process.Id.ToString()), (kind, value, detail));
			(string Kind, string Value, string Detail) reply = default;
			foreach (string command in commands)
			{
				string[] parts = command.Split('|');
				RavenSpeechProtocol.Write(stream, parts[0], parts.ElementAtOrDefault(1) ?? "", parts.ElementAtOrDefault(2) ?? "");
				reply = RavenSpeechProtocol.Read(stream);
				if (reply.Kind == "error") break;
			}
			// The stream is still open here, so the companion has to exit with 1 on its own;
			// Finish waits up to two minutes for it.
			Assert.Equal(1, Finish(process).Code);
			return reply;
		}
		finally { listener.Stop(); }
	}

	[Fact]
	public void ConnectedSessionReportsItsErrors()
	{
		(string kind, string value, _) = Session("secret", "screenshot|0,0,10,10");
		Assert.Equal("error", kind);
		Assert.Contains("requires macOS", value);

		(kind, _, _) = Session("secret", "start");
		Assert.Equal("error", kind);

		(kind, value, _) = Session("secret", "stop");
		Assert.Equal(("error", "Expected recording start."), (kind, value));
	}
}
