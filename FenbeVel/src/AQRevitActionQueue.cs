using System;
using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    /// <summary>
    /// Runs work on the Revit main thread from a background thread, via an
    /// <see cref="ExternalEvent"/>. The handler is fixed at construction, so the
    /// ExternalEvent only ever dispatches to the instance that created it.
    /// Actions are queued and drained in order. Drains from a single module
    /// should share one instance: reserving a type mark and materializing its
    /// type enqueue two separate drains, and a second queue lets an unrelated
    /// drain run between them.
    /// </summary>
    public sealed class AQRevitActionQueue : IExternalEventHandler, IDisposable
    {
        // Shared lazily, process-wide. Stores compute type names on a background
        // thread and must drain through the same queue that else materializes the
        // type, or a mark reserved in one instance could be minted again before
        // the other instance's materialization has run.
        private static AQRevitActionQueue _shared;
        private static readonly object _sharedLock = new object();
        public static AQRevitActionQueue Shared
        {
            get
            {
                lock (_sharedLock)
                {
                    // Created under the lock so concurrent first callers share one ExternalEvent.
                    if (_shared == null) _shared = new AQRevitActionQueue();
                    return _shared;
                }
            }
        }

        public static void DisposeShared()
        {
            lock (_sharedLock)
            {
                _shared?.Dispose();
                // Cleared after disposal so the next Shared access builds a fresh instance.
                _shared = null;
            }
        }

        private sealed class QueuedAction
        {
            public Action<UIApplication> Action { get; init; }
            public Action<Exception> ErrorHandler { get; init; }
        }

        private ExternalEvent _externalEvent;
        private readonly ConcurrentQueue<QueuedAction> _queue = new ConcurrentQueue<QueuedAction>();

        public AQRevitActionQueue()
        {
            _externalEvent = ExternalEvent.Create(this);
        }

        public void Enqueue(Action<UIApplication> action, Action<Exception> errorHandler = null)
        {
            if (action == null) return;
            _queue.Enqueue(new QueuedAction { Action = action, ErrorHandler = errorHandler });
            // Raise is called per enqueue, but one Execute drains everything queued, including
            // items added while it runs.
            _externalEvent?.Raise();
        }

        public void Execute(UIApplication app)
        {
            // A failing action is logged and the loop continues, so one error never stalls later
            // actions.
            while (_queue.TryDequeue(out var queued))
            {
                try { queued?.Action?.Invoke(app); }
                catch (Exception ex)
                {
                    try { queued?.ErrorHandler?.Invoke(ex); }
                    catch (Exception callbackEx)
                    {
                        AQLogger.ErrorSilent("AQRevitActionQueue.Execute error callback failed.", callbackEx);
                    }
                    // The original failure is logged even when the caller's error handler ran
                    // successfully.
                    AQLogger.ErrorSilent("AQRevitActionQueue.Execute failed.", ex);
                }
            }
        }

        public string GetName() { return "FenbeVel Revit Action Queue"; }

        public void Dispose()
        {
            // Actions still queued after disposal are never run.
            _externalEvent?.Dispose();
            _externalEvent = null;
        }
    }
}
