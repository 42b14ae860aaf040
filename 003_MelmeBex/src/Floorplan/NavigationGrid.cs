/*
 * Rasterizes a floor plan into a row-major byte mask aligned with the plan's longest side, then
 * answers placement queries on copies of that mask. The constructor fixes the frame, the cell size
 * and the base mask, where 0 means free, 1 means outside or within Radio of the outline or an
 * island, and 2 means reserved by a column. Callers take a CopyGrid, reserve furniture footprints
 * on it with MarkBand, and query that copy with ReachableCells, HitsMarkedCell, CountMarked and
 * DistanceField. Every method indexes cells as j * Columns + i, so any mask or flag array passed
 * in must come from this same instance and hold Columns * Rows entries.
 */
using System;
using System.Collections.Generic;

namespace Floorplan;

/// <summary>
/// Malla de retícula fina sobre la huella de la planta. Es la base de la distribución
/// "mueble tras mueble". La máscara de ocupación se construye una vez: el contorno, su franja
/// de <see cref="Radio"/> y las islas quedan como obstáculos, y las columnas se marcan como
/// ocupadas. Cada mueble se marca después sobre una copia de esa máscara.
/// Coordenadas locales: centro de la celda (i, j) =
/// origen + Eu·(_u0 + (i+0.5)·Paso) + Ev·(_v0 + (j+0.5)·Paso),
/// con <c>Eu</c> paralelo al lado mayor y <c>Ev</c> su perpendicular.
/// </summary>
public sealed class NavigationGrid
{
    /// <summary>
    /// Clearance in plan units. Cells nearer than this to the outline or an island get 1 in the
    /// base mask, and the constructor also passes it as the pad around each column.
    /// </summary>
    public const double Radio = 0.28;

    public double Paso { get; }

    public int Columns { get; }

    public int Rows { get; }

    public double Angulo { get; }

    /// <summary>
    /// This is the one array every CopyGrid clones, so writing to it directly changes the starting
    /// point of all later copies.
    /// </summary>
    public byte[] Base { get; }

    private readonly Vector2D _origen;

    private readonly Vector2D _eu;

    private readonly Vector2D _ev;

    /// <summary>
    /// Lowest projection of the outline on Eu. Cell column 0 therefore starts at the outline's
    /// extreme in the rotated frame, not at _origen; _v0 does the same for Ev.
    /// </summary>
    private readonly double _u0;

    private readonly double _v0;

