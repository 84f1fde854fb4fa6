using System;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using System.IO;
using Raven;
using Raven.Core.Utils;

namespace Raven.Core.Services
{
    /// <summary>
    /// Singleton service that monitors Grasshopper document changes.
    /// Provides event notifications when the active Grasshopper document changes.
    /// Thread-safe singleton implementation.
    /// </summary>
    public class DocumentChangeNotifier
    {
        /// <summary>
        /// Fires when the active document changes due to user action (File > New, File > Open, or clicking different window)
        /// Also fires when switching between canvas windows.
        /// </summary>
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        /// <summary>
        /// Fires when the active document is mutated on canvas (objects added or deleted).
        /// Only raised while pending run reviews or highlights are active.
        /// </summary>
        public event EventHandler<CanvasMutatedEventArgs> CanvasMutated;

        /// <summary>
        /// Null until Instance is first read; the constructor then subscribes, so reading Instance
        /// has the side effect of hooking canvas events.
        /// </summary>
        private static DocumentChangeNotifier _instance;
        private static readonly object _lock = new object();
        
        private GH_Document _lastKnownDocument;
        private Guid _lastKnownDocumentId = Guid.Empty;
        private string _lastKnownDocumentPath;
        private GH_Document _subscribedTopLevelDocument;
        private Guid _subscribedTopLevelDocumentId = Guid.Empty;
        private bool _isSubscribed;

        /// <summary>
        /// Gets the singleton instance of DocumentChangeNotifier.
        /// Thread-safe lazy initialization.
        /// </summary>
        public static DocumentChangeNotifier Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Double-checked lock: the outer test avoids locking once created, the inner
                    // test stops two threads that both saw null from each constructing and
                    // subscribing.
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new DocumentChangeNotifier();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private constructor to enforce singleton pattern.
        /// Automatically subscribes to document change events.
        /// </summary>
        private DocumentChangeNotifier()
        {
            Subscribe();
        }

        /// <summary>
        /// Subscribe to document change events from Grasshopper and individual canvases.
        /// </summary>
        public void Subscribe()
        {
            // Subscribe runs from the constructor and can be called again; the flag keeps handlers
            // from being attached twice.
            if (_isSubscribed)
            {
                return;
            }

            // Any exception leaves _isSubscribed false, so a later Subscribe call retries the
            // whole sequence.
            try
            {
                // Subscribe directly to active canvas
                var activeCanvas = Grasshopper.Instances.ActiveCanvas;
                if (activeCanvas != null)
                {
                    activeCanvas.DocumentChanged += OnCanvasDocumentChanged;
                    Log.Debug("[DocumentChangeNotifier] Subscribed to ActiveCanvas.DocumentChanged");
                    
                    // Initialize last known document to current state
                    _lastKnownDocument = DocumentHelper.GetTopLevelDocument(activeCanvas.Document);
                    // With no active document the id stays Guid.Empty, so the first real switch is
                    // never taken for cluster navigation.
                    if (_lastKnownDocument != null)
                    {
                        _lastKnownDocumentId = _lastKnownDocument.DocumentID;
                        _lastKnownDocumentPath = _lastKnownDocument.FilePath;
                    }

                    // The global top-level document is preferred over the one derived from the
                    // canvas, which is only a fallback when the global lookup gives null.
                    SyncDocumentEventSubscriptions(DocumentHelper.GetTopLevelDocument() ?? _lastKnownDocument);
                }

                // Also monitor for new canvases being created
                Grasshopper.Instances.CanvasCreated += OnCanvasCreated;
                // Set only after every hook is attached; an exception earlier leaves the service
                // unsubscribed.
                _isSubscribed = true;
                
                Log.Debug("[DocumentChangeNotifier] Subscribed to document change events");
            }
            catch (Exception ex)
            {
                Log.Error($"[DocumentChangeNotifier] Error subscribing to events: {ex.Message}");
            }
        }

