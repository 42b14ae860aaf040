/*
 * Lets the user choose one element that already hosts rebar, then copies that rebar to targets
 * chosen in a window, with the option to replace their existing rebar. Everything happens in one
 * transaction, and a summary is shown at the end. Execute resolves the source through Origen,
 * which uses FiltroArmado to decide what counts as a source. It passes the window's targets and
 * replace flag to BranchingDescriptions.Replicar. The bar count from BranchingDescriptions.ForHost
 * decides both what may be picked and whether there is anything to copy.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.ModifyRebar
{
    /// <summary>
    /// Localiza un elemento con armadura, muestra cuántas barras tiene y replica su armado en los
    /// destinos elegidos, reemplazando opcionalmente la armadura que ya tengan.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdReplicarArmado : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc?.Document == null)
            {
                EvvilinDialog.Show("RalnoVan", Lang.Get("Common_NoDocument"));
                return Result.Cancelled;
            }

            Document doc = uidoc.Document;
            try
            {
                // If the service is inactive, the portal is shown once and the state is checked
                // again. The command continues only if the service became active.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                Element origen = Origen(uidoc);
                if (origen == null) return Result.Cancelled;

                // A source with zero bars ends the command before any window opens. A positive
                // count is passed to the window and written to the log.
                int barrasOrigen = BranchingDescriptions.ForHost(origen).Count;
                if (barrasOrigen == 0)
                {
                    EvvilinDialog.Show(Lang.Get("Rep_Title"), Lang.Get("Rep_NoRebar"));
                    return Result.Cancelled;
                }

                var ventana = new ReplicarArmadoWindow(doc, origen, barrasOrigen);
                // The dialog is owned by the host process main window, which keeps it in front of
                // the modelling tool while it is modal.
                new WindowInteropHelper(ventana).Owner = Process.GetCurrentProcess().MainWindowHandle;
                if (!ventana.ShowDialog().GetValueOrDefault()) return Result.Cancelled;

                Log.Info($"CmdReplicarArmado: {ventana.Seleccionados.Count} destino(s), {barrasOrigen} barra(s) de origen");

                ResultadoReplicacion resultado;
                using (var tx = new Transaction(doc, Lang.Get("Tx_ReplicarArmado")))
                {
                    // The failure preprocessor is attached to the options before Start, so it
                    // applies to failures raised while the rebar is replicated.
                    var opts = tx.GetFailureHandlingOptions();
                    opts.SetFailuresPreprocessor(new RebarFailureHandler());
                    tx.SetFailureHandlingOptions(opts);
                    tx.Start();

                    using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
                    {
                        resultado = BranchingDescriptions.Replicar(
                            doc, origen, ventana.Seleccionados, ventana.Reemplazar);
                    }

                    // If closing the transaction fails, the user sees the failure message and no
                    // counts are reported.
                    if (!CierreDeTransaccion.Cerrar(tx, nameof(CmdReplicarArmado)))
                    {
                        EvvilinDialog.Show(Lang.Get("Rep_Title"), Lang.Get("Rep_Failed"));
                        return Result.Cancelled;
                    }
                }

                EvvilinDialog.Show(Lang.Get("Rep_Title"), Mensaje(resultado));
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { Log.Error("CmdReplicarArmado fallo", ex); message = ex.Message; return Result.Failed; }
        }

        /// <summary>
        /// Origen desde la selección previa admitida o por picado. Si una selección de varios elementos incluye
        /// varios con armadura sin selección exclusiva, no se elige uno al azar.
        /// </summary>
        private static Element? Origen(UIDocument uidoc)
        {
            var filtro = new FiltroArmado();
            Document doc = uidoc.Document;

            try
            {
                // Reading the selection can throw. The error is only logged at debug level, and
                // the code falls back to picking.
                var ids = uidoc.Selection.GetElementIds();
                // A selection is reused only if it holds exactly one element and that element
                // passes the rebar filter. Any other selection leads to the pick.
                if (ids.Count == 1)
                {
                    Element? e = doc.GetElement(ids.First());
                    if (e != null && filtro.AllowElement(e)) return e;
                }
            }
            catch (Exception ex) { Log.Debug($"CmdReplicarArmado.Origen: {ex.GetType().Name}: {ex.Message}"); }

            // Cancelling the pick raises OperationCanceledException, which Execute turns into
            // Result.Cancelled.
            Reference r = uidoc.Selection.PickObject(ObjectType.Element, filtro, Lang.Get("Rep_SelHost"));
            return r == null ? null : doc.GetElement(r.ElementId);
        }

        private static string Mensaje(ResultadoReplicacion resultado)
        {
            string texto = $"{string.Format(Lang.Get("Rep_Result"), resultado.Elementos, resultado.Barras)}";
            // Optional parts are added only for non-zero counts. For example, 3 elements, 24 bars,
            // nothing replaced and 1 skipped gives the result text, then "  -  " and the skipped
            // text, then the text from ArmaduraSegura.Incidencias.
            if (resultado.Reemplazadas > 0)
                texto += "  -  " + string.Format(Lang.Get("Rep_Deleted"), resultado.Reemplazadas);
            if (resultado.Omitidos > 0)
                texto += "  -  " + string.Format(Lang.Get("Rep_Skipped"), resultado.Omitidos);
            return texto + ArmaduraSegura.Incidencias();
        }

        private sealed class FiltroArmado : ISelectionFilter
        {
            public bool AllowElement(Element elemento)
            {
                return elemento != null && BranchingDescriptions.ForHost(elemento).Count > 0;
            }
            /// <summary>
            /// Returning false for references means only whole elements can be picked, never faces
            /// or edges.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
