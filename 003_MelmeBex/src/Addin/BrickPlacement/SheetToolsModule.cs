/*
 * Keeps the sheet tools module's service state: Configure stores the core, the check result and
 * the suite callback, IsServiceActive asks the stored core, and ShowServicePortal hands off to the
 * suite callback when one is set or else opens a modal portal for this module.
 */
using System;

namespace Addin.BrickPlacement
{
    public partial class SheetToolsModule
    {
        private static Diagnostics2.ServiceCore _systemCore;
        // Identificación del módulo
        private const string MODULE_NAME = "HojaUtiles";
        
        // Estado del servicio
        public static Evvilin.Core.Services.Models.CheckResult? ServiceStatus { get; private set; }

        // === SERVICE STATE ===
        public static bool IsServiceActive => _systemCore != null && _systemCore.IsActive();

        // Callback para mostrar hub del Suite
        private static Action? _showSuitePortal;

        public static void Configure(Diagnostics2.ServiceCore core, Evvilin.Core.Services.Models.CheckResult result, Action onShowSuite)
        {
            _systemCore = core;
            ServiceStatus = result;
            _showSuitePortal = onShowSuite;
        }

        public static void ShowServicePortal()
        {
            // Redirigir al hub del Suite si está disponible
            if (_showSuitePortal != null)
            {
                _showSuitePortal();
                return;
            }

            // Fallback: portal directo
            var portal = new Evvilin.Core.Services.ServicePortal(_systemCore, MODULE_NAME, false);
            portal.ShowDialog();
            // Without a result the earlier status stays.
            if (portal.Result != null) ServiceStatus = portal.Result;
        }
    }
}
