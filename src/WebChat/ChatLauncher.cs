/*
 * Opens the Raven chat window, usually by deferring the work to Rhino's idle event. RequestLaunch
 * queues at most one pending idle handler, and that handler calls Launch. Launch tries to run
 * LaunchOnUiThread through RavenUiThread and calls it directly if that fails. LaunchOnUiThread
 * makes sure a Grasshopper document exists, hands it to RavenDocumentTargetService, and then shows
 * the single popup kept in a static field. Two flags, both guarded by LaunchGate, keep repeated
 * requests and overlapping launches from opening extra windows.
 */
using System;
using Eto.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Raven.Core.Services;
using Raven.WebChat.WebView;
using Rhino;

namespace Raven.WebChat;

public static class ChatLauncher
{
    // Keep references to prevent garbage collection
    private static WebViewPopup _webViewPopup;
    private static readonly object LaunchGate = new();
    /// <summary>
    /// True from the moment an idle handler is queued until it runs. Further RequestLaunch calls in
    /// that window return at once, so a burst of clicks produces a single launch.
    /// </summary>
    private static bool _launchScheduled;
    /// <summary>
    /// Set while LaunchOnUiThread runs, so a call that arrives during a launch returns without
    /// doing anything.
    /// </summary>
    private static bool _launchInProgress;

    /// <summary>
    /// Whether the WebView2 popup path is used; currently always disabled.
    /// </summary>
    private static bool ShouldUseWebView2Popup()
    {
        return false;
    }

    public static void RequestLaunch()
    {
        lock (LaunchGate)
        {
            if (_launchScheduled)
            {
                return;
            }

            _launchScheduled = true;
        }

        // Declared as null first so the lambda can refer to itself when it unsubscribes.
        EventHandler onIdle = null;
        onIdle = (s, e) =>
        {
            try
            {
                // Unsubscribes before launching, because Idle is raised repeatedly and the launch
                // must run only once per request.
                RhinoApp.Idle -= onIdle;
            }
            catch
            {
                // Ignore unsubscribe failures.
            }

            lock (LaunchGate)
            {
                // Cleared before Launch, so a request made during or after this launch can queue a
                // new one.
                _launchScheduled = false;
            }

            Launch();
        };

        try
        {
            RhinoApp.Idle += onIdle;
        }
        catch
        {
            // If subscribing throws, the flag is reset and the launch runs immediately on the
            // calling thread.
            lock (LaunchGate)
            {
                _launchScheduled = false;
            }

            // Fallback if idle event is unavailable.
            Launch();
        }
    }

    public static void Launch()
    {
        // Marshal to UI thread; if that fails, fall back to direct execution
        // to ensure Raven window always opens.
        try
        {
            // If initialization or the synchronous dispatch throws, the catch runs
            // LaunchOnUiThread on the current thread instead.
            RavenUiThread.Initialize();
            RavenUiThread.RunSync(() => LaunchOnUiThread());
        }
        catch
        {
            LaunchOnUiThread();
        }
    }

    private static void LaunchOnUiThread()
    {
        lock (LaunchGate)
        {
            if (_launchInProgress)
            {
                return;
            }

            _launchInProgress = true;
        }

        try
        {
            // With no canvas, or a canvas without a document, a new document is registered with
            // the document server and attached to the canvas if one exists. The steps below
            // therefore always get a non-null document.
            var document = Instances.ActiveCanvas?.Document;
            if (document == null)
            {
                Log.Debug("[ChatLauncher] No active document found, creating new one");
                document = new GH_Document();
                Instances.DocumentServer.AddDocument(document);

                if (Instances.ActiveCanvas != null)
                {
                    Instances.ActiveCanvas.Document = document;
                }
            }

            RavenDocumentTargetService.SetTargetDocument(document);

            if (ShouldUseWebView2Popup())
            {
                return;
            }

            LaunchWebViewPopup();
        }
        catch (Exception ex)
        {
            Log.Error($"[ChatLauncher] Unexpected error launching chat: {ex.Message}");
            Log.Error($"[ChatLauncher] Stack trace: {ex.StackTrace}");
        }
        finally
        {
            // Runs in finally, so a failed launch cannot leave the flag set and block every later
            // launch.
            lock (LaunchGate)
            {
                _launchInProgress = false;
            }
        }
    }


    private static void LaunchWebViewPopup()
    {
        // Only one popup is kept. A live one is shown, raised and focused instead of creating
        // another, and if any of those calls throws, a new popup replaces it.
        if (_webViewPopup != null && !_webViewPopup.IsDisposed)
        {
            try
            {
                Log.Debug("[ChatLauncher] Reusing existing WebViewPopup");
                _webViewPopup.Show();
                _webViewPopup.BringToFront();
                _webViewPopup.Focus();
                return;
            }
            catch (Exception ex)
            {
                Log.Error($"[ChatLauncher] Error reusing existing WebViewPopup: {ex.Message}");
                // Fall through to create new popup
            }
        }

        try
        {
            Log.Debug($"[ChatLauncher] Creating WebViewPopup (Rhino {RhinoApp.Version.Major})");
            _webViewPopup = new WebViewPopup();

            // Subscribe to Closed event to clear reference when popup closes
            _webViewPopup.Closed += (_, _) =>
            {
                Log.Debug("[ChatLauncher] WebViewPopup closed");
                _webViewPopup = null;
            };

            Log.Debug("[ChatLauncher] Showing WebViewPopup");
            _webViewPopup.Show();
            _webViewPopup.BringToFront();
        }
        catch (Exception ex)
        {
            Log.Error($"[ChatLauncher] Failed to create or show WebViewPopup: {ex.Message}");
            Log.Error($"[ChatLauncher] Stack trace: {ex.StackTrace}");

            // Show a user-friendly error message
            try
            {
                // Wrapped in its own try, so a failure to show the dialog is only logged.
                MessageBox.Show(
                    $"Failed to open Raven Chat window:\n\n{ex.Message}\n\n" +
                    "This may be due to:\n" +
                    "- WebView compatibility issues with your Rhino build\n" +
                    "- Missing Eto.Forms components\n" +
                    "- Weekly build instability\n\n" +
                    "Please check the logs for more details.",
                    "Raven Error",
                    MessageBoxType.Error);
            }
            catch
            {
                Log.Error("[ChatLauncher] Failed to show Eto error message for WebViewPopup failure");
            }
        }
    }


}
