/*
 * The stages of the brick wall pipeline: the axis geometry and requested height, the course layout
 * and the quantities, and the engine that runs them (BrickWallEngine, built by
 * BondStrategyRegistry.CreatePipeline).
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelmeBex.Models.SmartBrick;

#nullable enable

namespace App.Masonry
{
    public interface IWallGeometryCalculator
    {
        WallAxis BuildWallAxis(Pt3 start, Pt3 end, double anchorZ, Pt3 normal);

        double GetRequestedHeight(BrickWallRequest r);
    }

    public interface ICourseLayoutEngine
    {
        List<BrickCourse> BuildCourses(WallAxis eje, BrickWallRequest r, double espesor);
    }

    public interface IBrickQuantityCalculator
    {
        BrickQuantities CalculateQuantities(List<BrickCourse> cursos, WallAxis eje, BrickWallRequest r, double espesor);
    }

    public interface IBrickWallEngine
    {
        Task<BrickResult<BrickLayoutResult>> BuildAsync(BrickWallRequest request, IProgress<EngineProgress>? progress, CancellationToken ct);
    }
}
