/*
 * Checks that CableRouting.Check reports runs of two services that sit closer than the minimum set
 * by their pair rule. The document holds a sanitary drain pipe along x, a conduit 0.25 m to the
 * side and another 2 m away. A single rule asks drains and electrical runs to stay 300 mm apart,
 * so only the near conduit is reported, with the real gap measured between the outer surfaces.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using CompletenessCheck;
using Electrical.Catalog;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Service clearances: runs of two services closer than their rule are reported with the gap.
    public class ClearanceTests
    {
        /// <summary>
        /// Converts metres to feet (1 ft = 0.3048 m), because the model stores lengths in feet.
        /// </summary>
        private static XYZ M(double x, double y, double z) => new XYZ(x / 0.3048, y / 0.3048, z / 0.3048);

        /// <summary>
        /// Sets the run's category, its diameter converted from metres, and a straight location
        /// from a to b, then adds it to the document and returns the added run.
        /// </summary>
        private static T Tramo<T>(Document doc, T tramo, BuiltInCategory categoria, XYZ a, XYZ b, double diametroM) where T : MEPCurve
        {
            tramo.Category = new Category { Id = new ElementId(categoria) };
            tramo.Diameter = diametroM / 0.3048;
            tramo.Location = new LocationCurve(Line.CreateBound(a, b));
            return doc.Add(tramo);
        }

        [Fact]
        public void DrainPipeTooCloseToAConduitIsReported()
        {
            var doc = new Document();
            var desague = doc.Add(new MEPSystem { TypeId = doc.Add(new PipingSystemType { SystemClassification = MEPSystemClassification.Sanitary }).Id });
            var tubo = Tramo(doc, new Pipe { MEPSystem = desague }, BuiltInCategory.OST_PipeCurves, M(0, 0, 0), M(5, 0, 0), 0.1);
            // Centrelines are 250 mm apart and the radii are 50 mm and 10 mm, so the gap is 250 −
            // 60 = 190 mm, below the 300 mm rule.
            var conduit = Tramo(doc, new Pipe(), BuiltInCategory.OST_Conduit, M(0, 0.25, 0), M(5, 0.25, 0), 0.02);
            // At 2 m the gap is 2000 − 60 = 1940 mm, well over 300 mm, so this conduit is not
            // reported.
            var lejos = Tramo(doc, new Pipe(), BuiltInCategory.OST_Conduit, M(0, 2, 0), M(5, 2, 0), 0.02);
            var reglas = new List<SystemPairRule> { new SystemPairRule { FromSystem = EndpointKind.Desague, ToSystem = EndpointKind.Electrico, MinMm = 300 } };

            var conflictos = CableRouting.Check(doc, new Element[] { tubo, conduit, lejos }, reglas);

            var unico = Assert.Single(conflictos);
            Assert.Equal(EndpointKind.Desague, unico.ServicioA);
            Assert.Equal(EndpointKind.Electrico, unico.ServicioB);
            Assert.Equal(190, unico.RealMm, 1);
            // The gap is positive, so the two runs are close but not touching.
            Assert.False(unico.SeTocan);
        }
    }
}
