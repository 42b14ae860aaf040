/*
 * Tests the descriptive-report job. The first test builds ProjectReportViewModel on a model with
 * one wall and checks that the selected disciplines, the extracted project and the report follow
 * from what the model holds. The second test calls TakeoffReportBuilder directly and checks that
 * plumbing fixtures and pipe fittings are counted in separate rows of the sanitary discipline's
 * table.
 */
using System.Linq;
using App.BrickEdges;
using Autodesk.Revit.DB;
using MelmeBex.Models.MemoriaDescriptiva;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Quantities
{
    // The descriptive-report job: the window's view model extracts the model by discipline and
    // builds the report for the disciplines the model holds.
    public class DescriptiveReportTests
    {
        [Fact]
        public void ReportCoversTheDisciplinesPresentInTheModel()
        {
            var (doc, level, _) = TakeoffTests.Model();
            doc.ProjectInformation.Name = "Vivienda";
            doc.ProjectInformation.ClientName = "Ana";
            var wall = doc.Add(new Wall { Name = "M-1", LevelId = level.Id, Category = new Category { Id = new ElementId(BuiltInCategory.OST_Walls) } });
            wall.Parameters.Add(TakeoffTests.Param(BuiltInParameter.HOST_AREA_COMPUTED, 10 * TakeoffTests.M2));

            // Constructing the view model is enough here: the asserts read the extracted model and
            // the report right after it.
            var vm = new ProjectReportViewModel(doc);

            // With only a wall in the model, architecture is the only discipline selected.
            Assert.Equal(new[] { DocumentDiscipline.Arquitectura }, vm.Config.DisciplinasSeleccionadas.ToArray());
            Assert.Equal("Vivienda", vm.Modelo!.Proyecto.NombreProyecto);
            Assert.Equal("Vivienda", vm.Reporte!.ProjectName);
            Assert.Equal("Ana", vm.Reporte.ClientName);
            Assert.NotEmpty(vm.Reporte.Sections);
        }

        [Fact]
        public void SanitaryTakeoffCountsFixturesAsFixturesAndFittingsAsFittings()
        {
            var (doc, level, _) = TakeoffTests.Model();
            // Two plumbing fixtures and one pipe fitting, so the expected counts are 2 and 1.
            foreach (var cat in new[] { BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_PipeFitting })
                doc.Add(new FamilyInstance { LevelId = level.Id, Category = new Category { Id = new ElementId(cat) } });

            // The second argument is passed as null, and the builder still produces the
            // per-discipline tables.
            var modelo = new Excavation.TakeoffReportBuilder().BuildReport(doc, null);

            // Single fails unless the sanitary discipline appears exactly once in the report.
            var cuadro = modelo.Especialidades.Single(e => e.Disciplina == DocumentDiscipline.Instalaciones_Sanitarias).Cuadro;
            Assert.Equal(2, cuadro.Single(r => r.Descripcion == "Aparatos sanitarios").Cantidad);
            Assert.Equal(1, cuadro.Single(r => r.Descripcion == "Accesorios de tubería").Cantidad);
        }
    }
}
