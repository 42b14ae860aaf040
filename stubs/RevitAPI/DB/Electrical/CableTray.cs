// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Electrical
{
    public class CableTray : MEPCurve
    {
        public static CableTray Create(Document document, ElementId cableTrayType, XYZ startPoint, XYZ endPoint, ElementId levelId) =>
            document.Add(new CableTray { TypeId = cableTrayType, LevelId = levelId, Location = new LocationCurve(Line.CreateBound(startPoint, endPoint)) });
    }
}
