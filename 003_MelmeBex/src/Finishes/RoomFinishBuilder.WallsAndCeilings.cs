/*
 * Builds the finish elements of one room zone in a Revit document, namely walls, ceilings and
 * floor-type finishes, and registers each element after it is created. Roof layers are stacked
 * downward from the slab soffit. Each layer is extruded as a thin test band, cut by beam
 * footprints and by nearby elements, and the top faces of what remains become finishes. Beam
 * linings give one bottom finish per layer, plus side walls along the straight footprint edges,
 * clipped to the room faces and to the other beams. Wall and skirting layers walk every contour
 * edge, split it into bands with equal vertical ranges, and emit one wall segment per range. The
 * builders read per-zone FaceData from _caras, the structure BuildFaceSet produces, so that data
 * must be in place before they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Finishes
{
    public partial class RoomFinishBuilder
    {
        /// <summary>
        /// Crea un muro de acabado sobre la curva entre las cotas zi y z1, sin uniones
        /// en sus extremos, y lo registra.
        /// </summary>
        private void CreateWall(Curve curva, Layer capa, SlabProfile nivel, double zi,
                          double z1, string etiqueta, bool fijarAltura)
        {
            // The wall is hosted on the zone's level, so its height and base offset are both
            // expressed relative to lvl.Elevation.
            Level lvl = nivel.Entrada.Nivel;
            // Height is z1 - zi and base offset is zi minus the level elevation. For example, a
            // level at 10 ft with zi 10.5 and z1 18 gives a 7.5 ft wall with a 0.5 ft base offset.
            Wall muro = Wall.Create(_doc, curva, capa.Tipo, lvl.Id, z1 - zi, zi - lvl.Elevation, false, false);
            // A null wall is skipped, and nothing is registered for it.
            if (muro == null) return;

            // Each end join is disallowed in its own try, so a failure at end 0 does not stop the
            // attempt at end 1. Failures are only logged at debug level.
            try { WallUtils.DisallowWallJoinAtEnd(muro, 0); }
            catch (Exception e) { FileLogger.LogDebug(App.Resources.StringTable.LookupString6365() + e.Message, App.Resources.StringTable.LookupString6417()); }
            try { WallUtils.DisallowWallJoinAtEnd(muro, 1); }
            catch (Exception e) { FileLogger.LogDebug(App.Resources.StringTable.LookupString6367() + e.Message, App.Resources.StringTable.LookupString6417()); }

            // Room bounding is switched off where it is writable, so the finish does not alter the
            // room boundaries it lines.
            Parameter atop = muro.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
            if (atop != null && !atop.IsReadOnly) atop.Set(0);
            RegisterFinish(muro, nivel, etiqueta, fijarAltura);
        }

        /// <summary>
        /// Crea un techo con los contornos dados a la cota z1 y lo registra; si falla,
        /// se anota como error.
        /// </summary>
        private void CreateCeiling(IList<CurveLoop> caras, Layer capa, SlabProfile nivel, double z1)
        {
            Level lvl = nivel.Entrada.Nivel;
            try
            {
                // The loops are moved to the level elevation, and the real height is applied
                // afterwards through the height-above-level parameter.
                Ceiling techo = Annotations.CeilingFactory.CreateCeiling(_doc, SolidBuilder.MoveLoopsToElevation(caras, lvl.Elevation), capa.Tipo, lvl.Id);
                if (techo == null) return;
                // The null-conditional skips the Set when the parameter is missing, which leaves
                // the ceiling at the level elevation.
                techo.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)?.Set(z1 - lvl.Elevation);
                RegisterFinish(techo, nivel, App.Resources.StringTable.GetString1241(), false);
            }
            catch (Exception e)
            {
                // Any exception is added to the report errors with the zone label and logged as a
                // warning, so one failing ceiling does not stop the remaining ones.
                report.Errors.Add(App.Resources.StringTable.DecodedString221() + nivel.Entrada.Etiqueta + App.Resources.StringTable.LookupString6418() + e.Message + App.Resources.StringTable.LookupString6361());
                FileLogger.LogWarning(App.Resources.StringTable.LookupString6419() + nivel.Entrada.Etiqueta + App.Resources.StringTable.DecodedString368() + e.Message, App.Resources.StringTable.LookupString6420());
            }
        }

        private void CreateRoofSlabs(SlabProfile fachada, BuildSettings nivel)
        {
            // The context is created before the guard because its predicates IsBelowZoneStart and
            // MatchesWallOverlap read the zone fields set below.
            RoofSlabContext bandeja = new RoofSlabContext();
            // Nothing is built when roof finishes are disabled or the zone has no slab soffit.
            if (!nivel.AplicarTecho || !fachada.ZTecho.HasValue) return;

            bandeja.ZoneStart = fachada.ZTecho.Value;
            // The test band runs from two centimetres below the soffit to one centimetre below it,
            // so it lies wholly under the soffit. Only its top-face outline is used.
            bandeja.ZoneBase = bandeja.ZoneStart - 2 * CentimetreInFeet;
            bandeja.alto = CentimetreInFeet;

            // Beam layers count toward zV only when beams are lined; otherwise the list is empty
            // and zV is 0.
            List<Layer> vigas = nivel.AplicarVigas
                ? nivel.Viga.Select(DelegateCache2.Callbacks.BeamSideLayerOf).ToList()
                : new List<Layer>();

            // cota starts at the soffit and drops by each layer's thickness, so the layers stack
            // downward in the order of nivel.Techo.
            double cota = bandeja.ZoneStart;
            foreach (Layer techo in nivel.Techo)
            {
                // Wall layers below this roof layer shrink its outline by zW, and beam layers
                // below it grow each beam hole by zV, so the roof layer butts against those
                // linings.
                double zW = SumThicknessBelow(nivel.Muro, techo.Rol);    // grosor de pared bajo esta capa
                double zV = SumThicknessBelow(vigas, techo.Rol);         // grosor de viga bajo esta capa
                // When zW is effectively zero, the zone's own parts are used and the offset face
                // data is not used at all.
                List<List<CurveLoop>> partes = zW > 1e-9
                    ? OffsetFaceParts(_caras[fachada].Partes, zW)
                    : fachada.Partes;

                foreach (List<CurveLoop> caras in partes)
                {
                    Solid banda = SolidBuilder.ExtrudeLoops(caras, bandeja.ZoneBase, bandeja.alto);

                    foreach (PieceVolume viga in fachada.Vigas.Where(bandeja.IsBelowZoneStart))
                    {
                        // If offsetting the footprint fails and returns null, the unmodified
                        // footprint is used.
                        List<CurveLoop> huella = zV > 1e-9 ? SolidBuilder.OffsetLoops(viga.Huella, zV) ?? viga.Huella : viga.Huella;
                        // The cutter extends one centimetre past the band at both the top and the
                        // bottom, so the boolean never works on coplanar faces.
                        banda = SolidBuilder.ApplyBoolean(banda, SolidBuilder.ExtrudeLoops(huella, bandeja.ZoneBase - CentimetreInFeet, bandeja.alto + 2 * CentimetreInFeet), BooleanOperationsType.Difference);
                    }
                    foreach (ElementBounds cerca in fachada.Cercanas.Where(bandeja.MatchesWallOverlap))
                    {
                        foreach (Solid margen in cerca.Solidos)
                        {
                            // A nearby solid is subtracted only if it really overlaps the band by
                            // more than 1e-6 cubic feet.
                            Solid extra = SolidBuilder.ApplyBoolean(banda, margen, BooleanOperationsType.Intersect);
                            if (extra != null && extra.Volume > 1e-6)
                                banda = SolidBuilder.ApplyBoolean(banda, margen, BooleanOperationsType.Difference);
                        }
                    }

                    // Each remaining top-face loop set becomes a floor-type finish at the current
                    // stack elevation cota.
                    foreach (List<CurveLoop> cara in SolidBuilder.GetTopFaceLoops(banda, _tolerancia))
                        CreateFloorFinish(cara, techo, fachada, cota, App.Resources.StringTable.GetString1241());
                }

                cota -= techo.Espesor;
            }
        }

        /// <summary>
        /// Each part is offset by the negated distance. When that offset returns null,
        /// ComputeCoverLoops supplies replacement loop sets, so the output can hold more parts than
        /// the input, or fewer.
        /// </summary>
        private List<List<CurveLoop>> OffsetFaceParts(List<List<CurveLoop>> partes, double desplazamiento)
        {
            List<List<CurveLoop>> salida = new List<List<CurveLoop>>();
            foreach (List<CurveLoop> cara in partes)
            {
                List<CurveLoop> entrada = SolidBuilder.OffsetLoops(cara, -desplazamiento);
                if (entrada != null) salida.Add(entrada);
                else salida.AddRange(SolidBuilder.ComputeCoverLoops(cara, desplazamiento, _tolerancia));
            }
            return salida;
        }

        // Grosor de las capas que quedan por debajo de una capa dada en la pila.
        private static double SumThicknessBelow(IEnumerable<Layer> capas, FinishKind rol)
        {
            // The result is the summed thickness of the layers that pass the filter's IsBelowRole
            // test for rol. An empty list sums to 0.
            RoleBelowFilter filtro = new RoleBelowFilter();
            filtro.Role = rol;
            return capas.Where(filtro.IsBelowRole).Sum(DelegateCache2.Callbacks.LayerThicknessOf);
        }

        /// <summary>
        /// Returns the top limit for a layer of the given role: the soffit minus the thickness of
        /// the roof layers that pass IsAtMostRole. For example, a 10 ft soffit with passing layers
        /// of 0.1 and 0.05 gives 9.85. Without a soffit it returns ZTopeSinTecho.
        /// </summary>
        private static double FindSpanAt(SlabProfile fachada, BuildSettings nivel, FinishKind rol)
        {
            RoleAtMostFilter filtro = new RoleAtMostFilter();
            filtro.Role = rol;
            if (!fachada.ZTecho.HasValue) return fachada.ZTopeSinTecho;

            double espesor = nivel.AplicarTecho
                ? nivel.Techo.Where(filtro.IsAtMostRole).Sum(DelegateCache2.Callbacks.LayerThicknessAlt)
                : 0d;
            return fachada.ZTecho.Value - espesor;
        }

        /// <summary>
        /// ZTecho.Value throws when there is no soffit, so callers must check HasValue first. It
        /// starts from the underside of the roof layers and drops to the envelope bottom of any
        /// beam reaching within 2 cm of the soffit, then subtracts the ceiling drop. For example,
        /// soffit 10, roof 0.1, beam envelope 9.2 and drop 0.3 give 8.9.
        /// </summary>
        private static double GetCeilingSurfaceZ(SlabProfile zona, BuildSettings capa)
        {
            double zs = zona.ZTecho.Value;
            double z0 = zs - capa.EspesorTecho;
            foreach (PieceVolume viga in zona.Vigas)
                if (viga.ZTope > zs - 2 * CentimetreInFeet && viga.ZEnvolvente < z0) z0 = viga.ZEnvolvente;
            return z0 - capa.CieloDescuelgue;
        }

        /// <summary>
        /// Cielo raso bajo el techo y las vigas. Si queda a menos de 1,80 m del piso
        /// terminado no se crea y se deja un aviso.
        /// </summary>
        private void CreateCeilingLayer(SlabProfile fachada, BuildSettings nivel)
        {
            // The context is filled with the ceiling elevation before the beam filter
            // IsBelowCeiling is applied.
            CeilingContext descuelgue = new CeilingContext();
            if (nivel.Cielo == null) return;
            if (!fachada.ZTecho.HasValue) return;

            descuelgue.CeilingElevation = GetCeilingSurfaceZ(fachada, nivel);
            // z0 is the underside of the ceiling. It must be at least 180 cm above the finished
            // floor, which is the slab plus the floor thickness; otherwise a warning is added and
            // no ceiling is built.
            double z0 = descuelgue.CeilingElevation - nivel.Cielo.Espesor;
            if (z0 < fachada.ZLosa + nivel.EspesorPiso + 180 * CentimetreInFeet)
            {
                report.Avisos.Add(App.Resources.StringTable.DecodedString221() + fachada.Entrada.Etiqueta + App.Resources.StringTable.LookupString6421());
                return;
            }

            // The outline is inset by the wall finish thickness plus half a millimetre, so the
            // ceiling clears the wall linings.
            double profundidad = nivel.EspesorMuro + 0.5 * MillimetreInFeet;
            foreach (List<CurveLoop> caraPrincipal in _caras[fachada].Partes)
            {
                List<List<CurveLoop>> caras = new List<List<CurveLoop>>();
                // A failed inset falls back to the cover loops, which may split one face into
                // several.
                List<CurveLoop> partePrincipal = SolidBuilder.OffsetLoops(caraPrincipal, -profundidad);
                if (partePrincipal != null) caras.Add(partePrincipal);
                else caras.AddRange(SolidBuilder.ComputeCoverLoops(caraPrincipal, profundidad, _tolerancia));

                foreach (List<CurveLoop> cara in caras)
                {
                    Solid cuerpo = SolidBuilder.ExtrudeLoops(cara, z0, nivel.Cielo.Espesor);
                    // Beam envelopes that pass IsBelowCeiling are cut through the ceiling body,
                    // with a one-centimetre margin above and below.
                    foreach (PieceVolume viga in fachada.Vigas.Where(descuelgue.IsBelowCeiling))
                        cuerpo = SolidBuilder.ApplyBoolean(cuerpo,
                            SolidBuilder.ExtrudeLoops(viga.Envolvente, z0 - CentimetreInFeet, nivel.Cielo.Espesor + 2 * CentimetreInFeet),
                            BooleanOperationsType.Difference);
                    foreach (List<CurveLoop> sub in SolidBuilder.GetTopFaceLoops(cuerpo, _tolerancia))
                        CreateCeiling(sub, nivel.Cielo, fachada, z0);
                }
            }
        }

        /// <summary>
        /// Revestimiento de vigas por capa: el fondo en planta, recortado por las caras
        /// y por las vigas anteriores, y los costados como muros a lo largo de las
        /// aristas rectas de la huella.
        /// </summary>
        private void CreateBeamWalls(SlabProfile fachada, BuildSettings nivel)
        {
            // Nothing is built when beam lining is off or the zone has no beams.
            if (!nivel.AplicarVigas || fachada.Vigas.Count == 0) return;

            // inicios[j] and finales[j] are used below as the inner and outer offsets of side
            // layer j from the beam footprint.
            var (inicios, finales) = GeometryUtils.CumulativeRanges(nivel.Viga.Select(DelegateCache2.Callbacks.BeamSideThicknessOf).ToList());
            // Only the first series of the bottom-thickness ranges is kept. fondos[j] is how far
            // below the beam bottom layer j is placed.
            double[] fondos = GeometryUtils.CumulativeRanges(nivel.Viga.Select(DelegateCache2.Callbacks.BeamFaceThicknessOf).ToList()).Item1;
            FaceData caras = _caras[fachada];
            BeamIndexFilter anteriores = new BeamIndexFilter();
            // The filter's ExcludedIndex is the loop counter itself, so IsNotExcluded and the v <
            // ExcludedIndex loop below both refer to the current beam.
            for (anteriores.ExcludedIndex = 0; anteriores.ExcludedIndex < fachada.Vigas.Count; anteriores.ExcludedIndex++)
            {
                PieceVolume viga = fachada.Vigas[anteriores.ExcludedIndex];
                for (int j = 0; j < nivel.Viga.Count; j++)
                {
                    Layer capa = nivel.Viga[j].Fondo;
                    if (capa == null) continue;
                    // The footprint is grown by the layer's outer offset, so each bottom layer
                    // covers the side layers inside it.
                    List<CurveLoop> huella = finales[j] > 1e-9
                        ? SolidBuilder.OffsetLoops(viga.Huella, finales[j]) ?? viga.Huella
                        : viga.Huella;
                    foreach (List<CurveLoop> parte in caras.Partes)
                    {
                        // Unit-height extrusions are intersected only to clip the footprint to
                        // each room part in plan. Only the top-face loops are kept, and the
                        // elevation is set when the finish is created.
                        Solid cuerpo = SolidBuilder.ApplyBoolean(SolidBuilder.ExtrudeLoops(huella, 0, 1),
                            SolidBuilder.ExtrudeLoops(parte, -CentimetreInFeet, 1 + 2 * CentimetreInFeet),
                            BooleanOperationsType.Intersect);
                        // The envelopes of beams earlier in the list are subtracted, so
                        // overlapping beams do not get doubled bottom finishes.
                        for (int v = 0; v < anteriores.ExcludedIndex; v++) cuerpo = SolidBuilder.ApplyBoolean(cuerpo,
                            SolidBuilder.ExtrudeLoops(fachada.Vigas[v].Envolvente, -CentimetreInFeet, 1 + 2 * CentimetreInFeet),
                            BooleanOperationsType.Difference);
                        // The bottom finish sits at the beam bottom minus the layer's cumulative
                        // bottom thickness.
                        foreach (List<CurveLoop> sub in SolidBuilder.GetTopFaceLoops(cuerpo, _tolerancia))
                            CreateFloorFinish(sub, capa, fachada, viga.ZFondo - fondos[j], App.Resources.StringTable.GetString1243());
                    }
                }

                // These are the beams that pass IsNotExcluded for the current index. Side walls
                // are clipped against them and their spans cap the wall tops.
                List<PieceVolume> delante = fachada.Vigas.Where(anteriores.IsNotExcluded).ToList();
                // Only the first loop of the footprint produces side walls.
                foreach (CurveLoop frente in viga.Huella.Take(1))
                {
                    List<Edge2> aristas = GetEdges(frente, true);
                    for (int j = 0; j < nivel.Viga.Count; j++)
                    {
                        Layer capa = nivel.Viga[j].Costado;
                        if (capa == null) continue;

                        double sec = inicios[j], grp = finales[j];
                        // ef is the midline between the layer's inner and outer offsets and is
                        // where the wall axis runs. zf is the wall's bottom elevation.
                        double ef = (sec + grp) / 2, zf = viga.ZFondo - fondos[j];
                        // The side wall stops at whichever is lower, the top limit for this
                        // layer's role or the beam top.
                        double zt = fachada.ZTecho.HasValue
                            ? Math.Min(FindSpanAt(fachada, nivel, capa.Rol), viga.ZTope)
                            : viga.ZTope;
                        // Layers less than one centimetre tall are skipped.
                        if (zt - zf < CentimetreInFeet) continue;

                        for (int k = 0; k < aristas.Count; k++)
                        {
                            Edge2 arista = aristas[k];
                            if (!arista.Recta) continue;

                            // GetEdgeLimits gives the parameter range d0 to d1 along the edge for
                            // this layer's offsets, and edges shorter than a centimetre are
                            // dropped.
                            var (d0, d1) = GetEdgeLimits(aristas, k, sec, grp);
                            if (d1 - d0 < CentimetreInFeet) continue;

                            // A stretch is kept only where the edge, offset both to the wall axis
                            // and to just past the outer face, lies inside the room polygons.
                            List<(double, double)> tramos = GeometryUtils.IntersectIntervals(
                                GetCoveredIntervals(arista, d0, d1, ef, caras.Poligonos),
                                GetCoveredIntervals(arista, d0, d1, grp + CentimetreInFeet, caras.Poligonos));
                            // Stretches that fall inside the polygons of the other beams are
                            // removed.
                            foreach (PieceVolume anterior in delante)
                                tramos = GeometryUtils.SubtractIntervals(tramos, GetCoveredIntervals(arista, d0, d1, ef, anterior.Poligonos));
                            List<(double, double, double)> techos = GetObstacleRanges(arista, d0, d1, sec, grp, delante);
                            foreach (var (c0, c1) in tramos)
                            {
                                // Each stretch is split into pieces with their own top height,
                                // using the spans of the other beams and zt as the default.
                                foreach (var (t0, t1, tz) in SplitByLowestObstacle(c0, c1, zt, techos))
                                {
                                    if (tz - zf < CentimetreInFeet) continue;
                                    // The endpoints are the edge start plus t along its direction
                                    // plus ef along its normal.
                                    CreateWallSegment(arista.P + arista.D * t0 + arista.N * ef, arista.P + arista.D * t1 + arista.N * ef,
                                        capa, fachada, zf, tz, App.Resources.StringTable.GetString1243(), false);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Capas de muro y zócalo a lo largo de cada contorno: cada arista recta se parte
        /// en bandas de igual sección vertical, limitadas por el techo, el zócalo y las vigas.
        /// </summary>
        private void CreateWallLayers(SlabProfile fachada, BuildSettings nivel)
        {
            // Each entry holds the layer, its inner offset, its outer offset and whether it is the
            // skirting.
            List<(Layer, double, double, bool)> capas = new List<(Layer, double, double, bool)>();
            var (inicios, finales) = GeometryUtils.CumulativeRanges(nivel.Muro.Select(DelegateCache2.Callbacks.LayerThicknessBoth).ToList());
            for (int g = 0; g < nivel.Muro.Count; g++) capas.Add((nivel.Muro[g], inicios[g], finales[g], false));
            if (nivel.Zocalo != null)
            {
                double espesorMuro = nivel.EspesorMuro;
                // The skirting sits outside all wall layers, from the total wall thickness outward
                // by its own thickness.
                capas.Add((nivel.Zocalo, espesorMuro, espesorMuro + nivel.Zocalo.Espesor, true));
            }
            if (capas.Count == 0) return;

            // zPiso is the finished floor level, the slab top plus the floor thickness.
            double zPiso = fachada.ZLosa + nivel.EspesorPiso;
            foreach (List<ContourEdge> contorno in _caras[fachada].PorContorno)
            {
                List<Edge2> aristas = contorno.Select(DelegateCache2.Callbacks.RunEdgeOf).ToList();
                foreach (var (capa, s0, s1, esZocalo) in capas)
                {
                    double techo = FindSpanAt(fachada, nivel, capa.Rol);
                    double eje = (s0 + s1) / 2;
                    // Skirtings and layers whose role is not the default start at the finished
                    // floor. Default-role layers start at the slab.
                    double zBase = esZocalo || capa.Rol != default(FinishKind) ? zPiso : fachada.ZLosa;
                    // Only the skirting has a height cap, zPiso plus ZocaloAltura. Other layers
                    // are unlimited here.
                    double tope = esZocalo ? zPiso + nivel.ZocaloAltura : double.PositiveInfinity;
                    for (int x = 0; x < contorno.Count; x++)
                    {
                        RangeFilter rango = new RangeFilter();
                        ContourEdge tramo = contorno[x];
                        Edge2 arista = tramo.Arista;
                        List<HeightRange> secciones = tramo.Tramos;
                        // Edges with no sections, or with only sections that SpanIsEmpty accepts,
                        // are skipped.
                        if (secciones.Count == 0 || secciones.All(DelegateCache2.Callbacks.SpanIsEmpty)) continue;
                        if (!arista.Recta)
                        {
                            // Curved edges go to CreateArcRuns with the combined top limit and
                            // are not banded.
                            CreateArcRuns(arista, secciones, capa, fachada, eje, zBase, Math.Min(techo, tope), esZocalo);
                            continue;
                        }

                        var (d0, d1) = GetEdgeLimits(aristas, x, s0, s1);
                        rango.RangeStart = d0;
                        rango.RangeEnd = d1;
                        if (rango.RangeEnd - rango.RangeStart < CentimetreInFeet) continue;

                        List<(double, double, double)> techosViga = GetObstacleRanges(arista, rango.RangeStart, rango.RangeEnd, s0, s1, fachada.Vigas);
                        // Cut positions are the edge ends, each section boundary shifted by
                        // Corrimiento into the offset edge's parameter, and each beam span
                        // boundary.
                        List<double> cortes = new List<double> { rango.RangeStart, rango.RangeEnd };
                        foreach (HeightRange seccion in secciones)
                        {
                            cortes.Add(seccion.U0 - tramo.Corrimiento);
                            cortes.Add(seccion.U1 - tramo.Corrimiento);
                        }
                        foreach (var techoViga in techosViga)
                        {
                            cortes.Add(techoViga.Item1);
                            cortes.Add(techoViga.Item2);
                        }
                        // Only in-range, distinct and sorted cuts are kept, so consecutive pairs
                        // form the candidate bands.
                        cortes = cortes.Where(rango.IsInRange).Distinct().OrderBy(DelegateCache2.Callbacks.Identity).ToList();

                        List<(double, double, List<(double, double, int)>)> bandas = new List<(double, double, List<(double, double, int)>)>();
                        for (int c = 0; c + 1 < cortes.Count; c++)
                        {
                            double u0 = cortes[c], u1 = cortes[c + 1];
                            // Slivers shorter than 1e-6 are dropped.
                            if (u1 - u0 < 1e-6) continue;

                            double medio = (u0 + u1) / 2;
                            // The section is looked up at the band midpoint, mapped back to the
                            // original edge parameter.
                            HeightRange seccion = FindSegment(secciones, medio + tramo.Corrimiento, tramo.LargoOriginal);
                            double alto = Math.Min(techo, tope);
                            // A beam span lowers the top only where it strictly contains the band
                            // midpoint.
                            foreach (var techoViga in techosViga)
                                if (medio > techoViga.Item1 && medio < techoViga.Item2) alto = Math.Min(alto, techoViga.Item3);

                            List<(double, double, int)> rangos = new List<(double, double, int)>();
                            foreach (var (r0, r1, tipo) in seccion.Rangos)
                            {
                                // The skirting ignores ranges of type 1.
                                if (esZocalo && tipo == 1) continue;
                                // Each range is clamped between zBase and the band's top, and
                                // ranges under one centimetre are dropped.
                                double w0 = Math.Max(r0, zBase), w1 = Math.Min(r1, alto);
                                if (w1 - w0 >= CentimetreInFeet) rangos.Add((w0, w1, tipo));
                            }

                            if (bandas.Count > 0)
                            {
                                var ultima = bandas[bandas.Count - 1];
                                // A band that continues the previous one with the same ranges
                                // extends it, so a run of identical bands becomes a single wall
                                // segment.
                                if (Math.Abs(ultima.Item2 - u0) < 1e-6 && SameRanges(ultima.Item3, rangos))
                                {
                                    bandas[bandas.Count - 1] = (ultima.Item1, u1, ultima.Item3);
                                    continue;
                                }
                            }
                            bandas.Add((u0, u1, rangos));
                        }

                        foreach (var (b0, b1, rangosBanda) in bandas)
                        {
                            foreach (var (z0, z1, tipo) in rangosBanda)
                                CreateWallSegment(arista.P + arista.D * b0 + arista.N * eje, arista.P + arista.D * b1 + arista.N * eje,
                                    capa, fachada, z0, z1, GetClassLabel(tipo), esZocalo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Falls back to ZTopeSinTecho when the zone has no soffit.
        /// </summary>
        private static double GetLayerKindOffset(SlabProfile zona)
        {
            return zona.ZTecho ?? zona.ZTopeSinTecho;
        }

        private FaceData BuildFaceSet(SlabProfile fachada, BuildSettings nivel)
        {
            FaceContext2 contexto = new FaceContext2();
            contexto.Analyzer = this;
            contexto.Zone = fachada;
            FaceData caras = new FaceData();
            contexto.techo = GetLayerKindOffset(contexto.Zone);
            foreach (List<CurveLoop> parte in contexto.Zone.Partes)
            {
                List<CurveLoop> bucles = new List<CurveLoop>();
                foreach (CurveLoop bucle in parte)
                {
                    List<Edge2> aristas = GetEdges(bucle, false);
                    // SolveSection gives, for each edge, its height sections and an offset
                    // distance.
                    List<(List<HeightRange>, double)> secciones = aristas.Select(contexto.SolveSection).ToList();
                    double[] deltas = secciones.Select(DelegateCache2.Callbacks.SecondOfIndexed).ToArray();
                    // Edges are offset only when at least one delta is positive. A null result
                    // from OffsetEdges falls back to the original edges.
                    List<Edge2> desplazadas = deltas.Any(DelegateCache2.Callbacks.IsPositive) ? OffsetEdges(aristas, deltas) : null;
                    if (desplazadas == null)
                    {
                        desplazadas = aristas;
                        // The deltas are zeroed so the recorded Delta matches the unmoved edges.
                        deltas = new double[aristas.Count];
                    }
                    else
                    {
                        FileLogger.LogInfo(App.Resources.StringTable.DecodedString221() + contexto.Zone.Entrada.Etiqueta + App.Resources.StringTable.LookupString6422()
                            + string.Join(App.Resources.StringTable.GetCachedString1145(), deltas.Where(DelegateCache2.Callbacks.IsPositiveAlt).Select(DelegateCache2.Callbacks.FormatFeet))
                            + App.Resources.StringTable.GetCachedString1038(), App.Resources.StringTable.LookupString6423());
                    }

                    List<ContourEdge> contorno = new List<ContourEdge>();
                    // Corrimiento is the shift of the offset edge's start along the original
                    // direction. Wall bands use it to convert between the two parameterisations.
                    for (int q = 0; q < aristas.Count; q++)
                        contorno.Add(new ContourEdge
                        {
                            Arista = desplazadas[q],
                            Corrimiento = GeometryUtils.Dot(desplazadas[q].P - aristas[q].P, aristas[q].D),
                            LargoOriginal = aristas[q].L,
                            Tramos = secciones[q].Item1,
                            Delta = deltas[q]
                        });
                    caras.PorContorno.Add(contorno);
                    // When offset edges exist, the loop is rebuilt from them, and the original
                    // loop is kept if BuildRoomGroups returns null.
                    bucles.Add(desplazadas != aristas ? BuildRoomGroups(desplazadas) ?? bucle : bucle);
                }
                caras.Partes.Add(SolidBuilder.NormalizeLoops(bucles));
            }
            // Poligonos flattens every loop of every part into point lists used for inside tests.
            caras.Poligonos = SolidBuilder.LoopsToPointLists(caras.Partes.SelectMany(DelegateCache2.Callbacks.LoopsOf));
            return caras;
        }

        /// <summary>
        /// Desplaza cada arista de un contorno recto según su delta y recorta las nuevas
        /// aristas en sus intersecciones; devuelve null si el contorno no es apto o
        /// alguna arista degenera.
        /// </summary>
        private static List<Edge2> OffsetEdges(List<Edge2> aristas, double[] deltas)
        {
            // contexto is a struct whose fields are set before use and passed by ref to
            // IntersectEdges.
            EdgeOffsetContext contexto;
            contexto.aristas = aristas;
            contexto.deltas = deltas;
            int n = contexto.aristas.Count;
            // At least three edges are needed, and all of them must be straight.
            if (n < 3 || contexto.aristas.Any(DelegateCache2.Callbacks.IsCurvedEdge)) return null;

            List<Edge2> salida = new List<Edge2>();
            for (int g = 0; g < n; g++)
            {
                Edge2 arista = contexto.aristas[g];
                // Each corner comes from intersecting the edge with its predecessor and its
                // successor, wrapping around the loop.
                Point2D inicio = IntersectEdges((g - 1 + n) % n, g, ref contexto);
                Point2D fin = IntersectEdges(g, (g + 1) % n, ref contexto);
                // Both corners are projected onto the edge's own offset line, origin plus delta
                // along the normal.
                Point2D origen = arista.P + arista.N * contexto.deltas[g];
                inicio = origen + arista.D * GeometryUtils.Dot(inicio - origen, arista.D);
                fin = origen + arista.D * GeometryUtils.Dot(fin - origen, arista.D);
                double largo = GeometryUtils.Dot(fin - inicio, arista.D);
                // One edge shorter than a millimetre makes the whole contour unusable, so null is
                // returned.
                if (largo < MillimetreInFeet) return null;
                salida.Add(new Edge2 { Curva = arista.Curva, P = inicio, D = arista.D, N = arista.N, L = largo, Recta = true });
            }
            return salida;
        }
    }
}