        /// <summary>
        /// Unsubscribe from document change events.
        /// </summary>
        public void Unsubscribe()
        {
            if (!_isSubscribed)
            {
                return;
            }

            try
            {
                // Unsubscribe from active canvas
                var activeCanvas = Grasshopper.Instances.ActiveCanvas;
                // Only the current active canvas is detached; canvases hooked through
                // OnCanvasCreated keep their handler.
                if (activeCanvas != null)
                {
                    activeCanvas.DocumentChanged -= OnCanvasDocumentChanged;
                }

                // Passing null drops the ObjectsAdded and ObjectsDeleted handlers on the tracked
                // document without attaching new ones.
                SyncDocumentEventSubscriptions(null);

                Grasshopper.Instances.CanvasCreated -= OnCanvasCreated;
                _isSubscribed = false;
                
                Log.Debug("[DocumentChangeNotifier] Unsubscribed from document change events");
            }
            catch (Exception ex)
            {
                Log.Error($"[DocumentChangeNotifier] Error unsubscribing from events: {ex.Message}");
            }
        }

        /// <summary>
        /// Called when a new canvas is created. Subscribes to its DocumentChanged event.
        /// </summary>
        private void OnCanvasCreated(GH_Canvas canvas)
        {
            try
            {
                // Unsubscribe first to avoid duplicates, then subscribe
                canvas.DocumentChanged -= OnCanvasDocumentChanged;
                // Removing before adding keeps exactly one handler if the same canvas is reported
                // more than once.
                canvas.DocumentChanged += OnCanvasDocumentChanged;
                SyncDocumentEventSubscriptions(DocumentHelper.GetTopLevelDocument() ?? canvas.Document);
                
                Log.Debug("[DocumentChangeNotifier] Subscribed to new canvas document changed event");
            }
            catch (Exception ex)
            {
                Log.Error($"[DocumentChangeNotifier] Error in OnCanvasCreated: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles canvas document switches. Navigation that keeps the same top-level document
        /// (e.g. inside a cluster) is ignored; a different top-level document raises DocumentChanged.
        /// </summary>
        private void OnCanvasDocumentChanged(object sender, GH_CanvasDocumentChangedEventArgs e)
        {
            try
            {
                GH_Document newGhDoc = e.NewDocument;
                GH_Document oldGhDoc = e.OldDocument;

                Log.Debug($"[DocumentChangeNotifier] CanvasDocumentChanged: NewDocumentId={newGhDoc?.DocumentID}, OldDocumentId={oldGhDoc?.DocumentID}");

                // Guard against no-op events
                if (newGhDoc == null && oldGhDoc == null)
                {
                    Log.Debug($"[DocumentChangeNotifier] Ignored event: both documents null");
                    return;
                }

                // Reference equality: the same instance on both sides is not a switch.
                if (newGhDoc != null && oldGhDoc != null && newGhDoc == oldGhDoc)
                {
                    Log.Debug($"[DocumentChangeNotifier] Ignored event: same document instance");
                    return;
                }

                // Resolve the top-level document for the new side; cluster navigation keeps it unchanged.
                GH_Document topDoc = DocumentHelper.GetTopLevelDocument(newGhDoc) ?? DocumentHelper.GetActiveTopLevelDocument();
                // Guid.Empty when no top-level document resolves; the cluster test below needs a
                // non-empty known id, so an empty id always takes the switch path.
                Guid topId = topDoc?.DocumentID ?? Guid.Empty;

                // Cluster path: top-level document Guid unchanged since last event
                // -> user moved between related canvases inside the same open document.
                if (topId == _lastKnownDocumentId && _lastKnownDocumentId != Guid.Empty)
                {
                    Log.Debug($"[DocumentChangeNotifier] Cluster navigation detected, top-level document unchanged: {_lastKnownDocumentPath ?? "Untitled"}");
                    return;
                }

                // Document switch path: top-level document Guid changed (user switched to a different document)
                string newPath = topDoc?.FilePath;
                string newName = !string.IsNullOrEmpty(newPath)
                    ? System.IO.Path.GetFileName(newPath)
                    : topDoc?.DisplayName ?? "Untitled";

                string oldName = !string.IsNullOrEmpty(_lastKnownDocumentPath)
                    ? System.IO.Path.GetFileName(_lastKnownDocumentPath)
                    : _lastKnownDocument?.DisplayName ?? "Untitled";

                Log.Debug($"[DocumentChangeNotifier] Document changed from '{oldName}' to '{newName}'");

                // The event args are built before the last-known fields are overwritten, so Old*
                // holds the previous document and New* the current one.
                var eventArgs = new DocumentChangedEventArgs
                {
                    OldDocumentId = _lastKnownDocumentId,
                    OldDocumentPath = _lastKnownDocumentPath,
                    OldDocumentName = oldName,
                    NewDocumentId = topId,
                    NewDocumentPath = newPath,
                    NewDocumentName = newName
                };

                _lastKnownDocument = topDoc;
                _lastKnownDocumentId = topId;
                _lastKnownDocumentPath = newPath;
                // Object-level subscriptions follow the new top-level document before listeners
                // are told, so mutations seen from inside a handler already come from it.
                SyncDocumentEventSubscriptions(topDoc);

                DocumentChanged?.Invoke(this, eventArgs);
            }
            catch (Exception ex)
            {
                Log.Error($"[DocumentChangeNotifier] Error in OnCanvasDocumentChanged: {ex.Message}");
            }
        }

        /// <summary>
        /// Keeps at most one document hooked for ObjectsAdded and ObjectsDeleted. A null document
        /// just detaches the current one.
        /// </summary>
        private void SyncDocumentEventSubscriptions(GH_Document newDocument)
        {
            var newDocumentId = newDocument?.DocumentID ?? Guid.Empty;

            if (_subscribedTopLevelDocument != null && _subscribedTopLevelDocumentId != Guid.Empty)
            {
                // The id and the instance must both match to skip; a new instance carrying the
                // same id is still resubscribed.
                if (newDocumentId == _subscribedTopLevelDocumentId && ReferenceEquals(_subscribedTopLevelDocument, newDocument))
                {
                    return;
                }

                try
                {
                    _subscribedTopLevelDocument.ObjectsAdded -= OnDocumentObjectsAdded;
                    _subscribedTopLevelDocument.ObjectsDeleted -= OnDocumentObjectsDeleted;
                    Log.Debug("[DocumentChangeNotifier] Unsubscribed from previous GH_Document object events");
                }
                catch (Exception ex)
                {
                    Log.Error($"[DocumentChangeNotifier] Error unsubscribing from GH_Document events: {ex.Message}");
                }
            }

            // Cleared even if unsubscribing threw, so a failed detach is never retried on the old
            // document.
            _subscribedTopLevelDocument = null;
            _subscribedTopLevelDocumentId = Guid.Empty;

            if (newDocument == null)
            {
                return;
            }

            try
            {
                // Remove-then-add prevents a second handler if this document was hooked by an
                // earlier path.
                newDocument.ObjectsAdded -= OnDocumentObjectsAdded;
                newDocument.ObjectsAdded += OnDocumentObjectsAdded;
                newDocument.ObjectsDeleted -= OnDocumentObjectsDeleted;
                newDocument.ObjectsDeleted += OnDocumentObjectsDeleted;
                // Recorded only after all four handler changes succeed; on failure the tracked
                // document stays null.
                _subscribedTopLevelDocument = newDocument;
                _subscribedTopLevelDocumentId = newDocumentId;
                Log.Debug($"[DocumentChangeNotifier] Subscribed to GH_Document object events for '{newDocument.DisplayName}'");
            }
            catch (Exception ex)
            {
                Log.Error($"[DocumentChangeNotifier] Error subscribing to GH_Document events: {ex.Message}");
            }
        }

        private void OnDocumentObjectsAdded(object sender, GH_DocObjectEventArgs e)
        {
            RaiseCanvasMutated(e.Document, "objects_added", e.ObjectCount);
        }

        private void OnDocumentObjectsDeleted(object sender, GH_DocObjectEventArgs e)
        {
            RaiseCanvasMutated(e.Document, "objects_deleted", e.ObjectCount);
        }

        private void RaiseCanvasMutated(GH_Document document, string reason, int objectCount)
        {
            try
            {
                // Nothing is raised while no run review or highlight is pending, so listeners
                // never see mutations outside those periods.
                if (!PendingRunReviewService.HasActiveReviews
                    && !CanvasUI.PendingRunHighlightService.HasActiveHighlights)
                {
                    return;
                }

                // The global top-level document wins over the event's own document, so a change
                // inside a cluster is reported against its top-level document.
                GH_Document topDoc = DocumentHelper.GetTopLevelDocument() ?? document;
                if (topDoc == null)
                {
                    return;
                }

                string docPath = topDoc.FilePath;
                // The file name is used when saved, otherwise the display name; an untitled
                // document gives the display name, which may itself be null.
                string docName = !string.IsNullOrEmpty(docPath)
                    ? Path.GetFileName(docPath)
                    : topDoc.DisplayName;

                Log.Debug($"[DocumentChangeNotifier] Canvas mutated ({reason}, objects={objectCount}) in '{docName ?? "Untitled"}'");

                CanvasMutated?.Invoke(this, new CanvasMutatedEventArgs
                {
                    DocumentId = topDoc.DocumentID,
                    DocumentPath = docPath,
                    DocumentName = docName,
                    Reason = reason,
                    ObjectCount = objectCount
                });
            }
            catch (Exception ex)
            {
                Log.Error($"[DocumentChangeNotifier] Error raising canvas mutated event: {ex.Message}");
            }
        }

        /// <summary>
        /// Get the current active Grasshopper document information.
        /// </summary>
        public DocumentInfo GetCurrentDocumentInfo()
        {
            // Uses GetActiveTopLevelDocument, unlike the handlers, which prefer
            // GetTopLevelDocument.
            GH_Document doc = DocumentHelper.GetActiveTopLevelDocument();
            
            if (doc == null)
            {
                return new DocumentInfo
                {
                    DocumentId = Guid.Empty,
                    DocumentPath = null,
                    DocumentName = null,
                    HasDocument = false
                };
            }

            string docPath = doc.FilePath;
            string docName = !string.IsNullOrEmpty(docPath)
                ? System.IO.Path.GetFileName(docPath)
                : doc.DisplayName;

            return new DocumentInfo
            {
                DocumentId = doc.DocumentID,
                DocumentPath = docPath,
                DocumentName = docName,
                HasDocument = true
            };
        }
    }

    /// <summary>
    /// Event arguments for document change events.
    /// </summary>
    public class DocumentChangedEventArgs : EventArgs
    {
        /// <summary>
        /// ID of the old document.
        /// </summary>
        public Guid OldDocumentId { get; set; }

        /// <summary>
        /// File path of the old document, or null if untitled.
        /// </summary>
        public string OldDocumentPath { get; set; }

        /// <summary>
        /// Filename of the old document.
        /// </summary>
        public string OldDocumentName { get; set; }

        /// <summary>
        /// ID of the new (active) document.
        /// </summary>
        public Guid NewDocumentId { get; set; }

        /// <summary>
        /// File path of the new document, or null if untitled.
        /// </summary>
        public string NewDocumentPath { get; set; }

        /// <summary>
        /// Filename of the new document.
        /// </summary>
        public string NewDocumentName { get; set; }
    }

    /// <summary>
    /// Information about a Grasshopper document.
    /// </summary>
    public class DocumentInfo
    {
        /// <summary>
        /// ID of the document.
        /// </summary>
        public Guid DocumentId { get; set; }

        /// <summary>
        /// File path of the document, or null if untitled/not saved.
        /// </summary>
        public string DocumentPath { get; set; }

        /// <summary>
        /// Filename of the document.
        /// </summary>
        public string DocumentName { get; set; }

        /// <summary>
        /// Whether a document is currently active.
        /// </summary>
        public bool HasDocument { get; set; }
    }

    /// <summary>
    /// Event arguments for top-level active document mutations on canvas.
    /// </summary>
    public class CanvasMutatedEventArgs : EventArgs
    {
        /// <summary>
        /// ID of the mutated top-level document.
        /// </summary>
        public Guid DocumentId { get; set; }

        /// <summary>
        /// File path of the mutated top-level document, or null if untitled.
        /// </summary>
        public string DocumentPath { get; set; }

        /// <summary>
        /// Name of the mutated top-level document.
        /// </summary>
        public string DocumentName { get; set; }

        /// <summary>
        /// Mutation reason such as objects_added or objects_deleted.
        /// </summary>
        public string Reason { get; set; } = string.Empty;

        /// <summary>
        /// Number of objects involved in the GH document mutation event.
        /// </summary>
        public int ObjectCount { get; set; }
    }
}
