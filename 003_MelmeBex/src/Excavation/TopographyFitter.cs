/*
 * Rewrites the elevations of a Revit topography surface, or of a floor's shape points, so they
 * match a simulated ground mesh given in metres, and counts what was moved, added and removed.
 * Each existing point is matched in plan to a mesh vertex through a hashed grid of 2 mm cells. A
 * matched point takes that vertex's Z. An unmatched point is interpolated from the height mesh,
 * dropped, or deferred, depending on its kind. Mesh vertices that no point matched are added as
 * new points. Revit works in feet, so every coordinate passes through M in both directions.
 */
using System;
using System.Collections.Generic;
using Addin.BrickPlacement;

namespace Excavation
{
    /// <summary>
    /// Sincronización de la topografía nativa del modelo con el terreno visible.
    ///
    /// Alinea la topografía (o el contorno de un Floor) con la malla del terreno
    /// simulado, usando la cota de cada punto de la malla como cota absoluta.
    /// </summary>
    public static class TopographyFitter
    {
        /// <summary>
        /// Multiplying feet by this gives metres, and dividing metres by it gives feet; 10 ft
        /// becomes 3.048 m.
        /// </summary>
        const double M = 0.3048; // pies -> m

        // Tolerancia en metros para emparejar un vértice con la malla de la topografía.
        const double TolPlanta = 0.002;
        // Tolerancia en metros para decidir si un punto se recota.
        const double TolCota = 0.0001;

        /// <summary>
        /// Ajusta cada vértice de la topografía a la malla de simulación usando su
        /// cota como cota absoluta: los vértices de la malla que falten se agregan,
        /// y los que sobren por fuera se quitan.
        /// </summary>
        public static FitResult FitTopography(Autodesk.Revit.DB.Document documento,
                                              Autodesk.Revit.DB.Architecture.TopographySurface topo,
                                              IReadOnlyList<Vertex3D> malla,
                                              TriangleMesh2 altura,
                                              Autodesk.Revit.DB.IFailuresPreprocessor failures,
                                              string nombreTransaccion)
        {
            var resultado = new FitResult();

            // Revit only allows topography point edits inside a TopographyEditScope, so the scope
            // starts on the surface first, the transaction opens and commits inside it, and the
            // scope is committed last.
            using var scope = new Autodesk.Revit.DB.Architecture.TopographyEditScope(documento, nombreTransaccion);
            scope.Start(topo.Id);

            using (var t = new Autodesk.Revit.DB.Transaction(documento, nombreTransaccion))
            {
                // Installs the caller's failures preprocessor so warnings raised by the point
                // edits are handed to it at commit.
                var opc = t.GetFailureHandlingOptions();
                opc.SetFailuresPreprocessor(failures);
                t.SetFailureHandlingOptions(opc);
                t.Start();

                var indice = new PointGrid(malla, TolPlanta);
                // cubierto[i] marks mesh vertex i as matched by an existing point; every vertex
                // still false after the loop is added as a new point.
                bool[] cubierto = new bool[malla.Count];
                var quitar = new List<Autodesk.Revit.DB.XYZ>();

                foreach (var vertice in topo.GetPoints())
                {
                    // Lookup is in metres, so a vertex at (10 ft, 20 ft) is searched at (3.048,
                    // 6.096); -1 means no mesh vertex lies within 2 mm in plan.
                    int idx = indice.FindNearest(vertice.X * M, vertice.Y * M);
                    double cota;
                    if (idx >= 0)
                    {
                        cubierto[idx] = true;
                        cota = malla[idx].Z;
                    }
                    else if (topo.IsBoundaryPoint(vertice))
                    {
                        // Vértice del borde (contorno del sitio): se lo lleva al terreno real de ese punto.
                        cota = altura.InterpolateZ(vertice.X * M, vertice.Y * M);
                        // Where the height mesh gives NaN, the boundary point is left exactly as
                        // it is, neither moved nor removed.
                        if (double.IsNaN(cota)) continue;
                    }
                    else
                    {
                        // Fuera del talud/terreno simulado: se descarta.
                        quitar.Add(vertice);
                        continue;
                    }

                    // Compared in metres: differences up to 0.1 mm leave the point alone and
                    // uncounted, and the new elevation is written back in feet.
                    if (Math.Abs(cota - vertice.Z * M) > TolCota)
                    {
                        topo.ChangePointElevation(vertice, cota / M);
                        resultado.Movidos++;
                    }
                }

                // Removal waits until the loop ends and is done in one call with all collected
                // points.
                if (quitar.Count > 0)
                {
                    topo.DeletePoints((IList<Autodesk.Revit.DB.XYZ>)quitar);
                    resultado.Quitados = quitar.Count;
                }

                // Unmatched mesh vertices are converted back to feet, X, Y and Z alike, before
                // being added.
                var nuevos = new List<Autodesk.Revit.DB.XYZ>();
                for (int i = 0; i < malla.Count; i++)
                    if (!cubierto[i])
                        nuevos.Add(new Autodesk.Revit.DB.XYZ(malla[i].X / M, malla[i].Y / M, malla[i].Z / M));

                if (nuevos.Count > 0)
                {
                    topo.AddPoints((IList<Autodesk.Revit.DB.XYZ>)nuevos);
                    resultado.Agregados = nuevos.Count;
                }

                t.Commit();
            }

            scope.Commit(failures);
            return resultado;
        }

