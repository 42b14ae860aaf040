// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Structure
{
    public class RebarCoverType : ElementType
    {
        public double CoverDistance { get; set; }
        public static RebarCoverType Create(Document doc, string name, double coverDistance) =>
            doc.Add(new RebarCoverType { Name = name, CoverDistance = coverDistance });
    }
}
