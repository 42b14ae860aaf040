// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>Passes elements whose solid geometry meets the given element's; intersecting solids is the host's work, so the stand-in passes none.</summary>
    public class ElementIntersectsElementFilter : ElementFilter
    {
        public ElementIntersectsElementFilter(Element element) { Element = element; }
        public ElementIntersectsElementFilter(Element element, bool inverted) { Element = element; Inverted = inverted; }
        public Element Element { get; }
        public bool Inverted { get; }
        public override bool PassesFilter(Element element) => Inverted;
    }
}
