/*
 * Builds small in-memory Revit documents and runs the concrete, steel and masonry take-off
 * services on them through RevitDocumentService. The checks confirm that values stored in Revit's
 * internal feet come back in metres and kilograms. Model supplies the shared level and concrete
 * material, and Param and IntParam attach the built-in parameters that the services read. The last
 * test is separate: it calls VolumeHistoryStore.Save against a redirected configuration folder and
 * checks that a history file the store cannot parse is left as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
        /// <summary>
        /// Square feet per square metre; areas are multiplied by it before they are stored on a
        /// parameter.
        /// </summary>
        internal const double M2 = 1 / (0.3048 * 0.3048);

        /// <summary>
        /// The parameter's Id is the built-in parameter's own enum value, so a lookup by
        /// BuiltInParameter on the element finds it. The value is stored as given, so callers
        /// convert it to feet first.
        /// </summary>
        internal static Parameter Param(BuiltInParameter bip, double value)
        {
            var p = new Parameter(bip.ToString(), StorageType.Double) { Id = new ElementId((long)bip) };
            p.Set(value);
            return p;
        }

        internal static Parameter IntParam(BuiltInParameter bip, int value)
        {
            var p = new Parameter(bip.ToString(), StorageType.Integer) { Id = new ElementId((long)bip) };
            p.Set(value);
            return p;
        }

        /// <summary>
        /// Every take-off test starts from this document, which is why results are expected on the
        /// level named PISO 1.
        /// </summary>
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
            // The volume is stored only under the concrete material's id, which is where the test
            // expects the service to find it.
            col.MaterialVolumes[concreto.Id] = 0.27 * M3;

            var service = new ConcreteQuantityExtractor(new RevitDocumentService(doc));
            var items = service.ExtraerElementos(new FiltroMetradoDto()).ToList();

            var c = Assert.Single(items);
            Assert.Equal(0.27, c.Volumen, 6);
            Assert.Equal("PISO 1", c.Nivel);
            Assert.Equal(0.2835, c.VolumenConDesperdicio, 6);   // the region's 5 % concrete waste
            Assert.Equal(0.27, service.ObtenerResumen(items).VolumenTotal, 6);
        }
    
        [Fact]
        public void RebarWeightIsLengthTimesTheNominalBarWeight()
        {
            var (doc, level, _) = Model();
            // Ten 1/2" bars of 3 m each: 30 m at the Peruvian 0.994 kg/m.
            var barType = doc.Add(new RebarBarType { Name = "1/2\"", BarNominalDiameter = 12.7 / 304.8 });
            var rebar = doc.Add(new Rebar { Name = "Barra", LevelId = level.Id, TypeId = barType.Id,
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_Rebar) } });
            rebar.Parameters.Add(IntParam(BuiltInParameter.REBAR_ELEM_QUANTITY_OF_BARS, 10));
            // Thirty metres of bar is passed in as feet. Dividing 30 m over 10 bars gives the 3 m
            // per bar, and 30 m × 0.994 kg/m gives the 29.82 kg total.
            rebar.Parameters.Add(Param(BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH, 30 / 0.3048));

            var items = new SteelTakeoffService(new RevitDocumentService(doc)).ExtraerElementos(new FiltroMetradoDto()).ToList();

            var bar = Assert.Single(items);
            Assert.Equal(10, bar.Cantidad);
            Assert.Equal(30, bar.Longitud, 6);
            Assert.Equal(3, bar.LongitudPorBarra, 6);
            Assert.Equal(0.994, bar.PesoUnitario, 6);
            Assert.Equal(29.82, bar.PesoTotal, 6);
        }
    
        [Fact]
        public void MasonryWallAreaLengthHeightAndThickness()
        {
            var (doc, level, _) = Model();
            // A 4.00 m long, 2.70 m high wall of one 0.13 m brick layer: 10.80 m².
            var ladrillo = doc.Add(new Material { Name = "Ladrillo", MaterialClass = "Masonry" });
            var estructura = new CompoundStructure();
            estructura.Layers.Add(new CompoundStructureLayer(0.13 / 0.3048, MaterialFunctionAssignment.Structure, ladrillo.Id));
            var tipo = doc.Add(new WallType { Name = "Muro ladrillo 13", Kind = WallKind.Basic, Width = 0.13 / 0.3048, CompoundStructure = estructura });
            // The location line runs 4 m along X and is where the expected length comes from; the
            // expected height comes from WALL_USER_HEIGHT_PARAM and the thickness from the 0.13 m
            // type.
            var wall = doc.Add(new Wall { Name = "M-1", WallType = tipo, LevelId = level.Id, TypeId = tipo.Id,
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_Walls) },
                Location = new LocationCurve(Line.CreateBound(new XYZ(0, 0, 0), new XYZ(4 / 0.3048, 0, 0))) });
            wall.Parameters.Add(Param(BuiltInParameter.HOST_AREA_COMPUTED, 10.8 * M2));
            wall.Parameters.Add(Param(BuiltInParameter.WALL_USER_HEIGHT_PARAM, 2.7 / 0.3048));

            var service = new MasonryTakeoffService(new RevitDocumentService(doc));
            var items = service.ExtraerElementos(new FiltroMetradoDto()).ToList();

            var m = Assert.Single(items);
            Assert.Equal(10.8, m.Area, 6);
            Assert.Equal(4.0, m.Longitud, 6);
            Assert.Equal(2.7, m.Altura, 6);
            Assert.Equal(0.13, m.Espesor, 6);
            Assert.Equal(10.8, service.ObtenerResumen(items).AreaTotal, 6);
        }

        [Fact]
        public void SavingATakeoffLeavesAHistoryItCannotReadAsItIs()
        {
            // The history lives under the user's application data folder, pointed here at a temp folder.
            string raiz = Path.Combine(Path.GetTempPath(), "evvilin-hist-" + Guid.NewGuid().ToString("N"));
            // The old value is kept so that finally can restore it even when an assertion fails.
            // The variable applies to the whole process, so leaving it changed would redirect any
            // later code in the same run.
            string antes = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", raiz);
            try
            {
                // The first save creates the file, which is then located by name anywhere under
                // the temporary root.
                Excavation.VolumeHistoryStore.Save("Vivienda", new Dictionary<string, double> { ["Concreto"] = 12.5 });
                string archivo = Directory.GetFiles(raiz, "Vivienda.json", SearchOption.AllDirectories).Single();
                // Two earlier days, the second one with a date that does not parse.
                string historia = "[{\"Fecha\":\"2025-03-01T10:00:00\",\"Metrados\":{\"Concreto\":10}},"
                                + "{\"Fecha\":\"2025-03-0\",\"Metrados\":{\"Concreto\":11}}]";
                File.WriteAllText(archivo, historia);

                // This save meets a history whose second Fecha does not parse. The file must come
                // back unchanged, so the store neither appends to it nor rewrites it.
                Excavation.VolumeHistoryStore.Save("Vivienda", new Dictionary<string, double> { ["Concreto"] = 13 });

                Assert.Equal(historia, File.ReadAllText(archivo));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", antes);
                if (Directory.Exists(raiz)) Directory.Delete(raiz, true);
            }
        }
    }
}
