using System.Linq;
using App.Quantities;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Models.Metrados;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Quantities
{
    // The quantity take-off job: the concrete, steel and masonry services read a model's elements.
    public class TakeoffTests
    {
        internal const double M3 = 1 / (0.3048 * 0.3048 * 0.3048); // ft³ per m³
        internal const double M2 = 1 / (0.3048 * 0.3048);

        internal static Parameter Param(BuiltInParameter bip, double value)
        {
            var p = new Parameter(bip.ToString(), StorageType.Double) { Id = new ElementId((long)bip) };
            p.Set(value);
            return p;
        }

        internal static (Document doc, Level level, Material concreto) Model()
        {
            var doc = new Document();
            var level = doc.Add(new Level { Name = "PISO 1", Elevation = 0 });
            var concreto = doc.Add(new Material { Name = "Concreto f'c=210", MaterialClass = "Concrete" });
            return (doc, level, concreto);
        }

        [Fact]
        public void ConcreteColumnVolumeComesFromItsConcreteMaterial()
        {
            var (doc, level, concreto) = Model();
            // A 0.30 x 0.30 m column, 3.00 m high: 0.27 m³ of concrete.
            var col = doc.Add(new FamilyInstance { Name = "C-1", LevelId = level.Id, StructuralMaterialType = StructuralMaterialType.Concrete,
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) } });
            col.MaterialVolumes[concreto.Id] = 0.27 * M3;

            var service = new ConcreteQuantityExtractor(new RevitDocumentService(doc));
            var items = service.ExtraerElementos(new FiltroMetradoDto()).ToList();

            var c = Assert.Single(items);
            Assert.Equal(0.27, c.Volumen, 6);
            Assert.Equal("PISO 1", c.Nivel);
            Assert.Equal(0.2835, c.VolumenConDesperdicio, 6);   // the region's 5 % concrete waste
            Assert.Equal(0.27, service.ObtenerResumen(items).VolumenTotal, 6);
        }
    }
}
