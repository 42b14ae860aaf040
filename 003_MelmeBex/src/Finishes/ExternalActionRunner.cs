/*
 * Queues actions and runs them on Revit's main thread through one external event created in the
 * constructor. TryRunInRevit reports whether Revit accepted the raise or already had one pending.
 * The action stays queued either way, so after a refused raise it only runs on a later Execute.
 * Execute runs the queue until it is empty, logging each exception and continuing; Dispose
 * releases the event only.
 */
using System;
using System.Collections.Concurrent;
using App.Resources;
using Autodesk.Revit.UI;

namespace Finishes
{
    /// <summary>
    /// Encola acciones y las ejecuta en el hilo principal de Revit.
    /// </summary>
    public sealed class ExternalActionRunner : IExternalEventHandler, IDisposable
    {
        private readonly ExternalEvent _event;
        private readonly ConcurrentQueue<Action<UIApplication>> _queue =
            new ConcurrentQueue<Action<UIApplication>>();

        public ExternalActionRunner()
        {
            _event = ExternalEvent.Create(this);
        }

        public bool TryRunInRevit(Action<UIApplication> action)
        {
            _queue.Enqueue(action);
            // Pending means an earlier raise has not been served yet; that Execute call will also
            // pick up this action.
            ExternalEventRequest request = _event.Raise();
            return request == ExternalEventRequest.Accepted
                || request == ExternalEventRequest.Pending;
        }

        public bool Enqueue(Action action)
        {
            // Wraps a parameterless action so it runs through the same queue, ignoring the
            // UIApplication.
            return TryRunInRevit(_ => action());
        }

        public void Execute(UIApplication app)
        {
            using (Diagnostics2.ExecutionScope.StartStep(null, false, 250, false, false))
            {
                // The loop continues until the queue is empty, so actions added while it runs are
                // included.
                while (_queue.TryDequeue(out var action))
                {
                    try
                    {
                        action(app);
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException(
                            StringTable.DecodedString210(),
                            StringTable.GetCachedString5989(),
                            string.Concat(StringTable.GetCachedString5990(), ex.Message),
                            ex);
                    }
                }
            }
        }

        public string GetName() => StringTable.GetCachedString5991();

        public void Dispose()
        {
            _event?.Dispose();
        }
    }
}
