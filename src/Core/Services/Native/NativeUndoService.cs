using System;
using Grasshopper.Kernel;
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
        /// Pushes a record named <paramref name="undoName"/> (holding the state before the call),
        /// runs <paramref name="action"/> and returns its result. A record for a call that left
        /// the document unchanged is removed again, so no empty step sits in the undo list. When
        /// the call throws, a record covering a partial change is kept (the user can undo it) and
        /// the exception is passed on.
        /// </summary>
        public static object InvokeWithNativeUndo(string undoName, Func<object> action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));

            GH_Document? doc = null;
            GH_UndoRecord? record = null;
            string? before = null;
            RavenUiThread.RunSync(() =>
            {
                doc = DocumentHelper.GetTopLevelDocument();
                if (doc == null) return;
                before = PendingRunReviewService.ComputeDocumentFingerprint(doc);
                record = doc.UndoServer.PushUndoRecord(undoName);
            });

            // Without a document there is nothing to record; the call still runs.
            if (doc == null || record == null)
                return action();

            try
            {
                return action();
            }
            finally
            {
                RavenUiThread.RunSync(() => DropIfUnchanged(doc, record, before, undoName));
            }
        }

        private static void DropIfUnchanged(GH_Document doc, GH_UndoRecord record, string? before, string undoName)
        {
            try
            {
                var after = PendingRunReviewService.ComputeDocumentFingerprint(doc);
                if (before != null && after != null && string.Equals(before, after, StringComparison.Ordinal))
                {
                    doc.UndoServer.RemoveRecord(record);
                    Log.Debug($"[NativeUndoService] '{undoName}' changed nothing; undo record removed.");
                }
                else
                {
                    Log.Debug($"[NativeUndoService] Undo record '{undoName}' kept.");
                }
            }
            catch (Exception ex)
            {
                // Keeping a possibly empty record is the safe side: an undo of it restores the
                // state from before the call.
                Log.Error($"[NativeUndoService] Could not compare document state for '{undoName}': {ex.Message}");
            }
        }
    }
}