        /// <summary>
        /// Ajusta el contorno de un Floor a la malla del terreno visible, usando su
        /// cota como cota absoluta.
        /// </summary>
        public static FitResult FitSlab(Autodesk.Revit.DB.Element elemento,
                                        IReadOnlyList<Vertex3D> malla,
                                        TriangleMesh2 altura)
        {
            // No transaction is opened in this method, so the caller must already have one open on
            // the floor's document.
            var editor = ObtenerEditor(elemento);
            if (editor == null)
                throw new InvalidOperationException("El elemento no es un Floor editable.");

            // Level elevation plus the floor's height offset, in feet; every shape point offset
            // written below is measured from this.
            double nivel = NivelRelativo(elemento);

            // Shape editing must be on before vertices can be modified or drawn.
            if (!editor.IsEnabled) editor.Enable();

            var indice = new PointGrid(malla, TolPlanta);
            bool[] cubierto = new bool[malla.Count];
            var pendientes = new List<Autodesk.Revit.DB.SlabShapeVertex>();
            var resultado = new FitResult();

            foreach (Autodesk.Revit.DB.SlabShapeVertex vertice in editor.SlabShapeVertices)
            {
                double xM = vertice.Position.X * M, yM = vertice.Position.Y * M;
                double cotaOriginal = vertice.Position.Z * M;
                int idx = indice.FindNearest(xM, yM);
                double cota;
                if (idx >= 0)
                {
                    cubierto[idx] = true;
                    cota = malla[idx].Z;
                }
                else if (vertice.VertexType != Autodesk.Revit.DB.SlabShapeVertexType.Invalid)
                {
                    cota = altura.InterpolateZ(xM, yM);
                    if (double.IsNaN(cota)) continue;
                }
                else
                {
                    // Unmatched vertices of Invalid type are held back and re-elevated after the
                    // loop, without the tolerance check, so each one that gets a height counts as
                    // moved.
                    pendientes.Add(vertice);
                    continue;
                }

                if (Math.Abs(cota - cotaOriginal) > TolCota)
                {
                    // Converts the absolute height into an offset: a mesh Z of 12.192 m is 40 ft,
                    // and with a level at 30 ft plus a 2 ft height offset the vertex gets 8 ft.
                    editor.ModifySubElement(vertice, cota / M - nivel);
                    resultado.Movidos++;
                }
            }

            // Built after the loop, so it holds exactly the mesh vertices that no floor vertex
            // matched.
            var nuevos = new List<Autodesk.Revit.DB.XYZ>();
            for (int i = 0; i < malla.Count; i++)
                if (!cubierto[i])
                    nuevos.Add(new Autodesk.Revit.DB.XYZ(malla[i].X / M, malla[i].Y / M, malla[i].Z / M));

            foreach (var vertice in pendientes)
            {
                double cota = altura.InterpolateZ(vertice.Position.X * M, vertice.Position.Y * M);
                if (double.IsNaN(cota)) continue;
                editor.ModifySubElement(vertice, cota / M - nivel);
                resultado.Movidos++;
            }

            foreach (var punto in nuevos)
            {
                // DrawPoint places a shape point at the mesh position; a null result is skipped
                // and not counted, otherwise its offset is set from the Z already in feet.
                var v = editor.DrawPoint(punto);
                if (v == null) continue;
                editor.ModifySubElement(v, punto.Z - nivel);
                resultado.Agregados++;
            }

            return resultado;
        }

