using System.Linq;
using System.Threading;
using App.BrickEdges;
using MelmeBex.Models.SmartBrick;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The SmartBrick job: BondStrategyRegistry's pipeline lays courses along a wall axis and counts the bricks.
    public class BrickCourseTests
    {
        internal static BrickWallRequest Request(double length, double height, BrickBond bond)
        {
            return new BrickWallRequest
            {
                Axis = new WallAxis { Start = new Pt3(0, 0, 0), End = new Pt3(length, 0, 0), Direction = new Pt3(1, 0, 0), Normal = new Pt3(0, 1, 0), Length = length },
                BrickLength = 0.24, BrickWidth = 0.115, BrickHeight = 0.09,
                JointHorizontal = 0.01, JointVertical = 0.01,
                Bond = bond, CustomHeight = height,
            };
        }

        [Fact]
        public void StretcherBondWallGetsStaggeredCoursesAndCount()
        {
            // 2.6 m by 1.0 m: module 0.25, course pitch 0.10, so 10 courses of 11 bricks (odd courses start half a brick back).
            var result = BondStrategyRegistry.CreatePipeline().BuildAsync(Request(2.6, 1.0, BrickBond.Soga), null, CancellationToken.None).Result;

            Assert.True(result.Success, result.Error);
            var lay = result.Value;
            Assert.Equal(10, lay.Quantities.Courses);
            Assert.Equal(110, lay.Quantities.TotalBricks);
            Assert.Equal(2.6, lay.Quantities.AreaM2, 6);
            Assert.Equal(0.115, lay.EspesorMuroM, 6);
            Assert.Equal(0.0, lay.CoursesList[0].Units[0].Origin.X, 6);
            Assert.Equal(-0.125, lay.CoursesList[1].Units[0].Origin.X, 6);
            Assert.Equal(0.11, lay.CoursesList[1].Elevation, 6);
        }

        [Fact]
        public void EmbeddedWallLaysNoCourseStartingAboveTheHeightLimit()
        {
            // 1.0 m high with a 0.10 m course pitch from 0.01: courses start at 0.01 … 0.91; the next
            // one would start at 1.01, above the limit.
            var r = Request(2.6, 1.0, BrickBond.Soga);
            r.EmbedInHostWall = true;
            var result = BondStrategyRegistry.CreatePipeline().BuildAsync(r, null, CancellationToken.None).Result;

            Assert.True(result.Success, result.Error);
            Assert.Equal(10, result.Value.Quantities.Courses);
            Assert.All(result.Value.CoursesList, c => Assert.True(c.Elevation < 1.0, $"course at {c.Elevation}"));
        }
    }
}
