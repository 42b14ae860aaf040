/*
 * Reinforces the selected retaining walls. It lists the document's bar types with their diameters,
 * resolves and de-duplicates the picked walls, and runs detection on them. A dialog then works on
 * cloned copies of each wall's geometry, where the user can flip sections and set bar types per
 * group. After the ColocacionDeAcero session filters the ids, one transaction arms each wall
 * through EmisorArmadoMuro, adding totals into a shared ResultadoMuro. Walls that fail detection
 * or arming are counted together and reported as skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Services.MuroEspecial;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.GenerateRebar
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdMuroEspecial : IExternalCommand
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

                // Each diameter is multiplied by 304.8, the millimetres in a foot, and rounded to
                // one decimal: 0.04 gives 12.192, listed as 12.2. The list is sorted by that
                // diameter.
                var tiposBarra = new FilteredElementCollector(doc)
                    .OfClass(typeof(RebarBarType))
                    .Cast<RebarBarType>()
                    .Select(t => new TipoBarraMuro(t.Name, Math.Round(t.BarDiameterFt() * 304.8, 1)))
                    .OrderBy(t => t.Diametro)
                    .ToList();

                // With no bar type to choose from, the command stops before asking for a
                // selection.
                if (tiposBarra.Count == 0)
                {
                    EvvilinDialog.Show(Lang.Get("Mur_Title"), Lang.Get("Mur_NoBarTypes"));
                    return Result.Cancelled;
                }

                IList<Reference> refs = SeleccionPrevia.Pedir(uiDoc, new MuroContencionFilter(),
                    Lang.Get("Mur_SelWalls"));
                if (refs.Count == 0) return Result.Cancelled;

                // A selection can repeat an element; grouping by id value keeps one element per id
                // and drops references that no longer resolve.
                var idsMuros = refs
                    .Select(r => doc.GetElement(r.ElementId))
                    .Where(e => e != null)
                    .GroupBy(e => e.Id.Valor())
                    .Select(g => g.First())
                    .ToList();

                List<MuroDetectado> muros;
                int fallidos;
                // Detection runs before any session or transaction exists. fallidos starts with
                // the walls it could not detect and later also counts walls whose arming throws.
                using (BusyOverlay.Show(Lang.Get("Busy_Working")))
                {
                    muros = DetectorMuro.Detectar(doc, idsMuros, out fallidos);
                }

                if (muros.Count == 0)
                {
                    EvvilinDialog.Show(Lang.Get("Mur_Title"), Lang.Get("Mur_NoWalls"));
                    return Result.Cancelled;
                }

                using (ColocacionDeAcero colocacion = ColocacionDeAcero.Iniciar(doc, GrupoArmado.Muro))
                {
                    // The dialog edits clones, so the detected geometry stays unchanged until the
                    // choices are applied after it closes.
                    var vistas = muros.Select(m => new MuroVista
                    {
                        Nombre    = m.Nombre,
                        Geometria = m.Geometria.Clonar()
                    }).ToList();

                    var ventana = new MuroEspecialWindow(vistas, tiposBarra);
                    // Making the Revit main window the owner keeps the dialog above Revit.
                    new System.Windows.Interop.WindowInteropHelper(ventana).Owner =
                        System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;

                    if (!ventana.ShowDialog().GetValueOrDefault()) return Result.Cancelled;

                    // ventana.Muros lines up with muros by index because the views were built from
                    // it in the same order; every wall marked inverted gets a mirrored section.
                    for (int i = 0; i < muros.Count; i++)
                        if (ventana.Muros[i].Invertido)
                            muros[i].Seccion = muros[i].Seccion.Espejada();

                    var ids = muros.Select(m => m.Muro.Id).ToList();

                    // Revisar may drop ids through ref, and the detected list is filtered to match
                    // so that only the remaining walls are armed.
                    if (!colocacion.Revisar(ref ids)) return Result.Cancelled;

                    muros = muros.Where(m => ids.Contains(m.Muro.Id)).ToList();

                    var config = ventana.Config;
                    // Bar types are looked up once per name and cached, including a null result
                    // from FindBarType, so groups that share a type cost one lookup.
                    var cacheTipos = new Dictionary<string, RebarBarType>();
                    RebarBarType ObtenerTipo(GrupoMuro grupo)
                    {
                        string nombre = config[grupo].Tipo;
                        if (!cacheTipos.TryGetValue(nombre, out RebarBarType tipo))
                        {
                            tipo = RebarUtils.FindBarType(doc, nombre);
                            cacheTipos[nombre] = tipo;
                        }
                        return tipo;
                    }

                    var resultado = new ResultadoMuro();

                    using (Transaction tx = new Transaction(doc, Lang.Get("Tx_MuroEspecial")))
                    {
                        // The preprocessor is set before Start so that it applies to failures
                        // posted on commit.
                        var failureOptions = tx.GetFailureHandlingOptions();
                        failureOptions.SetFailuresPreprocessor(new RebarFailureHandler());
                        tx.SetFailureHandlingOptions(failureOptions);

                        tx.Start();

                        using (BusyOverlay.Show(Lang.Get("Busy_Working")))
                        {
                            // One emitter arms every wall and adds its counts to the shared
                            // resultado.
                            var emisor = new RalnoVan.Services.MuroEspecial.EmisorArmadoMuro(doc, config, ObtenerTipo);
                            foreach (var detectado in muros)
                            {
                                // A wall that throws is logged at debug level and added to
                                // fallidos; the walls before and after it are still armed.
                                try { emisor.Armar(detectado, resultado); }
                                catch (Exception ex)
                                {
                                    Log.Debug(string.Format("CmdMuroEspecial muro {0}: {1}: {2}",
                                        detectado.Muro.Id.Valor(), ex.GetType().Name, ex.Message));
                                    fallidos++;
                                }
                            }
                        }

                        // If the close fails, the user sees a failure notice and the command
                        // returns Cancelled rather than Failed.
                        if (!CierreDeTransaccion.Cerrar(tx, "CmdMuroEspecial", colocacion))
                        {
                            EvvilinDialog.Show(Lang.Get("Mur_Title"), Lang.Get("Mur_Failed"));
                            return Result.Cancelled;
                        }
                    }

                    EvvilinDialog.Show(Lang.Get("Mur_Title"), Mensaje(resultado, fallidos));
                    Log.Info(string.Format("CmdMuroEspecial: {0} muro(s), {1} barra(s), {2:F0} kg",
                        resultado.Muros, resultado.Barras, resultado.PesoKg));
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
                Log.Error("CmdMuroEspecial fallo", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Builds the summary from the totals and appends the replaced and skipped counts only when
        /// they are above zero, then any ArmaduraSegura incidences. The main line is formatted with
        /// the invariant culture, so the weight does not follow the user's locale. The appended
        /// parts use the current culture.
        /// </summary>
        [Evvilin.VCheck(Evvilin.ErrorLevel.Fatal)]
        private static string Mensaje(ResultadoMuro resultado, int omitidos)
        {
            string msg = string.Format(CultureInfo.InvariantCulture,
                Lang.Get("Mur_Result"), resultado.Muros, resultado.Barras, resultado.PesoKg);
            if (resultado.Reemplazadas > 0)
                msg += "  -  " + string.Format(Lang.Get("Mur_Replaced"), resultado.Reemplazadas);
            if (omitidos > 0)
                msg += "  -  " + string.Format(Lang.Get("Mur_Skipped"), omitidos);
            return msg + ArmaduraSegura.Incidencias();
        }
    }
}
