/*
 * Runs the Smart Column panel's work in the host's API context: named jobs are queued and one
 * external event runs them in order. A job that throws is reported through JobFailed with its name
 * and does not stop the others. InCurrentProcess makes one bound to the running host.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;

namespace RalnoVan.Helpers.ColumnPlacer
{
    public sealed class SmartColumnOrchestrator : IExternalEventHandler, IDisposable
    {
        private readonly Queue<(string Nombre, Action<UIApplication> Trabajo)> _cola = new Queue<(string, Action<UIApplication>)>();
        private ExternalEvent? _evento;

        public event Action<string, Exception>? JobFailed;

        private SmartColumnOrchestrator() { }

        /// <summary>Orquestador con su evento externo (llamar en contexto de Revit).</summary>
        public static SmartColumnOrchestrator InCurrentProcess()
        {
            var o = new SmartColumnOrchestrator();
            o._evento = ExternalEvent.Create(o);
            return o;
        }

        public void Encolar(string nombre, Action<UIApplication> trabajo)
        {
            if (_evento == null) return;
            lock (_cola) _cola.Enqueue((nombre, trabajo));
            _evento.Raise();
        }

        public void Execute(UIApplication app)
        {
            while (true)
            {
                (string Nombre, Action<UIApplication> Trabajo) pieza;
                lock (_cola)
                {
                    if (_cola.Count == 0) return;
                    pieza = _cola.Dequeue();
                }
                try { pieza.Trabajo(app); }
                catch (Exception ex) { JobFailed?.Invoke(pieza.Nombre, ex); }
            }
        }

        public string GetName() => "RalnoVan.SmartColumn";

        public void Dispose()
        {
            lock (_cola) _cola.Clear();
            _evento?.Dispose();
            _evento = null;
        }
    }
}
