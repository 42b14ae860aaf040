/*
 * Holds an elevation grid whose rows run from north to south and answers elevation queries at any
 * latitude and longitude. SampleAt turns a position into a fractional row and column and blends
 * the four surrounding cells. When some of those cells are NaN holes, it falls back to a weighted
 * mean of the valid ones. CubicSampleAt uses a 4×4 window and falls back to SampleAt near the
 * edges or at holes. FillMissingValues rewrites holes in the Z array in place, so calling it
 * before sampling lets both samplers blend full windows.
 */
using System;
using System.Collections.Generic;

namespace Finishes
{
    /// <summary>
    /// Grilla de elevaciones (DEM) en WGS84, con la fila 0 en el borde norte.
    /// </summary>
    public sealed class RasterGrid
    {
        /// <summary>
        /// The array is stored by reference, so FillMissingValues writes into the caller's array. Z
        /// must hold filas × columnas values row by row, and SampleAt needs at least two rows and
        /// two columns.
        /// </summary>
        public RasterGrid(double latNorte, double lngOeste, double pasoLat, double pasoLng, int filas, int columnas, float[] z)
        {
            LatNorte = latNorte;
            LngOeste = lngOeste;
            PasoLat = pasoLat;
            PasoLng = pasoLng;
            Filas = filas;
            Columnas = columnas;
            Z = z;
        }

        /// <summary>Latitud (WGS84) de la fila 0 — del borde norte.</summary>
        public double LatNorte { get; }

        /// <summary>Longitud (WGS84) de la columna 0 — del borde oeste.</summary>
        public double LngOeste { get; }

        /// <summary>Paso en latitud, deg/fila (positivo, el norte está arriba).</summary>
        public double PasoLat { get; }

        /// <summary>Paso en longitud, deg/columna.</summary>
        public double PasoLng { get; }

        /// <summary>Número de filas de la grilla.</summary>
        public int Filas { get; }

        /// <summary>Número de columnas de la grilla.</summary>
        public int Columnas { get; }

        /// <summary>Elevación de cada celda — fila por fila del norte al sur, NaN en los huecos sin reparar.</summary>
        public float[] Z { get; }

        /// <summary>Latitud de la fila <paramref name="fila"/>.</summary>
        public double LatitudeOfRow(int fila) => LatNorte - fila * PasoLat;

        /// <summary>Longitud de la columna <paramref name="columna"/>.</summary>
        public double LongitudeOfColumn(int columna) => LngOeste + columna * PasoLng;

        /// <summary>Elevación de la celda (<paramref name="fila"/>, <paramref name="columna"/>).</summary>
        public double ValueAt(int fila, int columna) => Z[fila * Columnas + columna];

        /// <summary>
        /// Elevación en (<paramref name="lat"/>, <paramref name="lng"/>) por interpolación bilineal, con la celda acotada
        /// a la grilla; si alguna de las cuatro celdas vecinas es un hueco, promedio ponderado de las válidas
        /// (<see cref="double.NaN"/> si no hay ninguna).
        /// </summary>
        public double SampleAt(double lat, double lng)
        {
            // The row index grows southward because PasoLat is positive and row 0 is the north
            // edge. A point 3.4 steps south of LatNorte gives fila 3.4, so f0 = 3 and tf = 0.4.
            var fila = (LatNorte - lat) / PasoLat;
            var columna = (lng - LngOeste) / PasoLng;
            // Clamping the base cell to Filas − 2 and Columnas − 2 keeps f0 + 1 and c0 + 1 inside
            // the grid. With tf and tc also clamped to [0, 1], a point outside the grid gets the
            // nearest edge value instead of an extrapolation.
            var f0 = Clamp((int)Math.Floor(fila), 0, Filas - 2);
            var c0 = Clamp((int)Math.Floor(columna), 0, Columnas - 2);
            var tf = Clamp01(fila - f0);
            var tc = Clamp01(columna - c0);
            var z11 = ValueAt(f0, c0);
            var z12 = ValueAt(f0, c0 + 1);
            var z21 = ValueAt(f0 + 1, c0);
            var z22 = ValueAt(f0 + 1, c0 + 1);
            // The plain blend is used only when all four corners are valid, since one NaN would
            // make the whole result NaN.
            return !double.IsNaN(z11) && !double.IsNaN(z12) && !double.IsNaN(z21) && !double.IsNaN(z22)
                ? (z11 * (1 - tc) + z12 * tc) * (1 - tf) + (z21 * (1 - tc) + z22 * tc) * tf
                : WeightedMean(new[] { (z11, (1 - tf) * (1 - tc)), (z12, (1 - tf) * tc), (z21, tf * (1 - tc)), (z22, tf * tc) });
        }

