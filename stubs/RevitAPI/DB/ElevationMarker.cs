// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Keeps four elevation view ids; the origin and plan view id that Revit uses are ignored.
    /// </summary>
    public class ElevationMarker : Element
    {
        private readonly ElementId[] _views = { ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId };
        public int Scale { get; private set; }
        public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale) =>
            document.Add(new ElevationMarker { TypeId = viewFamilyTypeId, Scale = initialViewScale });
        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
        {
            ViewSection view = document.Add(new ViewSection { TypeId = TypeId, ViewType = ViewType.Elevation, Scale = Scale });
            _views[index] = view.Id;
            return view;
        }
        public ElementId GetViewId(int index) => _views[index];
        public bool HasElevations() => System.Array.Exists(_views, id => id != ElementId.InvalidElementId && Document?.GetElement(id) != null);
    }
}
