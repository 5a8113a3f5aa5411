// Stand-in for Grasshopper's undo: actions that know how to undo and redo themselves, records
// pushed onto a document's undo stack, and the server that walks that stack.
using System;
using System.Collections.Generic;

namespace Grasshopper.Kernel.Undo
{
	public interface IGH_UndoAction
	{
		void Undo(GH_Document doc);
		void Redo(GH_Document doc);
		bool ExpiresSolution { get; }
		bool ExpiresDisplay { get; }
	}

	public abstract class GH_UndoAction : IGH_UndoAction
	{
		public void Undo(GH_Document doc) => Internal_Undo(doc);
		public void Redo(GH_Document doc) => Internal_Redo(doc);
		protected abstract void Internal_Undo(GH_Document doc);
		protected abstract void Internal_Redo(GH_Document doc);
		public virtual bool ExpiresSolution => false;
		public virtual bool ExpiresDisplay => false;
	}

	public sealed class GH_UndoRecord
	{
		internal GH_UndoRecord(string name, IGH_UndoAction action) { Name = name; Action = action; Guid = Guid.NewGuid(); }
		public string Name { get; }
		public Guid Guid { get; }
		/// <summary>
		/// A record in this stub holds a single action; Grasshopper's undo record holds a list of
		/// actions that are undone and redone together.
		/// </summary>
		public IGH_UndoAction Action { get; }
	}

	public sealed class GH_UndoServer
	{
		readonly GH_Document _document;
		readonly Stack<GH_UndoRecord> _undo = new Stack<GH_UndoRecord>();
		readonly Stack<GH_UndoRecord> _redo = new Stack<GH_UndoRecord>();
		internal GH_UndoServer(GH_Document document) { _document = document; }

		public int UndoCount => _undo.Count;
		public int RedoCount => _redo.Count;

		internal void Push(GH_UndoRecord record)
		{
			_undo.Push(record);
			_redo.Clear();
			_document.OnUndoStateChanged();
		}

		public void Clear()
		{
			_undo.Clear();
			_redo.Clear();
			_document.OnUndoStateChanged();
		}

		public bool Undo() => Walk(_undo, _redo, true);
		public bool Redo() => Walk(_redo, _undo, false);

		bool Walk(Stack<GH_UndoRecord> from, Stack<GH_UndoRecord> to, bool undo)
		{
			if (from.Count == 0) return false;
			GH_UndoRecord record = from.Pop();
			if (undo) record.Action.Undo(_document); else record.Action.Redo(_document);
			to.Push(record);
			_document.OnUndoStateChanged();
			if (record.Action.ExpiresSolution) _document.NewSolution(false);
			return true;
		}
	}

	public sealed class GH_UndoUtility
	{
		readonly GH_Document _document;
		internal GH_UndoUtility(GH_Document document) { _document = document; }

		/// <summary>Pushes the action as a named record and returns the record's id.</summary>
		public Guid RecordEvent(string name, IGH_UndoAction action)
		{
			if (action == null) return Guid.Empty;
			var record = new GH_UndoRecord(name, action);
			_document.UndoServer.Push(record);
			return record.Guid;
		}
	}
}
