// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Structure
{
    public class RebarHookType : ElementType
    {
        public double HookAngle { get; set; }
        public double StraightLineMultiplier { get; set; }

        /// <summary>Stand-in: puts a new hook type into the document.</summary>
        public static RebarHookType Create(Document doc, double angle, double multiplier) =>
            doc.Add(new RebarHookType { HookAngle = angle, StraightLineMultiplier = multiplier });
    }
}