    public NavigationGrid(Room2 planta, IEnumerable<OrientedRect> columnas)
    {
        // The longest side wins, and on a tie the first one in Lados is kept. With no sides the
        // frame falls back to the X axis.
        WallSegment? larguero = null;

        foreach (var lado in planta.Lados)
            if (larguero == null || lado.Largo > larguero.Largo) larguero = lado;

        // Eu corre con el lado mayor.
        var dir = larguero?.Dir ?? new Vector2D(1, 0);
        Angulo = Math.Atan2(dir.Y, dir.X);
        _eu = dir;
        _ev = dir.Izquierda;
        // Every coordinate is measured relative to this point, so any fixed point would do. The
        // first outline vertex is used, or zero when the outline is empty.
        _origen = planta.Contorno.Count > 0 ? planta.Contorno[0] : new Vector2D(0, 0);

        var uMin = double.MaxValue;
        var uMax = double.MinValue;
        var vMin = double.MaxValue;
        var vMax = double.MinValue;

        // Bounding box of the outline in the rotated (u, v) frame. It is usually tighter than the
        // world-axis box for a skewed plan.
        foreach (var p in planta.Contorno)
        {
            var d = p - _origen;
            double u = d.Dot(_eu), v = d.Dot(_ev);
            uMin = Math.Min(uMin, u);
            uMax = Math.Max(uMax, u);
            vMin = Math.Min(vMin, v);
            vMax = Math.Max(vMax, v);
        }

        double ancho = uMax - uMin, alto = vMax - vMin;

        // Contorno vacío: rango invertido → malla mínima de 1×1.
        if (uMin > uMax)
        {
            ancho = 0;
            alto = 0;
            uMin = uMax = vMin = vMax = 0;
        }

        // Paso adaptativo: la malla ronda las 10 000 celdas, sin bajar de 5 cm.
        double area = Math.Max(1, ancho * alto);
        // Example: a 20 × 10 extent has area 200, so Paso = sqrt(0.02) ≈ 0.1414, giving 142 × 71 ≈
        // 10 082 cells. A 3 × 2 room would give 0.0245, which is raised to 0.05, so the grid is 60
        // × 40.
        Paso = Math.Max(0.05, Math.Sqrt(area / 10000.0));
        _u0 = uMin;
        _v0 = vMin;
        // Ceiling makes the grid cover the whole extent, so the last column or row may reach past
        // uMax or vMax. Max(1, …) keeps a degenerate outline at one cell.
        Columns = Math.Max(1, (int)Math.Ceiling(ancho / Paso));
        Rows = Math.Max(1, (int)Math.Ceiling(alto / Paso));
        Base = new byte[Columns * Rows];

        for (int fila = 0; fila < Rows; fila++)
        for (int c = 0; c < Columns; c++)
        {
            var p = CellCenter(c, fila);
            // A cell is judged only by its center. It must be inside the outline and at least
            // Radio from it, so a thin room can end up with no free cells at all.
            bool habitable = Geometry2D.ContainsPoint(planta.Contorno, p) && Geometry2D.DistanceToPolygon(planta.Contorno, p) >= Radio;

            // Una isla y su franja de Radio quedan fuera de lo habitable.
            if (habitable)
                foreach (var isla in planta.Islas)
                    if (Geometry2D.ContainsPoint(isla, p) || Geometry2D.DistanceToPolygon(isla, p) < Radio)
                    {
                        habitable = false;
                        break;
                    }

            // Row-major: row fila starts at fila * Columns.
            Base[fila * Columns + c] = (byte)(habitable ? 0 : 1);
        }

        // Las columnas se marcan como ocupadas sobre la máscara base.
        foreach (var columna in columnas)
            MarkBand(Base, columna, Radio);
    }

    /// <summary>
    /// Inverse of TryGetCell. The +0.5 puts the point in the middle of the square that TryGetCell
    /// maps back to (i, j).
    /// </summary>
    public Vector2D CellCenter(int i, int j) => _origen + _eu * (_u0 + (i + 0.5) * Paso) + _ev * (_v0 + (j + 0.5) * Paso);

    private bool TryGetCell(Vector2D p, out int i, out int j)
    {
        var d = p - _origen;
        // Floor maps every point of a cell's square to that cell. Points before the grid give
        // negative indices, which the bounds test reports as false.
        i = (int)Math.Floor((d.Dot(_eu) - _u0) / Paso);
        j = (int)Math.Floor((d.Dot(_ev) - _v0) / Paso);
        return i >= 0 && j >= 0 && i < Columns && j < Rows;
    }

    /// <summary>Copia editable de la máscara base.</summary>
    public byte[] CopyGrid() => (byte[])Base.Clone();

    // Marca como ocupadas (2) las celdas libres cuyo centro cae dentro de la caja inflada en pad.
    public void MarkBand(byte[] mal, OrientedRect caja, double pad)
    {
        // The pad enlarges the footprint before testing cell centers, so a cell is reserved when
        // its center lies within the padded box.
        var box = caja.Inflated(pad);
        CellRange(box, out int iMin, out int iMax, out int jMin, out int jMax);

        for (int j = jMin; j <= jMax; j++)
        {
            for (int i = iMin; i <= iMax; i++)
            {
                // Only free cells change. Cells with 1 keep their value, so outline and island
                // cells stay distinct from reserved ones, and marking the same box twice changes
                // nothing.
                if (mal[j * Columns + i] != 0) continue;
                if (box.Contains(CellCenter(i, j), 0)) mal[j * Columns + i] = 2;
            }
        }
    }

