// Stand-in for the host's undo: records of undo actions, taken back on Undo and put forward again on Redo.
using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;

namespace Grasshopper.Kernel.Undo
{
    /// <summary>One change that can be taken back and put forward again.</summary>
    public abstract class GH_UndoAction
    {
        public void Undo(GH_Document doc) => Internal_Undo(doc);
        public void Redo(GH_Document doc) => Internal_Redo(doc);
        protected abstract void Internal_Undo(GH_Document doc);
        protected abstract void Internal_Redo(GH_Document doc);
    }

    public class GH_UndoRecord
    {
        public GH_UndoRecord(string name, GH_UndoAction action) { Name = name; Action = action; }
        public string Name { get; }
        public Guid Guid { get; } = Guid.NewGuid();
        internal GH_UndoAction Action { get; }
    }

    public class GH_UndoServer
    {
        private readonly GH_Document _document;
        private readonly List<GH_UndoRecord> _undo = new List<GH_UndoRecord>();
        private readonly List<GH_UndoRecord> _redo = new List<GH_UndoRecord>();

        public GH_UndoServer(GH_Document document) { _document = document; }

        public int UndoCount => _undo.Count;
        public int RedoCount => _redo.Count;
        public List<string> UndoNames => _undo.Select(r => r.Name).Reverse().ToList();

        /// <summary>A new record clears the redo list.</summary>
        public Guid PushUndoRecord(string name, GH_UndoAction action)
        {
            var record = new GH_UndoRecord(name, action);
            _undo.Add(record);
            _redo.Clear();
            return record.Guid;
        }

        public void Undo() => Move(_undo, _redo, r => r.Action.Undo(_document));
        public void Redo() => Move(_redo, _undo, r => r.Action.Redo(_document));

        private static void Move(List<GH_UndoRecord> from, List<GH_UndoRecord> to, Action<GH_UndoRecord> run)
        {
            if (from.Count == 0) return;
            var record = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            run(record);
            to.Add(record);
        }
    }

    /// <summary>What RecordUndoEvent keeps: the archived state of one object, swapped with its current state.</summary>
    internal sealed class GH_ObjectStateAction : GH_UndoAction
    {
        private readonly IGH_DocumentObject _obj;
        private GH_Archive _state = new GH_Archive();

        public GH_ObjectStateAction(IGH_DocumentObject obj) { _obj = obj; _state.AppendObject(obj, "Object"); }

        protected override void Internal_Undo(GH_Document doc) => Swap();
        protected override void Internal_Redo(GH_Document doc) => Swap();

        private void Swap()
        {
            var current = new GH_Archive();
            current.AppendObject(_obj, "Object");
            _state.ExtractObject(_obj, "Object");
            _state = current;
        }
    }
}
