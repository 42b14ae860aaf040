/*
 * Trims the chosen beams in a mode picked in a small window, all inside one transaction. The
 * transaction is kept only if at least one beam was processed. Afterwards, the resulting pieces
 * are selected and a count summary is shown. Beams come from the current selection after
 * BeamSelectionFilter is applied. If none qualify, the user is asked for a new selection through
 * the same filter.
 */
using System;
using System.Collections.Generic;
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
    /// B-6: recorte de vigas. Se seleccionan las vigas (la selección previa se respeta; si está vacía,
    /// se recoge en el propio comando) y se elige el modo de recorte. Todo el proceso se agrupa en una
    /// única transacción, que se revierte si no se procesó ninguna viga.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdTrimBeams : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiapp = commandData.Application;
            UIDocument? uidoc = uiapp.ActiveUIDocument;
            if (uidoc?.Document == null) return Result.Cancelled;
            Document doc = uidoc.Document;

            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                var filtro = new BeamSelectionFilter();
                // Preselected elements that the filter rejects are dropped without notice. If none
                // remain, the user is asked to select beams.
                List<ElementId> vigas = uidoc.Selection.GetElementIds()
                    .Where(id => doc.GetElement(id) is { } e && filtro.AllowElement(e))
                    .ToList();

                if (vigas.Count == 0)
                {
                    IList<Reference> refs = SeleccionPrevia.Pedir(uidoc, filtro, Lang.Get("TrimBeam_Select"));
                    if (refs == null || refs.Count == 0) return Result.Cancelled;
                    // Distinct removes duplicate ids, so a beam picked twice is trimmed only once.
                    vigas = refs.Select(r => r.ElementId).Distinct().ToList();
                }

                var selector = new BeamTrimWindow(vigas.Count);
                // The window gets an owner only when the main window handle is known. Otherwise it
                // opens without an owner.
                if (uiapp.MainWindowHandle != System.IntPtr.Zero)
                    new WindowInteropHelper(selector).Owner = uiapp.MainWindowHandle;
                if (!selector.ShowDialog().GetValueOrDefault())
                    return Result.Cancelled;

                BeamTrimResult resultado;
                // The overlay wraps the whole transaction, including the commit or rollback.
                using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
                using (var tx = new Transaction(doc, Lang.Get("Tx_TrimBeams")))
                {
                    // The preprocessor must be set before Start to handle failures raised while
                    // the beams are trimmed.
                    var opciones = tx.GetFailureHandlingOptions();
                    opciones.SetFailuresPreprocessor(new BeamTrimFailureHandler());
                    tx.SetFailureHandlingOptions(opciones);
                    tx.Start();

                    resultado = BeamTrimService.TrimEstribos(doc, vigas, selector.Modo);

                    // When Procesadas is zero, every change is rolled back. The summary is still
                    // shown, and the command still returns Succeeded.
                    if (resultado.Procesadas > 0) tx.Commit();
                    else tx.RollBack();
                }

                // The pieces replace the selection only when there are any. An empty result leaves
                // the earlier selection unchanged.
                if (resultado.Piezas.Count > 0)
                    uidoc.Selection.SetElementIds(resultado.Piezas);

                Log.Info($"CmdTrimBeams: {resultado.Procesadas} vigas, {resultado.Piezas.Count} piezas, modo {selector.Modo}");
                EvvilinDialog.Show(Lang.Get("TrimBeam_Title"),
                    string.Format(Lang.Get("TrimBeam_Done"),
                        resultado.Procesadas, resultado.Piezas.Count, resultado.SinCambios,
                        resultado.ConArmadura, resultado.Errores));
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                Log.Error("CmdTrimBeams failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
