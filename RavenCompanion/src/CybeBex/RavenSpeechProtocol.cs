/*
 * Frames messages between the companion and Raven over a byte stream. Each message is a 32-bit tag
 * followed by three length-prefixed UTF-8 fields: kind up to 32 bytes, value up to 512 KiB and
 * detail up to 32 KiB. A screenshot reply is a "screenshot" message followed by a length-prefixed
 * PNG. Readers check every length before reading and throw on bad data or a short read. Writers
 * and readers leave the stream open, so several messages share one connection.
 */
using System.Text;

namespace CybeBex;

static class RavenSpeechProtocol
{
	const int Magic = 0x52535031, MaximumFieldBytes = 512 * 1024;
	internal const int MaximumImageBytes = 32 * 1024 * 1024;

	internal static void WriteImage(Stream stream, byte[] png)
	{
		// Fewer than 8 bytes could not hold the header that ReadImage checks. The upper bound is
		// the same one MacScreenCapture applies before sending.
		if (png.Length is < 8 or > MaximumImageBytes) throw new InvalidDataException("Invalid Raven screenshot size.");
		Write(stream, "screenshot");
		using BinaryWriter writer = new(stream, Encoding.UTF8, true);
		writer.Write(png.Length);
		writer.Write(png);
		writer.Flush();
	}

	internal static byte[] ReadImage(Stream stream)
	{
		using BinaryReader reader = new(stream, Encoding.UTF8, true);
		int length = reader.ReadInt32();
		if (length is < 8 or > MaximumImageBytes) throw new InvalidDataException("Invalid Raven screenshot size.");
		byte[] png = reader.ReadBytes(length);
		// ReadBytes returns fewer bytes when the stream ends early, so a short array means the
		// peer disconnected.
		if (png.Length != length) throw new EndOfStreamException("Raven disconnected during screenshot capture.");
		// The first eight bytes must match this fixed PNG header.
		byte[] header = [137, 80, 78, 71, 13, 10, 26, 10];
		for (int index = 0; index < header.Length; index++) if (png[index] != header[index]) throw new InvalidDataException("Raven returned an invalid PNG screenshot.");
		return png;
	}

	internal static void Write(Stream stream, string kind, string value = "", string detail = "")
	{
		using BinaryWriter writer = new(stream, Encoding.UTF8, true);
		writer.Write(Magic);
		Field(writer, kind, 32);
		Field(writer, value, MaximumFieldBytes);
		Field(writer, detail, 32 * 1024);
		writer.Flush();
	}

	internal static (string Kind, string Value, string Detail) Read(Stream stream)
	{
		using BinaryReader reader = new(stream, Encoding.UTF8, true);
		if (reader.ReadInt32() != Magic) throw new InvalidDataException("Unsupported Raven companion protocol.");
		return (Field(reader, 32), Field(reader, MaximumFieldBytes), Field(reader, 32 * 1024));
	}

	static void Field(BinaryWriter writer, string text, int maximum)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(text);
		// Limits are counted in encoded bytes, not characters, so multi-byte text reaches the
		// limit sooner.
		if (bytes.Length > maximum) throw new InvalidDataException("Raven companion message is too large.");
		writer.Write(bytes.Length);
		writer.Write(bytes);
	}

	static string Field(BinaryReader reader, int maximum)
	{
		int length = reader.ReadInt32();
		if (length < 0 || length > maximum) throw new InvalidDataException("Invalid Raven companion message length.");
		byte[] bytes = reader.ReadBytes(length);
		// The decoder is created to throw on invalid UTF-8 rather than substitute replacement
		// characters.
		return bytes.Length == length ? new UTF8Encoding(false, true).GetString(bytes) : throw new EndOfStreamException("Raven companion disconnected.");
	}
}
