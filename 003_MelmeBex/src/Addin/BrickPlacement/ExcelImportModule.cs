/*
 * Holds the Excel import module's service state and routes portal requests. Configure stores the
 * core, the current check result and a suite callback; IsServiceActive asks the stored core, and
 * ShowServicePortal prefers the suite callback, otherwise opening a modal portal for this module
 * and keeping its result.
 */
using System;
using Autodesk.Revit.UI;

namespace Addin.BrickPlacement
{
    public partial class ExcelImportModule
    {
        private static Diagnostics2.ServiceCore _systemCore;
        // Identificación del módulo
        private const string MODULE_NAME = "ImportarDesdeExcel";

        // === SERVICE STATE ===
        public static bool IsServiceActive => _systemCore != null && _systemCore.IsActive();
        
        // Estado del servicio
        public static Evvilin.Core.Services.Models.CheckResult? ServiceStatus { get; private set; }

        // Callback para mostrar hub del Suite
        private static Action? _showSuitePortal;

        /// <summary>
        /// A later call replaces all three values together.
        /// </summary>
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
            // A portal closed without a result leaves the previous status in place.
            if (portal.Result != null) ServiceStatus = portal.Result;
        }

        public Result OnStartup(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

    }
}
