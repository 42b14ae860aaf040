/*
 * Runs the ramp rebar flow. The user draws a selection, ResolverPiezas pairs each piece with the
 * element that will host its bars, LosaInclinadaWindow receives the stored RampRebarConfig, and
 * ColocacionDeAcero reviews the ids before RampRebarService generates inside one transaction. The
 * list of pairs drives everything that follows: the preview, the review ids and the generator all
 * come from it, and it is filtered again after the review. Warnings collected while resolving
 * hosts lead the final summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Commands.GenerateRebar;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.UI.Views;

namespace RalnoVan.Handlers
{
    /// <summary>
    /// Flujo común del armado de rampas: selección, resolución de anfitriones, diálogo,
    /// revisión del acero ya colocado y generación.
    /// </summary>
    internal static class RampRebarCommandHelper
    {
        /// <summary>
        /// Returns Cancelled for every user stop, Failed when the transaction close fails or an
        /// exception escapes, and Succeeded after the summary is shown.
        /// </summary>
        public static Result Execute(ExternalCommandData commandData, ref string message)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            if (uiDoc?.Document == null)
            {
                EvvilinDialog.Show("RalnoVan", Lang.Get("Common_NoDocument"));
                return Result.Cancelled;
            }

            Document doc = uiDoc.Document;

            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                // 1. Filtrado selección previa DIBUJADA
                IList<Reference> refs = SeleccionPrevia.Pedir(
                    uiDoc, new RampSelectionFilter(), Lang.Get("Sel_Ramps"));

                if (refs.Count == 0)
                    return Result.Cancelled;

                List<string> avisos = new();

                // Each reference is turned back into its element; ids that no longer resolve give
                // null, and ResolverPiezas skips them.
                var pares = ResolverPiezas(doc, refs.Select(r => doc.GetElement(r.ElementId)), avisos);
                // When nothing can be reinforced, the collected warnings are still shown under a
                // leading invalid-host line, so the user sees why each piece was refused.
                if (pares.Count == 0)
                {
                    avisos.Insert(0, Lang.Get("Ramp_InvalidHost"));
                    EvvilinDialog.Show("RalnoVan", string.Join("\n", avisos));
                    return Result.Cancelled;
                }

                // 2. Diálogo
                List<string> barTypeNames = new FilteredElementCollector(doc)
                    .OfClass(typeof(RebarBarType))
                    .Cast<RebarBarType>()
                    .Select(bt => bt.Name)
                    .OrderBy(n => n)
                    .ToList();

                // Names here are sorted alphabetically; an empty list stops the command before the
                // dialog opens.
                if (barTypeNames.Count == 0)
                {
                    EvvilinDialog.Show("RalnoVan", Lang.Get("Stair_NoBarTypes"));
                    return Result.Cancelled;
                }

                using ColocacionDeAcero telaGeneral = ColocacionDeAcero.Iniciar(doc, GrupoArmado.Rampa);

                // The one loaded instance is handed to the window, saved after the dialog, and
                // passed to the generator.
                RampRebarConfig config = EvvilinSettings.Load<RampRebarConfig>();
                // The preview uses the first pair's piece, which exists because an empty list has
                // already returned. It is built with the stair preview type.
                LosaInclinadaWindow window = new LosaInclinadaWindow(config, barTypeNames, Lang.Get("Ramp_WindowTitle"))
                {
                    Elemento = VistaPreviaElemento.Obtener(doc, pares[0].Item1, TipoElementoPreview.Escalera, pares.Select(p => p.Item1))
                };
                if (RebarUtils.ShowRevitDialog(window) != true)
                    return Result.Cancelled;
                // Saving happens only when the dialog is accepted, so a cancel leaves the stored
                // settings as they were.
                EvvilinSettings.Save(config);

                // 3. Revisar: los ids se derivan de los MISMOS pares que se van a armar,
                //    así el aviso y la generación no se desalinean.
                List<ElementId> ids = pares.Select(p => p.Item1.Id).ToList();
                // For example, with pairs for pieces A, B and C, if the review leaves ids as A and
                // C, the filter below keeps only the A and C pairs, each still with its resolved
                // host.
                if (!telaGeneral.Revisar(ref ids))
                    return Result.Cancelled;

                pares = pares
                    .Where(p => ids.Contains(p.Item1.Id))
                    .ToList();

                Log.Info($"CmdRampRebar: generating for {pares.Count} ramp(s)");

                ResultadoRampRebar resultado;

                using (Transaction transaction = new(doc, Lang.Get("Tx_RampRebar")))
                {
                    var failureOptions = transaction.GetFailureHandlingOptions();
                    failureOptions.SetFailuresPreprocessor(new RebarFailureHandler());
                    transaction.SetFailureHandlingOptions(failureOptions);

                    transaction.Start();

                    RampRebarService generator = new RampRebarService(doc);
                    using (BusyOverlay.Show(Lang.Get("Busy_Working")))
                        resultado = generator.GenerarEnPares(pares, config);

                    // A failed close returns Failed here, and no summary is shown.
                    if (!CierreDeTransaccion.Cerrar(transaction, "CmdRampRebar", telaGeneral))
                        return Result.Failed;
                }

                // Warnings come first, then the run/landing counts and the bar/set counts. The
                // splice line appears only when splices or couplers exist and quotes the
                // configured stock length. The rejected line appears only when the count is above
                // zero, and service notes go last.
                List<string> lines = new List<string>(avisos)
                {
                    string.Format(Lang.Get("Ramp_Detected"), resultado.Tiros, resultado.Descansos),
                    string.Format(Lang.Get("Stair_Summary"), resultado.Barras, resultado.Conjuntos),
                };
                if (resultado.Traslapes > 0 || resultado.Acopladores > 0)
                    lines.Add(string.Format(Lang.Get("Stair_SpliceNote"), resultado.Traslapes, resultado.Acopladores, config.StockLengthM));
                if (resultado.Rechazadas > 0)
                    lines.Add(string.Format(Lang.Get("Stair_Rejected"), resultado.Rechazadas));
                lines.AddRange(resultado.Notas);

                EvvilinDialog.Show("RalnoVan", string.Join("\n", lines));

                Log.Info(
                    $"CmdRampRebar: {resultado.Tiros} sloped run(s) ({resultado.TirosCurvos} curved), " +
                    $"{resultado.Descansos} landing(s), " +
                    $"{resultado.Barras} bars, {resultado.Conjuntos} sets, {resultado.Traslapes} splices, " +
                    $"{resultado.Acopladores} couplers, {resultado.Rechazadas} rejected");

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdRampRebar failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Pairs each selected element with a host, keeping selection order. A host element is
        /// paired with itself. Otherwise AnfitrionCercano.Buscar supplies a nearby host and a
        /// fallback warning is recorded. When no host is found, only a not-host warning is recorded
        /// and the element is left out.
        /// </summary>
        private static List<(Element tramo, Element anfitrion)> ResolverPiezas(
            Document doc, IEnumerable<Element> elementos, List<string> avisos)
        {
            var pares = new List<(Element tramo, Element anfitrion)>();
            var cubiertas = new HashSet<long>();

            foreach (Element elemento in elementos)
            {
                // Nulls are skipped, and HashSet.Add returns false for an id already seen, so a
                // duplicate is dropped before any host lookup.
                if (elemento == null || !cubiertas.Add(elemento.Id.Value)) continue;

                if (AnfitrionCercano.EsHost(elemento))
                {
                    pares.Add((elemento, elemento));
                    continue;
                }

                Element anfitrion = AnfitrionCercano.Buscar(doc, elemento);
                if (anfitrion != null)
                {
                    avisos.Add(string.Format(Lang.Get("Ramp_HostFallback"), elemento.Name, anfitrion.Category?.Name ?? anfitrion.GetType().Name, anfitrion.Id.Value));
                    pares.Add((elemento, anfitrion));
                    continue;
                }

                avisos.Add(string.Format(Lang.Get("Stair_NotHost"), elemento.Category?.Name ?? elemento.GetType().Name, elemento.Id.Value));
            }

            return pares;
        }
    }
}
