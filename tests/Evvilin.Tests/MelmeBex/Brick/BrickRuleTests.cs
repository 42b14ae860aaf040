/*
 * Checks separate rules the layout relies on: header bond thickness and module, refusal of a
 * zero-length axis by the pipeline, mortar volume for an embedded wall, and EnumeratePieces
 * keeping pieces that cross the range ends.
 */
using System.Threading;
using App.BrickEdges;
using App.Masonry;
using MelmeBex.Models.SmartBrick;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The rules the brick layout rests on.
    public class BrickRuleTests
    {
        [Fact]
        public void HeaderBondWallIsOneBrickLengthThick()
        {
            var l = new Ladrillo(0.24, 0.115, 0.09, 0.01);
            Assert.Equal(0.24, BondStrategyRegistry.FindStrategy(BrickBond.Cabeza).GetThickness(l), 6);
            // 0.125 equals the 0.115 width plus the 0.01 joint.
            Assert.Equal(0.125, BondStrategyRegistry.FindStrategy(BrickBond.Cabeza).BuildCourse(0, l).Modulo, 6);
        }

        [Fact]
        public void ZeroLengthAxisIsRefused()
        {
            // A zero length gives a failed result, not an exception.
            var result = BondStrategyRegistry.CreatePipeline().BuildAsync(BrickCourseTests.Request(0, 1.0, BrickBond.Soga), null, CancellationToken.None).Result;
            Assert.False(result.Success);
        }

        [Fact]
        public void EmbeddedWallCountsMortarAsFaceVolumeLessBricks()
        {
            var r = BrickCourseTests.Request(2.6, 1.0, BrickBond.Soga);
            r.EmbedInHostWall = true;
            // An empty course list over a 1.0 m height leaves no brick volume to subtract.
            var q = new BrickQuantityCalculator().CalculateQuantities(new System.Collections.Generic.List<BrickCourse>(), r.Axis, r, 1.0);
            // No bricks: all of 2.6 m² × 0.115 m (the stretcher bond's thickness) is mortar.
            Assert.Equal(2.6 * 0.115, q.MortarM3, 6);
        }

        [Fact]
        public void PiecesStraddlingTheWallEndsAreKept()
        {
            var patron = new HiladaPatron { Modulo = 0.25, Arranque = 0.125, Alto = 0.09 };
            patron.Piezas.Add(new PiezaHilada { Desde = 0, Largo = 0.24 });
            var starts = new System.Collections.Generic.List<double>();
            // Starts step by the 0.25 module from −0.125, so the first piece runs from −0.125 to
            // 0.115 and the last from 0.875 to 1.115, both crossing the 0 to 1.0 range.
            foreach (var (desde, _) in CourseLayoutEngine.EnumeratePieces(patron, 0, 1.0)) starts.Add(desde);
            // Rounding to six places absorbs the error from adding the module repeatedly.
            Assert.Equal(new[] { -0.125, 0.125, 0.375, 0.625, 0.875 }, starts.ConvertAll(d => System.Math.Round(d, 6)));
        }
    }
}
