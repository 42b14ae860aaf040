/*
 * Tests terrain geometry: Delaunay triangulation of scattered points, plan area and height
 * interpolation on a mesh, the cut and fill EarthworkCalculator gives for a platform, and how
 * TriangleVolumeCalculator splits the volume between two surfaces. TerrainImportTests also uses
 * Grid to build regular point clouds.
 */
using System.Collections.Generic;
using Addin.BrickPlacement;
using ViewTemplateDefaults;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The terrain jobs: triangulating survey points and the cut/fill of a platform graded into them.
    public class TerrainTests
    {
        /// <summary>
        /// Builds an (n+1) × (n+1) lattice from 0 to size on both axes, with z giving each height.
        /// For size 10 and n 2 that is 9 points at 0, 5 and 10.
        /// </summary>
        internal static List<Vertex3D> Grid(double size, int n, System.Func<double, double, double> z)
        {
            var pts = new List<Vertex3D>();
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= n; j++)
                {
                    double x = size * i / n, y = size * j / n;
                    pts.Add(new Vertex3D(x, y, z(x, y)));
                }
            return pts;
        }

        [Fact]
        public void DelaunaySplitsASquareWithACentrePointIntoFourTriangles()
        {
            // The points are the four corners of a 4 × 4 square plus its centre. Twelve entries
            // are four triangles of three vertex indices each.
            var t = new DelaunayTriangulator(new[] { 0.0, 4, 4, 0, 2 }, new[] { 0.0, 0, 4, 4, 2 });
            Assert.Equal(12, t.Triangulos.Length);
            var mesh = TriangleMesh2.FromScatteredPoints(new[] { new Vertex3D(0, 0, 0), new Vertex3D(4, 0, 0), new Vertex3D(4, 4, 4), new Vertex3D(0, 4, 4), new Vertex3D(2, 2, 2) });
            Assert.Equal(16.0, mesh.AreaPlanta, 9);
            // Every point here has z equal to y (the corners at y 4 have z 4, the centre has 2),
            // so interpolating at (1, 3) gives 3.
            Assert.Equal(3.0, mesh.InterpolateZ(1, 3), 9);
        }

        [Fact]
        public void PlatformCutIntoFlatGroundDigsItsPrismPlusTheSlopes()
        {
            var terrain = TriangleMesh2.FromScatteredPoints(Grid(20, 20, (x, y) => 0.0));
            // A 4 × 4 m platform from (8, 8) to (12, 12) at level -1 on ground at 0, so all of it
            // is cut and almost nothing is filled.
            var platform = Platform.Create("P1", -1.0, Polygon2D.FromRectangle(8, 8, 12, 12));
            var soil = SoilParameters.CreateForSoil(SoilType.SueloCohesivo);

            var result = EarthworkCalculator.BuildEarthworks(terrain, new List<Platform> { platform }, new List<StructureSite>(), soil);

            // 4 × 4 × 1 m prism, plus 1:1 slopes: 16 m of edge × 0.5 m² and about a cone's worth at the corners.
            Assert.InRange(result.CorteMasivo, 24.0, 26.0);
            Assert.InRange(result.RellenoMasivo, 0.0, 0.05);
            Assert.Equal(16.0, result.AreaPlataformas, 3);
        }

        [Fact]
        public void VolumesBetweenTwoSurfacesSplitWhereTheyCross()
        {
            // Upper z = x - 5 over a flat lower surface: 125 m³ above and 125 m³ below on 10 × 10.
            var upper = TriangleMesh2.FromScatteredPoints(Grid(10, 10, (x, y) => x - 5));
            var lower = TriangleMesh2.FromScatteredPoints(Grid(10, 10, (x, y) => 0.0));
            // The plane crosses zero at x = 5, and each side is a triangular wedge: 5 × 5 / 2 × 10
            // = 125.
            var split = TriangleVolumeCalculator.ComputeVolumes(upper, lower);
            Assert.Equal(125.0, split.Encima, 6);
            Assert.Equal(125.0, split.Debajo, 6);
        }
    }
}
