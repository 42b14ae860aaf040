/*
 * Turns package element records into native Revit elements: extrusion roofs, topography surfaces,
 * multi-run stairs and railings, plus helpers for view types, wall layers and CSV quoting. Each
 * creator returns null when its record lacks geometry or a level or type cannot be resolved, and
 * increments result.Nativos only after the element exists. Stairs walk the whole package
 * themselves and store each new id in _creados, so railings created afterwards can host onto them.
 * Per-stair exceptions go into result.Detalle instead of stopping the import, and Silenciador is
 * attached to stair transactions to clear warnings and pick resolutions for errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelmeBex;
using Diagnostics2;

namespace MelmeBex.Commands.PuenteVersiones
{
    internal sealed partial class PuenteImportador
    {
        /// <summary>
        /// Needs a path plus the plane origin and both axes; any missing value, level or roof type
        /// gives null with nothing created.
        /// </summary>
        private Element? CrearCubiertaExtrusion(ElementoDto e)
        {
            if (e.Camino == null || e.Camino.Count == 0 || e.PlanoOrigen == null || e.PlanoX == null || e.PlanoY == null) return null;
            var nivel = _doc.GetElement(Nivel(e)) as Level; if (nivel == null) return null;
            var tipo = TipoNativo<RoofType>(e, null, Estructura); if (tipo == null) return null;
            // NewReferencePlane needs a view, so the first non-template 3D or plan view is used; a
            // document without one yields no roof.
            var vista = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault(v => !v.IsTemplate && (v is View3D || v is ViewPlan)); if (vista == null) return null;
            var ox = PuenteGeometria.ToXyz(e.PlanoOrigen!); var ex = PuenteGeometria.ToXyz(e.PlanoX!); var ey = PuenteGeometria.ToXyz(e.PlanoY!);
            // The plane runs from ox to ox + ex*10 with ey as the cut vector; for example, origin
            // (0,0,0) and ex (1,0,0) give a second end at (10,0,0).
            var plano = _doc.Create.NewReferencePlane(ox, ox + ex * 10, ey, vista);
            // A rejected name is only logged, so the roof is still built on an unnamed plane.
            try { plano.Name = $"Evvilin cubierta {e.Id}"; } catch (Exception ex2) { ErrorLogger.LogException("MelmeBex", "Puente.PlanoCubierta", ex2); }
            var perfil = new CurveArray();
            // Every path entry is flattened into one profile, so the entries must chain into a
            // single open sketch.
            foreach (var c in e.Camino!)
                foreach (var cu in PuenteGeometria.Curvas(c)) perfil.Append(cu);
            // ExtInicio and ExtFin are the extrusion's start and end offsets measured off the
            // reference plane.
            var roof = _doc.Create.NewExtrusionRoof(perfil, plano, nivel, tipo, e.ExtInicio, e.ExtFin);
            result.Nativos++;
            return roof;
        }

        private Element? CrearTopo(ElementoDto e)
        {
            // Accepts at least three points or at least one contour; either source alone is
            // enough.
            if ((e.Puntos == null || e.Puntos.Count < 3) && (e.Contornos == null || e.Contornos.Count == 0)) return null;
            var puntos = (e.Puntos ?? new List<double[]>()).Select(p => PuenteGeometria.ToXyz(p)).ToList();
            // Only the first contour group adds points; any further groups are ignored.
            if (e.Contornos != null && e.Contornos.Count > 0)
                foreach (var c in e.Contornos[0]) foreach (var p in c.Points) puntos.Add(PuenteGeometria.ToXyz(p));
            // Duplicates are found by XY rounded to four decimals, and the first point keeps its
            // Z; (1.00001, 2, 5) and (1.00002, 2, 7) collapse to Z 5.
            var unicos = puntos.GroupBy(p => (Math.Round(p.X, 4), Math.Round(p.Y, 4))).Select(g => g.First()).ToList();
            // Duplicate removal can leave fewer than three points, and then no surface is made.
            if (unicos.Count < 3) return null;
            var topo = Autodesk.Revit.DB.Architecture.TopographySurface.Create(_doc, unicos);
            result.Nativos++;
            return topo;
        }

        private void Escaleras()
        {
            foreach (var e in package.Elementos.Where(x => x.Clase == "Stairs"))
            {
                try
                {
                    if (e.Camino == null || e.Camino.Count == 0 || e.Justificaciones == null || e.Anchos == null) continue;
                    var baseEl = Nivel(e);
                    // The top level must already be in _niveles and the base level must be valid,
                    // otherwise the stair is skipped silently.
                    if (!_niveles.TryGetValue(e.NivelSuperiorId, out var top) || baseEl == ElementId.InvalidElementId) continue;
                    Autodesk.Revit.DB.Architecture.StairsType? tipo = null;
                    // If the type lookup fails inside Paso, tipo stays null and the stair keeps
                    // the default type the scope assigned.
                    Paso("Tipo de escalera", () => tipo = TipoNativo<Autodesk.Revit.DB.Architecture.StairsType>(e));
                    ElementId sid;
                    using (var scope = new StairsEditScope(_doc, "Evvilin: escalera"))
                    {
                        // Start creates the stairs and returns its id; the runs must be added in a
                        // transaction opened inside this scope, before the scope commits.
                        sid = scope.Start(baseEl, top);
                        using (var tx = new Transaction(_doc, "Evvilin: tramos"))
                        {
                            var opciones = tx.GetFailureHandlingOptions();
                            opciones.SetFailuresPreprocessor(new Silenciador());
                            tx.SetFailureHandlingOptions(opciones);
                            tx.Start();
                            var stairs = (Autodesk.Revit.DB.Architecture.Stairs)_doc.GetElement(sid);
                            if (tipo != null) stairs.ChangeTypeId(tipo.Id);
                            // A positive integer in the parameter with this built-in id sets the
                            // desired riser count; any other value leaves the default.
                            var huellas = e.Parametros.FirstOrDefault(p => p.BuiltInId == -1151110)?.IntegerValue;
                            if (huellas is int n and > 0) stairs.DesiredRisersNumber = n;
                            ElementId? prev = null;
                            for (int i = 0; i < e.Camino.Count; i++)
                            {
                                // Only the first curve of each path entry is used, and it must be
                                // a Line; anything else throws, and the outer catch drops the
                                // whole stair.
                                var line = PuenteGeometria.Curvas(e.Camino[i]).FirstOrDefault() as Line
                                    ?? throw new InvalidOperationException("tramo no recto");
                                // Justificaciones is indexed directly, so a list shorter than
                                // Camino throws; Anchos is bounds-checked on the next line.
                                var run = Autodesk.Revit.DB.Architecture.StairsRun.CreateStraightRun(_doc, sid, line, (Autodesk.Revit.DB.Architecture.StairsRunJustification)e.Justificaciones[i]);
                                if (i < e.Anchos.Count && e.Anchos[i] > 0) run.ActualRunWidth = e.Anchos[i];
                                // A landing joins each run to the previous one; if it fails, it is
                                // logged and the remaining runs are still built.
                                if (prev != null)
                                    try { Autodesk.Revit.DB.Architecture.StairsLanding.CreateAutomaticLanding(_doc, prev, run.Id); }
                                    catch (Exception dex) { ErrorLogger.LogException("MelmeBex", "Puente.Descansillo", dex); }
                                prev = run.Id;
                            }
                            tx.Commit();
                        }
                        scope.Commit(new Silenciador());
                    }
                    // Railings created automatically with the stair are deleted before parameters
                    // are applied, so the package's own railing records are not duplicated.
                    Paso("Escalera", () =>
                    {
                        if (_doc.GetElement(sid) is not Autodesk.Revit.DB.Architecture.Stairs st) return;
                        foreach (var ba in st.GetAssociatedRailings().ToList()) _doc.Delete(ba);
                        _param.Aplicar(st, e.Parametros, e.UniqueId);
                    });
                    // Recording the id lets CrearBarandilla host a railing on this stair.
                    _creados[e.Id] = sid;
                    result.Nativos++;
                }
                catch (Exception ex) { result.Detalle.Add($"{e.Categoria} {e.Id}: {ex.Message}"); }
            }
        }

        private Element? CrearBarandilla(ElementoDto e)
        {
            if (e.Camino == null || e.Camino.Count == 0) return null;
            var curvas = e.Camino.SelectMany(c => PuenteGeometria.Curvas(c)).ToList();
            if (curvas.Count == 0) return null;
            // CurveLoop.Create throws when the curves are not contiguous; that case returns null
            // instead of raising an error.
            CurveLoop ciclo; try { ciclo = CurveLoop.Create(curvas); } catch { return null; }
            var tipo = TipoNativo<Autodesk.Revit.DB.Architecture.RailingType>(e); var nivel = Nivel(e);
            if (tipo == null || nivel == ElementId.InvalidElementId) return null;
            var barr = Autodesk.Revit.DB.Architecture.Railing.Create(_doc, ciclo, tipo.Id, nivel);
            // Hosting is attempted only for a host created in this import that was not recorded in
            // _comoForma; a failed host assignment leaves the railing unhosted.
            if (e.AnfitrionId >= 0 && _creados.TryGetValue(e.AnfitrionId, out var ah) && !_comoForma.Contains(e.AnfitrionId))
            {
                try { barr.HostId = ah; } catch (Exception hex) { ErrorLogger.LogException("MelmeBex", "Puente.AnfitrionBarandilla", hex); }
            }
            result.Nativos++;
            return barr;
        }

        private static Autodesk.Revit.DB.CurveArray? BuildContourCurves(ElementoDto e)
        {
            var contorno = e.Contornos;
            // Only the first contour group is used; null is returned when it is missing or
            // produces no curves.
            if (contorno == null || contorno.Count == 0) return null;
            var arr = new CurveArray();
            foreach (var c in contorno[0]) foreach (var cu in PuenteGeometria.Curvas(c)) arr.Append(cu);
            return arr.Size > 0 ? arr : null;
        }
        /// <summary>
        /// Cuts at the last hyphen: "a-b-c" gives "a-b"; with no hyphen, or only a leading one, the
        /// id comes back unchanged.
        /// </summary>
        internal static string RemoveLastSegment(string id) { int i = id.LastIndexOf('-'); return i > 0 ? id.Substring(0, i) : id; }

        private CompoundStructureLayer BuildLayer(CapaDto c)
        {
            // The parse is case-sensitive, and an unrecognised function name falls back to
            // Structure.
            var f = Enum.TryParse(c.Funcion, out MaterialFunctionAssignment parsed) ? parsed : MaterialFunctionAssignment.Structure;
            return new CompoundStructureLayer(c.Espesor, f, Material(c.Material));
        }

        private View? GetView(VistaDto x)
        {
            // The indexer throws when the view id was never registered in _vistas.
            return _doc.GetElement(_vistas[x.Id]) as View;
        }

        /// <summary>
        /// The exception is logged under "Puente.Vista." plus the label and then swallowed.
        /// </summary>
        internal static void RunSafely(string que, Action a) { try { a(); } catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.Vista." + que, ex); } }
        /// <summary>
        /// Throws when the element was never created; no fallback is given.
        /// </summary>
        private ElementId GetCreatedId(long m) => _creados[m];
        private bool ElementExists(ElementId id) => _doc.GetElement(id) != null;
        private sealed record Memoria(
            HashSet<long> Creados, HashSet<long> ComoForma, HashSet<long> Recreadas, Dictionary<long, ElementId> TiposResueltos,
            Dictionary<string, ElementId> TiposForma, HashSet<ElementId> SimbolosConParametros, Dictionary<long, ElementId> Vistas,
            int[] Contadores, int Detalle);
        /// <summary>
        /// CSV-style quoting: a"b becomes "a""b", and null becomes an empty quoted field.
        /// </summary>
        internal static string QuoteField(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// An exact, case-insensitive name match wins; otherwise the family's first type is
        /// duplicated under the cleaned name and cached in tipos so later calls find it. A blank
        /// name or a failed duplicate returns that first type, and a family with no types returns
        /// null.
        /// </summary>
        private static ViewFamilyType? FindOrDuplicateViewFamilyType(ViewFamily f, string nombre, List<ViewFamilyType> tipos)
        {
            var tipo = tipos.FirstOrDefault(t => t.ViewFamily == f && string.Equals(t.Name, nombre, StringComparison.OrdinalIgnoreCase));
            if (tipo != null) return tipo;
            var def = tipos.FirstOrDefault(t => t.ViewFamily == f);
            if (def == null || string.IsNullOrWhiteSpace(nombre)) return def;
            try
            {
                if (def.Duplicate(Nombres.Limpio(nombre)) is ViewFamilyType nuevo) { tipos.Add(nuevo); return nuevo; }
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "Puente.TipoVista", ex); }
            return def;
        }

        private sealed partial class Silenciador : IFailuresPreprocessor
        {
            /// <summary>
            /// Warnings are deleted. An error with no resolutions rolls back at once, and an error
            /// set to SkipElements is switched to the first available resolution from Seguras,
            /// rolling back if none applies. Commit is requested only when something was resolved;
            /// if only warnings were cleared, Continue is returned.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                bool resuelto = false;
                foreach (var f in fa.GetFailureMessages())
                {
                    if (f.GetSeverity() == FailureSeverity.Warning) { fa.DeleteWarning(f); continue; }
                    if (!f.HasResolutions()) return FailureProcessingResult.ProceedWithRollBack;
                    if (f.GetCurrentResolutionType() == FailureResolutionType.SkipElements)
                    {
                        FailureResolutionType? r = null;
                        foreach (var seguro in Seguras) if (f.HasResolutionOfType(seguro)) { r = seguro; break; }
                        if (r == null) return FailureProcessingResult.ProceedWithRollBack;
                        f.SetCurrentResolutionType(r.Value);
                    }
                    fa.ResolveFailure(f);
                    resuelto = true;
                }
                return resuelto ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
            }
        }
    }
}
