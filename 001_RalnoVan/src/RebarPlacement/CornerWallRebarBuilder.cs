using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;

namespace RebarPlacement
{
    /// <summary>
    /// Wall corner L-shaped bar logic: connect two walls at a corner with L-shaped
    /// reinforcing bars that extend along both walls.
    /// </summary>
    public class CornerWallRebarBuilder
    {
        /// <summary>
        /// Revit stores lengths in internal feet; this is 1/304.8, so a 50 mm cover becomes about
        /// 0.164 ft.
        /// </summary>
        private const double MmToFoot = 0.0032808398950131233;

        private Document doc;

        public CornerWallRebarBuilder(Document document)
        {
            doc = document;
        }

        /// <summary>
        /// Create L-shaped corner reinforcing bars for a pair of walls.
        /// </summary>
        public void CreateCornerRebar(Wall wall1, Wall wall2, CornerWallRebarConfig config)
        {
            // Get bar type
            RebarBarType? barType = DialogExtensions.FindRebarBarType(doc, config.RebarType);
            if (barType == null)
                return;

            // Convert parameters from mm to internal feet
            double cover = config.Cover * MmToFoot;
            double spacing = config.Spacing * MmToFoot;
            double legLength = config.LegLength * MmToFoot;

            // 0.01 ft is about 3 mm; this also keeps the bar count from dividing by zero spacing.
            if (spacing < 0.01 || legLength < 0.01)
                return;

            // Get wall location lines and geometry
            LocationCurve? loc1 = wall1.Location as LocationCurve;
            LocationCurve? loc2 = wall2.Location as LocationCurve;
            if (loc1 is null || loc2 is null)
                return;

            Line? line1 = loc1.Curve as Line;
            Line? line2 = loc2.Curve as Line;
            if (line1 is null || line2 is null)
                return;

            // Find the actual corner intersection point (endpoint closest to other wall)
            XYZ? cornerPoint = FindCornerPoint(line1, line2);
            if (cornerPoint is null)
                return;

            // Determine extension directions: from corner toward the middle of each wall
            XYZ dir1 = GetExtensionDirection(line1, cornerPoint);
            XYZ dir2 = GetExtensionDirection(line2, cornerPoint);

            // Perpendiculars to each wall direction in the XY plane
            XYZ normal1 = new XYZ(-dir1.Y, dir1.X, 0).Normalize();
            XYZ normal2 = new XYZ(-dir2.Y, dir2.X, 0).Normalize();

            // Get wall half-thickness for normal offset
            double halfThick1 = wall1.WallType.Width / 2.0;
            double halfThick2 = wall2.WallType.Width / 2.0;

            // Get bounding box Z range for spacing calculation
            BoundingBoxXYZ? bb1 = wall1.get_BoundingBox(null);
            BoundingBoxXYZ? bb2 = wall2.get_BoundingBox(null);
            if (bb1 is null || bb2 is null)
                return;

            // Bars go only where both walls exist in height: the higher of the two bottoms and the
            // lower of the two tops. Walls with no vertical overlap give a negative height and
            // stop below.
            double zMin = Math.Max(bb1.Min.Z, bb2.Min.Z);
            double zMax = Math.Min(bb1.Max.Z, bb2.Max.Z);
            double height = zMax - zMin;

            if (height < 0.1)
                return;

            // Number of corner bars along Z
            int barCount = Math.Max(1, (int)((height - 2 * cover) / spacing) + 1);

            // Build the L-shaped points at corner (shared across all bars)
            double offsetLength1 = GetNormalOffset(normal1, dir2, halfThick1, cover);
            // Each offset's sign is chosen so the bar moves toward the other wall's leg, which
            // puts the corner bar on the inner side of the corner.
            double offsetLength2 = GetNormalOffset(normal2, dir1, halfThick2, cover);

            XYZ offset1 = normal1 * offsetLength1;
            XYZ offset2 = normal2 * offsetLength2;

            // For walls meeting at right angles, this point is cover inside both inner faces. The
            // Z of 0 is replaced per bar.
            XYZ insideCorner = cornerPoint + offset1 + offset2;

            // Create bars at regular Z spacing
            for (int i = 0; i < barCount; i++)
            {
                double zPos = zMin + cover + spacing * i;
                // Math.Max forces at least one pass. When the height is less than twice the cover,
                // that bar would sit above the top cover, so none is made. Example: 3000 mm
                // height, 50 mm cover, 200 mm spacing gives 2900/200 = 14, plus 1 = 15 bars, at 50
                // to 2850 mm.
                if (zPos > zMax - cover + 1e-9)
                    break;

                XYZ barStart = new XYZ(insideCorner.X, insideCorner.Y, zPos);
                XYZ end1 = barStart + dir1 * legLength;
                XYZ end2 = barStart + dir2 * legLength;

                // Skip degenerate bars where either leg is too short
                if (end2.DistanceTo(barStart) < 0.01 || barStart.DistanceTo(end1) < 0.01)
                    continue;

                // Create 2-segment L-shaped curve
                var curves = new List<Curve>(2)
                {
                    Line.CreateBound(end2, barStart),     // leg along wall 2
                    Line.CreateBound(barStart, end1)    // leg along wall 1
                };

                // Both legs are hosted on wall1. The curves run wall 2 leg end, corner, wall 1 leg
                // end, so they form one continuous chain through barStart.
                Rebar.CreateFromCurves(doc, RebarStyle.Standard, barType, null, null, wall1, XYZ.BasisZ,
                    curves, RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
            }
        }

        /// <summary>
        /// Find the corner intersection point of two coplanar wall center lines.
        /// </summary>
        private static XYZ? FindCornerPoint(Line line1, Line line2)
        {
            XYZ[] pts1 = new XYZ[] { line1.GetEndPoint(0), line1.GetEndPoint(1) };
            XYZ[] pts2 = new XYZ[] { line2.GetEndPoint(0), line2.GetEndPoint(1) };

            double bestDist = double.MaxValue;
            XYZ? bestPoint = null;

            foreach (var p1 in pts1)
            {
                foreach (var p2 in pts2)
                {
                    // Distance is measured in plan only, so walls with different base levels still
                    // match. The corner is the midpoint of the closest endpoint pair.
                    double d = new XYZ(p1.X - p2.X, p1.Y - p2.Y, 0).GetLength();
                    if (d < bestDist)
                    {
                        bestDist = d;
                        bestPoint = new XYZ(
                            (p1.X + p2.X) / 2.0,
                            (p1.Y + p2.Y) / 2.0,
                            0);
                    }
                }
            }

            // Only return if points are close (within 1 foot ≈ 300mm)
            return bestDist < 1.0 ? bestPoint : null;
        }

        /// <summary>
        /// Given a wall center line and the corner point, return the unit direction
        /// from the corner toward the wall midpoint (extension direction).
        /// </summary>
        private static XYZ GetExtensionDirection(Line line, XYZ cornerPoint)
        {
            XYZ ep0 = line.GetEndPoint(0);
            XYZ ep1 = line.GetEndPoint(1);

            // Wall midpoint
            XYZ mid = new XYZ((ep0.X + ep1.X) / 2.0, (ep0.Y + ep1.Y) / 2.0, 0);
            XYZ corner = new XYZ(cornerPoint.X, cornerPoint.Y, 0);

            // Vector from corner to midpoint
            XYZ toMid = mid - corner;
            // Only happens when the corner sits on the midpoint, as with a zero-length line.
            if (toMid.GetLength() <= 1e-9)
            {
                // Fallback: use line direction
                return (ep1 - ep0).Normalize();
            }

            return toMid.Normalize();
        }

        /// <summary>
        /// Compute the signed offset along a wall's perpendicular: the distance from the
        /// center line to the bar (half thickness minus cover), positive when the
        /// perpendicular points toward the other wall's extension direction.
        /// </summary>
        private static double GetNormalOffset(XYZ normal, XYZ otherExtensionDir, double halfThickness, double cover)
        {
            double dot = normal.DotProduct(otherExtensionDir);
            // A perpendicular at exactly 90° to the other leg counts as positive.
            double sign = dot >= 0 ? 1.0 : -1.0;
            // Example: a 200 mm wall with 40 mm cover gives 60 mm from the center line. A cover
            // larger than half the thickness flips the result to the other side.
            return sign * (halfThickness - cover);
        }
    }
}
