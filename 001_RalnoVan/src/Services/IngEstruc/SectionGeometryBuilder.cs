/*
 * Builds a WPF mesh for a structural member by sweeping a cross-section profile straight between
 * two points. Build sets up a frame perpendicular to the span, picks one or more convex (y, z)
 * profiles from the section shape, and hands each one to AppendConvexExtrusion. That method
 * appends side faces and two end caps to the shared mesh. An I-section is three rectangular pieces
 * appended to one mesh.
 */
using System;
using System.Windows.Media.Media3D;
using RalnoVan.Models.IngEstruc;

namespace RalnoVan.Services.IngEstruc
{
    /// <summary>
    /// Convierte una sección transversal en geometría 3D (mm) a lo largo de un tramo:
    /// rectangular, circular (poligonal) e I. Contorno exterior extruido (caras planas).
    /// </summary>
    public static class SectionGeometryBuilder
    {
        /// <summary>
        /// Construye un sólido entre from y to con la sección indicada. Requiere
        /// longitud &gt;= 1 mm. Devuelve una malla vacía si el tramo es degenerado.
        /// </summary>
        public static MeshGeometry3D Build(CrossSection sec,
                                           Point3D from, Point3D to)
        {
            var mesh = new MeshGeometry3D();
            var axis = to - from;
            // Spans shorter than 1 unit return the empty mesh before Normalize, which would
            // otherwise divide by a near-zero length.
            if (axis.Length < 1.0) return mesh;
            axis.Normalize();

            // Base ortonormal del plano normal al tramo
            var up = Math.Abs(axis.Z) > 0.999
                     ? new Vector3D(0, 1, 0) : new Vector3D(0, 0, 1);
            // A near-vertical span would make the cross product with Z almost zero, so Y becomes
            // the reference instead. A beam along X gets axY = (0,1,0) and axZ = (0,0,1), so H
            // lies vertical; a vertical column gets axY = (1,0,0) and axZ = (0,1,0).
            var axY = Vector3D.CrossProduct(up, axis); axY.Normalize();
            var axZ = Vector3D.CrossProduct(axis, axY); axZ.Normalize();

            switch (sec.Shape)
            {
                case SectionShape.Rectangular:
                    // B = ancho (eje Y), H = peralte (eje Z)
                    AppendConvexExtrusion(mesh,
                        RectProfile(sec.B, sec.H, 0, 0), from, to, axY, axZ);
                    break;
                case SectionShape.Circular:
                    // A 16-sided polygon of radius B/2, so B acts as the diameter.
                    AppendConvexExtrusion(mesh,
                        PolygonProfile(sec.B / 2.0, 16), from, to, axY, axZ);
                    break;
                case SectionShape.ISection:
                {
                    // Flange and web sizes fall back when they are not positive: bf falls back to
                    // B, tf to 10% of H, and tw to 10% of B.
                    double bf = sec.Bf > 0 ? sec.Bf : sec.B;
                    double tf = sec.Tf > 0 ? sec.Tf : sec.H * 0.1;
                    double tw = sec.Tw > 0 ? sec.Tw : sec.B * 0.1;
                    // Flanges centred at ±(h − tf)/2 put their outer faces at ±h/2 and leave h −
                    // 2·tf for the web: h = 400 and tf = 20 give flanges over 180..200 and
                    // −200..−180, with the web over −180..180.
                    double h = sec.H;
                    // Ala superior
                    AppendConvexExtrusion(mesh,
                        RectProfile(bf, tf, 0, (h - tf) / 2.0), from, to, axY, axZ);
                    // Alma
                    AppendConvexExtrusion(mesh,
                        RectProfile(tw, h - 2.0 * tf, 0, 0), from, to, axY, axZ);
                    // Ala inferior
                    AppendConvexExtrusion(mesh,
                        RectProfile(bf, tf, 0, -(h - tf) / 2.0), from, to, axY, axZ);
                    break;
                }
                default:
                {
                    // Equivalente circular para formas "Other" / desconocidas
                    double r = Math.Sqrt(Math.Max(sec.Area, 100.0) / Math.PI);
                    // Unknown shapes become an 8-sided polygon of matching area, with the area
                    // floored at 100: Area 100 gives r = √(100/π) ≈ 5.64.
                    AppendConvexExtrusion(mesh, PolygonProfile(r, 8), from, to, axY, axZ);
                    break;
                }
            }
            return mesh;
        }

