/*
 * Estimates ground elevation at a plan position by inverse-distance weighting of the four nearest
 * control points. Create copies the points into flat arrays and buckets them into square cells
 * sized for about two points each. Interpolate scans square rings of cells outward from the query
 * cell and keeps the four closest points seen. It stops once no farther ring can hold a closer
 * point. With no points, every query returns the fallback.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ContractDocuments;

/// <summary>
/// Interpolador IDW sobre una nube de puntos 3D, indexada en una rejilla de celdas que da
/// consultas cercanas a O(1).
/// La búsqueda evalúa sólo los puntos de las celdas circundantes a la consulta y expande el anillo
/// de búsqueda las celdas que sea necesario hasta acumular los cuatro vecinos mas cercanos o
/// confirmar que cualquier punto aun no visitado es mas lejano que el cuarto mejor actual.
/// </summary>
public sealed class InverseDistanceInterpolator
{
    /// <summary>
    /// Interpolate keeps the neighbours in four fixed local slots, so this value and those slots
    /// must change together.
    /// </summary>
    private const int VecinosIDW = 4;
    private const double PuntosPorCeldaObjetivo = 2.0;

    private readonly double[] _x, _y, _z;
    private readonly Dictionary<long, int[]> _celdas;
    private readonly double _ladoCelda;
    private readonly double _fallback;
    /// <summary>
    /// These are the cell index bounds of the data's bounding box, and ring scans are clamped to
    /// them.
    /// </summary>
    private readonly int _origenCx, _origenCy, _maxCx, _maxCy;

    private InverseDistanceInterpolator(double[] x, double[] y, double[] z, Dictionary<long, int[]> celdas,
        double ladoCelda, double fallback, int origenCx, int origenCy, int maxCx, int maxCy)
    {
        _x = x; _y = y; _z = z;
        _celdas = celdas; _ladoCelda = ladoCelda; _fallback = fallback;
        _origenCx = origenCx; _origenCy = origenCy; _maxCx = maxCx; _maxCy = maxCy;
    }

    /// <summary>Cantidad de puntos de control indexados.</summary>
    public int Cantidad => _x.Length;

    /// <summary>
    /// Construye el interpolador a partir de los puntos de control.
    /// </summary>
    /// <param name="m">Puntos de control.</param>
    /// <param name="fallback">Valor a devolver cuando la consulta cae fuera del área cubierta.</param>
    public static InverseDistanceInterpolator Create(IList<XYZ> m, double fallback)
    {
        int n = m?.Count ?? 0;
        if (n == 0)
            return new InverseDistanceInterpolator(Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>(),
                new Dictionary<long, int[]>(), 1.0, fallback, 0, 0, 0, 0);

        double[] x = new double[n];
        double[] y = new double[n];
        double[] z = new double[n];

        double minX = double.MaxValue, maxX = double.MinValue;
        double minY = double.MaxValue, maxY = double.MinValue;
        for (int i = 0; i < n; i++)
        {
            XYZ p = m![i];
            x[i] = p.X; y[i] = p.Y; z[i] = p.Z;
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }

        // The area is floored at one square foot so that collinear or coincident points cannot
        // produce a zero cell side.
        double areaXy = Math.Max((maxX - minX) * (maxY - minY), 1.0);
        // The side is sqrt(area × 2 / n), which gives about two points per cell. Example: 100
        // points over a 100 × 50 ft box give sqrt(5000 × 2 / 100) = 10 ft. The 0.01 floor bounds
        // the side for very dense clouds.
        double ladoCelda = Math.Max(
            Math.Sqrt(areaXy * PuntosPorCeldaObjetivo / n), 0.01);

        Dictionary<long, List<int>> temporal = new(n);
        for (int i = 0; i < n; i++)
        {
            long clave = ClaveCelda(AlEntero(x[i], ladoCelda), AlEntero(y[i], ladoCelda));
            if (!temporal.TryGetValue(clave, out List<int>? lista))
            {
                lista = new List<int>(4);
                temporal[clave] = lista;
            }
            lista.Add(i);
        }

        Dictionary<long, int[]> celdas = new(temporal.Count);
        foreach (KeyValuePair<long, List<int>> par in temporal)
            celdas[par.Key] = par.Value.ToArray();

        return new InverseDistanceInterpolator(x, y, z, celdas, ladoCelda, fallback,
            AlEntero(minX, ladoCelda), AlEntero(minY, ladoCelda),
            AlEntero(maxX, ladoCelda), AlEntero(maxY, ladoCelda));
    }

    /// Interpola la cota de una posición en coordenadas internas de Revit (pies).
    public double Interpolate(double x, double y)
    {
        if (_x.Length == 0) return _fallback;

        // Top-4 (distancia², cota) en variables locales para evitar arrays y estado mutable.
        double d0 = double.MaxValue, d1 = double.MaxValue, d2 = double.MaxValue, d3 = double.MaxValue;
        double z0 = 0, z1 = 0, z2 = 0, z3 = 0;
        int n = 0;

        int cxc = AlEntero(x, _ladoCelda);
        int cyc = AlEntero(y, _ladoCelda);

        // kMin is the cell distance from the query cell to the data box, and hasta is the distance
        // to its farthest corner. Rings before kMin are therefore empty, and rings up to hasta
        // cover every point.
        int kMin = Math.Max(Distancia(cxc, _origenCx, _maxCx), Distancia(cyc, _origenCy, _maxCy));
        int hasta = Math.Max(
            Math.Max(Math.Abs(cxc - _origenCx), Math.Abs(cxc - _maxCx)),
            Math.Max(Math.Abs(cyc - _origenCy), Math.Abs(cyc - _maxCy)));

        for (int k = kMin; k <= hasta; k++)
        {
            // With four neighbours held, any cell in ring k is at least (k − 1) sides away, so
            // once that squared distance reaches the fourth-best d3, later rings cannot help.
            // Example: side 10 and k = 3 give 20 ft, so the scan stops when d3 ≤ 400.
            if (n >= VecinosIDW)
            {
                double anilloMinimo = (k - 1) * _ladoCelda;
                if (anilloMinimo > 0 && anilloMinimo * anilloMinimo >= d3) break;
            }

            int x0 = Math.Max(-k, _origenCx - cxc);
            int x1 = Math.Min(k, _maxCx - cxc);
            int y0 = Math.Max(-k, _origenCy - cyc);
            int y1 = Math.Min(k, _maxCy - cyc);

            for (int dx = x0; dx <= x1; dx++)
            {
                bool anilloExterno = (dx == -k || dx == k);
                for (int dy = y0; dy <= y1; dy++)
                {
                    // Only the ring's border cells are new; the inner cells belong to smaller
                    // rings.
                    if (!anilloExterno && dy != -k && dy != k) continue;
                    if (!_celdas.TryGetValue(ClaveCelda(cxc + dx, cyc + dy), out int[]? indices)) continue;

                    foreach (int i in indices)
                    {
                        double ddx = _x[i] - x;
                        double ddy = _y[i] - y;
                        double d2xy = ddx * ddx + ddy * ddy;
                        // d3 starts at MaxValue, so points are accepted freely until four are
                        // held.
                        if (d2xy >= d3) continue;

                        double zp = _z[i];
                        // This keeps d0 ≤ d1 ≤ d2 ≤ d3 sorted, shifting farther entries down and
                        // dropping the old fourth.
                        if (d2xy < d0)
                        {
                            d3 = d2; z3 = z2;
                            d2 = d1; z2 = z1;
                            d1 = d0; z1 = z0;
                            d0 = d2xy; z0 = zp;
                        }
                        else if (d2xy < d1)
                        {
                            d3 = d2; z3 = z2;
                            d2 = d1; z2 = z1;
                            d1 = d2xy; z1 = zp;
                        }
                        else if (d2xy < d2)
                        {
                            d3 = d2; z3 = z2;
                            d2 = d2xy; z2 = zp;
                        }
                        else
                        {
                            d3 = d2xy; z3 = zp;
                        }
                        if (n < VecinosIDW) n++;
                    }
                }
            }
        }

        if (n == 0) return _fallback;
        // A nearest point within 0.01 ft in plan (squared distance 1e-4) is treated as coincident,
        // and its elevation is returned directly.
        if (d0 <= 1e-4) return z0;

        double suma = 0, acum = 0;
        AcumularIDW(in d0, z0, ref suma, ref acum);
        if (n > 1) AcumularIDW(in d1, z1, ref suma, ref acum);
        if (n > 2) AcumularIDW(in d2, z2, ref suma, ref acum);
        if (n > 3) AcumularIDW(in d3, z3, ref suma, ref acum);
        return acum / suma;
    }

    private static void AcumularIDW(in double d2xy, double zPunto, ref double suma, ref double acum)
    {
        // The weight 1/(d² + 0.001) is power-2 IDW kept bounded near zero distance. Example:
        // squared distances 1 and 4 with elevations 10 and 20 weigh about 0.999 and 0.25, giving
        // (9.99 + 5.0) / 1.249 ≈ 12.0.
        double peso = 1.0 / (d2xy + 1e-3);
        suma += peso;
        acum += peso * zPunto;
    }

    private static int Distancia(int celda, int minimo, int maximo) => celda < minimo ? minimo - celda : (celda > maximo ? celda - maximo : 0);
    private static int AlEntero(double v, double lado) => (int)Math.Floor(v / lado);
    /// <summary>
    /// Cell x fills the high 32 bits and cell y, cast to unsigned, fills the low 32 bits, so a
    /// negative y does not spill into x.
    /// </summary>
    private static long ClaveCelda(int cx, int cy) => ((long)cx << 32) ^ (uint)cy;
}
