/*
 * Samples a RasterGrid over a zone given in latitude and longitude and produces points in UTM
 * metres. BuildSurface projects the zone, works out the DEM cell size in metres and widens the
 * requested step through FitCellSize when the estimated count exceeds the limit. It then either
 * keeps native DEM cells inside the zone (step ≤ 0) or samples a UTM-aligned grid with the chosen
 * sampler. Finally it walks each zone edge, adding evenly spaced boundary samples.
 */
using System.Collections.Generic;
using System.Linq;
using Addin.BrickPlacement;
using App.Resources;

namespace Finishes
{
    /// <summary>
    /// Puntos muestreados del DEM sobre una zona, en coordenadas UTM.
    /// </summary>
    public sealed class InterpolatedSurface
    {
        public List<Vertex3D> Puntos { get; } = new List<Vertex3D>();

        /// <summary>
        /// Los contornos de la zona proyectada, como la lista de sus vértices en orden.
        /// </summary>
        public List<List<(double X, double Y)>> Contornos { get; } = new List<List<(double, double)>>();

        /// <summary>Índices en <see cref="Puntos"/>, de a tres por triángulo.</summary>
        public List<int> Triangulos { get; set; } = new List<int>();

        /// <summary>Paso efectivo en m.</summary>
        public double PasoM { get; set; }

        /// <summary>Paso del DEM en m.</summary>
        public double PasoDemM { get; set; }

        /// <summary>Puntos que caen exactos en una celda del DEM de origen.</summary>
        public int Nativos { get; set; }

        /// <summary>Puntos interpolados entre celdas.</summary>
        public int Interpolados { get; set; }

        public int Repetidos { get; set; }

        public int Recortados { get; set; }

        /// <summary>Área de la zona en m² (proyectada).</summary>
        public double AreaM2 { get; set; }

        /// <summary>
        /// Both values are 0 for an empty surface and are recomputed over all points on every read.
        /// </summary>
        public double MinZ => Puntos.Count == 0 ? 0 : Puntos.Min(p => p.Z);
        public double MaxZ => Puntos.Count == 0 ? 0 : Puntos.Max(p => p.Z);
    }

    /// <summary>
    /// Muestrea el DEM sobre una zona: puntos de una grilla dentro de la zona más puntos a lo largo de su contorno,
    /// todos por interpolación sobre el DEM.
    /// </summary>
    public static class SurfaceBuilder
    {
        /// <summary>Máximo de puntos por defecto.</summary>
        public const int MaxPuntos = 15000;

        /// <summary>Margen al borde de la zona, como fracción del paso.</summary>
        private const double MargenBorde = 0.35;

        /// <summary>Paso del DEM en m, en la latitud de su fila central.</summary>
        public static double CellSizeFor(RasterGrid dem)
        {
            // Takes the middle row's latitude as representative and returns the smaller of the
            // north–south and east–west cell extents.
            var lat = dem.LatitudeOfRow(dem.Filas / 2);
            return System.Math.Min(dem.PasoLat * UtmProjection.MetersPerDegreeLatitude(lat), dem.PasoLng * UtmProjection.MetersPerDegreeLongitude(lat));
        }

        /// <summary>La zona, dada en (lat, lng), proyectada a UTM.</summary>
        public static Polygon2D ProjectZone(System.Collections.Generic.IReadOnlyList<(double Lat, double Lng)> zona, UtmZone sistema)
        {
            var xs = new List<double>(zona.Count);
            var ys = new List<double>(zona.Count);
            foreach (var (lat, lng) in zona)
            {
                var (x, y) = UtmProjection.ToUtm(lat, lng, sistema);
                xs.Add(x);
                ys.Add(y);
            }

            return new Polygon2D(xs, ys);
        }

        /// <summary>Cantidad aproximada de puntos (a <paramref name="pasoM"/>) dentro de la zona: área/paso² + 0.65·perímetro/paso + vértices.</summary>
        public static int EstimateCellCount(Polygon2D zona, double pasoM, double pasoDemM)
        {
            // A step of 0 or less falls back to the DEM size. For example, 1 000 000 m², a 4000 m
            // perimeter, 4 vertices and a 10 m step give 10000 + 260 + 4 = 10264. The minimum with
            // int.MaxValue before the cast prevents overflow.
            var paso = pasoM > 0 ? pasoM : pasoDemM;
            if (paso <= 0 || !zona.Valido)
            {
                return 0;
            }

            return (int)System.Math.Min(int.MaxValue, zona.Area / (paso * paso) + 0.65 * zona.Perimetro / paso + zona.Cantidad);
        }

        /// <summary>Paso que deja la cantidad de puntos cerca de <paramref name="maxPuntos"/>: <paramref name="pasoM"/> si cabe, si no uno mayor redondeado hacia arriba a 0.1 m.</summary>
        public static double FitCellSize(Polygon2D zona, double pasoM, double pasoDemM, out int cantidad, int maxPuntos = 15000)
        {
            cantidad = EstimateCellCount(zona, pasoM, pasoDemM);
            // When the count already fits, pasoM comes back unchanged, even 0, which BuildSurface
            // reads as native cells.
            if (cantidad <= maxPuntos)
            {
                return pasoM;
            }

            var paso0 = pasoM > 0 ? pasoM : pasoDemM;
            // The count scales with 1/step², so the step grows by the square root of the overshoot
            // plus 5 %, then rounds up to 0.1 m. For example, 60000 points at 5 m against 15000
            // gives 5·2·1.05 = 10.5 m.
            var nuevoPaso = System.Math.Ceiling(paso0 * System.Math.Sqrt(cantidad / (double)maxPuntos) * 1.05 * 10) / 10;
            cantidad = EstimateCellCount(zona, nuevoPaso, pasoDemM);
            return nuevoPaso;
        }

