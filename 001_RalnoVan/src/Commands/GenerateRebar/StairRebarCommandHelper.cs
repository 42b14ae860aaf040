/*
 * Runs stair rebar generation for one stair type. It checks the service, asks for stair runs or
 * landings, and turns the picks into (piece, host) pairs. It then loads the bar type names, opens
 * the settings window for the type and validates the result. The existing-rebar review may trim
 * the list, and generation happens in one transaction that ends in a summary dialog. Warnings from
 * ResolverPiezas stay at the top of every later message. The armado object exists before the
 * window opens and is handed both to Revisar and to the transaction close, so it covers the whole
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.GenerateRebar
{
    /// <summary>
    /// Shared body of the Revit commands that generate stair rebar. The stair type picks
    /// the settings class the dialog fills.
    /// </summary>
    internal static class StairRebarCommandHelper
    {
        public static Autodesk.Revit.UI.Result Execute(
            ExternalCommandData commandData,
            ref string message,
            StairRebarType stairType
        )
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            try
            {
                // If the service is inactive, the portal is shown once and the state is read
                // again. A service that is still inactive cancels before anything is picked or
                // written.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                // 1. Ask the user to pick the stair runs/landings.
                IList<Reference> references = SeleccionPrevia.Pedir(
                    uidoc,
                    new StairHostSelectionFilter(),
                    Lang.Get("Sel_StairRuns")
                );
                // An empty pick cancels quietly, with no dialog.
                if (references.Count == 0)
                    return Result.Cancelled;

                var avisos = new List<string>();
                // There can be fewer pairs than references, because several picks that lead to the
                // same stair collapse into one, and picks that have no usable host only add a
                // warning to avisos.
                List<(Element pieza, Element host)> piezas = ResolverPiezas(
                    doc,
                    references.Select(r => doc.GetElement(r.ElementId)),
                    avisos
                );
                // When nothing survives, the invalid-host message goes first and the per-element
                // warnings follow it in the same dialog.
                if (piezas.Count == 0)
                {
                    avisos.Insert(0, Lang.Get("Stair_InvalidHost"));
                    EvvilinDialog.Show("RalnoVan", string.Join("\n", avisos));
                    return Result.Cancelled;
                }

                // 2. Load the rebar bar types available in the project.
                var barTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(RebarBarType))
                    .Cast<RebarBarType>()
                    .Select(bt => bt.Name)
                    .OrderBy(n => n)
                    .ToList();
                // The names are sorted alphabetically for the window's list. A project with no bar
                // types stops here, before the window opens.
                if (barTypes.Count == 0)
                {
                    EvvilinDialog.Show("RalnoVan", Lang.Get("Stair_NoBarTypes"));
                    return Result.Cancelled;
                }

                // 3. Detección de armado previo en las escaleras.
                using var armado = ColocacionDeAcero.Iniciar(doc, GrupoArmado.Escalera);

                // 4. Open the window matching the requested stair type.
                StairRebarConfig? config = OpenWindowForType(
                    stairType,
                    barTypes,
                    doc,
                    piezas.Select(p => p.pieza).ToList()
                );
                // Null covers both a cancelled window and a stair type that OpenWindowForType does
                // not map.
                if (config == null)
                    return Result.Cancelled;

                // 5. Validate
                List<string> errores = ConfigValidator.Validate(config);
                // Any validation error cancels the whole command before a transaction exists, so
                // the model is never touched.
                if (errores.Count > 0)
                {
                    EvvilinDialog.Show(
                        Lang.Get("Validation_Title"),
                        Lang.Get("Validation_ErrorPrefix")
                            + "\n"
                            + ConfigValidator.FormatErrors(errores)
                    );
                    return Result.Cancelled;
                }

                // 6. Revisión de armado ANTES de abrir la transacción: solo siguen las piezas
                //    que la revisión deja.
                var idsPiezas = piezas.Select(p => p.pieza.Id).ToList();
                // Revisar runs before the transaction and may shrink idsPiezas through ref. False
                // cancels. The next line keeps only the pairs whose piece id is still listed, in
                // their original order.
                if (!armado.Revisar(ref idsPiezas))
                    return Result.Cancelled;
                piezas = piezas.Where(p => idsPiezas.Contains(p.pieza.Id)).ToList();

                Log.Info(
                    $"CmdStairRebar[{stairType}]: generating for "
                        + $"{piezas.Count} element(s)"
                );

                using var tx = new Transaction(doc, Lang.Get("Tx_StairRebar"));
                // The failure preprocessor has to be set on the options and written back before
                // Start so that it applies to this transaction.
                FailureHandlingOptions fho = tx.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new RebarFailureHandler());
                tx.SetFailureHandlingOptions(fho);
                tx.Start();

                // The overlay and the transaction are disposed when the method leaves, including
                // on the early Failed return.
                using var busy = BusyOverlay.Show(Lang.Get("Busy_Working"), "");
                // One call generates for every piece using the same config, and returns the counts
                // used in the summary.
                ResultadoAcero r = new AceroECuantias(doc).GeneratePorPieza(piezas, config);
                // Cerrar receives both tx and armado. When it returns false the command fails and
                // no summary is shown.
                if (!CierreDeTransaccion.Cerrar(tx, "CmdStairRebar", armado))
                    return Result.Failed;

                // The summary keeps the resolution warnings first, then adds the detection counts
                // and the bar and set counts.
                var resumen = new List<string>(avisos)
                {
                    string.Format(Lang.Get("Stair_Detected"), r.Tiros, r.TirosCurvos, r.Descansos),
                    string.Format(Lang.Get("Stair_Summary"), r.Barras, r.Conjuntos)
                };
                // The splice note appears only when laps or couplers were made, and it quotes the
                // stock length from config.
                if (r.Traslapes > 0 || r.Acopladores > 0)
                    resumen.Add(
                        string.Format(Lang.Get("Stair_SpliceNote"), r.Traslapes, r.Acopladores, config.StockLengthM)
                    );
                // Elements the generator rejected are counted only when there are any, and the
                // generator's own notes come last.
                if (r.Rechazadas > 0)
                    resumen.Add(string.Format(Lang.Get("Stair_Rejected"), r.Rechazadas));
                resumen.AddRange(r.Notas);
                EvvilinDialog.Show("RalnoVan", string.Join("\n", resumen));
                Log.Info(
                    $"CmdStairRebar[{stairType}]: {r.Tiros} runs ({r.TirosCurvos} curved), {r.Descansos} landings, "
                        + $"{r.Barras} bars, {r.Conjuntos} sets, {r.Traslapes} splices, {r.Acopladores} couplers, "
                        + $"{r.Rechazadas} rejected"
                );

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Revit's cancellation exception, for example from pressing Esc during a pick,
                // maps to Cancelled without logging.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error($"CmdStairRebar[{stairType}] failed", ex);
                // Any other exception is logged and its text handed back to Revit through message.
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Resuelve las piezas a armar y su anfitrión. Una escalera que no puede alojar armado
        /// se arma sobre el anfitrión cercano, avisado; lo demás se descarta con un aviso.
        /// </summary>
        internal static List<(Element pieza, Element host)> ResolverPiezas(
            Document doc,
            IEnumerable<Element> elementos,
            List<string> avisos)
        {
            var piezas = new List<(Element pieza, Element host)>();
            // vistos holds the id values of the stairs already taken. Picking two runs and a
            // landing of the same stair therefore yields a single pair.
            var vistos = new HashSet<long>();

            foreach (Element elegido in elementos)
            {
                // Un tiro/rellano suelto se sustituye por su escalera.
                Element? e = elegido switch
                {
                    StairsRun tiro => tiro.GetStairs(),
                    StairsLanding rell => rell.GetStairs(),
                    _ => elegido,
                };
                // A run or landing with no parent stair, or a stair already seen, is skipped
                // without a warning.
                if (e == null || !vistos.Add(e.Id.Valor())) continue;

                // An element that can hold rebar itself is its own host.
                if (AnfitrionCercano.EsHost(e))
                    piezas.Add((e, e));
                else if (e is Stairs && AnfitrionCercano.Buscar(doc, e) is Element host)
                {
                    // Only a Stairs element looks for a nearby host. The warning names the stair,
                    // the host's category (or its type name when the category is null) and the
                    // host id.
                    avisos.Add(string.Format(Lang.Get("Stair_HostFallback"),
                        e.Name, host.Category?.Name ?? host.GetType().Name, host.Id.Valor()));
                    piezas.Add((e, host));
                }
                else
                    avisos.Add(string.Format(Lang.Get("Stair_NotHost"),
                        e.Category?.Name ?? e.GetType().Name, e.Id.Valor()));
            }
            return piezas;
        }

        /// <summary>
        /// Each stair type chooses its settings class and window title key. An unmapped value
        /// returns null, which the caller treats as cancel.
        /// </summary>
        private static StairRebarConfig? OpenWindowForType(
            StairRebarType type,
            List<string> barTypes,
            Document doc,
            List<Element> muestras
        ) =>
            type switch
            {
                StairRebarType.Straight => Run<StairStraightConfig>(barTypes, type, "Stair_TypeStraight", doc, muestras),
                StairRebarType.WinderU => Run<StairWinderUConfig>(barTypes, type, "Stair_TypeWinderU", doc, muestras),
                StairRebarType.WinderL => Run<StairWinderLConfig>(barTypes, type, "Stair_TypeWinderL", doc, muestras),
                StairRebarType.SpiralFull => Run<StairSpiralFullConfig>(barTypes, type, "Stair_TypeSpiralFull", doc, muestras),
                StairRebarType.SpiralCenter => Run<StairSpiralCenterConfig>(barTypes, type, "Stair_TypeSpiralCenter", doc, muestras),
                _ => null,
            };

        private static StairRebarConfig? Run<TCfg>(
            List<string> barTypes,
            StairRebarType type,
            string titleKey,
            Document doc,
            List<Element> muestras)
            where TCfg : StairRebarConfig, new()
        {
            // The settings saved last time for TCfg are loaded. StairType is then overwritten, so
            // whatever value was stored does not matter.
            var config = EvvilinSettings.Load<TCfg>();
            config.StairType = type;
            var window = new LosaInclinadaWindow(config, barTypes, string.Format(Lang.Get("Stair_WindowTitle"), Lang.Get(titleKey)))
            {
                // Elemento is resolved from the sample, which is always the first resolved piece;
                // the other pieces' sections count for the mixed-selection warning.
                Elemento = VistaPreviaElemento.Obtener(doc, muestras[0], TipoElementoPreview.Escalera, muestras),
            };
            // Only an explicit true counts as accepted. False or null returns null and leaves the
            // stored settings unchanged.
            if (RebarUtils.ShowRevitDialog(window) != true)
                return null;
            EvvilinSettings.Save(config);
            return config;
        }
    }
}
