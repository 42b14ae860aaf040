/*
 * Tests build an in-memory Revit Document, turn a picked footing into a FootingData with
 * FootingAnalyzer.FromPick, and pass that record to ColumnPlacementAnalyzer.Analyze. Analyze
 * returns the columns standing on each footing, keyed by the footing's IdValue. The first test
 * checks the plan read from the footing's bounding box and the column section read from its type's
 * parameters. The second checks that FromPick returns null for picks it cannot use.
 */
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Helpers.ColumnPlacer;
using Xunit;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>Smart Column's reading of the picked footings and of the columns already standing on them.</summary>
    public class SmartColumnTests
    {
        private static Category Cat(BuiltInCategory c) => new Category { Id = new ElementId(c) };

        /// <summary>
        /// Builds a length parameter from centimetres stored in feet, the unit Revit uses
        /// internally, so 30 cm becomes 30 / 30.48 ≈ 0.984 ft.
        /// </summary>
        private static Parameter Largo(string nombre, double cm)
        {
            var p = new Parameter(nombre, StorageType.Double);
            p.Definition.DataType = SpecTypeId.Length;
            p.Set(cm / 30.48);
            return p;
        }

        [Fact]
        public void A_footing_reads_its_plan_from_its_box_and_a_column_on_it_its_section_from_its_type()
        {
            var doc = new Document();
            var tipoZ = doc.Add(new FamilySymbol { Name = "Z1" });
            var zap = doc.Add(new FamilyInstance
            {
                Category = Cat(BuiltInCategory.OST_StructuralFoundation), TypeId = tipoZ.Id,
                Location = new LocationPoint(new XYZ(0, 0, -1)),
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(-1, -3, -2), Max = new XYZ(1, 3, 0) },
            });
            var tipoC = doc.Add(new FamilySymbol { Name = "C30x50" });
            tipoC.Parameters.Add(Largo("b", 30));
            tipoC.Parameters.Add(Largo("h", 50));
            // At (0.5, 2) this column lies inside the footing's box, which spans x −1..1 and y
            // −3..3. The column at (5, 0) lies outside it, so Analyze must leave it out.
            var dentro = doc.Add(new FamilyInstance { Category = Cat(BuiltInCategory.OST_StructuralColumns), TypeId = tipoC.Id, Location = new LocationPoint(new XYZ(0.5, 2, 0)) });
            doc.Add(new FamilyInstance { Category = Cat(BuiltInCategory.OST_StructuralColumns), TypeId = tipoC.Id, Location = new LocationPoint(new XYZ(5, 0, 0)) });

            FootingData z = FootingAnalyzer.FromPick(doc, zap)!;
            var leidas = ColumnPlacementAnalyzer.Analyze(doc, new[] { z });

            // The box spans 6 ft along y and 2 ft along x, so the length is 6 and the width is 2.
            // The top elevation is the box's maximum z, which is 0.
            Assert.Equal((6.0, 2.0, 0.0), (z.LengthFt, z.WidthFt, z.TopElevationFt));
            // The long direction is the y axis, because the 6 ft side runs along y.
            Assert.Equal(new Pt2(0, 1), z.DirLong);
            var col = leidas[z.IdValue].Single().Columna;
            Assert.Equal(dentro.Id.Value, col.ElementoId);
            Assert.Equal(FormaColumna.Rectangular, col.Forma);
            // B is expected to be the type's 50 cm "h" value and H its 30 cm "b" value, both in
            // feet.
            Assert.Equal(50 / 30.48, col.B, 6);
            Assert.Equal(30 / 30.48, col.H, 6);
        }

        [Fact]
        public void Only_footing_instances_with_a_box_are_usable()
        {
            var doc = new Document();
            var sinCaja = doc.Add(new FamilyInstance { Category = Cat(BuiltInCategory.OST_StructuralFoundation) });
            var columna = doc.Add(new FamilyInstance { Category = Cat(BuiltInCategory.OST_StructuralColumns), BoundingBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(1, 1, 1) } });

            // Both picks give null: a foundation instance that has no box, and a column even
            // though it has one.
            Assert.Null(FootingAnalyzer.FromPick(doc, sinCaja));
            Assert.Null(FootingAnalyzer.FromPick(doc, columna));
        }
    }
}
