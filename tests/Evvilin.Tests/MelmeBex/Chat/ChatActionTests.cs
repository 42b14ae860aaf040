/*
 * Drives AIActionExecutor with Spanish chat requests. Counting rooms and creating sheets go
 * through a RevitExternalEventHandler raised as an ExternalEvent. A background loop plays the idle
 * host's part by calling ExternalEvent.RunPending every 20 ms until its token is cancelled. The
 * tag request goes to an executor built without the event pair.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Chat;
using MelmeBex.Services.Chat;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Chat
{
    // The chat's typed actions (AIActionExecutor), run through the external event as the chat
    // window runs them; the stand-in host runs raised events as Revit does when idle.
    public class ChatActionTests
    {
        [Fact]
        public void TheChatCountsTheCategoryAskedForAndTagsRatherThanNumbers()
        {
            var muros = new Category { Id = new ElementId(BuiltInCategory.OST_Walls) };
            var doc = new Document();
            doc.Add(new Wall { Category = muros });
            doc.Add(new Wall { Category = muros });
            doc.Add(new Room { Category = new Category { Id = new ElementId(BuiltInCategory.OST_Rooms) } });
            // The UI application shares the document's Application and makes doc the active
            // document the executor works on.
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            var handler = new RevitExternalEventHandler();
            // The executor gets both the event and its handler, so the work it queues runs only
            // when something calls RunPending.
            var ejecutor = new AIActionExecutor(app, ExternalEvent.Create(handler), handler);

            (bool IsAction, string Message) cuenta;
            using (var fin = new CancellationTokenSource())
            {
                // Without this loop the queued action would not run. Cancelling in finally stops
                // the loop, and host.Wait makes sure it has ended before the token source is
                // disposed.
                var host = Task.Run(() => { while (!fin.IsCancellationRequested) { ExternalEvent.RunPending(app); Thread.Sleep(20); } });
                try { cuenta = ejecutor.TryExecuteAsync("cuantas habitaciones hay").GetAwaiter().GetResult(); }
                finally { fin.Cancel(); host.Wait(); }
            }
            // The model holds two walls and one room, and the reply must count only rooms, in this
            // exact sentence.
            Assert.Equal("El proyecto tiene 1 elementos de tipo habitaciones", cuenta.Message);

            // Without the event pair a tag request answers with its own progress text.
            var etiqueta = new AIActionExecutor(app).TryExecuteAsync("etiquetar puertas").GetAwaiter().GetResult();
            Assert.StartsWith("Etiquetando puertas...", etiqueta.Message);
        }

        [Fact]
        public void TheChatCreatesTheNumberOfSheetsAskedFor()
        {
            var doc = new Document();
            doc.Add(new FamilySymbol { Category = new Category { Id = new ElementId(BuiltInCategory.OST_TitleBlocks) } });
            // Five levels and one title block type. The request asks for three sheets, so a count
            // of three shows that the number in the text was used rather than one sheet per level.
            for (int i = 1; i <= 5; i++) doc.Add(new Level { Name = $"Nivel {i}", Elevation = 10 * i });
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            var handler = new RevitExternalEventHandler();
            var ejecutor = new AIActionExecutor(app, ExternalEvent.Create(handler), handler);

            using (var fin = new CancellationTokenSource())
            {
                var host = Task.Run(() => { while (!fin.IsCancellationRequested) { ExternalEvent.RunPending(app); Thread.Sleep(20); } });
                try { ejecutor.TryExecuteAsync("crear 3 hojas").GetAwaiter().GetResult(); }
                finally { fin.Cancel(); host.Wait(); }
            }

            // The document started with no sheets, so every sheet counted here was created by the
            // request.
            Assert.Equal(3, new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Count());
        }
    }
}
