// Stand-in for Rhino's RhinoCommon SDK: documents, their tables, undo records and document/object events.
using System.Text;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino;

public partial class DocumentEventArgs : EventArgs
{
	internal DocumentEventArgs(RhinoDoc document) => Document = document;
	public RhinoDoc Document { get; }
	public uint DocumentSerialNumber => Document.RuntimeSerialNumber;
}

public sealed partial class RhinoDoc
{
	private static readonly List<RhinoDoc> s_open = new();
	private static uint s_lastSerial;
	private static uint s_lastUndoSerial;

	private sealed class UndoRecord
	{
		internal uint Serial;
		internal string Description;
		internal bool DropIfEmpty;
		internal readonly List<(Action Undo, Action Redo)> Steps = new();
	}

	private readonly List<UndoRecord> _open = new();
	private readonly Stack<UndoRecord> _undo = new();
	private readonly Stack<UndoRecord> _redo = new();
	private bool _replaying;
	internal int CommandDepth;

	private RhinoDoc()
	{
		RuntimeSerialNumber = ++s_lastSerial;
		DocumentId = (int)RuntimeSerialNumber;
		Objects = new ObjectTable(this);
		Layers = new LayerTable();
		Groups = new GroupTable(this);
		Strings = new StringTable(this);
		Manifest = new ManifestTable(this);
		InstanceDefinitions = new InstanceDefinitionTable();
		Views = new ViewTable(this);
	}

	public static RhinoDoc ActiveDoc { get; private set; }

	public static event EventHandler<DocumentEventArgs> NewDocument;
#pragma warning disable CS0067 // the stand-in opens no files, so EndOpenDocument never fires
	public static event EventHandler<DocumentEventArgs> EndOpenDocument;
#pragma warning restore CS0067
	public static event EventHandler<DocumentEventArgs> CloseDocument;
	public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;
	public static event EventHandler<DocumentEventArgs> EndSaveDocument;
	public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
	public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
	public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
	public static event EventHandler<RhinoObjectEventArgs> PurgeRhinoObject;
	public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
	public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
	public static event EventHandler<RhinoTransformObjectsEventArgs> BeforeTransformObjects;
	public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
	public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
	public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
	public static event EventHandler<UserStringChangedArgs> UserStringChanged;

	public class UserStringChangedArgs : EventArgs
	{
		internal UserStringChangedArgs(RhinoDoc document) => Document = document;
		public RhinoDoc Document { get; }
	}

	public uint RuntimeSerialNumber { get; }
	/// <summary>The document's id among the open documents.</summary>
	public int DocumentId { get; }
	/// <summary>The file name once saved; null before.</summary>
	public string Name { get; private set; }
	public string Path { get; private set; }

	public ObjectTable Objects { get; }
	public LayerTable Layers { get; }
	public GroupTable Groups { get; }
	public StringTable Strings { get; }
	public ManifestTable Manifest { get; }
	public InstanceDefinitionTable InstanceDefinitions { get; }
	public ViewTable Views { get; }

	/// <summary>The stand-in opens no files, so a document is never part-way through opening.</summary>
	public bool IsOpening => false;
	public bool IsCommandRunning => CommandDepth > 0;

