/*
 * Runs the earthwork simulation in two passes. First every platform takes the soil's cut and fill
 * slopes and widening; a slope model over the natural terrain is meshed into the graded surface
 * and compared with the terrain for grading volumes and platform area. Then each structure
 * footprint becomes a cut-only trench at its floor level, widened by the clearance, and is kept
 * only if the graded ground around it rises above that floor. The kept trenches are meshed and
 * measured against the graded surface, so grading must run before the trenches are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Addin.BrickPlacement
{
    // Simulador: nivela las explanaciones de las plataformas y calcula los volúmenes.
    public static class EarthworkCalculator
    {
        public static EarthworkResult BuildEarthworks(TriangleMesh2 terrain, IList<Platform> platforms, IList<StructureSite> sites, ViewTemplateDefaults.SoilParameters soil, ContourSettings opciones = null, bool refine = false)
        {
            ContourSettings settings;
            EarthworkResult result;
            double highestGround;

            settings = opciones ?? new ContourSettings();
            result = new EarthworkResult();
            result.Natural = terrain;
            result.EspesorBase = soil.BaseGranular;

            // The caller's platform objects are changed in place: any slope, Corta, Rellena or
            // Holgura they held is overwritten.
            foreach (Platform platform in platforms)
            {
                platform.TaludCorte = soil.TaludCorte;
                platform.TaludRelleno = soil.TaludRelleno;
                platform.Corta = true;
                platform.Rellena = true;
                platform.Holgura = Math.Max(0.0, soil.AmpliacionPlataforma);
            }

            SlopeCalculator slopes = new SlopeCalculator(terrain.InterpolateZ, terrain.MinZ, terrain.MaxZ, platforms);
            // The test uses slopes.Plataformas, not the input list; when it is empty the terrain
            // serves as the graded surface and grading volumes and area keep their defaults.
            if (slopes.Plataformas.Count > 0)
            {
                result.PuntosNivelado = ContourGenerator.GenerateContourPoints(terrain, slopes, settings);
                result.Nivelado = TerrainMesher.BuildMesh(terrain, result.PuntosNivelado, slopes.GetHeight, 0.02); // malla del algoritmo, grano 0.02 m (mm de detalle en curva)
                result.Explanacion = TriangleVolumeCalculator.ComputeRefinedVolumes(terrain, result.Nivelado, refine);
                result.AreaPlataformas = ComputePlatformArea(slopes.Plataformas, terrain);
            }
            else
            {
                result.Nivelado = terrain;
                // Without grading, the control points are the terrain vertices in index order.
                result.PuntosNivelado = Enumerable.Range(0, terrain.CantidadVertices).Select(terrain.VertexAt).ToList();
            }

            foreach (StructureSite site in sites)
            {
                if (site.Huella.Count == 0)
                {
                    continue;
                }

                var trench = new Platform();
                trench.Nombre = site.Nombre;
                trench.Origen = site.Origen;
                // Trench floor is CotaFondo minus Solado unless the name passes HasKeyword: 100.0
                // with Solado 0.1 gives 99.9.
                trench.Elevation = site.CotaFondo - (EarthworkCalculator.HasKeyword(site.Nombre) ? 0.0 : soil.Solado);
                trench.Corta = true;
                trench.Rellena = false;
                double clearance = Math.Max(0.0, soil.Sobreancho);
                // OffsetPolygon returns null for a collapsed offset, and BuildPolygon returns null
                // for that or for an outline with arcs.
                var offsetOutlines = site.Huella.Select(outline => OutlineBuilder.BuildPolygon(OutlineBuilder.OffsetPolygon(outline, clearance, true))).ToList();
                // All or nothing: if any outline fails, the original footprints are kept and the
                // clearance moves into Holgura, which MaxHeightAlongContours reads to sample the
                // widened line.
                if (offsetOutlines.All(outline => outline != null))
                {
                    trench.Contornos.AddRange(offsetOutlines);
                }
                else
                {
                    trench.Contornos.AddRange(site.Huella);
                    trench.Holgura = clearance;
                }

                highestGround = MaxHeightAlongContours(result.Nivelado, trench);
                // Also skipped when no sample hit the surface; the 0.0001 m margin stops ground
                // that merely touches the floor from making a trench.
                if (double.IsNaN(highestGround) || highestGround <= trench.Elevation + 0.0001)
                {
                    // Estructura enterrada: su huella queda bajo el terreno nivelado, no hay nada que excavar.
                    continue;
                }

                // Depth runs from the highest ground sample: with ProfundidadVertical 1.5 and a
                // floor at 99.9, ground at 101.2 (1.3 m) keeps a vertical wall, while ground at
                // 101.6 (1.7 m) takes TaludZanja.
                trench.TaludCorte = highestGround - trench.Elevation <= soil.ProfundidadVertical ? 0.0 : Math.Max(0.0, soil.TaludZanja);
                result.Zanjas.Add(trench);
            }

            if (result.Zanjas.Count > 0)
            {
                // La excavación se nivela contra el suelo ya explanado: así las zanjas obtienen
                // un modelo propio y no heredan la altura de las masas de explanación.
                TriangleMesh2 graded = result.Nivelado;
                var trenchSlopes = new SlopeCalculator(graded.InterpolateZ, graded.MinZ, graded.MaxZ, result.Zanjas);
                // Only these members are copied, with PasoBordeZanjas as the edge step; any other
                // member keeps its value from a new ContourSettings.
                var trenchSettings = new ContourSettings
                {
                    PasoBorde = settings.PasoBordeZanjas,
                    Arista = settings.Arista,
                    MargenContorno = settings.MargenContorno,
                    PasoAbanicoGrados = settings.PasoAbanicoGrados,
                    SeparacionMinima = settings.SeparacionMinima,
                    Anillos = settings.Anillos
                };
                result.Excavado = TerrainMesher.BuildMesh(graded, ContourGenerator.GenerateContourPoints(graded, trenchSlopes, trenchSettings), trenchSlopes.GetHeight, 0.02);
                result.Excavacion = TriangleVolumeCalculator.ComputeRefinedVolumes(graded, result.Excavado, refine);
            }

            return result;
        }

        /// <summary>
        /// Case-insensitive substring test against a string-table entry; null text is treated as
        /// empty.
        /// </summary>
        public static bool HasKeyword(string text)
        {
            return (text ?? string.Empty).IndexOf(global::App.Resources.StringTable.GetString4927(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Walks every contour edge in steps of at most 0.25 m and returns the highest non-NaN
        /// height, or NaN when none is found. Each sample is read twice: shifted by Holgura along
        /// the edge's right-hand normal, and on the edge itself; with Holgura 0 both reads
        /// coincide. A 1.1 m edge gets ceil(4.4) = 5 intervals, so 6 samples 0.22 m apart; a
        /// zero-length edge gets one interval and no shift.
        /// </summary>
        private static double MaxHeightAlongContours(TriangleMesh2 surface, Platform platform)
        {
            double maxHeight;

            maxHeight = double.NaN;
            foreach (Polygon2D contour in platform.Contornos)
            {
                var step = 0.25;
                for (int index = 0; index < contour.Cantidad; index++)
                {
                    int next = (index + 1) % contour.Cantidad;
                    var dx = contour.GetVertexX(next) - contour.GetVertexX(index);
                    var dy = contour.GetVertexY(next) - contour.GetVertexY(index);
                    var length = Math.Sqrt((dx * dx) + (dy * dy));
                    int samples = Math.Max(1, (int)Math.Ceiling(length / step));
                    var normalX = length > 0.0 ? dy / length : 0.0;
                    var normalY = length > 0.0 ? -dx / length : 0.0;
                    for (int sample = 0; sample <= samples; sample++)
                    {
                        var t = (double)sample / (double)samples;
                        var x = contour.GetVertexX(index) + (t * dx) + (normalX * platform.Holgura);
                        var y = contour.GetVertexY(index) + (t * dy) + (normalY * platform.Holgura);
                        var height = surface.InterpolateZ(x, y);
                        if (!double.IsNaN(height) && (double.IsNaN(maxHeight) || height > maxHeight))
                        {
                            maxHeight = height;
                        }

                        x = contour.GetVertexX(index) + (t * dx);
                        y = contour.GetVertexY(index) + (t * dy);
                        height = surface.InterpolateZ(x, y);
                        if (!double.IsNaN(height) && (double.IsNaN(maxHeight) || height > maxHeight))
                        {
                            maxHeight = height;
                        }
                    }
                }
            }

            return maxHeight;
        }

        /// <summary>
        /// Estimates covered area by counting grid cell centres in the platforms' joint bounding
        /// box that lie on the terrain and have a ProjectToEdge distance of zero or less for some
        /// platform. The break counts overlapping platforms once. Cells aim at about 250000 in the
        /// box but never go below 0.02 m: a 100 m by 50 m box gives sqrt(5000 / 250000) ≈ 0.141 m
        /// cells. Min and Max throw on an empty list, so callers pass at least one platform.
        /// </summary>
        private static double ComputePlatformArea(IReadOnlyList<Platform> platforms, TriangleMesh2 terrain)
        {
            double minX;
            double minY;
            double maxX;
            double maxY;
            double cell;
            long count;
            double x;

            minX = platforms.Min(platform => platform.MinX);
            minY = platforms.Min(platform => platform.MinY);
            maxX = platforms.Max(platform => platform.MaxX);
            maxY = platforms.Max(platform => platform.MaxY);
            cell = Math.Max(0.02, Math.Sqrt(((maxX - minX) * (maxY - minY)) / 250000.0));
            count = 0L;
            for (x = minX + (cell / 2.0); x < maxX; x += cell)
            {
                for (var y = minY + (cell / 2.0); y < maxY; y += cell)
                {
                    double edgeX;
                    double edgeY;
                    if (!terrain.Contains(x, y))
                    {
                        continue;
                    }

                    foreach (Platform platform in platforms)
                    {
                        edgeX = default(double);
                        edgeY = default(double);
                        double distance = platform.ProjectToEdge(x, y, out edgeX, out edgeY);
                        if (distance <= 0.0)
                        {
                            count += 1L;
                            break;
                        }
                    }
                }
            }

            return count * cell * cell;
        }
    }
}
