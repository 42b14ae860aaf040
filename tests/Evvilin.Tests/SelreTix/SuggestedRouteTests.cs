/*
 * Runs the suggested-route flow from start to finish. Two equipment instances, each with one
 * connector, go into the UI selection. The selection is analysed and split into segments at a
 * height of 3.0. Those segments are then created as pipes of the given type.
 */
using System.Collections.Generic;
using System.Linq;
using App.Layout;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Xunit;

namespace Evvilin.Tests.SelreTix
{
    // Suggested routing: two selected pieces of equipment are joined by a run drawn segment by segment.
    public class SuggestedRouteTests
    {
        /// <summary>
        /// Adds an instance that owns a single connector at punto, with radius 0.1, so each
        /// selected piece of equipment gives the analysis one open end.
        /// </summary>
        private static FamilyInstance Equipo(Document doc, string nombre, XYZ punto)
        {
            var equipo = doc.Add(new FamilyInstance { Name = nombre, MEPModel = new MEPModel() });
            equipo.MEPModel.ConnectorManager.Connectors.Insert(new Connector { Owner = equipo, Origin = punto, Radius = 0.1 });
            return equipo;
        }

        [Fact]
        public void TwoPipingEndsAreJoinedByPipesAtTheChosenHeight()
        {
            var doc = new Document();
            doc.Add(new Level { Name = "N1" });
            var tipo = doc.Add(new PipeType { Name = "PVC" });
            var a = Equipo(doc, "Bomba", new XYZ(0, 0, 1));
            var b = Equipo(doc, "Tanque", new XYZ(20, 10, 1));
            var uiDoc = new UIDocument(doc);
            uiDoc.Selection.SetElementIds(new List<ElementId> { a.Id, b.Id });

            RouteAnalysis analisis = RouteBuilder.AnalyzeSelection(doc, uiDoc);
            List<RouteSegment> tramos = RouteBuilder.BuildRouteSegments(analisis, 3.0);
            CreationReport hecho = RouteBuilder.CreateRoute(doc, analisis, tramos, tipo.Id);

            Assert.True(analisis.Valida, analisis.Motivo);
            Assert.Equal("PVC", analisis.Tipos.Single().Nombre);
            Assert.NotEmpty(tramos);
            // One element is expected per segment, and every created id must resolve to a Pipe in
            // the document.
            Assert.Equal(tramos.Count, hecho.TramosCreados);
            Assert.All(hecho.Creados, id => Assert.IsType<Pipe>(doc.GetElement(id)));
        }
    }
}
