/*
 * Splits one shape-driven rebar set into two at the bar nearest a given point. The set is copied
 * along its distribution direction, then the original is re-laid out to hold the bars up to the
 * cut and the copy to cover the rest. Both parts keep the original layout rule and centre spacing,
 * so bar positions are unchanged overall.
 */
using System;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Structure.StructuralSections;
using Autodesk.Revit.UI;

namespace RebarPlacement
{
    public class RebarSpacingAdjuster
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Document doc;

        public RebarSpacingAdjuster(Document document)
        {
            doc = document;
        }

        public bool SplitRebarAtPoint(Rebar rebar, XYZ normalPoint)
        {
            if (!rebar.IsRebarShapeDriven()) return false;

            int originalQuantity = rebar.Quantity;
            // Sets of two or fewer bars are left whole.
            if (originalQuantity <= 2) return false;

            var accessor = rebar.GetShapeDrivenAccessor();
            var origin1 = accessor.GetBarPositionTransform(0).Origin;
            var originLast = accessor.GetBarPositionTransform(originalQuantity - 1).Origin;
            
            XYZ barDirection = (originLast - origin1).Normalize();
            double totalDistance = origin1.DistanceTo(originLast);
            if (totalDistance < 0.000001) return false;
            
            // Centre spacing comes from the first and last bar origins, e.g. 10 bars spread over
            // 1.8 ft give 0.2 ft.
            double barSpacing = totalDistance / (originalQuantity - 1);

            XYZ vectorFromOrigin = normalPoint - origin1;
            double barIndexDouble = vectorFromOrigin.DotProduct(barDirection) / barSpacing;
            // The point is projected onto the bar direction and rounded to a bar index: 0.75 ft
            // along gives 3.75, so index 4.
            int cutBarIndex = (int)Math.Round(barIndexDouble);
            
            // Clamping to 1..n−2 keeps at least two bars in the original and one in the copy.
            cutBarIndex = Math.Max(1, Math.Min(cutBarIndex, originalQuantity - 2));
            
            // newQuantityB bars (indices 0..cut) stay in the original and newQuantityA go to the
            // copy; with 10 bars and cut 4 each side gets 5.
            int newQuantityB = cutBarIndex + 1;
            double spanA = cutBarIndex * barSpacing;
            int newQuantityA = originalQuantity - newQuantityB;
            
            if (newQuantityA < 1) return false;

            // The copy shifts by cut+1 spacings, so its first bar lands one spacing past the
            // original's last kept bar: 5 × 0.2 = 1.0 ft.
            XYZ copyVector = barDirection * (newQuantityB * barSpacing);
            RebarLayoutRule layoutRule = rebar.LayoutRule;
            double layoutSpacing = barSpacing;
            // For minimum clear spacing the rule takes the gap between bars, so the bar diameter
            // is subtracted from the centre spacing.
            if (layoutRule == RebarLayoutRule.MinimumClearSpacing && doc.GetElement(rebar.GetTypeId()) is RebarBarType barType)
                layoutSpacing = barSpacing - barType.BarModelDiameter;

            var newIds = ElementTransformUtils.CopyElement(doc, rebar.Id, copyVector);
            if (!newIds.Any()) return false;

            var rebarB = doc.GetElement(newIds.First()) as Rebar;
            if (rebarB == null) return false;

            var accessorB = rebarB.GetShapeDrivenAccessor();

            ApplyLayoutRule(accessor, layoutRule, layoutSpacing, newQuantityB, spanA);

            // When the cut is at n−2 the copy holds one bar and is set as a single bar.
            if (newQuantityA <= 1)
            {
                accessorB.SetLayoutAsSingle();
            }
            else
            {
                double spanB = (newQuantityA - 1) * barSpacing;
                ApplyLayoutRule(accessorB, layoutRule, layoutSpacing, newQuantityA, spanB);
            }

            return true;
        }

        /// <summary>
        /// The trailing flags are barsOnNormalSide, includeFirstBar and includeLastBar.
        /// Number-based rules take the quantity, spacing-based ones the span, and any other rule
        /// falls back to maximum spacing.
        /// </summary>
        private static void ApplyLayoutRule(RebarShapeDrivenAccessor accessor, RebarLayoutRule layoutRule, double barSpacing, int quantity, double span)
        {
            switch (layoutRule)
            {
                case RebarLayoutRule.MaximumSpacing:
                    accessor.SetLayoutAsMaximumSpacing(barSpacing, span, true, true, true);
                    break;
                case RebarLayoutRule.MinimumClearSpacing:
                    accessor.SetLayoutAsMinimumClearSpacing(barSpacing, span, true, true, true);
                    break;
                case RebarLayoutRule.NumberWithSpacing:
                    accessor.SetLayoutAsNumberWithSpacing(quantity, barSpacing, true, true, true);
                    break;
                case RebarLayoutRule.FixedNumber:
                    accessor.SetLayoutAsFixedNumber(quantity, span, true, true, true);
                    break;
                default:
                    accessor.SetLayoutAsMaximumSpacing(barSpacing, span, true, true, true);
                    break;
            }
        }
    }
}
