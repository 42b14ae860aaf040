/*
 * Builds a measured description of a wall from its largest interior and exterior side faces. The
 * two faces are fitted either as a parallel planar pair or as a coaxial vertical cylinder pair,
 * which fills a WallFace with axes, thickness, width and height in metres. The interior face's
 * real edge loops are then projected into the profile's local coordinates, which keeps a
 * non-rectangular outline and turns inner loops into openings. Finally, openings from
 * OpeningExtractor are merged in. This step runs only after fitting, because it compares against
 * the fitted width and height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Models.MuroCara;
using MelmeBex.Models.PatronMuro;
using MelmeBex.Models.PerfilMuro;

namespace ViewTemplateDefaults
{
    /// <summary>
    /// Extrae el perfil geométrico de un muro Revit: cara interior, espesor, contorno y huecos.
    /// </summary>
    public static class WallProfileBuilder
    {
        /// <summary>
        /// Revit lengths are in feet, so dividing by this value turns them into metres.
        /// </summary>
        public const double PiesPorMetro = 3.280839895013123;

        /// <summary>
        /// Every failure returns false with a string-table message. perfil is always a fresh
        /// WallFace and may be left partly filled when the method fails.
        /// </summary>
        public static bool TryBuildProfile(Wall muro, out WallFace perfil, out string mensaje)
        {
            perfil = new WallFace();
            mensaje = StringTable.DecodedString195();
            if (muro == null) { mensaje = StringTable.GetString4914(); return false; }

            // Only the interior face is measured. The exterior face is used only to check that the
            // pair is parallel or coaxial and to derive thickness.
            Face cara = ObtenerCaraLateral(muro, ShellLayerType.Interior);
            Face opuesta = ObtenerCaraLateral(muro, ShellLayerType.Exterior);
            if (cara == null || opuesta == null) { mensaje = StringTable.GetString4915(); return false; }

            bool ok;
            // Mixed face kinds, one planar and one cylindrical, get the same message the fitting
            // methods use for a mismatched pair.
            if (cara is PlanarFace pA && opuesta is PlanarFace pB)
                ok = TryAjustarPlana(pA, pB, perfil, out mensaje);
            else if (cara is CylindricalFace cA && opuesta is CylindricalFace cB)
                ok = TryAjustarCurva(cA, cB, perfil, out mensaje);
            else { mensaje = StringTable.GetString4916(); return false; }
            if (!ok) return false;
            // Both sizes must reach 15 mm. For example, a 0.01 m high sliver is rejected even when
            // the fit itself succeeded.
            if (perfil.AnchoM < 0.015 || perfil.AltoM < 0.015)
            {
                mensaje = StringTable.GetString4917();
                return false;
            }

            RectificarContornoExterior(cara, perfil);
            // The origin is the centre of the fitted width and height, at depth 0.
            perfil.Origen = perfil.PointAt(perfil.AnchoM / 2.0, perfil.AltoM / 2.0, 0.0);

            foreach (HuecoPlano hueco in OpeningExtractor.ExtractOpenings(muro, perfil))
            {
                // Drops any earlier opening whose overlap with the new one is at least 80% of that
                // earlier opening's own area. For example, a 1×2 m opening overlapped by 1.7 m² is
                // dropped, because 1.7 ≥ 1.6. This also removes inner-loop openings that an
                // extracted opening covers.
                perfil.Huecos.RemoveAll(o => InterseccionAreaM2(o, hueco) >= 0.80 * o.AnchoM * o.AltoM);
                perfil.Huecos.Add(hueco);
            }
            return true;
        }

        /// <summary>
        /// Overlap area of two axis-aligned U/Z rectangles. It is 0 when they are disjoint on
        /// either axis.
        /// </summary>
        private static double InterseccionAreaM2(HuecoPlano a, HuecoPlano b)
        {
            return Math.Max(0.0, Math.Min(a.U1M, b.U1M) - Math.Max(a.U0M, b.U0M))
                 * Math.Max(0.0, Math.Min(a.Z1M, b.Z1M) - Math.Max(a.Z0M, b.Z0M));
        }

        /// <summary>
        /// Returns the largest-area face among the side faces on one side. It returns null when
        /// there are none or when the lookup throws, and the caller treats null as failure.
        /// </summary>
        private static Face ObtenerCaraLateral(Wall muro, ShellLayerType lado)
        {
            try
            {
                Face principal = null;
                foreach (Reference referencia in HostObjectUtils.GetSideFaces(muro, lado))
                {
                    Face cara = muro.GetGeometryObjectFromReference(referencia) as Face;
                    if (cara != null && (principal == null || cara.Area > principal.Area)) principal = cara;
                }
                return principal;
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString4918(), ex);
                return null;
            }
        }

        private static bool TryAjustarPlana(PlanarFace a, PlanarFace b, WallFace perfil, out string mensaje)
        {
            mensaje = StringTable.DecodedString195();
            XYZ interior = a.FaceNormal.Normalize();
            // Rejects faces whose normal is mostly vertical, such as floors or roofs.
            if (Math.Abs(interior.Z) > 0.95)
            {
                mensaje = StringTable.GetString4919();
                return false;
            }

            XYZ opuesta = b.FaceNormal.Normalize();
            // The normals must be opposite within about 2.6°.
            if (opuesta.DotProduct(interior) > -0.999)
            {
                mensaje = StringTable.GetString4916();
                return false;
            }

            // Projects the offset between the face origins onto the interior normal. The result is
            // positive when face a lies on the side its normal points to.
            double espesor = (a.Origin - b.Origin).DotProduct(interior);
            if (espesor <= 0.0001)
            {
                mensaje = StringTable.GetString4916();
                return false;
            }

            // For the normal (1,0,0), horizontal is (0,1,0) and vertical is (0,0,1). The 0.95
            // check above keeps the cross product from vanishing.
            XYZ horizontal = XYZ.BasisZ.CrossProduct(interior).Normalize();
            XYZ vertical = interior.CrossProduct(horizontal).Normalize();
            List<XYZ> puntos = PuntosDeCara(a);
            double uMin = double.MaxValue, uMax = double.MinValue, vMin = double.MaxValue, vMax = double.MinValue;
            foreach (XYZ p in puntos)
            {
                double u = (p - a.Origin).DotProduct(horizontal);
                double v = (p - a.Origin).DotProduct(vertical);
                uMin = Math.Min(uMin, u); uMax = Math.Max(uMax, u);
                vMin = Math.Min(vMin, v); vMax = Math.Max(vMax, v);
            }
            // The minimum exceeds the maximum only when tessellation yielded no points.
            if (uMin > uMax)
            {
                mensaje = StringTable.GetString4920();
                return false;
            }

            // Faces within 0.001 of plumb count as straight, and any other tilt counts as
            // inclined.
            perfil.Forma = Math.Abs(interior.Z) <= 0.001 ? WallFaceShape.Plana : WallFaceShape.Inclinada;
            perfil.EjeU = horizontal;
            perfil.EjeV = vertical;
            perfil.Normal = interior;
            perfil.EspesorM = espesor / PiesPorMetro;
            perfil.AnchoM = (uMax - uMin) / PiesPorMetro;
            perfil.AltoM = (vMax - vMin) / PiesPorMetro;
            // The base is the (uMin,vMin) corner, shifted half the thickness back against the
            // normal so that it lies on the wall's mid-plane.
            perfil.Base = a.Origin - interior * (espesor / 2.0) + horizontal * uMin + vertical * vMin;
            return true;
        }

        /// <summary>Solo se aceptan caras cilíndricas de eje vertical, coaxiales y con radios distintos.</summary>
        private static bool TryAjustarCurva(CylindricalFace a, CylindricalFace b, WallFace perfil, out string mensaje)
        {
            mensaje = StringTable.DecodedString195();
            XYZ eje = a.Axis.Normalize();
            // The axis must be within about 2.6° of vertical.
            if (Math.Abs(eje.Z) < 0.999)
            {
                mensaje = StringTable.GetString4916();
                return false;
            }

            double radioA = a.get_Radius(0).GetLength();
            double radioB = b.get_Radius(0).GetLength();
            XYZ centro = new XYZ(a.Origin.X, a.Origin.Y, 0);
            XYZ centroB = new XYZ(b.Origin.X - centro.X, b.Origin.Y - centro.Y, 0);
            // The centres must coincide in plan within 0.001 ft, and the radii must differ by more
            // than 0.0001 ft.
            if (centroB.GetLength() > 0.001 || Math.Abs(radioA - radioB) <= 0.0001)
            {
                mensaje = StringTable.GetString4916();
                return false;
            }

            BoundingBoxUV bbox = a.GetBoundingBox();
            // The face's mid-UV point gives a first reference angle, which is recentred below.
            XYZ referencia = a.Evaluate(new UV(0.5 * (bbox.Min.U + bbox.Max.U), 0.5 * (bbox.Min.V + bbox.Max.V)));
            double radioCara = radioA;

            perfil.Forma = WallFaceShape.Curva;
            perfil.Centro = centro;
            // The value is +1 when the interior face has the larger radius. Sentido then flips the
            // sign of arc length so that width grows consistently along the face.
            perfil.HaciaFuera = radioA > radioB ? 1 : -1;
            perfil.Sentido = perfil.HaciaFuera;
            perfil.RadioCaraFt = radioA;
            perfil.RadioEjeFt = 0.5 * (radioA + radioB);
            perfil.AnguloCentro = Math.Atan2(referencia.Y - centro.Y, referencia.X - centro.X);
            perfil.EspesorM = Math.Abs(radioA - radioB) / PiesPorMetro;

            double sMin = double.MaxValue, sMax = double.MinValue, zMin = double.MaxValue, zMax = double.MinValue;
            foreach (XYZ p in PuntosDeCara(a))
            {
                double dx = p.X - centro.X, dy = p.Y - centro.Y;
                // Signed arc length along the interior face from the reference angle. For example,
                // with radius 10 ft, a point 0.1 rad away and Sentido -1, s is -1 ft.
                double s = perfil.Sentido * WallFace.NormalizeAngle(Math.Atan2(dy, dx) - perfil.AnguloCentro) * radioCara;
                sMin = Math.Min(sMin, s); sMax = Math.Max(sMax, s);
                zMin = Math.Min(zMin, p.Z); zMax = Math.Max(zMax, p.Z);
            }
            if (sMin > sMax)
            {
                mensaje = StringTable.GetString4920();
                return false;
            }

            // Moves the central angle to the middle of the arc range so the width is symmetric
            // about it. For example, with sMin -2, sMax 4 and radius 10, the angle shifts by
            // Sentido·0.1 rad.
            perfil.AnguloCentro += perfil.Sentido * (0.5 * (sMin + sMax)) / radioCara;
            perfil.AnchoM = (sMax - sMin) / PiesPorMetro;
            perfil.AltoM = (zMax - zMin) / PiesPorMetro;
            // The base height stays in feet, unlike the metre sizes.
            perfil.ZBaseFt = zMin;
            perfil.EjeU = perfil.TangentAt(perfil.AnchoM / 2);
            perfil.Normal = perfil.NormalAt(perfil.AnchoM / 2);
            return true;
        }

        /// <summary>
        /// Contorno exterior real de la cara (cuando no es un rectángulo) y bucles interiores como huecos.
        /// </summary>
        private static void RectificarContornoExterior(Face cara, WallFace perfil)
        {
            try
            {
                List<List<PuntoUV>> bucles = new List<List<PuntoUV>>();
                foreach (CurveLoop loop in cara.GetEdgesAsCurveLoops())
                {
                    List<PuntoUV> puntos = new List<PuntoUV>();
                    foreach (Curve curve in loop)
                    {
                        IList<XYZ> tramos = curve.Tessellate();
                        // The last tessellated point of each curve is skipped because the next
                        // curve starts there. Points within 1e-5 of the previous one, summing the
                        // U and V differences, are also dropped.
                        for (int i = 0; i < tramos.Count - 1; i++)
                        {
                            perfil.ToLocalCoords(tramos[i], out double u, out double v);
                            if (puntos.Count == 0 || Math.Abs(puntos[puntos.Count - 1].U - u) + Math.Abs(puntos[puntos.Count - 1].V - v) > 1e-5)
                                puntos.Add(new PuntoUV(u, v));
                        }
                    }
                    // Loops with fewer than three distinct points are ignored.
                    if (puntos.Count >= 3) bucles.Add(puntos);
                }
                if (bucles.Count == 0) return;
                // The loop with the largest absolute area is taken as the outer boundary.
                List<PuntoUV> exteriorBucle = bucles.OrderByDescending(b => Math.Abs(new ContornoCara(b).Area())).First();
                ContornoCara contornoReal = new ContornoCara(exteriorBucle);
                // The outline is stored only when it differs from the fitted rectangle by more
                // than 0.005.
                if (!contornoReal.EsRectangulo(perfil.AnchoM, perfil.AltoM, 0.005))
                    perfil.Contorno = contornoReal;

                // Every other loop becomes an opening given by its U/V bounding box. Loops are
                // matched by reference, so only the chosen outer list is excluded.
                foreach (List<PuntoUV> bucle in bucles.Where(b => b != exteriorBucle))
                    perfil.Huecos.Add(new HuecoPlano
                    {
                        U0M = bucle.Min(p => p.U), U1M = bucle.Max(p => p.U),
                        Z0M = bucle.Min(p => p.V), Z1M = bucle.Max(p => p.V)
                    });
            }
            catch (Exception ex)
            {
                // On failure, the profile keeps the fitted rectangle and any openings already
                // added.
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString210(), StringTable.GetString4921(), ex);
            }
        }

        /// <summary>
        /// Tessellates every edge loop, inner ones included, for use as bounds. The result is empty
        /// when the face has no edges.
        /// </summary>
        private static List<XYZ> PuntosDeCara(Face cara)
        {
            List<XYZ> puntos = new List<XYZ>();
            foreach (EdgeArray bucle in cara.EdgeLoops)
                foreach (Edge arista in bucle)
                    puntos.AddRange(arista.Tessellate());
            return puntos;
        }
    }
}
