/*
 * Runs the cutting chain on a 7 m conduit: ConduitReader.ReadConduits reads it,
 * PipeCutter.PlanCuts plans cuts at a 3 m length, and ConduitReader.ApplyCuts changes the model.
 * The original run keeps the first piece and new conduits are made for the rest. If any plan in
 * the batch cannot be applied, nothing is cut and no new elements are reported.
 */
using System.Linq;
using App.Layout;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Cutting runs (CmdRecortarTubos): the planned cuts applied to the model's runs.
    public class CutApplyTests
    {
        /// <summary>
        /// Creates a conduit through Conduit.Create with type id 77 and level id 3, 7 m long along
        /// x (converted to feet), then sets its category and a 0.1 ft diameter, which the new
        /// pieces must copy.
        /// </summary>
        private static Conduit Conduit7m(Document doc)
        {
            Conduit tubo = Conduit.Create(doc, new ElementId(77), new XYZ(0, 0, 0), new XYZ(7 / 0.3048, 0, 0), new ElementId(3));
            tubo.Category = new Category { Id = new ElementId(BuiltInCategory.OST_Conduit) };
            tubo.Diameter = 0.1;
            return tubo;
        }

        [Fact]
        public void ARunIsSplitIntoPiecesOfTheCutLengthWithTheLeftoverLast()
        {
            var doc = new Document();
            Conduit tubo = Conduit7m(doc);
            CutSummary plan = PipeCutter.PlanCuts(ConduitReader.ReadConduits(doc, new[] { tubo.Id }), new CutSettings { LongitudM = 3 });

            CutReport informe = ConduitReader.ApplyCuts(doc, plan);

            Assert.True(informe.Hecho);
            // Cutting 7 m at 3 m means cuts at 3 m and 6 m: two cuts, pieces of 3, 3 and 1 m, with
            // the leftover last.
            Assert.Equal(2, informe.Cortes);
            Assert.Equal(1, informe.Tubos);
            Assert.Equal(2, informe.Nuevos.Count);
            // The original conduit is shortened in place to the first 3 m piece, which is why only
            // two of the three pieces are new elements.
            Assert.Equal(3.0, ((LocationCurve)tubo.Location).Curve.Length * 0.3048, 6);
            var piezas = informe.Nuevos.Select(id => (Conduit)doc.GetElement(id)).ToList();
            Assert.Equal(new[] { 3.0, 1.0 }, piezas.Select(p => System.Math.Round(((LocationCurve)p.Location).Curve.Length * 0.3048, 6)));
            // Each new piece keeps the type id 77 of the run it was cut from.
            Assert.All(piezas, p => Assert.Equal(new ElementId(77), p.GetTypeId()));
            Assert.Equal(0.1, piezas[1].Diameter, 6);
        }

        [Fact]
        public void ARunThatCannotBeCutUndoesTheWholeBatch()
        {
            var doc = new Document();
            Conduit tubo = Conduit7m(doc);
            CutSummary plan = PipeCutter.PlanCuts(ConduitReader.ReadConduits(doc, new[] { tubo.Id }), new CutSettings { LongitudM = 3 });
            // Adds a plan for element id 999, which is not in the document, with a single cut at
            // 1, so applying this plan fails.
            plan.Planes.Add(new CutPlan { Tubo = new PipeRunInfo { Id = 999, Nombre = "perdido" }, Estado = CutState.Cortar, Cortes = { 1 } });

            CutReport informe = ConduitReader.ApplyCuts(doc, plan);

            Assert.False(informe.Hecho);
            // The failed plan rolls back the cuts already made on the real conduit as well,
            // leaving zero cuts and no new ids.
            Assert.Equal(0, informe.Cortes);
            Assert.Empty(informe.Nuevos);
        }
    }
}
