/*
 * Checks the takeoff lines and the send-to-quantities step. MetradoMep.Partidas turns a
 * discipline's pipes into budget lines grouped by category and type. It sums lengths from location
 * curves in metres and sorts pipes into sanitary or fire protection by the system-classification
 * parameter. Fire lines also carry a hazard class read from the system name.
 * FacadeBridge.GetQuantities stamps the budget item into the TELVIVIO_PARTIDA parameter of the
 * chosen discipline's elements and reports how many were stamped. That works only after the facade
 * type's initializer has run and a UI document is active.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Electrical.Catalog;
using MelmeBex.Services.Cuantificacion;
using SelreTix.Utils;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Takeoff lines of the discipline windows: grouped by category and type, runs in metres, and
    // pipes split between sanitary and fire protection by their system classification; "send to
    // quantities" stamps the discipline's elements through the suite's facade.
    public class MepTakeoffTests
    {
        /// <summary>
        /// Builds a pipe of the given type, pies feet long along x, with its system classification
        /// set from clase, and adds it to the document.
        /// </summary>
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
            // Two sanitary runs of 10 m and 5 m of the same type make one line: 2 elements and 15
            // m.
            Tubo(doc, pvc, 10 / 0.3048, "Sanitary");
            Tubo(doc, pvc, 5 / 0.3048, "Sanitary");
            // Classified "Fire Protection Wet", this 7 m run goes to the fire line instead of the
            // sanitary one.
            Tubo(doc, pvc, 7 / 0.3048, "Fire Protection Wet");

            BudgetLine sanitario = MetradoMep.Partidas(doc, FacadeBridge.Sanitario).Single();
            BudgetLine incendios = MetradoMep.Partidas(doc, FacadeBridge.ContraIncendios).Single();

            Assert.Equal("m", sanitario.Unidad);
            Assert.Equal(2, sanitario.Elementos);
            Assert.Equal(15, sanitario.Cantidad, 6);
            Assert.Equal(7, incendios.Cantidad, 6);
            // No electrical elements exist, so that discipline gives no lines.
            Assert.Empty(MetradoMep.Partidas(doc, FacadeBridge.Electrico));
        }

        [Fact]
        public void FireLinesCarryTheHazardClassTheirSystemNames()
        {
            var doc = new Document();
            ElementId acero = doc.Add(new PipeType { Name = "Acero 2\"" }).Id;
            // Same type and classification, but each system name gives its own hazard class.
            // "Riesgo Ordinario" gives MEDIO, "Light Hazard" gives LEVE and "FP-01" gives an empty
            // class.
            Sistema(Tubo(doc, acero, 3, "Fire Protection Wet"), "Rociadores Riesgo Ordinario");
            Sistema(Tubo(doc, acero, 3, "Fire Protection Wet"), "Sprinkler Light Hazard");
            Sistema(Tubo(doc, acero, 3, "Fire Protection Wet"), "FP-01");

            var riesgos = MetradoMep.Partidas(doc, FacadeBridge.ContraIncendios).Select(p => p.Riesgo).ToList();

            // Three lines come back, in an order other than the one the pipes were added in.
            Assert.Equal(new[] { "", "LEVE", "MEDIO" }, riesgos);
        }

        [Fact]
        public void SendingStampsTheBudgetItemOnTheDisciplinesElementsAndCountsThem()
        {
            var doc = new Document();
            ElementId pvc = doc.Add(new PipeType { Name = "PVC 4\"" }).Id;
            // All three pipes get the empty TELVIVIO_PARTIDA parameter, so only the discipline
            // filter decides which are stamped.
            Pipe[] sanitarios = { Partida(Tubo(doc, pvc, 10, "Sanitary")), Partida(Tubo(doc, pvc, 5, "Sanitary")) };
            Pipe incendio = Partida(Tubo(doc, pvc, 7, "Fire Protection Wet"));
            // FacadeBridge finds the suite among the loaded assemblies, as in Revit.
            RuntimeHelpers.RunClassConstructor(typeof(MetradoMepFacade).TypeHandle);
            // GetQuantities reads the document to stamp from the active UI document.
            var uiApp = new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(doc) };

            // Returns the stamped element count and the line count, with two further values
            // ignored here; an empty aviso means no warning.
            var (sellados, partidas, _, _) = FacadeBridge.GetQuantities(uiApp, FacadeBridge.Sanitario, out string aviso);

            Assert.Equal(string.Empty, aviso);
            Assert.Equal(2, sellados);
            Assert.Equal(1, partidas);
            // Both sanitary pipes receive the item code and description of the single sanitary
            // line.
            Assert.All(sanitarios, t => Assert.Equal("08.01.01 - TUBERIA SANITARIA", t.LookupParameter("TELVIVIO_PARTIDA").AsString()));
            // The fire pipe's parameter stays unset because it belongs to another discipline.
            Assert.Null(incendio.LookupParameter("TELVIVIO_PARTIDA").AsString());
        }

        /// <summary>
        /// Adds an empty TELVIVIO_PARTIDA string parameter and returns the same pipe, so the call
        /// can wrap Tubo.
        /// </summary>
        private static Pipe Partida(Pipe tubo)
        {
            // The TELVIVIO_* parameters as bound on the pipe category.
            tubo.Parameters.Add(new Parameter("TELVIVIO_PARTIDA", StorageType.String));
            return tubo;
        }

        /// <summary>
        /// Sets the System Name parameter that the fire lines read their hazard class from.
        /// </summary>
        private static void Sistema(Pipe tubo, string nombre)
        {
            var sistema = new Parameter("System Name", StorageType.String) { Id = new ElementId(BuiltInParameter.RBS_SYSTEM_NAME_PARAM) };
            sistema.Set(nombre);
            tubo.Parameters.Add(sistema);
        }
    }
}
