/*
 * Rebuilds formwork solids so that faces with the wood material carry a plane frame aligned with
 * the board's grain. Orientar is the entry point and calls Rehacer. Rehacer takes the grain from
 * the longest straight edge of the largest planar wood face and derives two offsets from a hash of
 * the solid's centroid. It then rebuilds the solid face by face with BRepBuilder, giving wood
 * faces a new plane from Plano and keeping the other faces' surfaces. Any failure returns the
 * original solid unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelmeBex.Helpers.Encofra
{
    internal static class VetaEncofrado
    {
        /// <summary>
        /// Width and length set the ranges of the shifts applied to each wood face's plane origin;
        /// solids with more than MaxCaras faces are not rebuilt.
        /// </summary>
        private const double AnchoImagenPies = 1.4763779527559056;
        private const double LargoImagenPies = 2.952755905511811;
        private const int MaxCaras = 400;

        public static ElementId IdMadera(Document doc)
        {
            // Exact, case-sensitive name match; InvalidElementId when the document has no such
            // material, which makes Orientar return its input untouched.
            Material m = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                .FirstOrDefault(x => string.Equals(x.Name, "EVVILIN Encofrado - Madera", StringComparison.Ordinal));
            return m?.Id ?? ElementId.InvalidElementId;
        }

        public static Solid Orientar(Solid solido, ElementId madera)
        {
            if (solido == null || madera == null || madera == ElementId.InvalidElementId) return solido;
            try { return Rehacer(solido, madera) ?? solido; }
            catch (Exception e) { Diagnostics2.ErrorLogger.LogException("Encofra", "VetaEncofrado.Orientar", e); return solido; }
        }

        private static Solid Rehacer(Solid s, ElementId madera)
        {
            List<Face> caras = s.Faces.Cast<Face>().ToList();
            // Empty solids and those over MaxCaras faces are left alone.
            if (caras.Count == 0 || caras.Count > MaxCaras) return null;
            PlanarFace cara0 = caras.OfType<PlanarFace>().Where(f => f.MaterialElementId == madera)
                .OrderByDescending(f => f.Area).FirstOrDefault();
            // The grain is the direction of the longest straight edge of the biggest wood face;
            // without such a face or edge nothing is rebuilt.
            XYZ veta = cara0 == null ? null : AristaMasLarga(cara0);
            if (veta == null) return null;

            XYZ centro = s.ComputeCentroid();
            // Both shifts are fixed functions of the centroid, so the same solid always gets the
            // same frames; the second hash uses an offset point so the two shifts differ.
            double desplazamiento = Azar(centro) * AnchoImagenPies;
            double paso = Azar(centro + new XYZ(1.7, 2.3, 0.9)) * LargoImagenPies;

            BRepBuilder constructor = new BRepBuilder(BRepType.Solid);
            // Each edge borders two faces, so this map keyed by Clave adds each edge once and lets
            // the co-edges of both faces reference it.
            Dictionary<string, BRepBuilderGeometryId> aristas = new Dictionary<string, BRepBuilderGeometryId>(StringComparer.Ordinal);

            foreach (Face face in caras)
            {
                BRepBuilderGeometryId geoCara;

                // Wood planar faces get a new plane whose normal is the face's own FaceNormal, so
                // no flip is requested; other faces keep their surface and flip where the face
                // runs against it.
                if (face is PlanarFace pf && face.MaterialElementId == madera)
                    geoCara = constructor.AddFace(BRepBuilderSurfaceGeometry.Create(
                        Plano(pf, veta, centro, desplazamiento, paso), null), false);
                else
                    geoCara = constructor.AddFace(BRepBuilderSurfaceGeometry.Create(face.GetSurface(), null),
                        !face.OrientationMatchesSurfaceOrientation);

                constructor.SetFaceMaterialId(geoCara, face.MaterialElementId);

                foreach (EdgeArray bucle in face.EdgeLoops)
                {
                    BRepBuilderGeometryId geoBucle = constructor.AddLoop(geoCara);

                    foreach (Edge arista in bucle)
                    {
                        string clave = Clave(arista);
                        BRepBuilderGeometryId geoArista;
                        if (!aristas.TryGetValue(clave, out geoArista))
                        {
                            geoArista = constructor.AddEdge(BRepBuilderEdgeGeometry.Create(arista.AsCurve()));
                            aristas[clave] = geoArista;
                        }
                        constructor.AddCoEdge(geoBucle, geoArista, arista.IsFlippedOnFace(face));
                    }

                    constructor.FinishLoop(geoBucle);
                }

                constructor.FinishFace(geoCara);
            }

            // A failed build, or a volume that differs from the original by more than 1e-7 plus
            // 1e-5 of it (for volume 2.0, about 0.0000201), discards the result.
            if (constructor.Finish() != BRepBuilderOutcome.Success || !constructor.IsResultAvailable()) return null;

            Solid resultado = constructor.GetResult();
            if (resultado == null || Math.Abs(resultado.Volume - s.Volume) > 1e-7 + 1e-5 * Math.Abs(s.Volume))
                return null;

            return resultado;
        }

        private static Plane Plano(PlanarFace f, XYZ veta, XYZ centro, double du, double dv)
        {
            // Builds a right-handed frame on the face plane: dir is the grain projected onto the
            // face, and perp is dir cross normal, so perp cross dir gives the normal back.
            XYZ normal = f.FaceNormal.Normalize();
            XYZ dir = veta - normal * veta.DotProduct(normal);
            // The grain is a unit vector, so a projection shorter than 0.3 means it runs nearly
            // perpendicular to this face; the face's own longest straight edge, or else its
            // YVector, is used instead.
            if (dir.GetLength() < 0.3)
            {
                XYZ alt = AristaMasLarga(f) ?? f.YVector;
                dir = alt - normal * alt.DotProduct(normal);
            }
            if (dir.GetLength() < 1e-6) dir = f.YVector;
            dir = dir.Normalize();

            XYZ perp = dir.CrossProduct(normal).Normalize();
            // The origin is the centroid dropped onto the face plane, then shifted by du across
            // the grain and dv along it.
            XYZ origen = centro
                - normal * (centro - f.Origin).DotProduct(normal)
                - perp * du
                - dir * dv;

            return Plane.Create(new Frame(origen, perp, dir, normal));
        }

        private static XYZ AristaMasLarga(Face f)
        {
            Line mejor = null;
            foreach (EdgeArray bucle in f.EdgeLoops)
                foreach (Edge arista in bucle)
                    if (arista.AsCurve() is Line l && (mejor == null || l.Length > mejor.Length))
                        mejor = l;
            // Unit direction of the longest straight edge, or null when the face has no straight
            // edges.
            return mejor?.Direction;
        }

        private static string Clave(Edge e)
        {
            // Endpoints are put in order so both directions of the same edge share a key, and the
            // mid-parameter point keeps different curves between the same two endpoints apart.
            Curve c = e.AsCurve();
            string a = Punto(c.GetEndPoint(0)), b = Punto(c.GetEndPoint(1));
            if (string.CompareOrdinal(a, b) > 0) { string t = a; a = b; b = t; }
            return a + "|" + b + "|" + Punto(c.Evaluate(0.5, true));
        }

        /// <summary>
        /// Rounded to 5 decimals and written with invariant culture, so keys don't depend on the
        /// decimal separator.
        /// </summary>
        private static string Punto(XYZ p) =>
            Math.Round(p.X, 5).ToString("R", CultureInfo.InvariantCulture) + ","
            + Math.Round(p.Y, 5).ToString("R", CultureInfo.InvariantCulture) + ","
            + Math.Round(p.Z, 5).ToString("R", CultureInfo.InvariantCulture);

        private static double Azar(XYZ p)
        {
            // Gives a deterministic value in [0, 1). Each coordinate is scaled, rounded to an
            // integer and mixed into a 64-bit hash by xor and multiply with wraparound, then
            // finished with shift-xor steps. The remainder by 10007 gives one of the values
            // k/10007, and points that round to the same integers get the same value.
            unchecked
            {
                ulong h = 1469598103934665603UL;
                foreach (double v in new[] { p.X, p.Y, p.Z })
                { h ^= (ulong)(long)Math.Round(v * 0.3048 * 100); h *= 1099511628211UL; }
                h ^= h >> 33; h *= 18397679294719823053UL; h ^= h >> 33;
                return (h % 10007) / 10007.0;
            }
        }
    }
}
