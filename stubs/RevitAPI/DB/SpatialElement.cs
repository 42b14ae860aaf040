// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class SpatialElement : Element
    {
        public string Number { get; set; } = string.Empty;
        public double Area { get; set; }
        public Level Level { get; set; }
    }
}
