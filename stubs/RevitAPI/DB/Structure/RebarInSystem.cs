// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Structure
{
    public class RebarInSystem : Element
    {
        public ElementId SystemId { get; set; } = ElementId.InvalidElementId;
        public int Quantity { get; set; } = 1;
        public double TotalLength { get; set; }
        public ElementId GetHostId() => HostId;
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
        /// <summary>Stand-in for the host's conversion: each bar of the system becomes a Rebar with its count, length and host.</summary>
        internal static System.Collections.Generic.IList<ElementId> FreeBars(Document doc, Element system)
        {
            var nuevas = new System.Collections.Generic.List<ElementId>();
            foreach (var bar in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<RebarInSystem>(new FilteredElementCollector(doc)), b => b.SystemId == system.Id)))
            {
                var rebar = doc.Add(new Rebar { HostId = bar.HostId, Quantity = bar.Quantity, TotalLength = bar.TotalLength });
                rebar.TypeId = bar.TypeId;
                nuevas.Add(rebar.Id);
                doc.Delete(bar.Id);
            }
            doc.Delete(system.Id);
            return nuevas;
        }
    }
}
