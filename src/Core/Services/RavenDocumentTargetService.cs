/*
 * Keeps one Grasshopper document as Raven's current target, stored as an ID and a file path, and
 * resolves that record back to an open document when asked. Lookups first try the active top-level
 * document and then walk the document server, mapping each entry to its top-level document and
 * skipping IDs already seen. If the recorded document has been closed, GetTargetDocument adopts
 * the active document instead. Callers can pick a target by ID string or path through
 * TrySetTargetDocument, and DocumentInfo reports a document, or HasDocument false when there is
 * none. The lock guards only reads and writes of the two fields; document lookups run outside it.
 */
using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Raven.Core.Utils;

namespace Raven.Core.Services
{
    /// <summary>
    /// Holds the Grasshopper document currently selected as the Raven target.
    /// </summary>
    public static class RavenDocumentTargetService
    {
        /// <summary>
        /// Both fields are read and written together under this lock, so a reader never pairs one
        /// document's ID with another document's path.
        /// </summary>
        private static readonly object LockObject = new object();
        /// <summary>
        /// Guid.Empty here, together with a null path, means no target has been chosen yet.
        /// </summary>
        private static Guid _targetDocumentId = Guid.Empty;
        private static string _targetDocumentPath = null;

        public static void EnsureInitializedFromActiveDocument()
        {
            lock (LockObject)
            {
                if (_targetDocumentId != Guid.Empty)
                    return;
            }

            // The lookup runs outside the lock, so the target is checked again under it: a target
            // set meanwhile is kept, and the active document is only adopted when there is none.
            GH_Document activeDoc = DocumentHelper.GetActiveTopLevelDocument();
            if (activeDoc != null)
            {
                lock (LockObject)
                {
                    if (_targetDocumentId == Guid.Empty)
                        SetTargetDocument(activeDoc);
                }
            }
        }

        public static GH_Document GetTargetDocument()
        {
            Guid targetId;
            string targetPath;
            lock (LockObject)
            {
                targetId = _targetDocumentId;
                targetPath = _targetDocumentPath;
            }

            // Either field alone is enough to search by, since FindOpenDocument accepts a match on
            // the ID or on the path.
            if (targetId != Guid.Empty || !string.IsNullOrWhiteSpace(targetPath))
            {
                GH_Document target = FindOpenDocument(targetId, targetPath);
                if (target != null)
                    return target;

                Log.Debug($"[RavenDocumentTarget] Target document is no longer open. id={targetId}, path={targetPath ?? "<none>"}");
            }

            // If the recorded target is closed, or none was ever set, the active document becomes
            // the new target and is returned, and that may be null. A target set by another call
            // meanwhile is not replaced.
            GH_Document active = DocumentHelper.GetActiveTopLevelDocument();
            if (active != null)
            {
                lock (LockObject)
                {
                    // Both fields are compared with the snapshot taken above, so a change made by
                    // another caller while the lookup ran is detected and left in place.
                    if (_targetDocumentId == targetId && _targetDocumentPath == targetPath)
                        SetTargetDocument(active);
                }
            }

            return active;
        }

        public static DocumentInfo GetTargetDocumentInfo()
        {
            return ToInfo(GetTargetDocument());
        }

        public static IReadOnlyList<DocumentInfo> GetOpenDocumentInfos()
        {
            List<DocumentInfo> docs = new List<DocumentInfo>();
            foreach (GH_Document doc in GetOpenTopLevelDocuments())
                docs.Add(ToInfo(doc));

            return docs;
        }

        public static bool TrySetTargetDocument(string documentId, string documentPath, out DocumentInfo info, out string error)
        {
            error = null;
            Guid parsedId = Guid.Empty;
            // A blank ID leaves parsedId as Guid.Empty, so the search matches on the path alone;
            // with a blank path as well, nothing is found and the call fails with the not-open
            // error.
            if (!string.IsNullOrWhiteSpace(documentId) && !Guid.TryParse(documentId, out parsedId))
            {
                info = new DocumentInfo { HasDocument = false };
                error = "Invalid Grasshopper document id: " + documentId;
                return false;
            }

            GH_Document doc = FindOpenDocument(parsedId, documentPath);
            if (doc == null)
            {
                info = new DocumentInfo { HasDocument = false };
                error = "Grasshopper document is not open.";
                return false;
            }

            SetTargetDocument(doc);
            info = ToInfo(doc);
            return true;
        }

        public static DocumentInfo SetTargetDocument(GH_Document doc)
        {
            // The stored target is the top-level document, so choosing a nested document records
            // its parent; the passed document is used when no parent is found.
            GH_Document topDoc = DocumentHelper.GetTopLevelDocument(doc) ?? doc;
            lock (LockObject)
            {
                _targetDocumentId = topDoc.DocumentID;
                _targetDocumentPath = topDoc.FilePath;
            }

            Log.Debug($"[RavenDocumentTarget] Target set to {GetDocumentName(topDoc)} ({topDoc.DocumentID})");
            return ToInfo(topDoc);
        }

        private static GH_Document FindOpenDocument(Guid documentId, string documentPath)
        {
            foreach (GH_Document doc in GetOpenTopLevelDocuments())
            {
                // Each document's ID is tested before its path, and the first match on either
                // wins, so the active document, which is enumerated first, takes precedence.
                if (documentId != Guid.Empty && doc.DocumentID == documentId)
                    return doc;
                if (PathsEqual(doc.FilePath, documentPath))
                    return doc;
            }

            return null;
        }

        private static IEnumerable<GH_Document> GetOpenTopLevelDocuments()
        {
            // Tracks IDs already yielded, so a top-level document reached both as the active one
            // and through the server, or through several server entries, is returned once.
            HashSet<Guid> seen = new HashSet<Guid>();
            GH_Document active = DocumentHelper.GetActiveTopLevelDocument();
            if (active != null && seen.Add(active.DocumentID))
                yield return active;

            GH_DocumentServer server = Instances.DocumentServer;
            // Without a document server, only the active document is yielded.
            if (server == null)
                yield break;

            foreach (GH_Document doc in server)
            {
                if (doc == null)
                    continue;

                GH_Document topDoc = DocumentHelper.GetTopLevelDocument(doc);
                if (topDoc != null && seen.Add(topDoc.DocumentID))
                    yield return topDoc;
            }
        }

        private static DocumentInfo ToInfo(GH_Document doc)
        {
            if (doc == null)
                return new DocumentInfo { HasDocument = false };

            return new DocumentInfo
            {
                HasDocument = true,
                DocumentId = doc.DocumentID,
                DocumentPath = doc.FilePath,
                DocumentName = GetDocumentName(doc)
            };
        }

        private static string GetDocumentName(GH_Document doc)
        {
            // Unsaved documents have no path, so the display name is used, or "Untitled" when that
            // is null.
            if (string.IsNullOrWhiteSpace(doc.FilePath))
                return doc.DisplayName ?? "Untitled";
            return System.IO.Path.GetFileName(doc.FilePath);
        }

        private static bool PathsEqual(string left, string right)
        {
            // Blank paths never match, so two unsaved documents are not treated as the same file.
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
                return false;
            // Example: "C:\Work\..\Work\a.GH" normalizes to "C:\Work\a.GH", which equals
            // "c:\work\a.gh" because the comparison ignores case.
            return string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizePath(string path)
        {
            try
            {
                return System.IO.Path.GetFullPath(path);
            }
            catch
            {
                // A path that GetFullPath rejects is compared exactly as it was given.
                return path;
            }
        }
    }
}
