/*
 * Tracks the service state for the detail numbering module in static fields shared across the
 * process. Initialize must run first to supply the core, the last check result and an optional
 * portal callback. IsServiceActive then queries that core and yields false while it is null.
 * OpenPortal either delegates to the callback or opens a modal portal dialog and replaces
 * ServiceStatus with any result the dialog returns.
 */
using App.Resources;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;
using Diagnostics2;
using System;

namespace Finishes
{
    /// <summary>
    /// DetailNumberLauncher - Modulo Detalle Numero
    /// ESTADO: Activo bajo Evvilin.Core.Services
    /// </summary>
    public partial class DetailNumberLauncher
    {
        private static Diagnostics2.ServiceCore _systemCore;
        #region Constants
        private const string MODULE_NAME = "DetalleNumero";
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
            // When the callback is set it owns the portal, and this module's ServiceStatus is not
            // refreshed from it.
            if (_showSuitePortal != null)
            {
                _showSuitePortal.Invoke();
                return;
            }

            var portal = new ServicePortal(_systemCore, StringTable.DecodedString275(), false);
            portal.ShowDialog();

            // Only a non-null result overwrites the stored status, so cancelling keeps the earlier
            // value.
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
            // Each call overwrites all three fields, and passing a null callback sends later
            // OpenPortal calls to the dialog path.
            _systemCore = core;
            ServiceStatus = status;
            _showSuitePortal = showSuitePortal;
        }
        #endregion
    }
}
