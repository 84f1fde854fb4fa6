using System;
using Eto.Forms;
using Raven.Core.Services;

namespace Raven.WebChat.WebView
{
    /// <summary>
    /// Eto WebView adapter for <see cref="IWebViewFacade"/>, the Eto twin of
    /// WinFormsWebView2Facade.
    /// </summary>
    public sealed class EtoWebViewFacade : IWebViewFacade, IJsExecutor
    {
        /// <summary>
        /// Owned by the hosting form; Detach only unhooks the two navigation handlers and never
        /// disposes the control.
        /// </summary>
        private readonly Eto.Forms.WebView _webView;

        public EtoWebViewFacade(Eto.Forms.WebView webView)
        {
            _webView = webView ?? throw new ArgumentNullException(nameof(webView));

            _webView.DocumentLoading += OnDocumentLoading;
            _webView.DocumentLoaded += OnDocumentLoaded;
        }

        public event Action? DocumentLoaded;
        public event Func<Uri, bool>? DocumentLoading;

        private void OnDocumentLoading(object? sender, WebViewLoadingEventArgs e)
        {
            var uri = e.Uri;
            if (uri == null || !uri.IsAbsoluteUri)
                return;

            try
            {
                // A handler returning true cancels the navigation; no subscriber or false lets
                // it proceed. Sub-frame navigations are passed on too, so a call made through a
                // hidden frame still reaches the bridge.
                if (DocumentLoading?.Invoke(uri) == true)
                {
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[EtoWebViewFacade] DocumentLoading failed for {uri}: {ex}");
                // A failed raven: call must still not load as a page.
                if (uri.Scheme.Equals("raven", StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                }
            }
        }

        private void OnDocumentLoaded(object? sender, WebViewLoadedEventArgs e)
        {
            try
            {
                DocumentLoaded?.Invoke();
            }
            catch (Exception ex)
            {
                // Handler exceptions never propagate back into the control's event dispatch.
                Log.Error($"[EtoWebViewFacade] DocumentLoaded failed: {ex}");
            }
        }

        public void ExecuteScriptAsync(string script)
        {
            // Fire and forget, like the WebView2 facade; a failing script is only logged.
            var task = _webView.ExecuteScriptAsync(script);
            task?.ContinueWith(
                t => Log.Error($"[EtoWebViewFacade] Script failed: {t.Exception?.GetBaseException().Message}"),
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }

        public void Navigate(Uri uri)
        {
            _webView.Url = uri;
        }

        public Uri CurrentUrl => _webView.Url;

        public void Detach()
        {
            _webView.DocumentLoading -= OnDocumentLoading;
            _webView.DocumentLoaded -= OnDocumentLoaded;
        }
    }
}
