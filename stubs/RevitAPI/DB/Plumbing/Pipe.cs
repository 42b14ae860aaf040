// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        /// <summary>Puts a straight pipe between the points into the document, with a connector at each end.</summary>
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            var pipe = document.Add(new Pipe { TypeId = pipeTypeId, LevelId = levelId, Location = new LocationCurve(Line.CreateBound(startPoint, endPoint)) });
            pipe.ConnectorManager.Connectors.Insert(new Connector { Owner = pipe, Origin = startPoint });
            pipe.ConnectorManager.Connectors.Insert(new Connector { Owner = pipe, Origin = endPoint });
            return pipe;
        }
    }
}
