// Stand-in for GH_IO's GH_Archive: a tree of named chunks that objects write themselves into,
// kept as XML (Serialize_Xml) or as gzip-compressed XML bytes (Serialize_Binary).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace GH_IO.Serialization
{
	public class GH_Archive
	{
		GH_Chunk _root = new GH_Chunk("Root", -1);

		/// <summary>Writes obj into a new top-level chunk called name.</summary>
		public bool AppendObject(GH_ISerializable obj, string name)
		{
			if (obj == null) return false;
			_root.RemoveChunk(name);
			return obj.Write(_root.CreateChunk(name));
		}

		/// <summary>Reads obj back from the top-level chunk called name.</summary>
		public bool ExtractObject(GH_ISerializable obj, string name)
		{
			GH_Chunk chunk = _root.FindChunk(name) as GH_Chunk;
			if (obj == null || chunk == null) return false;
			return obj.Read(chunk);
		}

		public string Serialize_Xml()
		{
			XElement archive = _root.ToXml("Archive");
			return new XDocument(new XDeclaration("1.0", "utf-8", "yes"), archive).ToString();
		}

		public bool Deserialize_Xml(string xml)
		{
			if (string.IsNullOrWhiteSpace(xml)) return false;
			XElement archive;
			try { archive = XDocument.Parse(xml).Root; }
			catch (System.Xml.XmlException) { return false; }
			if (archive == null || archive.Name.LocalName != "Archive") return false;
			_root = GH_Chunk.FromXml(archive);
			return true;
		}

		public byte[] Serialize_Binary()
		{
			using (var memory = new MemoryStream())
			{
				using (var zip = new GZipStream(memory, CompressionMode.Compress, true))
				{
					byte[] bytes = Encoding.UTF8.GetBytes(Serialize_Xml());
					zip.Write(bytes, 0, bytes.Length);
				}
				return memory.ToArray();
			}
		}

		public bool Deserialize_Binary(byte[] data)
		{
			if (data == null || data.Length == 0) return false;
			try
			{
				using (var zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
				using (var reader = new StreamReader(zip, Encoding.UTF8))
					return Deserialize_Xml(reader.ReadToEnd());
			}
			catch (InvalidDataException) { return false; }
		}
	}
}
