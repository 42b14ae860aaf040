// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.Creation
{
    /// <summary>The host's element factory; nothing is created here.</summary>
    public class Document
    {
        /// <summary>Stand-in: cutting openings is the host's work; an opening element is returned without a document.</summary>
        public Autodesk.Revit.DB.Opening NewOpening(Autodesk.Revit.DB.Wall wall, Autodesk.Revit.DB.XYZ pntStart, Autodesk.Revit.DB.XYZ pntEnd) => new Autodesk.Revit.DB.Opening { IsRectBoundary = true };
    }
}
