// Stand-in for the Eto platform the host provides, and the host's Rhino.UI window access.
using System.Threading;
using Eto.Forms;

namespace Rhino.UI
{
    /// <summary>
    /// Host-only entry points of the headless Eto platform: start it, watch the scripts web views run,
    /// and find or close the forms that are open.
    /// </summary>
    public static class EtoStandIn
    {
        private static readonly object Gate = new object();
        private static readonly List<Window> Open = new List<Window>();
        private static int _uiThreadId = -1;

        /// <summary>Every script a web view executes (ExecuteScript/ExecuteScriptAsync).</summary>
        public static event Action<string> ScriptExecuted;

        /// <summary>
        /// Creates the Eto application on the stand-in platform once, and makes the calling thread the UI
        /// thread (each call does: a host or test that moves to another thread calls it again there).
        /// </summary>
        public static void Initialize()
        {
            lock (Gate)
            {
                _uiThreadId = Thread.CurrentThread.ManagedThreadId;
                if (Application.Instance == null) new Application(new StandInPlatform());
            }
        }

        /// <summary>Forms shown and not yet closed, oldest first.</summary>
        public static IReadOnlyList<Window> OpenForms
        {
            get { lock (Gate) return Open.ToArray(); }
        }

        public static Window FindForm(string title) => OpenForms.FirstOrDefault(w => w.Title == title);

        /// <summary>Closes the form as its close button would (Closing may cancel); true when it is closed.</summary>
        public static bool Close(Window window)
        {
            window.Close();
            return !OpenForms.Contains(window);
        }

        internal static bool IsUiThread => Thread.CurrentThread.ManagedThreadId == _uiThreadId;
        internal static void RaiseScriptExecuted(string script) => ScriptExecuted?.Invoke(script);
        internal static void Opened(Window window) { lock (Gate) if (!Open.Contains(window)) Open.Add(window); }
        internal static void Closed(Window window) { lock (Gate) Open.Remove(window); }
        internal static bool IsOpen(Window window) { lock (Gate) return Open.Contains(window); }
    }

    public static class RhinoEtoApp
    {
        private static Window _mainWindow;

        /// <summary>The host's main window (created on first use, never shown here); null before the platform starts.</summary>
        public static Window MainWindow =>
            _mainWindow ??= Application.Instance == null ? null : new Form { Title = "Rhino" };

        /// <summary>The window showing the document: the main window for the active document, otherwise null.</summary>
        public static Window MainWindowForDocument(RhinoDoc doc) => doc != null && doc == RhinoDoc.ActiveDoc ? MainWindow : null;
    }
}
