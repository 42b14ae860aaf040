/*
 * Queues actions from any thread and runs them on Revit's main thread when its external event
 * fires. The event is created in the constructor, so every EnqueueAction can raise it at once.
 * Execute runs the queue until it is empty and logs any exception, so one failing action does not
 * stop the rest. It has no disposal and no completion callback.
 */
using System;
using System.Collections.Concurrent;
using App.Resources;
using Autodesk.Revit.UI;

namespace Finishes
{
    /// <summary>
    /// Ejecuta en el hilo principal de Revit las acciones encoladas.
    /// </summary>
    internal sealed class ExternalActionDispatcher : IExternalEventHandler
    {
        private readonly ExternalEvent _evento;
        private readonly ConcurrentQueue<Action<UIApplication>> _cola =
            new ConcurrentQueue<Action<UIApplication>>();

        public ExternalActionDispatcher()
        {
            _evento = ExternalEvent.Create(this);
        }

        public void EnqueueAction(Action<UIApplication> accion)
        {
            _cola.Enqueue(accion);
            // The result of Raise is ignored; the action stays queued and runs in whichever
            // Execute call empties the queue next.
            _evento.Raise();
        }

        public void Execute(UIApplication app)
        {
            using (Diagnostics2.ExecutionScope.StartStep(null, false, 250, false, false))
            {
                // Actions enqueued while this loop runs are handled in the same call.
                while (_cola.TryDequeue(out var accion))
                {
                    try
                    {
                        accion(app);
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException(
                            StringTable.GetString2484(),
                            StringTable.GetCachedString5987(),
                            ex.Message,
                            ex);
                    }
                }
            }
        }

        public string GetName() => StringTable.GetCachedString5988();
    }
}
