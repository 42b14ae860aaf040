// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class CurtainGrid
    {
        public System.Collections.Generic.List<ElementId> UGridLineIds { get; } = new System.Collections.Generic.List<ElementId>();
        public System.Collections.Generic.ICollection<ElementId> GetUGridLineIds() => UGridLineIds;
        public System.Collections.Generic.List<ElementId> VGridLineIds { get; } = new System.Collections.Generic.List<ElementId>();
        public System.Collections.Generic.ICollection<ElementId> GetVGridLineIds() => VGridLineIds;
        public CurtainGridLine AddGridLine(bool isUGridLine, XYZ position, bool oneSegmentOnly) => new CurtainGridLine();
    }
}
