// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Structure
{
    /// <summary>Path reinforcement: a system whose bars are RebarInSystem elements.</summary>
    public class PathReinforcement : Element
    {
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetHostId() => HostId;
        /// <summary>Turns the system's bars into free Rebar elements and removes the system; returns the new bars.</summary>
        public static System.Collections.Generic.IList<ElementId> RemovePathReinforcementSystem(Document doc, PathReinforcement system) =>
            RebarInSystem.FreeBars(doc, system);
    }
}
