// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB.Architecture
{
    public class Stairs : Element
    {
        public System.Collections.Generic.List<ElementId> Runs { get; } = new System.Collections.Generic.List<ElementId>();
        public System.Collections.Generic.List<ElementId> Landings { get; } = new System.Collections.Generic.List<ElementId>();
        public System.Collections.Generic.List<ElementId> Supports { get; } = new System.Collections.Generic.List<ElementId>();
        public System.Collections.Generic.ICollection<ElementId> GetStairsRuns() => Runs;
        public System.Collections.Generic.ICollection<ElementId> GetStairsLandings() => Landings;
        public System.Collections.Generic.ICollection<ElementId> GetStairsSupports() => Supports;
        public int DesiredRisersNumber { get; set; }
        public double BaseElevation { get; set; }
        /// <summary>
        /// Always an empty list here; Revit returns the ids of the railings hosted on these stairs.
        /// </summary>
        public System.Collections.Generic.ICollection<ElementId> GetAssociatedRailings() => new System.Collections.Generic.List<ElementId>();
    }
}
