// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class DetailCurve : Element
    {
        public Curve GeometryCurve { get; set; }
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
    }
}
