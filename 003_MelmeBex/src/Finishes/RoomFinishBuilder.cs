/*
 * Builds finish geometry for the picked planar faces inside one undoable group. Faces are
 * classified by orientation, finishes from earlier runs keyed to the same faces are deleted, and
 * each face is paired with a room label, a level and the nearby catalogue pieces. Ceiling, wall,
 * floor and wall-base passes then run in that order, each in its own transaction, stacking layers
 * away from the face and cutting them by obstacles collected around it. Results, warnings and
 * errors go to the shared report, and _caraCubierta collects keys of faces whose trim was found
 * already covered. If no created element survives, the whole group is rolled back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using App.Resources;
using Annotations;

namespace Finishes
{
    public partial class RoomFinishBuilder
    {
        /// <summary>
        /// Levels sorted by ascending elevation, filled on the first FindLevelAt call and reused
        /// after that.
        /// </summary>
        private List<Level> _niveles;

        /// <summary>
        /// Revit lengths are in feet, so 1 mm is 1/304.8 ft (about 0.00328); it serves as a small
        /// tolerance throughout.
        /// </summary>
        private const double MillimetreInFeet = 1.0 / 304.8;
        private const double CentimetreInFeet = 1.0 / 30.48;
        /// <summary>
        /// Feet per metre, about 3.281; multiplying a metre count by it gives feet.
        /// </summary>
        private const double Metro = 1.0 / 0.3048;

        private readonly Document _doc;
        private readonly double _tolerancia;
        private Action<Element, string, string> _estampar;
        /// <summary>
        /// Fraction of the centre-to-vertex distance at which room-lookup samples are placed, so
        /// they stay well inside the face.
        /// </summary>
        private const double EscalaMinima = 0.35;

        /// <summary>
        /// Joins a fixed prefix with the reference's stable representation, so the same face gives
        /// the same string across runs; the key matches old finishes for deletion and marks faces
        /// in _caraCubierta.
        /// </summary>
        private string CreateReferenceKey(Reference r) => StringTable.LookupString6334() + r.ConvertToStableRepresentation(_doc);

        // =====================================================================
        //  EJECUCIÓN PRINCIPAL
        // =====================================================================

        private FinishCheckResult BuildFinishes(FinishParameters config, BuildSettings pila)
        {
            // Reset on every run, because the rollback message and the covered-face warnings
            // depend on it.
            _caraCubierta.Clear();
            var caras = new List<PlanarFaceInfo>();
            int descartadas = 0, inclinadas = 0;
            // Faces that cannot be read are counted as discarded and sloped ones as inclined; only
            // floor, ceiling and wall faces go on.
            foreach (Reference r in config.Caras)
            {
                var c = PlanarFaceInfo.Create(_doc, r);
                if (c == null) descartadas++;
                else if (c.Orientacion == FaceOrientation.Inclinada) inclinadas++;
                else caras.Add(c);
            }
            if (descartadas > 0)
                report.Avisos.Add(string.Format(StringTable.LookupString6335(), descartadas));
            if (inclinadas > 0)
                report.Avisos.Add(string.Format(StringTable.LookupString6336(), inclinadas));

            // With no usable face the method returns before any transaction group is opened, so
            // the document is untouched.
            if (caras.Count == 0)
            {
                report.Message = StringTable.LookupString6337();
                return report;
            }

            FileLogger.LogInfo(StringTable.LookupString6338(), StringTable.LookupString6339());
            FileLogger.LogInfo(string.Format(StringTable.LookupString6340(), caras.Count), StringTable.LookupString6339());

            using (var tg = new TransactionGroup(_doc, StringTable.LookupString6341()))
            {
                tg.Start();
                try
                {
                    // Finishes that earlier runs built on these same faces are deleted first, so a
                    // rerun replaces them. The catalogue is collected after that deletion, so the
                    // removed pieces cannot appear as neighbours.
                    var claves = new HashSet<string>(
                        caras.Select(c => CreateReferenceKey(c.Referencia)), StringComparer.Ordinal);
                    RunInTransaction(StringTable.LookupString6342(), () => DeleteFinishes(claves, new HashSet<string>(StringComparer.Ordinal)));
                    var catalogo = PieceCollector.CollectFromDocument(_doc);
                    // Each face is paired with its candidate once, and every pass below reuses
                    // this list.
                    var trabajo = caras.Select(c => (cara: c, entrada: CreateCandidate(c, catalogo))).ToList();
                    report.AmbientesProcesados = trabajo.Count;

                    // Runs one transaction per pass over only the faces of the given orientation.
                    // Each face's work is handed to InvokeSafely with its entry and the pass
                    // label.
                    void AplicarGrupo(string titulo, FaceOrientation orientacion, string nombre,
                        Action<SlabProfile, PlanarFaceInfo> aplicar)
                    {
                        RunInTransaction(titulo, () =>
                        {
                            foreach (var t in trabajo)
                            {
                                if (t.cara.Orientacion != orientacion) continue;
                                InvokeSafely(t.entrada, nombre, () => aplicar(t.entrada, t.cara));
                            }
                        });
                    }

                    AplicarGrupo(StringTable.LookupString6343(), FaceOrientation.Techo, StringTable.GetString666(),
                        (entrada, c) => ApplyCeilings(entrada, c, pila));

                    AplicarGrupo(StringTable.LookupString6344(), FaceOrientation.Muro, StringTable.GetCachedString3876(),
                        (entrada, c) => ApplyWalls(entrada, c, pila));

                    AplicarGrupo(StringTable.LookupString6345(), FaceOrientation.Piso, StringTable.GetCachedString3612(),
                        (entrada, c) => ApplyFloors(entrada, c, pila));

                    // The base pass runs when a skirting layer, a skirting profile or a moulding
                    // is set. It comes last, so floor and ceiling finishes from the earlier passes
                    // are already in the document when it searches for horizontal finishes.
                    if (!(pila.Zocalo == null && pila.ZocaloPerfil == null) || pila.Moldura != null)
                        AplicarGrupo(StringTable.LookupString6346(), FaceOrientation.Muro, StringTable.LookupString6347(),
                            (entrada, c) => ApplyWallBase(entrada, c, pila));

                    // Keeps only ids that still resolve to elements, so the empty check below
                    // reflects what actually exists.
                    report.CreatedElementIds = report.CreatedElementIds.Where(id => _doc.GetElement(id) != null).ToList();

                    // Rolling back also undoes the earlier deletion, leaving the old finishes in
                    // place; the message depends on whether any face was skipped as already
                    // covered.
                    if (report.CreatedElementIds.Count == 0)
                    {
                        tg.RollBack();
                        report.Success = false;
                        report.Message = _caraCubierta.Count > 0
                            ? StringTable.LookupString6349()
                            : StringTable.LookupString6348();
                        return report;
                    }

                    TallyCreatedElements();

                    if (config.ValidarColisiones)
                        BuildRoomGroups(trabajo.Select(t => t.entrada).ToList());

                    // Assimilate merges all pass transactions into a single undo step.
                    tg.Assimilate();
                    report.Success = true;
                    FileLogger.LogInfo(StringTable.LookupString6350() + report.BuildReport()
                        + StringTable.LookupString6351() + report.CrossingsSummary(), StringTable.LookupString6339());
                }
                catch (Exception rex)
                {
                    // The group may already have ended, so rollback is attempted only while it is
                    // still open; the error is returned in the report, not rethrown.
                    if (tg.HasStarted() && !tg.HasEnded()) tg.RollBack();
                    report.Success = false;
                    report.Message = StringTable.GetString5016() + rex.Message;
                    FileLogger.LogException(rex, StringTable.LookupString6352(), StringTable.LookupString6339());
                }
            }

            return report;
        }

        // =====================================================================
        //  PAREAR ENTRADA->CERCANOS
        // =====================================================================
        private SlabProfile CreateCandidate(PlanarFaceInfo cara, PieceCollector catalogo)
        {
            var curveLoops = cara.GetFaceEdgeLoops();
            var (min, max) = GetLoopsBounds(curveLoops);

            // Ceilings search 4 m below the face to reach beams hanging under the slab; other
            // faces search only 0.3 m below.
            double margenZ = cara.Orientacion == FaceOrientation.Techo ? 4.0 * Metro : 0.3 * Metro;
            // The level probe goes 10 cm below a ceiling face and 1 mm above any other face.
            // Example in metres: with levels at 0 and 3, a ceiling face at 3 probes 2.9 and takes
            // level 0, while a floor face at 3 probes 3.001 and takes level 3.
            double zBase = cara.Orientacion == FaceOrientation.Techo
                ? min.Z - 10.0 * CentimetreInFeet
                : min.Z + MillimetreInFeet;

            var nivelCaptura = FindLevelAt(zBase);

            var entrada = new SlabSpec
            {
                Etiqueta = ResolveRoomName(cara, curveLoops),
                Clave    = CreateReferenceKey(cara.Referencia),
                Nivel    = nivelCaptura,
                ZBase    = nivelCaptura.Elevation
            };

            var result = new SlabProfile { Entrada = entrada };

            // The neighbour box grows by 0.3 m on each side in plan and above, and by margenZ
            // below.
            double holgura = 0.3 * Metro;
            result.Cercanas = catalogo.GetPiecesInBounds(
                new XYZ(min.X - holgura, min.Y - holgura, min.Z - margenZ),
                new XYZ(max.X + holgura, max.Y + holgura, max.Z + holgura)
            );

            return result;
        }

        /// <summary>
        /// Returns the level that contains a height, using the cached sorted list.
        /// </summary>
        private Level FindLevelAt(double zBase)
        {
            if (_niveles == null)
                _niveles = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();

            // Takes the highest level at or below zBase, allowing 1 mm. A point under every level
            // falls back to the lowest one, and First throws when the document has no levels.
            var contenedor = _niveles.LastOrDefault(l => l.Elevation <= zBase + MillimetreInFeet)
                             ?? _niveles.First();
            return contenedor;
        }

        // =====================================================================
        //  ETIQUETA LEGIBLE Y KEY
        // =====================================================================
        private string ResolveRoomName(PlanarFaceInfo cara, List<CurveLoop> curveLoops)
        {
            try
            {
                // Only the first loop returned by OrientLoopsOuterFirst is sampled.
                var loop = OrientLoopsOuterFirst(curveLoops, cara.Normal).FirstOrDefault();
                if (loop != null)
                {
                    var puntos = TessellateLoop(loop);
                    // The centre is the mean of the tessellated points, not an area centroid.
                    var centro = new XYZ(
                        puntos.Average(p => p.X),
                        puntos.Average(p => p.Y),
                        puntos.Average(p => p.Z));

                    // Samples are pushed off the face along its normal, 15 cm for ceilings and 0.5
                    // m for other faces.
                    double offsetFrente = cara.Orientacion == FaceOrientation.Techo
                        ? 15.0 * CentimetreInFeet
                        : 0.5 * Metro;

                    // Besides the centre, every point is moved toward it to 35% of its distance.
                    // On a 4 m square, a corner 2.83 m from the centre becomes a sample about 0.99
                    // m away.
                    var muestras = puntos
                        .Select(p => centro + (p - centro) * EscalaMinima)
                        .Prepend(centro)
                        .Select(p => p + cara.Normal * offsetFrente);

                    Room primero = null;
                    // A room is accepted only if every sample lies in the same room; a miss or a
                    // second room clears the result and stops the loop.
                    foreach (var muestra in muestras)
                    {
                        var espacio = _doc.GetRoomAtPoint(muestra);
                        if (espacio == null || (primero != null && espacio.Id != primero.Id))
                        {
                            primero = null;
                            break;
                        }
                        primero = espacio;
                    }

                    if (primero != null)
                        return FinishHelpers.GetRoomLabel(primero);
                }
            }
            catch (Exception ex)
            {
                // Lookup errors are only logged at debug level and fall through to the fallback
                // label.
                FileLogger.LogDebug(StringTable.LookupString6353() + ex.Message, StringTable.LookupString6354());
            }

            // The fallback label is built from the host's category name, or a fixed text when
            // there is no category, and its element id.
            return string.Format(StringTable.LookupString6355(),
                cara.Elemento.Category?.Name ?? StringTable.LookupString6356(),
                ModelExtensions.ElementIdToLong(cara.Elemento.Id));
        }

        // =====================================================================
        //  NOMBRES GENERADOS
        // =====================================================================
        private static string ResolveCategoryLabel(Element host, string nombreBase)
        {
            // Elements without a category map to 0, which matches no case, so nombreBase is kept.
            long categoria = host.Category != null ? ModelExtensions.ElementIdToLong(host.Category.Id) : 0;
            // For columns only the one base name compared here is replaced; any other base name is
            // returned unchanged.
            if (categoria == (long)BuiltInCategory.OST_StructuralColumns ||
                categoria == (long)BuiltInCategory.OST_Columns)
            {
                return nombreBase == StringTable.GetString1240()
                    ? StringTable.GetString1242()
                    : nombreBase;
            }

            // Structural framing always gets the framing label, whatever base name was passed;
            // ApplyCeilings relies on this to detect beam faces.
            if (categoria == (long)BuiltInCategory.OST_StructuralFraming)
                return StringTable.GetString1243();

            return nombreBase;
        }

        // =====================================================================
        //  TECHOS Y CIELOS
        // =====================================================================
        private void ApplyCeilings(SlabProfile entrada, PlanarFaceInfo cara, BuildSettings pila)
        {
            // There are two independent outputs: the layers under the slab, and a suspended
            // ceiling, which framing faces never get.
            bool techo = pila.AplicarTecho && pila.Techo.Count > 0;
            bool esViga = ResolveCategoryLabel(cara.Elemento, StringTable.GetString1241()) == StringTable.GetString1243();
            bool cielo = pila.Cielo != null && !esViga;
            if (!techo && !cielo) return;

            // Regenerates so that face geometry read below reflects changes made by earlier
            // passes.
            _doc.Regenerate();
            var loops = cara.GetFaceEdgeLoops();
            double z = cara.Origen.Z;
            var contornos = SolidBuilder.NormalizeLoops(loops.Select(NormalizeLoop));
            if (contornos.Count == 0) return;

            var (min, max) = GetLoopsBounds(loops);
            // Obstacles are gathered from 4 m below the face to 1 mm above it, 1 cm wider than the
            // face in plan.
            var obstaculos = CollectObstacles(entrada, cara,
                new XYZ(min.X - CentimetreInFeet, min.Y - CentimetreInFeet, z - 4.0 * Metro),
                new XYZ(max.X + CentimetreInFeet, max.Y + CentimetreInFeet, z + MillimetreInFeet));
            string nombre = esViga ? StringTable.GetString1243() : StringTable.GetString1241();

            // Layers stack downward: each is extruded from nivel minus its thickness up to nivel,
            // then nivel drops. Example in metres: a face at 3.0 with layers of 0.02 and 0.015
            // gives 2.98–3.00 and 2.965–2.98, leaving nivel at 2.965.
            double nivel = z;
            if (techo)
            {
                foreach (var capa in pila.Techo)
                {
                    var solido = ResolveWallBand(
                        SolidBuilder.ExtrudeLoops(contornos, nivel - capa.Espesor, capa.Espesor), obstaculos, entrada);
                    foreach (var contorno in SolidBuilder.GetTopFaceLoops(solido, _tolerancia))
                        CreateFloorFinish(contorno, capa, entrada, nivel, nombre);
                    nivel -= capa.Espesor;
                }
            }

            if (!cielo) return;

            // The ceiling hangs CieloDescuelgue below whichever is lower, the last layer or the
            // lowest beam. When no beam is found, positive infinity comes back and nivel wins.
            // Example: nivel 2.965, a beam bottom at 2.6, a drop of 0.1 and a thickness of 0.0125
            // give zCielo 2.4875.
            double fondo = Math.Min(nivel, FindLowestObstructionZ(contornos, z, obstaculos)) - pila.CieloDescuelgue;
            double zCielo = fondo - pila.Cielo.Espesor;
            // A ceiling whose underside would be less than 1.8 m above the entry's level is not
            // built; a warning is added instead.
            if (zCielo < entrada.Entrada.Nivel.Elevation + 1.8 * Metro)
            {
                report.Avisos.Add(StringTable.DecodedString221() + entrada.Entrada.Etiqueta + StringTable.LookupString6357());
            }
            else
            {
                var solido = ClipSolidByObstacles(
                    SolidBuilder.ExtrudeLoops(contornos, zCielo, pila.Cielo.Espesor), obstaculos);
                foreach (var contorno in SolidBuilder.GetTopFaceLoops(solido, _tolerancia))
                    CreateCeiling(contorno, pila.Cielo, entrada, zCielo);
            }
        }

        /// <summary>
        /// Finds how low beams, and finishes wrapped under them, reach within a 4 m deep prism
        /// under the face.
        /// </summary>
        private static double FindLowestObstructionZ(List<CurveLoop> contornos, double z, List<Obstacle> obstaculos)
        {
            // Stays positive infinity when nothing hangs under the face or the prism cannot be
            // built.
            double minimo = double.PositiveInfinity;
            var prisma = SolidBuilder.ExtrudeLoops(contornos, z - 4.0 * Metro, 4.0 * Metro);
            if (prisma == null) return minimo;

            var cajas = new List<(XYZ min, XYZ max)>();
            // Only beam obstacles that are not finishes count. Intersections under 0.0001 ft³ are
            // ignored, as are beams whose top is more than 2 cm below the face and so do not touch
            // the slab.
            foreach (var o in obstaculos.Where(o => o.Clase == PieceClass.Viga && !o.Acabado))
            {
                var choque = SolidBuilder.ApplyBoolean(prisma, o.S, BooleanOperationsType.Intersect);
                if (choque == null || choque.Volume < 0.0001) continue;
                var (bajo, alto) = GetSolidBounds(choque);
                if (alto.Z < z - 2.0 * CentimetreInFeet) continue;
                cajas.Add((bajo, alto));
                minimo = Math.Min(minimo, bajo.Z);
            }

            // A finish whose top lies between 5 cm below and 1 mm above a beam's bottom, and which
            // overlaps that beam in plan, wraps the beam; its own bottom then lowers the result.
            foreach (var o in obstaculos.Where(o => o.Acabado))
            {
                foreach (var (bajo, alto) in cajas)
                {
                    if (o.Max.Z <= bajo.Z + MillimetreInFeet && o.Max.Z >= bajo.Z - 5.0 * CentimetreInFeet
                        && o.Max.X > bajo.X && o.Min.X < alto.X && o.Max.Y > bajo.Y && o.Min.Y < alto.Y)
                        minimo = Math.Min(minimo, o.Min.Z);
                }
            }
            return minimo;
        }

        // =====================================================================
        //  PISOS
        // =====================================================================
        private void ApplyFloors(SlabProfile entrada, PlanarFaceInfo cara, BuildSettings pila)
        {
            // Floor layers stack upward from the face, each starting where the previous one ended,
            // and each is created at the height of its top.
            if (pila.Piso.Count == 0) return;
            _doc.Regenerate();
            var loops = cara.GetFaceEdgeLoops();
            double z = cara.Origen.Z;
            var contornos = SolidBuilder.NormalizeLoops(loops.Select(NormalizeBoundary));
            if (contornos.Count == 0) return;

            var (min, max) = GetLoopsBounds(loops);
            // The obstacle box runs from 1 mm below the face to 1 cm above the full floor build-up
            // EspesorPiso.
            var obstaculos = CollectObstacles(entrada, cara,
                new XYZ(min.X - CentimetreInFeet, min.Y - CentimetreInFeet, z - MillimetreInFeet),
                new XYZ(max.X + CentimetreInFeet, max.Y + CentimetreInFeet, z + pila.EspesorPiso + CentimetreInFeet));

            double nivel = z;
            foreach (var capa in pila.Piso)
            {
                var solido = ResolveWallBand(SolidBuilder.ExtrudeLoops(contornos, nivel, capa.Espesor), obstaculos, entrada);
                foreach (var contorno in SolidBuilder.GetTopFaceLoops(solido, _tolerancia))
                    CreateFloorFinish(contorno, capa, entrada, nivel + capa.Espesor, StringTable.GetString1239());
                nivel += capa.Espesor;
            }
        }

        // =====================================================================
        //  MUROS
        // =====================================================================
        private void ApplyWalls(SlabProfile entrada, PlanarFaceInfo cara, BuildSettings pila)
        {
            // Wall layers are offset along the face normal, with desfase accumulating thickness. A
            // 12 mm layer followed by a 5 mm layer occupies 0–12 and 12–17 mm.
            if (pila.Muro.Count == 0) return;
            _doc.Regenerate();
            XYZ normal = cara.Normal;
            var contornos = OrientLoopsOuterFirst(cara.GetFaceEdgeLoops(), normal);
            if (contornos.Count == 0) return;

            var (min, max) = GetLoopsBounds(contornos);
            // The plan margin covers the full wall build-up plus 1 cm; vertically the margin is
            // only 1 mm.
            double holgura = pila.EspesorMuro + CentimetreInFeet;
            var obstaculos = CollectObstacles(entrada, cara,
                min - new XYZ(holgura, holgura, MillimetreInFeet),
                max + new XYZ(holgura, holgura, MillimetreInFeet));
            string nombre = ResolveCategoryLabel(cara.Elemento, StringTable.GetString1240());

            double desfase = 0.0;
            foreach (var capa in pila.Muro)
            {
                var solido = ResolveWallBand(ExtrudeCurveLoops(contornos, normal, desfase, capa.Espesor), obstaculos, entrada);
                // The last argument is false here and true for the skirting band in ApplyWallBase.
                CreateWallsFromBand(solido, cara, desfase, capa, entrada, nombre, false);
                desfase += capa.Espesor;
            }
        }

        // =====================================================================
        //  ZÓCALOS Y MOLDURAS
        // =====================================================================
        private void ApplyWallBase(SlabProfile entrada, PlanarFaceInfo cara, BuildSettings pila)
        {
            _doc.Regenerate();
            XYZ normal = cara.Normal;
            var contornos = OrientLoopsOuterFirst(cara.GetFaceEdgeLoops(), normal);
            if (contornos.Count == 0) return;

            var (min, max) = GetLoopsBounds(contornos);
            double espesorMuro = pila.EspesorMuro;
            // Depth is the largest of the skirting thickness and the two profile depths, so the
            // obstacle box and trim prism cover the deepest piece.
            double fondo = new[]
            {
                pila.Zocalo?.Espesor ?? 0.0,
                pila.ZocaloPerfil?.Fondo ?? 0.0,
                pila.Moldura?.Fondo ?? 0.0
            }.Max();
            double holgura = espesorMuro + fondo + CentimetreInFeet;
            var obstaculos = CollectObstacles(entrada, cara,
                min - new XYZ(holgura, holgura, MillimetreInFeet),
                max + new XYZ(holgura, holgura, MillimetreInFeet));

            // Starts from the face's own bottom and top, which horizontal finishes may then
            // tighten.
            double zPiso = min.Z;
            double zTecho = max.Z;
            double zMedio = (min.Z + max.Z) / 2.0;
            // A 2 cm probe sits just outside the wall layers. A horizontal finish crossing it with
            // its centre below mid-height raises zPiso to its top; otherwise it lowers zTecho to
            // its bottom. Example: a floor finish topping at 0.05 moves zPiso from 0 to 0.05.
            var franja = ExtrudeCurveLoops(contornos, normal, espesorMuro, 2.0 * CentimetreInFeet);
            foreach (var o in obstaculos.Where(o => o.Acabado && o.Horizontal))
            {
                var choque = SolidBuilder.ApplyBoolean(franja, o.S, BooleanOperationsType.Intersect);
                if (choque == null || choque.Volume < 1e-7) continue;
                var (bajo, alto) = GetSolidBounds(choque);
                if ((bajo.Z + alto.Z) / 2.0 < zMedio) zPiso = Math.Max(zPiso, alto.Z);
                else zTecho = Math.Min(zTecho, bajo.Z);
            }

            // Trim pieces are kept inside this prism, which runs from 1 mm inside the wall-layer
            // face out to the deepest piece plus 2 cm.
            var prisma = ExtrudeCurveLoops(contornos, normal, espesorMuro - MillimetreInFeet, fondo + 2.0 * CentimetreInFeet);
            string nombre = ResolveCategoryLabel(cara.Elemento, StringTable.GetString1240());

            // A skirting layer 1 cm tall or less is skipped.
            if (pila.Zocalo != null && pila.ZocaloAltura > CentimetreInFeet)
            {
                double margen = holgura + Metro;
                // The box is a metre wider than the obstacle margin in plan, so it limits only
                // height: from zPiso up by ZocaloAltura.
                var caja = SolidBuilder.ExtrudeLoops(
                    new[] { CreateRectangleLoop(min - new XYZ(margen, margen, 0.0), max + new XYZ(margen, margen, 0.0)) },
                    zPiso, pila.ZocaloAltura);
                var banda = SolidBuilder.ApplyBoolean(
                    ExtrudeCurveLoops(contornos, normal, espesorMuro, pila.Zocalo.Espesor), caja,
                    BooleanOperationsType.Intersect);
                // The band is clipped by obstacles and has openings cut before the wall pieces are
                // created from it.
                CreateWallsFromBand(CutOpenings(ClipSolidByObstacles(banda, obstaculos)), cara, espesorMuro,
                    pila.Zocalo, entrada, nombre, true);
            }

            if (pila.ZocaloPerfil != null)
                ApplyTrimProfile(entrada, cara, pila.ZocaloPerfil, contornos, espesorMuro, zPiso, prisma, obstaculos);

            // Height taken by the skirting: the profile height if a profile exists, else the
            // skirting layer height, else 0.
            double alturaBase = pila.ZocaloPerfil?.Alto ?? (pila.Zocalo != null ? pila.ZocaloAltura : 0.0);
            double libre = zTecho - zPiso - alturaBase;
            // The moulding is placed at zTecho only if the remaining wall height exceeds its own.
            // For example, zPiso 0.05, zTecho 2.6 and a 0.1 skirting leave 2.45.
            if (pila.Moldura != null && libre > pila.Moldura.Alto)
                ApplyTrimProfile(entrada, cara, pila.Moldura, contornos, espesorMuro, zTecho, prisma, obstaculos);
        }

        /// <summary>
        /// Sweeps a skirting or moulding profile along the wall at height z, desfase out from the
        /// face, then trims it and creates a direct shape.
        /// </summary>
        private void ApplyTrimProfile(SlabProfile entrada, PlanarFaceInfo cara, FinishProfile perfil,
            List<CurveLoop> contornos, double desfase, double z, Solid prisma, List<Obstacle> obstaculos)
        {
            string tipo = perfil.EsZocalo ? StringTable.LookupString6358() : StringTable.GetString1255();
            try
            {
                XYZ normal = cara.Normal;
                // The horizontal axis along the wall is the normal crossed with Z.
                XYZ eje = normal.CrossProduct(XYZ.BasisZ).Normalize();
                XYZ origen = cara.Origen + normal * desfase;
                double desde = double.MaxValue;
                double hasta = double.MinValue;
                // The face's extent along that axis comes from projecting every tessellated point
                // from the offset origin; faces shorter than 2 cm are skipped.
                foreach (XYZ p in contornos.SelectMany(l => TessellateLoop(l)))
                {
                    double u = (p - origen).DotProduct(eje);
                    desde = Math.Min(desde, u);
                    hasta = Math.Max(hasta, u);
                }
                if (hasta - desde < 2.0 * CentimetreInFeet) return;

                // The path runs at height z across the whole extent, in the offset plane.
                var pie = new XYZ(origen.X, origen.Y, z);
                Line recorrido = Line.CreateBound(pie + eje * desde, pie + eje * hasta);
                Solid solido = SweepProfile(new List<Curve> { recorrido }, perfil, 1.0);
                if (solido == null || solido.Volume < 1e-9) return;

                // The initial volume is kept so the reported length can be scaled later.
                double volumenInicial = solido.Volume;
                if (prisma != null)
                    solido = SolidBuilder.ApplyBoolean(solido, prisma, BooleanOperationsType.Intersect);

                // Clipping in two steps separates what non-finish obstacles remove from what
                // existing finishes remove. If finishes leave less than 25% of the free piece, the
                // face counts as covered: its key is recorded once, one warning is added, and
                // nothing is built.
                Solid libre = ClipSolidByObstacles(solido, obstaculos.Where(o => !o.Acabado).ToList());
                solido = ClipSolidByObstacles(libre, obstaculos.Where(o => o.Acabado).ToList());
                if (libre != null && libre.Volume > 1e-9 && (solido?.Volume ?? 0.0) < 0.25 * libre.Volume)
                {
                    if (_caraCubierta.Add(entrada.Entrada.Clave))
                    {
                        string aviso = StringTable.DecodedString221() + entrada.Entrada.Etiqueta + StringTable.LookupString6359();
                        if (!report.Avisos.Contains(aviso)) report.Avisos.Add(aviso);
                    }
                    return;
                }

                // Only skirting profiles get openings cut; mouldings run across them.
                if (perfil.EsZocalo) solido = CutOpenings(solido);
                if (solido == null || solido.Volume < 1e-7) return;

                // The reported length is the path length scaled by the fraction of volume kept. A
                // 4 m path that keeps 80% of its volume reports 3.2 m.
                CreateDirectShape(entrada, perfil, new List<GeometryObject> { solido }, 1.0,
                    recorrido.Length * solido.Volume / volumenInicial);
            }
            catch (Exception ex)
            {
                // Failures go to the report's errors and are logged as warnings without being
                // rethrown, so other faces and pieces keep going.
                report.Errors.Add(StringTable.DecodedString221() + entrada.Entrada.Etiqueta + StringTable.LookupString6360()
                    + tipo + StringTable.DecodedString398() + ex.Message + StringTable.LookupString6361());
                FileLogger.LogWarning(StringTable.LookupString6362() + tipo + StringTable.LookupString6363()
                    + entrada.Entrada.Etiqueta + StringTable.DecodedString368() + ex.Message, StringTable.LookupString6364());
            }
        }
    }
}
