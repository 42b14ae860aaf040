/*
 * Holds the shared service core, the last license check result and an optional callback for
 * opening the suite portal, all as static state for this module. Initialize must run before
 * IsServiceActive or ShowServicePortal can do anything useful, because until then the core is null
 * and IsServiceActive reports false. ShowServicePortal prefers the injected callback and only
 * otherwise opens a module-level portal dialog itself.
 */
using System;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;
using Diagnostics2;

namespace Addin.BrickPlacement
{
    /// <summary>
    /// Centraliza y encapsula las operaciones del ecosistema Evvilin.Services
    /// </summary>
    public static partial class ServiceGuard
    {
        private static Diagnostics2.ServiceCore _systemCore;
        /// <summary>
        /// The module name is passed to the fallback portal window, which opens it for this module.
        /// </summary>
        private const string MODULE_NAME = "Ladrillo";
        
        /// <summary>
        /// Verificar si el servicio está activo
        /// </summary>
        public static bool IsServiceActive => 
            _systemCore != null && _systemCore.IsProductActive();
        
        /// <summary>
        /// Resultado del servicio con información detallada
        /// </summary>
        public static CheckResult? ServiceStatus { get; private set; }
        
        /// <summary>
        /// Acción a invocar cuando se abra el portal desde este módulo
        /// </summary>
        private static Action? _showSuitePortal;
        
        /// <summary>
        /// Inicializar el servicio con la instancia compartida
        /// </summary>
        public static void Initialize(ServiceCore systemCore, CheckResult serviceStatus, Action? showSuitePortal)
        {
            // Calling Initialize again replaces all three values, so the last caller wins.
            _systemCore = systemCore;
            ServiceStatus = serviceStatus;
            _showSuitePortal = showSuitePortal;
        }
        
        /// <summary>
        /// Mostrar el portal de servicios (Usa la invocación inyectada)
        /// </summary>
        public static void ShowServicePortal()
        {
            // Si tenemos una acción inyectada (ideal), la usamos
            if (_showSuitePortal != null)
            {
                // When the injected action handles the portal, ServiceStatus is left untouched.
                _showSuitePortal.Invoke();
                return;
            }
            
            // Fallback: mostrar portal de módulo directamente (sin botón atrás)
            var portalWindow = new ServicePortal(_systemCore, MODULE_NAME, returnToSuitePortal: false);
            // ShowDialog blocks until the portal window is closed.
            portalWindow.ShowDialog();
            
            // Actualizar estado sólo si no tenemos acción inyectada
            if (portalWindow.Result != null)
            {
                // A null Result keeps the previous status, so closing the portal without a new
                // check changes nothing.
                ServiceStatus = portalWindow.Result;
            }
        }
    }
}
