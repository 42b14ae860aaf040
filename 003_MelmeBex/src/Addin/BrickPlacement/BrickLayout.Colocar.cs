/*
 * Places joist and temperature reinforcement for a ribbed slab and adjusts it against neighbouring
 * floors. CollectNeighborSlabs turns overlapping floors into plan loops with a top-face normal and
 * a vertical thickness. FindBreakPoint, IsInsideNeighbor and the break-point methods read those
 * neighbours from _vecinas, and CollectExistingRebarSegments needs that list filled first.
 * PlaceAeratedBar splits a joist bar into spliced pieces, and BuildBarPath turns each piece into a
 * polyline with hooks and bends onto a neighbour; PlaceTemperatureBars lays spliced lines across
 * the topping. Every bar goes through PlaceRebarAlongCurves, which stores its intended axis in
 * _barrasPedidas so MoveExistingRebars can shift it sideways after regeneration and then clear the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Annotations;
using App.Resources;
using MelmeBex.Models.Ladrillo;

namespace Addin.BrickPlacement
{
    public partial class BrickLayout
    {
        (double X, double Z)? FindBreakPoint(double temperatura, double b, int direccionX, NeighborBar? quebrada = null)
        {
            // Finds where the joist line at offset temperatura, through station b in metres, ends
            // inside the slab or a neighbour, looking toward direccionX. It returns the farthest
            // end in metres with its height, or null when no region covers the station.
            double y = b * METERS_TO_FEET;
            XYZ punto = PointAlongJoist(y, temperatura);
            // Candidates are the neighbours whose even-odd loops contain the station point;
            // quebrada is excluded so a bar already bent onto that neighbour does not find it
            // again.
            IEnumerable<IReadOnlyList<IReadOnlyList<(double X, double Y)>>> placas = _vecinas
                .Where(v => v != quebrada && IsInsideNeighbor(v, punto))
                .Select(v => v.Lazos);
            // The slab's own contours are tried first when the point lies in the slab itself.
            if (IsInsideContour(punto.X, punto.Y)) placas = placas.Prepend(_contornos);
            (double X, double Z)? mejor = null;
            foreach (var contornos in placas)
            {
                // Slicing runs 1 ft past the contour extent along the joist, so intervals that end
                // exactly at the extremes are not clipped.
                var (eMin, eMax) = MallaAligerante.Extension(contornos, (_direccion.X, _direccion.Y));
                foreach (var (A, B) in SliceContours(contornos, _direccion, _transversal, temperatura, eMin - 1, eMax + 1))
                {
                    // Más allá de los extremos de la barra no hay nada que tocar.
                    if (A > y + 1e-6 || B < y - 1e-6) continue;
                    double punta = direccionX > 0 ? B : A;                              // extremo hacia el borde del tramo actual
                    // Interval ends are in feet while mejor is in metres, so punta is converted
                    // before comparing; multiplying by direccionX keeps the larger end for +1 and
                    // the smaller for -1. Example: with +1 and ends at 10 ft and 12 ft, the 12 ft
                    // end wins and is returned as 3.6576 m.
                    if (mejor == null || (punta * FEET_TO_METERS - mejor.Value.X) * direccionX > 0)
                        mejor = (punta * FEET_TO_METERS, Z(contornos, temperatura, punta));     // metros
                }
            }
            return mejor;
        }
        /// <summary>
        /// Even-odd test over all of a neighbour's loops: a point inside an outer loop and one hole
        /// loop counts 2 and is outside. Loops with fewer than three points are ignored.
        /// </summary>
        bool IsInsideNeighbor(NeighborBar vecina, XYZ pt)
        {
            int cruces = 0;
            foreach (var contorno in vecina.Contornos)
                if (contorno.Count >= 3 && PointInPolygon(pt.X, pt.Y, contorno))
                    cruces++;

            return cruces % 2 == 1;
        }
        /// <summary>
        /// Collects floors that touch the slab's world bounds, widened by 15 cm in plan and 0.5 ft
        /// vertically, and that overlap the slab's elevation range. Each is converted to plan
        /// loops, a top-face origin and normal, and a vertical thickness.
        /// </summary>
        List<NeighborBar> CollectNeighborSlabs()
        {
            const double HALO = 150.0 * 1.0 / 0.3048 / 1000.0; // 15 cm (pies)
            var vecinas = new List<NeighborBar>();
            var dominio = new Outline(
                new XYZ(_worldBounds.Min.X - HALO, _worldBounds.Min.Y - HALO, _worldBounds.Min.Z - 0.5),
                new XYZ(_worldBounds.Max.X + HALO, _worldBounds.Max.Y + HALO, _worldBounds.Max.Z + 0.5));
            var placas = new FilteredElementCollector(_doc)
                .OfClass(typeof(Floor))
                .WherePasses(new BoundingBoxIntersectsFilter(dominio));

            foreach (Floor f in placas)
            {
                // The slab itself always passes the bounding-box filter.
                if (f.Id == _slab.Id)
                    continue;

                // Solo placas que se solapan en altura con la losa.
                var bb = f.get_BoundingBox(null);
                if (bb == null || bb.Max.Z < _slabBottomElevation || bb.Min.Z > _slabTopElevation)
                    continue;

                // Top and thickness start from the bounding box and stay that way when no usable
                // planar top face is found.
                var vec = new NeighborBar
                {
                    Id = f.Id,
                    Tope = bb.Max.Z,
                    Espesor = bb.Max.Z - bb.Min.Z,
                };

                try
                {
                    PlanarFace? caraMayor = null;

                    // Contornos en planta de cada cara superior; se anota la cara plana mayor para la normal.
                    foreach (Reference topRef in HostObjectUtils.GetTopFaces(f))
                    {
                        if (f.GetGeometryObjectFromReference(topRef) is not Face face)
                            continue;
                        // Faces with |Nz| of 0.1 or less are near vertical and cannot supply the
                        // normal; among the rest the largest area wins.
                        if (face is PlanarFace planar && Math.Abs(planar.FaceNormal.Z) > 0.1
                            && (caraMayor == null || planar.Area > caraMayor.Area))
                            caraMayor = planar;
                        foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
                        {
                            // Nunca cerrar la frontera manualmente. Solo conservamos las curvas reales de
                            // la placa y dejamos que la prueba par/impar resuelva huecos internos.
                            var pts = new List<XYZ>();
                                foreach (Curve c in loop)
                                {
                                    var tess = c.Tessellate();
                                    // The last tessellated point of each curve is dropped because
                                    // the next curve in the loop starts there, so points are not
                                    // duplicated and the loop stays open.
                                    for (int i = 0; i < tess.Count - 1; i++)
                                        pts.Add(new XYZ(tess[i].X, tess[i].Y, 0));
                                }
                            // Fewer than three points cannot enclose an area.
                            if (pts.Count < 3)
                                continue;

                            // Contornos keeps the points as XYZ at Z = 0 for the point-in-polygon
                            // test, and Lazos keeps the same points as tuples for contour slicing.
                            vec.Contornos.Add(pts);
                            vec.Lazos.Add(pts.Select(p => (p.X, p.Y)).ToList());
                        }
                    }

                    if (caraMayor != null)
                    {
                        XYZ normal = caraMayor.FaceNormal.Normalize();
                        // A downward normal is flipped so Normal.Z is positive for the divisions
                        // by Nz elsewhere.
                        if (normal.Z < 0) normal = normal.Negate();
                        vec.Origen = caraMayor.Origin;
                        vec.Normal = normal;
                        // Espesor perpendicular a la cara, llevado a la vertical con 1 / Nz.
                        double espesor = f.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? 0.0;
                        // Example: a 0.20 m parameter thickness on a face with Nz = 0.8 gives 0.25
                        // m vertically. Without the parameter, the bounding-box height stays.
                        if (espesor > TOLERANCE)
                            vec.Espesor = espesor / normal.Z;
                    }
                }
                catch (Exception ex)
                {
                    // A failure while reading geometry is logged, and the neighbour is still
                    // judged on the loops gathered before it.
                    Logger2.LogDebug(string.Format(StringTable.GetString5243(), ModelExtensions.ElementIdToLong(f.Id), ex.Message));
                }

                // A neighbour needs at least one loop and a thickness of at least
                // MIN_BRICK_SIZE_FT.
                if (vec.Contornos.Count > 0 && vec.Espesor >= MIN_BRICK_SIZE_FT)
                    vecinas.Add(vec);
            }

            return vecinas;
        }
        /// <summary>
        /// Gathers the straight centreline pieces of bars hosted in the neighbour floors, flattened
        /// to Z = 0. It returns an empty list when there are no neighbours.
        /// </summary>
        List<(XYZ A, XYZ B)> CollectExistingRebarSegments()
        {
            var barras = new List<(XYZ A, XYZ B)>();
            // Solo las barras alojadas en losas vecinas.
            var idsVecinas = new HashSet<long>(_vecinas.Select(v => ModelExtensions.ElementIdToLong(v.Id)));
            if (idsVecinas.Count == 0) return barras;
            foreach (Rebar rebar in new FilteredElementCollector(_doc).OfClass(typeof(Rebar)))
            {
                if (!idsVecinas.Contains(ModelExtensions.ElementIdToLong(rebar.GetHostId())))
                    continue;

                // A bar without a mark parameter gets a default string, which must then pass the
                // same mark check.
                string mark = rebar.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? StringTable.DecodedString195();
                // Only the two marks that PlaceAeratedBar assigns to the Balancin type and to its
                // fallback type are kept.
                if (mark != StringTable.GetString5244() && mark != StringTable.GetString5245())
                    continue;

                try
                {
                    // Only Line segments are kept; curved parts of a bar are skipped.
                    foreach (Line line in rebar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0).OfType<Line>())
                    {
                        var origen = line.GetEndPoint(0);
                        var extremo = line.GetEndPoint(1);
                        var inicio = new XYZ(origen.X, origen.Y, 0);
                        var fin = new XYZ(extremo.X, extremo.Y, 0);
                        // Pieces of 1 cm or less in plan, such as vertical legs flattened to a
                        // point, are dropped.
                        if (inicio.DistanceTo(fin) > 1.0 * 1.0 / 0.3048 / 100.0)
                            barras.Add((inicio, fin));
                    }
                }
                catch (Exception ex)
                {
                    // A failing bar is logged and the remaining bars are still read.
                    Logger2.LogDebug(string.Format(StringTable.GetString5246(), ModelExtensions.ElementIdToLong(rebar.Id), ex.Message));
                }
            }
            return barras;
        }

        /// <summary>
        /// Tells whether a bar in _compartidasExistentes runs along the joist through barra's
        /// shared support. Returns false when there are no such bars or the bar has no shared
        /// support.
        /// </summary>
        bool CrossesSharedSupport(double temperatura, BarraAligerado barra)
        {
            if (_compartidasExistentes.Count == 0 || barra.ApoyoCompartido == null) return false;
            double centro = barra.ApoyoCompartido.Centro * METERS_TO_FEET;
            XYZ punto = PointAlongJoist(centro, temperatura);
            XYZ dir = _direccion;
            // The search radius is half of brick width plus joist spacing. Example: 0.40 m and
            // 0.10 m give 0.25 m, converted to feet.
            double alcance = (_params.BrickWidth + _params.JoistSpacing) / 2 * METERS_TO_FEET;
            foreach (var (a, b) in _compartidasExistentes)
            {
                XYZ tramo = b - a;
                double largo = tramo.GetLength();
                // Zero-length segments have no direction and are skipped.
                if (largo < 1e-6) continue;
                XYZ unitario = tramo / largo;
                // Segments turned more than about 5.7° from the joist (sine above 0.1) are not
                // taken as parallel.
                if (Math.Abs(unitario.CrossProduct(dir).Z) > 0.1) continue;
                // t is the support point's projection onto the segment, measured from a.
                double t = (punto - a).DotProduct(unitario);
                double margen = MIN_BRICK_SIZE_FT;
                // The point may lie up to MIN_BRICK_SIZE_FT past either end of the segment.
                if (t < -margen || t > largo + margen) continue;
                // This is the perpendicular distance from the point to the segment's line.
                if ((a + unitario * t).DistanceTo(punto) <= alcance) return true;
            }
            return false;
        }

        /// <summary>
        /// Places one joist bar, possibly as several spliced pieces, and returns how many pieces
        /// were created.
        /// </summary>
        int PlaceAeratedBar(double temperatura, BarraAligerado barra)
        {
            bool superior = barra.Superior;
            double diam = barra.Diametro;
            double diamFt = diam * METERS_TO_FEET;
            string mark = barra.Tipo switch
            {
                TipoBarraAligerado.Positivo => StringTable.GetString5247(),
                TipoBarraAligerado.Baston => StringTable.GetString5248(),
                TipoBarraAligerado.Balancin => StringTable.GetString5244(),
                _ => StringTable.GetString5245(),
            };

            List<(double, double)> sets;
            // Without auto splicing the bar is one piece from Ini to Fin. Otherwise Empalmar
            // splits the span by BarLength, using the lap length from diameter, Fc and Fy and the
            // bar's splice zones.
            if (!_params.AutoSplice)
            {
                sets = new List<(double, double)> { (barra.Ini, barra.Fin) };
            }
            else
            {
                sets = AceroAligerado.Empalmar(barra.Ini, barra.Fin, _params.BarLength,
                    AceroAligerado.Traslape(barra.Diametro, _params.Fc, _params.Fy), barra.ZonasDeEmpalme);
            }

            // Bends apply only to top bars, at breaks strictly inside the bar span whose tangent
            // point lies inside that break's neighbour.
            List<BreakPoint> quiebresAplicables = superior
                ? _quiebres.Where(k => k.Tangent > barra.Ini && k.Tangent < barra.Fin
                    && IsInsideNeighbor(k.Vecina, PointAlongJoist(k.Tangent * METERS_TO_FEET, temperatura))).ToList()
                : new List<BreakPoint>();
            // The result is horizontal and perpendicular to the joist, so it is normal to the
            // vertical plane that holds the bar, its bends and its vertical hooks.
            XYZ dirLarga = _direccion.CrossProduct(XYZ.BasisZ);

            int colocadas = 0;
            for (int i = 0; i < sets.Count; i++)
            {
                var (ini, fin) = sets[i];
                // Pieces shorter than 0.1 m are skipped and not counted.
                if (fin - ini < 0.1) continue;
                // Only the first piece gets the start hook and only the last gets the end hook, so
                // a single piece gets both.
                double gIni = i == 0 ? barra.GanchoIni : 0;
                double gFin = i == sets.Count - 1 ? barra.GanchoFin : 0;
                var curvas = BuildBarPath(temperatura, superior, diamFt, ini, fin, gIni, gFin, quiebresAplicables);
                if (PlaceRebarAlongCurves(curvas, diamFt, dirLarga, mark))
                    colocadas++;
            }
            return colocadas;
        }

        /// <summary>
        /// Construye la trayectoria de una barra física: gancho inicial, quiebres sobre losas vecinas y gancho final.
        /// </summary>
        List<Curve> BuildBarPath(
            double temperatura,
            bool superior,
            double diamFt,
            double ini,
            double fin,
            double gIni,
            double gFin,
            IReadOnlyList<BreakPoint> quiebresAplicables)
        {
            // Points run from the start, through each applicable break between ini and fin in
            // ascending tangent order, to the end; breaks outside this piece belong to the other
            // pieces.
            var pts = new List<XYZ> { ComputeBarPoint(temperatura, ini, superior, diamFt, quiebresAplicables) };
            foreach (var k in quiebresAplicables
                .Where(k => k.Tangent > ini && k.Tangent < fin)
                .OrderBy(k => k.Tangent))
                pts.Add(ComputeBreakPoint(temperatura, k, diamFt));
            pts.Add(ComputeBarPoint(temperatura, fin, superior, diamFt, quiebresAplicables));

            var curvas = new List<Curve>();
            // The start hook rises from gIni metres below the first point up to it, so the
            // polyline keeps one running direction.
            if (superior && gIni > 0)
                curvas.Add(Line.CreateBound(pts[0] - XYZ.BasisZ * (gIni * METERS_TO_FEET), pts[0]));
            // Consecutive points closer than TOLERANCE give no segment, so a break landing on an
            // end creates no zero-length line.
            for (int i = 0; i + 1 < pts.Count; i++)
                if (pts[i].DistanceTo(pts[i + 1]) > TOLERANCE) curvas.Add(Line.CreateBound(pts[i], pts[i + 1]));
            XYZ ultimo = pts[pts.Count - 1];
            // Example: gFin = 0.15 m ends the bar 0.15 m below its last point.
            if (superior && gFin > 0)
                curvas.Add(Line.CreateBound(ultimo, ultimo - XYZ.BasisZ * (gFin * METERS_TO_FEET)));
            return curvas;
        }

        /// <summary>
        /// Punto de la barra en la posición dada. Pasado un quiebre toma la superficie de la losa vecina;
        /// si no, la de la placa, con el recubrimiento llevado a la vertical.
        /// </summary>
        XYZ ComputeBarPoint(double temperatura, double medida, bool superior, double diamFt, IReadOnlyList<BreakPoint> quiebresAplicables)
        {
            var punto = PointAlongJoist(medida * METERS_TO_FEET, temperatura);
            // This is the distance from the surface to the bar axis: cover plus half the diameter,
            // in feet.
            double cover = _params.Cover * METERS_TO_FEET + diamFt / 2;
            // Only top bars follow a neighbour. The first applicable break with a tangent below
            // medida decides, so list order matters when several precede the station.
            var quiebre = superior ? quiebresAplicables.FirstOrDefault(k => medida > k.Tangent) : null;
            if (quiebre != null)
                return new XYZ(punto.X, punto.Y, quiebre.Vecina.GetHeightAt(punto.X, punto.Y) - cover / Math.Max(0.5, quiebre.Vecina.Normal?.Z ?? 1));

            // With the same clamp for the slab, a steep surface never more than doubles the cover.
            double nz = Math.Max(0.5, _slabNormal.Z);
            double top = SlabTopAt(punto.X, punto.Y);
            // Top bars hang below the top surface; bottom bars sit above top minus _slabThickness.
            return new XYZ(punto.X, punto.Y, superior
                ? top - cover / nz
                : top - _slabThickness + cover / nz);
        }
        /// <summary>
        /// Finds the bend point near a break, where the slab's top-bar line meets the neighbour's
        /// top-bar line.
        /// </summary>
        XYZ ComputeBreakPoint(double temperatura, BreakPoint apoyo, double diamFt)
        {
            double cover = _params.Cover * METERS_TO_FEET + diamFt / 2;
            double nz2 = Math.Max(0.5, apoyo.Vecina.Normal?.Z ?? 1);
            double nz1 = Math.Max(0.5, _slabNormal.Z);

            // Top-bar height along the slab at station bm in metres, taken from Z over the slab's
            // contours less the vertical cover.
            double fTop(double bm) =>
                Z(_contornos, temperatura, bm * METERS_TO_FEET)
                - cover / nz1;

            // Top-bar height under the neighbour's surface at station bm.
            double apoyoEnCeroTop(double bm)
            {
                XYZ p = PointAlongJoist(bm * METERS_TO_FEET, temperatura);
                return apoyo.Vecina.GetHeightAt(p.X, p.Y) - cover / nz2;
            }

            // Both heights are treated as straight lines, with slopes taken over 1 m from the
            // tangent; the station where the two lines cross is the bend.
            double difTop = fTop(apoyo.Tangent + 1) - fTop(apoyo.Tangent);
            double dapTop = apoyoEnCeroTop(apoyo.Tangent + 1) - apoyoEnCeroTop(apoyo.Tangent);
            // Equal slopes have no crossing, so the tangent itself is used. Example: a slab line
            // at 3.0 with slope 0 and a neighbour line at 2.9 with slope 0.1 per metre give T +
            // (2.9 − 3.0) / (0 − 0.1) = T + 1.
            double paramTop = Math.Abs(difTop - dapTop) < 1e-9
                ? apoyo.Tangent
                : apoyo.Tangent + (apoyoEnCeroTop(apoyo.Tangent) - fTop(apoyo.Tangent)) / (difTop - dapTop);

            var punto = PointAlongJoist(paramTop * METERS_TO_FEET, temperatura);
            // The height is read on the slab's line at that station.
            return new XYZ(punto.X, punto.Y, fTop(paramTop));
        }

        /// <summary>
        /// Lays temperature bars across the joists in the topping. It adds the pieces placed to
        /// barras and returns the number of lines that got at least one piece.
        /// </summary>
        int PlaceTemperatureBars(ref int barras)
        {
            double diam = _params.TemperatureDiameter;
            if (diam <= 0) return 0;

            // Topping thickness in metres is slab thickness less brick height; below 3 cm,
            // SONDA_APOYO is used instead.
            double torta = _slabThickness * FEET_TO_METERS - _params.BrickHeight;
            if (torta < 0.03) torta = SONDA_APOYO;
            // A minimum spacing is derived with ratio 0.0018; a positive TemperatureSpacing
            // overrides it.
            double sepMinima = AceroAligerado.SeparacionTemperatura(diam, torta, 0.0018);
            double sep = _params.TemperatureSpacing > 0 ? _params.TemperatureSpacing : sepMinima;
            double traslape = AceroAligerado.Traslape(diam, _params.Fc, _params.Fy);
            double rec = _params.Cover;
            double dbFt = diam * METERS_TO_FEET;
            double recFt = rec * METERS_TO_FEET;
            // Clearance for the thicker of the baston and balancin bars, which the temperature
            // bars pass under.
            double encima = Math.Max(_params.BastonDiameter, _params.BalancinDiameter) * METERS_TO_FEET;
            double nz = Math.Max(0.5, _slabNormal.Z);
            // Vertical topping thickness in feet, with the brick height made vertical through Nz.
            double tortaVertical = _slabThickness - _params.BrickHeight * METERS_TO_FEET / nz;

            var (eMin, eMax) = MallaAligerante.Extension(_contornos, (_direccion.X, _direccion.Y));
            var (tMin, tMax) = MallaAligerante.Extension(_contornos, (_transversal.X, _transversal.Y));
            // Line positions run along the joist direction, from cover inside one extreme to cover
            // inside the other, in metres.
            double desde = eMin * FEET_TO_METERS + rec;
            double hasta = eMax * FEET_TO_METERS - rec;
            // Bars run along the transverse direction; this vector is horizontal and perpendicular
            // to it.
            XYZ dirBarra = _transversal.CrossProduct(XYZ.BasisZ);

            Logger2.LogInfo(string.Format(StringTable.GetString5249(), diam * 1000, sep * 100)
                + (_params.TemperatureSpacing > 0 ? string.Format(StringTable.GetString5251(), sepMinima * 100) : StringTable.GetString5250())
                + string.Format(StringTable.GetString5252(), torta * 100));

            int lineas = 0;
            foreach (double u in AceroAligerado.PosicionesTemperatura(desde, hasta, sep))
            {
                // Cancellation is checked once per line position.
                _cancellationToken.ThrowIfCancellationRequested();
                double fijo = u * METERS_TO_FEET;

                // Bajo las barras negativas, sin bajar de la cara superior del ladrillo.
                XYZ PuntoTemperatura(double s)
                {
                    XYZ p = PointAlongJoist(fijo, s * METERS_TO_FEET);
                    double top = SlabTopAt(p.X, p.Y);
                    // The axis sits below the top by the cover plus the thicker negative bar, both
                    // made vertical, plus its own half-diameter. The Math.Max floor keeps the
                    // bar's underside on the brick top.
                    double z = top - (recFt + encima) / nz - dbFt / 2;
                    return new XYZ(p.X, p.Y, Math.Max(z, top - tortaVertical + dbFt / 2));
                }

                // Each slice is one continuous run of slab across this line; openings split a line
                // into several runs.
                foreach (var (y0, y1) in SliceContoursForPlane(_transversal, _direccion, fijo, tMin, tMax))
                {
                    double ini = y0 * FEET_TO_METERS + rec;
                    double fin = y1 * FEET_TO_METERS - rec;
                    // Runs are trimmed by cover at both ends and dropped when shorter than 0.3 m.
                    if (fin - ini < 0.3) continue;

                    // The run is recorded before placement, so it is kept even if no piece gets
                    // created.
                    _temperaturasConDados.Add((fijo, ini, fin));
                    int colocadas = 0;
                    // Runs are spliced with the lap length and no splice zones; each piece is one
                    // straight line.
                    foreach (var (a, b) in AceroAligerado.Empalmar(ini, fin, _params.BarLength, traslape, null))
                    {
                        var curvas = new List<Curve> { Line.CreateBound(PuntoTemperatura(a), PuntoTemperatura(b)) };
                        if (PlaceRebarAlongCurves(curvas, dbFt, dirBarra, StringTable.GetString5253()))
                            colocadas++;
                    }
                    // A run counts as a line only when at least one piece was created.
                    if (colocadas > 0)
                    {
                        lineas++;
                        barras += colocadas;
                    }
                }
            }
            return lineas;
        }

        /// <summary>
        /// Creates one rebar in the slab from the curves, trying up to three ways, and records it
        /// for correction. Returns false when no bar type matches the diameter or every attempt
        /// fails.
        /// </summary>
        bool PlaceRebarAlongCurves(IList<Curve> curvas, double diamFt, XYZ dirLarga, string mark)
        {
            RebarBarType? type = FindRebarBarType(diamFt);
            if (type == null)
            {
                // The warning reports the missing diameter in millimetres.
                Logger2.LogWarning(string.Format(StringTable.GetString5254(), diamFt * FEET_TO_METERS * 1000.0), null);
                return false;
            }
            else
            {
                Rebar? rebar = null;
                try
                {
                    // The first attempt uses dirLarga as the normal.
                    rebar = ModelExtensions.CreateRebarFromCurves(_doc, RebarStyle.Standard, type, null, null, _slab,
                        dirLarga, curvas, RebarHookOrientation.Left, RebarHookOrientation.Left,
                        true, true);
                }
                catch (Exception ex)
                {
                    Logger2.LogDebug(string.Concat(StringTable.GetString566(), $"{mark}", StringTable.GetString5255(), ex.Message));
                }
                // A single straight curve gets a second try with the vertical BasisZ in place of
                // dirLarga.
                if (rebar == null && curvas.Count == 1)
                {
                    try
                    {
                        rebar = ModelExtensions.CreateRebarFromCurves(_doc, RebarStyle.Standard, type, null, null, _slab,
                            XYZ.BasisZ, curvas, RebarHookOrientation.Left, RebarHookOrientation.Left,
                            true, true);
                    }
                    catch (Exception ex)
                    {
                        Logger2.LogDebug(string.Concat(StringTable.GetString566(), $"{mark}", StringTable.GetString5256(), ex.Message));
                    }
                }
                // The third try uses _straightBarShape when one is set.
                if (rebar == null && curvas.Count == 1 && _straightBarShape != null)
                {
                    try
                    {
                        rebar = ModelExtensions.CreateRebarFromCurvesAndShape(_doc, _straightBarShape, type, null, null, _slab,
                            dirLarga, curvas,
                            RebarHookOrientation.Left, RebarHookOrientation.Left);
                    }
                    catch (Exception ex)
                    {
                        Logger2.LogDebug(string.Concat(StringTable.GetString566(), $"{mark}", StringTable.GetString5257(), ex.Message));
                    }
                }
                if (rebar == null)
                {
                    // The failure warning is written only once per instance; later failures return
                    // false silently.
                    if (!_rebarFirstAttemptLogged)
                    {
                        _rebarFirstAttemptLogged = true;
                        Logger2.LogWarning(
                            string.Concat(
                                string.Format(StringTable.GetString5258(), $"{mark}",
                                diamFt * FEET_TO_METERS * 1000.0),
                                StringTable.GetString5259()),
                            null);
                    }
                    return false;
                }
                _placedRebars.Add(rebar.Id);
                // The longest straight segment is the bar's axis; its midpoint and direction are
                // what MoveExistingRebars later aligns the bar to.
                var ejeMayor = curvas
                    .OfType<Line>()
                    .OrderByDescending(curva => curva.Length)
                    .FirstOrDefault();
                if (ejeMayor != null && ejeMayor.Length > TOLERANCE)
                    _barrasPedidas.Add((rebar.Id, ejeMayor.Evaluate(0.5, normalized: true), ejeMayor.Direction));
                try
                {
                    var mk = rebar.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    // The mark is written only if the parameter is writable; a failure here is
                    // logged, but the bar still counts as placed.
                    if (mk != null && !mk.IsReadOnly) mk.Set($"{mark}");
                }
                catch (Exception ex)
                {
                    Logger2.LogDebug(string.Concat(StringTable.GetString5260(), $"{mark}", StringTable.DecodedString180(), ex.Message));
                }
                return true;
            }
        }
        /// <summary>
        /// Shifts placed bars sideways onto their requested axes after regeneration; does nothing
        /// when no bar was requested.
        /// </summary>
        void MoveExistingRebars()
        {
            if (_barrasPedidas.Count == 0) return;
            // Regeneration gives current centrelines; if it fails, this is logged and the pass
            // goes on with the geometry as it stands.
            try { _doc.Regenerate(); } catch (Exception ex) { Logger2.LogDebug(StringTable.GetString5261() + ex.Message); }

            // Corrección puntual: solo la componente transversal inevitable. El residual longitudinal es
            // pequeño y su corrección global puede desplazar barras que ya estaban exactas.
            const double minimo = 0.5 * 1.0 / 0.3048 / 1000.0;   // 0.5 mm
            const double maximo = 60.0 * 1.0 / 0.3048 / 1000.0;   // 60 mm
            int ajustadas = 0;
            foreach (var (id, punto, dir) in _barrasPedidas)
            {
                try
                {
                    if (_doc.GetElement(id) is not Rebar r) continue;
                    var curvas = r.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeAllMultiplanarCurves, 0).OfType<Line>();
                    // The segment used is the longest one within about 8° of the requested
                    // direction (|cos| above 0.99).
                    var larga = curvas.Where(cv => Math.Abs(cv.Direction.DotProduct(dir)) > 0.99).OrderByDescending(cv => cv.Length)
                        .FirstOrDefault();
                    if (larga == null) continue;
                    var actual = larga.GetEndPoint(0);
                    // deseado is the foot of actual on the requested axis through punto, so delta
                    // is perpendicular to dir. Example: an offset of 3 mm sideways and 10 mm along
                    // moves the bar 3 mm sideways only.
                    var deseado = punto - dir * (punto - actual).DotProduct(dir);
                    var delta = deseado - actual;
                    double tam = delta.GetLength();
                    if (tam < minimo || tam > maximo) continue;    // < minimo = ya está; > maximo = barra incorrecta
                    ElementTransformUtils.MoveElement(_doc, id, delta);
                    ajustadas++;
                }
                catch (Exception ex)
                {
                    Logger2.LogDebug(string.Format(StringTable.GetString5262(), ModelExtensions.ElementIdToLong(id), ex.Message));
                }
            }
            // Clearing the list keeps a later call from moving the same bars again.
            _barrasPedidas.Clear();
            if (ajustadas > 0) Logger2.LogInfo(string.Format(StringTable.GetString5263(), ajustadas));
        }

        /// <summary>
        /// Entry point: builds a layout for the slab and evaluates continuity. Any exception,
        /// including one from construction, is logged and an empty ContinuityOptions is returned.
        /// </summary>
        public static ContinuityOptions Generate(Document doc, Element slab, BoundingBoxXYZ worldBounds, DirectionSettings p)
        {
            try
            {
                return new BrickLayout(doc, slab, worldBounds, p).EvaluateContinuity();
            }
            catch (Exception ex)
            {
                Logger2.LogDebug(StringTable.GetString5264() + ex.Message);
                return new ContinuityOptions();
            }
        }
    }
}
