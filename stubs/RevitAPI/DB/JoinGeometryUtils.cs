// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in: joins are the host's work; nothing is joined.</summary>
    public static class JoinGeometryUtils
    {
        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) => new List<ElementId>();
        public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement) { }
        public static void JoinGeometry(Document document, Element firstElement, Element secondElement) { }
        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) => false;
        public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement) => false;
        public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement) { }
    }
}
