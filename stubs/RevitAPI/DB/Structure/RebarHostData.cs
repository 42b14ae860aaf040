// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Structure
{
    /// <summary>Host data of an element that can hold bars; the stand-in treats walls, floors and structural elements as hosts.</summary>
    public class RebarHostData
    {
        private readonly Element _host;
        private RebarHostData(Element host) { _host = host; }
        public static RebarHostData GetRebarHostData(Element element) =>
            element is Wall || element is Floor || element is FamilyInstance || element is WallFoundation ? new RebarHostData(element) : null;
        public bool IsValidHost() => _host != null;
        public System.Collections.Generic.IList<AreaReinforcement> GetAreaReinforcementsInHost() =>
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<AreaReinforcement>(new FilteredElementCollector(_host.Document)), r => r.HostId == _host.Id));
        public System.Collections.Generic.IList<PathReinforcement> GetPathReinforcementsInHost() =>
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<PathReinforcement>(new FilteredElementCollector(_host.Document)), r => r.HostId == _host.Id));
        public System.Collections.Generic.IList<Rebar> GetRebarsInHost() =>
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<Rebar>(new FilteredElementCollector(_host.Document)), r => r.GetHostId() == _host.Id));
    }
}
