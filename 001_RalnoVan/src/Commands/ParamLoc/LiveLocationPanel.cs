/*
 * The location panel's bridge to the host: it watches the selection while the host idles and
 * reports each change, and it runs the panel's jobs in the API context through the add-in's job
 * bridge (PuenteRevit), in the order they were asked. A job that throws is reported with its name
 * and does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.ParamLoc
{
    public sealed class LiveLocationPanel : IDisposable
    {
        private readonly UIApplication _app;
        private PuenteRevit? _puente;
        private List<ElementId>? _ultima;

        public event Action<UIApplication, List<ElementId>>? SeleccionCambio;
        public event Action<string, Exception>? TrabajoFallo;

        public LiveLocationPanel(UIApplication app) => _app = app;

        /// <summary>Crea el evento externo y empieza a vigilar la selección.</summary>
        public void Registrar()
        {
            _puente ??= PuenteRevit.Crear();
            _app.Idling += AlIdling;
        }

        /// <summary>Vuelve a leer la selección y la informa aunque no haya cambiado.</summary>
        public void Refrescar()
        {
            _ultima = Seleccion();
            SeleccionCambio?.Invoke(_app, new List<ElementId>(_ultima));
        }

        public void Ejecutar(string nombre, Action<UIApplication> trabajo)
            => _puente?.Pedir(nombre, app =>
            {
                try { trabajo(app); }
                catch (Exception ex) { TrabajoFallo?.Invoke(nombre, ex); }
            });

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
            _puente?.Dispose();
            _puente = null;
        }
    }
}
