/*
 * Runs the view set chain on an in-memory document. SyncViewTemplates turns the selected proposals
 * of a PlanDelJuego into view templates taken from ViewTemplateCatalog. JuegoDeVistasHandler
 * analyses the active document into a plan, ViewBuilder builds section views from proposals, and
 * TemplateAnalyzer reports on the model. Each test starts from PlanDocument, and the reuse test
 * depends on the template from the first sync staying in the document.
 */
using System.Linq;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Commands.ViewTemplates;
using ContractDocuments;
using MelmeBex.Models.ViewTemplates;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The view set chain: catalogue definitions, templates and views made from a plan, and the model analysis.
    public class ViewTemplateChainTests
    {
        /// <summary>
        /// A level at elevation 0 and a floor plan view family type; the section test adds its own
        /// section type on top.
        /// </summary>
        private static Document PlanDocument()
        {
            var doc = new Document();
            Level.Create(doc, 0.0);
            doc.Add(new ViewFamilyType { ViewFamily = ViewFamily.FloorPlan });
            return doc;
        }

        [Fact]
        public void SyncBuildsTheArchitecturalPlanTemplateFromTheCatalogue()
        {
            var doc = PlanDocument();
            var plan = new PlanDelJuego();
            // One selected proposal with the architectural plan purpose, so the run should create
            // exactly one template, named after the catalogue definition.
            plan.Vistas.Add(new VistaPropuesta { Plantilla = PlanPurpose.ArqPlanta, Especialidad = Discipline2.Arquitectura, Seleccionada = true, Estado = EstadoPropuesta.Existe });

            TemplateRunStats stats = ViewTemplateBuilder.SyncViewTemplates(doc, plan, new TemplateOptions());

            Assert.Equal(1, stats.PlantillasCreadas);
            Assert.Equal(0, stats.Errores);
            View template = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Single(v => v.IsTemplate);
            ViewTemplate def = ViewTemplateCatalog.FindTemplate(PlanPurpose.ArqPlanta);
            Assert.Equal(def.Nombre, template.Name);
            Assert.Equal(ViewDetailLevel.Fine, template.DetailLevel);
            Assert.Equal(DisplayStyle.HLR, template.DisplayStyle);
        }

        [Fact]
        public void TheHandlerAnalysesTheActiveDocumentIntoAPlan()
        {
            var doc = PlanDocument();
            Level nivel = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Single();
            for (int i = 0; i < 3; i++)
                doc.Add(new FamilyInstance { Category = new Category { Id = new ElementId(BuiltInCategory.OST_Doors) }, LevelId = nivel.Id });
            PlanDelJuego analizado = null;
            string error = null;
            // With Crear off, the handler passes the analysed plan to OnAnalizado and failures to
            // OnError, and the lambdas store both in locals for the assertions.
            var handler = new JuegoDeVistasHandler { Crear = false, OnAnalizado = p => analizado = p, OnError = e => error = e };

            // The UIApplication is built on a null application; only its active UI document is
            // set.
            handler.Execute(new UIApplication(null!) { ActiveUIDocument = new UIDocument(doc) });

            Assert.Null(error);
            Assert.NotNull(analizado);
            Assert.Contains(analizado.Vistas, v => v.Plantilla == PlanPurpose.ArqPlanta && v.Estado == EstadoPropuesta.Nueva);
            Assert.All(analizado.Vistas, v => Assert.Equal(v.Definicion.Especialidad, v.Especialidad));
        }

        [Fact]
        public void ASecondSyncWithoutUpdateReusesTheTemplate()
        {
            var doc = PlanDocument();
            var plan = new PlanDelJuego();
            plan.Vistas.Add(new VistaPropuesta { Plantilla = PlanPurpose.ArqPlanta, Seleccionada = true, Estado = EstadoPropuesta.Existe });
            ViewTemplateBuilder.SyncViewTemplates(doc, plan, new TemplateOptions());

            // Repeating the call with default options must neither create nor update anything, and
            // only one template remains in the document.
            TemplateRunStats again = ViewTemplateBuilder.SyncViewTemplates(doc, plan, new TemplateOptions());

            Assert.Equal(0, again.PlantillasCreadas);
            Assert.Equal(0, again.PlantillasActualizadas);
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>(), v => v.IsTemplate);
        }

        [Fact]
        public void PipeTemplatesCarryOneFilterPerPipeSystemAndDisciplinesKeepTheHostNumbers()
        {
            ViewTemplate agua = ViewTemplateCatalog.FindTemplate(PlanPurpose.IsAgua);
            var sistemas = agua.Filtros.Where(f => f.Tipo == FilterKind.Sistema).ToList();
            Assert.Equal(7, sistemas.Count);
            Assert.True(sistemas.Single(f => f.Grupo == PipeSystem.AguaFria).Visible);
            Assert.False(sistemas.Single(f => f.Grupo == PipeSystem.Desague).Visible);
            // The casts fix the Especialidad enum numbers: architecture must stay 1 and structure
            // 2.
            Assert.Equal(1, (int)ViewTemplateCatalog.FindTemplate(PlanPurpose.ArqPlanta).Especialidad);
            Assert.Equal(2, (int)ViewTemplateCatalog.FindTemplate(PlanPurpose.EstLosas).Especialidad);
        }

        [Theory]
        [InlineData(VistaEspecial.CorteLongitudinal)]
        [InlineData(VistaEspecial.CorteTransversal)]
        public void SectionProposalsCutThroughTheBuildingAndLookIntoIt(VistaEspecial especial)
        {
            // A 20 × 12 m building with no stair: both sections cut through its centre.
            const double Ft = 3.280839895013123;
            var doc = PlanDocument();
            doc.Add(new ViewFamilyType { ViewFamily = ViewFamily.Section });
            // The building box runs from 0 to 20 in x, 0 to 12 in y and 0 to 6 in height, so its
            // plan centre is (10, 6) m.
            var plan = new PlanDelJuego { Caja = new CajaEdificio(0, 0, 0, 20, 12, 6) };
            var p = new VistaPropuesta { Plantilla = PlanPurpose.ArqCorte, Especial = especial, Nombre = "CORTE" };

            BoundingBoxXYZ caja = new ViewBuilder(doc, plan).CreateView(p, null).CropBox;

            // The cut plane (the box's near face) passes through the centre, and the far face lies
            // beyond the building on the side the view looks to.
            XYZ corte = caja.Transform.OfPoint(new XYZ(0, 0, caja.Max.Z));
            XYZ lejos = caja.Transform.OfPoint(new XYZ(0, 0, caja.Min.Z));
            Assert.Equal(10 * Ft, corte.X, 6);
            Assert.Equal(6 * Ft, corte.Y, 6);
            // The far face only has to fall outside the footprint on some side; the failure
            // message converts it back to metres.
            Assert.True(lejos.X < 0 || lejos.X > 20 * Ft || lejos.Y < 0 || lejos.Y > 12 * Ft, $"far face at ({lejos.X / Ft:F2}, {lejos.Y / Ft:F2}) m");
        }

        [Fact]
        public void AnalysisOfAnEmptyModelCountsNoElements()
        {
            var doc = PlanDocument();

            // A document holding only the plan setup should count no elements and no rooms, and
            // still report success.
            ModelAnalysisReport report = new TemplateAnalyzer(doc).Analyze();

            Assert.True(report.Success);
            Assert.Equal(0, report.TotalElements);
            Assert.Equal(0, report.RoomCount);
        }
    }
}
