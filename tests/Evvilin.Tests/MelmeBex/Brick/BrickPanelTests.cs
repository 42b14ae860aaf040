/*
 * Drives BrickWallViewModel as a window would: it applies a picked wall axis with base and top
 * elevations, sets the joints in centimetres, builds the request, and then runs the pipeline it
 * was given.
 */
using System.Threading;
using App.BrickEdges;
using MelmeBex.Models.SmartBrick;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The SmartBrick panel's view model, as its window builds it, turning the picked wall and the panel's values into a request.
    public class BrickPanelTests
    {
        [Fact]
        public void PickedTopSetsTheHeightAndJointsGoFromCentimetres()
        {
            var vm = new BrickWallViewModel(BondStrategyRegistry.CreatePipeline());
            var axis = BrickCourseTests.Request(2.6, 1.0, BrickBond.Soga).Axis;
            axis.BaseZ = 0.20;
            axis.TopeZ = 3.10;
            vm.ApplyAxis(axis);
            vm.JointHorizontalCm = 1.0;
            vm.JointVerticalCm = 1.0;

            var request = vm.BuildRequest();
            // The height comes from the picked elevations: 3.10 − 0.20 = 2.9 m.
            Assert.Equal(2.9, vm.CustomHeightM, 6);
            Assert.Equal(2.9, request.CustomHeight, 6);
            // 1.0 cm becomes 0.01 m in the request.
            Assert.Equal(0.01, request.JointHorizontal, 6);
            Assert.False(request.EmbedInHostWall);

            var result = vm.RunAsync(null, CancellationToken.None).Result;
            Assert.True(result.Success, result.Error);
            Assert.True(result.Value.Quantities.TotalBricks > 0);
        }
    }
}
