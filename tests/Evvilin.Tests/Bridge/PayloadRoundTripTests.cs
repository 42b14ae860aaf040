/*
 * Checks the two payload formats that travel beside bridge commands. NavisChoques reads clash
 * results from Clash Detective and writes them to a file, and an ImportResults command carries
 * that file's path for ClashPayload to read. Going the other way, Cronograma4D.Guardar writes a
 * Revit schedule and NavisTimeliner.Importar turns it into TimeLiner tasks linked to model items.
 * Both formats are pipe-separated text, so the tests also call Serialize and Deserialize directly.
 * They pin how separators, line breaks, short or unreadable lines, times, costs and ids are
 * normalised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Timeliner;
using Evvilin.Bridge;
using LanviRen.TELVIVIO;
using Xunit;

namespace Evvilin.Tests.Bridge
{
    /// <summary>Clash lists (Navisworks to Revit) and 4D schedules (Revit to Navisworks) travel as payload files named in a bridge command.</summary>
    [Collection("BridgeChannel")]
    public class PayloadRoundTripTests
    {
        [Fact]
        public void ClashesFromClashDetectiveReachRevitAsAPayloadFile()
        {
            // The two clash items come from documents built with Revit ids 101 and 202; only the
            // first document holds the clash test.
            var (doc, tubo) = NavisworksToRevitTests.Documento(101);
            var (_, viga) = NavisworksToRevitTests.Documento(202);
            var prueba = new ClashTest { DisplayName = "MEP vs Estructura" };
            var grupo = new ClashResultGroup();
            // Choque1 sits inside a group, Choque2 is Resolved, and Choque3's second item has no
            // Revit id. So the sender has to walk into groups, leave out resolved results and
            // count the missing id, which gives 1 sent and sinIdRevit 1.
            grupo.Children.Add(new ClashResult { DisplayName = "Choque1", Status = ClashResultStatus.Active, Item1 = tubo, Item2 = viga, Distance = -0.05 });
            prueba.Children.Add(grupo);
            prueba.Children.Add(new ClashResult { DisplayName = "Choque2", Status = ClashResultStatus.Resolved, Item1 = tubo, Item2 = viga });
            prueba.Children.Add(new ClashResult { DisplayName = "Choque3", Item1 = tubo, Item2 = new ModelItem() });
            doc.GetClash().TestsData.Tests.Add(prueba);

            // Navisworks side: "Choques a Revit".
            Assert.True(NavisChoques.Disponible(doc));
            // The out value counts results left out for lacking a Revit id, apart from the sent
            // count.
            Assert.Equal(1, NavisChoques.EnviarARevit(doc, out int sinIdRevit));
            Assert.Equal(1, sinIdRevit);

            // Revit side: the command names the payload file, which holds the open clash.
            var cmd = BridgeChannel.Receive(BridgeApp.Revit).Single(c => c.Payload.TryGetValue("kind", out var k) && k == "clashes"
                && ClashPayload.Load(c.Payload["resultsPath"])?.Any(x => x.IdA == 101) == true);
            Assert.Equal(BridgeVerb.ImportResults, cmd.Verb);
            var choque = Assert.Single(ClashPayload.Load(cmd.Payload["resultsPath"]));
            // Deleted here so repeated runs leave no payload files in the temp folder.
            File.Delete(cmd.Payload["resultsPath"]);
            // The status travels as the enum name text and the ids come back as longs.
            Assert.Equal(("MEP vs Estructura", "Choque1", "Active", 101L, 202L), (choque.Prueba, choque.Nombre, choque.Estado, choque.IdA, choque.IdB));
            // The negative distance -0.05 survives with its sign.
            Assert.Equal(-0.05, choque.DistanciaM);
        }

        [Fact]
        public void ClashTextKeepsItsFieldsApartAndSkipsShortLines()
        {
            // A pipe inside a field becomes a slash and CR LF becomes two spaces, so neither can
            // split a record. The appended line K|corta|2 has too few fields and is skipped, which
            // leaves exactly one record.
            var texto = ClashPayload.Serialize(new[] { new ChoqueNavis { Prueba = "A|B", Nombre = "x\r\ny", IdA = 1, IdB = 2 } })
                + "K|corta|2\r\n";
            var leidos = ClashPayload.Deserialize(texto);
            var c = Assert.Single(leidos);
            Assert.Equal("A/B", c.Prueba);
            Assert.Equal("x  y", c.Nombre);
            // Load on a path that does not exist returns null instead of throwing, which the ?. in
            // the clash test above relies on.
            Assert.Null(ClashPayload.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
        }

        [Fact]
        public void ScheduleFromRevitBecomesTimelinerTasksLinkedToTheElements()
        {
            var (doc, zapata) = NavisworksToRevitTests.Documento(11);
            // Task 01.01 has a time of day, a three-decimal cost and ids 11 and 0. Task 01.02
            // points only at id 99, which no element carries.
            var tareas = new List<Tarea4D>
            {
                new Tarea4D { Codigo = "01.01", Nombre = "Zapatas", Inicio = new DateTime(2026, 3, 2, 8, 30, 0), Fin = new DateTime(2026, 3, 9), CostoTotal = 1520.456, Elementos = { 11, 0 } },
                new Tarea4D { Codigo = "01.02", Nombre = "Demolición", Inicio = new DateTime(2026, 3, 10), Fin = new DateTime(2026, 3, 12), Tipo = "Demolish", Elementos = { 99 } },
            };

            // Revit side writes the schedule; Navisworks imports it into TimeLiner.
            string ruta = Cronograma4D.Guardar(tareas);
            try
            {
                // The second count is 1, matching the single element found (id 11); the third item
                // is error text, empty on success.
                Assert.Equal((2, 1, string.Empty), NavisTimeliner.Importar(doc, ruta));
            }
            finally { File.Delete(ruta); }

            var t = doc.GetTimeliner().Tasks;
            // Each task's SynchronizationId is its code with a CJ4D: prefix, and the re-import
            // test below relies on that prefix to tell schedule tasks from others.
            Assert.Equal(new[] { "CJ4D:01.01", "CJ4D:01.02" }, t.Select(x => x.SynchronizationId));
            // The 08:30 start is cut to the day.
            Assert.Equal(new DateTime(2026, 3, 2), t[0].PlannedStartDate);
            Assert.Equal("Demolish", t[1].SimulationTaskTypeName);
            // The task is linked to the Revit element, the geometry's parent, not to the child
            // item.
            Assert.Equal(zapata.Parent, Assert.Single(t[0].Selection.Items));
            // Id 99 matches nothing, so its task is still created but with an empty selection.
            Assert.Empty(t[1].Selection.Items);
        }

        [Fact]
        public void ImportingAgainReplacesTheScheduleTasksAndKeepsTheOthers()
        {
            var (doc, _) = NavisworksToRevitTests.Documento(11);
            // P1 is a task without the CJ4D: prefix, the kind a user makes by hand in TimeLiner.
            doc.GetTimeliner().TasksCopyFrom(new[] { new TimelinerTask { DisplayName = "Propia", SynchronizationId = "P1" } });
            string ruta = Cronograma4D.Guardar(new[] { new Tarea4D { Codigo = "A", Inicio = DateTime.Today, Fin = DateTime.Today } });
            try
            {
                NavisTimeliner.Importar(doc, ruta);
                // A second import of the same file must still leave a single CJ4D:A task, so
                // earlier schedule tasks are replaced rather than duplicated.
                NavisTimeliner.Importar(doc, ruta);
                // A missing file gives zero counts and an error text, and leaves the existing
                // tasks untouched.
                Assert.Equal((0, 0, "no se pudo leer el cronograma"), NavisTimeliner.Importar(doc, ruta + ".falta"));
            }
            finally { File.Delete(ruta); }

            // The task without the prefix keeps its place ahead of the schedule task.
            Assert.Equal(new[] { "P1", "CJ4D:A" }, doc.GetTimeliner().Tasks.Select(x => x.SynchronizationId));
        }

        [Fact]
        public void ScheduleTextKeepsTheDayTwoDecimalsAndPositiveIds()
        {
            // A round trip through the text format, checked field by field below.
            var t = Assert.Single(Cronograma4D.Deserializar(Cronograma4D.Serializar(new[]
            {
                new Tarea4D { Codigo = "A|B", Inicio = new DateTime(2026, 3, 2, 8, 30, 0), Fin = new DateTime(2026, 3, 9, 17, 0, 0), CostoTotal = 1520.456, Elementos = { 11, 0, 12, -3 } },
            })));
            // A pipe in the code becomes a slash, as in the clash format.
            Assert.Equal("A/B", t.Codigo);
            // Start and end both lose their time of day: 08:30 and 17:00 drop to midnight.
            Assert.Equal((new DateTime(2026, 3, 2), new DateTime(2026, 3, 9)), (t.Inicio, t.Fin));
            // The cost is rounded to two decimals: 1520.456 becomes 1520.46.
            Assert.Equal(1520.46, t.CostoTotal);
            // Ids of zero or below (0 and -3) are dropped, leaving 11 and 12 in their order.
            Assert.Equal(new[] { 11L, 12L }, t.Elementos);
        }

        [Fact]
        public void ScheduleLinesWithoutAStartAreDroppedAndAnEarlierEndTakesTheStart()
        {
            // Line A has an empty start and is dropped. Line B ends before it starts, its cost is
            // x and one of its ids is x.
            var leidas = Cronograma4D.Deserializar("T|A|sin inicio||2026-01-05|Construct|0|\r\nT|B|al reves|2026-01-10|2026-01-02|Construct|x|1;x;2\r\n");
            var t = Assert.Single(leidas);
            Assert.Equal("B", t.Codigo);
            // B's end, earlier than its start, is moved up to the start.
            Assert.Equal(t.Inicio, t.Fin);
            // The unreadable cost x becomes 0, and the x among the ids is skipped, leaving 1 and
            // 2.
            Assert.Equal(0, t.CostoTotal);
            Assert.Equal(new[] { 1L, 2L }, t.Elementos);
        }
    }
}
