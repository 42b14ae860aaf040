/*
 * Checks PipeSizing.Evaluate on round ducts that carry a flow parameter, using limits 10.0 and 6.0
 * and a series of standard diameters in millimetres. A 150 mm duct at 0.2 m³/s fails both checks
 * and gets a larger needed diameter. A 400 mm duct at the same flow passes, and a duct with zero
 * flow is marked SinCaudal.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Electrical.Catalog;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Duct sizing: a round duct too small for its flow is flagged and a larger standard size proposed.
    public class DuctSizingTests
    {
        private static Duct Ducto(Document doc, double diametroM, double caudalM3s)
        {
            var ducto = doc.Add(new Duct { Name = "D1", Diameter = diametroM / 0.3048 });
            var caudal = new Parameter("Flow", StorageType.Double) { Id = new ElementId(BuiltInParameter.RBS_DUCT_FLOW_PARAM) };
            // Stores the flow in cubic feet per second (1 ft³ = 0.028316846592 m³), the unit the
            // model uses.
            caudal.Set(caudalM3s / 0.028316846592);
            ducto.Parameters.Add(caudal);
            return ducto;
        }

        [Fact]
        public void SmallRoundDuctIsTooFastAndGetsALargerSize()
        {
            var doc = new Document();
            var serie = new List<double> { 100, 150, 200, 250, 300, 400 };

            var tramos = PipeSizing.Evaluate(doc, new Element[] { Ducto(doc, 0.15, 0.2), Ducto(doc, 0.4, 0.2), Ducto(doc, 0.3, 0) }, 10.0, 6.0, serie);

            Assert.Equal(DuctVerdict.Ambos, tramos[0].Veredicto);
            // The area is π × 0.15² / 4 ≈ 0.01767 m², so 0.2 m³/s gives about 11.3 m/s. At 0.4 m
            // the same flow runs at about 1.6 m/s.
            Assert.Equal(0.2 / (System.Math.PI * 0.15 * 0.15 / 4), tramos[0].VelocidadMs, 6);
            // The proposed diameter must go beyond the current 150 mm for the velocity to drop.
            Assert.True(tramos[0].DiametroNecesarioMm > 150);
            Assert.Equal(DuctVerdict.Correcto, tramos[1].Veredicto);
            Assert.Equal(DuctVerdict.SinCaudal, tramos[2].Veredicto);
        }
    }
}
