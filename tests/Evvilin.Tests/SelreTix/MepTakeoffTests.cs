using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Electrical.Catalog;
using SelreTix.Utils;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Takeoff lines of the discipline windows: grouped by category and type, runs in metres, and
    // pipes split between sanitary and fire protection by their system classification.
    public class MepTakeoffTests
    {
        private static Pipe Tubo(Document doc, ElementId tipo, double pies, string clase)
        {
            var tubo = new Pipe
            {
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_PipeCurves), Name = "Tuberías" },
                TypeId = tipo,
                Location = new LocationCurve(Line.CreateBound(new XYZ(0, 0, 0), new XYZ(pies, 0, 0)))
            };
            var clasificacion = new Parameter("System Classification", StorageType.String) { Id = new ElementId(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM) };
            clasificacion.Set(clase);
            tubo.Parameters.Add(clasificacion);
            return doc.Add(tubo);
        }

        [Fact]
        public void PipesAreMeasuredInMetresPerTypeAndSplitByFireClassification()
        {
            var doc = new Document();
            ElementId pvc = doc.Add(new PipeType { Name = "PVC 4\"" }).Id;
            Tubo(doc, pvc, 10 / 0.3048, "Sanitary");
            Tubo(doc, pvc, 5 / 0.3048, "Sanitary");
            Tubo(doc, pvc, 7 / 0.3048, "Fire Protection Wet");

            BudgetLine sanitario = MetradoMep.Partidas(doc, FacadeBridge.Sanitario).Single();
            BudgetLine incendios = MetradoMep.Partidas(doc, FacadeBridge.ContraIncendios).Single();

            Assert.Equal("m", sanitario.Unidad);
            Assert.Equal(2, sanitario.Elementos);
            Assert.Equal(15, sanitario.Cantidad, 6);
            Assert.Equal(7, incendios.Cantidad, 6);
            Assert.Empty(MetradoMep.Partidas(doc, FacadeBridge.Electrico));
        }

        [Fact]
        public void SendingFailsWithAWarningWhenTheSuiteOffersNoSealing()
        {
            var (elementos, _, _, _) = FacadeBridge.GetQuantities(null, FacadeBridge.Sanitario, out string aviso);

            Assert.Equal(-1, elementos);
            Assert.False(string.IsNullOrEmpty(aviso));
        }
    }
}
