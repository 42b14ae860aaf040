/*
 * The handler a modeless window hands to an ExternalEvent: Revit runs the action in its API
 * context when the window raises the event. Exceptions are logged, never thrown back into Revit.
 */
using System;
using Autodesk.Revit.UI;

namespace SelreTix.Helpers
{
    public sealed class EventoRevit : IExternalEventHandler
    {
        private readonly string _nombre;
        private readonly Action<UIApplication> _accion;

        public EventoRevit(string nombre, Action<UIApplication> accion)
        {
            _nombre = nombre;
            _accion = accion;
        }

        public void Execute(UIApplication app)
        {
            try { _accion(app); }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex) { Log.Error(_nombre, ex); }
        }

        public string GetName() => _nombre;
    }
}
