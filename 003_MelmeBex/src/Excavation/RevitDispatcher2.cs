/*
 * Queues actions from any thread and runs them in the API context through one external event.
 * Enqueue adds to a thread-safe queue and raises the event. When the host calls Execute, it drains
 * every queued action, so several raises before one call are all served.
 */
using System;
using System.Collections.Concurrent;
using App.Resources;
using Autodesk.Revit.UI;

namespace Excavation
{
    /// <summary>Encola acciones y las ejecuta en el contexto de la API mediante un evento externo.</summary>
    internal sealed class RevitDispatcher2 : IExternalEventHandler
    {
        private readonly ExternalEvent _evento;
        private readonly ConcurrentQueue<Action<UIApplication>> _cola = new ConcurrentQueue<Action<UIApplication>>();

        public RevitDispatcher2()
        {
            _evento = ExternalEvent.Create(this);
        }

        public void Enqueue(Action<UIApplication> accion)
        {
            _cola.Enqueue(accion);
            _evento.Raise();
        }

        public void Execute(UIApplication app)
        {
            // A failing action is logged and the remaining actions still run.
            while (_cola.TryDequeue(out Action<UIApplication> accion))
            {
                try
                {
                    accion(app);
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.GetCachedString1192(), StringTable.GetCachedString1221(), ex.Message, ex);
                }
            }
        }

        public string GetName() => StringTable.GetCachedString1222();
    }
}