    /// <summary>
    /// Cell index range of the grid-aligned box around the rectangle's corners, clamped to the
    /// grid. For a box fully outside, the range is empty and callers' loops do not run; callers
    /// still test each center against the exact box.
    /// </summary>
    private void CellRange(OrientedRect caja, out int imin, out int imax, out int jmin, out int jmax)
    {
        double uMin = double.MaxValue;
        double uMax = double.MinValue;
        double vMin = double.MaxValue;
        double vMax = double.MinValue;

        foreach (var c in caja.Corners())
        {
            var d = c - _origen;
            var u = d.Dot(_eu);
            var v = d.Dot(_ev);
            uMin = Math.Min(uMin, u);
            uMax = Math.Max(uMax, u);
            vMin = Math.Min(vMin, v);
            vMax = Math.Max(vMax, v);
        }

        imin = Math.Max(0, (int)Math.Floor((uMin - _u0) / Paso));
        imax = Math.Min(Columns - 1, (int)Math.Floor((uMax - _u0) / Paso));
        jmin = Math.Max(0, (int)Math.Floor((vMin - _v0) / Paso));
        jmax = Math.Min(Rows - 1, (int)Math.Floor((vMax - _v0) / Paso));
    }

    /// <summary>
    /// Alcanzabilidad (cuatro vecinos) desde la celda libre más cercana a cada entrada.
    /// Sin entradas se toma como alcanzable la mayor región libre conexa.
    /// </summary>
    public bool[] ReachableCells(byte[] mal, IReadOnlyList<Vector2D> entradas)
    {
        var alcanzable = new bool[mal.Length];
        var cola = new Queue<int>();

        foreach (var p in entradas)
        {
            // Entrances need not fall on a free cell. The nearest free center within 0.35 is used
            // instead.
            int i = NearestFreeCell(mal, p, 0.35);

            // Entrances that map to the same cell seed it once. An entrance with no free cell
            // nearby adds nothing, so the result can be all false.
            if (i >= 0 && !alcanzable[i])
            {
                alcanzable[i] = true;
                cola.Enqueue(i);
            }
        }

        if (entradas.Count == 0)
        {
            // Sin entrada todavía: se usa la mayor región libre.
            var visto = new bool[mal.Length];
            List<int>? mayor = null;

            for (int a = 0; a < mal.Length; a++)
            {
                if (mal[a] != 0 || visto[a]) continue;
                // visto is shared across calls, so each region is flooded once and the scan stays
                // linear in the number of cells.
                var piso = FloodRegion(mal, a, visto);

                // Strict > keeps the earliest region found when two regions have the same size.
                if (mayor == null || piso.Count > mayor.Count) mayor = piso;
            }

            if (mayor != null)
                foreach (var h in mayor) alcanzable[h] = true;

            return alcanzable;
        }

        // Breadth-first spread from the seeds through 4-connected cells. Diagonal gaps do not
        // connect regions.
        while (cola.Count > 0)
        {
            int cur = cola.Dequeue();
            int i = cur % Columns;
            int j = cur / Columns;
            Visitar(i + 1, j);
            Visitar(i - 1, j);
            Visitar(i, j + 1);
            Visitar(i, j - 1);
        }

        return alcanzable;

        void Visitar(int ni, int nj)
        {
            if (ni < 0 || nj < 0 || ni >= Columns || nj >= Rows) return;
            int n = nj * Columns + ni;
            // Only 0 spreads, so cells reserved with 2 block reachability just like walls.
            if (mal[n] != 0 || alcanzable[n]) return;
            alcanzable[n] = true;
            cola.Enqueue(n);
        }
    }

