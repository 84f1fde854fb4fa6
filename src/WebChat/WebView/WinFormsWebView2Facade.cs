/*
 * Wraps a WinForms WebView2 control behind the facade interfaces, turning its navigation events
 * into a cancel-capable loading callback and a loaded callback. The constructor attaches the
 * navigation handlers and Detach removes them, so Detach has to run before the control is thrown
 * away. Script execution and navigation go through CoreWebView2 once it exists and otherwise fall
 * back to the control's Source property or do nothing.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Raven.Core.Services;

namespace Raven.WebChat.WebView
{
    /// <summary>
    /// WinForms WebView2 adapter for <see cref="IWebViewFacade"/>.
    /// </summary>
    public sealed class WinFormsWebView2Facade : IWebViewFacade, IJsExecutor
    {
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 _webView2;

        public WinFormsWebView2Facade(Microsoft.Web.WebView2.WinForms.WebView2 webView2)
        {
            _webView2 = webView2 ?? throw new ArgumentNullException(nameof(webView2));

            _webView2.NavigationStarting += OnNavigationStarting;
            _webView2.NavigationCompleted += OnNavigationCompleted;
        }

        public event Action DocumentLoaded;
        public event Func<Uri, bool> DocumentLoading;

        /// <summary>
        /// URIs that do not parse as absolute skip the callback and are never cancelled. With no
        /// subscriber, or a callback returning false, the navigation goes ahead; with several
        /// subscribers, the last handler's result decides.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
                return;

            try
            {
                if (DocumentLoading?.Invoke(uri) == true)
                {
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                LogCallbackError("NavigationStarting", uri, ex);
                // When the callback throws, only the app's own URIs are blocked, as decided by
                // ShouldCancelOnHandlerFailure; other URIs still load.
                if (ShouldCancelOnHandlerFailure(uri))
                {
                    e.Cancel = true;
                }
            }
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                DocumentLoaded?.Invoke();
            }
            catch (Exception ex)
            {
                LogCallbackError("NavigationCompleted", null, ex);
            }
        }

        /// <summary>
        /// Does nothing until CoreWebView2 exists, and the task it returns is discarded, so script
        /// results and page errors are not seen here.
        /// </summary>
        public void ExecuteScriptAsync(string script)
        {
            var core = _webView2.CoreWebView2;
            core?.ExecuteScriptAsync(script);
        }

        public void Navigate(Uri uri)
        {
            if (_webView2.CoreWebView2 != null)
            {
                _webView2.CoreWebView2.Navigate(uri.ToString());
            }
            else
            {
                _webView2.Source = uri;
            }
        }

        /// <summary>
        /// Returns null when the core reports a source that is not an absolute URI; before the core
        /// exists, it returns whatever Source holds.
        /// </summary>
        public Uri? CurrentUrl
        {
            get
            {
                if (_webView2.CoreWebView2 != null)
                {
                    var source = _webView2.CoreWebView2.Source;
                    return Uri.TryCreate(source, UriKind.Absolute, out var uri) ? uri : null;
                }
                return _webView2.Source;
            }
        }

        public void Detach()
        {
            _webView2.NavigationStarting -= OnNavigationStarting;
            _webView2.NavigationCompleted -= OnNavigationCompleted;
        }

        /// <summary>
        /// The raven scheme always cancels. Otherwise the host must end with chatservice.example
        /// and contain no "app": api.chatservice.example gives true, while app.chatservice.example
        /// gives false.
        /// </summary>
        private static bool ShouldCancelOnHandlerFailure(Uri uri)
        {
            if (uri.Scheme.Equals("raven", StringComparison.OrdinalIgnoreCase))
                return true;

            var host = uri.Host ?? string.Empty;
            return host.EndsWith("chatservice.example", StringComparison.OrdinalIgnoreCase)
                && host.IndexOf("app", StringComparison.OrdinalIgnoreCase) < 0;
        }

        private static void LogCallbackError(string callbackName, Uri? uri, Exception ex)
        {
            // The full exception text, not just its message, is logged, and the URI is left out
            // for callbacks that have none.
            var message = uri == null
                ? $"[WinFormsWebView2Facade] {callbackName} failed: {ex}"
                : $"[WinFormsWebView2Facade] {callbackName} failed for {uri}: {ex}";
            Log.Error(message);
        }
    }
}
