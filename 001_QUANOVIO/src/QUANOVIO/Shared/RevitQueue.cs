using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using Autodesk.Revit.UI;

namespace QUANOVIO.Shared
{
    /// <summary>
    /// Hands work from any thread to Revit's API thread. Post queues an action and raises the
    /// queue's external event; Revit then runs the queued actions in order when it is next idle.
    /// Invoke does the same and waits for the action's result. The queue and its drain are an
    /// App.Geometry.ActionDispatcher.
    /// </summary>
    public sealed class RevitQueue : IDisposable
    {
        private readonly global::App.Geometry.ActionDispatcher dispatcher = new global::App.Geometry.ActionDispatcher();
        private readonly string name;
        private volatile bool disposed;

        /// <summary>
        /// Makes the external event, so it throws where Revit refuses one (outside a command or
        /// start-up).
        /// </summary>
        public RevitQueue(string name)
        {
            this.name = name;
            dispatcher.QueuedEvent = SafeEvent.Create(dispatcher);
        }

        /// <summary>
        /// After Dispose nothing is queued. An action that throws is dropped and the rest still run.
        /// </summary>
        public void Post(Action<UIApplication> action)
        {
            if (disposed || action == null) return;
            dispatcher.Enqueue(action);
        }

        /// <summary>
        /// Runs func on Revit's thread and gives back its result, or throws what it threw. When it
        /// has not finished after timeoutMs, a TimeoutException is thrown here; the queued call
        /// still runs later.
        /// </summary>
        public T Invoke<T>(Func<UIApplication, T> func, int timeoutMs)
        {
            if (disposed) throw new ObjectDisposedException(name);
            var done = new ManualResetEventSlim(false);
            T result = default(T);
            Exception error = null;
            Post(app =>
            {
                try { result = func(app); }
                catch (Exception ex) { error = ex; }
                finally { done.Set(); }
            });
            if (!done.Wait(timeoutMs))
                throw new TimeoutException(name + ": Revit did not run the request within " + timeoutMs + " ms.");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try { dispatcher.QueuedEvent?.Dispose(); } catch { }
        }
    }
}
