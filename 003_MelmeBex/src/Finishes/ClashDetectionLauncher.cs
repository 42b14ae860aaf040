/*
 * Holds the clash detection module's service state in static fields shared by every caller.
 * Initialize stores the core, the last check result and an optional callback, and the other
 * members read them. IsServiceActive asks the stored core and reports false while no core is set.
 * OpenPortal hands off to the callback when one was given, and otherwise shows a modal portal
 * dialog and keeps its result.
 */
using App.Resources;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;
using Diagnostics2;
using System;

namespace Finishes
{
    /// <summary>
    /// ClashDetectionLauncher - Modulo Deteccion de Choques
    /// ESTADO: Activo bajo Evvilin.Core.Services
    /// </summary>
    public partial class ClashDetectionLauncher
    {
        private static Diagnostics2.ServiceCore _systemCore;
        #region Constants
        private const string MODULE_NAME = "DeteccionChoques";
        #endregion

        #region Service tracking (Evvilin.Core.Services)
        private static CheckResult _serviceStatus;
        private static Action _showSuitePortal;

        /// <summary>
        /// Indica si el servicio esta activo (no caducado)
        /// </summary>
        public static bool IsServiceActive => _systemCore?.IsGateOpen() ?? false;

        /// <summary>
        /// Resultado de la validacion del servicio
        /// </summary>
        public static CheckResult ServiceStatus
        {
            get => _serviceStatus;
            private set => _serviceStatus = value;
        }

        /// <summary>
        /// Muestra el portal del servicio
        /// </summary>
        public static void OpenPortal()
        {
            // A non-null callback takes precedence, so the dialog below never opens and
            // ServiceStatus is left unchanged on that path.
            if (_showSuitePortal != null)
            {
                _showSuitePortal.Invoke();
                return;
            }

            var portal = new ServicePortal(_systemCore, StringTable.DecodedString279(), false);
            portal.ShowDialog();

            // A null result leaves the previous status in place, so closing the dialog without a
            // result keeps whatever Initialize stored.
            if (portal.Result != null)
            {
                ServiceStatus = portal.Result;
            }
        }

        /// <summary>
        /// Inicializa el modulo desde la Suite con el core y el estado ya validados
        /// </summary>
        public static void Initialize(ServiceCore core, CheckResult status, Action showSuitePortal)
        {
            _systemCore = core;
            ServiceStatus = status;
            _showSuitePortal = showSuitePortal;
        }
        #endregion

        /// <summary>
        /// Returns success without touching the service fields, so nothing here is set up until
        /// Initialize is called.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
