/*
 * Builds a lavatory outlet drained by two pipes that first fall and then rise. The drain is
 * traced, and the seal depth must equal the rise after the lowest point. With that seal, the
 * inspector's verdict is a verified seal.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using App.Layout;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Trap check: the drain of a fixture is walked and the seal is the rise after its lowest point.
    public class TrapTraceTests
    {
        /// <summary>
        /// Converts metres to feet in X and Z, with Y fixed at zero.
        /// </summary>
        private static XYZ M(double x, double z) => new XYZ(x / 0.3048, 0, z / 0.3048);

        /// <summary>
        /// Adds a pipe holding two connectors at a and b, and hands both connectors back so the
        /// test can link them.
        /// </summary>
        private static Pipe Tramo(Document doc, XYZ a, XYZ b, out Connector ca, out Connector cb)
        {
            var tubo = doc.Add(new Pipe { Name = "Tubo" });
            ca = new Connector { Owner = tubo, Origin = a };
            cb = new Connector { Owner = tubo, Origin = b };
            tubo.ConnectorManager.Connectors.Insert(ca);
            tubo.ConnectorManager.Connectors.Insert(cb);
            return tubo;
        }

        [Fact]
        public void SealIsTheRiseAfterTheLowestPointOfTheDrain()
        {
            var doc = new Document();
            var lavatorio = doc.Add(new FamilyInstance { Name = "Lavatorio", MEPModel = new MEPModel() });
            var salida = new Connector { Owner = lavatorio, Origin = M(0, 0) };
            lavatorio.MEPModel.ConnectorManager.Connectors.Insert(salida);
            // The drain falls from 0 to -0.08 m and then rises to -0.02 m, so the seal is -0.02 -
            // (-0.08) = 0.06 m.
            Tramo(doc, M(0, 0), M(0.1, -0.08), out var a1, out var b1);
            Tramo(doc, M(0.1, -0.08), M(0.2, -0.02), out var a2, out _);
            salida.ConnectTo(a1);
            b1.ConnectTo(a2);

            PlumbingConnection punto = ConnectorTracer.Read(doc, lavatorio);
            SealRecord sello = ConnectorTracer.Trace(doc, lavatorio, 2.0);
            Finding hallazgo = Inspector.Evaluate(punto, sello, null);

            Assert.True(punto.TieneDesague && punto.Conectado);
            Assert.Equal(ObstacleLevel.Recorrido, sello.Nivel);
            Assert.Equal(0.06, sello.SelloM, 6);
            Assert.Equal(Verdict2.SelloVerificado, hallazgo.Veredicto);
        }
    }
}
