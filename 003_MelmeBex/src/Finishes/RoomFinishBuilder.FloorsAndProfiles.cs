/*
 * Builds interior finish geometry around a room's floor outline: stacked screed layers on the
 * floor, skirtings and mouldings along the outline, and offset arcs along curved edges. An outline
 * loop is broken into Edge2 records by GetEdges. AnalyzeEdge then probes the nearby solids in
 * front of each edge and splits it into HeightRange segments, each with the occupied height bands
 * per element class, plus how far walls and columns stand out past the edge plane. The interval
 * helpers clip edge spans against obstacle footprints and pick the lowest covering height. The
 * finish builders read the shared _caras outline parts and report, and offset each part before
 * drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;

namespace Finishes
{
    public partial class RoomFinishBuilder
    {
        /// <summary>Lazo de aristas del muro: lados del poligono, con esquinas repetidas fuera.</summary>
        private static CurveLoop BuildRoomGroups(List<Edge2> aristas)
        {
            // Empty input makes the vertices[0] access throw, so it ends in the catch and returns
            // null like any other failure.
            try {
                var vertices = new List<Point2D>();
                foreach (var ar in aristas) {
                    // Only the two ends of each edge are kept, so a curved edge becomes a straight
                    // chord in the loop.
                    foreach (var pt in new[] { ar.P, ar.P + ar.D * ar.L }) {
                        // A point within 1 mm of the last kept vertex is dropped, so shared
                        // corners between consecutive edges appear once.
                        if (vertices.Count == 0 || (pt - vertices[vertices.Count - 1]).Largo > MillimetreInFeet)
                            vertices.Add(pt);
                    }
                }
                // If the loop ends where it started, the closing copy is removed, because the loop
                // below closes itself through the modulo.
                if ((vertices[0] - vertices[vertices.Count - 1]).Largo <= MillimetreInFeet)
                    vertices.RemoveAt(vertices.Count - 1);      // el poligono es cerrado: se repite la partida
                // Fewer than three distinct corners cannot enclose an area.
                if (vertices.Count < 3)
                    return null;

                var lazo = new CurveLoop();
                for (int i = 0; i < vertices.Count; i++) {
                    var a = vertices[i];
                    // The modulo joins the last vertex back to the first, closing the loop flat at
                    // z = 0.
                    var b = vertices[(i + 1) % vertices.Count];
                    lazo.Append(Line.CreateBound(new XYZ(a.X, a.Y, 0), new XYZ(b.X, b.Y, 0)));
                }
                return lazo;
            } catch (Exception ex) {
                FileLogger.LogDebug(StringTable.LookupString6424() + ex.Message, StringTable.LookupString6425());
                return null;
            }
        }

        /// <summary>Dibuja sobre una arista curva los tramos de altura del segmento central, con el arco desplazado segun la holgura.</summary>
        private void CreateArcRuns(Edge2 arista, List<HeightRange> gridArista, Layer capa, SlabProfile piso, double holgura,
                                   double z0, double z1, bool saltarColumnasAltas)
        {
            var cara = new ArcInfo();
            cara.boundary = piso;
            // Only true arcs are handled; any other curve is left without a finish.
            if (!(arista.Curva is Arc arco))
                return;

            // The height bands are taken from the segment at the arc's middle, so one set of bands
            // is used for the whole arc.
            var segmento = FindSegment(gridArista, arista.L / 2, arista.L);

            cara.centro = arco.Center;
            XYZ medio = arco.Evaluate(0.5, true);

            // el arco se desplaza hacia el lado de la normal de la arista
            double hacia = GeometryUtils.Dot((SolidBuilder.ToPoint2D(cara.centro) - SolidBuilder.ToPoint2D(medio)), arista.N) > 0 ? -1 : 1;
            cara.radio = arco.Radius + hacia * holgura;
            if (cara.radio < CentimetreInFeet)                    // a este radio el arco serio degenerado a punto
                return;

            Curve curva;
            try {
                // The ends and middle of the original arc are projected onto the new circle, so
                // the offset arc keeps the same angular span.
                curva = Arc.Create(ProjectOntoCircle(arco.GetEndPoint(0), ref cara), ProjectOntoCircle(arco.GetEndPoint(1), ref cara),
                                   ProjectOntoCircle(medio, ref cara));
            } catch (Exception ex) {
                FileLogger.LogDebug(StringTable.LookupString6426() + ex.Message, StringTable.LookupString6427());     // no pudo crearse el arco de la cara
                return;
            }

            foreach (var c in segmento.Rangos) {
                var (uIni, uFin, clase) = c;
                // With saltarColumnasAltas set, class 1 bands get no finish on this arc.
                if (saltarColumnasAltas && clase == 1)
                    continue;

                // Each band is clipped to the requested [z0, z1] window before its thickness is
                // checked.
                double u0 = Math.Max(uIni, z0);
                double u1 = Math.Min(uFin, z1);
                if (u1 - u0 < CentimetreInFeet)       // menos de 1 cm: solo filo, se omite
                    continue;

                try {
                    // A failure on one band is recorded in the report and the loop goes on with
                    // the remaining bands.
                    CreateWall(curva, capa, cara.boundary, u0, u1, GetClassLabel(clase), saltarColumnasAltas);
                } catch (Exception ex) {
                    report.Errors.Add(StringTable.DecodedString221() + cara.boundary.Entrada.Etiqueta + StringTable.DecodedString368()
                                  + capa.Nombre + StringTable.LookupString6428() + ex.Message + StringTable.LookupString6361());
                }
            }
        }

        /// <summary>Dibuja el tarrajeo del piso, siguiendo la misma cara de las losas.</summary>
        private void ApplyFloors(SlabProfile cara, BuildSettings t)
        {
            if (t.Piso.Count == 0)   // el piso no se tarrajea cuando no tiene capas
                return;

            // al tarrajeo del muro se le suma medio milimetro
            double holgura = t.TarrajeoMuro > 0 ? t.TarrajeoMuro + 0.5 * MillimetreInFeet : 0;

            // cada pieza de la cara es un poligono aparte, con sus propios huecos
            foreach (var parte in _caras[cara].Partes) {
                // Each part yields one or more loop sets to draw, depending on whether shrinking
                // succeeds.
                var partesMuro = new List<List<CurveLoop>>();
                if (holgura <= 0)               // el tarrajeo lleva el contorno de la cara tal cual
                    partesMuro.Add(parte);
                else {
                    // primero se achica la parte; si desaparece, se usan los lazos de cobertura
                    var encogida = SolidBuilder.OffsetLoops(parte, -holgura);
                    if (encogida != null)
                        partesMuro.Add(encogida);
                    else
                        partesMuro.AddRange(SolidBuilder.ComputeCoverLoops(parte, holgura, _tolerancia));
                }

                foreach (var caraMuro in partesMuro) {
                    // cada capa del piso empieza donde termino la anterior, desde la losa hacia arriba
                    double z = cara.ZLosa;
                    foreach (var capa in t.Piso) {
                        z += capa.Espesor;
                        // Each layer is drawn at its top height; e.g. slab at 0 with layers of 0.1
                        // and 0.05 ft gives tops at 0.1 and 0.15 ft.
                        CreateFloorFinish(caraMuro, capa, cara, z, StringTable.GetString1239());
                    }
                }
            }
        }

        /// <summary>Aristas de una cara, en el orden del poligono.</summary>
        private static List<Edge2> GetEdges(CurveLoop loop, bool directo)
        {
            var aristas = new List<Edge2>();
            foreach (Curve curva in loop) {
                var p0 = SolidBuilder.ToPoint2D(curva.GetEndPoint(0));
                var p1 = SolidBuilder.ToPoint2D(curva.GetEndPoint(1));
                bool recta = curva is Line;
                Point2D d;
                if (recta)
                    d = (p1 - p0).Normalized();
                else {
                    // A curved edge takes the tangent at its middle parameter, flattened to the
                    // plan.
                    XYZ tangente = curva.ComputeDerivatives(0.5, true).BasisX;
                    d = new Point2D(tangente.X, tangente.Y).Normalized();
                }
                // A properly normalised direction has length 1, so this test only catches a
                // degenerate one.
                if (d.Largo < 0.5)      // direccion degenerada: la arista no se usa
                    continue;
                // The loop orientation flag selects which perpendicular is the normal, so N always
                // lies on the same side of the outline; L is the chord for lines and the true
                // curve length otherwise.
                aristas.Add(new Edge2 {
                    Curva = curva, P = p0, D = d,
                    N = directo ? d.PerpendicularRight() : d.PerpendicularLeft(),
                    L = recta ? (p1 - p0).Largo : curva.Length, Recta = recta
                });
            }
            return aristas;
        }

        /// <summary>
        /// Rectangulo libre de una arista de la cara, a una cota: entre los planos de los muros que rodean la arista.
        /// </summary>
        private static (double izq, double der) GetEdgeLimits(List<Edge2> aristas, int i, double s0, double s1)
        {
            int n = aristas.Count;
            var e = aristas[i];
            // The double modulo wraps negative indices, so edge 0 takes edge n-1 as its
            // predecessor.
            var ant = aristas[((i - 1) % n + n) % n];
            var sig = aristas[(i + 1) % n];
            // The defaults span the whole edge, so a curved neighbour or a single-edge loop leaves
            // the limits at 0 and L.
            double izquierda = 0, derecha = e.L;
            if (n > 1 && ant.Recta)  // el muro de la arista anterior
                izquierda = GeometryUtils.ClipParameterRange(ant.D, ant.N, e.D, e.N, s0, s1).Item2;
            if (n > 1 && sig.Recta)
                derecha = e.L + GeometryUtils.ClipParameterRange(e.D, e.N, sig.D, sig.N, s0, s1).Item1;
            return (izquierda, derecha);
        }

        /// <summary>
        /// Tramos de la arista, entre s0 y s1 y desplazada segun su normal, que caen dentro de los poligonos.
        /// </summary>
        private static List<(double UIni, double UFin)> GetCoveredIntervals(Edge2 arista, double s0, double s1, double offset,
                                                           IReadOnlyList<IReadOnlyList<Point2D>> poligonosEnvolvente)
        {
            var w = new ParamScaler();
            w.Start = s0;
            w.End = s1;
            // Both ends lie on the edge line between s0 and s1, moved sideways by offset along the
            // normal.
            Point2D left = arista.P + arista.D * w.Start + arista.N * offset;
            Point2D right = arista.P + arista.D * w.End + arista.N * offset;
            // Each inside span found on that probe segment is mapped back through ScaleRange,
            // which was set to the s0 to s1 span.
            return GeometryUtils.SegmentInsideIntervals(left, right, poligonosEnvolvente).Select(w.ScaleRange).ToList();
        }

        /// <summary>
        /// Tramos de una arista, entre s0 y s1, cubiertos por cada volumen a los dos desplazamientos dados,
        /// con la cota de la envolvente del volumen.
        /// </summary>
        private static List<(double, double, double)> GetObstacleRanges(Edge2 arista, double s0, double s1, double desplazamiento,
                                         double grosor, IEnumerable<PieceVolume> poligonos)
        {
            var tramos = new List<(double, double, double)>();
            foreach (var e in poligonos) {
                // Each volume is tested at two sideways offsets, both moved half a millimetre into
                // the band, and the two results are merged with zero gap so that a cover at either
                // depth counts.
                var intervalos = GeometryUtils.MergeIntervals(
                    GetCoveredIntervals(arista, s0, s1, desplazamiento + 0.5 * MillimetreInFeet, e.PoligonosEnvolvente)
                        .Concat(GetCoveredIntervals(arista, s0, s1, grosor - 0.5 * MillimetreInFeet, e.PoligonosEnvolvente)),
                    0);
                // Every span carries the envelope height of its own volume; spans from different
                // volumes are not merged.
                foreach (var (t0, t1) in intervalos)
                    tramos.Add((t0, t1, e.ZEnvolvente));
            }
            return tramos;
        }

        /// <summary>
        /// Parte el rango en los bordes de los obstaculos; cada tramo toma la cota del obstaculo mas bajo
        /// que lo cubre, o la cota maxima si no hay ninguno. Los tramos contiguos a igual cota se unen.
        /// </summary>
        private static IEnumerable<(double, double, double)> SplitByLowestObstacle(double desde, double hasta, double cotaMaxima,
                                                                                   List<(double, double, double)> obstaculos)
        {
            // Obstacle ends that fall strictly inside the range become extra cut points; ends
            // outside it are ignored.
            var cortes = new List<double> { desde, hasta };
            foreach (var o in obstaculos) {
                if (o.Item1 > desde && o.Item1 < hasta)
                    cortes.Add(o.Item1);
                if (o.Item2 > desde && o.Item2 < hasta)
                    cortes.Add(o.Item2);
            }
            // Distinct only removes exact repeats; near-equal cuts are dropped by the 1e-6 check
            // below.
            cortes = cortes.Distinct().OrderBy(x => x).ToList();

            var tramos = new List<(double, double, double)>();
            for (int j = 0; j + 1 < cortes.Count; j++) {
                double u0 = cortes[j];
                double u1 = cortes[j + 1];
                if (u1 - u0 < 1e-6)
                    continue;

                // Cuts include every obstacle end, so the middle never lies on an obstacle
                // boundary and the strict test decides coverage cleanly.
                double medio = (u0 + u1) / 2;
                double cota = cotaMaxima;
                // Example: range 0 to 4 with maximum height 3 and obstacles (1,2,2.5) and
                // (1.5,3,2.0) gives (0,1,3), (1,1.5,2.5), (1.5,3,2) and (3,4,3).
                foreach (var o in obstaculos)
                    if (medio > o.Item1 && medio < o.Item2)
                        cota = Math.Min(cota, o.Item3);

                // A piece at the same height as the previous one extends it instead of starting a
                // new piece.
                if (tramos.Count > 0 && Math.Abs(tramos[tramos.Count - 1].Item3 - cota) < 1e-6)
                    tramos[tramos.Count - 1] = (tramos[tramos.Count - 1].Item1, u1, cota);
                else
                    tramos.Add((u0, u1, cota));
            }
            return tramos;
        }

        /// <summary>Segmento que contiene la posicion u, o el ultimo si no cuadra por borde.</summary>
        private static HeightRange FindSegment(List<HeightRange> segmentos, double u, double usableLargo)
        {
            // u is clamped to [0, usableLargo] before the search, and bounds are matched with a
            // 1e-9 tolerance.
            double m = Math.Max(0, Math.Min(usableLargo, u));
            foreach (var s in segmentos)
                if (m >= s.U0 - 1e-9 && m <= s.U1 + 1e-9)
                    return s;
            // When nothing matches, the last segment is returned, so the list must not be empty.
            return segmentos[segmentos.Count - 1];
        }

        /// <summary>Mismas interrupciones a igual z: se puede unir en un solo tramo.</summary>
        private static bool SameRanges(List<(double t0, double t1, int clase)> a,
                                       List<(double t0, double t1, int clase)> b)
        {
            // Ranges differing in count, class, or by more than 1 mm at either end keep their
            // segments apart.
            if (a.Count != b.Count)
                return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i].clase != b[i].clase || Math.Abs(a[i].t0 - b[i].t0) > MillimetreInFeet || Math.Abs(a[i].t1 - b[i].t1) > MillimetreInFeet)
                    return false;
            return true;
        }

        /// <summary>
        /// Maps the element class code to its label: codes 0 and 1 have their own labels, and every
        /// other code shares a third.
        /// </summary>
        private static string GetClassLabel(int clase)
        {
            switch (clase) {
                case 0: return StringTable.GetString1242();
                case 1: return StringTable.GetString1243();
                default: return StringTable.GetString1240();
            }
        }

        /// <summary>
        /// Analiza lo que hay al frente de una arista, entre la losa y la cota dada: la parte en segmentos con la
        /// misma cobertura en altura y calcula cuanto sobresalen los muros y columnas de su plano.
        /// </summary>
        private (List<HeightRange>, double) AnalyzeEdge(SlabProfile piso, Edge2 arista, double zTope)
        {
            var caja = new BoxFilter();
            caja.Section = arista;
            // The vertical window is padded 5 cm below the slab and 5 cm above the top height.
            double z0 = piso.ZLosa - 5 * CentimetreInFeet;
            double z1 = zTope + 5 * CentimetreInFeet;
            // Elements in front of the edge lie opposite to its normal.
            Point2D haciaAfuera = caja.Section.N * -1;
            Point2D fin = caja.Section.P + caja.Section.D * caja.Section.L;
            // The search box is the edge's plan bounding box grown by 0.5 ft on each side.
            caja.minimo = new XYZ(Math.Min(caja.Section.P.X, fin.X) - 0.5, Math.Min(caja.Section.P.Y, fin.Y) - 0.5, z0);
            caja.maximo = new XYZ(Math.Max(caja.Section.P.X, fin.X) + 0.5, Math.Max(caja.Section.P.Y, fin.Y) + 0.5, z1);

            var cercanas = piso.Cercanas.Where(caja.IsInBox).ToList();
            // With nothing nearby, the edge gets no segments and zero protrusion.
            if (cercanas.Count == 0)
                return (new List<HeightRange>(), 0);

            // cortes a lo largo de la arista donde empiezan o terminan los elementos del frente
            var cortes = new List<double> { 0, caja.Section.L };
            if (caja.Section.Recta) {
                double extension = 5 * CentimetreInFeet;
                // The probe runs 3 cm in front of the edge and is lengthened 5 cm at each end, so
                // elements starting right at a corner are caught.
                Point2D inicio = caja.Section.P - caja.Section.D * extension + haciaAfuera * (3 * CentimetreInFeet);
                Point2D final = fin + caja.Section.D * extension + haciaAfuera * (3 * CentimetreInFeet);
                var nivel = new ZSpanFilter();
                // Horizontal probes are taken every 25 cm, starting 10 cm above the bottom of the
                // window.
                for (nivel.Elevation = z0 + 10 * CentimetreInFeet; nivel.Elevation < z1; nivel.Elevation += 25 * CentimetreInFeet) {
                    foreach (var e in cercanas.Where(nivel.SpansElevation)) {
                        foreach (var (t0, t1) in SolidBuilder.GetLineIntervals(e.Solidos,
                                     new XYZ(inicio.X, inicio.Y, nivel.Elevation), new XYZ(final.X, final.Y, nivel.Elevation))) {
                            // Probe parameters from 0 to 1 are turned into distances along the
                            // edge; e.g. t = 0 gives -extension, t = 0.5 gives L/2.
                            cortes.Add(t0 * (caja.Section.L + 2 * extension) - extension);
                            cortes.Add(t1 * (caja.Section.L + 2 * extension) - extension);
                        }
                    }
                }
            }

            // Cuts are passed through ClampToSection and sorted, and any cut within 1 cm of the
            // last kept one is dropped.
            var ordenados = cortes.Select(caja.ClampToSection).OrderBy(x => x).ToList();
            var limpios = new List<double>();
            foreach (double u in ordenados)
                if (limpios.Count == 0 || u - limpios[limpios.Count - 1] >= CentimetreInFeet)
                    limpios.Add(u);
            // If the end cut was dropped for being close to an earlier one, the last kept cut is
            // moved to L so the segments reach the edge end.
            if (limpios[limpios.Count - 1] < caja.Section.L)
                limpios[limpios.Count - 1] = caja.Section.L;
            if (limpios.Count < 2)
                limpios = new List<double> { 0, caja.Section.L };

            // cada segmento guarda los rangos de altura ocupados al frente, por clase de elemento
            var segmentos = new List<HeightRange>();
            for (int k = 0; k + 1 < limpios.Count; k++) {
                double u0 = limpios[k];
                double u1 = limpios[k + 1];
                double um = (u0 + u1) / 2;
                // Straight edges are sampled at the segment middle; a curved edge is always
                // sampled at its curve middle.
                Point2D punto = caja.Section.Recta
                    ? caja.Section.P + caja.Section.D * um
                    : SolidBuilder.ToPoint2D(caja.Section.Curva.Evaluate(0.5, true));

                var rangos = new List<(double, double, int)>();
                // Vertical probes at 3 and 8 cm in front collect the occupied height bands and tag
                // each with the element class.
                foreach (double distancia in new[] { 3 * CentimetreInFeet, 8 * CentimetreInFeet }) {
                    var huella = new FootprintFilter();
                    huella.Point = punto + haciaAfuera * distancia;
                    foreach (var e in cercanas.Where(huella.IsOverPoint)) {
                        foreach (var (zIni, zFin) in SolidBuilder.GetVerticalIntervals(e.Solidos, huella.Point.X, huella.Point.Y, z0, z1))
                            rangos.Add((zIni, zFin, (int)e.Clase));
                    }
                }
                // Bands separated by less than 2 cm are joined.
                var unidos = GeometryUtils.MergeRangesByPriority(rangos, 2 * CentimetreInFeet);
                // A segment whose bands match the previous one extends it, so the result only
                // breaks where the coverage changes.
                if (segmentos.Count > 0 && SameRanges(segmentos[segmentos.Count - 1].Rangos, unidos))
                    segmentos[segmentos.Count - 1].U1 = u1;
                else
                    segmentos.Add(new HeightRange { U0 = u0, U1 = u1, Rangos = unidos });
            }

            // saliente de muros y columnas respecto del plano de la arista
            double saliente = 0;
            if (caja.Section.Recta) {
                var murosYColumnas = cercanas.Where(x => x.Clase == PieceClass.Muro || x.Clase == PieceClass.Columna).ToList();
                foreach (var seg in segmentos) {
                    var medio = new MidPoint();
                    medio.punto = caja.Section.P + caja.Section.D * ((seg.U0 + seg.U1) / 2);
                    // The horizontal probe runs 6 cm across the edge plane, from 3 cm on the
                    // normal side to 3 cm on the front side.
                    Point2D dentro = medio.punto + caja.Section.N * (3 * CentimetreInFeet);
                    Point2D fuera = medio.punto - caja.Section.N * (3 * CentimetreInFeet);
                    foreach (var (zIni, zFin, clase) in seg.Rangos) {
                        // Class 1 bands are left out of the protrusion measure.
                        if (clase == 1)
                            continue;

                        var nivelPunto = new PointZFilter();
                        nivelPunto.PointHolder = medio;
                        // Heights are sampled every 25 cm, starting 5 cm above the bottom of each
                        // band and stopping 1 cm short of its top.
                        for (nivelPunto.Elevation = zIni + 5 * CentimetreInFeet; nivelPunto.Elevation < zFin - CentimetreInFeet;
                             nivelPunto.Elevation += 25 * CentimetreInFeet) {
                            foreach (var e in murosYColumnas.Where(nivelPunto.IsAtPointLevel)) {
                                foreach (var tramo in SolidBuilder.GetLineIntervals(e.Solidos,
                                             new XYZ(dentro.X, dentro.Y, nivelPunto.Elevation), new XYZ(fuera.X, fuera.Y, nivelPunto.Elevation))) {
                                    double t0 = tramo.Item1;
                                    // The edge plane sits at t = 0.5, so an entry at t = 0.25
                                    // means the solid starts 1.5 cm on the normal side of the
                                    // edge.
                                    double sobresale = (0.5 - t0) * 6 * CentimetreInFeet;
                                    // An entry at the very start of the probe leaves the true face
                                    // position unknown, so it is ignored.
                                    if (t0 < 1e-6)
                                        continue;
                                    if (sobresale > saliente)
                                        saliente = sobresale;
                                }
                            }
                        }
                    }
                }
            }
            // A protrusion under 2 mm is reported as zero.
            return (segmentos, saliente >= 2 * MillimetreInFeet ? saliente : 0);
        }

        /// <summary>Descripcion de una capa: prefijo, espesor en cm y material, si lo hay.</summary>
        private string DescribeLayer(string prefijo, double min, double max, ElementId material)
        {
            // Feet are turned into centimetres with 30.48; a single thickness is written when min
            // equals max, otherwise a range.
            string espesor = Math.Abs(min - max) < 1e-9
                ? string.Format(StringTable.LookupString6430(), min * 30.48)
                : string.Format(StringTable.LookupString6429(), min * 30.48, max * 30.48);
            // The material name is appended only when the id resolves to a Material in the
            // document.
            string mat = material != null && _doc.GetElement(material) is Material m
                ? StringTable.GetString1370() + m.Name : string.Empty;
            return prefijo + StringTable.DecodedString199() + espesor + mat;
        }

        /// <summary>Zocalo sobre el piso terminado y moldura bajo el techo o bajo el cielo suspendido.</summary>
        private void ApplyProfiles(SlabProfile piso, BuildSettings t)
        {
            if (t.ZocaloPerfil != null)
                DrawProfileAt(piso, t, t.ZocaloPerfil, piso.ZLosa + t.EspesorPiso);   // cara del zócalo sobre la losa
            // A moulding is drawn only when the room has a ceiling height.
            if (t.Moldura != null && piso.ZTecho.HasValue) {
                double z = piso.ZTecho.Value - t.EspesorTecho;               // cara del techo
                bool hayCielo = t.Cielo != null;
                if (hayCielo) {
                    double zCielo = GetCeilingSurfaceZ(piso, t) - t.Cielo.Espesor;     // base del cielo suspendido
                    // la moldura va bajo el cielo solo si este queda al menos 1,80 m sobre el piso terminado
                    if (zCielo >= piso.ZLosa + t.EspesorPiso + 1800 * MillimetreInFeet)
                        z = zCielo;
                }
                DrawProfileAt(piso, t, t.Moldura, z);
            }
        }

        /// <summary>Dibuja un perfil (zocalo o moldura) a la cota dada, alrededor de la cara del piso.</summary>
        private void DrawProfileAt(SlabProfile piso, BuildSettings t, FinishProfile f, double z)
        {
            var cara = new BandContext2();
            cara.floorElevation = z;

            // vigas agrupadas por la cota de su envolvente
            var niveles = new List<LevelInfo> { new LevelInfo { Z = cara.floorElevation } };
            if (!f.EsZocalo) {
                foreach (var viga in piso.Vigas.Where(cara.HasEnvelope)) {
                    var referencia = new BeamRef();
                    referencia.envelope = viga;
                    // Skip(1) keeps beams from joining the base level; beams at an existing beam
                    // level share that group.
                    var grupo = niveles.Skip(1).FirstOrDefault(referencia.IsAtLevel);
                    if (grupo == null)
                        niveles.Add(grupo = new LevelInfo { Z = referencia.envelope.ZEnvolvente });
                    // Each beam is stored with the direction of the longest side of its first
                    // envelope polygon.
                    grupo.Vigas.Add((referencia.envelope, LongestEdgeDirection(referencia.envelope.PoligonosEnvolvente[0])));
                }
            }
            double h0 = niveles.Min(n => n.Z);
            double h1 = niveles.Max(n => n.Z);
            // A skirting spans from the floor up by its height; a moulding spans from its height
            // below the lowest level up to the highest level.
            cara.lowerElevation = f.EsZocalo ? cara.floorElevation : h0 - f.Alto;
            cara.upperElevation = f.EsZocalo ? cara.floorElevation + f.Alto : h1;
            // Mouldings also consider beams, and skirtings only walls and columns.
            cara.clases = f.EsZocalo
                ? new[] { PieceClass.Muro, PieceClass.Columna }
                : new[] { PieceClass.Muro, PieceClass.Columna, PieceClass.Viga };

            var cercanas = piso.Cercanas.Where(cara.IsInSurfaceRange).ToList();
            if (cercanas.Count == 0)
                return;

            double posicion = t.EspesorMuro;            // donde va la cara dentro del espesor total
            // When the wall finish has a thickness, the face parts are offset by it, so profiles
            // sit on the finished wall face.
            IReadOnlyList<List<CurveLoop>> partesMuro = posicion > 1e-9
                ? OffsetFaceParts(_caras[piso].Partes, posicion)
                : _caras[piso].Partes;
            foreach (var caraMuro in partesMuro) {
                foreach (var loop in SolidBuilder.NormalizeLoops(caraMuro)) {
                    // Each run carries a level index, and the finish is built at that level's
                    // height.
                    foreach (var arista in BuildRuns(loop, posicion, cercanas, f, niveles))
                        BuildFinish(piso, f, arista, niveles[arista.Nivel].Z);
                }
            }
        }

        /// <summary>Direccion del lado mas largo del poligono.</summary>
        private static Point2D LongestEdgeDirection(IReadOnlyList<Point2D> vertices)
        {
            var n = vertices.Count;
            // An empty polygon returns the x axis.
            Point2D fuga = new Point2D(1, 0);
            double mejor = -1;
            for (int i = 0; i < n; i++) {
                // The modulo includes the closing side from the last vertex back to the first; on
                // ties the first longest side is kept.
                Point2D a = vertices[(i + 1) % n] - vertices[i];
                if (a.Largo > mejor) {
                    mejor = a.Largo;
                    fuga = a.Normalized();
                }
            }
            return fuga;
        }
    }
}
