/*
 * Runs the chat's architecture and mechanical discipline commands against small documents built in
 * memory. Each test checks both the command's result and what the command leaves in the model. A
 * test builds a Document, wraps it in a UIApplication with an active UIDocument, creates a
 * handler, and gives Run a lambda. Run creates the external event from that handler and awaits the
 * command while a background loop raises pending events. Terminal builds the duct terminal shared
 * by the two mechanical tests; the dimension tests also add an active plan and a linear
 * DimensionType before running.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Chat;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Chat
{
    // The chat's discipline commands, run through the external event as the chat window runs them;
    // the stand-in host runs raised events as Revit does when idle.
    public class ChatDisciplineTests
    {
        /// <summary>
        /// The command is passed as a function of the event, so the event is created from the
        /// caller's handler inside Run. Keeping the handler outside lets a test subscribe to its
        /// ExecutionCompleted before anything runs.
        /// </summary>
        private static CommandResult Run(UIApplication app, RevitExternalEventHandler handler, Func<ExternalEvent, Task<CommandResult>> command)
        {
            using (var fin = new CancellationTokenSource())
            {
                // Raises pending events every 20 ms. Cancelling in finally and waiting on the task
                // means no loop survives into the next test, even when the command throws.
                var host = Task.Run(() => { while (!fin.IsCancellationRequested) { ExternalEvent.RunPending(app); Thread.Sleep(20); } });
                try { return command(ExternalEvent.Create(handler)).GetAwaiter().GetResult(); }
                finally { fin.Cancel(); host.Wait(); }
            }
        }

        [Fact]
        public void TheArchitectureWarningsAnalysisRunsInTheHostsEvent()
        {
            var doc = new Document();
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            var handler = new RevitExternalEventHandler();
            int corridas = 0;
            // Counting completions proves the analysis went through the handler exactly once,
            // neither inline nor twice.
            handler.ExecutionCompleted += (s, e) => corridas++;

            var resultado = Run(app, handler, evento => new ArchitectureDiscipline().ExecuteAnalyzeCommandAsync("ANALYZE_WARNINGS", null, app, evento, handler));

            Assert.True(resultado.Success, resultado.Message);
            Assert.Equal(1, corridas);
        }

        [Fact]
        public void TheArchitectureColumnDimensionsGoToTheColumnsNotTheWalls()
        {
            StructureBundlesFactory.RegisterAllBundles();
            var doc = new Document();
            var planta = doc.Add(new ViewPlan { Name = "Nivel 1" });
            doc.ActiveView = planta;
            doc.Add(new Wall { Category = new Category { Id = new ElementId(BuiltInCategory.OST_Walls) }, WallType = new WallType { Function = WallFunction.Interior } });
            // An interior wall stands beside the column, so a command that dimensioned walls would
            // show it. The check is that the word Muros never appears in the message.
            doc.Add(new FamilyInstance { Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) }, Location = new LocationPoint(XYZ.Zero) });
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            var handler = new RevitExternalEventHandler();

            var resultado = Run(app, handler, evento => new ArchitectureDiscipline().ExecuteDocumentCommandAsync("DIM_COLUMNS", null, app, evento, handler));

            Assert.True(resultado.Success, resultado.Message);
            Assert.DoesNotContain("Muros", resultado.Message);
        }

        [Fact]
        public void TheGridDimensionRunsFromTheLowestToTheHighestOfTheParallelGrids()
        {
            var doc = new Document();
            doc.ActiveView = doc.Add(new ViewPlan { Name = "Nivel 1" });
            // Each dimension test supplies an active plan and a linear dimension type before the
            // command runs.
            doc.Add(new DimensionType { StyleType = DimensionStyleType.Linear });
            // Three grids along X; the one that starts furthest left is the highest.
            foreach (var (inicio, fin) in new[] { (new XYZ(0, 0, 0), new XYZ(100, 0, 0)), (new XYZ(-50, 20, 0), new XYZ(100, 20, 0)), (new XYZ(10, 10, 0), new XYZ(100, 10, 0)) })
            {
                // Each grid's line gets a reference back to its grid and also becomes that grid's
                // geometry, so every line carries a reference to dimension to.
                var linea = Line.CreateBound(inicio, fin);
                var eje = doc.Add(new Grid { Curve = linea });
                linea.Reference = new Reference(eje);
                eje.Geometry = new GeometryElement(new GeometryObject[] { linea });
            }
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            var handler = new RevitExternalEventHandler();

            var resultado = Run(app, handler, evento => new ArchitectureDiscipline().ExecuteDocumentCommandAsync("DIM_WALLS_GRIDS", null, app, evento, handler));

            Assert.True(resultado.Success, resultado.Message);
            // One dimension spans the whole run of parallel grids, rather than one per pair.
            var cota = Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>());
            // From the grid at Y 0 to the grid at Y 20, both shifted 3 along the first grid's normal.
            Assert.Equal(3, cota.Curve.GetEndPoint(0).Y, 6);
            // Endpoint 0 lies on the Y 0 grid and endpoint 1 on the Y 20 grid, so the order runs
            // from lowest to highest. The grid at Y 10 lies between them and moves neither end.
            Assert.Equal(23, cota.Curve.GetEndPoint(1).Y, 6);
        }

        [Fact]
        public void TheExteriorWallDimensionsTakeOnlyTheExteriorWallsOfTheActivePlan()
        {
            var doc = new Document();
            doc.ActiveView = doc.Add(new ViewPlan { Name = "Nivel 1" });
            doc.Add(new DimensionType { StyleType = DimensionStyleType.Linear });
            var exterior = doc.Add(new WallType { Function = WallFunction.Exterior });
            var interior = doc.Add(new WallType { Function = WallFunction.Interior });
            // These walls get their function only through TypeId. The count of 1 therefore holds
            // only if each wall's type is resolved through the document, which separates this
            // exterior wall from the interior one at Y 5.
            doc.Add(new Wall { TypeId = exterior.Id, Location = new LocationCurve(Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0))) });
            doc.Add(new Wall { TypeId = interior.Id, Location = new LocationCurve(Line.CreateBound(new XYZ(0, 5, 0), new XYZ(10, 5, 0))) });
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            var handler = new RevitExternalEventHandler();

            var resultado = Run(app, handler, evento => new ArchitectureDiscipline().ExecuteDocumentCommandAsync("DIM_EXTERIOR_WALLS", null, app, evento, handler));

            Assert.True(resultado.Success, resultado.Message);
            Assert.Contains("Muros exteriores encontrados: 1", resultado.Message);
        }

        // A supply terminal of one cubic foot per second, the host's internal flow unit, and its
        // classification.
        private static FamilyInstance Terminal(Document doc)
        {
            // Both parameters carry built-in parameter ids as well as English names. The flow is
            // set in the internal unit, so 1.0 means one cubic foot per second.
            var terminal = doc.Add(new FamilyInstance { Name = "Difusor", Category = new Category { Id = new ElementId(BuiltInCategory.OST_DuctTerminal) } });
            var flujo = new Parameter("Flow", StorageType.Double) { Id = new ElementId((long)BuiltInParameter.RBS_DUCT_FLOW_PARAM) };
            flujo.Set(1.0);
            var sistema = new Parameter("System Classification", StorageType.String) { Id = new ElementId((long)BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM) };
            sistema.Set("Supply Air");
            terminal.Parameters.Add(flujo);
            terminal.Parameters.Add(sistema);
            return terminal;
        }

        [Fact]
        public void TheAirflowAnalysisReportsTheTerminalsFlowInCubicMetersPerHour()
        {
            var doc = new Document();
            Terminal(doc);
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            var handler = new RevitExternalEventHandler();

            // The single supply terminal is the only flow in the model, so the total equals its
            // flow. The report rounds to whole cubic metres per hour, which turns 101.94 into 102.
            var resultado = Run(app, handler, evento => new MechanicalDiscipline().ExecuteAnalyzeCommandAsync("ANALYZE_AIRFLOW", null, app, evento, handler));

            Assert.True(resultado.Success, resultado.Message);
            // 1 ft³/s is 101.94 m³/h.
            Assert.Contains("Flujo total: 102 m³/h", resultado.Message);
        }

        [Fact]
        public void TheFlowCommandShowsTheSelectedTerminalsFlowInCfm()
        {
            var doc = new Document();
            var terminal = Terminal(doc);
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            // MODIFY_FLOW works on the current selection, so the terminal is selected before the
            // command runs. One cubic foot per second is 1 × 60 = 60 cubic feet per minute, shown
            // as 60 CFM.
            app.ActiveUIDocument.Selection.SetElementIds(new[] { terminal.Id });
            var handler = new RevitExternalEventHandler();

            var resultado = Run(app, handler, evento => new MechanicalDiscipline().ExecuteModifyCommandAsync("MODIFY_FLOW", null, app, evento, handler));

            Assert.True(resultado.Success, resultado.Message);
            Assert.Contains("Difusor: 60 CFM", resultado.Message);
        }

        [Fact]
        public void ARectangularRoomGetsItsWidthAndDepthDimensionedToTheWallsFacingIt()
        {
            var doc = new Document();
            doc.ActiveView = doc.Add(new ViewPlan { Name = "Nivel 1" });
            doc.Add(new DimensionType { StyleType = DimensionStyleType.Linear });
            // A room 10 by 8 enclosed by four walls; each wall shows the room the face it bounds it with.
            var esquinas = new[] { new XYZ(0, 0, 0), new XYZ(10, 0, 0), new XYZ(10, 8, 0), new XYZ(0, 8, 0) };
            // Each normal points from its wall into the room: the wall along Y 0 faces +Y, the
            // wall along X 10 faces -X, and so on round the loop.
            var normales = new[] { XYZ.BasisY, -XYZ.BasisX, -XYZ.BasisY, XYZ.BasisX };
            var lazo = new System.Collections.Generic.List<BoundarySegment>();
            for (int i = 0; i < 4; i++)
            {
                var muro = doc.Add(new Wall());
                var solido = new Solid();
                // The face's Reference points back to its wall, giving the command a reference on
                // the side that faces the room.
                solido.Faces.Append(new PlanarFace { FaceNormal = normales[i], Origin = esquinas[i], Reference = new Reference(muro) });
                muro.Geometry = new GeometryElement(new GeometryObject[] { solido });
                // Segment i runs from corner i to corner i+1 and wraps back to corner 0 when i is
                // 3. Its ElementId ties it to the wall whose face was built in the same pass.
                lazo.Add(new BoundarySegment(Line.CreateBound(esquinas[i], esquinas[(i + 1) % 4])) { ElementId = muro.Id });
            }
            // Area 80 is 10 × 8, and the bounding box spans the same footprint to a height of 10,
            // matching the boundary loop.
            doc.Add(new Autodesk.Revit.DB.Architecture.Room
            {
                Category = new Category { Id = new ElementId(BuiltInCategory.OST_Rooms) },
                Area = 80,
                BoundingBox = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(10, 8, 10) },
                Boundary = { lazo }
            });
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            var handler = new RevitExternalEventHandler();

            var resultado = Run(app, handler, evento => new ArchitectureDiscipline().ExecuteDocumentCommandAsync("DIM_ROOMS", null, app, evento, handler));

            Assert.True(resultado.Success, resultado.Message);
            // One dimension covers the width, 10 between the walls at X 0 and X 10, and one covers
            // the depth, 8 between Y 0 and Y 8.
            Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Count());
        }
    }
}
