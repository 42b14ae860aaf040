/*
 * Keeps the grid module's service state: Configure stores the core, the check result and the suite
 * callback, IsServiceActive asks the stored core, and ShowServicePortal hands off to the suite
 * callback when one is set or else opens a modal portal for this module.
 */
using System;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// Módulo de numeración de grids y niveles
    /// </summary>
    public partial class GridModule
    {
        private static Diagnostics2.ServiceCore _systemCore;
        private const string MODULE_NAME = "GridN8";
        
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
            // A portal closed without a result leaves the earlier status unchanged.
            if (portal.Result != null) ServiceStatus = portal.Result;
        }
    }
}
