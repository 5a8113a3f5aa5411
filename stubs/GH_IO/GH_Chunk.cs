// Stand-in for GH_IO's chunk, item, reader and writer types: named, optionally indexed values and
// sub-chunks that Grasshopper objects write their state into and read it back from.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace GH_IO.Serialization
{
	public interface GH_ISerializable
	{
		bool Write(GH_IWriter writer);
		bool Read(GH_IReader reader);
	}

	/// <summary>
	/// This stub declares only these setters; the GH_IO writer interface also has others, such as
	/// SetDouble, and an indexed overload of SetBoolean.
	/// </summary>
	public interface GH_IWriter
	{
		string Name { get; }
		void SetString(string item_name, string item_value);
		void SetString(string item_name, int item_index, string item_value);
		void SetInt32(string item_name, int item_value);
		void SetInt32(string item_name, int item_index, int item_value);
		void SetBoolean(string item_name, bool item_value);
		void SetGuid(string item_name, Guid item_value);
		void SetGuid(string item_name, int item_index, Guid item_value);
		void SetDrawingPointF(string item_name, PointF item_value);
		void SetDrawingRectangleF(string item_name, RectangleF item_value);
		void SetDrawingColor(string item_name, Color item_value);
		void SetByteArray(string item_name, byte[] item_value);
		GH_IWriter CreateChunk(string chunk_name);
		GH_IWriter CreateChunk(string chunk_name, int chunk_index);
	}

	/// <summary>
	/// This stub declares only these getters; the GH_IO reader interface also has others, such as
	/// GetDouble and TryGetDouble.
	/// </summary>
	public interface GH_IReader
	{
		string Name { get; }
		bool ItemExists(string item_name);
		bool ItemExists(string item_name, int item_index);
		string GetString(string item_name);
		string GetString(string item_name, int item_index);
		int GetInt32(string item_name);
		int GetInt32(string item_name, int item_index);
		bool GetBoolean(string item_name);
		Guid GetGuid(string item_name);
		Guid GetGuid(string item_name, int item_index);
		PointF GetDrawingPointF(string item_name);
		Color GetDrawingColor(string item_name);
		byte[] GetByteArray(string item_name);
		bool TryGetInt32(string item_name, ref int value);
		bool TryGetBoolean(string item_name, ref bool value);
		GH_IReader FindChunk(string chunk_name);
		GH_IReader FindChunk(string chunk_name, int chunk_index);
	}

	/// <summary>One value: the type name and code say how its XML content is to be read.</summary>
	public sealed class GH_Item
	{
		public GH_Item(string name, int index, string typeName, int typeCode, XElement content)
		{
			Name = name; Index = index; TypeName = typeName; TypeCode = typeCode; Content = content;
		}
		public string Name { get; }
		public int Index { get; }
		public string TypeName { get; }
		public int TypeCode { get; }
		/// <summary>An element holding the value as text or as child elements (X, Y, ARGB, stream...).</summary>
		public XElement Content { get; }
	}

	public sealed class GH_Chunk : GH_IWriter, GH_IReader
	{
		static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
		readonly List<GH_Item> _items = new List<GH_Item>();
		readonly List<GH_Chunk> _chunks = new List<GH_Chunk>();

		public GH_Chunk(string name, int index) { Name = name; Index = index; }
		public string Name { get; }
		public int Index { get; }

		void Set(string name, int index, string typeName, int typeCode, params object[] content)
		{
			_items.RemoveAll(i => i.Name == name && i.Index == index);
			_items.Add(new GH_Item(name, index, typeName, typeCode, new XElement("v", content)));
		}

		static string Num(float v) => v.ToString("R", Invariant);

		public void SetString(string item_name, string item_value) => SetString(item_name, -1, item_value);
		public void SetString(string item_name, int item_index, string item_value) => Set(item_name, item_index, "gh_string", 10, item_value ?? string.Empty);
		public void SetInt32(string item_name, int item_value) => SetInt32(item_name, -1, item_value);
		public void SetInt32(string item_name, int item_index, int item_value) => Set(item_name, item_index, "gh_int32", 3, item_value.ToString(Invariant));
		public void SetBoolean(string item_name, bool item_value) => Set(item_name, -1, "gh_bool", 1, item_value ? "true" : "false");
		public void SetGuid(string item_name, Guid item_value) => SetGuid(item_name, -1, item_value);
		public void SetGuid(string item_name, int item_index, Guid item_value) => Set(item_name, item_index, "gh_guid", 9, item_value.ToString("D"));
		public void SetDrawingPointF(string item_name, PointF item_value) =>
			Set(item_name, -1, "gh_drawing_pointf", 31, new XElement("X", Num(item_value.X)), new XElement("Y", Num(item_value.Y)));
		public void SetDrawingRectangleF(string item_name, RectangleF item_value) =>
			Set(item_name, -1, "gh_drawing_rectanglef", 35, new XElement("X", Num(item_value.X)), new XElement("Y", Num(item_value.Y)),
				new XElement("W", Num(item_value.Width)), new XElement("H", Num(item_value.Height)));
		public void SetDrawingColor(string item_name, Color item_value) =>
			Set(item_name, -1, "gh_drawing_color", 36, new XElement("ARGB", $"{item_value.A};{item_value.R};{item_value.G};{item_value.B}"));
		public void SetByteArray(string item_name, byte[] item_value) =>
			Set(item_name, -1, "gh_bytearray", 20, new XElement("stream", Convert.ToBase64String(item_value ?? new byte[0])));

		public GH_IWriter CreateChunk(string chunk_name) => CreateChunk(chunk_name, -1);
		public GH_IWriter CreateChunk(string chunk_name, int chunk_index)
		{
			var chunk = new GH_Chunk(chunk_name, chunk_index);
			_chunks.Add(chunk);
			return chunk;
		}
		internal void RemoveChunk(string name) => _chunks.RemoveAll(c => c.Name == name);

		GH_Item Find(string name, int index) => _items.FirstOrDefault(i => i.Name == name && i.Index == index);
		/// <summary>A missing item throws, naming the chunk and the item.</summary>
		XElement Get(string name, int index)
		{
			GH_Item item = Find(name, index);
			if (item == null)
				throw new KeyNotFoundException($"Item '{name}'{(index >= 0 ? "(" + index + ")" : "")} does not exist in chunk '{Name}'.");
			return item.Content;
		}
		static float F(XElement e, string name) => float.Parse((string)e.Element(name) ?? throw new FormatException("Missing " + name + " component."), Invariant);

		public bool ItemExists(string item_name) => Find(item_name, -1) != null;
		public bool ItemExists(string item_name, int item_index) => Find(item_name, item_index) != null;
		public string GetString(string item_name) => GetString(item_name, -1);
		public string GetString(string item_name, int item_index) => Get(item_name, item_index).Value;
		public int GetInt32(string item_name) => GetInt32(item_name, -1);
		public int GetInt32(string item_name, int item_index) => int.Parse(Get(item_name, item_index).Value, Invariant);
		public bool GetBoolean(string item_name) => bool.Parse(Get(item_name, -1).Value);
		public Guid GetGuid(string item_name) => GetGuid(item_name, -1);
		public Guid GetGuid(string item_name, int item_index) => Guid.Parse(Get(item_name, item_index).Value);
		public PointF GetDrawingPointF(string item_name)
		{
			XElement e = Get(item_name, -1);
			return new PointF(F(e, "X"), F(e, "Y"));
		}
		public Color GetDrawingColor(string item_name)
		{
			int[] argb = ((string)Get(item_name, -1).Element("ARGB") ?? "").Split(';').Select(p => int.Parse(p, Invariant)).ToArray();
			return Color.FromArgb(argb[0], argb[1], argb[2], argb[3]);
		}
		public byte[] GetByteArray(string item_name) => Convert.FromBase64String((string)Get(item_name, -1).Element("stream") ?? "");
		public bool TryGetInt32(string item_name, ref int value)
		{
			if (!ItemExists(item_name)) return false;
			value = GetInt32(item_name);
			return true;
		}
		public bool TryGetBoolean(string item_name, ref bool value)
		{
			if (!ItemExists(item_name)) return false;
			value = GetBoolean(item_name);
			return true;
		}
		public GH_IReader FindChunk(string chunk_name) => _chunks.FirstOrDefault(c => c.Name == chunk_name);
		public GH_IReader FindChunk(string chunk_name, int chunk_index) => _chunks.FirstOrDefault(c => c.Name == chunk_name && c.Index == chunk_index);

		internal XElement ToXml(string elementName)
		{
			var element = new XElement(elementName, new XAttribute("name", Name));
			if (Index >= 0) element.Add(new XAttribute("index", Index));
			if (_items.Count > 0)
				element.Add(new XElement("items", new XAttribute("count", _items.Count), _items.Select(i =>
				{
					var item = new XElement("item", new XAttribute("name", i.Name));
					if (i.Index >= 0) item.Add(new XAttribute("index", i.Index));
					item.Add(new XAttribute("type_name", i.TypeName), new XAttribute("type_code", i.TypeCode));
					item.Add(i.Content.Nodes());
					return item;
				})));
			if (_chunks.Count > 0)
				element.Add(new XElement("chunks", new XAttribute("count", _chunks.Count), _chunks.Select(c => c.ToXml("chunk"))));
			return element;
		}

		/// <summary>Reads items and chunks with or without their items/chunks wrappers.</summary>
		internal static GH_Chunk FromXml(XElement element)
		{
			var chunk = new GH_Chunk((string)element.Attribute("name") ?? "", ParseIndex(element));
			foreach (XElement child in element.Elements())
			{
				IEnumerable<XElement> members = child.Name.LocalName == "items" || child.Name.LocalName == "chunks" ? child.Elements() : new[] { child };
				foreach (XElement member in members)
				{
					if (member.Name.LocalName == "chunk") chunk._chunks.Add(FromXml(member));
					else if (member.Name.LocalName == "item")
						chunk._items.Add(new GH_Item((string)member.Attribute("name") ?? "", ParseIndex(member),
							(string)member.Attribute("type_name") ?? "", int.TryParse((string)member.Attribute("type_code"), out int code) ? code : 0,
							new XElement("v", member.Nodes())));
				}
			}
			return chunk;
		}
		static int ParseIndex(XElement element) => int.TryParse((string)element.Attribute("index"), NumberStyles.Integer, Invariant, out int index) ? index : -1;
	}
}
