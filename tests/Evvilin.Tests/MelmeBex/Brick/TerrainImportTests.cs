using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Budgeting;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Brick
{
    // The terrain import's refusal rule. The import itself stores its data under a schema whose GUID is a hidden
    // string, so it can't run here (README, 'Hidden strings').
    public class TerrainImportTests
    {
        [Fact]
        public void FewerThanThreePointsAreRefusedBeforeTheModelIsTouched()
        {
            var doc = new Document();
            var uiApp = new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(doc) };
            var superficie = Finishes.TerrainMesher.BuildMesh(TerrainTests.Grid(10, 2, (x, y) => 0), 0);
            superficie.Puntos.RemoveRange(2, superficie.Puntos.Count - 2);

            Assert.Throws<System.InvalidOperationException>(() => TerrainImporter.Import(uiApp, doc, new ImportRequest(superficie, SurfaceSource.Campo, false, "x.txt")));
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(TopographySurface)).ToElements());
        }
    }
}
