using Autodesk.Revit.DB;
using RalnoVan.Models;

namespace RebarPlacement
{
    public partial class BorePileRebarGenerator
    {
        /// <summary>The automatic rebar job's name for placing one pile.</summary>
        public void Generate(Element pile, BorePileRebarConfig config) => PlaceBorePileRebar(pile, config);
    }
}
