/*
 * Checks how EvvilinRibbonPlugin.CanExecuteCommand sets each button from what the bridge knows.
 * That means the Revit host state read through BridgeChannel and the shared-selection switch on
 * NavisPuente. Both are shared by every test in the collection, so tests that change them restore
 * them in finally blocks.
 */
using Evvilin.Bridge;
using LanviRen.TELVIVIO;
using Xunit;

namespace Evvilin.Tests.Bridge
{
    /// <summary>The Navisworks ribbon enables the Revit commands only while Revit's live state can be read.</summary>
    [Collection("BridgeChannel")]
    public class RibbonCommandStateTests
    {
        [Fact]
        public void CommandsThatNeedRevitAreRefusedWhileNoRevitStateCanBeRead()
        {
            // Clearing first keeps the result independent of state another test may have left.
            BridgeChannel.ClearState(BridgeApp.Revit);
            var plugin = new EvvilinRibbonPlugin();

            Assert.False(plugin.CanExecuteCommand("ID_EvvilinLiveOn").IsEnabled);
            Assert.False(plugin.CanExecuteCommand("ID_EvvilinClashes").IsEnabled);
            // The status dialog stays available to explain that Revit is missing.
            Assert.True(plugin.CanExecuteCommand("ID_EvvilinStatus").IsEnabled);
            // Refresh also stays enabled, so the state can be read again once Revit appears.
            Assert.True(plugin.CanExecuteCommand("ID_EvvilinRefresh").IsEnabled);
        }

        [Fact]
        public void CommandsAreEnabledOnceRevitPublishesItsState()
        {
            // Only App and HostVersion are set, so the test passes only if a freshly published
            // state counts as alive.
            BridgeChannel.PublishState(new BridgeHostState { App = BridgeApp.Revit, HostVersion = "2024" });
            try
            {
                Assert.True(new EvvilinRibbonPlugin().CanExecuteCommand("ID_EvvilinLiveOn").IsEnabled);
            }
            finally
            {
                BridgeChannel.ClearState(BridgeApp.Revit);
            }
        }

        [Fact]
        public void SharedSelectionToggleShowsItsState()
        {
            bool antes = NavisPuente.SeleccionCompartida;
            try
            {
                NavisPuente.SeleccionCompartida = false;
                var s = new EvvilinRibbonPlugin().CanExecuteCommand("ID_EvvilinSelSync");
                Assert.True(s.IsEnabled);
                Assert.False(s.IsChecked);
                // The label shows the switch in words as well as by the check mark.
                Assert.Equal("Selección compartida: no", s.OverrideDisplayName);
            }
            finally
            {
                NavisPuente.SeleccionCompartida = antes;
            }
        }

        [Fact]
        public void StateIsLiveOnlyWithinTheTimeout()
        {
            // A 31-second-old state is past HostTimeout and a 5-second-old one is within it, so
            // the timeout lies between those two.
            var s = new BridgeHostState { UpdatedUtc = System.DateTime.UtcNow.AddSeconds(-31) };
            Assert.False(s.IsAlive(BridgeChannel.HostTimeout));
            s.UpdatedUtc = System.DateTime.UtcNow.AddSeconds(-5);
            Assert.True(s.IsAlive(BridgeChannel.HostTimeout));
        }

        [Fact]
        public void LiveSyncTargetsOverrideTheSingleSwitch()
        {
            var s = new BridgeHostState { LiveSyncEnabled = true };
            Assert.True(s.LiveSyncPara(BridgeApp.Navisworks));
            // Once the list is set it decides on its own. Names are trimmed and matched without
            // case, so " etabs " grants ETABS, and Navisworks, missing from the list, is refused
            // even though LiveSyncEnabled is true.
            s.LiveSyncTargets = " etabs , Excel";
            Assert.False(s.LiveSyncPara(BridgeApp.Navisworks));
            Assert.True(s.LiveSyncPara(BridgeApp.ETABS));
        }
    }
}