        public static double CellStepDegrees(double latitud, int divisiones)
            => System.Math.Min(UtmProjection.MetersPerDegreeLatitude(latitud) / 3600.0, UtmProjection.MetersPerDegreeLongitude(latitud) / divisiones);

        /// <summary>Muestrea el DEM sobre la zona al paso pedido.</summary>
        public static InterpolatedSurface BuildSurface(RasterGrid dem, System.Collections.Generic.IReadOnlyList<(double Lat, double Lng)> zona, UtmZone sistema, double pasoM, bool bicubica, int maxPuntos = 15000)
        {
            var zonaP = ProjectZone(zona, sistema);
            if (!zonaP.Valido)
            {
                throw new System.InvalidOperationException(StringTable.GetCachedString5978());
            }

            var pasoDem = CellSizeFor(dem);
            var h = FitCellSize(zonaP, pasoM, pasoDem, out _, maxPuntos);
            // Even in bicubic mode, points near DEM edges or holes come out bilinear through
            // CubicSampleAt's fallback.
            var muestrear = bicubica ? new System.Func<double, double, double>(dem.CubicSampleAt) : dem.SampleAt;
            var salida = new InterpolatedSurface { PasoM = h > 0 ? h : pasoDem, PasoDemM = pasoDem, AreaM2 = zonaP.Area };
            // Interior points within 0.35 of a step of the zone edge are dropped, keeping them off
            // the boundary samples added in (b). With a 10 m step that band is 3.5 m wide.
            var margen = MargenBorde * salida.PasoM;

            // (a) Puntos de la grilla dentro de la zona.
            if (h <= 0)
            {
                // Paso 0: las celdas del DEM tal cual.
                for (var fila = 0; fila < dem.Filas; fila++)
                {
                    for (var columna = 0; columna < dem.Columnas; columna++)
                    {
                        var z = dem.ValueAt(fila, columna);
                        // Holes are skipped, so FillMissingValues must run first for those cells
                        // to appear.
                        if (double.IsNaN(z))
                        {
                            continue;
                        }

                        var (x, y) = UtmProjection.ToUtm(dem.LatitudeOfRow(fila), dem.LongitudeOfColumn(columna), sistema);
                        if (!DentroDeZona(zonaP, x, y, margen))
                        {
                            continue;
                        }

                        salida.Puntos.Add(new Vertex3D(x, y, z));
                        salida.Nativos++;
                    }
                }
            }
            else
            {
                // Nodes sit on whole multiples of h in UTM, not relative to the zone corner.
                // Ceiling and floor pick the first and last multiples inside the bounding box, so
                // MinX 1003 with h = 10 starts at 1010.
                var minX = (long)System.Math.Ceiling(zonaP.MinX / h);
                var maxX = (long)System.Math.Floor(zonaP.MaxX / h);
                var minY = (long)System.Math.Ceiling(zonaP.MinY / h);
                var maxY = (long)System.Math.Floor(zonaP.MaxY / h);
                for (var i = minX; i <= maxX; i++)
                {
                    for (var j = minY; j <= maxY; j++)
                    {
                        var x = i * h;
                        var y = j * h;
                        if (!DentroDeZona(zonaP, x, y, margen))
                        {
                            continue;
                        }

                        var (lat, lng) = UtmProjection.FromUtm(x, y, sistema);
                        var z = muestrear(lat, lng);
                        if (double.IsNaN(z))
                        {
                            continue;
                        }

                        salida.Puntos.Add(new Vertex3D(x, y, z));
                        salida.Interpolados++;
                    }
                }
            }

            // (b) Puntos sobre los contornos, un punto cada PasoM de arco a lo largo de cada segmento.
            var contorno = new List<(double, double)>();
            for (var i = 0; i < zonaP.Cantidad; i++)
            {
                var ax = zonaP.GetVertexX(i);
                var ay = zonaP.GetVertexY(i);
                var bx = zonaP.GetVertexX((i + 1) % zonaP.Cantidad);
                var by = zonaP.GetVertexY((i + 1) % zonaP.Cantidad);
                var largo = System.Math.Sqrt(((bx - ax) * (bx - ax)) + ((by - ay) * (by - ay)));
                // The 1e-9 stops an exact multiple from adding a step: a 30 m edge at 10 m gets
                // samples at t = 0, 1/3 and 2/3. The end vertex is sampled as the next edge's k =
                // 0 point, and a very short edge still gets its start sample.
                var pasos = System.Math.Max(1, (int)System.Math.Ceiling((largo / salida.PasoM) - 1e-9));
                // Every vertex enters the contour, even when its elevation sample is NaN and it is
                // left out of Puntos.
                contorno.Add((ax, ay));
                for (var k = 0; k < pasos; k++)
                {
                    var t = k / (double)pasos;
                    var x = ax + ((bx - ax) * t);
                    var y = ay + ((by - ay) * t);
                    var (lat, lng) = UtmProjection.FromUtm(x, y, sistema);
                    var z = muestrear(lat, lng);
                    if (double.IsNaN(z))
                    {
                        continue;
                    }

                    salida.Puntos.Add(new Vertex3D(x, y, z));
                    salida.Interpolados++;
                }
            }

            // All edges share one list, so each call adds a single ring.
            salida.Contornos.Add(contorno);

            return salida;
        }

        private static bool DentroDeZona(Polygon2D zona, double x, double y, double margen)
            => x >= zona.MinX && x <= zona.MaxX && y >= zona.MinY && y <= zona.MaxY
                && zona.ContainsPoint(x, y) && zona.DistanceToBoundary(x, y, out _, out _) >= margen;
    }
}
