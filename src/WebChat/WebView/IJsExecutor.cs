namespace Raven.WebChat.WebView
{
    /// <summary>
    /// Minimal interface for anything that can execute JavaScript inside a WebView.
    /// Services that only need script execution can be typed against this interface,
    /// so they can be tested without the full WebView lifecycle surface.
    /// </summary>
    public interface IJsExecutor
    {
        /// <summary>Executes the script asynchronously inside the WebView.</summary>
        /// <param name="script">JavaScript source text to inject and evaluate.</param>
        void ExecuteScriptAsync(string script);
    }
}
