// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; set; }
        /// <summary>Stand-in: joins are the host's work; no element is joined at either end.</summary>
        public ElementArray get_ElementsAtJoin(int end) => new ElementArray();
    }
}
