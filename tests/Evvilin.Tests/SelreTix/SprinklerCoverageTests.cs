/*
 * Checks FixtureSpacingAnalyzer.Analyze on a 4 m square grid of four sprinklers: each covers 4 × 4
 * = 16 m², above the 12.1 m² allowed, so all are flagged for exceeding the area even though 4 m
 * lies within the 1.8 to 4.6 m spacing.
 */
using System.Linq;
using App.Layout;
using Autodesk.Revit.DB;
using Electrical.Catalog;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Sprinkler coverage: each sprinkler's spacing to its neighbours against the hazard class.
    public class SprinklerCoverageTests
    {
        [Fact]
        public void GridWiderThanTheClassAllowsExceedsTheArea()
        {
            var doc = new Document();
            var rociadores = new[] { (0.0, 0.0), (4.0, 0.0), (0.0, 4.0), (4.0, 4.0) }.Select(p =>
            {
                var r = doc.Add(new FamilyInstance { Name = "Rociador" });
                // Positions are given in metres and divided by 0.3048 into feet.
                r.Location = new LocationPoint(new XYZ(p.Item1 / 0.3048, p.Item2 / 0.3048, 0));
                return (Element)r;
            }).ToList();
            var ordinario = new SpacingRule { AreaMaxM2 = 12.1, SeparacionMaxM = 4.6, SeparacionMinM = 1.8 };

            var fichas = FixtureSpacingAnalyzer.Analyze(doc, rociadores, ordinario);

            Assert.All(fichas, f => Assert.Equal(16.0, f.AreaM2, 6));
            Assert.All(fichas, f => Assert.Equal(FixtureVerdict.AreaExcedida, f.Veredicto));
        }
    }
}
