// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Architecture
{
    public class Railing : Element
    {
        public System.Collections.Generic.List<Curve> Path { get; } = new System.Collections.Generic.List<Curve>();
        public System.Collections.Generic.IList<Curve> GetPath() => Path;
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
        public static Railing Create(Document document, CurveLoop curveLoop, ElementId railingTypeId, ElementId baseLevelId) { var r = document.Add(new Railing { TypeId = railingTypeId, LevelId = baseLevelId }); foreach (Curve c in curveLoop) r.Path.Add(c); return r; }
    }
}
