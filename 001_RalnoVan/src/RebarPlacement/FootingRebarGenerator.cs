/*
 * Places the mesh of one footing for the automatic rebar job, through FootingRebarBuilder.
 */
using Autodesk.Revit.DB;
using RalnoVan.Models;

namespace RebarPlacement
{
    public class FootingRebarGenerator
    {
        private readonly FootingRebarBuilder _builder;

        public FootingRebarGenerator(Document doc)
        {
            _builder = new FootingRebarBuilder(doc);
        }

        public void Generate(Element footing, FootingRebarConfig config) => _builder.PlaceRebar(footing, config);
    }
}
