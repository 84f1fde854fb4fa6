using System;
using Raven.Core.Services;

namespace Raven.WebChat.WebView
{
    /// <summary>
    /// Wires a browser facade to the bridge: raven: navigations become calls into
    /// PublishedFunctions (and never load as pages), and every finished page load receives the
    /// manifest of published functions. Works the same over the Eto and the WebView2 facade.
    /// </summary>
    public sealed class WebViewController
    {
        private const string RavenScheme = "raven";

        private readonly IWebViewFacade _facade;
        private readonly WebViewJsBridge _bridge;
        private readonly Uri _baseUri;

        public WebViewController(IWebViewFacade facade, PublishedFunctions api, string baseUrl)
        {
            _facade = facade ?? throw new ArgumentNullException(nameof(facade));
            if (api == null) throw new ArgumentNullException(nameof(api));
            // A malformed base URL fails here, at construction, rather than at navigation.
            _baseUri = new Uri(baseUrl, UriKind.Absolute);

            _bridge = new WebViewJsBridge(_facade, api);
            _facade.DocumentLoading += OnDocumentLoading;
            _facade.DocumentLoaded += OnDocumentLoaded;
        }

        /// <summary>Loads the chat page.</summary>
        public void NavigateToBase()
        {
            Log.Debug($"[WebViewController] Navigating to {_baseUri}");
            _facade.Navigate(_baseUri);
        }

        /// <summary>
        /// Returns true (cancel) for raven: calls after dispatching them; any other navigation
        /// loads normally.
        /// </summary>
        private bool OnDocumentLoading(Uri uri)
        {
            if (uri == null || !string.Equals(uri.Scheme, RavenScheme, StringComparison.OrdinalIgnoreCase))
                return false;

            // The bridge answers the page itself (window.__resolveRavenBridgeCall) and catches
            // its own failures.
            _bridge.InterceptAndDispatchJsCall(uri);
            return true;
        }

        private void OnDocumentLoaded()
        {
            // A reload drops the page's registry, so the manifest is pushed on every load.
            _bridge.PushApiManifestToJs();
        }
    }
}
