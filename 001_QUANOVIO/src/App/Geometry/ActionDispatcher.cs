/*
 * Queues callbacks that take the Revit UIApplication and runs them in order when the external
 * event fires, draining the whole queue each time.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace App.Geometry;

/// <summary>Per-instance external event handler owned by CompareModelCommand.</summary>
internal sealed class ActionDispatcher : IExternalEventHandler
{
    public ExternalEvent QueuedEvent;
    private readonly Queue<Action<UIApplication>> _queue = new();
    public void Enqueue(Action<UIApplication> a) { lock (_queue) _queue.Enqueue(a); SafeEvent.RaiseQueued(QueuedEvent); }

    public string GetName() => Resources.Strings.CRY();
    public void Execute(UIApplication app)
    {
        while (true)
        {
            Action<UIApplication> a;
            // The lock covers only the dequeue, so actions run unlocked and can enqueue more work
            // without blocking.
            lock (_queue) { if (_queue.Count == 0) return; a = _queue.Dequeue(); }
            try { a(app); }
            catch { /* ignore errors - best effort */ }
        }
    }
}
