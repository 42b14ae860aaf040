/*
 * Checks that route ordering numbers the fixtures of an active category group and writes the marks
 * back. Toma builds an electrical fixture with a point location and a Mark parameter. Propose
 * turns the elements and group settings into a list of proposed parameter updates, and Apply
 * writes that list into the document. The proposal is read after Apply as well, for its per-update
 * flags.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Electrical.Catalog;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Point numbering: each active group numbered along its route, marks written back.
    public class NumberingTests
    {
        /// <summary>
        /// Builds an electrical-fixture instance at (x, y, 0) in internal units with its Mark
        /// parameter set to marca; an empty string gives a fixture with a blank mark.
        /// </summary>
        private static FamilyInstance Toma(Document doc, double x, double y, string marca)
        {
            var toma = doc.Add(new FamilyInstance { Name = "Toma", Category = new Category { Id = new ElementId(BuiltInCategory.OST_ElectricalFixtures), Name = "Tomas" } });
            toma.Location = new LocationPoint(new XYZ(x, y, 0));
            var p = new Parameter("Mark", StorageType.String) { Id = new ElementId(BuiltInParameter.ALL_MODEL_MARK) };
            p.Set(marca);
            toma.Parameters.Add(p);
            return toma;
        }

        [Fact]
        public void PointsAreNumberedAlongTheRouteAndMarksWritten()
        {
            var doc = new Document();
            var lejos = Toma(doc, 20, 0, "T-01");
            var cerca = Toma(doc, 1, 0, "");
            var grupos = new List<CategoryLabelSetting> { new CategoryLabelSetting { Categoria = BuiltInCategory.OST_ElectricalFixtures, Prefijo = "T", Activo = true } };

            // With prefix T and separator "-", the expected marks T-01 and T-02 are consistent
            // with two-digit numbers counted from 1.
            List<ParameterUpdate> propuesta = ElementRouteOrdering.Propose(doc, new Element[] { lejos, cerca }, grupos, "-", 2, 1, false, RouteOrder.Serpentina);
            ApplyResult hecho = ElementRouteOrdering.Apply(doc, propuesta);

            Assert.Equal(new[] { "T-01", "T-02" }, propuesta.Select(p => p.Nuevo).ToArray());
            // The fixture at x = 1 comes first on the route even though it was passed second, so
            // the order follows position, not input order.
            Assert.Equal(cerca.Id, propuesta[0].TargetId);
            // The near fixture had an empty mark, so its update changes a value without
            // overwriting one; the far fixture already held T-01 and gets T-02, which is flagged
            // as overwriting.
            Assert.True(propuesta[0].Cambia && !propuesta[0].Pisa);
            Assert.True(propuesta[1].Pisa);
            // Apply counts both updates, and the far fixture's mark now reads T-02 instead of
            // T-01.
            Assert.Equal(2, hecho.Agregados);
            Assert.Equal("T-02", lejos.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString());
        }
    }
}
