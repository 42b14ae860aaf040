/*
 * Reads columns and beams from a test document into an analysis model with RevitModelExtractor. It
 * checks node count, fixed feet, snapping of a beam end onto a column top, and that members
 * unconnected to a support are dropped with a warning. It then analyses the dead-load case with
 * FrameFEMEngine and compares the two foot reactions.
 */
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Models.IngEstruc;
using RalnoVan.Services.IngEstruc;
using RalnoVan.Services.IngEstruc.FEM;
using Xunit;
using ElementType = RalnoVan.Models.IngEstruc.ElementType;

namespace Evvilin.Tests.RalnoVan
{
    /// <summary>CmdIngEstruc's first step: the analysis frame read from the model's columns and beams.</summary>
    public class ModelExtractionTests
    {
        /// <summary>
        /// The bounding box pads the axis by 0.5 ft in X and Y and spans its lower to upper Z; the
        /// name is the category enum's text.
        /// </summary>
        private static FamilyInstance Member(Document doc, BuiltInCategory cat, XYZ a, XYZ b) => doc.Add(new FamilyInstance
        {
            Name = cat.ToString(),
            Category = new Category { Id = new ElementId(cat) },
            Location = new LocationCurve(Line.CreateBound(a, b)),
            BoundingBox = new BoundingBoxXYZ { Min = new XYZ(System.Math.Min(a.X, b.X) - 0.5, -0.5, System.Math.Min(a.Z, b.Z)), Max = new XYZ(System.Math.Max(a.X, b.X) + 0.5, 0.5, System.Math.Max(a.Z, b.Z)) },
        });

        [Fact]
        public void A_portal_of_two_columns_and_a_beam_becomes_a_frame_fixed_at_the_column_feet()
        {
            var doc = new Document();
            Member(doc, BuiltInCategory.OST_StructuralColumns, XYZ.Zero, new XYZ(0, 0, 10));
            Member(doc, BuiltInCategory.OST_StructuralColumns, new XYZ(20, 0, 0), new XYZ(20, 0, 10));
            // The beam stops 1 ft short of the right column's axis: its end snaps to the column top (500 mm).
            Member(doc, BuiltInCategory.OST_StructuralFraming, new XYZ(0, 0, 10), new XYZ(19.2, 0, 10));

            var model = new RevitModelExtractor(doc).Extract();

            Assert.Equal(2, model.Elements.Count(e => e.Type == ElementType.Column));
            Assert.Equal(1, model.Elements.Count(e => e.Type == ElementType.Beam));
            // Four nodes in all: two column feet and two column tops. The short beam end merges
            // into the right column top instead of making a fifth node.
            Assert.Equal(4, model.Nodes.Count);
            var fixedNodes = model.Nodes.Where(n => n.IsFixed).ToList();
            Assert.Equal(2, fixedNodes.Count);
            Assert.All(fixedNodes, n => Assert.Equal(0.0, n.Z, 6));
            var beam = model.Elements.Single(e => e.Type == ElementType.Beam);
            // The snapped end lands on the column axis at 20 ft, i.e. 20 × 304.8 = 6096, so node
            // coordinates come out in millimetres.
            Assert.Equal(20 * 304.8, beam.NodeJ.X, 1);

            // Only the dead-load case, picked by id, is analysed, and the results are keyed by
            // that same id.
            var results = new FrameFEMEngine().AnalyzeCases(model, model.LoadCases.Where(c => c.Id == LoadCase.DeadLoad().Id).ToList());
            // Self-weight only: the two feet carry it all, half each by symmetry.
            var reac = results[LoadCase.DeadLoad().Id].NodeReac;
            // The third entry of each foot's reaction array is compared: positive, and equal at
            // both feet to 3 decimals.
            double left = reac[fixedNodes[0].Id][2], right = reac[fixedNodes[1].Id][2];
            Assert.True(left > 0);
            Assert.Equal(left, right, 3);
        }

        [Fact]
        public void Members_that_do_not_reach_a_support_are_left_out()
        {
            var doc = new Document();
            Member(doc, BuiltInCategory.OST_StructuralColumns, XYZ.Zero, new XYZ(0, 0, 10));
            Member(doc, BuiltInCategory.OST_StructuralFraming, new XYZ(0, 0, 10), new XYZ(20, 0, 10));
            // A loose beam far from the frame.
            Member(doc, BuiltInCategory.OST_StructuralFraming, new XYZ(100, 50, 10), new XYZ(120, 50, 10));

            var model = new RevitModelExtractor(doc).Extract();

            // Only the column and the beam attached to it remain; the far beam is dropped.
            Assert.Equal(2, model.Elements.Count);
            // A warning beginning with "1 " reports the single dropped member.
            Assert.Contains(model.Avisos, a => a.StartsWith("1 "));
        }
    }
}
