/*
 * Carries one transcription request from a parent process to the helper and one result back. The
 * request is a binary frame on standard input: a 32-bit tag, then model path, language and WAV
 * audio, each length-prefixed and non-empty. The reply is a single text line made of the prefix,
 * "ok:" or "error:", and the result as Base64 UTF-8, so the text cannot break across lines.
 * ReadResponse scans the helper's whole output and ignores every other line, so the reply may sit
 * among unrelated output.
 */
using System.Text;

namespace CybeBex;

static class WhisperPipeProtocol
{
	const int Magic = 0x52575031;
	const string ResponsePrefix = "RAVEN_WHISPER_V1:";
	internal const int MaxAudioBytes = 10 * 1024 * 1024, MaxOutputCharacters = 1024 * 1024;

	internal static void WriteRequest(Stream stream, string model, string language, byte[] audio)
	{
		using BinaryWriter writer = new(stream, Encoding.UTF8, true);
		writer.Write(Magic);
		WriteBytes(writer, Encoding.UTF8.GetBytes(model), 32 * 1024);
		WriteBytes(writer, Encoding.UTF8.GetBytes(language), 128);
		WriteBytes(writer, audio, MaxAudioBytes);
		writer.Flush();
	}

	internal static (string Model, string Language, byte[] Audio) ReadRequest(Stream stream)
	{
		using BinaryReader reader = new(stream, Encoding.UTF8, true);
		if (reader.ReadInt32() != Magic) throw new InvalidDataException("Unsupported speech protocol.");
		string model = Encoding.UTF8.GetString(ReadBytes(reader, 32 * 1024));
		string language = Encoding.UTF8.GetString(ReadBytes(reader, 128));
		return (model, language, ReadBytes(reader, MaxAudioBytes));
	}

	static void WriteBytes(BinaryWriter writer, byte[] bytes, int maximum)
	{
		// Empty fields are rejected on both the writing and the reading side, so model, language
		// and audio must all be present.
		if (bytes.Length == 0 || bytes.Length > maximum) throw new InvalidDataException("Invalid speech request field length.");
		writer.Write(bytes.Length);
		writer.Write(bytes);
	}

	static byte[] ReadBytes(BinaryReader reader, int maximum)
	{
		int length = reader.ReadInt32();
		if (length is <= 0 || length > maximum) throw new InvalidDataException("Invalid speech request field length.");
		byte[] bytes = reader.ReadBytes(length);
		return bytes.Length == length ? bytes : throw new EndOfStreamException("Incomplete speech request.");
	}

	internal static void WriteResponse(TextWriter writer, bool ok, string text)
	{
		string payload = ResponsePrefix + (ok ? "ok:" : "error:") + Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
		// The limit counts characters of the encoded line. Base64 grows text by a third, so
		// somewhat under 384 KiB of UTF-8 fits.
		if (payload.Length > 512 * 1024) throw new InvalidDataException("Speech response is too large.");
		// The leading blank line ends any partial line already written. That makes the payload
		// start at a line beginning, which is where ReadResponse looks for the prefix.
		writer.WriteLine();
		writer.WriteLine(payload);
		writer.Flush();
	}

	internal static (bool Ok, string Text) ReadResponse(string output)
	{
		string response = null;
		using StringReader reader = new(output);
		string line;
		while ((line = reader.ReadLine()) is not null)
		{
			if (!line.StartsWith(ResponsePrefix, StringComparison.Ordinal)) continue;
			// Exactly one prefixed line is accepted; a second one is treated as invalid output.
			if (response is not null) throw new InvalidDataException("Duplicate speech response.");
			response = line[ResponsePrefix.Length..];
		}
		if (response is null) throw new InvalidDataException("The speech helper returned no response.");
		bool ok = response.StartsWith("ok:", StringComparison.Ordinal);
		if (!ok && !response.StartsWith("error:", StringComparison.Ordinal)) throw new InvalidDataException("Invalid speech response status.");
		// The status word's length picks the slice: 3 for "ok:" and 6 for "error:". For example,
		// "ok:aGk=" decodes to "hi".
		try { return (ok, Encoding.UTF8.GetString(Convert.FromBase64String(response[(ok ? 3 : 6)..]))); }
		catch (FormatException exception) { throw new InvalidDataException("Invalid speech response encoding.", exception); }
	}
}
