// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in: elements of the document pass unless the view hides them.</summary>
    public class VisibleInViewFilter : ElementFilter
    {
        private readonly Document _doc;
        private readonly ElementId _viewId;
        public VisibleInViewFilter(Document document, ElementId viewId) { _doc = document; _viewId = viewId; }
        public override bool PassesFilter(Element element) =>
            !(_doc.GetElement(_viewId) is View v) || !v.HiddenElementIds.Contains(element.Id);
    }
}
