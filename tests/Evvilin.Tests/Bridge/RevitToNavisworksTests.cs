using System;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Revit.UI;
using ContractDocuments;
using Evvilin.Bridge;
using LanviRen.TELVIVIO;
using Xunit;

namespace Evvilin.Tests.Bridge
{
    /// <summary>A command sent from Revit waits in the bridge folder; the Navisworks watcher handles it and answers.</summary>
    [Collection("BridgeChannel")]
    public class RevitToNavisworksTests
    {
        [Fact]
        public void TheWatcherHandlesASyncWaitingInItsFolderAndWritesTheResult()
        {
            string nwc = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".nwc");
            File.WriteAllText(nwc, string.Empty);
            var antes = Application.ActiveDocument;
            var doc = Application.ActiveDocument = new Document();
            try
            {
                // Revit side: the add-in's bridge writes the command before Navisworks runs.
                var host = BridgeHost.Acquire(new UIApplication(new Autodesk.Revit.ApplicationServices.Application()));
                var cmd = new BridgeCommand { Target = BridgeApp.Navisworks, Verb = BridgeVerb.SyncNow };
                cmd.Payload["nwcPath"] = nwc;
                string id = host.Enviar(cmd);
                host.Release();

                // Navisworks side: the watcher is loaded and its one-second timer ticks on the host's dispatcher.
                var watcher = new EvvilinLiveSyncWatcher();
                watcher.OnLoaded();
                var frame = new DispatcherFrame();
                var fin = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                fin.Tick += (s, e) => { fin.Stop(); frame.Continue = false; };
                fin.Start();
                Dispatcher.PushFrame(frame);
                watcher.OnUnloading();

                Assert.Equal(nwc, doc.Models.Single().FileName);
                var r = BridgeChannel.ReadResult(id);
                Assert.True(r.Success);
                Assert.Equal(1, r.ItemsAffected);
            }
            finally
            {
                Application.ActiveDocument = antes;
                File.Delete(nwc);
            }
        }
    }
}
