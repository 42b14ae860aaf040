/*
 * Exercises the folder-based bridge between the Navisworks plug-in and Revit from both ends in one
 * process. A test builds an in-memory Navisworks document and lets NavisPuente turn the current
 * selection into a command. It then plays the Revit side: it reads the command with
 * BridgeChannel.Receive and answers with PublishResult, and ReadResult finds that answer by
 * command id. Other tests call Send directly to show that payload text survives the trip, that
 * Receive drops an old command file and hands out each command once, and that unknown ids read
 * back as null. The BridgeChannel collection keeps these tests from running in parallel with
 * others on the same folder.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using Evvilin.Bridge;
using LanviRen.TELVIVIO;
using Xunit;

namespace Evvilin.Tests.Bridge
{
    /// <summary>A command from the Navisworks plug-in crosses the bridge folder to Revit and its result comes back.</summary>
    [Collection("BridgeChannel")]
    public class NavisworksToRevitTests
    {
        /// <summary>A document with one Revit element (id in the Revit export's id category) and a child geometry item.</summary>
        internal static (Document Doc, ModelItem Geometria) Documento(long idRevit)
        {
            // The Revit id sits on the parent element in an LcRevitId category, while the tests
            // select the child geometry, so they pass only if the sender finds the id on the
            // element above the selected item.
            var doc = new Document();
            var model = new Model();
            doc.Models.Add(model);
            var elemento = model.RootItem.AddChild(new ModelItem { DisplayName = "Muro" });
            var categoria = new PropertyCategory("LcRevitId", "Element ID");
            categoria.Properties.Add(new DataProperty("LcOaNat64AttributeValue", "Value", VariantData.FromDisplayString(idRevit.ToString())));
            elemento.PropertyCategories.Add(categoria);
            var geometria = elemento.AddChild(new ModelItem { DisplayName = "Solid" });
            return (doc, geometria);
        }

        [Fact]
        public void SelectionSentFromNavisworksReachesRevitAndItsResultComesBack()
        {
            // A random six-digit id marks this test's command, so the filter below can pick it out
            // among any commands other tests left in the shared folder.
            long idRevit = new Random().Next(100000, 999999);
            var (doc, geometria) = Documento(idRevit);
            doc.CurrentSelection.CopyFrom(new[] { geometria });

            // Navisworks side: "Mostrar en Revit" sends the Revit ids of the selection.
            Assert.Equal(1, NavisPuente.EnviarSeleccionARevit(doc, enfocar: true));

            // Revit side: picks up its commands and answers.
            var cmd = BridgeChannel.Receive(BridgeApp.Revit).Single(c => c.Payload.TryGetValue("elementIds", out var ids) && ids == idRevit.ToString());
            // Source, verb and mode are what the Revit side reads; enfocar: true must arrive as
            // mode "focus".
            Assert.Equal(BridgeApp.Navisworks, cmd.Source);
            Assert.Equal(BridgeVerb.SelectElements, cmd.Verb);
            Assert.Equal("focus", cmd.Payload["mode"]);
            // The result is stored under cmd.Id, and ReadResult below finds it only through that
            // same id.
            BridgeChannel.PublishResult(new BridgeCommandResult { CommandId = cmd.Id, Success = true, Message = "1 elemento", ItemsAffected = 1 });

            var r = BridgeChannel.ReadResult(cmd.Id);
            Assert.True(r.Success);
            Assert.Equal("1 elemento", r.Message);
            Assert.Equal(1, r.ItemsAffected);
        }

        [Fact]
        public void SelectionWithoutRevitIdsSendsNothing()
        {
            // Neither the selected item nor its parent carries a Revit id category, so the sender
            // reports 0 items sent.
            var doc = new Document();
            var model = new Model();
            doc.Models.Add(model);
            doc.CurrentSelection.CopyFrom(new[] { model.RootItem.AddChild(new ModelItem()) });

            Assert.Equal(0, NavisPuente.EnviarSeleccionARevit(doc, enfocar: false));
        }

        [Fact]
        public void SeveralIdsArriveWhole()
        {
            // The ids travel as one comma-separated payload value; the receiver must get all of them.
            var id = BridgeChannel.Send(new BridgeCommand
            {
                Target = BridgeApp.Revit,
                Source = BridgeApp.Navisworks,
                Verb = BridgeVerb.SelectElements,
                Payload = { ["elementIds"] = "11,12,13", ["nota"] = "a \"b\" c:\\d\nsegunda" },
            });

            // Receive returns every pending Revit command, so the test filters on the id that Send
            // returned. The nota value holds quotes, a backslash, a colon and a newline, which
            // JSON must escape, so equality shows the escaping is undone exactly.
            var cmd = BridgeChannel.Receive(BridgeApp.Revit).Single(c => c.Id == id);
            Assert.Equal("11,12,13", cmd.Payload["elementIds"]);
            Assert.Equal("a \"b\" c:\\d\nsegunda", cmd.Payload["nota"]);
        }

        [Fact]
        public void BracesSpacesQuotesAndATrailingBackslashComeBackAsSent()
        {
            // A leading space, braces and quotes show that values are neither trimmed nor read as
            // JSON structure.
            var id = BridgeChannel.Send(new BridgeCommand { Target = BridgeApp.Revit, Source = BridgeApp.Navisworks, Payload = { ["nota"] = " {a} \"b\"" } });
            Assert.Equal(" {a} \"b\"", BridgeChannel.Receive(BridgeApp.Revit).Single(c => c.Id == id).Payload["nota"]);

            // A message that ends in a backslash is where an escape could swallow the closing
            // quote, and it must still come back unchanged.
            BridgeChannel.PublishResult(new BridgeCommandResult { CommandId = id, Success = true, Message = "C:\\modelos\\" });
            Assert.Equal("C:\\modelos\\", BridgeChannel.ReadResult(id).Message);
        }

        [Fact]
        public void ReceiveDropsExpiredCommandsAndTakesEachOnlyOnce()
        {
            // The expired command is written by hand, so the bridge folders have to exist first.
            BridgeChannel.EnsureFolders();
            string viejo = Guid.NewGuid().ToString("N");
            // Hand-built in the layout that Send writes, with issuedUtc six minutes in the past;
            // the file name also carries an old stamp, and the test shows only that Receive drops
            // the file.
            string json = "{\n  \"id\": \"" + viejo + "\",\n  \"target\": \"Revit\",\n  \"source\": \"Navisworks\",\n  \"verb\": \"Ping\",\n"
                + "  \"issuedUtc\": \"" + DateTime.UtcNow.AddMinutes(-6).ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "\",\n  \"payload\": {\n\n  }\n}";
            File.WriteAllText(Path.Combine(BridgeChannel.RootFolder, "commands", "Revit__20000101000000000__" + viejo + ".json"), json);
            var nuevo = BridgeChannel.Send(new BridgeCommand { Target = BridgeApp.Revit, Source = BridgeApp.Navisworks });

            var recibidos = BridgeChannel.Receive(BridgeApp.Revit).Select(c => c.Id).ToList();
            Assert.Contains(nuevo, recibidos);
            Assert.DoesNotContain(viejo, recibidos);
            // A second Receive no longer lists the new command, so receiving a command consumes
            // it.
            Assert.DoesNotContain(nuevo, BridgeChannel.Receive(BridgeApp.Revit).Select(c => c.Id));
        }

        [Fact]
        public void ResultOfAnUnknownCommandIsNull()
        {
            // A fresh id and an empty id both give null instead of throwing.
            Assert.Null(BridgeChannel.ReadResult(Guid.NewGuid().ToString("N")));
            Assert.Null(BridgeChannel.ReadResult(string.Empty));
        }
    }
}