	public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber)
	{
		lock (s_open) return s_open.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);
	}

	/// <summary>The open documents (the stand-in keeps no empty placeholder documents).</summary>
	public static RhinoDoc[] OpenDocuments(bool includeEmpty)
	{
		lock (s_open) return s_open.ToArray();
	}

	// ---- undo -------------------------------------------------------------------------------

	public bool UndoRecordingEnabled { get; set; } = true;

	/// <summary>The innermost record opened by BeginUndoRecord, or 0.</summary>
	public uint CurrentUndoRecordSerialNumber => _open.LastOrDefault(r => !r.DropIfEmpty)?.Serial ?? 0;

	internal bool HasOpenUndoRecord => _open.Count > 0;

	/// <summary>Opens a record that gathers the changes until EndUndoRecord; 0 when recording is off.</summary>
	public uint BeginUndoRecord(string description) => BeginUndoRecord(description, false);

	internal uint BeginUndoRecord(string description, bool dropIfEmpty)
	{
		if (!UndoRecordingEnabled || _replaying) return 0;
		var record = new UndoRecord { Serial = ++s_lastUndoSerial, Description = description ?? "", DropIfEmpty = dropIfEmpty };
		_open.Add(record);
		return record.Serial;
	}

	public bool EndUndoRecord(uint undoRecordSerialNumber)
	{
		var record = _open.FirstOrDefault(r => r.Serial == undoRecordSerialNumber);
		if (record == null) return false;
		_open.Remove(record);
		if (record.Steps.Count == 0 && record.DropIfEmpty) return true;
		_undo.Push(record);
		if (record.Steps.Count > 0) _redo.Clear();
		return true;
	}

	/// <summary>Adds a change to the innermost open record (changes made outside records are not undoable).</summary>
	internal void RecordUndo(Action undo, Action redo)
	{
		if (_replaying || !UndoRecordingEnabled || _open.Count == 0) return;
		_open[_open.Count - 1].Steps.Add((undo, redo));
	}

	public bool Undo() => Replay(_undo, _redo, true);
	public bool Redo() => Replay(_redo, _undo, false);
	public void ClearRedoRecords() => _redo.Clear();

	/// <summary>
	/// The descriptions of the document's undo (or redo) records, the next to replay first; null when
	/// no such document is open. Read by the stand-in of the plug-in's native history helper
	/// (stubs/Rhino/Native), as the real helper reads the host's records.
	/// </summary>
	internal static string[] UndoRecordDescriptions(uint serialNumber, bool redo) =>
		FromRuntimeSerialNumber(serialNumber) is { } document ? (redo ? document._redo : document._undo).Select(r => r.Description).ToArray() : null;

	private bool Replay(Stack<UndoRecord> from, Stack<UndoRecord> to, bool undo)
	{
		if (from.Count == 0 || _replaying) return false;
		var record = from.Pop();
		Command.RaiseUndoRedo(this, new UndoRedoEventArgs(undo, begin: true));
		_replaying = true;
		try
		{
			if (undo) for (var i = record.Steps.Count - 1; i >= 0; i--) record.Steps[i].Undo();
			else foreach (var step in record.Steps) step.Redo();
		}
		finally { _replaying = false; }
		to.Push(record);
		Command.RaiseUndoRedo(this, new UndoRedoEventArgs(undo, begin: false));
		return true;
	}

	// ---- events raised by the tables ----------------------------------------------------------

	internal void OnAdd(RhinoObject item) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(item));
	internal void OnDelete(RhinoObject item) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(item));
	internal void OnUndelete(RhinoObject item) => UndeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(item));
	internal void OnPurge(RhinoObject item) => PurgeRhinoObject?.Invoke(this, new RhinoObjectEventArgs(item));
	internal void OnReplace(RhinoObject old, RhinoObject replacement) => ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(old, replacement));
	internal void OnModifyAttributes(RhinoObject item, ObjectAttributes old) => ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(item, old));
	internal void OnBeforeTransform(RhinoObject[] items, bool copy) => BeforeTransformObjects?.Invoke(this, new RhinoTransformObjectsEventArgs(items, copy));
	internal void OnDeselectAll() => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(this));
	internal void OnUserStringChanged() => UserStringChanged?.Invoke(this, new UserStringChangedArgs(this));

	internal void RaiseSelection(bool selected, RhinoObject[] items) =>
		(selected ? SelectObjects : DeselectObjects)?.Invoke(this, new RhinoObjectSelectionEventArgs(this, selected, items));

	// ---- host side: called by the host program's stand-in (stubs/Rhino) ---------------------

	/// <summary>Opens a new, untitled document, makes it active and raises NewDocument.</summary>
	public static RhinoDoc Create()
	{
		var document = new RhinoDoc();
		lock (s_open) s_open.Add(document);
		NewDocument?.Invoke(null, new DocumentEventArgs(document));
		SetActive(document);
		return document;
	}

	/// <summary>Writes the document's strings and objects as text, takes the file's name and raises EndSaveDocument.</summary>
	public bool SaveAs(string path)
	{
		var text = new StringBuilder();
		foreach (var section in Strings.Sections)
			foreach (var entry in Strings.GetEntryNames(section))
				text.Append("string\t").Append(section).Append('\\').Append(entry).Append('\t').AppendLine(Strings.GetValue(section, entry));
		foreach (var item in Objects)
			text.Append("object\t").Append(item.Id).Append('\t').Append(item.ObjectType).Append('\t').AppendLine(item.Geometry?.GetBoundingBox(true).ToString());
		// The file holds only tab-separated lines: each document string, then each object's id,
		// type and bounding box. Rhino instead writes a .3dm model with the geometry. A path that
		// cannot be written throws here, so this method returns true whenever it returns at all.
		File.WriteAllText(path, text.ToString());
		Path = System.IO.Path.GetFullPath(path);
		Name = System.IO.Path.GetFileName(path);
		EndSaveDocument?.Invoke(this, new DocumentEventArgs(this));
		return true;
	}

	/// <summary>Raises CloseDocument and forgets the document; another open document becomes active.</summary>
	public void Close()
	{
		CloseDocument?.Invoke(this, new DocumentEventArgs(this));
		lock (s_open) s_open.Remove(this);
		if (ActiveDoc == this) SetActive(OpenDocuments(false).LastOrDefault());
	}

	private static void SetActive(RhinoDoc document)
	{
		if (ActiveDoc == document) return;
		ActiveDoc = document;
		if (document != null) ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs(document));
	}
}
