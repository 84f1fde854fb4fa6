/*
 * Hosts the chat web page in an always-on-top Eto form and keeps that page informed about changes
 * to the host document. The constructor builds the API object, wraps the WebView in a facade, and
 * hands both to a controller that loads the configured base URL. It then subscribes to the shared
 * DocumentChangeNotifier. Document and canvas events are turned into JSON and pushed into the page
 * as script calls, which are queued onto the UI thread with AsyncInvoke. Closing, Closed and
 * disposal each clear the pending review and highlight services. Disposal also detaches the event
 * handlers and releases the WebView.
 */
using System;
using System.Diagnostics;
using Eto.Forms;
using Eto.Drawing;
using Newtonsoft.Json;
using Raven.Core.Services;
using Raven.Core.Configuration;
using Raven.CanvasUI;

namespace Raven.WebChat.WebView
{
    /// <summary>
    /// Raven Chat WebView popup window using Eto.Forms.WebView.
    /// </summary>
    public class WebViewPopup : Form
    {
        private Eto.Forms.WebView? _webView;
        /// <summary>
        /// Nulled in Dispose; queued AsyncInvoke callbacks read it with ?. so a script pushed after
        /// disposal is dropped instead of throwing.
        /// </summary>
        private EtoWebViewFacade? _facade;
        private WebViewController? _controller;
        private readonly PublishedFunctions? _api;
        /// <summary>
        /// Set only after both handlers are attached, so repeat Subscribe or Unsubscribe calls
        /// neither attach handlers twice nor detach handlers that were never attached.
        /// </summary>
        private bool _documentChangeSubscribed = false;

