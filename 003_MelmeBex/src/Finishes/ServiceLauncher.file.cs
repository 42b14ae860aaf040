/*
 * Holds the licensing state of the module. Initialize stores the service core, the last check
 * result and an optional callback. ShowServicePortal either calls that callback or opens a modal
 * ServicePortal and keeps its result. IsServiceActive stays false until Initialize supplies a
 * non-null core.
 */
using System;
using App.Resources;
using Autodesk.Revit.DB;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;
using Diagnostics2;

namespace Finishes
{
    [Autodesk.Revit.Attributes.TransactionAttribute(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.RegenerationAttribute(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public partial class ServiceLauncher
    {
        private static Diagnostics2.ServiceCore _systemCore;
        const string MODULE_NAME = "Acabados";
        private static Action _showSuitePortal;
        public static ServiceLauncher Instance { get; private set; }
        public static bool IsServiceActive => _systemCore != null && _systemCore.IsServiceActive();
        public static CheckResult ServiceStatus { get; private set; }

        public static void ShowServicePortal()
        {
            if (_showSuitePortal != null)
                _showSuitePortal();
            else
            {
                ServicePortal sp = new ServicePortal(_systemCore, StringTable.DecodedString259(), false);
                sp.ShowDialog();
                // A dialog closed without a result leaves the previous ServiceStatus in place.
                if (sp.Result != null) ServiceStatus = sp.Result;
            }

        }

        // Enlace que se llama al cargar el módulo; showPortal (opcional) reabre el portal
        // de la licencia ya activa.
        public static void Initialize(ServiceCore core, CheckResult status, Action showPortal)
        {
            _systemCore = core;
            ServiceStatus = status;
            _showSuitePortal = showPortal;
        }
    }
}
