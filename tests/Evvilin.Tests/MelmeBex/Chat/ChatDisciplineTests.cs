using System;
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
        private static CommandResult Run(UIApplication app, RevitExternalEventHandler handler, Func<ExternalEvent, Task<CommandResult>> command)
        {
            using (var fin = new CancellationTokenSource())
            {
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
            doc.Add(new FamilyInstance { Category = new Category { Id = new ElementId(BuiltInCategory.OST_StructuralColumns) }, Location = new LocationPoint(XYZ.Zero) });
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            var handler = new RevitExternalEventHandler();

            var resultado = Run(app, handler, evento => new ArchitectureDiscipline().ExecuteDocumentCommandAsync("DIM_COLUMNS", null, app, evento, handler));

            Assert.True(resultado.Success, resultado.Message);
            Assert.DoesNotContain("Muros", resultado.Message);
        }
    }
}
