/*
 * Records which managed thread is the UI thread so UI work can run inline when already on it, and
 * is marshalled to it otherwise. Initialize asks Rhino's dispatcher to record the thread ID, and
 * records the calling thread instead if that throws. RunSync blocks through Eto's
 * Application.Invoke, or Rhino's dispatcher when there is no Eto application, and passes back the
 * result or rethrows the delegate's exception. Post queues the work without waiting and only logs
 * failures. Each dispatched delegate records its thread ID if none is known yet, and every access
 * to the stored ID goes through one lock.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using Eto.Forms;
using Rhino;

namespace Raven.Core.Services
{
    internal static class RavenUiThread
    {
        /// <summary>
        /// Lock that serialises every read and write of _uiThreadId across threads.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Null until a UI thread is seen; CaptureCurrentThread overwrites it, while
        /// CaptureCurrentThreadIfUnknown keeps the first value.
        /// </summary>
        private static int? _uiThreadId;

        public static void Initialize()
        {
            // Already recorded and running on that thread, so there is nothing to capture.
            if (IsKnownUiThread)
                return;

            try
            {
                RhinoApp.InvokeOnUiThread((Action) CaptureCurrentThread);
            }
            catch (Exception ex)
            {
                Log.Error("[RavenUiThread] Failed to initialize through Rhino UI dispatcher: " + ex.Message);
                // Assumes the calling thread is the UI thread, but only if no ID has been recorded
                // yet.
                CaptureCurrentThreadIfUnknown();
            }
        }

        public static T RunSync<T>(Func<T> action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            // Runs inline to avoid dispatching to itself. Before an ID is recorded, even a call
            // from the UI thread goes through Invoke.
            if (IsKnownUiThread)
                return action();

            T result = default;
            Exception error = null;

            // Local function writes result and error into captured locals so the caller can read
            // them once Invoke returns.
            void Dispatch()
            {
                // The first dispatched call records the UI thread ID even if Initialize was never
                // called.
                CaptureCurrentThreadIfUnknown();
                try
                {
                    result = action();
                }
                catch (Exception ex)
                {
                    // The exception is stored rather than thrown inside the dispatcher, so it can
                    // be rethrown on the calling thread.
                    error = ex;
                }
            }

            try
            {
                Application app = Application.Instance;
                if (app != null)
                    app.Invoke(Dispatch);
                else
                    RhinoApp.InvokeOnUiThread((Action) Dispatch);
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();

            return result;
        }

        public static void RunSync(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            // Adapts the void action to the generic overload; the null result is discarded.
            RunSync<object>(() =>
            {
                action();
                return null;
            });
        }

        /// <summary>
        /// Unlike RunSync, Post never runs inline and always queues, even when called on the UI
        /// thread.
        /// </summary>
        public static void Post(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            void Dispatch()
            {
                CaptureCurrentThreadIfUnknown();
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Log.Error($"[RavenUiThread] Posted UI action failed: {ex}");
                }
            }

            try
            {
                Application app = Application.Instance;
                if (app != null)
                    app.AsyncInvoke(Dispatch);
                else
                    RhinoApp.InvokeOnUiThread((Action) Dispatch);
            }
            catch (Exception ex)
            {
                Log.Error($"[RavenUiThread] Failed to post UI action: {ex}");
            }
        }

        private static bool IsKnownUiThread
        {
            get
            {
                int? threadId;
                lock (Gate)
                {
                    threadId = _uiThreadId;
                }

                // The ID is copied under the lock and compared outside it.
                return threadId.HasValue && threadId.Value == Thread.CurrentThread.ManagedThreadId;
            }
        }

        private static void CaptureCurrentThread()
        {
            lock (Gate)
            {
                _uiThreadId = Thread.CurrentThread.ManagedThreadId;
            }
        }

        private static void CaptureCurrentThreadIfUnknown()
        {
            lock (Gate)
            {
                // Keeps the first recorded thread; later calls never replace it.
                if (!_uiThreadId.HasValue)
                    _uiThreadId = Thread.CurrentThread.ManagedThreadId;
            }
        }
    }
}
