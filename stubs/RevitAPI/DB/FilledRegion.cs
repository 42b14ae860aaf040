// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class FilledRegion : Element
    {
        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, System.Collections.Generic.IList<CurveLoop> boundaries) => document.Add(new FilledRegion { TypeId = typeId, OwnerViewId = viewId });
        public System.Collections.Generic.IList<CurveLoop> Boundaries { get; } = new System.Collections.Generic.List<CurveLoop>();
        public System.Collections.Generic.IList<CurveLoop> GetBoundaries() => Boundaries;
    }
}
