/*
 * Queues actions from any thread and runs them on Revit's API thread. Post adds an action to a
 * concurrent queue and raises the external event, and Revit later calls Execute, which drains
 * every queued action in order. The dispatcher must be constructed in a valid Revit API context,
 * because ExternalEvent.Create requires one.
 */
using System;
using System.Runtime.CompilerServices;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Diagnostics2;

namespace Finishes
{
    // Puente a nivel de SESIÓN entre el host externo del Suite y el botón llamado desde Revit.
    public sealed class ExternalEventDispatcher : IExternalEventHandler
    {
        private readonly ExternalEvent _evento;
        private readonly System.Collections.Concurrent.ConcurrentQueue<Action<UIApplication>> _cola = new System.Collections.Concurrent.ConcurrentQueue<Action<UIApplication>>();

        public ExternalEventDispatcher()
        {
            _evento = ExternalEvent.Create(this);
        }

        public void Post(Action<UIApplication> a)
        {
            _cola.Enqueue(a);
            _evento.Raise();
        }

        public void Execute(UIApplication a)
        {
            // Draining the whole queue means that several Posts made before one Execute all run in
            // this call; an action that throws is logged and the loop moves on to the next.
            using (Diagnostics2.ExecutionScope.Begin(null, false, 250, false, false))
                while (_cola.TryDequeue(out Action<UIApplication> b))
                    try
                    {
                        b(a);
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException(
                            StringTable.DecodedString259(),
                            StringTable.LookupString6311(),
                            ex.Message,
                            ex
                        );
                    } // aislado por botón a propósito
        }

        public string GetName()
        {
            return StringTable.LookupString6312();
        }
    }
}
