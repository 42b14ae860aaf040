// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Stand-in: void cuts are the host's work; nothing is cut here.</summary>
    public static class InstanceVoidCutUtils
    {
        public static ICollection<ElementId> GetElementsBeingCut(Element cuttingInstance) => new List<ElementId>();
        public static ICollection<ElementId> GetCuttingVoidInstances(Element element) => new List<ElementId>();
        public static bool CanBeCutWithVoid(Element element) => false;
        public static void AddInstanceVoidCut(Document document, Element element, Element cuttingInstance) { }
        public static bool InstanceVoidCutExists(Element element, Element cuttingInstance) => false;
        public static void RemoveInstanceVoidCut(Document document, Element element, Element cuttingInstance) { }
    }
}
