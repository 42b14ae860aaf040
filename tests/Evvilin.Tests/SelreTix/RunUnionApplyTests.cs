/*
 * Checks the model-side run union: RevitBridge.Resolve reads two pipes by id into a proposed
 * transition, and RevitBridge.Apply carries that proposal out, so Resolve runs first. For aligned
 * pipes of the same diameter, the new pipe is deleted and the reference stretched over both.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using DrainVent;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Run union applied to the model: the moved run is merged into the reference.
    public class RunUnionApplyTests
    {
        /// <summary>
        /// Converts metres to internal feet.
        /// </summary>
        private static XYZ M(double x, double y) => new XYZ(x / 0.3048, y / 0.3048, 0);

        /// <summary>
        /// Pipe of 50 mm diameter (0.05 m in feet) with a connector at each end.
        /// </summary>
        private static Pipe Tubo(Document doc, XYZ a, XYZ b)
        {
            var tubo = doc.Add(new Pipe { Name = "PVC", Diameter = 0.05 / 0.3048 });
            tubo.Location = new LocationCurve(Line.CreateBound(a, b));
            tubo.ConnectorManager.Connectors.Insert(new Connector { Owner = tubo, Origin = a });
            tubo.ConnectorManager.Connectors.Insert(new Connector { Owner = tubo, Origin = b });
            return tubo;
        }

        [Fact]
        public void AlignedRunOfTheSameSizeIsMergedIntoTheReference()
        {
            var doc = new Document();
            Pipe referencia = Tubo(doc, M(0, 0), M(2, 0));
            Pipe nueva = Tubo(doc, M(2.03, 0.01), M(4, 0.01));

            Transition propuesta = RevitBridge.Resolve(doc, referencia.Id, nueva.Id, new Tolerances());
            Outcome hecho = RevitBridge.Apply(doc, propuesta);

            Assert.Equal(JoinClass.Fusionar, propuesta.Clase);
            Assert.True(hecho.Hecho && hecho.Fusionado);
            Assert.Null(doc.GetElement(nueva.Id));
            // The reference now reaches the far end, about 4 m long, checked to three decimals.
            Assert.Equal(4.0, ((LocationCurve)referencia.Location).Curve.Length * 0.3048, 3);
        }
    }
}
