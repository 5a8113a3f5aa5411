// Stand-in for Grasshopper's parameters: typed data holders that are wired to each other
// (sources and recipients), collect data from their sources or from their own persistent data,
// and are either free-floating on the canvas or the inputs and outputs of a component.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
	public interface IGH_Param : IGH_ActiveObject
	{
		IList<IGH_Param> Sources { get; }
		IList<IGH_Param> Recipients { get; }
		int SourceCount { get; }
		void AddSource(IGH_Param source);
		void AddSource(IGH_Param source, int index);
		void RemoveSource(IGH_Param source);
		void RemoveAllSources();
		bool Optional { get; set; }
		GH_ParamAccess Access { get; set; }
		GH_ParamWireDisplay WireDisplay { get; set; }
		string TypeName { get; }
		IGH_Structure VolatileData { get; }
		int VolatileDataCount { get; }
	}

	public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_ParamWiring where T : class, IGH_Goo
	{
		readonly List<IGH_Param> _sources = new List<IGH_Param>();
		readonly List<IGH_Param> _recipients = new List<IGH_Param>();
		List<Guid> _pendingSources;

		protected GH_Param(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access)
			: base(name, nickname, description, category, subCategory)
		{
			Access = access;
		}

		public IList<IGH_Param> Sources => _sources.AsReadOnly();
		public IList<IGH_Param> Recipients => _recipients.AsReadOnly();
		public int SourceCount => _sources.Count;
		public bool Optional { get; set; }
		public GH_ParamAccess Access { get; set; }
		public GH_ParamWireDisplay WireDisplay { get; set; } = GH_ParamWireDisplay.@default;
		public abstract string TypeName { get; }
		public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();
		readonly GH_Structure<T> m_data = new GH_Structure<T>();
		public IGH_Structure VolatileData => m_data;
		public int VolatileDataCount => m_data.DataCount;

		public override void CreateAttributes() => Attributes = new GH_Attributes<IGH_Param>(this);

		public void AddSource(IGH_Param source) => AddSource(source, _sources.Count);
		public void AddSource(IGH_Param source, int index)
		{
			if (source == null || source == this || _sources.Contains(source)) return;
			_sources.Insert(Math.Max(0, Math.Min(index, _sources.Count)), source);
			(source as IGH_ParamWiring)?.AddRecipient(this);
			ExpireSolution(false);
		}
		public void RemoveSource(IGH_Param source)
		{
			if (!_sources.Remove(source)) return;
			(source as IGH_ParamWiring)?.RemoveRecipient(this);
			ExpireSolution(false);
		}
		public void RemoveAllSources()
		{
			foreach (IGH_Param source in _sources.ToList()) RemoveSource(source);
		}

		void IGH_ParamWiring.AddRecipient(IGH_Param recipient) { if (!_recipients.Contains(recipient)) _recipients.Add(recipient); }
		void IGH_ParamWiring.RemoveRecipient(IGH_Param recipient) => _recipients.Remove(recipient);
		/// <summary>Cuts every wire into and out of this parameter (when it leaves a document).</summary>
		void IGH_ParamWiring.Isolate()
		{
			RemoveAllSources();
			foreach (IGH_Param recipient in _recipients.ToList()) recipient.RemoveSource(this);
		}

		/// <summary>Turns an incoming value into this parameter's type, or returns null.</summary>
		protected abstract T Convert(IGH_Goo value);
		/// <summary>Reads one persistent value back from its archived text.</summary>
		protected virtual T Parse(string text) => null;

		public override void ClearData()
		{
			base.ClearData();
			m_data.Clear();
		}

		/// <summary>Collects the sources' data (or the persistent data when unwired).</summary>
		public override void ComputeData()
		{
			_timer.Start();
			m_data.Clear();
			if (Locked) { _timer.Stop(); return; }
			if (_sources.Count == 0)
				foreach (var branch in PersistentData.Branches)
					foreach (T item in branch.Value) m_data.Append(item, branch.Key);
			foreach (IGH_Param source in _sources)
			{
				IGH_Structure data = source.VolatileData;
				for (int b = 0; b < data.PathCount; b++)
				{
					GH_Path path = data.get_Path(b);
					List<T> target = m_data.EnsurePath(path);
					foreach (object item in data.get_Branch(b))
					{
						if (item == null) { target.Add(null); continue; }
						T converted = Convert((IGH_Goo)item);
						if (converted == null)
							AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {((IGH_Goo)item).TypeName} to {TypeName}");
						else target.Add(converted);
					}
				}
			}
			_timer.Stop();
			Phase = RuntimeMessages(GH_RuntimeMessageLevel.Error).Count > 0 ? GH_SolutionPhase.Failed : GH_SolutionPhase.Computed;
		}

		public override bool Write(GH_IWriter writer)
		{
			base.Write(writer);
			writer.SetBoolean("Optional", Optional);
			writer.SetInt32("Access", (int)Access);
			writer.SetInt32("WireDisplay", (int)WireDisplay);
			writer.SetInt32("SourceCount", _sources.Count);
			for (int i = 0; i < _sources.Count; i++) writer.SetGuid("Source", i, _sources[i].InstanceGuid);
			if (PersistentData.DataCount > 0)
			{
				GH_IWriter data = writer.CreateChunk("PersistentData");
				int b = 0;
				foreach (var branch in PersistentData.Branches)
				{
					GH_IWriter chunk = data.CreateChunk("Branch", b++);
					chunk.SetString("Path", branch.Key.ToString());
					// Each persistent item is archived as its ToString text, and Read rebuilds it
					// through Parse, whose base version gives null in this stub. Grasshopper
					// instead archives every persistent value through that value's own serializer,
					// together with its type, so each value reads back as it was written.
					for (int i = 0; i < branch.Value.Count; i++) chunk.SetString("Item", i, branch.Value[i]?.ToString() ?? "");
				}
			}
			return true;
		}

		public override bool Read(GH_IReader reader)
		{
			base.Read(reader);
			bool optional = false;
			reader.TryGetBoolean("Optional", ref optional);
			Optional = optional;
			int access = (int)Access, wires = 0, count = 0;
			if (reader.TryGetInt32("Access", ref access)) Access = (GH_ParamAccess)access;
			if (reader.TryGetInt32("WireDisplay", ref wires)) WireDisplay = (GH_ParamWireDisplay)wires;
			reader.TryGetInt32("SourceCount", ref count);
			_pendingSources = Enumerable.Range(0, count).Select(i => reader.GetGuid("Source", i)).ToList();
			PersistentData.Clear();
			GH_IReader data = reader.FindChunk("PersistentData");
			for (int b = 0; data != null && data.FindChunk("Branch", b) != null; b++)
			{
				GH_IReader chunk = data.FindChunk("Branch", b);
				GH_Path path = new GH_Path(chunk.GetString("Path").Trim('{', '}').Split(';').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray());
				List<T> items = PersistentData.EnsurePath(path);
				for (int i = 0; chunk.ItemExists("Item", i); i++) items.Add(Parse(chunk.GetString("Item", i)));
			}
			// Inside a live document the wires are restored now; a document being read restores
			// them once all of its objects exist.
			GH_Document document = OnPingDocument();
			if (document != null) ResolveSources(document);
			ExpireSolution(false);
			return true;
		}

		void IGH_ParamWiring.ResolveSources(GH_Document document) => ResolveSources(document);
		void IGH_ParamWiring.AppendVolatile(IGH_Goo item, GH_Path path) => m_data.Append(item == null ? null : Convert(item), path);
		void ResolveSources(GH_Document document)
		{
			if (_pendingSources == null) return;
			List<Guid> pending = _pendingSources;
			_pendingSources = null;
			RemoveAllSources();
			foreach (Guid id in pending)
				if (document.FindObject(id, true) is IGH_Param source) AddSource(source);
		}
	}

	/// <summary>What parameters of any data type do to each other and what their component does to them.</summary>
	internal interface IGH_ParamWiring
	{
		void AddRecipient(IGH_Param recipient);
		void RemoveRecipient(IGH_Param recipient);
		void ResolveSources(GH_Document document);
		void Isolate();
		void AppendVolatile(IGH_Goo item, GH_Path path);
	}
}
