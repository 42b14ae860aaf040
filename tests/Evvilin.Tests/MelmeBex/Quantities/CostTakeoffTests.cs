using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Quantities
{
    // The costs window's take-off from the model (RevitCostExtractor): the budget lines' quantities come
    // from the concrete, steel and masonry services over the model's elements.
    public class CostTakeoffTests
    {
        [Fact]
        public void ConcreteColumnBecomesABudgetLineWithItsVolume()
        {
            var (doc, level, concreto) = TakeoffTests.Model();
            var col = doc.Add(new FamilyInstance { Name = "C-1", LevelId = level.Id, StructuralMaterialType = StructuralMaterialType.Concrete,
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) } });
            col.MaterialVolumes[concreto.Id] = 0.27 * TakeoffTests.M3;

            var lineas = new Budgeting.RevitCostExtractor(doc).ExtractElements();

            var linea = Assert.Single(lineas.Where(l => l.ElementId == (int)col.Id.Value));
            Assert.Equal(0.27m, decimal.Round(linea.Volumen, 6));
            Assert.Equal("PISO 1", linea.Nivel);
        }
    }
}
