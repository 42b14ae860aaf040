// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class Wall : Element
    {
        public WallType WallType { get; set; }
        public StructuralWallUsage StructuralUsage { get; set; }
        public double Width => WallType?.Width ?? 0;
        public XYZ Orientation { get; set; } = XYZ.BasisY;
    }
}
