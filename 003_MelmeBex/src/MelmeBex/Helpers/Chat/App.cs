/*
 * Holds the chat panel's service state as static members of the partial App class.
 * InitializeFromSuite sets the service core, the check status and a callback that shows the suite
 * portal. Readers then query ServiceStatus, whose get and set both go through one lock, or
 * IsServiceActive, which asks the core whether validation passed.
 */
using System;
using MelmeBex.Helpers.Chat;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;

namespace MelmeBex.Helpers.Chat
{
    public partial class App
    {
        private const string RibbonTab = "Evvilin";
        private const string RibbonPanel = "Proceso";
        private const string ButtonName = "Evvilin";
        private const string CommandClass = "MelmeBex.Commands.Chat.PushButton";
        private const string ModuleName = "Chat";

        private static readonly object _serviceLock = new object();
        private static CheckResult _serviceStatus;
        private static Action _showSuitePortal;
        private static Diagnostics2.ServiceCore _systemCore;

        /// <summary>
        /// Stays false until InitializeFromSuite has stored a non-null core.
        /// </summary>
        public static bool IsServiceActive => _systemCore != null && _systemCore.ServiceValidationPassed();

        /// <summary>
        /// Obtiene el estado actual del servicio.
        /// </summary>
        public static CheckResult ServiceStatus
        {
            get
            {
                lock (_serviceLock)
                {
                    return _serviceStatus;
                }
            }
            private set
            {
                lock (_serviceLock)
                {
                    _serviceStatus = value;
                }
            }
        }

        /// <summary>
        /// Inicializa el panel desde la Suite (sin tokens).
        /// </summary>
        public static void InitializeFromSuite(Diagnostics2.ServiceCore core, CheckResult status, Action showSuitePortal)
        {
            // Only the status write goes through _serviceLock. The core and the portal callback
            // are plain static assignments.
            _systemCore = core;
            ServiceStatus = status;
            _showSuitePortal = showSuitePortal;
        }
    }
}
