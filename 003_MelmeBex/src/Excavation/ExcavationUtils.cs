/*
 * Walks an element's geometry at fine detail, keeps the upward-facing faces of its solids and
 * every triangle of free meshes, and flattens them into a list of vertices in metres, three per
 * triangle. ExtraerCarasSuperioresMetros builds the geometry options and starts the recursive walk
 * in CarasSuperioresMetros. That walk descends into nested instances, filters solid faces through
 * EsCaraSuperior, and passes each triangulation to AgregarTriangulosMetros, which fixes the
 * winding and converts units. ExtraerMallaTriangulos wraps the same list in a TriangleMesh2.
 */
using System;
using System.Collections.Generic;
using Addin.BrickPlacement;
using Autodesk.Revit.DB;

namespace Excavation
{
    /// <summary>
    /// Métodos compartidos para cálculo de geometría desde Solids de Revit.
    /// </summary>
    public static class ExcavationUtils
    {
        // ──────────────────────────────────────────────────────────────────────────
        // Selección de caras superiores
        // ──────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Umbral mínimo de normal Z para considerar una cara superior.
        /// </summary>
        private const double UMBRAL_NORMAL_Z = 0.02;

        // ──────────────────────────────────────────────────────────────────────────
        // Conversión de unidades
        // ──────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Factor de conversión de pies Revit a metros: 1 ft = 0.3048 m exactamente.
        /// </summary>
        public const double M = 0.3048;

        // ──────────────────────────────────────────────────────────────────────────
        // Extracción de triángulos superiores desde un Element
        // ──────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Extrae los triángulos de las caras <b>superiores</b> (tope visible) del <see cref="Element"/>
        /// y los convierte a metros.
        /// </summary>
        /// <param name="elem">Elemento a procesar.</param>
        /// <returns>Lista de triángulos en metros de todas las caras superiores.</returns>
        public static List<Vertex3D> ExtraerCarasSuperioresMetros(Element elem)
        {
            var resultado = new List<Vertex3D>();
            // Fine detail requests the most detailed geometry Revit offers, and references are
            // switched off because only coordinates are read.
            Options opcionesGeom = new Options
            {
                DetailLevel             = ViewDetailLevel.Fine,
                ComputeReferences       = false,
            };
            GeometryElement geoElem = elem.get_Geometry(opcionesGeom);
            // An element with no geometry gives an empty list, never null.
            if (geoElem != null) CarasSuperioresMetros(geoElem, resultado);
            return resultado;
        }

        /// <summary>
        /// Extrae y convierte a metros las caras superiores del elemento y las envuelve en una
        /// <see cref="TriangleMesh2"/>.
        /// </summary>
        public static TriangleMesh2 ExtraerMallaTriangulos(Element elem) =>
            TriangleMesh2.FromPoints(ExtraerCarasSuperioresMetros(elem), 1e-06);

        // ──────────────────────────────────────────────────────────────────────────
        // Recorrido recursivo de sólidos
        // ──────────────────────────────────────────────────────────────────────────

        private static void CarasSuperioresMetros(GeometryElement geoElem, List<Vertex3D> destino)
        {
            foreach (GeometryObject geomObj in geoElem)
            {
                switch (geomObj)
                {
                    // Solids with no faces are skipped because they have no surface to
                    // triangulate.
                    case Solid solid when solid.Faces.Size > 0:
                        foreach (Face face in solid.Faces)
                        {
                            if (!EsCaraSuperior(face)) continue;
                            // Face triangulations are reordered so that every triangle kept from a
                            // solid winds counterclockwise when seen from above.
                            AgregarTriangulosMetros(face.Triangulate(), destino, reordenarCCW: true);
                        }
                        break;

                    // Free meshes are taken whole: there is no upward-facing test and their
                    // winding is kept as it is, so sloped or downward mesh triangles also reach
                    // the list.
                    case Mesh mesh:
                        AgregarTriangulosMetros(mesh, destino, reordenarCCW: false);
                        break;

                    case GeometryInstance inst:
                        // Recursión en instancias anidadas: el GeometryInstance puede contener
                        // Solids o familias anidadas cuya geometría también debe examinarse.
                        GeometryElement instGeo = inst.GetInstanceGeometry();
                        if (instGeo != null) CarasSuperioresMetros(instGeo, destino);
                        break;
                }
            }
        }

