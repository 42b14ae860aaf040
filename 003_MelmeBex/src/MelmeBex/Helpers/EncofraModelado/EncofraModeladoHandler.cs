/*
 * Runs one formwork modelling pass inside Revit's API context when its external event is raised.
 * The caller fills Ajustes, Referencias, Documento and AlTerminar first. Execute checks them
 * against the active document, resolves the picked references into EncofraCara faces, hands those
 * to EncofraModeladoEngine and reports the outcome through AlTerminar.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using MelmeBex.Models.EncofraModelado;
using ContractDocuments;
using Diagnostics2;

namespace MelmeBex.Helpers.EncofraModelado
{
    public sealed class EncofraModeladoHandler : IExternalEventHandler
    {
        public EncofraModeladoSettings? Ajustes { get; set; }
        public IList<Reference>? Referencias { get; set; }
        public string Documento { get; set; } = string.Empty;
        public Action<EncofraModeladoResultado>? AlTerminar { get; set; }

        public void Execute(UIApplication app)
        {
            using var perf = ExecutionScope.MeasureMethod(null, false, 250, false, false);
            var resultado = new EncofraModeladoResultado();
            try
            {
                var doc = app?.ActiveUIDocument?.Document;
                // The properties are read once into locals so that the checks and the run below
                // see the same values.
                var ajustes = Ajustes;
                var referencias = Referencias;
                if (doc == null || app == null || ajustes == null || referencias == null || referencias.Count == 0)
                {
                    resultado.Mensaje = Lang.Get("EncofraM_NoSelection");
                    return;
                }

                // An empty Documento skips this check. Otherwise its key must match the active
                // document's key exactly (ordinal comparison), so a selection made in another
                // document is refused.
                if (!string.IsNullOrEmpty(Documento) &&
                    !string.Equals(Documento, EncofraFlujo.ClaveDocumento(doc), StringComparison.Ordinal))
                {
                    resultado.Mensaje = Lang.Get("EncofraM_OtherDocument");
                    return;
                }

                var liberadas = 0;
                // Face mode resolves the references directly. Element mode also reports a count
                // through liberadas, which stays 0 in face mode.
                List<EncofraCara> caras = ajustes.Modo == EncofraModo.Caras
                    ? EncofraSeleccion.ResolverCaras(doc, referencias, ajustes.Categoria)
                    : EncofraSeleccion.ResolverElementos(doc, referencias, ajustes.Categoria, out liberadas);
                if (caras.Count == 0)
                {
                    resultado.Mensaje = Lang.Get("EncofraM_NoFaces");
                    return;
                }

                using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
                    resultado = new EncofraModeladoEngine(app).Ejecutar(caras, ajustes);
                // This is set after the engine call because Ejecutar replaces resultado with a new
                // object, which would drop any earlier value.
                resultado.CarasLiberadas = liberadas;
            }
            catch (Exception ex)
            {
                resultado.Exito = false;
                resultado.Mensaje = ex.Message;
                ErrorLogger.LogException("EncofraModelado", "EncofraModeladoHandler.Execute", ex.Message, ex);
            }
            finally
            {
                // This runs on every path, including the early returns. A throwing callback is
                // only logged, so it cannot escape Execute.
                try { AlTerminar?.Invoke(resultado); }
                catch (Exception ex) { ErrorLogger.LogException("EncofraModelado", "EncofraModeladoHandler.Execute", ex); }
            }
        }

        public string GetName() => "Evvilin Encofra";
    }
}
