/*
 * The location panel's bridge to the host: it watches the selection while the host idles and
 * reports each change, and it runs the panel's jobs in the API context through one external event,
 * in the order they were asked. A job that throws is reported with its name and does not stop the
 * others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace RalnoVan.Commands.ParamLoc
{
    public sealed class LiveLocationPanel : IExternalEventHandler, IDisposable
    {
        private readonly UIApplication _app;
        private readonly Queue<(string Nombre, Action<UIApplication> Trabajo)> _cola = new Queue<(string, Action<UIApplication>)>();
        private ExternalEvent? _evento;
        private List<ElementId>? _ultima;

        public event Action<UIApplication, List<ElementId>>? SeleccionCambio;
        public event Action<string, Exception>? TrabajoFallo;

        public LiveLocationPanel(UIApplication app) => _app = app;

        /// <summary>Crea el evento externo y empieza a vigilar la selección.</summary>
        public void Registrar()
        {
            _evento ??= ExternalEvent.Create(this);
            _app.Idling += AlIdling;
        }

        /// <summary>Vuelve a leer la selección y la informa aunque no haya cambiado.</summary>
        public void Refrescar()
        {
            _ultima = Seleccion();
            SeleccionCambio?.Invoke(_app, new List<ElementId>(_ultima));
        }

        public void Ejecutar(string nombre, Action<UIApplication> trabajo)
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
                catch (Exception ex) { TrabajoFallo?.Invoke(pieza.Nombre, ex); }
            }
        }

        public string GetName() => "RalnoVan.LiveLocationPanel";

        private void AlIdling(object? sender, IdlingEventArgs e)
        {
            var actual = Seleccion();
            if (_ultima != null && actual.Select(i => i.Value).SequenceEqual(_ultima.Select(i => i.Value))) return;
            _ultima = actual;
            SeleccionCambio?.Invoke(_app, new List<ElementId>(actual));
        }

        private List<ElementId> Seleccion()
            => _app.ActiveUIDocument?.Selection.GetElementIds().ToList() ?? new List<ElementId>();

        public void Dispose()
        {
            _app.Idling -= AlIdling;
            lock (_cola) _cola.Clear();
            _evento?.Dispose();
            _evento = null;
        }
    }
}
