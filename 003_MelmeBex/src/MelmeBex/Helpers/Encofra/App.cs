/*
 * Keeps the Encofra module's service state in static members shared by its handlers.
 * InitializeFromSuite stores the core, the status and the suite callback, and ShowServicePortal
 * either calls that callback or shows a modal portal and keeps a non-null result.
 */
#nullable disable
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;
using Diagnostics2;
using System.Windows;
using System.Net.Http;
using Newtonsoft.Json;

namespace MelmeBex.Helpers.Encofra
{
    public partial class App
    {
        /// <summary>
        /// This is read live, so each access calls CheckVault, and a null core gives false.
        /// </summary>
        public static bool IsServiceActive => _systemCore != null && _systemCore.CheckVault();
        public static CheckResult ServiceStatus { get; private set; }
        private static Action _showSuitePortal;
        private static Diagnostics2.ServiceCore _systemCore;

        private const string MODULE_NAME = "Encofra";

        public static void ShowServicePortal()
        {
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
            // Calling this again replaces all three values.
            _systemCore = core;
            ServiceStatus = status;
            _showSuitePortal = showSuitePortal;
        }
    }
}
