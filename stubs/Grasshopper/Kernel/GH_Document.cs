// Stand-in for Grasshopper's document: the ordered table of objects on a canvas, its identity
// and file, the Rhino document it belongs to, a value table of named strings stored with it, undo,
// selection, the events the plug-in listens to, and the solution that computes every active
// object after its upstream objects. It reads and writes itself through GH_IO archives.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Undo;
using Rhino;

namespace Grasshopper.Kernel
{
	public class GH_DocObjectEventArgs : EventArgs
	{
		public GH_DocObjectEventArgs(GH_Document document, IList<IGH_DocumentObject> objects) { Document = document; Objects = objects; }
		public GH_Document Document { get; }
		public IList<IGH_DocumentObject> Objects { get; }
	}

	public class GH_SolutionEventArgs : EventArgs
	{
		public GH_SolutionEventArgs(GH_Document document) { Document = document; }
		public GH_Document Document { get; }
	}

	public sealed class GH_Document : GH_ISerializable, IDisposable
	{
		readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();

		public GH_Document()
		{
			DocumentID = Guid.NewGuid();
			UndoServer = new GH_UndoServer(this);
			UndoUtil = new GH_UndoUtility(this);
		}

		/// <summary>Whether any document may solve at all.</summary>
		public static bool EnableSolutions { get; set; } = true;

		public Guid DocumentID { get; private set; }
		public string FilePath { get; set; }
		public string DisplayName => string.IsNullOrEmpty(FilePath) ? "unnamed" : Path.GetFileNameWithoutExtension(FilePath);
		/// <summary>The object that owns this document when it lives inside one (a cluster); null at top level.</summary>
		public IGH_DocumentObject Owner { get; set; }
		public RhinoDoc RhinoDocument { get; set; }
		public bool Enabled { get; set; } = true;
		public int SolutionDepth { get; private set; }
		public bool IsModified { get; set; }
		/// <summary>True for a document that lives inside another object (a cluster).</summary>
		public bool Nested { get; set; }
		public GH_SettingsServer ValueTable { get; } = new GH_SettingsServer();
		public GH_UndoServer UndoServer { get; }
		public GH_UndoUtility UndoUtil { get; }

		public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();
		public int ObjectCount => _objects.Count;

		public event EventHandler<GH_DocObjectEventArgs> ObjectsAdded;
		public event EventHandler<GH_DocObjectEventArgs> ObjectsDeleted;
		public event EventHandler<GH_SolutionEventArgs> SolutionEnd;
		public event EventHandler<EventArgs> UndoStateChanged;

		public void Modified() => IsModified = true;
		internal void OnUndoStateChanged() => UndoStateChanged?.Invoke(this, EventArgs.Empty);

		/// <summary>Adds the object at index (or at the end); with update, a solution runs afterwards.</summary>
		public bool AddObject(IGH_DocumentObject obj, bool update, int index = -1)
		{
			if (obj == null || _objects.Contains(obj)) return false;
			if (obj.Attributes == null) obj.CreateAttributes();
			if (obj is GH_DocumentObject own) own.SetDocument(this);
			_objects.Insert(index < 0 || index > _objects.Count ? _objects.Count : index, obj);
			Modified();
			ObjectsAdded?.Invoke(this, new GH_DocObjectEventArgs(this, new[] { obj }));
			if (update) NewSolution(false);
			return true;
		}

		/// <summary>Removes the object and cuts every wire into and out of it.</summary>
		public bool RemoveObject(IGH_DocumentObject obj, bool update)
		{
			if (obj == null || !_objects.Remove(obj)) return false;
			foreach (IGH_Param param in ParamsOf(obj)) (param as IGH_ParamWiring)?.Isolate();
			if (obj is GH_DocumentObject own) own.SetDocument(null);
			Modified();
			ObjectsDeleted?.Invoke(this, new GH_DocObjectEventArgs(this, new[] { obj }));
			if (update) NewSolution(false);
			return true;
		}

