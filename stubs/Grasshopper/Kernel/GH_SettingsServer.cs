// Stand-in for Grasshopper's settings server: a table of named text values. The application's
// settings (Instances.Settings) are kept in an XML file in the user's application-data folder;
// a document's value table is stored inside the document archive instead.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
	public sealed class GH_SettingsServer
	{
		readonly SortedDictionary<string, string> _values = new SortedDictionary<string, string>(StringComparer.Ordinal);
		readonly string _file;

		/// <summary>An in-memory table (a document's value table).</summary>
		public GH_SettingsServer() { }

		/// <summary>A table kept in &lt;application data&gt;/Grasshopper/&lt;name&gt;.xml.</summary>
		public GH_SettingsServer(string name)
		{
			_file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", name + ".xml");
			if (File.Exists(_file))
				foreach (XElement entry in XDocument.Load(_file).Root.Elements("entry"))
					_values[(string)entry.Attribute("key")] = entry.Value;
		}

		public int Count => _values.Count;
		public bool ConstainsEntry(string key) => key != null && _values.ContainsKey(key);

		/// <summary>
		/// This stub has only string, bool and int overloads; Grasshopper's settings server also
		/// has them for other types such as double.
		/// </summary>
		public string GetValue(string key, string default_value) => _values.TryGetValue(key, out string value) ? value : default_value;
		public bool GetValue(string key, bool default_value) => _values.TryGetValue(key, out string value) && bool.TryParse(value, out bool b) ? b : default_value;
		public int GetValue(string key, int default_value) => _values.TryGetValue(key, out string value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : default_value;

		public void SetValue(string key, string value) { _values[key] = value ?? ""; Save(); }
		public void SetValue(string key, bool value) => SetValue(key, value ? "true" : "false");
		public void SetValue(string key, int value) => SetValue(key, value.ToString(CultureInfo.InvariantCulture));

		void Save()
		{
			if (_file == null) return;
			Directory.CreateDirectory(Path.GetDirectoryName(_file));
			new XDocument(new XElement("settings", _values.Select(p => new XElement("entry", new XAttribute("key", p.Key), p.Value)))).Save(_file);
		}

		internal void Write(GH_IWriter writer)
		{
			writer.SetInt32("Count", _values.Count);
			int i = 0;
			foreach (KeyValuePair<string, string> pair in _values)
			{
				writer.SetString("Key", i, pair.Key);
				writer.SetString("Value", i++, pair.Value);
			}
		}

		internal void Read(GH_IReader reader)
		{
			_values.Clear();
			int count = reader.GetInt32("Count");
			for (int i = 0; i < count; i++) _values[reader.GetString("Key", i)] = reader.GetString("Value", i);
		}
	}
}
