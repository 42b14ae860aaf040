using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RebarPlacement
{
    /// <summary>
    /// Connects lower rebar bars to their nearest upper partners by recreating each
    /// lower bar with a rising segment and a lap segment along the partner bar.
    /// </summary>
    public class RebarPairConnector
    {
        private Document doc;

        public RebarPairConnector(Document document)
        {
            doc = document;
        }

        /// <summary>
        /// Pair lower and upper bars by plan distance and connect each pair.
        /// </summary>
        public void ConnectRebarPairs(List<Rebar> restBars)
        {
            // Build a list of rebar bar info with centroid-derived properties
            var barInfos = new List<RebarSegment>();

            foreach (var bar in restBars)
            {
                IList<Curve> curves = bar.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
                if (curves.Count == 0)
                    continue;

                // Lowest and highest endpoints of the bar
                var (minPt, maxPt) = ComputeBarExtent(curves);
                // StartPoint and EndPoint hold the lowest and highest endpoints, not the curve's
                // own start and end.
                double centerZ = (minPt.Z + maxPt.Z) / 2.0;
                double midX = (minPt.X + maxPt.X) / 2.0;
                double midY = (minPt.Y + maxPt.Y) / 2.0;

                barInfos.Add(new RebarSegment(bar, minPt, maxPt, centerZ, midX, midY));
            }

            // Pairing needs at least one lower and one upper bar.
            if (barInfos.Count < 2)
                return;

            // Sort bars by Z to identify top (higher Z) and bottom (lower Z) layers
            barInfos.Sort((a, b) => a.CenterZ.CompareTo(b.CenterZ));

            // Split into upper and lower groups
            var lowerBars = new List<RebarSegment>();
            var upperBars = new List<RebarSegment>();

            // The split is by rank after the Z sort, not by a gap in Z. With an odd count the
            // extra bar goes to the upper group: 5 bars give 2 lower and 3 upper.
            int half = barInfos.Count / 2;
            for (int i = 0; i < half; i++)
                lowerBars.Add(barInfos[i]);
            for (int i = half; i < barInfos.Count; i++)
                upperBars.Add(barInfos[i]);

            // Match each bar from the lower set with its nearest opposite in the upper set
            var processed = new List<ElementId>();
            // Holds indexes into upperBars, so each upper bar partners at most one lower bar.
            // Matching is greedy in lower-bar order, not a global best fit.
            var used = new HashSet<int>();

            foreach (var lower in lowerBars)
            {
                int bestIdx = -1;
                double bestDist = double.MaxValue;

                for (int j = 0; j < upperBars.Count; j++)
                {
                    if (used.Contains(j))
                        continue;

                    double dx = upperBars[j].CenterX - lower.CenterX;
                    double dy = upperBars[j].CenterY - lower.CenterY;
                    double dist = Math.Sqrt(dx * dx + dy * dy);

                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestIdx = j;
                    }
                }

                if (bestIdx < 0)
                    continue;

                used.Add(bestIdx);

                // A failed pair is logged and skipped. Its original is not queued for deletion,
                // because processed.Add runs only after creation.
                try
                {
                    ModifyRebar(lower, upperBars[bestIdx], processed);
                }
                catch (Exception ex)
                {
                    RebarLogger.LogWarning(StringTable.GetStringResource182() + ex.GetType().Name + StringTable.GetStringResource183() + ex.Message);
                }
            }

            // Delete the original bars that were recreated
            foreach (var id in processed)
                doc.Delete(id);
        }

        /// <summary>
        /// Create connection curves for a rebar bar and recreate it.
        /// </summary>
        private void ModifyRebar(RebarSegment bar, RebarSegment oppositeBar, List<ElementId> processed)
        {
            var barType = doc.GetElement(bar.Rebar.GetTypeId()) as RebarBarType;
            if (barType == null)
                return;

            double diameter = barType.BarNominalDiameter;
            // The lap is 40 bar diameters: a 16 mm bar gives a 640 mm lap.
            double bendDist = 40.0 * diameter;

            // Get bar endpoints
            XYZ p0 = bar.StartPoint;
            XYZ p1 = bar.EndPoint;
            XYZ r0 = oppositeBar.StartPoint;
            XYZ r1 = oppositeBar.EndPoint;

            // Compute XY distance between the matched pair
            double dx = r0.X - p1.X;
            double dy = r0.Y - p1.Y;
            double xyDist = Math.Sqrt(dx * dx + dy * dy);

            // Direction along the opposite bar
            XYZ direction = (r1 - r0).Normalize();

            // Build the polyline: original segment + optional rise + optional bend
            var curves = new List<Curve>();
            curves.Add(Line.CreateBound(p0, p1));

            XYZ fromPoint = p1;

            // Rise toward the opposite bar's start in plan
            if (xyDist > 0.003)
            {
                // This gives a 1:6 slope, measured from p1's height rather than r0's: a 50 mm plan
                // offset rises 300 mm.
                double riseZ = xyDist * 6;
                XYZ bendUp = new XYZ(r0.X, r0.Y, fromPoint.Z + riseZ);
                curves.Add(Line.CreateBound(fromPoint, bendUp));
                fromPoint = bendUp;
            }

            // Add bend segment along the opposite bar's direction
            if (bendDist > 0.003)
            {
                XYZ bendTail = fromPoint + direction * bendDist;
                curves.Add(Line.CreateBound(fromPoint, bendTail));
            }

            // Determine orientation and host
            XYZ headDirection = (p1 - p0).Normalize();
            XYZ orientationVector = GetOrientationVector(headDirection);

            Element? host = doc.GetElement(bar.Rebar.GetHostId());
            // Without a host nothing is created or queued, so the original bar stays.
            if (host == null)
                return;

            // Recreate the rebar with the new curve path
            Rebar.CreateFromCurves(
                doc,
                RebarStyle.Standard,
                barType,
                null,
                null,
                host,
                orientationVector,
                curves,
                RebarHookOrientation.Left,
                RebarHookOrientation.Left,
                true,
                true
            );

            // Mark original for deletion after recreating
            processed.Add(bar.Rebar.Id);
        }

        /// <summary>
        /// Find the lowest and highest endpoints of a set of curves.
        /// </summary>
        private static (XYZ min, XYZ max) ComputeBarExtent(IList<Curve> curves)
        {
            var points = new List<XYZ>();
            foreach (var curve in curves)
            {
                points.Add(curve.GetEndPoint(0));
                points.Add(curve.GetEndPoint(1));
            }

            // OrderBy is stable, so among equal Z values the first point in curve order wins for
            // min and the last point in curve order wins for max.
            XYZ min = points.OrderBy(p => p.Z).First();
            XYZ max = points.OrderBy(p => p.Z).Last();
            return (min, max);
        }

        /// <summary>
        /// Get the appropriate orientation vector for Rebar.CreateFromCurves().
        /// Steep or vertical bars use XYZ.BasisX; flatter bars use XYZ.BasisZ.
        /// </summary>
        private static XYZ GetOrientationVector(XYZ headDirection)
        {
            // |Z| above 0.7 means steeper than about 44° from horizontal.
            if (Math.Abs(headDirection.Z) > 0.7)
                return XYZ.BasisX;
            return XYZ.BasisZ;
        }

        /// <summary>
        /// Information about a rebar bar needed for connection processing.
        /// </summary>
        private record class RebarSegment(
            Rebar Rebar,
            XYZ StartPoint,
            XYZ EndPoint,
            double CenterZ,
            double CenterX,
            double CenterY);
    }
}
