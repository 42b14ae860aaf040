/*
 * Generates joint steel at the selected columns. After the document and service checks, it
 * collects the picked column ids without duplicates and reads options from NudosWindow. It then
 * lets the ColocacionDeAcero session trim the ids and makes a single EmisorNudos.GenerarMuchos
 * call inside one transaction. The ResultadoNudos it returns drives both the summary dialog and
 * the log line.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.GenerateRebar
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdNudos : IExternalCommand
    {
        [Evvilin.VCheck(Evvilin.ErrorLevel.Fatal)]
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            if (uiDoc?.Document == null)
            {
                EvvilinDialog.Show("RalnoVan", Lang.Get("Common_NoDocument"));
                return Result.Cancelled;
            }

            var doc = uiDoc.Document;

            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                IList<Reference> refs = SeleccionPrevia.Pedir(uiDoc, new ColumnSelectionFilter(),
                    Lang.Get("Nud_SelColumns"));
                if (refs.Count == 0) return Result.Cancelled;

                var ids = new List<ElementId>();
                // Duplicates are dropped while pick order is kept, so the count given to the
                // dialog is the number of distinct columns.
                foreach (var r in refs)
                    if (!ids.Contains(r.ElementId)) ids.Add(r.ElementId);

                using (ColocacionDeAcero colocacion = ColocacionDeAcero.Iniciar(doc, GrupoArmado.Nudo))
                {
                    // The window receives only the count; the chosen options are read back through
                    // Opciones after it closes.
                    var ventana = new NudosWindow(ids.Count);
                    new System.Windows.Interop.WindowInteropHelper(ventana).Owner =
                        System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;

                    if (!ventana.ShowDialog().GetValueOrDefault()) return Result.Cancelled;
                    // Revisar may change the list through ref, and GenerarMuchos receives whatever
                    // it leaves; false cancels.
                    if (!colocacion.Revisar(ref ids)) return Result.Cancelled;

                    ResultadoNudos resultado;
                    using (Transaction tx = new Transaction(doc, Lang.Get("Tx_Nudos")))
                    {
                        // The preprocessor is attached before Start so that it handles failures
                        // posted on commit.
                        var failureOptions = tx.GetFailureHandlingOptions();
                        failureOptions.SetFailuresPreprocessor(new RebarFailureHandler());
                        tx.SetFailureHandlingOptions(failureOptions);

                        tx.Start();

                        using (BusyOverlay.Show(Lang.Get("Busy_Working")))
                        {
                            // Every joint is generated in one call into one result; there is no
                            // per-column catch here, so an exception ends the whole batch in the
                            // outer handler.
                            resultado = new EmisorNudos(doc).GenerarMuchos(ids, ventana.Opciones);
                        }

                        // A failed close shows a notice and returns Cancelled.
                        if (!CierreDeTransaccion.Cerrar(tx, "CmdNudos", colocacion))
                        {
                            EvvilinDialog.Show(Lang.Get("Nud_Title"), Lang.Get("Nud_Failed"));
                            return Result.Cancelled;
                        }
                    }

                    EvvilinDialog.Show(Lang.Get("Nud_Title"), Mensaje(resultado));
                    Log.Info(string.Format("CmdNudos: {0} nudo(s), {1} estribo(s)",
                        resultado.Nudos, resultado.Estribos));
                    return Result.Succeeded;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancelling a pick with Esc raises this exception, and it is reported as a
                // cancel.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdNudos fallo", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Appends the replaced, no-beam and no-template counts only when they are above zero, then
        /// any ArmaduraSegura incidences, all formatted in the current culture.
        /// </summary>
        [Evvilin.VCheck(Evvilin.ErrorLevel.Fatal)]
        private static string Mensaje(ResultadoNudos resultado)
        {
            string msg = string.Format(Lang.Get("Nud_Result"), resultado.Nudos, resultado.Estribos);
            if (resultado.Reemplazados > 0)
                msg += "  -  " + string.Format(Lang.Get("Nud_Replaced"), resultado.Reemplazados);
            if (resultado.SinViga > 0)
                msg += "  -  " + string.Format(Lang.Get("Nud_NoBeam"), resultado.SinViga);
            if (resultado.SinPlantilla > 0)
                msg += "  -  " + string.Format(Lang.Get("Nud_NoTemplate"), resultado.SinPlantilla);
            return msg + ArmaduraSegura.Incidencias();
        }
    }
}
