/*
 * Holds the module's static entry state when it runs inside a host suite. The suite calls
 * Initialize with the core, the security status and a portal callback. Other members read these
 * values. ShowServicePortal uses the callback when present; otherwise it opens its own
 * ServicePortal dialog and stores the dialog's result as the new ServiceStatus.
 */
using System;
using Autodesk.Revit.Attributes;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;
using Diagnostics2;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// Punto de entrada del modulo Metrados que se embebe en la Suite.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class ServiceHost
    {
        private static Diagnostics2.ServiceCore _systemCore;
        private const string MODULE_NAME = "Metrados";

        /// <summary>
        /// Null until Initialize supplies it; while it is null, ShowServicePortal opens its own
        /// dialog.
        /// </summary>
        private static Action _showSuitePortal;

        public static object Current { get; internal set; }

        /// <summary>
        /// False until Initialize has provided a core.
        /// </summary>
        public static bool IsServiceActive =>
            _systemCore != null && _systemCore.IsActive();

        public static CheckResult ServiceStatus { get; private set; }

        public static void ShowServicePortal()
        {
            // Delegado a la Suite (dueña del core). Fallback al portal propio si
            // por alguna razon el modulo se usa fuera de la Suite embebida.
            if (_showSuitePortal != null) { _showSuitePortal(); return; }

            var portal = new ServicePortal(_systemCore, MODULE_NAME, false);
            portal.ShowDialog();
            // If the dialog closes without a result, the previous status is kept.
            if (portal.Result != null)
            {
                ServiceStatus = portal.Result;
            }
        }

        /// <summary>
        /// Recibe el core y el estado de seguridad ya resueltos por el Bootstrap de la Suite.
        /// </summary>
        public static void Initialize(ServiceCore core, CheckResult status, Action showPortal)
        {
            _systemCore = core;
            ServiceStatus = status;
            _showSuitePortal = showPortal;
        }
    }
}
