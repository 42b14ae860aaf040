/*
 * Tests CompletenessCheck.PipeSizing: CountFixtures groups fixtures by type, the test then sets
 * the units per type, and SizeStacks gathers vertical pipes into stacks, loads each with its
 * nearest fixtures and rates its diameter against a table, by discharge units or by a European
 * flow method. CountFixtures runs first because SizeStacks reads the type records it returns.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using CompletenessCheck;
using Electrical.Catalog;
using PipeSizing = CompletenessCheck.PipeSizing;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Drainage stacks (CmdDimensionarBajantes): vertical runs on one axis form a stack, fixtures load the nearest one.
    public class StackSizingTests
    {
        private static Category Categoria(BuiltInCategory c) => new Category { Id = new ElementId(c) };

        /// <summary>
        /// A vertical pipe at (x, 0) from z0 to z1 in feet, with its diameter given in millimetres.
        /// </summary>
        private static Pipe Vertical(Document doc, MEPSystem sistema, double x, double z0, double z1, double diametroMm)
            => doc.Add(new Pipe
            {
                Category = Categoria(BuiltInCategory.OST_PipeCurves),
                MEPSystem = sistema,
                Diameter = diametroMm / 304.8,
                Location = new LocationCurve(Line.CreateBound(new XYZ(x, 0, z0), new XYZ(x, 0, z1)))
            });

        /// <summary>
        /// Fixture at (x, 2, 5) of the given type; only x differs, so it decides which stack is
        /// nearest.
        /// </summary>
        private static FamilyInstance Aparato(Document doc, ElementId tipo, double x)
            => doc.Add(new FamilyInstance { Category = Categoria(BuiltInCategory.OST_PlumbingFixtures), TypeId = tipo, Location = new LocationPoint(new XYZ(x, 2, 5)) });

        [Fact]
        public void StackUnitsAreRatedAgainstTheFixtureUnitTable()
        {
            var doc = new Document();
            var sistema = new MEPSystem { Name = "Desague" };
            var inodoro = new ElementId(500);
            // The pipes at x = 0 and 0.3 ft form one stack 20 ft tall and the one at 40 another;
            // fixtures at 1 and 2 load the first, the one at 39 the second.
            var elementos = new Element[]
            {
                Vertical(doc, sistema, 0, 0, 10, 50),
                Vertical(doc, sistema, 0.3, 10, 20, 50),
                Vertical(doc, sistema, 40, 0, 10, 100),
                Aparato(doc, inodoro, 1), Aparato(doc, inodoro, 2), Aparato(doc, inodoro, 39),
            };
            var tipos = PipeSizing.CountFixtures(doc, elementos, null);
            // Each toilet is set to 20 units, so the first stack carries 2 × 20 = 40.
            tipos.Single().Unidades = 20;

            var montantes = PipeSizing.SizeStacks(doc, elementos, tipos, SizingTables.GetFixtureUnitTable(ProjectRegion.Peru), SizingMethod.UnidadesDescarga, 0, 0.5);

            Assert.Equal(3, tipos.Single().Cuantos);
            Assert.Equal(2, montantes.Count);
            Assert.Equal(2, montantes[0].Tramos.Count);
            // 20 ft × 0.3048 = 6.096 m; 40 units exceed a 50 mm stack and need 75 mm in the Peru
            // table, while the 100 mm stack with 20 units is enough.
            Assert.Equal(6.096, montantes[0].AlturaM, 6);
            Assert.Equal(40, montantes[0].Unidades, 6);
            Assert.Equal(Verdict.Insuficiente, montantes[0].Veredicto);
            Assert.Equal(75, montantes[0].DiametroNecesarioMm, 6);
            Assert.Equal(Verdict.Suficiente, montantes[1].Veredicto);
        }

        [Fact]
        public void EuropeanMethodRatesTheFlowFromKAndTheDischargeUnits()
        {
            var doc = new Document();
            var tipo = new ElementId(501);
            var elementos = new Element[] { Vertical(doc, null, 0, 0, 10, 100), Aparato(doc, tipo, 0) };
            var tipos = PipeSizing.CountFixtures(doc, elementos, null);
            // Gives the single fixture type 4 discharge units under key 1, the same value passed
            // to SizeStacks as its fifth argument.
            tipos[0].DuPorSistema[1] = 4;
            var tabla = new[] { new PipeSizeRow { DiametroMm = 100, MaxFlowLs = 1.05 }, new PipeSizeRow { DiametroMm = 125, MaxFlowLs = 2 } };

            var montante = PipeSizing.SizeStacks(doc, elementos, tipos, tabla, SizingMethod.CaudalEuropeo, 1, 0.5).Single();

            // The resulting 1.0 L/s fits the 100 mm row with its 1.05 L/s limit, close enough to
            // be rated just sufficient.
            Assert.Equal(1.0, montante.CaudalLs, 6);
            Assert.Equal(Verdict.Justo, montante.Veredicto);
            Assert.Equal(100, montante.DiametroNecesarioMm, 6);
        }
    }
}