        /// <summary>
        /// Corners run counterclockwise in (y, z) from the bottom-left, shifted by (cy, cz).
        /// </summary>
        private static (double, double)[] RectProfile(double b, double h,
                                                       double cy = 0, double cz = 0)
            => new[]
            {
                (cy - b / 2, cz - h / 2), (cy + b / 2, cz - h / 2),
                (cy + b / 2, cz + h / 2), (cy - b / 2, cz + h / 2),
            };

        private static (double, double)[] PolygonProfile(double radius, int sides)
        {
            var pts = new (double, double)[sides];
            for (int i = 0; i < sides; i++)
            {
                double a = 2.0 * Math.PI * i / sides;
                pts[i] = (radius * Math.Cos(a), radius * Math.Sin(a));
            }
            return pts;
        }

        private static void AppendConvexExtrusion(MeshGeometry3D mesh, (double, double)[] profile,
                                                   Point3D from, Point3D to,
                                                   Vector3D axisY, Vector3D axisZ)
        {
            int n = profile.Length;
            int baseIdx = mesh.Positions.Count;

            Point3D P((double y, double z) pt, bool atTo)
                => (atTo ? to : from) + axisY * pt.y + axisZ * pt.z;

            // Laterales: n quads a partir de los anillos en from y en to
            for (int i = 0; i < n; i++)
            {
                var a = profile[i]; var b = profile[(i + 1) % n];
                // Each side quad gets its own four vertices instead of sharing them with its
                // neighbours, so normals are never blended across faces and each face shades flat.
                int idx = mesh.Positions.Count;
                mesh.Positions.Add(P(a, false));
                mesh.Positions.Add(P(b, false));
                mesh.Positions.Add(P(b, true));
                mesh.Positions.Add(P(a, true));
                mesh.TriangleIndices.Add(idx);     // a -> b -> b (to)
                mesh.TriangleIndices.Add(idx + 1);
                mesh.TriangleIndices.Add(idx + 2);
                mesh.TriangleIndices.Add(idx);     // a -> b (to) -> a (to)
                mesh.TriangleIndices.Add(idx + 2);
                mesh.TriangleIndices.Add(idx + 3);
            }
            // Tapas: centroide + abanico
            double cy = 0, cz = 0;
            // The cap centre is the vertex average; a fan from it covers the cap only because
            // every profile built here is convex.
            foreach (var pt in profile) { cy += pt.Item1; cz += pt.Item2; }
            cy /= n; cz /= n;

            int capA = mesh.Positions.Count;
            mesh.Positions.Add(P((cy, cz), false));
            int capB = mesh.Positions.Count;
            mesh.Positions.Add(P((cy, cz), true));

            int ringA = mesh.Positions.Count;
            for (int i = 0; i < n; i++) mesh.Positions.Add(P(profile[i], false));
            int ringB = mesh.Positions.Count;
            for (int i = 0; i < n; i++) mesh.Positions.Add(P(profile[i], true));

            for (int i = 0; i < n; i++)
            {
                // The from cap lists j before i and the to cap lists i before j, so the two caps
                // wind oppositely and face away from each other along the span.
                int j = (i + 1) % n;
                // Tapa inferior (from): triángulo (A, A_j, A_i)
                mesh.TriangleIndices.Add(capA);
                mesh.TriangleIndices.Add(ringA + j);
                mesh.TriangleIndices.Add(ringA + i);
                // Tapa superior (to): triángulo (B, B_i, B_j)
                mesh.TriangleIndices.Add(capB);
                mesh.TriangleIndices.Add(ringB + i);
                mesh.TriangleIndices.Add(ringB + j);
            }
        }
    }
}
