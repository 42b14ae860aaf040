/*
 * Moves model changes from any caller into Revit's API context. Callers queue named actions, each
 * call raises one external event, and when Revit runs Execute the handler drains the whole queue
 * in order. A failing action is logged and reported through TrabajoFallido while the rest still
 * run.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Concurrent;

namespace RalnoVan.Helpers.Naves
{
    /// <summary>
    /// Puerta de salida hacia la API de Revit: cada acción se EMPUJA a una cola y una
    /// única solicitud externa la vacía de una en una en el hilo de Revit, así nada
    /// se pierde.
    /// </summary>
    public sealed class NaveEventHandler : IExternalEventHandler, IDisposable
    {
        readonly ConcurrentQueue<(string Nombre, Action<UIApplication> Accion)> _cola
            = new ConcurrentQueue<(string, Action<UIApplication>)>();
        ExternalEvent _evento;

        /// <summary>Crea el manejador y su ExternalEvent; debe llamarse desde el
        /// contexto de la API de Revit.</summary>
        public static NaveEventHandler Crear()
        {
            var h = new NaveEventHandler();
            // Binding the event to this handler makes Revit call its Execute. An instance made
            // without Crear has no event, so Encolar queues but never raises.
            h._evento = ExternalEvent.Create(h);
            return h;
        }

        public void Encolar(string nombre, Action<UIApplication> accion)
        {
            if (accion == null) return;
            _cola.Enqueue((nombre, accion));
            // Each Execute drains the entire queue, so actions queued by several calls can all run
            // in one pass.
            _evento?.Raise();
        }

        /// <summary>Se lanza con el nombre y la excepción de cada tarea fallida.</summary>
        public event Action<string, Exception> TrabajoFallido;

        public void Execute(UIApplication app)
        {
            // Una acción que lanza no puede tumbar el sondeo: si lo hace, NINGÚN trabajo
            // posterior se ejecuta nunca más. Fallar y seguir.
            while (_cola.TryDequeue(out var tarea))
            {
                try { tarea.Accion(app); }
                catch (Exception ex)
                {
                    Log.Debug("NaveEventHandler[" + tarea.Nombre + "]: " + ex.Message);
                    // Subscriber exceptions are swallowed so a faulty listener cannot stop the
                    // remaining actions.
                    try { TrabajoFallido?.Invoke(tarea.Nombre, ex); }
                    catch { }
                }
            }
        }

        public string GetName() => "Evvilin — Naves industriales";

        public void Dispose()
        {
            try { _evento?.Dispose(); }
            catch (Exception ex) { Log.Debug("NaveEventHandler.Dispose: " + ex.Message); }
            // Once cleared, later Encolar calls still queue but raise nothing.
            _evento = null;
        }
    }
}
