// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Architecture
{
    public class StairsLanding : Element
    {
        public Stairs Stairs { get; set; }
        public Stairs GetStairs() => Stairs;
        /// <summary>Sketching a landing between two runs is the host's work: none is made here.</summary>
        public static System.Collections.Generic.IList<ElementId> CreateAutomaticLanding(Document document, ElementId firstRunId, ElementId secondRunId) => new System.Collections.Generic.List<ElementId>();
    }
}
