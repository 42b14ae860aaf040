// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>Layout of a shape-driven bar set; the stand-in keeps the layout it was given.</summary>
    public class RebarShapeDrivenAccessor
    {
        public XYZ Normal { get; set; } = XYZ.BasisZ;
        public RebarLayoutRule LayoutRule { get; private set; } = RebarLayoutRule.Single;
        public int Quantity { get; private set; } = 1;
        public double Spacing { get; private set; }
        public double ArrayLength { get; private set; }
        public bool BarsOnNormalSide { get; private set; } = true;

        public void SetLayoutAsSingle() { LayoutRule = RebarLayoutRule.Single; Quantity = 1; }
        /// <summary>
        /// The side and first/last-bar arguments are ignored here, so BarsOnNormalSide stays true;
        /// Revit applies them.
        /// </summary>
        public void SetLayoutAsFixedNumber(int numberOfBarPositions, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
        {
            LayoutRule = RebarLayoutRule.FixedNumber; Quantity = numberOfBarPositions; ArrayLength = arrayLength;
            Spacing = numberOfBarPositions > 1 ? arrayLength / (numberOfBarPositions - 1) : 0;
        }
        public void SetLayoutAsMaximumSpacing(double spacing, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
        {
            LayoutRule = RebarLayoutRule.MaximumSpacing; ArrayLength = arrayLength;
            Quantity = spacing > 0 ? (int)System.Math.Ceiling(arrayLength / spacing - 1e-9) + 1 : 1;
            Spacing = Quantity > 1 ? arrayLength / (Quantity - 1) : 0;
        }
        public void SetLayoutAsNumberWithSpacing(int numberOfBarPositions, double spacing, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
        {
            LayoutRule = RebarLayoutRule.NumberWithSpacing; Quantity = numberOfBarPositions; Spacing = spacing;
            ArrayLength = spacing * (numberOfBarPositions - 1);
        }
        /// <summary>
        /// This stub records the layout as MaximumSpacing, unlike Revit, which keeps
        /// MinimumClearSpacing.
        /// </summary>
        public void SetLayoutAsMinimumClearSpacing(double spacing, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar) =>
            SetLayoutAsMaximumSpacing(spacing, arrayLength, barsOnNormalSide, includeFirstBar, includeLastBar);
        public Transform GetBarPositionTransform(int barPositionIndex) => Transform.CreateTranslation(Normal * (Spacing * barPositionIndex));
        public void SetRebarShapeId(ElementId rebarShapeId) { }
    }
}
