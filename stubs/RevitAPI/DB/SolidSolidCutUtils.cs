// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in: solid cuts are the host's work; no element may cut another.</summary>
    public static class SolidSolidCutUtils
    {
        public static bool IsAllowedForSolidCut(Element element) => false;
        public static System.Collections.Generic.ICollection<ElementId> GetCuttingSolids(Element element) => new System.Collections.Generic.List<ElementId>();
        public static bool CanElementCutElement(Element cuttingElement, Element cutElement, out CutFailureReason reason)
        {
            reason = CutFailureReason.CutFailureNotAllowed;
            return false;
        }
        public static void AddCutBetweenSolids(Document document, Element solidToBeCut, Element cuttingSolid) { }
        public static void RemoveCutBetweenSolids(Document document, Element first, Element second) { }
        public static bool CutExistsBetweenElements(Element first, Element second, out bool firstCutsSecond) { firstCutsSecond = false; return false; }
    }
}
