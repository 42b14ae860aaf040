/*
 * Entry point that CSI calls to start the plug-in. It finds whether the host process is ETABS or
 * SAP2000, opens a single modeless PluginWindow and reports back through the plug-in callback. A
 * second call while the window is loaded only brings that window forward. Closing the window or
 * failing to open it ends the call with Finish.
 */
using System;
using System.Windows;
using Evvilin.Bridge;
using CSiAPIv1;

namespace RenneNix
{
    /// <summary>
    /// Punto de entrada del complemento para ETABS/SAP2000. Abre una sola
    /// ventana no modal y avisa a CSI con Finish(0) cuando se cierra.
    /// </summary>
    public class cPlugin : cPluginContract
    {
        /// <summary>
        /// Static, so repeated Main calls in the same process reuse one window; it is reset to null
        /// when the window closes.
        /// </summary>
        private static RenneNix.PluginWindow _window;

        public int Info(ref string Text)
        {
            Text = "EVVILIN Bridge — sincronización con Revit en tiempo real";
            return 0;
        }

        public void Main(ref cSapModel SapModel, ref cPluginCallback ISapPlugin)
        {
            try
            {
                var app = DetectHost();

                if (_window != null && _window.IsLoaded)
                {
                    _window.Activate();
                    if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
                    // Calls Finish(0) at once, because no new window will report closing later.
                    ISapPlugin.Finish(0);
                    return;
                }

                // The callback is captured so the Closed handler can report Finish(0) after Main
                // has returned.
                var callback = ISapPlugin;
                _window = new RenneNix.PluginWindow(SapModel, app);
                _window.Closed += (s, e) =>
                {
                    _window = null;
                    try { callback.Finish(0); }
                    catch { }
                };

                _window.Show();
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox.Show("No se pudo abrir el complemento de EVVILIN:\n\n" + ex.Message,
                        "EVVILIN Bridge", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch { }
                // Finish(1) reports the failure after the message box is shown.
                try { ISapPlugin.Finish(1); } catch { }
            }
        }

        internal static BridgeApp DetectHost()
        {
            try
            {
                var nombre = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                // ETABS is tested first, so a name containing it wins over a later SAP match; any
                // other name gives Unknown.
                if (nombre.IndexOf("ETABS", StringComparison.OrdinalIgnoreCase) >= 0) return BridgeApp.ETABS;
                if (nombre.IndexOf("SAP", StringComparison.OrdinalIgnoreCase) >= 0) return BridgeApp.SAP2000;
            }
            catch { }
            return BridgeApp.Unknown;
        }
    }
}