		/// <summary>Finds an object by instance id; with nested, parameters inside components are searched too.</summary>
		public IGH_DocumentObject FindObject(Guid id, bool nested)
		{
			foreach (IGH_DocumentObject obj in _objects)
			{
				if (obj.InstanceGuid == id) return obj;
				if (nested && obj is IGH_Component component)
					foreach (IGH_Param p in component.Params.Input.Concat(component.Params.Output))
						if (p.InstanceGuid == id) return p;
			}
			return null;
		}

		static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject obj)
		{
			if (obj is IGH_Component component) return component.Params.Input.Concat(component.Params.Output);
			if (obj is IGH_Param param) return new[] { param };
			return Enumerable.Empty<IGH_Param>();
		}

		static IGH_ActiveObject TopLevel(IGH_Param param) => param.Attributes?.GetTopLevel?.DocObject as IGH_ActiveObject ?? param;

		/// <summary>Clears the data of everything downstream of obj so it computes again.</summary>
		internal void ExpireDownstream(IGH_ActiveObject obj)
		{
			var pending = new Stack<IGH_ActiveObject>(new[] { obj });
			var seen = new HashSet<IGH_ActiveObject>();
			while (pending.Count > 0)
			{
				IGH_ActiveObject current = pending.Pop();
				if (!seen.Add(current)) continue;
				if (current != obj) current.ClearData();
				foreach (IGH_Param p in ParamsOf(current))
					foreach (IGH_Param recipient in p.Recipients) pending.Push(TopLevel(recipient));
			}
		}

		/// <summary>Computes every active object whose data is expired, upstream objects first.
		/// With expireAllObjects, everything is computed afresh.</summary>
		public void NewSolution(bool expireAllObjects)
		{
			if (!Enabled || !EnableSolutions || SolutionDepth > 0) return;
			SolutionDepth++;
			try
			{
				List<IGH_ActiveObject> active = _objects.OfType<IGH_ActiveObject>().ToList();
				if (expireAllObjects) foreach (IGH_ActiveObject obj in active) obj.ClearData();
				var done = new HashSet<IGH_ActiveObject>();
				foreach (IGH_ActiveObject obj in active) Solve(obj, done, new HashSet<IGH_ActiveObject>());
			}
			finally { SolutionDepth--; }
			SolutionEnd?.Invoke(this, new GH_SolutionEventArgs(this));
		}

		void Solve(IGH_ActiveObject obj, HashSet<IGH_ActiveObject> done, HashSet<IGH_ActiveObject> path)
		{
			if (done.Contains(obj) || !path.Add(obj)) return;
			IEnumerable<IGH_Param> inputs = obj is IGH_Component component ? component.Params.Input : ParamsOf(obj);
			foreach (IGH_Param input in inputs)
				foreach (IGH_Param source in input.Sources) Solve(TopLevel(source), done, path);
			if (obj.Phase == GH_SolutionPhase.Blank && !obj.Locked) obj.ComputeData();
			done.Add(obj);
		}

		/// <summary>Selects whatever the relevant-object data names (for a group: its members).</summary>
		public void Select(GH_RelevantObjectData data)
		{
			foreach (IGH_DocumentObject obj in _objects)
				if (obj.Attributes != null) obj.Attributes.Selected = data.Objects.Contains(obj.InstanceGuid);
		}

		public int SelectedCount => _objects.Count(o => o.Attributes?.Selected == true);

		public bool Write(GH_IWriter writer)
		{
			writer.SetGuid("DocumentID", DocumentID);
			GH_IWriter values = writer.CreateChunk("ValueTable");
			ValueTable.Write(values);
			GH_IWriter objects = writer.CreateChunk("DefinitionObjects");
			objects.SetInt32("ObjectCount", _objects.Count);
			for (int i = 0; i < _objects.Count; i++)
			{
				GH_IWriter chunk = objects.CreateChunk("Object", i);
				chunk.SetGuid("GUID", _objects[i].ComponentGuid);
				chunk.SetString("Name", _objects[i].Name);
				if (!_objects[i].Write(chunk.CreateChunk("Container"))) return false;
			}
			return true;
		}

