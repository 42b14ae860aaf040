/*
 * Keeps the quantity take-off module's service state in static members that InitializeFromSuite
 * fills with the core, the last check result and an optional callback. IsServiceActive reports
 * false until a core is stored. ShowServicePortal prefers the callback; otherwise it opens a modal
 * dialog labelled with the module name and stores any result it returns.
 */
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;
using Diagnostics2;
using System;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Módulo Cuantificación
    /// ESTADO: Activo bajo Evvilin.Core.Services
    /// </summary>
    public static partial class App
    {
        #region Constants
        private const string MODULE_NAME = "Cuantificacion";
        #endregion

        #region Service tracking (Evvilin.Core.Services)
        private static Action _showSuitePortal;
        private static Diagnostics2.ServiceCore _systemCore;

        /// <summary>
        /// Indica si el servicio está activo (no caducado)
        /// </summary>
        public static bool IsServiceActive => _systemCore?.IsGateOpen() ?? false;

        /// <summary>
        /// Resultado de la validación del servicio
        /// </summary>
        public static CheckResult ServiceStatus { get; private set; }

        /// <summary>
        /// Inicializa el módulo desde la Suite con el core y el estado ya validados
        /// </summary>
        public static void InitializeFromSuite(ServiceCore core, CheckResult status, Action showSuitePortal)
        {
            _systemCore = core;
            ServiceStatus = status;
            _showSuitePortal = showSuitePortal;
        }

        /// <summary>
        /// Muestra el portal del servicio
        /// </summary>
        public static void ShowServicePortal()
        {
            if (_showSuitePortal != null)
            {
                _showSuitePortal.Invoke();
                return;
            }

            // With no callback and no core this returns without showing anything, so a call before
            // InitializeFromSuite does nothing.
            if (_systemCore == null) return;

            var portal = new ServicePortal(_systemCore, MODULE_NAME, false);
            portal.ShowDialog();

            // A null result from the dialog keeps the previous ServiceStatus.
            if (portal.Result != null)
            {
                ServiceStatus = portal.Result;
            }
        }
        #endregion
    }
}
