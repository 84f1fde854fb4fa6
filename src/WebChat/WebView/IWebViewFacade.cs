using System;

namespace Raven.WebChat.WebView
{
    /// <summary>
    /// Abstraction over the browser control, so the UI programs against this seam
    /// instead of a specific control.
    /// Implementations own their control's lifecycle and initialisation.
    /// </summary>
    public interface IWebViewFacade : IJsExecutor
    {
        /// <summary>Fires once the HTML document has finished loading in the control.</summary>
        event Action DocumentLoaded;

        /// <summary>
        /// Fires before a document is loaded in the control, e.g. an external link.
        /// The handler receives the requested URI and returns a bool result.
        /// </summary>
        event Func<Uri, bool> DocumentLoading;

        /// <summary>Navigates the control to the specified URI.</summary>
        /// <param name="uri">The target URI to navigate to.</param>
        void Navigate(Uri uri);

        /// <summary>The URI the control is currently displaying, or null when nothing is loaded.</summary>
        Uri CurrentUrl { get; }

        /// <summary>
        /// Severs all facade event subscriptions so no handler fires for a control
        /// that is being disposed, backgrounded, or abandoned.
        /// </summary>
        void Detach();
    }
}
