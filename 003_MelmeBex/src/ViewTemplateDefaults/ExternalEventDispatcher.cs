/*
 * Queues actions that need a UIApplication and runs them later on the Revit API thread through one
 * external event. PostAction enqueues and then raises the event, and Execute drains the whole
 * queue in one pass, so several posts made before the event fires are handled together. An
 * exception from one action is logged and the remaining actions still run.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Autodesk.Revit.UI;
using App.Resources;
using Diagnostics2;

namespace ViewTemplateDefaults
{
    internal sealed class ExternalEventDispatcher : IExternalEventHandler
    {
        private readonly ExternalEvent _evento;

        private readonly ConcurrentQueue<Action<UIApplication>> _cola
            = new ConcurrentQueue<Action<UIApplication>>();

        public ExternalEventDispatcher()
        {
            _evento = ExternalEvent.Create(this);
        }

        public void PostAction(Action<UIApplication> action)
        {
            _cola.Enqueue(action);
            // Raising after enqueueing ensures the handler finds this action when it runs.
            _evento.Raise();
        }

        public void Execute(UIApplication app)
        {
            using (Diagnostics2.ExecutionScope.Begin(null, false, 250, false, false))
            {
                while (_cola.TryDequeue(out var pending))
                {
                    try
                    {
                        pending(app);
                    }
                    catch (Exception e)
                    {
                        ErrorLogger.Log(
                            StringTable.GetString728(),
                            StringTable.GetString4726(),
                            e.Message,
                            e
                        );
                    }
                }
            }
        }

        public string GetName()
            => StringTable.GetString4727();
    }
}
