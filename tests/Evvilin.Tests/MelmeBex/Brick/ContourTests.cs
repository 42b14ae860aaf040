/*
 * Builds a flat terrain at z = 0 on a 20 × 20 grid and a platform cut 1 m down over the square
 * 8–12 with a 1:1 slope, then checks every contour point against that slope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Addin.BrickPlacement;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The graded-surface contour job: points where a platform's slopes meet a known terrain.
    public class ContourTests
    {
        [Fact]
        public void CutPlatformContourFollowsItsOneToOneSlopeUpToTheGround()
        {
            var terrain = TriangleMesh2.FromScatteredPoints(TerrainTests.Grid(20, 20, (x, y) => 0.0));
            var platform = Platform.Create("P1", -1.0, Polygon2D.FromRectangle(8, 8, 12, 12));
            platform.TaludCorte = 1.0;
            platform.Corta = true;
            var slopes = new SlopeCalculator(terrain.InterpolateZ, terrain.MinZ, terrain.MaxZ, new List<Platform> { platform });

            List<Vertex3D> points = ContourGenerator.GenerateContourPoints(terrain, slopes);

            // Some points must lie on the platform level and some halfway up the slope.
            Assert.Contains(points, p => p.Z < -0.99);
            Assert.Contains(points, p => p.Z > -0.6 && p.Z < -0.4);
            foreach (var p in points)
            {
                // dx and dy are the distances outside the square, zero inside it.
                double dx = Math.Max(0, Math.Max(8 - p.X, p.X - 12)), dy = Math.Max(0, Math.Max(8 - p.Y, p.Y - 12));
                // The slope rises 1 m per metre from −1 and stops at the ground: at a distance of
                // 0.5 the expected z is −0.5.
                double expected = Math.Min(0.0, -1.0 + Math.Sqrt(dx * dx + dy * dy));
                Assert.True(Math.Abs(p.Z - expected) < 0.03, $"({p.X:F3},{p.Y:F3}) z={p.Z:F4} expected {expected:F4}");
            }
        }
    }
}
