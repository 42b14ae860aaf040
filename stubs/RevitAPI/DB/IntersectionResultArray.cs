// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class IntersectionResultArray : System.Collections.Generic.List<IntersectionResult>
    {
        public int Size => Count;
    }
}
