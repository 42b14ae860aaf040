/*
 * Holds the static service state for the RGNavigator module and opens the service portal.
 * InitializeFromSuite supplies the core, the initial status and an optional portal callback.
 * IsServiceActive asks the core on every read and stays false until a core is set.
 */
using System;
using Autodesk.Revit.UI;
using Diagnostics2;

namespace MelmeBex.Helpers.RGNavigator
{
    /// <summary>
    /// RGNavigator integration into MelmeBex.
    /// </summary>
    public partial class App
    {
        private const string MODULE_NAME = "RGNavigator";

        // ══════════════════════════════════════════════════════════════
        // SERVICE STATE
        // ══════════════════════════════════════════════════════════════

        public static bool IsServiceActive => _systemCore != null && _systemCore.IsServiceAvailable();
        public static Evvilin.Core.Services.Models.CheckResult ServiceStatus { get; private set; }

        /// <summary>
        /// A portal callback from the suite takes precedence. Otherwise a modal ServicePortal is
        /// shown, and ServiceStatus is replaced only when the portal returns a result, so a null
        /// result keeps the previous status.
        /// </summary>
        public static void ShowServicePortal()
        {
            if (_showSuitePortal != null)
            {
                _showSuitePortal();
                return;
            }

            var portal = new Evvilin.Core.Services.ServicePortal(_systemCore, MODULE_NAME, false);
            portal.ShowDialog();
            if (portal.Result != null)
                ServiceStatus = portal.Result;
        }

        private static Action _showSuitePortal;
        private static ServiceCore _systemCore;

        public static void InitializeFromSuite(ServiceCore core,
            Evvilin.Core.Services.Models.CheckResult status,
            Action showSuitePortal)
        {
            _systemCore = core;
            ServiceStatus = status;
            _showSuitePortal = showSuitePortal;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // RGNavigator has no persistent resources to clean up
            return Result.Succeeded;
        }
    }
}