		/// <summary>Adds the archived objects (made again through the component server), then
		/// restores the wires between them.</summary>
		public bool Read(GH_IReader reader)
		{
			DocumentID = reader.GetGuid("DocumentID");
			GH_IReader values = reader.FindChunk("ValueTable");
			if (values != null) ValueTable.Read(values);
			GH_IReader objects = reader.FindChunk("DefinitionObjects");
			if (objects == null) return false;
			int count = objects.GetInt32("ObjectCount");
			var added = new List<IGH_DocumentObject>();
			for (int i = 0; i < count; i++)
			{
				GH_IReader chunk = objects.FindChunk("Object", i);
				IGH_DocumentObject obj = Instances.ComponentServer.EmitObject(chunk.GetGuid("GUID"));
				if (obj == null) throw new InvalidOperationException($"No component of kind {chunk.GetGuid("GUID")} ({chunk.GetString("Name")}) is loaded.");
				obj.CreateAttributes();
				if (!obj.Read(chunk.FindChunk("Container"))) return false;
				AddObject(obj, false);
				added.Add(obj);
			}
			foreach (IGH_DocumentObject obj in added)
				foreach (IGH_Param param in ParamsOf(obj)) (param as IGH_ParamWiring)?.ResolveSources(this);
			foreach (GH_Group group in added.OfType<GH_Group>()) group.ExpireCaches();
			return true;
		}

		public void Dispose()
		{
			foreach (IGH_DocumentObject obj in _objects.ToList()) RemoveObject(obj, false);
		}
	}

	/// <summary>Opens a document from its file and saves it back.</summary>
	public sealed class GH_DocumentIO
	{
		public GH_DocumentIO() { }
		public GH_DocumentIO(GH_Document document) { Document = document; }
		public GH_Document Document { get; set; }

		/// <summary>Reads the file (XML for .ghx, compressed otherwise) into a new Document.</summary>
		public bool Open(string path)
		{
			if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
			var archive = new GH_Archive();
			bool xml = string.Equals(Path.GetExtension(path), ".ghx", StringComparison.OrdinalIgnoreCase);
			if (!(xml ? archive.Deserialize_Xml(File.ReadAllText(path)) : archive.Deserialize_Binary(File.ReadAllBytes(path)))) return false;
			var document = new GH_Document();
			if (!archive.ExtractObject(document, "Definition")) return false;
			document.FilePath = path;
			document.IsModified = false;
			Document = document;
			return true;
		}

		/// <summary>Writes the document without asking anything: XML for .ghx, compressed otherwise.</summary>
		public bool SaveQuiet(string path)
		{
			if (Document == null || string.IsNullOrEmpty(path)) return false;
			var archive = new GH_Archive();
			if (!archive.AppendObject(Document, "Definition")) return false;
			if (string.Equals(Path.GetExtension(path), ".ghx", StringComparison.OrdinalIgnoreCase)) File.WriteAllText(path, archive.Serialize_Xml());
			else File.WriteAllBytes(path, archive.Serialize_Binary());
			Document.FilePath = path;
			Document.IsModified = false;
			return true;
		}
	}

	/// <summary>What a click or a selection gesture refers to; for a group, its members.</summary>
	public sealed class GH_RelevantObjectData
	{
		public GH_RelevantObjectData(PointF pt) { }
		internal HashSet<Guid> Objects { get; } = new HashSet<Guid>();
		public void CreateGroupData(GH_Group group)
		{
			Objects.Clear();
			foreach (Guid id in group.ObjectIDs) Objects.Add(id);
		}
	}
}
