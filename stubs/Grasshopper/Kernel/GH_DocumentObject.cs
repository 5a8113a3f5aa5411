// Stand-in for Grasshopper's document objects: identity (names, instance and kind guids), canvas
// attributes (bounds, pivot, grips), the archive Write/Read every object supports, and active
// objects that take part in a solution (phase, runtime messages, locking, expiry).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
	public interface IGH_InstanceDescription
	{
		string Name { get; set; }
		string NickName { get; set; }
		string Description { get; set; }
		string Category { get; set; }
		string SubCategory { get; set; }
		Guid InstanceGuid { get; }
		void NewInstanceGuid();
		void NewInstanceGuid(Guid uuid);
	}

	/// <summary>
	/// Grasshopper's handler gets a GH_ObjectChangedEventArgs that tells what changed. This stub's
	/// handler gets only plain EventArgs.
	/// </summary>
	public delegate void ObjectChangedEventHandler(IGH_DocumentObject sender, EventArgs e);

	public interface IGH_DocumentObject : IGH_InstanceDescription, GH_ISerializable
	{
		Guid ComponentGuid { get; }
		IGH_Attributes Attributes { get; set; }
		void CreateAttributes();
		GH_IconDisplayMode IconDisplayMode { get; set; }
		event ObjectChangedEventHandler ObjectChanged;
		GH_Document OnPingDocument();
	}

	public interface IGH_ActiveObject : IGH_DocumentObject
	{
		bool Locked { get; set; }
		GH_SolutionPhase Phase { get; set; }
		TimeSpan ProcessorTime { get; }
		void ExpireSolution(bool recompute);
		IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
		void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
		void ClearData();
		void ComputeData();
	}

	public abstract class GH_DocumentObject : IGH_DocumentObject
	{
		GH_Document _document;

		protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
		{
			Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
			InstanceGuid = Guid.NewGuid();
		}

		public string Name { get; set; }
		public string NickName { get; set; }
		public string Description { get; set; }
		public string Category { get; set; }
		public string SubCategory { get; set; }
		public Guid InstanceGuid { get; private set; }
		public abstract Guid ComponentGuid { get; }
		public IGH_Attributes Attributes { get; set; }
		public GH_IconDisplayMode IconDisplayMode { get; set; } = GH_IconDisplayMode.application;
		public event ObjectChangedEventHandler ObjectChanged;

		public void NewInstanceGuid() => InstanceGuid = Guid.NewGuid();
		public virtual void NewInstanceGuid(Guid uuid) => InstanceGuid = uuid;

		public abstract void CreateAttributes();

		internal void SetDocument(GH_Document document) => _document = document;
		public virtual GH_Document OnPingDocument() => _document ?? (Attributes?.Parent?.DocObject as GH_DocumentObject)?.OnPingDocument();

		/// <summary>Tells listeners (and the owning document) that this object changed.</summary>
		public void OnObjectChanged()
		{
			ObjectChanged?.Invoke(this, EventArgs.Empty);
			OnPingDocument()?.Modified();
		}

		public virtual bool Write(GH_IWriter writer)
		{
			writer.SetGuid("InstanceGuid", InstanceGuid);
			writer.SetString("Name", Name);
			writer.SetString("NickName", NickName);
			writer.SetString("Description", Description ?? "");
			writer.SetInt32("IconDisplay", (int)IconDisplayMode);
			if (Attributes != null) Attributes.Write(writer.CreateChunk("Attributes"));
			return true;
		}

		public virtual bool Read(GH_IReader reader)
		{
			InstanceGuid = reader.GetGuid("InstanceGuid");
			Name = reader.GetString("Name");
			NickName = reader.GetString("NickName");
			if (reader.ItemExists("Description")) Description = reader.GetString("Description");
			int icon = 0;
			if (reader.TryGetInt32("IconDisplay", ref icon)) IconDisplayMode = (GH_IconDisplayMode)icon;
			GH_IReader attributes = reader.FindChunk("Attributes");
			if (attributes != null)
			{
				if (Attributes == null) CreateAttributes();
				Attributes.Read(attributes);
			}
			return true;
		}

		public override string ToString() => $"{Name} ({NickName})";
	}

	public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
	{
		readonly Dictionary<GH_RuntimeMessageLevel, List<string>> _messages = new Dictionary<GH_RuntimeMessageLevel, List<string>>();
		protected readonly Stopwatch _timer = new Stopwatch();

		protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
			: base(name, nickname, description, category, subCategory) { }

		public bool Locked { get; set; }
		public GH_SolutionPhase Phase { get; set; } = GH_SolutionPhase.Blank;
		public TimeSpan ProcessorTime => _timer.Elapsed;

		public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
			_messages.TryGetValue(level, out List<string> list) ? list.AsReadOnly() : (IList<string>)new string[0];

		public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
		{
			if (!_messages.TryGetValue(level, out List<string> list)) _messages[level] = list = new List<string>();
			list.Add(text);
		}

		/// <summary>Drops the computed data so the next solution computes this object again; with
		/// recompute, a solution is started at once in the owning document.</summary>
		public virtual void ExpireSolution(bool recompute)
		{
			// Unlike Grasshopper, whose ExpireSolution also raises the SolutionExpired event, this
			// stub raises no event. It only clears this object's data, clears everything
			// downstream, and with recompute starts a solution in the owning document.
			ClearData();
			OnPingDocument()?.ExpireDownstream(this);
			if (recompute) OnPingDocument()?.NewSolution(false);
		}

		public virtual void ClearData()
		{
			_messages.Clear();
			_timer.Reset();
			Phase = GH_SolutionPhase.Blank;
		}

		public abstract void ComputeData();

		public override bool Write(GH_IWriter writer)
		{
			base.Write(writer);
			if (Locked) writer.SetBoolean("Enabled", false);
			return true;
		}

		public override bool Read(GH_IReader reader)
		{
			base.Read(reader);
			bool enabled = true;
			reader.TryGetBoolean("Enabled", ref enabled);
			Locked = !enabled;
			return true;
		}
	}
}
