/*
 * Adds short three-segment stirrup rebars joining two roughly parallel bars along the stretch
 * where they overlap. The axis is taken from the first bar's extreme points, and the offset to the
 * second bar is the midpoint difference with its axial part removed. Spacing positions are laid
 * across the overlap, and at each one PlaceBoundStirrup builds a leg, bridge, leg path hosted on
 * the first bar's host and assigns the configured shape. A failure at one position is logged and
 * the loop moves on to the next.
 */
using App.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RebarPlacement;

/// <summary>
/// Places U-shaped pin rebars bridging two parallel bars along their shared length.
/// </summary>
public class PinRebarPlacer(Document doc)
{
    /// <summary>
    /// Places pin rebars between the two bars.
    /// </summary>
    public void PlacePinRebars(
        Rebar gapBar1,
        Rebar gapBar2,
        RalnoVan.Models.PinRebarConfig cfg)
    {
        var barType = DialogExtensions.FindRebarBarType(doc, cfg.BarDiameter);
        if (barType is null) return;

        // Obtain curves
        var curves1 = gapBar1.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
        var curves2 = gapBar2.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
        if (curves1.Count == 0 || curves2.Count == 0) return;

        var bbox1 = GetBoundingBoxFromCurves(curves1);
        var bbox2 = GetBoundingBoxFromCurves(curves2);

        // The axis comes from bar 1 alone; bar 2 is only used for its midpoint and its axial
        // range.
        var switchDir = (bbox1.max - bbox1.min).Normalize();

        var mid1 = (bbox1.min + bbox1.max) / 2.0;
        var mid2 = (bbox2.min + bbox2.max) / 2.0;

        // Transversal vector (between bar 1 and bar 2)
        var centerlineToSwitchVec = mid2 - mid1;
        var centerlineToSwitchAxisProj = switchDir * centerlineToSwitchVec.DotProduct(switchDir);
        // Example: mid1 (5,0,0), mid2 (6,0.5,0), axis (1,0,0) gives vector (1,0.5,0) minus
        // projection (1,0,0) = (0,0.5,0), so the bridge length is 0.5 and transverseDir is
        // (0,1,0).
        var centerlineToSwitchAxis = centerlineToSwitchVec - centerlineToSwitchAxisProj;
        
        var centerlineToSwitch = centerlineToSwitchAxis.GetLength();
        // Bars closer than 0.003 internal units apart across the axis get no pins.
        if (centerlineToSwitch < 0.0030) return;
        
        var transverseDir = centerlineToSwitchAxis.Normalize();

        // Compute overlap along bar axis
        var minA = bbox1.min.DotProduct(switchDir);
        var maxA = bbox1.max.DotProduct(switchDir);
        var minB = bbox2.min.DotProduct(switchDir);
        var maxB = bbox2.max.DotProduct(switchDir);

        // Taking min and max of each pair handles extreme points returned in either order along
        // the axis; the overlap is the intersection of the two ranges.
        var overlapMin = Math.Max(Math.Min(minA, maxA), Math.Min(minB, maxB));
        var overlapMax = Math.Min(Math.Max(minA, maxA), Math.Max(minB, maxB));

        // Overlaps of 0.01 or less produce nothing.
        if (overlapMax <= overlapMin + 0.01) return;

        var host = doc.GetElement(gapBar1.GetHostId());
        if (host is null) return;

        var diameter = barType.BarNominalDiameter;
        // Each leg is four nominal diameters long, so a diameter of 0.05 gives legs of 0.2.
        var rebarSpan = 4.0 * diameter;
        // transverseDir is perpendicular to the axis by construction, so the cross product gives
        // the plane normal for the U.
        var normal = switchDir.CrossProduct(transverseDir).Normalize();
        if (normal.IsZeroLength()) normal = XYZ.BasisZ;
        var overallSpan = overlapMax - overlapMin;
        var positions = DialogExtensions.ComputeSpacingPositions(cfg.StirrupSpacing, cfg.StirrupBothSides, overallSpan, 0d);

        foreach (var localT in positions)
        {
            // Positions are offsets from overlapMin, turned here into absolute coordinates along
            // the axis.
            var absT = overlapMin + localT;

            try
            {
                PlaceBoundStirrup(
                    host,
                    barType,
                    switchDir,
                    transverseDir,
                    normal,
                    bbox1.min,
                    centerlineToSwitch,
                    rebarSpan,
                    absT,
                    diameter,
                    cfg.RebarShape);
            }
            catch (Exception ex)
            {
                RebarLogger.LogWarning($"{StringTable.GetStringResource219()}{absT.ToString(StringTable.GetStringResource179())}{StringTable.GetStringResource220()}{ex.GetType().Name}{StringTable.GetStringResource183()}{ex.Message}");
            }
        }
    }

    private void PlaceBoundStirrup(
        Element host,
        RebarBarType barType,
        XYZ switchDir,
        XYZ transverseDir,
        XYZ normal,
        XYZ barRef,
        double centerlineToSwitch,
        double rebarSpan,
        double absT,
        double diameter,
        string shapeName)
    {
        // Slides barRef along the axis so that the dot product of barBend with switchDir equals
        // absT, which keeps the bend on bar 1's line.
        var barBend = barRef + switchDir * (absT - barRef.DotProduct(switchDir));
        // Both legs run back along the negative axis from the bends, so the U opens toward lower
        // axial coordinates.
        var barEnd = barBend - switchDir * rebarSpan;

        var switchBend = barBend + transverseDir * centerlineToSwitch;
        var switchEnd = switchBend - switchDir * rebarSpan;

        IList<Curve> points =
        [
            Line.CreateBound(barEnd, barBend),
            Line.CreateBound(barBend, switchBend),
            Line.CreateBound(switchBend, switchEnd)
        ];

        // No hook types are given; the two trailing true arguments let Revit reuse a matching
        // shape or create a new one.
        var rebar = Rebar.CreateFromCurves(
            doc,
            RebarStyle.StirrupTie,
            barType,
            null,
            null,
            host,
            normal,
            points,
            RebarHookOrientation.Left,
            RebarHookOrientation.Left,
            true,
            true);

        DialogExtensions.AssignRebarShape(rebar, doc, shapeName);
    }

    private static (XYZ min, XYZ max) GetBoundingBoxFromCurves(IList<Curve> curves)
    {
        var points = new List<XYZ>();
        foreach (var curve in curves)
        {
            points.Add(curve.GetEndPoint(0));
            points.Add(curve.GetEndPoint(1));
        }

        // The result is not a box: it is the pair of endpoints that lie furthest apart along the
        // coordinate axis with the largest spread.
        var spanX = points.Max(p => p.X) - points.Min(p => p.X);
        var spanY = points.Max(p => p.Y) - points.Min(p => p.Y);
        var spanZ = points.Max(p => p.Z) - points.Min(p => p.Z);

        // On equal spreads Z is preferred, then X over Y; for a bar from (0,0,0) to (10,0,0),
        // sorting by X returns those two points.
        if (spanZ >= spanX && spanZ >= spanY)
        {
            var sorted = points.OrderBy(p => p.Z).ToList();
            return (sorted.First(), sorted.Last());
        }
        else if (spanX >= spanY)
        {
            var sorted = points.OrderBy(p => p.X).ToList();
            return (sorted.First(), sorted.Last());
        }
        else
        {
            var sorted = points.OrderBy(p => p.Y).ToList();
            return (sorted.First(), sorted.Last());
        }
    }
}
