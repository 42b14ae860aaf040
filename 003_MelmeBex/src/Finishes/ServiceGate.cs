/*
 * Holds static service state for the module. Configure stores the core, the last status and an
 * optional suite portal callback, and IsServiceActive can only be true after a core is configured.
 * ShowServicePortal prefers the supplied callback. Otherwise it shows a modal portal and keeps its
 * result as the new status.
 */
using System;
using App.Resources;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;
using Diagnostics2;

namespace Finishes
{
    /// <summary>
    /// Estado del servicio del modulo y acceso a su portal.
    /// </summary>
    public partial class ServiceGate
    {
        private static Diagnostics2.ServiceCore _systemCore;
        private const string MODULE_NAME = "Costos";

        private static Action _showSuitePortal;

        /// <summary>
        /// False while no core has been configured.
        /// </summary>
        public static bool IsServiceActive =>
            _systemCore != null && _systemCore.IsActive();

        public static CheckResult ServiceStatus { get; private set; }

        public static void ShowServicePortal()
        {
            if (_showSuitePortal != null)
            {
                _showSuitePortal();
            }
            else
            {
                var portal = new ServicePortal(_systemCore, StringTable.DecodedString267(), false);
                portal.ShowDialog();
                if (portal.Result != null)
                {
                    // A null portal result keeps the previous status.
                    ServiceStatus = portal.Result;
                }
            }
        }

        public static void Configure(ServiceCore systemCore, CheckResult status, Action showSuitePortal)
        {
            _systemCore = systemCore;
            ServiceStatus = status;
            _showSuitePortal = showSuitePortal;
        }
    }
}
