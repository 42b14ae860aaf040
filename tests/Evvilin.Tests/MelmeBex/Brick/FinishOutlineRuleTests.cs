/*
 * Gives SolidBuilder.NormalizeLoops a counterclockwise hole first and a clockwise outer loop, and
 * expects the outer loop first with a positive signed area of 100, the hole second with −4, and a
 * total area of 96.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Finishes;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The rule the room finish outlines rest on: the outer contour comes first and counterclockwise, holes follow clockwise.
    public class FinishOutlineRuleTests
    {
        /// <summary>
        /// The index wraps with % so the last vertex joins back to the first and the loop closes.
        /// </summary>
        private static CurveLoop Loop(params (double X, double Y)[] p) =>
            CurveLoop.Create(p.Select((a, i) => (Curve)Line.CreateBound(new XYZ(a.X, a.Y, 0), new XYZ(p[(i + 1) % p.Length].X, p[(i + 1) % p.Length].Y, 0))).ToList());

        [Fact]
        public void OuterLoopGoesFirstCounterclockwiseAndHolesClockwise()
        {
            // Going up the y axis first makes this square clockwise.
            CurveLoop exteriorHorario = Loop((0, 0), (0, 10), (10, 10), (10, 0));
            CurveLoop huecoAntihorario = Loop((4, 4), (6, 4), (6, 6), (4, 6));

            List<CurveLoop> r = SolidBuilder.NormalizeLoops(new[] { huecoAntihorario, exteriorHorario });

            Assert.Equal(100.0, GeometryUtils.SignedArea(SolidBuilder.LoopToPoints(r[0])), 6);
            Assert.Equal(-4.0, GeometryUtils.SignedArea(SolidBuilder.LoopToPoints(r[1])), 6);
            Assert.Equal(96.0, SolidBuilder.TotalArea(r), 6);
        }
    }
}