    private List<int> FloodRegion(byte[] mal, int ini, bool[] visto)
    {
        var piso  = new List<int>();
        var cola = new Queue<int>();
        // Cells are marked when enqueued rather than when dequeued, so none is queued or added to
        // the list twice.
        visto[ini] = true;
        cola.Enqueue(ini);

        while (cola.Count > 0)
        {
            int cur = cola.Dequeue();
            piso.Add(cur);
            int i = cur % Columns, j = cur / Columns;
            foreach (var (ni, nj) in new[]
                     { (i+1,j), (i-1,j), (i,j+1), (i,j-1) })
            {
                if (ni < 0 || nj < 0 || ni >= Columns || nj >= Rows) continue;
                int n = nj * Columns + ni;
                if (mal[n] != 0 || visto[n]) continue;
                visto[n] = true;
                cola.Enqueue(n);
            }
        }

        return piso;
    }

    private int NearestFreeCell(byte[] mal, Vector2D p, double r)
    {
        TryGetCell(p, out int a, out int b);
        // Example: with Paso 0.1 and r 0.35, k = 4. A 9 × 9 window is scanned, and only centers
        // within 0.35 qualify.
        int k = (int)Math.Ceiling(r / Paso);
        int mejor = -1;
        double mejorD = double.MaxValue;

        for (int j = b - k; j <= b + k; j++)
        for (int i = a - k; i <= a + k; i++)
        {
            // The window is clipped here rather than by TryGetCell's result, so a point just
            // outside the grid can still find a free cell on its edge.
            if (i < 0 || j < 0 || i >= Columns || j >= Rows || mal[j * Columns + i] != 0) continue;

            double d = Vector2D.Distance(CellCenter(i, j), p);

            // Strict < keeps the first cell scanned, with the lowest j and then the lowest i, when
            // two are equally near.
            if (d <= r && d < mejorD)
            {
                mejorD = d;
                mejor = j * Columns + i;
            }
        }

        return mejor;
    }

    public bool HitsMarkedCell(bool[] alc, OrientedRect caja)
    {
        CellRange(caja, out int imin, out int imax, out int jmin, out int jmax);

        for (int j = jmin; j <= jmax; j++)
        for (int i = imin; i <= imax; i++)
            if (alc[j * Columns + i] && caja.Contains(CellCenter(i, j), 0)) return true;

        return false;
    }

    public int CountMarked(bool[] alc)
    {
        int n = 0;

        foreach (bool c in alc)
            if (c) n++;

        return n;
    }

    /// <summary>
    /// Distancia aproximada, en metros y con ocho vecinos, desde cada celda libre hasta la
    /// celda no libre más cercana.
    /// </summary>
    public double[] DistanceField(byte[] mal)
    {
        double[] dist = new double[mal.Length];
        var cola = new Queue<int>();

        // Every non-free cell, whether 1 or 2, is a zero-distance source.
        for (int i = 0; i < mal.Length; i++)
        {
            if (mal[i] != 0)
            {
                dist[i] = 0;
                cola.Enqueue(i);
            }
            else dist[i] = double.MaxValue;
        }

        // Diagonal moves cost Paso·√2, so distances follow an 8-neighbour chamfer that slightly
        // overestimates true Euclidean distance off the axes and diagonals.
        double diag = Paso * Math.Sqrt(2);

        while (cola.Count > 0)
        {
            int cur = cola.Dequeue();
            int i = cur % Columns;
            int j = cur / Columns;

            for (int dj = -1; dj <= 1; dj++)
            for (int di = -1; di <= 1; di++)
            {
                if (di == 0 && dj == 0) continue;
                int ni = i + di, nj = j + dj;
                if (ni < 0 || nj < 0 || ni >= Columns || nj >= Rows) continue;
                int n = nj * Columns + ni;
                double paso = di != 0 && dj != 0 ? diag : Paso;
                double d = dist[cur] + paso;
                
                // A cell is re-queued whenever its distance improves, so it can be processed more
                // than once. Example: at Paso 0.1, a cell two diagonal steps from a wall ends at
                // about 0.283. With no non-free cells, every entry stays double.MaxValue.
                if (d < dist[n])
                {
                    dist[n] = d;
                    cola.Enqueue(n);
                }
            }
        }

        return dist;
    }
}
