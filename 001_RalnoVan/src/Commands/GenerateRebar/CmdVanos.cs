/*
 * Places reinforcement around openings in walls and slabs. The user draws a selection limited by
 * FiltroVano, picks bar settings in VanosWindow, and VanosService generates the bars inside one
 * transaction. Bar type names are read before the selection, so a model without bar types stops
 * the command before any picking. Selected ids are deduplicated and the window receives only their
 * count. ColocacionDeAcero reviews those ids after the dialog and is passed to CierreDeTransaccion
 * when the transaction is closed. The result counts feed a localized summary dialog and a log
 * line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.GenerateRebar
{
    /// <summary>
    /// Comando "Vanos": picas de armadura alrededor de los huecos abiertos en muros o losas.
    ///
    /// <para>
    /// <b>Flujo</b>. El usuario DIBUJA una selección (filtro que admite sólo huecos y vanos) y se
    /// recorren únicamente los elementos elegidos. La ventana no lleva lista: sólo recibe cuántos son.
    /// </para>
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdVanos : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            // The null-conditional covers both a missing active UI document and one without a
            // Document; either case shows a notice and cancels without touching the model.
            if (uiDoc?.Document == null)
            {
                EvvilinDialog.Show("RalnoVan", Lang.Get("Common_NoDocument"));
                return Result.Cancelled;
            }

            Document doc = uiDoc.Document;

            try
            {
                // When the service is inactive the portal is shown once and the state is checked
                // again, so activating it there lets the command continue; otherwise the command
                // cancels.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                // Names are ordered by bar diameter, smallest first, and the window receives them
                // in that order.
                List<string> barTypeNames = (from t in new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
                                             orderby t.BarDiameter
                                             select t.Name).ToList();

                if (barTypeNames.Count == 0)
                {
                    EvvilinDialog.Show(Lang.Get("Van_Title"), Lang.Get("Mur_NoBarTypes"));
                    return Result.Cancelled;
                }

                // SELECCIÓN: huecos abiertos y vanos sueltos.
                IList<Reference> pedidas = SeleccionPrevia.Pedir(
                    uiDoc, new FiltroVano(), Lang.Get("Van_SelOpenings"));

                // An empty selection is treated as a cancel, not as an error.
                if (pedidas.Count == 0) return Result.Cancelled;

                List<ElementId> ids = new();
                // Keeps each ElementId once even if several references point to it, in
                // first-picked order, so the count shown and the ids generated agree.
                foreach (Reference r in pedidas)
                    if (!ids.Contains(r.ElementId)) ids.Add(r.ElementId);

                using ColocacionDeAcero colocacion = ColocacionDeAcero.Iniciar(doc, GrupoArmado.Vano);

                // The window gets only the number of openings and the bar names. The placement
                // session declared just above with using is disposed on every exit path, including
                // cancels and exceptions.
                VanosWindow window = new VanosWindow(ids.Count, barTypeNames);
                // Parenting the WPF window to the Revit main window handle keeps the modal dialog
                // attached to it.
                new System.Windows.Interop.WindowInteropHelper(window)
                    .Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;

                if (window.ShowDialog() != true)
                    return Result.Cancelled;

                // The review receives ids by ref and may change the list the service will use; a
                // false return cancels before any transaction is opened.
                if (!colocacion.Revisar(ref ids)) return Result.Cancelled;

                ResultadoVanos resultado;

                using (Transaction tx = new(doc, Lang.Get("Tx_Vanos")))
                {
                    var failureOptions = tx.GetFailureHandlingOptions();
                    // The failure preprocessor is attached before Start so it applies to all rebar
                    // created in this transaction.
                    failureOptions.SetFailuresPreprocessor(new RebarFailureHandler());
                    tx.SetFailureHandlingOptions(failureOptions);

                    tx.Start();
                    using (BusyOverlay.Show(Lang.Get("Busy_Working")))
                        resultado = new VanosService(doc).Generar(ids, window.Opciones);

                    // Closing goes through CierreDeTransaccion together with the placement
                    // session; a false return shows a failure notice, and the command returns
                    // Cancelled rather than Succeeded.
                    if (!CierreDeTransaccion.Cerrar(tx, "CmdVanos", colocacion))
                    {
                        EvvilinDialog.Show(Lang.Get("Van_Title"), Lang.Get("Van_Failed"));
                        return Result.Cancelled;
                    }
                }

                EvvilinDialog.Show(Lang.Get("Van_Title"), Mensaje(resultado));
                Log.Info($"CmdVanos: {resultado.Vanos} vano(s), {resultado.Barras} barra(s)");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Other errors are logged and their text is copied to message, which Revit shows
                // for a Failed result.
                Log.Error("CmdVanos fallo", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Builds the summary from the opening and bar counts. It adds the hostless count only when
        /// that count is above zero and always appends the text from ArmaduraSegura.Incidencias.
        /// </summary>
        private static string Mensaje(ResultadoVanos resultado)
        {
            string m = string.Format(Lang.Get("Van_Result"), resultado.Vanos, resultado.Barras);
            if (resultado.SinAnfitrion > 0)
                m += "  -  " + string.Format(Lang.Get("Van_NoHost"), resultado.SinAnfitrion);
            return m + ArmaduraSegura.Incidencias();
        }

        /// <summary>
        /// Acepta huecos y vanos; pierde todo lo demás.
        /// </summary>
        private sealed class FiltroVano : global::Autodesk.Revit.UI.Selection.ISelectionFilter
        {
            public bool AllowElement(Element elemento)
            {
                // Openings are accepted outright. Family instances pass only when their category
                // is Generic Models or Windows; an instance with no category yields 0, which
                // matches neither.
                if (elemento is Opening) return true;
                if (elemento is not FamilyInstance) return false;

                long cat = elemento.Category?.Id.Value ?? 0;
                return cat == (long)BuiltInCategory.OST_GenericModel
                    || cat == (long)BuiltInCategory.OST_Windows;
            }

            /// <summary>
            /// Refusing every reference means that no sub-element pick passes this filter.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }
    }
}
