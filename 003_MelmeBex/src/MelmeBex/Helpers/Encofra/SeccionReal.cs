/*
 * Turns Revit elements into plan geometry for formwork. SolidoUnido gathers an element's solids
 * and unions them into one. Cortar slices that solid at a height and, through Segmento, turns the
 * cut face's edge loops into rings of SegmentoSeccion; DesdeCaja gives a one-ring rectangle from a
 * bounding box instead. Extruir goes the other way: it builds a closed plan loop for a stretch of
 * a LadoCurvo between s0 and s1 and depths y0 to y1, then extrudes it upward from z. LargoMedio
 * gives the matching length at mean depth, and geometry failures are logged and returned as null
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Models.Encofra.Diseno;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// Geometría real de los componentes del encofrado.
    /// </summary>
    public static class SeccionReal
    {
        /// <summary>
        /// Drops Z, so every ring built here lies in plan whatever height its curves came from.
        /// </summary>
        public static Punto2 Plano(XYZ p)
        {
            return new Punto2(p.X, p.Y);
        }

        /// <summary>
        /// Returns the largest solid of the element with the others unioned into it. When no solid
        /// with volume is found, or reading the geometry throws, it falls back to
        /// EncofradoUtils.ObtenerSolido.
        /// </summary>
        public static Solid SolidoUnido(Element elemento)
        {
            List<Solid> solidos = new List<Solid>();

            try
            {
                // Fine detail is requested; references stay off since only the shape is read.
                Options opciones = new Options
                {
                    ComputeReferences = false,
                    DetailLevel = ViewDetailLevel.Fine
                };

                GeometryElement geo = elemento.get_Geometry(opciones);
                if (geo != null) Recoger(geo, solidos);
            }
            catch (Exception e) { Diagnostics2.ErrorLogger.LogException("Encofra", "SeccionReal.SolidoUnido", e); }

            if (solidos.Count == 0) return EncofradoUtils.ObtenerSolido(elemento);

            // The largest-volume solid is the base, and the others are merged into it one by one.
            Solid principal = solidos.OrderByDescending(s => s.Volume).First();

            foreach (Solid s in solidos)
            {
                if (ReferenceEquals(s, principal)) continue;

                try
                {
                    Solid unido = BooleanOperationsUtils.ExecuteBooleanOperation(
                        principal, s, BooleanOperationsType.Union);

                    // A union is kept only if it keeps at least 99.9% of the current volume. With
                    // 10.0, a result of 9.995 is accepted and 9.9 is rejected, leaving that piece
                    // out; a union that throws is logged and that piece is skipped.
                    if (unido != null && unido.Volume > principal.Volume * 0.999)
                        principal = unido;
                }
                catch (Exception e) { Diagnostics2.ErrorLogger.LogException("Encofra", "SeccionReal.SolidoUnido", e); }
            }

            return principal;
        }

        /// <summary>
        /// Collects solids of volume above 0.0001 and descends recursively into nested geometry
        /// instances.
        /// </summary>
        private static void Recoger(GeometryElement geo, List<Solid> destino)
        {
            foreach (GeometryObject obj in geo)
            {
                if (obj is Solid s && s.Volume > 0.0001)
                    destino.Add(s);
                else if (obj is GeometryInstance gi)
                {
                    GeometryElement inst = gi.GetInstanceGeometry();
                    if (inst != null) Recoger(inst, destino);
                }
            }
        }

        /// <summary>
        /// Corta el sólido por un plano horizontal a la cota zCorte y reconstruye
        /// el perímetro de la cara de corte. Solo se toman las caras planas que
        /// miran hacia abajo y están en esa cota.
        /// </summary>
        public static List<IReadOnlyList<SegmentoSeccion>> Cortar(Solid solid, double zCorte)
        {
            try
            {
                Plane plano = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, zCorte));
                // CutWithHalfSpace keeps the part on the side the normal points to, here
                // everything above zCorte, so the cut surface is that part's bottom face.
                Solid corte = BooleanOperationsUtils.CutWithHalfSpace(solid, plano);

                if (corte == null || corte.Volume <= 0.0001) return null;

                List<IReadOnlyList<SegmentoSeccion>> anillos = new List<IReadOnlyList<SegmentoSeccion>>();

                foreach (Face f in corte.Faces)
                {
                    if (!(f is PlanarFace pf)) continue;
                    // Only faces pointing straight down (normal Z at most -0.99) and lying at
                    // zCorte within 0.001 count, which leaves out other downward faces of the kept
                    // part that sit higher up.
                    if (pf.FaceNormal.Z > -0.99) continue;
                    if (Math.Abs(pf.Origin.Z - zCorte) > 0.001) continue;

                    // Each edge loop of the face, outer boundary or hole, becomes its own ring;
                    // curves Segmento rejects are dropped and empty rings are not added.
                    foreach (CurveLoop lazo in pf.GetEdgesAsCurveLoops())
                    {
                        List<SegmentoSeccion> anillo = new List<SegmentoSeccion>();

                        foreach (Curve c in lazo)
                        {
                            SegmentoSeccion seg = Segmento(c);
                            if (seg != null) anillo.Add(seg);
                        }

                        if (anillo.Count > 0) anillos.Add(anillo);
                    }
                }

                // An empty list means the cut worked but no face matched; null means nothing lay
                // above the cut or an error occurred.
                return anillos;
            }
            catch (Exception e) { Diagnostics2.ErrorLogger.LogException("Encofra", "SeccionReal.Cortar", e); }

            return null;
        }

        public static SegmentoSeccion Segmento(Curve c)
        {
            // Curves shorter than 0.0001 give null, and Cortar drops them from the ring.
            if (c.Length < 0.0001) return null;

            if (c is Line)
                return SegmentoSeccion.Recto(Plano(c.GetEndPoint(0)), Plano(c.GetEndPoint(1)));

            if (c is Arc arco)
            {
                // Arcs keep centre and radius but are also sampled. The swept angle is length over
                // radius, split into at least two equal steps no larger than the fixed step: an
                // arc spanning ten steps gives 11 points, and a tiny arc still gives 3.
                double angulo = c.Length / Math.Max(arco.Radius, 1e-9);
                int muestras = Math.Max(2, (int)Math.Ceiling(angulo / 0.05235987755982988));

                List<Punto2> puntos = new List<Punto2>(muestras + 1);
                // Normalized parameters run from 0 to 1 inclusive, so both arc endpoints are
                // included.
                for (int i = 0; i <= muestras; i++)
                    puntos.Add(Plano(c.Evaluate(i / (double)muestras, true)));

                return SegmentoSeccion.Arco(Plano(arco.Center), arco.Radius, puntos);
            }

            // Any other curve type becomes a polyline from Revit's tessellation, and fewer than
            // two points yields null.
            List<Punto2> teselado = c.Tessellate().Select(Plano).ToList();
            return teselado.Count >= 2 ? SegmentoSeccion.Curva(teselado) : null;
        }

        /// <summary>
        /// Builds a single rectangular ring from the box's XY extent, counterclockwise when Min is
        /// below Max; Z and any box transform are ignored.
        /// </summary>
        public static List<IReadOnlyList<SegmentoSeccion>> DesdeCaja(BoundingBoxXYZ caja)
        {
            Punto2[] esquinas =
            {
                new Punto2(caja.Min.X, caja.Min.Y),
                new Punto2(caja.Max.X, caja.Min.Y),
                new Punto2(caja.Max.X, caja.Max.Y),
                new Punto2(caja.Min.X, caja.Max.Y)
            };

            List<SegmentoSeccion> anillo = Enumerable.Range(0, 4)
                .Select(i => SegmentoSeccion.Recto(esquinas[i], esquinas[(i + 1) % 4]))
                .ToList();

            return new List<IReadOnlyList<SegmentoSeccion>> { anillo };
        }

        /// <summary>
        /// Extruye un tramo con su sección real: un sector de corona si el lado es
        /// un arco, o el contorno poligonal del tramo en otro caso.
        /// </summary>
        public static Solid Extruir(LadoCurvo curvo,
            double s0, double s1, double y0, double y1,
            double z, double alto,
            ElementId materialId)
        {
            try
            {
                CurveLoop lazo;

                if (curvo.EsArco)
                {
                    // Depths are added to the radius on a convex side and subtracted on a concave
                    // one. With Radio 10, y0 1 and y1 1.5, convex gives 11 and 11.5 while concave
                    // gives 8.5 and 9. In both cases rInt exceeds rExt only when y1 is greater
                    // than y0; otherwise the method returns null.
                    double rExt = curvo.Convexo ? curvo.Radio + y0 : curvo.Radio - y1;
                    double rInt = curvo.Convexo ? curvo.Radio + y1 : curvo.Radio - y0;

                    if (rExt <= 0.0001 || rInt - rExt <= 0.0001) return null;

                    double a0 = curvo.Angulo(s0), a1 = curvo.Angulo(s1);
                    // The angles are sorted so both arcs run counterclockwise from ang0 to ang1 in
                    // the XY plane, whatever the order of s0 and s1.
                    double ang0 = Math.Min(a0, a1), ang1 = Math.Max(a0, a1);
                    if (ang1 - ang0 <= 1e-6) return null;

                    XYZ centro = new XYZ(curvo.Centro.X, curvo.Centro.Y, z);

                    Curve exterior = Arc.Create(centro, rInt, ang0, ang1, XYZ.BasisX, XYZ.BasisY);
                    Curve interior = Arc.Create(centro, rExt, ang0, ang1, XYZ.BasisX, XYZ.BasisY);

                    // Closed annular sector: the rInt arc, a radial line out to the end of the
                    // rExt arc, that arc reversed, and a radial line back to the start.
                    lazo = CurveLoop.Create(new List<Curve>
                    {
                        exterior,
                        Line.CreateBound(exterior.GetEndPoint(1), interior.GetEndPoint(1)),
                        interior.CreateReversed(),
                        Line.CreateBound(interior.GetEndPoint(0), exterior.GetEndPoint(0))
                    });
                }
                else
                {
                    // For a non-arc stretch, the outline comes from Contorno with a tolerance of a
                    // two-hundredth of the side length, never under 0.02: length 10 gives 0.05 and
                    // length 2 gives 0.02.
                    Punto2[] puntos = curvo.Contorno(s0, s1, y0, y1,
                        Math.Max(curvo.Longitud / 200.0, 0.02));

                    List<Curve> lineas = new List<Curve>();

                    for (int i = 0; i < puntos.Length; i++)
                    {
                        Punto2 a = puntos[i];
                        Punto2 b = puntos[(i + 1) % puntos.Length];
                        // Segments shorter than 0.001 are left out, including the closing one from
                        // the last point back to the first; fewer than three lines cannot enclose
                        // an area.
                        if (a.Distancia(b) < 0.001) continue;

                        lineas.Add(Line.CreateBound(new XYZ(a.X, a.Y, z), new XYZ(b.X, b.Y, z)));
                    }

                    if (lineas.Count < 3) return null;

                    lazo = CurveLoop.Create(lineas);
                }

                // A given material becomes the material of every face of the new solid.
                SolidOptions opciones = materialId != ElementId.InvalidElementId
                    ? new SolidOptions(materialId, ElementId.InvalidElementId)
                    : new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId);

                try
                {
                    return GeometryCreationUtilities.CreateExtrusionGeometry(
                        new List<CurveLoop> { lazo }, XYZ.BasisZ, alto, opciones);
                }
                catch (Exception)
                {
                    // If Revit rejects the loop, its orientation is flipped and the extrusion is
                    // tried once more. A second failure reaches the outer catch, is logged, and
                    // the method returns null.
                    lazo.Flip();
                    return GeometryCreationUtilities.CreateExtrusionGeometry(
                        new List<CurveLoop> { lazo }, XYZ.BasisZ, alto, opciones);
                }
            }
            catch (Exception e) { Diagnostics2.ErrorLogger.LogException("Encofra", "SeccionReal.Extruir", e); }

            return null;
        }

        /// <summary>
        /// Largo de un tramo medido a la profundidad media entre y0 e y1: en un
        /// lado curvo se escala según el radio a esa profundidad.
        /// </summary>
        public static double LargoMedio(LadoCurvo curvo, Tramo tramo, double y0, double y1)
        {
            // Non-arc sides, and radii of nearly zero, keep the stretch's own length.
            if (!curvo.EsArco || curvo.Radio <= 1e-9) return tramo.Largo;

            // Length scales with the radius at mean depth. With Radio 10, y0 0, y1 1 and Largo 4,
            // a convex side gives 4.2 (radius 10.5) and a concave one gives 3.8 (radius 9.5); a
            // radius that would go negative is clamped to nearly zero.
            double r = curvo.Convexo ? curvo.Radio + (y0 + y1) / 2.0 : curvo.Radio - (y0 + y1) / 2.0;
            return tramo.Largo * Math.Max(r, 1e-9) / curvo.Radio;
        }
    }
}
