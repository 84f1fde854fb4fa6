// Stand-in for the host's application object: idle event, UI-thread work queue, command line and version.
using System.Reflection;

namespace Rhino
{
    public static class RhinoApp
    {
        private static readonly object Gate = new object();
        private static readonly Queue<Action> Pending = new Queue<Action>();

        /// <summary>Raised each time the host's UI loop goes idle (here: each <see cref="RaiseIdle"/>).</summary>
        public static event EventHandler Idle;

        public static Version Version { get; } = new Version(8, 0, 0, 0);
        public static string VersionString => "Version " + Version.ToString(2) + " (stand-in)";
        public static int ExeVersion => Version.Major;

        /// <summary>Writes a line to the host's command history (the console here).</summary>
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Queues the delegate to run on the UI thread at the next idle.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) => Post(() => method.DynamicInvoke(args));

        internal static void Post(Action action)
        {
            lock (Gate) Pending.Enqueue(action);
        }

        /// <summary>
        /// Host-only: one turn of the UI loop. Runs the work queued so far (InvokeOnUiThread and Eto AsyncInvoke),
        /// then raises <see cref="Idle"/> once. Work queued meanwhile waits for the next turn. A failing item is
        /// reported on the command line and the loop goes on, as a UI loop does.
        /// </summary>
        public static void RaiseIdle()
        {
            Action[] work;
            lock (Gate) { work = Pending.ToArray(); Pending.Clear(); }
            foreach (var action in work) Run(action);
            foreach (var handler in Idle?.GetInvocationList() ?? new Delegate[0])
                Run(() => ((EventHandler)handler)(null, EventArgs.Empty));
        }

        private static void Run(Action action)
        {
            try { action(); }
            catch (TargetInvocationException ex) when (ex.InnerException != null) { WriteLine("Unhandled exception in UI work: " + ex.InnerException); }
            catch (Exception ex) { WriteLine("Unhandled exception in UI work: " + ex); }
        }
    }
}
