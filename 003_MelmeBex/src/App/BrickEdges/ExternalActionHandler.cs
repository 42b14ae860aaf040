/*
 * Runs one queued action on the Revit API thread whenever the external event fires. The action is
 * taken and cleared before it runs, so each assignment runs at most once, and an exception it
 * throws is logged instead of reaching Revit.
 */
using Autodesk.Revit.UI;
using Diagnostics2;

#nullable enable
namespace App.BrickEdges
{
    /// <summary>
    /// Puente generico para invocar una accion en el hilo de la API de Revit
    /// desde hilos de fondo.
    /// </summary>
    public sealed class ExternalActionHandler : IExternalEventHandler
    {
        public System.Action<UIApplication>? PendingAction { get; set; }

        public void Execute(UIApplication app)
        {
            using (ExecutionScope.Begin(null, false, 250, false, false))
            {
                // Clearing before the call means an action assigned while this one runs is kept
                // for the next raise instead of being wiped.
                var action = PendingAction; PendingAction = null;
                try { action?.Invoke(app); }
                catch (System.Exception ex)
                { ErrorLogger.LogException("ExternalActionHandler", "ExternalEvent", string.Format("Error al ejecutar la accion: {0}", ex), ex); }
            }
        }
        public string GetName() => "MelmeBex Background Action Handler";
    }
}
#nullable restore
