/*
 * Exercises the three CompletenessChecker audits on pipes that each carry two connectors, one at
 * each end of a 10 ft run. ElementosSinConexion counts open connectors per element. BuildReport
 * lists elements without a system and scores the model. ParametrosVacios sets an empty required
 * parameter, here Comments, apart from parameters that are missing altogether. Each test builds
 * its own document, so no state is shared between them.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using CompletenessCheck;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // MEP audit: unconnected elements, elements without a system, empty required parameters.
    public class CompletenessAuditTests
    {
        /// <summary>
        /// Adds a pipe in the Pipes category with the given system, which may be null, and two
        /// connectors at x 0 and x 10 ft, then returns it.
        /// </summary>
        private static Pipe Tubo(Document doc, MEPSystem sistema)
        {
            var tubo = doc.Add(new Pipe { Category = new Category { Id = new ElementId(BuiltInCategory.OST_PipeCurves), Name = "Pipes" }, MEPSystem = sistema });
            tubo.ConnectorManager.Connectors.Insert(new Connector { Owner = tubo, Origin = XYZ.Zero });
            tubo.ConnectorManager.Connectors.Insert(new Connector { Owner = tubo, Origin = new XYZ(10, 0, 0) });
            return tubo;
        }

        [Fact]
        public void PipeWithOneOpenEndIsReportedOnce()
        {
            var doc = new Document();
            var sistema = doc.Add(new MEPSystem());
            Pipe a = Tubo(doc, sistema), b = Tubo(doc, sistema);
            // Joins the end of a to the start of b, which leaves the start of a and the end of b
            // open: one open end per pipe.
            a.ConnectorManager.Connectors.Last().ConnectTo(b.ConnectorManager.Connectors.First());

            var hallazgos = CompletenessChecker.ElementosSinConexion(doc, new List<Element> { a, b });

            // Yields one finding per pipe, each counting a single open connector and graded as an
            // error.
            Assert.Equal(2, hallazgos.Count);
            Assert.All(hallazgos, h => Assert.Equal(1, h.Conteo));
            Assert.All(hallazgos, h => Assert.Equal(IssueSeverity.Error, h.Severidad));
        }

        [Fact]
        public void ReportCountsPipesWithoutSystemAndScoresTheModel()
        {
            var doc = new Document();
            Pipe conSistema = Tubo(doc, doc.Add(new MEPSystem()));
            // This pipe has no system, so it is the one element BuildReport should list under
            // SinSistema.
            Pipe huerfano = Tubo(doc, null);
            conSistema.ConnectorManager.Connectors.First().ConnectTo(huerfano.ConnectorManager.Connectors.First());
            // With both ends of each pipe joined to the other, no connector is open and
            // SinConexion stays empty, so the only problem comes from the missing system.
            conSistema.ConnectorManager.Connectors.Last().ConnectTo(huerfano.ConnectorManager.Connectors.Last());

            var informe = CompletenessChecker.BuildReport(doc, new List<Element> { conSistema, huerfano });

            Assert.Single(informe.SinSistema);
            Assert.Equal(huerfano.Id, informe.SinSistema[0].Id);
            Assert.Empty(informe.SinConexion);
            Assert.True(informe.ElementosConProblema >= 1);
            // One of the two elements has a problem, so the score must fall below the full 100.
            Assert.True(informe.Score < 100.0);
        }

        [Fact]
        public void EmptyCommentIsAnErrorAndMissingParameterAWarning()
        {
            var doc = new Document();
            Pipe tubo = Tubo(doc, doc.Add(new MEPSystem()));
            var comentario = new Parameter("Comments", StorageType.String) { Id = new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS) };
            // The parameter exists but holds an empty string, which the checker grades as an error
            // rather than a warning.
            comentario.Set("");
            tubo.Parameters.Add(comentario);

            var hallazgos = CompletenessChecker.ParametrosVacios(doc, new List<Element> { tubo });

            Assert.Contains(hallazgos, h => h.Grupo == "Comments" && h.Severidad == IssueSeverity.Error);
            // The pipe has no other parameters, and exactly two warnings are expected for required
            // parameters it lacks.
            Assert.Equal(2, hallazgos.Count(h => h.Severidad == IssueSeverity.Aviso));
        }
    }
}
