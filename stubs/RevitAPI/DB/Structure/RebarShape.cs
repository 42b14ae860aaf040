// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Structure
{
    public class RebarShape : ElementType
    {
        public RebarStyle RebarStyle { get; set; }
        /// <summary>The shape's segments as drawn in the browser; the stand-in keeps none.</summary>
        public System.Collections.Generic.IList<Curve> GetCurvesForBrowser() => new System.Collections.Generic.List<Curve>();
    }
}
