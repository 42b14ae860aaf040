/*
 * Works out, for one joist strip at a given transversal coordinate, which beams or walls carry it,
 * how wide it is, and what lies past each end. FindJoistSupports starts from GetSupportsInRange
 * and fills in supports missing at the joist ends by probing strips on both sides.
 * GetCurveCrossings turns a support's plan outline, arc or straight axis into intervals along the
 * joist. ResolveNeighborSpans drives the end-of-joist work: FindNeighborAlong probes past each end
 * for neighbours, FindNeighborEdge locates where two inclined surfaces meet, and
 * SearchSupportLimit then walks outward over touching supports and break points. Positions are
 * measured in the plan frame of _direccion (along the joist) and _transversal.
 */
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Models.Ladrillo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Addin.BrickPlacement
{
    public partial class BrickLayout
    {
        /// <summary>
        /// Collects the supports of the strip at the given transversal coordinate between offsets desde and hasta,
        /// then checks each end. When an end has no support, strips shifted by desplazamiento to either side
        /// are probed. If both sides show a support there, one is added over their overlap, so a
        /// joist whose centreline falls in a gap of a support is still treated as resting on it.
        /// </summary>
        private List<ApoyoEnVigueta> FindJoistSupports(double transversal, double desde, double hasta)
        {
            List<ApoyoEnVigueta> apoyos = GetSupportsInRange(transversal, desde, hasta, false);
            double desplazamiento = 0.6561679790026247;
            // End positions are converted with FEET_TO_METERS so they compare directly with
            // support Ini and Fin.
            double[] extremos = new double[2] {desde * FEET_TO_METERS, hasta * FEET_TO_METERS};
            for (int i = 0; i < extremos.Length; i++)
            {
                EdgeCheck check = new EdgeCheck();
                check.borde = extremos[i];
                // An end that already has a support is left alone; only missing ends get the side
                // probes.
                if (apoyos.Any(check.IsOnBorder))
                {
                    continue;
                }

                // Each side probe takes the supports over the same range on a strip shifted by desplazamiento
                // across the joist and keeps those that pass the end tests.
                List<ApoyoEnVigueta> apoyosIzquierda = GetSupportsInRange(transversal - desplazamiento, desde, hasta, false)
                    .Where(check.IsOnBorderAlt).ToList();
                List<ApoyoEnVigueta> apoyosDerecha = GetSupportsInRange(transversal + desplazamiento, desde, hasta, false)
                    .Where(check.IsOnBorderAlt2).ToList();
                // Both sides must show a support; a support on one side only does not add one
                // under the joist.
                if (apoyosIzquierda.Count == 0 || apoyosDerecha.Count == 0)
                {
                    continue;
                }

                // The added support covers the intersection of the two sides: latest start and
                // earliest end. Example: left 3.00–3.30 and right 3.10–3.40 give 3.10–3.30.
                double inicio = Math.Max(apoyosIzquierda.Min((ApoyoEnVigueta p) => p.Ini), apoyosDerecha.Min((ApoyoEnVigueta p) => p.Ini));
                double fin = Math.Min(apoyosIzquierda.Max((ApoyoEnVigueta p) => p.Fin), apoyosDerecha.Max((ApoyoEnVigueta p) => p.Fin));
                // When the overlap is shorter than TOQUE_APOYO, or negative because the sides do
                // not meet (left 3.00–3.10, right 3.20–3.30 gives 3.20–3.10), the range is
                // extended so it includes the end position.
                if (fin - inicio < TOQUE_APOYO)
                {
                    inicio = Math.Min(check.borde, inicio);
                    fin = Math.Max(check.borde, fin);
                }

                // The shallower of the two sides' depths is used for the added support.
                apoyos.Add(new ApoyoEnVigueta
                {
                    Ini = inicio, Fin = fin,
                    Profundidad = Math.Min(apoyosIzquierda.Min((ApoyoEnVigueta p) => p.Profundidad),
                        apoyosDerecha.Min((ApoyoEnVigueta p) => p.Profundidad))
                });
                Logger2.LogDebug(string.Format(StringTable.GetString5238(), transversal * FEET_TO_METERS, check.borde));
            }

            return apoyos;
        }

        /// <summary>
        /// True when support apoyo reaches position posicion within 0.03 on either side; for example Ini 2.00,
        /// Fin 2.50 covers posicion = 2.52 because 2.50 &gt;= 2.49.
        /// </summary>
        private static bool SupportCoversLevel(ApoyoEnVigueta apoyo, double posicion) => apoyo.Ini <= posicion + 0.03 && apoyo.Fin >= posicion - 0.03;

        /// <summary>
        /// Tests whether the transversal coordinate falls within the plan footprint of box caja: the
        /// four XY corners are projected onto _transversal and it must lie between the smallest and
        /// largest projection, with a 1e-6 tolerance. Z is ignored.
        /// </summary>
        private bool IsLevelWithinBox(BoundingBoxXYZ caja, double transversal)
        {
            double minimo = double.MaxValue;
            double maximo = double.MinValue;
            foreach (double x in new double[2] {caja.Min.X, caja.Max.X})
            {
                foreach (double y in new double[2] {caja.Min.Y, caja.Max.Y})
                {
                    double proyeccion = x * _transversal.X + y * _transversal.Y;
                    minimo = Math.Min(minimo, proyeccion);
                    maximo = Math.Max(maximo, proyeccion);
                }
            }

            return transversal >= minimo - 1e-06 && transversal <= maximo + 1e-06;
        }

        /// <summary>
        /// Merges intervals that overlap or are separated by no more than gap separacion. Intervals are
        /// sorted by start and inverted ones (end before start) are dropped. Example: (0,1),
        /// (1.05,2), (3,4) with separacion = 0.1 give (0,2) and (3,4). Empty input gives an empty list.
        /// </summary>
        private static List<(double, double)> MergeRanges(List<(double, double)> tramos, double separacion)
        {
            List<(double Ini, double Fin)> fusionados = new List<(double, double)>();
            foreach ((double, double) item in (from p in tramos
                orderby p.Item1
                select p).Where(p => p.Item2 >= p.Item1))
            {
                // Because input is sorted by start, only the last merged interval can touch the
                // current one; its end is extended, never shrunk, so a contained interval changes
                // nothing.
                if (fusionados.Count > 0 && item.Item1 <= fusionados[fusionados.Count - 1].Fin + separacion)
                {
                    fusionados[fusionados.Count - 1] =
                        (fusionados[fusionados.Count - 1].Ini, Math.Max(fusionados[fusionados.Count - 1].Fin, item.Item2));
                }
                else
                {
                    fusionados.Add(item);
                }
            }

            return fusionados;
        }

        /// <summary>
        /// Finds the lowest Z of material in support apoyo that is connected to level cota at plan point
        /// punto, by casting a vertical line through the support's solids. Returns null when the
        /// support has no solids or no segment qualifies.
        /// </summary>
        private static double? FindLowestSolidZ(SupportPoint apoyo, XYZ punto, double cota)
        {
            if (apoyo.Solidos.Count == 0)
            {
                return null;
            }

            // The line runs from just above cota down to one unit below the lower of FondoZ and cota, so
            // it crosses the whole support beneath the level.
            double fondoLinea = Math.Min(apoyo.FondoZ, cota) - 1.0;
            Line curve = Line.CreateBound(new XYZ(punto.X, punto.Y, cota + TOQUE_APOYO), new XYZ(punto.X, punto.Y, fondoLinea));
            SolidCurveIntersectionOptions curveIntersectionOptions = new SolidCurveIntersectionOptions();
            curveIntersectionOptions.ResultType = SolidCurveIntersectionMode.CurveSegmentsInside;
            double? result = null;
            foreach (Solid solido in apoyo.Solidos)
            {
                try
                {
                    SolidCurveIntersection solidCurveIntersection =
                        solido.IntersectWithCurve(curve, curveIntersectionOptions);
                    for (int i = 0; i < solidCurveIntersection.SegmentCount; i++)
                    {
                        Curve curveSegment = solidCurveIntersection.GetCurveSegment(i);
                        double z = curveSegment.GetEndPoint(0).Z;
                        double z2 = curveSegment.GetEndPoint(1).Z;
                        // Segments whose top lies below cota - TOQUE_APOYO - 0.01 are separate
                        // material lower down and are skipped; among the rest the lowest bottom
                        // wins.
                        if (Math.Max(z, z2) < cota - TOQUE_APOYO - 0.01)
                        {
                            continue;
                        }

                        double fondo = Math.Min(z, z2);
                        if (!result.HasValue || fondo < result.Value)
                        {
                            result = fondo;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A solid that fails to intersect is logged and skipped, so the other solids
                    // can still give a result.
                    Logger2.LogDebug(StringTable.GetString5239() + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// True as soon as a segment of a vertical line through the solids of support apoyo contains
        /// height cota - MIN_BRICK_SIZE_FT at plan point punto. With no solids, or no segment from any
        /// solid, the answer comes from SpansCoverLevel; when segments exist but all miss that
        /// height, it is false.
        /// </summary>
        private bool IsSpanClear(SupportPoint apoyo, XYZ punto, double cota)
        {
            if (apoyo.Solidos.Count == 0)
            {
                return SpansCoverLevel(apoyo, cota);
            }

            double altura = cota - MIN_BRICK_SIZE_FT;
            // The line overshoots TopeZ and FondoZ by one unit so segments touching the top or
            // bottom faces are not cut off.
            Line curve = Line.CreateBound(new XYZ(punto.X, punto.Y, apoyo.TopeZ + 1.0),
                new XYZ(punto.X, punto.Y, apoyo.FondoZ - 1.0));
            SolidCurveIntersectionOptions curveIntersectionOptions = new SolidCurveIntersectionOptions();
            curveIntersectionOptions.ResultType = SolidCurveIntersectionMode.CurveSegmentsInside;
            bool hayTramos = false;
            foreach (Solid solido in apoyo.Solidos)
            {
                try
                {
                    SolidCurveIntersection solidCurveIntersection =
                        solido.IntersectWithCurve(curve, curveIntersectionOptions);
                    for (int i = 0; i < solidCurveIntersection.SegmentCount; i++)
                    {
                        // Set on any segment, so a solid that is hit but misses the height gives
                        // false instead of the fallback.
                        hayTramos = true;
                        Curve curveSegment = solidCurveIntersection.GetCurveSegment(i);
                        double z = curveSegment.GetEndPoint(0).Z;
                        double z2 = curveSegment.GetEndPoint(1).Z;
                        if (Math.Min(z, z2) <= altura && Math.Max(z, z2) >= altura)
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger2.LogDebug(StringTable.GetString5240() + ex.Message);
                }
            }

            return !hayTramos && SpansCoverLevel(apoyo, cota);
        }

        /// <summary>
        /// Returns the plan outline of element elemento as XY points taken from the face found by
        /// FindLargestPlanarFace. Returns null when no face or loop is found, when fewer than three
        /// points result, or on any exception, which is logged with the element id.
        /// </summary>
        private static IReadOnlyList<(double, double)> GetFaceOutlinePoints(Element elemento)
        {
            FaceEntry entry;
            entry.mayor = null;
            try
            {
                FindLargestPlanarFace(elemento.get_Geometry(new Options
                {
                    DetailLevel = ViewDetailLevel.Fine
                }), ref entry);
                if ((GeometryObject)entry.mayor == null)
                {
                    return null;
                }

                // Only the longest loop by exact length is kept; any other loop of the face, such
                // as an inner opening, is ignored.
                CurveLoop curveLoop = ((Face)entry.mayor).GetEdgesAsCurveLoops()
                    .OrderByDescending((CurveLoop c) => c.GetExactLength()).FirstOrDefault();
                if (curveLoop == null)
                {
                    return null;
                }

                List<(double, double)> puntos = new List<(double, double)>();
                foreach (Curve item in curveLoop)
                {
                    IList<XYZ> teselados = item.Tessellate();
                    // The last tessellated point of each curve is skipped because it is the first
                    // point of the next curve in the loop; Z is discarded.
                    for (int i = 0; i < teselados.Count - 1; i++)
                    {
                        puntos.Add((teselados[i].X, teselados[i].Y));
                    }
                }

                return (puntos.Count >= 3) ? puntos : null;
            }
            catch (Exception ex)
            {
                Logger2.LogDebug(string.Format(StringTable.GetString5241(), ModelExtensions.ElementIdToLong(elemento.Id), ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Width of joist vigueta: the first Double parameter among the named candidates lying strictly
        /// between MIN_BRICK_SIZE_FT and anchoMaximo, then the type's structural section width under the
        /// same bounds, otherwise the plan spread of box caja across line eje, capped at
        /// 4.921259842519684. Returns 0 when eje is not a Line or is vertical.
        /// </summary>
        private double GetJoistWidth(Element vigueta, Curve eje, BoundingBoxXYZ caja)
        {
            double anchoMinimo = MIN_BRICK_SIZE_FT;
            double anchoMaximo = 6.561679790026246;
            Element element = _doc.GetElement(vigueta.GetTypeId());
            string[] nombres = new string[6]
            {
                StringTable.GetStringSlot2815(), StringTable.GetString5107(), StringTable.GetString5105(),
                StringTable.GetString5242(), StringTable.GetString5104(), StringTable.GetString5106()
            };
            foreach (string name in nombres)
            {
                // Each name is looked up on the type first, and on the instance when there is no
                // type or the type lacks it; nombres order sets priority.
                Parameter parameter = element?.LookupParameter(name) ?? vigueta.LookupParameter(name);
                if (parameter != null && parameter.StorageType == StorageType.Double && parameter.AsDouble() > anchoMinimo &&
                    parameter.AsDouble() < anchoMaximo)
                {
                    return parameter.AsDouble();
                }
            }

            Parameter anchoSeccion = element?.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH);
            if (anchoSeccion != null && anchoSeccion.StorageType == StorageType.Double && anchoSeccion.AsDouble() > anchoMinimo &&
                anchoSeccion.AsDouble() < anchoMaximo)
            {
                return anchoSeccion.AsDouble();
            }

            if (!(eje is Line line))
            {
                return 0.0;
            }

            XYZ direction = new XYZ(line.Direction.X, line.Direction.Y, 0.0);
            if (direction.IsZeroLength())
            {
                return 0.0;
            }

            direction = direction.Normalize();
            // Rotating the horizontal direction by 90 degrees gives the across-joist axis in plan.
            XYZ perpendicular = new XYZ(0.0 - direction.Y, direction.X, 0.0);
            double minimo = double.MaxValue;
            double maximo = double.MinValue;
            // The box corners are projected on that axis and the spread is the width. Example: a
            // joist along X with box Y from 0 to 0.5 gives axis (0,1) and width 0.5.
            foreach (double x in new double[2] {caja.Min.X, caja.Max.X})
            {
                foreach (double y in new double[2] {caja.Min.Y, caja.Max.Y})
                {
                    double proyeccion = x * perpendicular.X + y * perpendicular.Y;
                    minimo = Math.Min(minimo, proyeccion);
                    maximo = Math.Max(maximo, proyeccion);
                }
            }

            return Math.Min(maximo - minimo, 4.921259842519684);
        }

        private List<ApoyoEnVigueta> GetSupportsInRange(double transversal, double desde, double hasta, bool todos = false)
        {
            SupportRangeContext range = new SupportRangeContext();
            range.todos = todos;
            range.owner = this;
            range.startOffset = desde;
            range.endOffset = hasta;
            range.start = range.startOffset * FEET_TO_METERS - SONDA_APOYO;
            range.end = range.endOffset * FEET_TO_METERS + SONDA_APOYO;
            range.largo = (range.endOffset - range.startOffset) * FEET_TO_METERS;
            return GetJoistSupports(transversal).Where(range.OverlapsRange).Where(range.PassesSupportFilter)
                .Select(DelegateCache.Instance.CopySupport).ToList();
        }

        /// <summary>
        /// Intervals along the joist where support apoyo is crossed by the line at the given transversal
        /// coordinate. A plan outline is sliced with SliceContours over desde to hasta widened by margen, an
        /// arc (centre and mid point present) goes to ApoyoCurvo.Cruces, and otherwise the straight
        /// axis from StartPoint to EndPoint is used.
        /// </summary>
        private IEnumerable<(double, double)> GetCurveCrossings(SupportPoint apoyo, double transversal, double desde, double hasta)
        {
            IReadOnlyList<(double X, double Y)> source = apoyo.Planta;
            if (source != null)
            {
                double margen = 6.561679790026246;
                return SliceContours(new IReadOnlyList<(double, double)>[1] {source}, _direccion, _transversal, transversal, desde - margen,
                    hasta + margen);
            }

            XYZ centro = apoyo.Centro;
            if ((object)centro != null && (object)apoyo.Medio != null)
            {
                XYZ medio = apoyo.Medio;
                return ApoyoCurvo
                    .Cruces((ProjectOnDirection(centro), ProjectOnTransversal(centro)), apoyo.Radio, apoyo.MedioAncho,
                        (ProjectOnDirection(apoyo.StartPoint), ProjectOnTransversal(apoyo.StartPoint)),
                        (ProjectOnDirection(medio), ProjectOnTransversal(medio)),
                        (ProjectOnDirection(apoyo.EndPoint), ProjectOnTransversal(apoyo.EndPoint)), transversal);
            }

            List<(double, double)> cruces = new List<(double, double)>();
            double inicioLargo = ProjectOnDirection(apoyo.StartPoint);
            double inicioTransversal = ProjectOnTransversal(apoyo.StartPoint);
            double deltaLargo = ProjectOnDirection(apoyo.EndPoint) - inicioLargo;
            double deltaTransversal = ProjectOnTransversal(apoyo.EndPoint) - inicioTransversal;
            double longitud = Math.Sqrt(deltaLargo * deltaLargo + deltaTransversal * deltaTransversal);
            if (longitud < 1e-06)
            {
                return cruces;
            }

            // seno is the sine of the angle between the support axis and the joist direction; axes
            // within 30 degrees of parallel give no crossing. This also keeps deltaTransversal non-zero for
            // the division below.
            double seno = Math.Abs(deltaTransversal) / longitud;
            if (seno < 0.5)
            {
                return cruces;
            }

            // parametro is the axis parameter at the given transversal; it may run past either end by
            // MedioAncho / longitud so a strip grazing the support's end still counts.
            double parametro = (transversal - inicioTransversal) / deltaTransversal;
            double holgura = apoyo.MedioAncho / longitud;
            if (parametro < 0.0 - holgura || parametro > 1.0 + holgura)
            {
                return cruces;
            }

            double posicion = inicioLargo + parametro * deltaLargo;
            // The crossing is widened by MedioAncho / sine since an oblique support is cut longer
            // along the joist. Example: start (0,0), end (1,2), transversal = 1, MedioAncho 0.1: length
            // 2.236, sine 0.894, parameter 0.5, interval about 0.388 to 0.612.
            double semiAncho = apoyo.MedioAncho / seno;
            cruces.Add((posicion - semiAncho, posicion + semiAncho));
            return cruces;
        }

        /// <summary>
        /// Fills in what lies past each end of joist vigueta at the given transversal coordinate: whether a
        /// neighbour continues it and its span, how far the end supports reach, and the slab edge
        /// sine at Ini and Fin. The start side uses direction -1, the end side +1.
        /// </summary>
        private void ResolveNeighborSpans(ViguetaEnLosa vigueta, double transversal)
        {
            JoistContext context = new JoistContext();
            context.joist = vigueta;
            // The start-side support with the lowest Ini puts the probe 0.2 before whichever of it
            // and the joist start lies further out; with no such support the joist start alone is
            // used.
            ApoyoEnVigueta apoyoInicial = context.joist.Apoyos.Where(context.StartsNearJoistStart)
                .OrderBy((ApoyoEnVigueta p) => p.Ini).FirstOrDefault();
            double sondaInicial = Math.Min(apoyoInicial?.Ini ?? context.joist.Ini, context.joist.Ini) - 0.2;
            (NeighborBar, double, bool) vecinaAntes = FindNeighborAlong(transversal, sondaInicial, -1,
                Math.Min(apoyoInicial?.Ini ?? context.joist.Ini, context.joist.Ini),
                Math.Max(apoyoInicial?.Fin ?? context.joist.Ini, context.joist.Ini));
            // True for any neighbour found, whether directly or through a surface break.
            context.joist.ContinuaAntes = vecinaAntes.Item1 != null;
            context.joist.LuzVecinaAntes = vecinaAntes.Item2;
            ApoyoEnVigueta apoyoFinal = context.joist.Apoyos.Where(context.EndsNearJoistEnd)
                .OrderByDescending((ApoyoEnVigueta p) => p.Fin).FirstOrDefault();
            double sondaFinal = Math.Max(apoyoFinal?.Fin ?? context.joist.Fin, context.joist.Fin) + 0.2;
            (NeighborBar, double, bool) vecinaDespues = FindNeighborAlong(transversal, sondaFinal, 1,
                Math.Min(apoyoFinal?.Ini ?? context.joist.Fin, context.joist.Fin),
                Math.Max(apoyoFinal?.Fin ?? context.joist.Fin, context.joist.Fin));
            context.joist.ContinuaDespues = vecinaDespues.Item1 != null;
            context.joist.LuzVecinaDespues = vecinaDespues.Item2;
            (context.joist.LimiteAntes, context.joist.FondoAlLimiteAntes, context.joist.SenoAlLimiteAntes) =
                SearchSupportLimit(transversal, context.joist.Ini, -1, vecinaAntes.Item3 ? vecinaAntes.Item1 : null);
            (context.joist.LimiteDespues, context.joist.FondoAlLimiteDespues, context.joist.SenoAlLimiteDespues) =
                SearchSupportLimit(transversal, context.joist.Fin, 1, vecinaDespues.Item3 ? vecinaDespues.Item1 : null);
            // The SearchSupportLimit calls above get a neighbour only when FindNeighborAlong found
            // it through a surface break; they fill the limit, the depth there and the sine there.
            // Edge sines below use joist ends converted with METERS_TO_FEET.
            context.joist.SenoIni = GetEdgeSine(_contornos, transversal, context.joist.Ini * METERS_TO_FEET);
            context.joist.SenoFin = GetEdgeSine(_contornos, transversal, context.joist.Fin * METERS_TO_FEET);
        }

        /// <summary>
        /// Sine of the angle between the joist direction and the slab edge crossed by the line at
        /// the given transversal nearest to along-position posicion. Every edge of every loop is visited with a
        /// previous/current vertex walk; only crossings closer than AJUSTE_FASE count, and 1.0 is
        /// returned when none do.
        /// </summary>
        private double GetEdgeSine(IReadOnlyList<IReadOnlyList<(double, double)>> lazos, double transversal, double posicion)
        {
            double distanciaMinima = AJUSTE_FASE;
            double result = 1.0;
            foreach (IReadOnlyList<(double, double)> item in lazos)
            {
                int i = 0;
                int previo = item.Count - 1;
                while (i < item.Count)
                {
                    double previoLargo = item[previo].Item1 * _direccion.X + item[previo].Item2 * _direccion.Y; // a lo largo
                    double actualLargo = item[i].Item1 * _direccion.X + item[i].Item2 * _direccion.Y;
                    double previoTransversal = item[previo].Item1 * _transversal.X + item[previo].Item2 * _transversal.Y;
                    double actualTransversal = item[i].Item1 * _transversal.X + item[i].Item2 * _transversal.Y;
                    // Edges with both ends on the same side of transversal, or almost no transversal extent,
                    // cannot cross the line and are skipped.
                    if (previoTransversal <= transversal == actualTransversal <= transversal || Math.Abs(actualTransversal - previoTransversal) < 1e-12)
                    {
                        previo = i++;
                        continue;
                    }

                    // Along-position of the crossing by linear interpolation. Example: an edge
                    // from (0,0) to (1,1) in (along, transversal) with transversal = 0.5 crosses at 0.5,
                    // with sine 1/√2 ≈ 0.707.
                    double cruce = previoLargo + (transversal - previoTransversal) / (actualTransversal - previoTransversal) * (actualLargo - previoLargo);
                    if (Math.Abs(cruce - posicion) < distanciaMinima)
                    {
                        distanciaMinima = Math.Abs(cruce - posicion);
                        result = Math.Abs(actualTransversal - previoTransversal) / Math.Sqrt((actualLargo - previoLargo) * (actualLargo - previoLargo) +
                                                                   (actualTransversal - previoTransversal) * (actualTransversal - previoTransversal));
                    }

                    previo = i++;
                }
            }

            return result;
        }

        /// <summary>
        /// Looks for a neighbour at along-position posicion on the line at the given transversal, stepping in
        /// direction sentido. A candidate passing IsPointOutside is preferred; otherwise the first for
        /// which FindNeighborEdge finds a break over desde to hasta is taken and the break goes into
        /// _quiebres. Returns neighbour, span, and whether it came from a break.
        /// </summary>
        private (NeighborBar Vecina, double Luz, bool Fondo) FindNeighborAlong(double transversal, double posicion, int sentido, double desde, double hasta)
        {
            CrossingContext context = new CrossingContext();
            context.layout = this;
            context.constant = transversal;
            context.punto = context.ProjectPoint(posicion);
            List<NeighborBar> candidatas = _vecinas.Where(context.IsPointInside).ToList();
            NeighborBar neighbor = candidatas.FirstOrDefault(context.IsPointOutside);
            double? quiebre = null;
            if (neighbor == null)
            {
                foreach (NeighborBar item in candidatas)
                {
                    double? cruce = FindNeighborEdge(item, context.constant, desde, hasta);
                    if (cruce.HasValue)
                    {
                        quiebre = cruce.Value;
                        neighbor = item;
                        break;
                    }
                }
            }

            if (neighbor == null)
            {
                return (null, 0.0, false);
            }

            double luz = 0.0;
            // The span grows in 0.1 steps while the next point is inside the neighbour, up to
            // MARGEN_VECINAS, then 0.2 is added. Example: probes at 0.1 to 0.5 inside and 0.6
            // outside give 0.5 and a span of 0.7.
            while (luz < MARGEN_VECINAS && IsInsideNeighbor(neighbor, context.ProjectPoint(posicion + sentido * (luz + 0.1))))
            {
                luz += 0.1;
            }

            if (quiebre.HasValue)
            {
                _quiebres.Add(new BreakPoint {Chord = context.constant, Tangent = quiebre.Value, Sentido = sentido, Vecina = neighbor});
            }

            return (neighbor, luz + 0.2, quiebre.HasValue);
        }

        /// <summary>
        /// Along-position where the surface under the joist meets neighbour vecina on the line at
        /// the given transversal, treating both as straight around the middle of desde to hasta. Null when Origen
        /// or Normal is missing, when slopes differ by under PASO_CONTORNO or over 45 degrees, or
        /// when the point is outside desde to hasta widened by SONDA_APOYO.
        /// </summary>
        private double? FindNeighborEdge(NeighborBar vecina, double transversal, double desde, double hasta)
        {
            NeighborContext context;
            context.owner = this;
            context.Weight = transversal;
            context.vecina = vecina;
            if ((object)context.vecina.Origen == null || (object)context.vecina.Normal == null)
            {
                return null;
            }

            double medio = (desde + hasta) / 2.0;
            double pendiente = GetSurfaceHeight(medio + 1.0, ref context) - GetSurfaceHeight(medio, ref context);
            double pendienteVecina = GetNeighborSurfaceHeight(medio + 1.0, ref context) - GetNeighborSurfaceHeight(medio, ref context);
            if (Math.Abs(pendiente - pendienteVecina) < PASO_CONTORNO)
            {
                return null;
            }

            if (Math.Abs(Math.Atan(pendiente) - Math.Atan(pendienteVecina)) > Math.PI / 4.0)
            {
                return null;
            }

            // Heights are equal at the midpoint plus height difference over slope difference.
            // Example: own height 3.0 with slope 0, neighbour 3.1 with slope -0.1, midpoint 5: 5 +
            // 0.1 / 0.1 = 6.
            double cruce = medio + (GetNeighborSurfaceHeight(medio, ref context) - GetSurfaceHeight(medio, ref context)) / (pendiente - pendienteVecina);
            return (cruce >= desde - SONDA_APOYO && cruce <= hasta + SONDA_APOYO) ? new double?(cruce) : null;
        }

        /// <summary>
        /// Walks outward from joist end extremo in direction sentido on the line at the given transversal, moving the
        /// limit over touching supports and over points from FindBreakPoint. Returns the limit, the
        /// support depth there (0 after a break) and the sine there. Stops after 40 passes, at 8.0
        /// from extremo, or when a pass moves nothing.
        /// </summary>
        private (double Fondo, double Seno, double SenoReal) SearchSupportLimit(double transversal, double extremo, int sentido,
            NeighborBar quebrada = null)
        {
            double limite = extremo;
            double fondo = 0.0;
            double seno = GetEdgeSine(_contornos, transversal, extremo * METERS_TO_FEET);
            for (int i = 0; i < 40 && Math.Abs(limite - extremo) < 8.0; i++)
            {
                bool avanzo = false;
                foreach (ApoyoEnVigueta item in GetSupportsInRange(transversal, (limite - 1.0) * METERS_TO_FEET,
                             (limite + 1.0) * METERS_TO_FEET, true))
                {
                    // A support must reach the current limit within 0.03; limite changes inside this
                    // loop, so later supports in the same pass are tested against the advanced
                    // limit.
                    if (item.Ini > limite + 0.03 || item.Fin < limite - 0.03)
                    {
                        continue;
                    }

                    // The far end in direction sentido must pass the limit by more than 0.0001. Example
                    // with sentido = +1: end 4.00 and support 3.90 to 4.25 move the limit to 4.25; a
                    // support 4.25 to 4.40 then moves it to 4.40; a pass with nothing further
                    // stops.
                    double extremoLejano = (sentido > 0) ? item.Fin : item.Ini;
                    if ((extremoLejano - limite) * sentido <= 0.0001)
                    {
                        continue;
                    }

                    limite = extremoLejano;
                    fondo = item.Profundidad;
                    seno = item.Seno;
                    avanzo = true;
                }

                (double, double)? quiebre = FindBreakPoint(transversal, limite + sentido * 0.2, sentido, quebrada);
                // A break point probed 0.2 beyond the limit moves it only when further out; depth
                // resets to 0 and the break's sine is used.
                if (quiebre.HasValue && (quiebre.Value.Item1 - limite) * sentido > 0.0001)
                {
                    limite = quiebre.Value.Item1;
                    fondo = 0.0;
                    seno = quiebre.Value.Item2;
                    avanzo = true;
                }

                if (!avanzo)
                {
                    break;
                }
            }

            return (limite, fondo, seno);
        }
    }
}