        /// <summary>
        /// Creates a new Raven Chat popup window.
        /// </summary>
        public WebViewPopup()
        {
            // The whole setup runs inside one try so any failure is logged, shown, cleaned up and
            // rethrown, and the caller never receives a half-built window.
            try
            {
                Log.Debug("[WebViewPopup] Constructor called");

                // Configure form properties
                Closing += (_, _) => HandleWindowClosing("closing");
                // Closing and Closed both run the clearing routine, and Dispose runs it again;
                // nothing here records whether it already ran.
                Closed += (_, _) => HandleWindowClosing("closed");
                Title = "Raven Chat";
                // The WebView is created with this same size and then fills the form once it
                // becomes Content.
                ClientSize = new Size(400, 800);
                Topmost = true;
                Log.Debug("[WebViewPopup] Form properties set");

                // Create API instance
                Log.Debug("[WebViewPopup] Creating PublishedFunctions API");
                // The API receives this form, so exposed functions can refer to the hosting
                // window.
                _api = new PublishedFunctions(this);

                // Create Eto WebView
                Log.Debug("[WebViewPopup] Creating Eto.Forms.WebView control");
                _webView = new Eto.Forms.WebView
                {
                    Size = ClientSize
                };

                // Wrap the WebView in a facade
                Log.Debug("[WebViewPopup] Creating EtoWebView facade");
                _facade = new EtoWebViewFacade(_webView);

                // Create controller to handle navigation and JS callbacks
                var baseUrl = AppSettingsService.GetChatBaseUrl();
                Log.Debug($"[WebViewPopup] Base URL: {baseUrl}");

                Log.Debug("[WebViewPopup] Creating WebViewController");
                // Both the facade and the API must exist before this line because the controller
                // takes both.
                _controller = new WebViewController(_facade, _api, baseUrl);

                // Navigate to base URL
                Log.Debug("[WebViewPopup] Navigating to base URL");
                _controller.NavigateToBase();

                // Subscribe to document change notifications
                SubscribeToDocumentChanges();

                // Set content
                Content = _webView;
                Log.Debug("[WebViewPopup] WebViewPopup initialized successfully");
            }
            catch (Exception ex)
            {
                Log.Error($"[WebViewPopup] Constructor error: {ex.Message}");
                Log.Error($"[WebViewPopup] Stack trace: {ex.StackTrace}");

                // Delegate to Eto MessageBox to avoid WinForms dependency
                MessageBox.Show(this, $"Failed to create Raven Chat window:\n\n{ex.Message}\n\nThis may be due to a WebView compatibility issue with your Rhino version.\n\nPlease check the logs for more details.", "Raven Error", MessageBoxType.Error);

                // Clean up and rethrow
                try
                {
                    // The exception escapes before any caller can dispose the form, so the cleanup
                    // runs here inline. Unsubscribing does nothing if setup failed before the
                    // subscription flag was set.
                    UnsubscribeFromDocumentChanges();
                    _facade?.Detach();
                    _webView?.Dispose();
                }
                catch (Exception cleanupEx)
                {
                    Log.Error($"[WebViewPopup] Error during cleanup: {cleanupEx.Message}");
                }
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        private void SubscribeToDocumentChanges()
        {
            if (_documentChangeSubscribed) return;

            try
            {
                DocumentChangeNotifier.Instance.DocumentChanged += OnDocumentChanged;
                DocumentChangeNotifier.Instance.CanvasMutated += OnCanvasMutated;
                _documentChangeSubscribed = true;
                Log.Debug("[WebViewPopup] Subscribed to document and canvas change notifications");
            }
            catch (Exception ex)
            {
                Log.Error($"[WebViewPopup] Error subscribing to document changes: {ex.Message}");
            }
        }

        private void UnsubscribeFromDocumentChanges()
        {
            if (!_documentChangeSubscribed) return;

            try
            {
                DocumentChangeNotifier.Instance.DocumentChanged -= OnDocumentChanged;
                DocumentChangeNotifier.Instance.CanvasMutated -= OnCanvasMutated;
                _documentChangeSubscribed = false;
                Log.Debug("[WebViewPopup] Unsubscribed from document and canvas change notifications");
            }
            catch (Exception ex)
            {
                Log.Error($"[WebViewPopup] Error unsubscribing from document changes: {ex.Message}");
            }
        }

        /// <summary>
        /// JSON is built on whichever thread raises the notifier event, but the script itself runs
        /// later on the UI thread.
        /// </summary>
        private void OnCanvasMutated(object? sender, CanvasMutatedEventArgs e)
        {
            try
            {
                // These property names become the JSON keys the page reads; the document id is
                // sent as its ToString text.
                var notification = new
                {
                    type = "canvas_mutated",
                    documentId = e.DocumentId.ToString(),
                    documentPath = e.DocumentPath,
                    documentName = e.DocumentName,
                    reason = e.Reason,
                    objectCount = e.ObjectCount
                };
                var notificationJson = JsonConvert.SerializeObject(notification);
                // The && guard turns the call into a no-op while the page has not yet defined its
                // handler, for example during loading; the JSON is inlined as an object literal.
                var script = $@"window.__onRavenCanvasMutated && window.__onRavenCanvasMutated({notificationJson});";

                Log.Debug($"[WebViewPopup] Pushing canvas mutation notification to JS: {e.Reason} ({e.ObjectCount})");

                // AsyncInvoke queues the work without waiting. Errors inside the callback are
                // caught there because the outer try has already returned by the time it runs.
                Application.Instance.AsyncInvoke(() =>
                {
                    try
                    {
                        _facade?.ExecuteScriptAsync(script);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"[WebViewPopup] Error executing canvas mutation script: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Error($"[WebViewPopup] Error in OnCanvasMutated: {ex.Message}");
            }
        }

        /// <summary>
        /// Same pattern as OnCanvasMutated, but it carries both the old and the new document's id,
        /// path and name.
        /// </summary>
        private void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
        {
            try
            {
                var notification = new
                {
                    type = "document_changed",
                    oldDocumentId = e.OldDocumentId.ToString(),
                    oldDocumentPath = e.OldDocumentPath,
                    oldDocumentName = e.OldDocumentName,
                    newDocumentId = e.NewDocumentId.ToString(),
                    newDocumentPath = e.NewDocumentPath,
                    newDocumentName = e.NewDocumentName
                };
                var notificationJson = JsonConvert.SerializeObject(notification);
                var script = $@"window.__onRavenDocumentChanged && window.__onRavenDocumentChanged({notificationJson});";

                Log.Debug($"[WebViewPopup] Pushing document change notification to JS: {e.NewDocumentName}");

                Application.Instance.AsyncInvoke(() =>
                {
                    try
                    {
                        _facade?.ExecuteScriptAsync(script);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"[WebViewPopup] Error executing document change script: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Error($"[WebViewPopup] Error in OnDocumentChanged: {ex.Message}");
            }
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Managed resources are released only on the explicit disposal path, not from a
            // finalizer.
            if (disposing)
            {
                HandleWindowClosing("dispose");
                UnsubscribeFromDocumentChanges();
                _facade?.Detach();
                _webView?.Dispose();
                // Nulling the fields after Detach and Dispose means late callbacks see null and
                // skip their work.
                _webView = null;
                _facade = null;
                _controller = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Static because it only touches static services. Failures are logged rather than thrown,
        /// so clearing can never block closing or disposal.
        /// </summary>
        private static void HandleWindowClosing(string reason)
        {
            try
            {
                Log.Debug($"[WebViewPopup] Clearing pending highlights on {reason}");
                PendingRunReviewService.ClearAll();
                PendingRunHighlightService.ClearAll();
            }
            catch (Exception ex)
            {
                Log.Error($"[WebViewPopup] Failed to clear pending highlights on {reason}: {ex.Message}");
            }
        }

    }
}
