// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class WallType : HostObjAttributes
    {
        public WallKind Kind { get; set; } = WallKind.Basic;
        public double Width { get; set; }
        public WallFunction Function { get; set; } = WallFunction.Interior;
    }
}
