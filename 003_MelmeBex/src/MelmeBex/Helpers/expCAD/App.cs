/*
 * Keeps the expCAD module's service state in static members so every handler reads the same
 * values. InitializeFromSuite must run first to supply the core, the status and an optional portal
 * callback. ShowServicePortal then either hands off to that callback or opens its own modal portal
 * and keeps its result.
 */
#nullable disable
using System;
using System.Windows;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;
using Diagnostics2;

namespace MelmeBex.Helpers.expCAD
{
    /// <summary>
    /// Estado de servicio compartido del submodulo expCAD.
    /// Expone <c>IsServiceActive</c> y <c>ServiceStatus</c> como propiedades unificadas
    /// (patron del router) para que todos los handlers compartan el estado del ServicePortal.
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// This is evaluated on every read, so each access calls CheckVault again. It stays false
        /// while _systemCore is null, for instance before InitializeFromSuite has run.
        /// </summary>
        public static bool IsServiceActive => _systemCore != null && _systemCore.CheckVault();
        public static CheckResult ServiceStatus { get; private set; }
        private static Action _showSuitePortal;
        private static ServiceCore _systemCore;

        private const string MODULE_NAME = "expCAD";

        public static void ShowServicePortal()
        {
            // When a suite callback was supplied, the suite shows the portal and ServiceStatus is
            // left unchanged.
            if (_showSuitePortal != null) { _showSuitePortal(); return; }

            var portal = new ServicePortal(_systemCore, MODULE_NAME, false);
            portal.ShowDialog();
            if (portal.Result != null) ServiceStatus = portal.Result;
        }

        /// <summary>
        /// Inicializa el estado desde el bundle central (llamado por SuiteApp al bootstrapear).
        /// </summary>
        public static void InitializeFromSuite(
            ServiceCore core,
            CheckResult status,
            Action showSuitePortal)
        {
            _systemCore = core;
            ServiceStatus = status;
            _showSuitePortal = showSuitePortal;
        }
    }
}
