// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve
    {
        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            document.Add(new Duct { TypeId = ductTypeId, LevelId = levelId, Location = new LocationCurve(Line.CreateBound(startPoint, endPoint)) });
    }
}
