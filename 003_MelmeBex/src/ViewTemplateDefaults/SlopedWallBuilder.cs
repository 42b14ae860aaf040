/*
 * Finds the free vertical gaps along a plan line between floor, framing and foundation solids,
 * turns each gap into base and top height profiles, and builds a wall that follows them.
 * BuildProfiles collects the nearby solids once and casts vertical rays at evenly spaced samples.
 * Each tall enough gap at the middle sample seeds one profile pair. RefineProfile then locates
 * real steps by bisection with fresh rays, and SimplifyProfile drops redundant points. CreateWall
 * turns the resulting HeightRange into a profiled or straight wall on the level from FindLevelAt,
 * and JoinWallElements makes nearby columns, beams and floors cut it. FindWall separately looks
 * for an existing parallel wall over a trace and height interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using App.Resources;
using Diagnostics2;

namespace ViewTemplateDefaults
{
    /// <summary>Extracción y creación de muros inclinados.</summary>
    /// <remarks>
    /// ALGORITMO — rayos verticales:
    ///   Se MUESTREA el trazado en N puntos con un rayo vertical en cada uno
    ///   y se registran los huecos libres entre los sólidos que atraviesa.
    /// PARÁMETROS:
    ///   · el rayo arranca 1 m por debajo de la cota mínima;
    ///   · altura mínima no negociable de cada muro = 0,30 m.
    /// </remarks>
    public static class SlopedWallBuilder
    {
        // ── Muestreo del perfil ──────────────────────────────────────────────
        private const double PIE = 3.280839895013123;                 // 1 m bajo la cota mínima
        /// <summary>
        /// All lengths here are in feet, the Revit internal unit; the metric values in the trailing
        /// comments are the same lengths converted.
        /// </summary>
        public  const double Desnivel = 0.09842519685039369;          // 30 mm: salto > esto ⇒ refinar
        public  const double AlturaMinima = 0.9842519685039368;       // 0,30 m: no negociable
        private const double Tolerancia = 0.016404199475065617;       // 5 mm
        private const double LosaMinima = 0.32808398950131235;        // 0,10 m: espesor mínimo para ser losa
        private const double Paso = 0.6561679790026247;               // 0,20 m: muestreo base

        /// <summary>Perfiles de los huecos entre dos cabeceras del trazado.</summary>
        /// <remarks>
        /// Dondequiera que el perfil salta más de 30 mm entre dos muestras del
        /// muestreo grueso se consulta el punto intermedio y, si el salto es
        /// real, se localiza por bisección su posición.
        /// </remarks>
        public static List<HeightRange> BuildProfiles(Document doc, XYZ a, XYZ b, double zMin, double zMax)
        {
            // Stays empty when the trace is degenerate or when no gap at the middle sample is tall
            // enough.
            List<HeightRange> tramos = new List<HeightRange>();
            // Only the plan position matters, so both ends are flattened to z = 0; heights come
            // from zMin and zMax alone.
            XYZ p = new XYZ(a.X, a.Y, 0), v = new XYZ(b.X, b.Y, 0);
            double longitud = p.DistanceTo(v);
            if (longitud < 1e-6) return tramos;

            // The ray spans from 1 m below zMin to one minimum wall height above zMax. This way
            // solids just outside the interval still bound the gaps.
            double abajo = zMin - PIE, arriba = zMax + AlturaMinima;
            double holgura = 0.16404199475065617;                     // 50 mm
            // Solids are gathered once for a plan box padded by 50 mm around the trace. Every
            // later ray, including the refinement rays, tests only this list.
            List<Solid> solidos = CollectSolids(doc, new Outline(
                new XYZ(Math.Min(p.X, v.X) - holgura, Math.Min(p.Y, v.Y) - holgura, abajo),
                new XYZ(Math.Max(p.X, v.X) + holgura, Math.Max(p.Y, v.Y) + holgura, arriba)));

            // Sample margin as a fraction of the trace. For a 10 ft trace, min(0.164, 1.0) / 10 ≈
            // 0.0164, so the first and last samples sit 50 mm inside the ends.
            double margen = Math.Min(holgura, 0.1 * longitud) / longitud;
            // One sample per 0.20 m plus one, clamped to 3..61. For example, 10 ft / 0.656 ≈ 15.2,
            // which rounds up to 16, giving 17 samples. At least 3 samples guarantees a distinct
            // middle sample.
            int n = Math.Max(3, Math.Min(61, (int)Math.Ceiling(longitud / Paso) + 1));

            // Parameters run evenly from margen to 1 − margen, so no sample lies exactly on an
            // endpoint of the trace.
            double[] ts = Enumerable.Range(0, n).Select(i => margen + (1 - 2 * margen) * i / (n - 1)).ToArray();
            List<(double baseZ, double topeZ)>[] crudo =
                ts.Select(t => CastVerticalRay(solidos, p + (v - p) * t, zMin, zMax, abajo, arriba)).ToArray();

            // Each gap found at the middle sample becomes at most one HeightRange; the other
            // samples are matched to it rather than read independently.
            foreach ((double baseZ, double topeZ) in crudo[n / 2])
            {
                // A seed gap shorter than 0.30 m can never yield a wall, so it is skipped before
                // any extra rays are cast.
                if (topeZ - baseZ < AlturaMinima) continue;
                // Both local functions cast a new ray at any t and return the bottom (Item1) or
                // top (Item2) of the gap that best overlaps the seed. They return null when
                // nothing overlaps. RefineProfile calls them for midpoints and bisection.
                double? LadoMax(double t) => BestOverlap(CastVerticalRay(solidos, p + (v - p) * t, zMin, zMax, abajo, arriba), baseZ, topeZ)?.Item1;
                double? LadoMin(double t) => BestOverlap(CastVerticalRay(solidos, p + (v - p) * t, zMin, zMax, abajo, arriba), baseZ, topeZ)?.Item2;

                // Cada muestra toma el hueco que más solapa con el de la
                // muestra central; si no hay ninguno, se queda con el central.
                List<(double t, double z)> muestrasBase = new List<(double t, double z)>();
                List<(double t, double z)> muestrasTope = new List<(double t, double z)>();
                for (int i = 0; i < n; i++)
                {
                    // If a sample has no gap overlapping the seed, the seed's own heights are
                    // used, so every sample contributes a point.
                    var franja = BestOverlap(crudo[i], baseZ, topeZ) ?? (baseZ, topeZ);
                    muestrasBase.Add((ts[i], franja.Item1));
                    muestrasTope.Add((ts[i], franja.Item2));
                }

                List<(double t, double z)> aBase = RefineProfile(muestrasBase, LadoMax, longitud);
                List<(double t, double z)> aTope = RefineProfile(muestrasTope, LadoMin, longitud);

                HeightRange tramo = new HeightRange
                {
                    BaseIni = aBase[0].z, BaseFin = aBase[aBase.Count - 1].z,
                    TopeIni = aTope[0].z, TopeFin = aTope[aTope.Count - 1].z,
                };
                // Profiles are stored only when refinement left intermediate points; with exactly
                // two points the ends alone describe a straight base or top.
                if (aBase.Count > 2) tramo.PerfilBase = aBase;
                if (aTope.Count > 2) tramo.PerfilTope = aTope;
                // The range is kept only if HeightRange reports a minimum height of at least 0.30
                // m.
                if (tramo.AlturaMin >= AlturaMinima) tramos.Add(tramo);
            }
            return tramos;
        }

        /// <summary>Inserta las fracturas reales del perfil y lo extiende
        /// hasta t=0 y t=1.</summary>
        private static List<(double t, double z)> RefineProfile(List<(double t, double z)> muestras, Func<double, double?> refinar, double longitud)
        {
            // The first sample is always kept; extension to t = 0 happens after the loop.
            var salida = new List<(double t, double z)> { muestras[0] };
            for (int i = 0; i + 1 < muestras.Count; i++)
            {
                var (t0, z0) = muestras[i];
                var (t1, z1) = muestras[i + 1];
                // Only jumps over 30 mm between neighbouring samples are examined; smaller changes
                // are left as sampled.
                if (Math.Abs(z1 - z0) > Desnivel)
                {
                    // A midpoint with no overlapping gap falls back to the average. The average
                    // always passes the ramp test below, so no step is inserted.
                    double zEnvelope = refinar((t0 + t1) / 2) ?? (z0 + z1) / 2;
                    // Si el punto medio sigue la recta entre las dos muestras,
                    // el salto es una rampa y no se parte.
                    if (Math.Abs(zEnvelope - (z0 + z1) / 2) > 0.049212598425196846)   // 15 mm
                    {
                        // Bisection invariant: izqda stays on the z0 side and drcha on the z1
                        // side. The interval is halved until it is 10 mm or less along the trace.
                        double izqda = t0, drcha = t1;
                        while ((drcha - izqda) * longitud > 0.03280839895013123)       // 10 mm
                        {
                            double tMedio = (izqda + drcha) / 2;
                            // A probe without an overlapping gap counts as z0, which moves the
                            // left bound.
                            double zMedio = refinar(tMedio) ?? z0;
                            // Each probe joins whichever side it is closer to in height; a tie
                            // goes to the left.
                            if (Math.Abs(zMedio - z0) <= Math.Abs(zMedio - z1)) izqda = tMedio; else drcha = tMedio;
                        }
                        double t = (izqda + drcha) / 2;
                        // Two points with the same t make a vertical step. For example, samples
                        // (0.40, 0.0) and (0.50, 1.0) with a midpoint reading of 1.0 give points
                        // (t, 0.0) and (t, 1.0) near where the jump really is.
                        salida.Add((t, z0)); salida.Add((t, z1));
                    }
                }
                // The right-hand sample is always added after any step points, so the original
                // samples are never lost.
                salida.Add(muestras[i + 1]);
            }
            // Los extremos se prolongan siguiendo la tangente de los dos
            // puntos más próximos.
            salida.Insert(0, (0, Extrapolate(salida[0], salida[1], 0)));
            // j is taken before Add, so the end is prolonged along its last two points to t = 1.
            int j = salida.Count; salida.Add((1, Extrapolate(salida[j - 1], salida[j - 2], 1)));
            return SimplifyProfile(salida, longitud);
        }

        /// <summary>Prolonga hasta t la recta que une el borde con su vecino.</summary>
        private static double Extrapolate((double t, double z) borde, (double t, double z) vecino, double t)
        {
            // When two points share t, as at a vertical step, the edge height is returned
            // unchanged instead of dividing by nearly zero.
            if (Math.Abs(vecino.t - borde.t) < 1e-9) return borde.z;
            // Linear extrapolation. With edge (0.02, 1.0) and neighbour (0.10, 1.4) the slope is
            // 5, so t = 0 gives 1.0 + 5 × (−0.02) = 0.9.
            return borde.z + (vecino.z - borde.z) / (vecino.t - borde.t) * (t - borde.t);
        }

        /// <summary>Elimina puntos casi rectilíneos y colapsados del perfil.</summary>
        private static List<(double t, double z)> SimplifyProfile(List<(double t, double z)> puntos, double longitud)
        {
            // Consecutive points closer than 0.0001 ft both in plan and in height are merged. Step
            // points share t but differ in z, so both are kept.
            var salida = new List<(double t, double z)>();
            foreach (var pt in puntos)
                if (salida.Count == 0 || Math.Abs(pt.t - salida[salida.Count - 1].t) * longitud > 0.0001
                    || Math.Abs(pt.z - salida[salida.Count - 1].z) > 0.0001)
                    salida.Add(pt);

            // Removes one interior point per pass and restarts the scan, until no point qualifies
            // or only the two ends remain. The t = 0 and t = 1 ends are never removed.
            bool supresion = true;
            while (supresion && salida.Count > 2)
            {
                supresion = false;
                for (int i = 1; i + 1 < salida.Count; i++)
                {
                    var (t0, z0) = salida[i - 1];
                    var (t1, z1) = salida[i];
                    var (t2, z2) = salida[i + 1];
                    // t is scaled by longitud so both axes are in feet before distances are
                    // measured.
                    double rt = (t2 - t0) * longitud, rz = z2 - z0;
                    double modulo = Math.Sqrt(rt * rt + rz * rz);
                    if (modulo < 1e-9) continue;                                          // colapsado: ya filtrado arriba
                    // onda is the perpendicular distance of the middle point from the chord of its
                    // neighbours. It is the cross product divided by the chord length.
                    double onda = Math.Abs((t1 - t0) * longitud * rz - (z1 - z0) * rt) / modulo;
                    // aprox is the projection of the middle point onto the chord. Requiring 0 ≤
                    // aprox ≤ modulo keeps points that stick out past either neighbour.
                    double aprox = ((t1 - t0) * longitud * rt + (z1 - z0) * rz) / modulo;
                    if (onda <= 0.006561679790026246 && aprox >= 0 && aprox <= modulo) { salida.RemoveAt(i); supresion = true; break; }   // 2 mm
                }
            }
            return salida;
        }

        /// <summary>Hay muro en el trazado entre dos alturas dadas.</summary>
        public static bool HasWallBetween(Document doc, XYZ a, XYZ b, double zMin, double zMax, double tol)
            => FindWall(doc, a, b, zMin, zMax, tol) != null;

        /// <summary>Muro de referencia en ese intervalo de alturas, o null.</summary>
        /// <remarks>
        /// El muro debe ser PARALELO al trazado, quedar a menos de medio
        /// espesor en la perpendicular y solapar al menos un 30 % con el
        /// trazado y con el intervalo de alturas.</remarks>
        public static Wall FindWall(Document doc, XYZ a, XYZ b, double zMin, double zMax, double tol)
        {
            XYZ p = new XYZ(a.X, a.Y, 0), v = new XYZ(b.X, b.Y, 0);
            XYZ trazo = v - p;
            double longitud = trazo.GetLength();
            // A degenerate trace or an empty height interval returns no wall without querying the
            // model.
            if (longitud < 1e-6 || zMax - zMin < 1e-6) return null;
            trazo = trazo.Normalize();
            // The plan normal is the trace direction turned 90° to the left; it measures sideways
            // offset from the trace.
            XYZ normal = new XYZ(-trazo.Y, trazo.X, 0);

            // The plan search box is padded by the tolerance, but never by less than 0.10 m.
            double width = Math.Max(tol, LosaMinima);               // mínimo hueco
            // The box is shrunk 20 mm at top and bottom, so walls that only reach the edge of the
            // interval are not collected.
            Outline entorno = new Outline(
                new XYZ(Math.Min(p.X, v.X) - width, Math.Min(p.Y, v.Y) - width, zMin + 0.06561679790026247),    // 20 mm
                new XYZ(Math.Max(p.X, v.X) + width, Math.Max(p.Y, v.Y) + width, zMax - 0.06561679790026247));

            foreach (Wall candidato in new FilteredElementCollector(doc)
                .OfClass(typeof(Wall)).WherePasses(new BoundingBoxIntersectsFilter(entorno)))
            {
            // Only walls located on a straight line are considered; curved or unlocated walls are
            // skipped.
            if (!((candidato.Location as LocationCurve)?.Curve is Line recta)) continue;

            XYZ dir = new XYZ(recta.Direction.X, recta.Direction.Y, 0);
            // PARALELISMO
            if (dir.GetLength() < 1e-6 || Math.Abs(dir.Normalize().DotProduct(trazo)) < 0.98) 
                continue;

            // Desviación en la perpendicular: debe caber dentro de la cara.
            XYZ pm = new XYZ(recta.GetEndPoint(0).X, recta.GetEndPoint(0).Y, 0), qm = new XYZ(recta.GetEndPoint(1).X, recta.GetEndPoint(1).Y, 0);
            // Only the wall's start point is checked, and parallelism covers the rest. For a 200
            // mm wall and a 10 mm tolerance the limit is (0.656 + 0.033) / 2 − 0.033 ≈ 0.31 ft.
            if (Math.Abs((pm - p).DotProduct(normal)) > (candidato.Width + tol) / 2 - 0.03280839895013123)    // 10 mm
                continue;

            // Solape a lo largo del trazado: el muro no puede ser uno corto
            // que casualmente ronda el rayo del primer punto.
            double es = (pm - p).DotProduct(trazo), et = (qm - p).DotProduct(trazo);
            // The wall's span along the trace, clipped to [0, longitud], and negative when
            // disjoint. For a 10 ft trace and a wall from 6 to 14 ft, the result is 10 − 6 = 4 ≥
            // 3, so it passes.
            double solape = Math.Min(Math.Max(et, es), longitud) - Math.Max(Math.Min(et, es), 0);
            if (solape < 0.3 * longitud) 
                continue;

            // The model bounding box (no view) is used for the 30 % height overlap test.
            BoundingBoxXYZ caja = candidato.get_BoundingBox(null);
            if (caja == null || VerticalOverlap(caja, zMin, zMax) < 0.3 * (zMax - zMin)) 
                continue;

                // The first wall in collector order that passes every test is returned.
                return candidato;
            }
            return null;
        }

        /// <summary>Nivel del proyecto más próximo por debajo de la cota dada.</summary>
        public static Level FindLevelAt(Document doc, double z)
        {
            var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            // This is the highest level at or below z, allowing 5 mm for levels set just above the
            // base.
            Level nivel = niveles.Where(l => l.Elevation <= z + Tolerancia)
                .OrderByDescending(l => l.Elevation).FirstOrDefault();
            // When every level is above z, the lowest level is used; the result is null only when
            // the project has no levels.
            if (nivel == null)
                nivel = niveles.OrderBy(l => l.Elevation).FirstOrDefault();
            return nivel;
        }

        /// <summary>
        /// Creación de un tramo inclinado — muro con perfil.
        /// </summary>
        /// <remarks>
        /// Se dibuja el PERFIL base–coronación, de modo que la cara superior
        /// recorre la coronación TAL CUAL, rampas incluidas.
        /// </remarks>
        public static Wall CreateWall(Document doc, XYZ a, XYZ b, HeightRange tramo, ElementId tipo)
        {
            // Maps a profile parameter t in [0, 1] onto the original a→b line at height z.
            XYZ Pt(double t, double z) => new XYZ(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, z);
            XYZ p = new XYZ(a.X, a.Y, 0), v = new XYZ(b.X, b.Y, 0);
            // The host level comes from the lowest base height. When no level exists, no wall is
            // created.
            Level nivel = FindLevelAt(doc, tramo.BaseMin);
            if (nivel == null) return null;

            Wall muro;
            if (tramo.Inclinada)
            {
                // Perfil cerrado: base de inicio a fin y luego la coronación
                // de fin a inicio.
                List<XYZ> contorno = tramo.GetBaseProfile().Select(pt => Pt(pt.Item1, pt.Item2))
                    .Concat(Enumerable.Reverse(tramo.GetTopeProfile()).Select(pt => Pt(pt.Item1, pt.Item2))).ToList();

                List<Curve> lados = new List<Curve>();
                for (int i = 0; i < contorno.Count; i++)
                {
                    // The modulo closes the loop from the last top point back to the first base
                    // point.
                    XYZ q = contorno[i], q1 = contorno[(i + 1) % contorno.Count];
                    // Edges under 1 mm are dropped, so coincident points where base and top meet
                    // or repeat do not become degenerate lines.
                    if (q.DistanceTo(q1) > 0.003280839895013123)     // 1 mm
                        lados.Add(Line.CreateBound(q, q1));
                }

                // The profile overload builds the wall from the closed outline on the chosen
                // level, as non-structural.
                muro = Wall.Create(doc, lados, tipo, nivel.Id, false);
                // sin restricción superior: la altura se fija con la altura desconectada
                muro.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(ElementId.InvalidElementId);
                // Base elevation is the level elevation plus the base offset that Revit assigned;
                // a missing parameter counts as 0.
                double baseNivel = nivel.Elevation + (muro.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0);
                // Unconnected height is the highest top minus that base. For example, a level at 10 ft
                // with offset 0 and TopeMax 22 gives 12.
                muro.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.Set(tramo.TopeMax - baseNivel);
            }
            else
            {
                // Tramo de altura constante.
                Line linea = Line.CreateBound(new XYZ(p.X, p.Y, tramo.BaseIni), new XYZ(v.X, v.Y, tramo.BaseIni));
                // A constant-height wall uses only the start values. Its height is TopeIni −
                // BaseIni and its base offset is BaseIni relative to the level.
                muro = Wall.Create(doc, linea, tipo, nivel.Id, tramo.TopeIni - tramo.BaseIni, tramo.BaseIni - nivel.Elevation, false, false);
            }
            // Joins at both ends are disallowed; a failure is logged and the wall is still
            // returned.
            try { WallUtils.DisallowWallJoinAtEnd(muro, 0); } catch (Exception e) { ErrorLogger.LogException(StringTable.GetString1247(), StringTable.GetString4833(), e); }
            try { WallUtils.DisallowWallJoinAtEnd(muro, 1); } catch (Exception e) { ErrorLogger.LogException(StringTable.GetString1247(), StringTable.GetString4833(), e); }
            return muro;
        }

        #region auxiliares

        /// <summary>Une los pilares, vigas y suelos que corta con el muro.</summary>
        public static int JoinWallElements(Document doc, Wall b)
        {
            // Regeneration makes the new wall's bounding box and geometry current before searching
            // and joining.
            doc.Regenerate();

            BoundingBoxXYZ u = b.get_BoundingBox(null);
            if (u == null) return 0;

            double m = 0.03280839895013123;                  // 10 mm
            // The search box is the wall's box grown by 10 mm in every direction, so elements that
            // only touch it are included.
            Outline caja = new Outline(u.Min - new XYZ(m, m, m), u.Max + new XYZ(m, m, m));
            ElementMulticategoryFilter categorias = new ElementMulticategoryFilter(new List<BuiltInCategory>
            {
                BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_Columns,
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_Floors,
            });

            int unidos = 0;
            foreach (Element elem in new FilteredElementCollector(doc)
                .WherePasses(categorias).WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(caja)))
            {
                if (!IsEligibleForJoin(elem)) continue;

                try
                {
                    // Existing joins are reused; a new join is made only when none exists.
                    if (!JoinGeometryUtils.AreElementsJoined(doc, elem, b))
                        JoinGeometryUtils.JoinGeometry(doc, elem, b);

                    // When the wall is the cutting element, the order is switched, so the column,
                    // beam or floor ends up cutting the wall.
                    if (JoinGeometryUtils.IsCuttingElementInJoin(doc, b, elem))
                        JoinGeometryUtils.SwitchJoinOrder(doc, elem, b);

                    // Counts every element handled without an exception, including ones that were
                    // already joined; failures are logged and not counted.
                    unidos++;
                }
                catch (Exception e) { ErrorLogger.LogException(StringTable.GetString1247(), StringTable.GetString4834(), e); }
            }
            return unidos;
        }

        /// <summary>Elemento válido: ni de opción secundaria, ni demolido.</summary>
        public static bool IsEligibleForJoin(Element e)
        {
            // Also filters the solids gathered for ray casting, so secondary design options and
            // demolished elements never bound a gap.
            if (e == null || !e.IsValidObject) return false;

            DesignOption opcion = e.DesignOption;
            if (opcion != null && !opcion.IsPrimary) return false;

            Parameter fase = e.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
            // A demolished phase that is set marks the element as demolished.
            if (fase != null && fase.HasValue && fase.AsElementId() != ElementId.InvalidElementId) return false;

            return true;
        }

        /// <summary>Altura útil (intersección de cotas) de un elemento.</summary>
        public static double VerticalOverlap(BoundingBoxXYZ c, double zMin, double zMax)
            => Math.Min(c.Max.Z, zMax) - Math.Max(c.Min.Z, zMin);

        /// <summary>Solids de vigas, cimentaciones y suelos del entorno.</summary>
        /// <remarks>
        /// Se descartan los arriostramientos y los suelos de espesor
        /// estructural inferior a 0,10 m.</remarks>
        private static List<Solid> CollectSolids(Document doc, Outline entorno)
        {
            ElementMulticategoryFilter solidos = new ElementMulticategoryFilter(new List<BuiltInCategory>
            {
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_StructuralFoundation,
                BuiltInCategory.OST_Floors,
            });
            // References are not needed for ray intersection.
            Options opciones = new Options { ComputeReferences = false };

            List<Solid> salida = new List<Solid>();
            foreach (Element e in new FilteredElementCollector(doc)
                .WherePasses(solidos).WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(entorno)))
            {
                if (!IsEligibleForJoin(e)) continue;
                // Structural braces are framing instances but are left out of the gap solids.
                if (e is FamilyInstance fi && fi.StructuralType == StructuralType.Brace) 
                    continue;
                // Floors whose core thickness is missing count as 0 and are skipped with the thin
                // ones.
                if (e is Floor lo && (lo.get_Parameter(BuiltInParameter.STRUCTURAL_FLOOR_CORE_THICKNESS)?.AsDouble() ?? 0) < LosaMinima) continue;
                // Geometry errors are logged and that element contributes no solids.
                try { AddSolids(e.get_Geometry(opciones), salida); }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString1247(), StringTable.GetString4835(), ex); }
            }
            return salida;
        }

        /// <summary>Recopila los solids del geometry element (aplanando instancias).</summary>
        private static void AddSolids(GeometryElement geo, List<Solid> salida)
        {
            if (geo == null) return;
            foreach (GeometryObject o in geo)
            {
                // Zero-volume solids are dropped; instance geometry is expanded recursively into
                // model coordinates.
                if (o is Solid s && s.Volume > 1e-9) salida.Add(s);
                else if (o is GeometryInstance gi) AddSolids(gi.GetInstanceGeometry(), salida);

            }
        }

        /// <summary>Huecos libres que deja un rayo vertical entre los solids,
        /// recortados al intervalo de alturas.</summary>
        private static List<(double, double)> CastVerticalRay(List<Solid> solidos, XYZ punto, double zMin, double zMax, double abajo, double arriba)
        {
            Line rayo = Line.CreateBound(new XYZ(punto.X, punto.Y, abajo), new XYZ(punto.X, punto.Y, arriba));
            SolidCurveIntersectionOptions opciones = new SolidCurveIntersectionOptions();
            List<(double, double)> llenos = new List<(double, double)>();
            foreach (Solid s in solidos)
            {
                SolidCurveIntersection corte;
                // A solid whose intersection throws is skipped, and the ray treats it as empty
                // space.
                try { corte = s.IntersectWithCurve(rayo, opciones); }
                catch { continue; }
                if (corte == null) continue;
                for (int i = 0; i < corte.SegmentCount; i++)
                {
                    Curve segmento = corte.GetCurveSegment(i);
                    double z0 = segmento.GetEndPoint(0).Z, z1 = segmento.GetEndPoint(1).Z;
                    // Each intersected segment is stored bottom-up, whatever the direction of the
                    // segment.
                    llenos.Add((Math.Min(z0, z1), Math.Max(z0, z1)));
                }
            }
            // Sorting by lower end allows one upward sweep that merges overlapping solids.
            llenos.Sort((x, y) => x.Item1.CompareTo(y.Item1));

            List<(double, double)> huecos = new List<(double, double)>();
            // Gaps above a solid start no lower than zMin − AlturaMinima, and a gap with nothing
            // below starts at zMin. The top is capped at zMax, and gaps of 5 mm or less are
            // discarded.
            void Hueco(double desde, bool trasSolido, double hasta, bool bajoSolido)
            {
                double inferior = trasSolido ? Math.Max(desde, zMin - AlturaMinima) : zMin;
                double superior = bajoSolido ? Math.Min(hasta, zMax) : zMax;
                if (superior - inferior > Tolerancia) huecos.Add((inferior, superior));
            }

            // techo is the highest filled height swept so far; haySolido records whether any solid
            // lies below it.
            double techo = abajo;
            bool haySolido = false;
            foreach ((double desde, double hasta) in llenos)
            {
                // A gap opens only when the next solid starts more than 5 mm above techo.
                // Overlapping or touching solids therefore merge. For example, solids 0–1 ft and
                // 10–11 ft with zMin 0.5 and zMax 12 give a gap from 1 to 10.
                if (desde > techo + Tolerancia) Hueco(techo, haySolido, desde, true);
                // Only raising techo keeps a solid nested inside an earlier one from lowering the
                // filled height.
                if (hasta > techo)
                {
                    techo = hasta;
                    haySolido = true;
                }
            }
            // The last gap runs from the top solid to the ray end and is capped at zMax.
            if (arriba > techo + Tolerancia) Hueco(techo, haySolido, arriba, false);
            return huecos;
        }

        /// <summary>Intervalo de la lista que más solapa con [desde, hasta], o null.</summary>
        private static (double, double)? BestOverlap(List<(double, double)> lista, double desde, double hasta)
        {
            (double, double)? mejor = null;
            // Starting at zero means only a strictly positive overlap is selected; intervals that
            // just touch or are disjoint give null.
            double solapeMax = 0;
            foreach (var intervalo in lista)
            {
                double solape = Math.Min(intervalo.Item2, hasta) - Math.Max(intervalo.Item1, desde);
                // Strict comparison keeps the first interval on ties.
                if (solape > solapeMax)
                {
                    solapeMax = solape;
                    mejor = intervalo;
                }
            }
            return mejor;
        }
        #endregion
    }
}
