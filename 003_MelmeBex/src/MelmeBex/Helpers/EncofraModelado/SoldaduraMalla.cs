/*
 * Merges 3D points closer than a tolerance into shared indices. A hash grid of cubic cells, whose
 * edge equals the tolerance, keeps each lookup to the 27 cells around a point. Indice is the only
 * method that stores points. Contorno passes a polygon's vertices through it, removes consecutive
 * and closing repeats, and keeps the loop only if no vertex repeats and one fan triangle has real
 * area. TrianguloUtil judges that area against the same tolerance. Points and cells only grow, so
 * an index stays valid for the life of the instance.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Helpers.EncofraModelado
{
    /// <summary>
    /// Vértices de un mallazo deben coincidir físicamente, no por nodo Revit.
    /// Rejilla espacial barata para no comparar el poliedro con todos los demás.
    /// </summary>
    public sealed class SoldaduraMalla
    {
        /// <summary>Tolerancia de soldadura por defecto.</summary>
        public const double ToleranciaRevit = 0.003;
        /// <summary>Por debajo se presume una tolerancia mal pasada, no una decisión.</summary>
        public const double ToleranciaMinima = 1e-9;

        private readonly double _tol;
        /// <summary>
        /// The squared tolerance is cached so distance checks never need a square root.
        /// </summary>
        private readonly double _tol2;
        /// <summary>
        /// Maps a cell key to the indices of the points stored in it; each point is registered only
        /// in its own cell.
        /// </summary>
        private readonly Dictionary<(long, long, long), List<int>> _celdas =
            new Dictionary<(long, long, long), List<int>>();
        private readonly List<(double, double, double)> _puntos = new List<(double, double, double)>();

        public SoldaduraMalla(double tolerancia = ToleranciaRevit)
        {
            // Zero, negative, too-small, NaN (every comparison is false) and infinite values fall
            // back to ToleranciaRevit; for example 0 becomes 0.003.
            _tol = tolerancia >= ToleranciaMinima && !double.IsInfinity(tolerancia)
                 ? tolerancia : ToleranciaRevit;
            _tol2 = _tol * _tol;
        }

        public double Tolerancia => _tol;
        public int Cantidad => _puntos.Count;
        public (double X, double Y, double Z) Punto(int indice) => _puntos[indice];

        /// <summary>Devuelve el índice del punto soldado; uno nuevo si no hay ninguno a menos de tolerancia.</summary>
        public int Indice(double x, double y, double z)
        {
            long cx = Celda(x), cy = Celda(y), cz = Celda(z);
            // A neighbour within tolerance differs by at most one cell on each axis, since the
            // cell edge equals the tolerance. The first match in scan order wins, which is not
            // always the nearest point.
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    for (long dz = -1; dz <= 1; dz++)
                    {
                        if (!_celdas.TryGetValue((cx + dx, cy + dy, cz + dz), out var celda)) continue;
                        foreach (int i in celda)
                        {
                            var p = _puntos[i];
                            double ex = p.Item1 - x, ey = p.Item2 - y, ez = p.Item3 - z;
                            if (ex * ex + ey * ey + ez * ez <= _tol2) return i;
                        }
                    }
            // With no match, the point is appended and its index is the old count.
            int nuevo = _puntos.Count;
            _puntos.Add((x, y, z));
            var clave = (cx, cy, cz);
            if (!_celdas.TryGetValue(clave, out var lista))
            {
                lista = new List<int>(1);
                _celdas[clave] = lista;
            }
            lista.Add(nuevo);
            return nuevo;
        }

        /// <summary>
        /// Quita repetidos ya soldados, cierre del anillo y puntas muertas. Vacía si el contorno es
        /// degenerado: no se puede construir con eso.
        /// </summary>
        public List<int> Contorno(IEnumerable<(double X, double Y, double Z)> vertices)
        {
            var salida = new List<int>();
            if (vertices == null) return salida;
            var ids = new List<int>();
            foreach (var v in vertices)
            {
                int i = Indice(v.Item1, v.Item2, v.Item3);
                // Consecutive welded duplicates collapse, so A,A,B gives A,B.
                if (ids.Count > 0 && ids[ids.Count - 1] == i) continue;
                ids.Add(i);
            }
            while (ids.Count > 1 && ids[0] == ids[ids.Count - 1]) ids.RemoveAt(ids.Count - 1);
            if (ids.Count < 3) return salida;

            var vistos = new HashSet<int>();
            // Any other repeat, such as the spike A,B,C,B, rejects the whole contour.
            foreach (int i in ids) if (!vistos.Add(i)) return salida; // vértice repetido.

            // Triangles fan out from the first vertex, and the loop is returned as soon as one has
            // area, so fully collinear loops end up empty.
            for (int i = 1; i + 1 < ids.Count; i++)
                if (TrianguloUtil(ids[0], ids[i], ids[i + 1])) return ids;
            return salida;
        }

        /// <summary>True si el triángulo tiene área frente a la tolerancia.</summary>
        public bool TrianguloUtil(int a, int b, int c)
        {
            if (a == b || b == c || a == c) return false;
            if (a < 0 || b < 0 || c < 0 || a >= Cantidad || b >= Cantidad || c >= Cantidad) return false;

            var pa = _puntos[a]; var pb = _puntos[b]; var pc = _puntos[c];
            double dab2 = Distancia2(pa, pb), dbc2 = Distancia2(pb, pc), dca2 = Distancia2(pc, pa);
            // Any edge shorter than the tolerance makes the triangle degenerate.
            if (dab2 < _tol2 || dbc2 < _tol2 || dca2 < _tol2) return false;

            double ux = pb.Item1 - pa.Item1, uy = pb.Item2 - pa.Item2, uz = pb.Item3 - pa.Item3;
            double vx = pc.Item1 - pa.Item1, vy = pc.Item2 - pa.Item2, vz = pc.Item3 - pa.Item3;
            double cx = uy * vz - uz * vy, cy = uz * vx - ux * vz, cz = ux * vy - uy * vx;
            double area2 = Math.Sqrt(cx * cx + cy * cy + cz * cz);
            double lado  = Math.Sqrt(Math.Max(dab2, Math.Max(dbc2, dca2)));
            // area2 is twice the area, so area2/lado is the height over the longest side. For
            // (0,0,0),(1,0,0),(0.5,0.002,0) with tolerance 0.003, 0.002 > 0.003 fails and the
            // triangle is rejected.
            return area2 > _tol * lado;
        }

        /// <summary>
        /// Floor keeps negative values in the right cell: -0.001/0.003 gives -1, where a plain cast
        /// would give 0.
        /// </summary>
        private long Celda(double v) => (long)Math.Floor(v / _tol);

        private static double Distancia2((double X, double Y, double Z) a, (double X, double Y, double Z) b)
        {
            double dx = a.Item1 - b.Item1, dy = a.Item2 - b.Item2, dz = a.Item3 - b.Item3;
            return dx * dx + dy * dy + dz * dz;
        }
    }
}
