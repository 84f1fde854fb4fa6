/*
 * Hosts the chat web page in a top-most WinForms window and bridges document and canvas events
 * into it as JavaScript calls. The constructor sets up the window and starts an async chain: the
 * environment is created off the UI thread, then the control, facade, controller and event
 * subscriptions are built on the form thread. Every step checks IsDisposed first, because the
 * window can close while the chain is still running. Closing, closed and dispose all clear pending
 * highlights. Dispose tears the pieces down in reverse order, so late event callbacks find a null
 * facade and do nothing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Raven.Core.Services;

namespace Raven.WebChat.WebView
{
    /// <summary>
    /// Rhino 7 compatible WebView2 popup form that mirrors the Rhino 8 functionality
    /// </summary>
    public class WebView2Popup : Form
    {
        private WebView2? _webView2;
        private WinFormsWebView2Facade? _facade;
        private WebViewController? _controller;
        private PublishedFunctions? _api;
        /// <summary>
        /// Set to true only after every step of FinishWebView2Initialization has succeeded.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Guards against subscribing twice, which would push every notification to the page twice.
        /// </summary>
        private bool _documentChangeSubscribed = false;

        public WebView2Popup()
        {
            try
            {
                Log.Debug("[WebView2Popup] Constructor called");
                // Subscribe to form closing and closed events to clear highlights.
                this.FormClosing += (_, _) => HandleWindowClosing("form closing");
                // Both closing events and Dispose route here, so the clearing can run more than
                // once for a single close.
                this.FormClosed += (_, _) => HandleWindowClosing("form closed");
                
                // Create form immediately for Rhino 7 compatibility
                InitializeForRhino7();
            }
            catch (Exception ex)
            {
                // Only failures in the synchronous setup reach this handler; WebView2 errors
                // surface later through ShowInitializationError. The rethrow lets the caller see
                // that the window could not be built.
                Log.Error($"[WebView2Popup] Constructor error: {ex.Message}");
                MessageBox.Show(
                    $"Failed to create Raven Chat window: {ex.Message}\n\nPlease check the logs for more details.", 
                    "Raven Error", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Error
                );
                throw;
            }
        }

        private void InitializeForRhino7()
        {
            try
            {
                Log.Debug("[WebView2Popup] Initializing form for Rhino 7");
                
                // Set form properties for external window behavior
                this.Text = "Raven Chat (R7)";
                this.Size = new System.Drawing.Size(400, 800);
                this.TopMost = true;

                // Start WebView2 initialization asynchronously and log failures.
                _ = InitializeWebView2Async().ContinueWith(
                    task =>
                    {
                        if (task.IsFaulted)
                        {
                            Log.Error($"[WebView2Popup] WebView2 initialization failed: "
                                + $"{task.Exception?.GetBaseException().Message}");
                        }
                    },
                    System.Threading.Tasks.TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                Log.Error($"[WebView2Popup] InitializeForRhino7 error: {ex.Message}");
                throw;
            }
        }

        private async Task InitializeWebView2Async()
        {
            CoreWebView2Environment environment;
            try
            {
                Log.Debug("[WebView2Popup] Starting WebView2 async initialization");

                // Create WebView2 environment with proper user data folder
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RavenWebView2Data");
                
                Log.Debug($"[WebView2Popup] User data folder: {userDataFolder}");
                Log.Debug("[WebView2Popup] Creating CoreWebView2Environment");
                
                // ConfigureAwait(false) lets the rest of this method resume on a pool thread,
                // which is why the control creation below is marshalled back to the form thread.
                environment = await CoreWebView2Environment.CreateAsync(
                    userDataFolder: userDataFolder).ConfigureAwait(false);

                // If the form was disposed while the environment was being created,
                // RunOnFormThread drops this call and initialization stops silently.
                RunOnFormThread(() => InitializeWebView2ControlOnUiThread(environment));
            }
            catch (Exception ex)
            {
                Log.Error($"[WebView2Popup] Error initializing WebView2: {ex.Message}");
                Log.Error($"[WebView2Popup] Stack trace: {ex.StackTrace}");
                
                ShowInitializationError(ex);
            }
        }

        /// <summary>
        /// async void because it is queued as a plain Action; every exception is caught inside,
        /// since none could reach a caller.
        /// </summary>
        private async void InitializeWebView2ControlOnUiThread(CoreWebView2Environment environment)
        {
            try
            {
                // The form may have closed between the BeginInvoke being queued and this call
                // running.
                if (IsDisposed)
                {
                    return;
                }

                Log.Debug("[WebView2Popup] Creating WebView2 control");

                // Create WebView2 control
                _webView2 = new WebView2
                {
                    Dock = DockStyle.Fill
                };
                
                Log.Debug("[WebView2Popup] Adding WebView2 to form controls");
                
                // Add to form.
                this.Controls.Add(_webView2);

                Log.Debug("[WebView2Popup] Ensuring CoreWebView2 is ready");

                // Ensure CoreWebView2 is created
                await _webView2.EnsureCoreWebView2Async(environment);

                RunOnFormThread(FinishWebView2Initialization);
            }
            catch (Exception ex)
            {
                Log.Error($"[WebView2Popup] Error initializing WebView2 control: {ex.Message}");
                Log.Error($"[WebView2Popup] Stack trace: {ex.StackTrace}");
                
                ShowInitializationError(ex);
            }
        }

        private void FinishWebView2Initialization()
        {
            try
            {
                // A null control means the earlier step never got this far, so there is nothing to
                // wire up.
                if (IsDisposed || _webView2 == null)
                {
                    return;
                }

                Log.Debug("[WebView2Popup] Creating PublishedFunctions API");
                
                // Create API using existing adapter
                _api = new PublishedFunctions(new Eto.Forms.Panel());
                
                Log.Debug("[WebView2Popup] Creating WinForms facade");

                // Create facade
                _facade = new WinFormsWebView2Facade(_webView2);

                // Create controller - reuse existing base URL and navigation logic
                var baseUrl = Raven.Core.Configuration.AppSettingsService.GetChatBaseUrl();
                Log.Debug($"[WebView2Popup] Base URL: {baseUrl}");

                Log.Debug("[WebView2Popup] Creating WebViewController");
                _controller = new WebViewController(_facade, _api, baseUrl);

                Log.Debug("[WebView2Popup] Navigating to base URL");
                _controller.NavigateToBase();

                // Subscribe to document change events so the web UI gets notified
                // when the user switches Grasshopper documents.
                SubscribeToDocumentChanges();

                _isInitialized = true;
                Log.Debug("[WebView2Popup] WebView2 initialized successfully for Rhino 7");
            }
            catch (Exception ex)
            {
                Log.Error($"[WebView2Popup] Error initializing WebView2: {ex.Message}");
                Log.Error($"[WebView2Popup] Stack trace: {ex.StackTrace}");
                
                ShowInitializationError(ex);
            }
        }

        /// <summary>
        /// Returns without doing anything on a disposed form. Otherwise BeginInvoke queues the
        /// action without waiting for it when called off the UI thread, and on the UI thread the
        /// action runs at once. Marshalling failures are logged and not rethrown.
        /// </summary>
        private void RunOnFormThread(Action action)
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }
            catch (Exception marshalEx)
            {
                Log.Error($"[WebView2Popup] Error marshalling to form thread: {marshalEx.Message}");
            }
        }

        /// <summary>
        /// Because this goes through RunOnFormThread, no message box appears once the form is
        /// disposed; any other failure while reporting is swallowed so the original error path does
        /// not throw again.
        /// </summary>
        private void ShowInitializationError(Exception ex)
        {
            try
            {
                RunOnFormThread(() =>
                {
                    MessageBox.Show(
                        $"Error initializing WebView2:\n\n{ex.Message}\n\nPlease ensure WebView2 Runtime is installed and up to date.",
                        "Raven Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                });
            }
            catch
            {
                // Ignore failures while reporting the error
            }
        }
        
        /// <summary>
        /// Subscribe to document change events to notify the web app
        /// </summary>
        private void SubscribeToDocumentChanges()
        {
            if (_documentChangeSubscribed) return;
            
            try
            {
                // Handlers on the shared notifier singleton keep this form reachable until
                // UnsubscribeFromDocumentChanges runs in Dispose.
                DocumentChangeNotifier.Instance.DocumentChanged += OnDocumentChanged;
                DocumentChangeNotifier.Instance.CanvasMutated += OnCanvasMutated;
                _documentChangeSubscribed = true;
                Log.Debug("[WebView2Popup] Subscribed to document and canvas change notifications");
            }
            catch (Exception ex)
            {
                Log.Error($"[WebView2Popup] Error subscribing to document changes: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Unsubscribe from document change events
        /// </summary>
        private void UnsubscribeFromDocumentChanges()
        {
            // Does nothing when not subscribed, so Dispose can call this even if initialization
            // never finished.
            if (!_documentChangeSubscribed) return;
            
            try
            {
                DocumentChangeNotifier.Instance.DocumentChanged -= OnDocumentChanged;
                DocumentChangeNotifier.Instance.CanvasMutated -= OnCanvasMutated;
                _documentChangeSubscribed = false;
                Log.Debug("[WebView2Popup] Unsubscribed from document and canvas change notifications");
            }
            catch (Exception ex)
            {
                Log.Error($"[WebView2Popup] Error unsubscribing from document changes: {ex.Message}");
            }
        }

        /// <summary>
        /// Turns the event into a JSON object and calls a page-side global with it. For example,
        /// reason "paste" with 3 objects produces window.__onRavenCanvasMutated &amp;&amp;
        /// window.__onRavenCanvasMutated({"type":"canvas_mutated",...,"reason":"paste","objectCount":3});
        /// the &amp;&amp; check keeps the script from throwing when the page has not defined the
        /// function.
        /// </summary>
        private void OnCanvasMutated(object? sender, CanvasMutatedEventArgs e)
        {
            try
            {
                var notification = new {
                    type = "canvas_mutated",
                    documentId = e.DocumentId.ToString(),
                    documentPath = e.DocumentPath,
                    documentName = e.DocumentName,
                    reason = e.Reason,
                    objectCount = e.ObjectCount
                };

                string notificationJson = Newtonsoft.Json.JsonConvert.SerializeObject(notification);
                string script = $"window.__onRavenCanvasMutated && window.__onRavenCanvasMutated({notificationJson});";
                
                Log.Debug($"[WebView2Popup] Pushing canvas mutation notification to JS: {e.Reason} ({e.ObjectCount})");

                // The notifier may raise this event on any thread, so the script is sent from the
                // UI thread; a null facade before initialization or after Dispose makes this a
                // no-op.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => {
                        try { _facade?.ExecuteScriptAsync(script); } catch (Exception ex) { Log.Error($"[WebView2Popup] Error executing canvas mutation script: {ex.Message}"); }
                    }));
                }
                else
                {
                    try { _facade?.ExecuteScriptAsync(script); } catch (Exception ex) { Log.Error($"[WebView2Popup] Error executing canvas mutation script: {ex.Message}"); }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[WebView2Popup] Error in OnCanvasMutated: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles document change events and notifies the web app
        /// </summary>
        private void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
        {
            try
            {
                // Carries both the old and new document identity, so the page can compare them and
                // tell which document was left.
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
                
                string notificationJson = JsonConvert.SerializeObject(notification);
                // The serialized JSON is embedded directly as a JavaScript object literal, and the
                // guard skips the call if the page never registered the handler.
                string script = $"window.__onRavenDocumentChanged && window.__onRavenDocumentChanged({notificationJson});";
                
                Log.Debug($"[WebView2Popup] Pushing document change notification to JS: {e.NewDocumentName}");

                // Ensure we execute on the UI thread
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            _facade?.ExecuteScriptAsync(script);
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"[WebView2Popup] Error executing document change script: {ex.Message}");
                        }
                    }));
                }
                else
                {
                    try
                    {
                        _facade?.ExecuteScriptAsync(script);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"[WebView2Popup] Error executing document change script: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[WebView2Popup] Error in OnDocumentChanged: {ex.Message}");
            }
        }

        /// <summary>
        /// Teardown order matters: highlights are cleared, the notifier handlers are removed so no
        /// new pushes arrive, the facade drops its navigation handlers, and only then is the
        /// control disposed. Nulling the fields makes later callbacks that use ?. do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                HandleWindowClosing("dispose");
                UnsubscribeFromDocumentChanges();
                _facade?.Detach();
                _webView2?.Dispose();
                _webView2 = null;
                _facade = null;
                _controller = null;
            }
            // Runs whether or not disposing is true, so the base class always releases its own
            // resources.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Static and fully guarded, so clearing highlights can never stop the window from closing
        /// or disposing.
        /// </summary>
        private static void HandleWindowClosing(string reason)
        {
            try
            {
                Log.Debug($"[WebView2Popup] Clearing pending highlights on {reason}");
                PendingRunReviewService.ClearAll();
                Raven.CanvasUI.PendingRunHighlightService.ClearAll();
            }
            catch (Exception ex)
            {
                Log.Error($"[WebView2Popup] Failed to clear pending highlights on {reason}: {ex.Message}");
            }
        }
    }
}
