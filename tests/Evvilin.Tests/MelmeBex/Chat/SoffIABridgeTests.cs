/*
 * Drives SoffIARevitHandler as the phone bridge does. A command name is turned into an OpKind by
 * MapKind, and RequestAsync returns a task. That task only completes once ExternalEvent.RunPending
 * runs the queued work against the UIApplication. The answer is a dictionary with an ok flag and
 * payload keys, and the tests check it exactly against in-memory documents holding levels or a
 * schedule. SoffIATokenStore is checked separately: it issues a pairing token bound to a device
 * name, validates it and revokes it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Services.SoffIA;
using Xunit;

namespace Evvilin.Tests.MelmeBex.Chat
{
    // The phone bridge's Revit side: a phone command is mapped to its operation and run in the
    // host's context through the handler's external event.
    public class SoffIABridgeTests
    {
        [Fact]
        public void APhoneCommandListsTheLevelsInTheHostContext()
        {
            // Levels are added in the reverse of the order the answer must show: Techo at
            // elevation 20 comes first here, while the answer lists Planta baja first.
            var doc = new Document();
            doc.Add(new Level { Name = "Techo", Elevation = 20 });
            doc.Add(new Level { Name = "Planta baja", Elevation = 0 });
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            var handler = new SoffIARevitHandler(app);

            // This task is not awaited yet; it cannot finish until the host runs the pending
            // event.
            var pedido = handler.RequestAsync(SoffIARevitHandler.MapKind("list_levels"), null);
            // A second request while the first waits for the host is refused, not queued.
            var segundo = (Dictionary<string, object>)handler.RequestAsync(SoffIARevitHandler.OpKind.GetInfo, null).GetAwaiter().GetResult();
            Assert.Equal("busy", segundo["error"]);

            // RunPending runs the queued external event with the app, and that is what completes
            // the first request's task.
            ExternalEvent.RunPending(app);
            var respuesta = (Dictionary<string, object>)pedido.GetAwaiter().GetResult();
            Assert.Equal(true, respuesta["ok"]);
            // levels is a list of per-level dictionaries; only their name values are compared.
            var niveles = ((IEnumerable<object>)respuesta["levels"]).Cast<Dictionary<string, object>>().Select(n => n["name"]).ToArray();
            Assert.Equal(new object[] { "Planta baja", "Techo" }, niveles);
        }

        [Fact]
        public void APhoneScheduleGetsItsColumnHeadingsAndOnlyTheDataRows()
        {
            var doc = new Document();
            // The header section carries the schedule title, which must appear in neither the
            // columns nor the rows of the answer.
            var tabla = doc.Add(new ViewSchedule { Name = "Puertas", ViewType = ViewType.Schedule });
            var titulo = tabla.GetTableData().GetSectionData(SectionType.Header);
            titulo.InsertRow(0); titulo.InsertColumn(0); titulo.SetCellText(0, 0, "Puertas");
            // The body holds the heading row first, then one row per door.
            var cuerpo = tabla.GetTableData().GetSectionData(SectionType.Body);
            cuerpo.InsertColumn(0); cuerpo.InsertColumn(1);
            string[][] celdas = { new[] { "Marca", "Ancho" }, new[] { "P1", "0.90" }, new[] { "P2", "0.80" } };
            for (int r = 0; r < celdas.Length; r++)
            {
                cuerpo.InsertRow(r);
                for (int c = 0; c < 2; c++) cuerpo.SetCellText(r, c, celdas[r][c]);
            }
            var app = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
            var handler = new SoffIARevitHandler(app);

            // The schedule is chosen by its element id value, passed under the id key.
            var pedido = handler.RequestAsync(SoffIARevitHandler.MapKind("get_schedule"), new Dictionary<string, object> { ["id"] = tabla.Id.Value });
            ExternalEvent.RunPending(app);
            var respuesta = (Dictionary<string, object>)pedido.GetAwaiter().GetResult();

            Assert.Equal(true, respuesta["ok"]);
            // The first body row becomes the column headings.
            Assert.Equal(new object[] { "Marca", "Ancho" }, ((IEnumerable<object>)respuesta["columns"]).ToArray());
            var filas = ((IEnumerable<object>)respuesta["rows"]).Cast<IEnumerable<object>>().Select(f => string.Join("|", f)).ToArray();
            Assert.Equal(new[] { "P1|0.90", "P2|0.80" }, filas);
            // total counts data rows only: 2, not the 3 rows of the body.
            Assert.Equal(2, respuesta["total"]);
        }
        [Fact]
        public void APairedPhoneTokenHoldsUntilRevokedAndUnknownTokensAreRefused()
        {
            var permisos = new SoffIATokenStore();
            // Emitir binds token t-1 to the device name movil-ana, which EsValido then hands back
            // through its out parameter.
            permisos.Emitir("t-1", "movil-ana");

            Assert.True(permisos.EsValido("t-1", out string equipo));
            Assert.Equal("movil-ana", equipo);
            // The overload without an out parameter refuses both an unknown token and an empty
            // one.
            Assert.False(permisos.EsValido("t-2"));
            Assert.False(permisos.EsValido(""));

            // Once revoked, the same token is refused.
            permisos.Revocar("t-1");
            Assert.False(permisos.EsValido("t-1"));
        }
    }
}
