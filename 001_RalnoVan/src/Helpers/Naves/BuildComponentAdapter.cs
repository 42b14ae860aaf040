/*
 * One support picked for a shed, read once from the model: a placed column or a footing, with its
 * foot point and its top elevation in project coordinates (a support picked inside a link is
 * already moved by the link's transform).
 */
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers.Naves
{
    public sealed class BuildComponentAdapter
    {
        public BuildComponentAdapter(ElementId id, XYZ pie, double topeFt, bool esColumna)
        {
            Id = id;
            Pie = pie;
            TopeFt = topeFt;
            IsColumn = esColumna;
        }

        public ElementId Id { get; }
        /// <summary>Foot of the support: where a column stands or the centre of a footing's top.</summary>
        public XYZ Pie { get; }
        /// <summary>Top elevation: a column's top, a footing's upper face.</summary>
        public double TopeFt { get; }
        public bool IsColumn { get; }
        public bool IsFooting => !IsColumn;
    }
}
