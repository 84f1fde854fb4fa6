using System;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Undo;
using Raven.Core.Utils;

namespace Raven.Core.Services.Native
{
    /// <summary>
    /// Wraps a canvas-editing call in one undo record on the Raven target document, so the user
    /// takes the whole call back with a single Ctrl+Z.
    /// </summary>
    public static class NativeUndoService
    {
        /// <summary>
        /// Archives the document, runs <paramref name="action"/> and returns its result. When the
        /// call changed the document, a record named <paramref name="undoName"/> that puts the
        /// archived state back is pushed; a call that changed nothing leaves no record. When the
        /// call throws, a record covering a partial change is kept (the user can undo it) and the
        /// exception is passed on.
        /// </summary>
        public static object InvokeWithNativeUndo(string undoName, Func<object> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));

            GH_Document? doc = null;
            byte[]? before = null;
            RavenUiThread.RunSync(() =>
            {
                doc = DocumentHelper.GetTopLevelDocument();
                before = Archive(doc);
            });

            // Without a document there is nothing to record; the call still runs.
            if (doc == null || before == null)
                return action();

            try
            {
                return action();
            }
            finally
            {
                RavenUiThread.RunSync(() => RecordIfChanged(doc, before, undoName));
            }
        }

        private static void RecordIfChanged(GH_Document doc, byte[] before, string undoName)
        {
            try
            {
                var after = Archive(doc);
                if (after != null && after.SequenceEqual(before))
                {
                    Log.Debug($"[NativeUndoService] '{undoName}' changed nothing; no undo record.");
                    return;
                }
                doc.UndoServer.PushUndoRecord(undoName, new DocumentStateAction(before));
                Log.Debug($"[NativeUndoService] Undo record '{undoName}' pushed.");
            }
            catch (Exception ex)
            {
                Log.Error($"[NativeUndoService] Could not record undo for '{undoName}': {ex.Message}");
            }
        }

        /// <summary>The document as a binary archive, or null when there is none or it cannot be archived.</summary>
        private static byte[]? Archive(GH_Document? doc)
        {
            if (doc == null) return null;
            var archive = new GH_Archive();
            return archive.AppendObject(doc, "Definition") ? archive.Serialize_Binary() : null;
        }

        /// <summary>
        /// Keeps the archived document from the other side of the call: undo loads the state from before it,
        /// redo the state from after it, each time keeping the state it replaced.
        /// </summary>
        private sealed class DocumentStateAction : GH_UndoAction
        {
            private byte[] _state;

            public DocumentStateAction(byte[] state) { _state = state; }

            protected override void Internal_Undo(GH_Document doc) => Swap(doc);
            protected override void Internal_Redo(GH_Document doc) => Swap(doc);

            private void Swap(GH_Document doc)
            {
                var current = Archive(doc);
                if (!new GhxLoaderService().LoadGhxIntoDocument(doc, _state, clearCanvas: true)) return;
                // The ids are read again from the loaded document's value table.
                RavenObjectStore.For(doc).InvalidateCaches();
                if (current != null) _state = current;
            }
        }
    }
}