        /// <summary>
        /// Determina si una cara es "superior" usando la normal Z.
        /// Para PlanarFace usa la normal directa; para caras de otro tipo evalúa
        /// la normal en el centro del bounding-box paramétrico (UV).
        /// </summary>
        private static bool EsCaraSuperior(Face face)
        {
            // A planar face has a single normal, so its Z component decides. With the 0.02
            // threshold, vertical faces (Z = 0) and downward faces are rejected, and only faces
            // tilted clearly upward are kept.
            if (face is PlanarFace planar)
                return planar.FaceNormal.Z > UMBRAL_NORMAL_Z;

            try
            {
                // A curved face is judged whole by the normal at the middle of its UV bounding
                // box, so one that faces up only away from that point is decided by the centre
                // alone.
                BoundingBoxUV bbox  = face.GetBoundingBox();
                UV            uvMed = new UV(
                    (bbox.Min.U + bbox.Max.U) / 2.0,
                    (bbox.Min.V + bbox.Max.V) / 2.0);
                return face.ComputeNormal(uvMed).Z > UMBRAL_NORMAL_Z;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // Cara sin normal bien definida: se omite silenciosamente.
                return false;
            }
        }

        // ──────────────────────────────────────────────────────────────────────────
        // Utilidades de triangulación + conversión
        // ──────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Convierte los triángulos de un objeto de malla de Revit (en pies) a
        /// <see cref="Vertex3D"/> (en metros).
        /// </summary>
        /// <param name="mesh">Malla o cara triangulada a procesar.</param>
        /// <param name="destino">Lista de destino; se añaden 3 vértices por triángulo.</param>
        /// <param name="reordenarCCW">
        /// Si es <c>true</c>, invierte el orden de los vértices cuando el área firmada XY es
        /// negativa.
        /// </param>
        private static void AgregarTriangulosMetros(Mesh mesh, List<Vertex3D> destino, bool reordenarCCW)
        {
            for (int t = 0; t < mesh.NumTriangles; t++)
            {
                MeshTriangle tri = mesh.get_Triangle(t);
                XYZ v0 = tri.get_Vertex(0);
                XYZ v1 = tri.get_Vertex(1);
                XYZ v2 = tri.get_Vertex(2);

                // Área firmada XY: +CCW, -CW
                double cross    = (v1.X - v0.X) * (v2.Y - v0.Y) - (v2.X - v0.X) * (v1.Y - v0.Y);
                const double eps = 1e-12;                // Tolerancia para triángulos degenerados
                // The tolerance is in square feet because the test runs before conversion. A
                // triangle with almost no plan area, including a vertical one, is dropped on both
                // the solid path and the mesh path.
                if (Math.Abs(cross) < eps) continue;

                // For v0=(0,0), v1=(0,1), v2=(1,0) the cross is 0·0 − 1·1 = −1, so v1 and v2 swap
                // and the triangle becomes counterclockwise.
                if (reordenarCCW && cross < 0)
                {
                    XYZ tmp = v2;
                    v2      = v1;
                    v1      = tmp;
                }

                // Scaling happens only after the winding check. For example, X = 10 ft becomes 10
                // × 0.3048 = 3.048 m.
                destino.Add(new Vertex3D(v0.X * M, v0.Y * M, v0.Z * M));
                destino.Add(new Vertex3D(v1.X * M, v1.Y * M, v1.Z * M));
                destino.Add(new Vertex3D(v2.X * M, v2.Y * M, v2.Z * M));
            }
        }
    }
}
