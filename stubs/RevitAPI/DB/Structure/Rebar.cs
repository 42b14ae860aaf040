// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>A bar set; the stand-in keeps the curves it was made from and puts itself into the document.</summary>
    public class Rebar : Element
    {
        /// <summary>Host work: here the bar's stored geometry.</summary>
        public GeometryElement GetFullGeometryForView(View view) => get_Geometry(new Options { View = view });
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
        public RebarStyle Style { get; set; }
        public IList<Curve> Curves { get; set; } = new List<Curve>();
        public int Quantity { get; set; } = 1;
        public int NumberOfBarPositions => ShapeDrivenAccessor.LayoutRule == RebarLayoutRule.Single ? Quantity : ShapeDrivenAccessor.Quantity;
        public double TotalLength { get; set; }
        public RebarTerminationOrientation TerminationOrientationAtStart { get; set; }
        public RebarTerminationOrientation TerminationOrientationAtEnd { get; set; }
    
        public ElementId GetHostId() => HostId;
        public bool IncludeFirstBar { get; set; } = true;
        public bool IncludeLastBar { get; set; } = true;
        public ElementId[] HookTypeIds { get; } = { ElementId.InvalidElementId, ElementId.InvalidElementId };
        public ElementId GetHookTypeId(int end) => HookTypeIds[end];
        public RebarTerminationOrientation GetTerminationOrientation(int end) => end == 0 ? TerminationOrientationAtStart : TerminationOrientationAtEnd;
    
        /// <summary>
        /// Hook type ids in the terminations data are never copied, so HookTypeIds stay invalid,
        /// unlike Revit, which puts the given hooks on the bar.
        /// </summary>
        private static Rebar Place(Document document, RebarBarType barType, Element host, RebarStyle style, IList<Curve> curves, BarTerminationsData data)
        {
            var rebar = document.Add(new Rebar
            {
                HostId = host?.Id ?? ElementId.InvalidElementId,
                Style = style,
                Curves = curves,
                TotalLength = curves.Sum(c => c.Length),
                TerminationOrientationAtStart = data?.TerminationOrientationAtStart ?? RebarTerminationOrientation.Left,
                TerminationOrientationAtEnd = data?.TerminationOrientationAtEnd ?? RebarTerminationOrientation.Left,
            });
            rebar.Category = new Category { Id = new ElementId(BuiltInCategory.OST_Rebar) };
            rebar.TypeId = barType?.Id ?? ElementId.InvalidElementId;
            return rebar;
        }
    
        public static Rebar CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType, Element host, XYZ norm, IList<Curve> curves,
            BarTerminationsData barTerminationsData, bool useExistingShapeIfPossible, bool createNewShape) =>
            Place(doc, barType, host, style, curves, barTerminationsData);

        public static Rebar CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType, RebarHookType startHook, RebarHookType endHook,
            Element host, XYZ norm, IList<Curve> curves, RebarHookOrientation startHookOrient, RebarHookOrientation endHookOrient,
            bool useExistingShapeIfPossible, bool createNewShape) =>
            Place(doc, barType, host, style, curves, null);
    

        /// <summary>
        /// The shape argument is ignored and ShapeId stays invalid, unlike Revit, where the bar
        /// takes the given shape.
        /// </summary>
        public static Rebar CreateFromCurvesAndShape(Document doc, RebarShape rebarShape, RebarBarType barType, Element host, XYZ norm, IList<Curve> curves,
            BarTerminationsData barTerminationsData) =>
            Place(doc, barType, host, RebarStyle.Standard, curves, barTerminationsData);
    
        public static RebarFreeFormCreationResult CreateFreeForm(Document doc, RebarBarType barType, Element host, IList<CurveLoop> curves, RebarStyle style) =>
            new RebarFreeFormCreationResult { Rebar = Place(doc, barType, host, style, curves.SelectMany(l => l).ToList(), null) };
        public ElementId ShapeId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetShapeId() => ShapeId;
        public RebarShapeDrivenAccessor ShapeDrivenAccessor { get; } = new RebarShapeDrivenAccessor();
        /// <summary>
        /// Always true in this stub; Revit gives false for free-form bars.
        /// </summary>
        public bool IsRebarShapeDriven() => true;
        public RebarShapeDrivenAccessor GetShapeDrivenAccessor() => ShapeDrivenAccessor;
        public bool CanApplyPresentationMode(Autodesk.Revit.DB.View dBView) => true;
        public void SetPresentationMode(Autodesk.Revit.DB.View dBView, RebarPresentationMode presentationMode) { }
        public void SetUnobscuredInView(Autodesk.Revit.DB.View dBView, bool unobscured) { }
        public RebarLayoutRule LayoutRule => ShapeDrivenAccessor.LayoutRule;
        /// <summary>The bar's centre line: the stand-in gives back the curves it was made from.</summary>
        public IList<Curve> GetCenterlineCurves(bool adjustForSelfIntersection, bool suppressHooks, bool suppressBendRadius, MultiplanarOption multiplanarOption, int barPositionIndex) =>
            new List<Curve>(Curves);
        public static Rebar CreateFromCurvesAndShape(Document doc, RebarShape rebarShape, RebarBarType barType, RebarHookType startHook, RebarHookType endHook, Element host, XYZ norm, IList<Curve> curves,
            RebarHookOrientation startHookOrient, RebarHookOrientation endHookOrient) =>
            Place(doc, barType, host, RebarStyle.Standard, curves, null);
        public static Rebar CreateFreeForm(Document doc, RebarBarType barType, Element host, IList<IList<Curve>> curves, out RebarFreeFormValidationResult error)
        {
            error = RebarFreeFormValidationResult.Success;
            return Place(doc, barType, host, RebarStyle.Standard, curves.SelectMany(c => c).ToList(), null);
        }
        /// <summary>
        /// Always Left in this stub, whatever the bar was made with.
        /// </summary>
        public RebarHookOrientation GetHookOrientation(int end) => RebarHookOrientation.Left;
        /// <summary>
        /// Checks only against Quantity; IncludeFirstBar and IncludeLastBar are not consulted,
        /// unlike Revit, where an excluded end bar does not exist.
        /// </summary>
        public bool DoesBarExistAtPosition(int barPosition) => barPosition >= 0 && barPosition < Quantity;
    }
}
