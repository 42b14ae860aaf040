/*
 * Runs the Smart Column panel's work in the host's API context, through the add-in's job bridge
 * (PuenteRevit): named jobs run in the order asked. A job that throws is reported through
 * JobFailed with its name and does not stop the others. InCurrentProcess makes one bound to the
 * running host.
 */
using System;
using Autodesk.Revit.UI;
using RalnoVan.UI.Views;

namespace RalnoVan.Helpers.ColumnPlacer
{
    public sealed class SmartColumnOrchestrator : IDisposable
    {
        private readonly PuenteRevit _puente;

        public event Action<string, Exception>? JobFailed;

        private SmartColumnOrchestrator(PuenteRevit puente) => _puente = puente;

        /// <summary>Orquestador con su evento externo (llamar en contexto de Revit).</summary>
        public static SmartColumnOrchestrator InCurrentProcess() => new SmartColumnOrchestrator(PuenteRevit.Crear());

        public void Encolar(string nombre, Action<UIApplication> trabajo)
            => _puente.Pedir(nombre, app =>
            {
                try { trabajo(app); }
                catch (Exception ex) { JobFailed?.Invoke(nombre, ex); }
            });

        public void Dispose() => _puente.Dispose();
    }
}
