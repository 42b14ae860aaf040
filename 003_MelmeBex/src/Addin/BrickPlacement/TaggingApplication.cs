/*
 * Holds the Etiquetar module's shared service state as statics on TaggingApplication;
 * InitializeFromSuite fills it and the module's handlers read it. ShowServicePortal defers to the
 * suite callback when one was supplied and otherwise opens its own modal portal. OnStartup and
 * OnShutdown report success without doing any work.
 */
#nullable disable
using System;
using System.Windows;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;
using App.Resources;
using Diagnostics2;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// Módulo Etiquetar: estado de servicio compartido y ciclo de vida de la aplicación.
    /// </summary>
    public partial class TaggingApplication
    {
        private static Diagnostics2.ServiceCore _systemCore;
        private const string MODULE_NAME = "Etiquetar";
        public static bool IsServiceActive => _systemCore != null && _systemCore.CheckVault();
        public static CheckResult ServiceStatus { get; private set; }
        private static Action _showSuitePortal;

        public static void ShowServicePortal()
        {
            if (_showSuitePortal != null) { _showSuitePortal(); return; }

            // The portal's module name comes from StringTable.DecodedString282(), not from
            // MODULE_NAME.
            var portal = new ServicePortal(_systemCore, StringTable.DecodedString282(), false);
            portal.ShowDialog();
            // A null Result leaves the previous ServiceStatus in place.
            if (portal.Result != null) ServiceStatus = portal.Result;
        }

        /// <summary>
        /// Inicializa el estado desde el bundle central (llamado por SuiteApp al bootstrapear).
        /// </summary>
        public static void InitializeFromSuite(ServiceCore core, CheckResult status, Action showSuitePortal)
        {
            // A null showSuitePortal makes ShowServicePortal fall back to its own portal.
            _systemCore = core;
            ServiceStatus = status;
            _showSuitePortal = showSuitePortal;
        }

        public Autodesk.Revit.UI.Result OnStartup(UIControlledApplication application) => Autodesk.Revit.UI.Result.Succeeded;
        public Autodesk.Revit.UI.Result OnShutdown(UIControlledApplication application) => Autodesk.Revit.UI.Result.Succeeded;
    }
}