        /// <summary>
        /// Elevación en (<paramref name="lat"/>, <paramref name="lng"/>) por interpolación bicúbica (una ventana de 4×4
        /// celdas). Si la ventana sale de la grilla o cualquiera de las 16 celdas es un hueco, devuelve la bilineal.
        /// </summary>
        public double CubicSampleAt(double lat, double lng)
        {
            var fila = (LatNorte - lat) / PasoLat;
            var columna = (lng - LngOeste) / PasoLng;
            var f0 = (int)Math.Floor(fila);
            var c0 = (int)Math.Floor(columna);
            // The window spans rows f0 − 1 to f0 + 2. This check therefore excludes a one-cell
            // band along the north and west edges and a two-cell band along the south and east
            // edges.
            if (!(f0 >= 1 && c0 >= 1 && f0 + 2 < Filas && c0 + 2 < Columnas))
            {
                return SampleAt(lat, lng);
            }

            var tf = fila - f0;
            var tc = columna - c0;
            double nucleoZ = 0;
            for (var i = -1; i <= 2; i++)
            {
                // The kernel is separable: each row's horizontal sum is weighted by the vertical
                // kernel value. At a node (tf = tc = 0) the weights for offsets −1, 0, 1, 2 are 0,
                // 1, 0, 0, so the result equals the cell value exactly.
                var nucleoFila = CubicKernel(i - tf);
                double sumaFila = 0;
                for (var j = -1; j <= 2; j++)
                {
                    var z = ValueAt(f0 + i, c0 + j);
                    if (double.IsNaN(z))
                    {
                        return SampleAt(lat, lng);
                    }

                    sumaFila += CubicKernel(j - tc) * z;
                }

                nucleoZ += nucleoFila * sumaFila;
            }

            return nucleoZ;
        }

        /// <summary>
        /// Rellena los huecos (NaN) con la media de sus vecinos válidos de las ocho direcciones, en hasta 64 pasadas.
        /// Devuelve cuántas celdas se rellenaron en total.
        /// </summary>
        public int FillMissingValues()
        {
            // Each pass collects its fills and applies them only after the scan. A hole is
            // therefore averaged only from cells that were valid when the pass began, the result
            // does not depend on scan order, and each pass grows the filled region by one ring of
            // cells.
            var total = 0;
            // Cells more than 64 cells away, counted in the eight-direction sense, from every
            // valid cell stay NaN.
            const int pasadas = 64;
            for (var pasada = 0; pasada < pasadas; pasada++)
            {
                var cambios = new List<(int, float)>();
                for (var fila = 0; fila < Filas; fila++)
                {
                    for (var columna = 0; columna < Columnas; columna++)
                    {
                        if (!float.IsNaN(Z[fila * Columnas + columna]))
                        {
                            continue;
                        }

                        double suma = 0;
                        var n = 0;
                        for (var di = -1; di <= 1; di++)
                        {
                            for (var dj = -1; dj <= 1; dj++)
                            {
                                var i = fila + di;
                                var j = columna + dj;
                                if (i < 0 || j < 0 || i >= Filas || j >= Columnas)
                                {
                                    continue;
                                }

                                var v = Z[i * Columnas + j];
                                if (float.IsNaN(v))
                                {
                                    continue;
                                }

                                suma += v;
                                n++;
                            }
                        }

                        if (n > 0)
                        {
                            cambios.Add((fila * Columnas + columna, (float)(suma / n)));
                        }
                    }
                }

                // The loop stops early when no holes remain or no remaining hole has a valid
                // neighbour. An all-NaN grid returns 0.
                if (cambios.Count == 0)
                {
                    break;
                }

                foreach (var (celda, z) in cambios)
                {
                    Z[celda] = z;
                }

                total += cambios.Count;
            }

            return total;
        }

        /// <summary>Núcleo cúbico de Keys (a = −0.5) — el de la interpolación bicúbica.</summary>
        private static double CubicKernel(double t)
        {
            // The kernel is symmetric and zero for |t| ≥ 2. For example, t = 0.5 gives (0.75 −
            // 2.5)·0.25 + 1 = 0.5625, and t = 1.5 gives ((−0.75 + 2.5)·1.5 − 4)·1.5 + 2 = −0.0625.
            t = Math.Abs(t);
            if (t <= 1)
            {
                return (1.5 * t - 2.5) * t * t + 1;
            }

            return t < 2 ? ((-0.5 * t + 2.5) * t - 4) * t + 2 : 0;
        }

        /// <summary>Promedio de las Z válidas ponderado por su peso; si todos los pesos son 0, el de la primera válida; si no hay ninguna, NaN.</summary>
        private static double WeightedMean(IReadOnlyList<(double Z, double Peso)> pares)
        {
            double suma = 0;
            double pesoTotal = 0;
            foreach (var (z, peso) in pares)
            {
                if (double.IsNaN(z))
                {
                    continue;
                }

                suma += z * peso;
                pesoTotal += peso;
            }

            // The total weight is near zero when every valid cell carries zero weight. With tf =
            // tc = 0 and z11 a hole, z12, z21 and z22 all have weight 0, so the loop below returns
            // z12, the first valid value.
            if (pesoTotal > 1e-12)
            {
                return suma / pesoTotal;
            }

            foreach (var (z, _) in pares)
            {
                if (!double.IsNaN(z))
                {
                    return z;
                }
            }

            return double.NaN;
        }

        private static int Clamp(int valor, int min, int max) => valor < min ? min : valor > max ? max : valor;
        private static double Clamp01(double valor) => valor < 0 ? 0 : valor > 1 ? 1 : valor;
    }
}
