// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Electrical
{
    public class Conduit : MEPCurve
    {
        public static Conduit Create(Document document, ElementId conduitType, XYZ startPoint, XYZ endPoint, ElementId levelId) =>
            document.Add(new Conduit { TypeId = conduitType, LevelId = levelId, Location = new LocationCurve(Line.CreateBound(startPoint, endPoint)) });
    }
}