        /// <summary>
        /// Only a Floor counts, since only it yields a shape editor here; any other element gives
        /// false.
        /// </summary>
        public static bool IsSlab(Autodesk.Revit.DB.Element elemento) => ObtenerEditor(elemento) != null;

        /// <summary>Elevación absoluta del Floor leída directo del modelo (m).</summary>
        public static double? GetElevationMeters(Autodesk.Revit.DB.Element elemento)
        {
            if (!IsSlab(elemento)) return null;
            return NivelRelativo(elemento) * M;
        }

        // ── Internals ────────────────────────────────────────────────────

        private static Autodesk.Revit.DB.SlabShapeEditor? ObtenerEditor(Autodesk.Revit.DB.Element elemento)
        {
            if (elemento is Autodesk.Revit.DB.Floor piso)
                return piso.SlabShapeEditor;
            return null;
        }

        private static double NivelRelativo(Autodesk.Revit.DB.Element elemento)
        {
            var nivel = elemento.Document.GetElement(elemento.LevelId) as Autodesk.Revit.DB.Level;
            // A missing level or missing height parameter counts as 0, so the result is always a
            // number in feet.
            double elevacion = nivel?.Elevation ?? 0;
            Autodesk.Revit.DB.Parameter? offset =
                elemento.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
            return elevacion + (offset?.AsDouble() ?? 0);
        }

        /// <summary>Reporte del alineado topográfico.</summary>
        public sealed class FitResult
        {
            public int Movidos { get; set; }
            public int Agregados { get; set; }
            public int Quitados { get; set; }
            public List<Vertex3D> Rechazados { get; } = new List<Vertex3D>();
            /// <summary>
            /// The rejected count is appended only when that list is non-empty.
            /// </summary>
            public override string ToString() =>
                $"{Movidos} vértices alineados, {Agregados} agregados, {Quitados} quitados" +
                (Rechazados.Count > 0 ? $", {Rechazados.Count} fuera del dominio" : string.Empty);
        }

        /// <summary>
        /// Spatial hash of the mesh in plan: cells are tol metres square, so a lookup scans nine
        /// cells instead of the whole mesh.
        /// </summary>
        private sealed class PointGrid
        {
            private readonly IReadOnlyList<Vertex3D> _puntos;
            private readonly double _tol;
            private readonly Dictionary<(long, long), List<int>> _celdas = new();

            public PointGrid(IReadOnlyList<Vertex3D> puntos, double tol)
            {
                _puntos = puntos;
                _tol = tol;
                for (int i = 0; i < puntos.Count; i++)
                {
                    // Floor keeps negative coordinates in consistent cells, so -0.001 falls in
                    // cell -1 rather than 0. Long keys avoid overflow: 5,000,000 m divided by
                    // 0.002 is 2.5 billion, beyond int's range.
                    var key = ((long)Math.Floor(puntos[i].X / tol), (long)Math.Floor(puntos[i].Y / tol));
                    if (!_celdas.TryGetValue(key, out var lista))
                        _celdas[key] = lista = new List<int>(1);
                    lista.Add(i);
                }
            }

            /// <summary>Índice del punto de la malla en esa planta, o -1.</summary>
            public int FindNearest(double x, double y)
            {
                long cx = (long)Math.Floor(x / _tol);
                long cy = (long)Math.Floor(y / _tol);
                int mejor = -1;
                double mejorD = _tol * _tol;
                // A point within tol can sit in a neighbouring cell, so the 3×3 block around the
                // query cell is scanned; x 3.0485 and a vertex at 3.0501 fall in cells 1524 and
                // 1525 yet are 1.6 mm apart and match.
                for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                {
                    if (!_celdas.TryGetValue((cx + dx, cy + dy), out var lista)) continue;
                    foreach (int i in lista)
                    {
                        double ex = _puntos[i].X - x, ey = _puntos[i].Y - y;
                        double d = ex * ex + ey * ey;
                        // Only squared distances up to tol² qualify, and <= lets a later vertex at
                        // equal distance replace an earlier one; with nothing in range the result
                        // stays -1.
                        if (d <= mejorD) { mejorD = d; mejor = i; }
                    }
                }
                return mejor;
            }
        }
    }
}
