/*
 * Keeps the static state that the view-template commands share. This is the service core and last
 * check result that gate the module, an optional callback that opens a suite portal, and two
 * handler and ExternalEvent pairs: one for template creation and one for view-set creation.
 * Initialize must run first so the gate has a core. EnsureHandlers must run before either event is
 * raised, and ReleaseHandlers runs when the events are no longer needed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Models;

using App.Resources;
using Diagnostics2;
using MelmeBex.Commands.ViewTemplates;

namespace ViewTemplateDefaults
{
    public partial class ViewTemplateManager
    {
        private const string MODULE_NAME = "ViewTemplates";
        private static CheckResult _serviceStatus;
        private static System.Action _showSuitePortal;
        private static ExternalEvent _createTemplatesEvent;
        private static TemplateCreationHandler _templateHandler;
        private static ServiceCore _systemCore;
        /// <summary>
        /// False until Initialize has supplied a core, and afterwards it follows that core's own
        /// IsActive answer on every read.
        /// </summary>
        public static bool IsServiceActive =>
            _systemCore != null && _systemCore.IsActive();
        public static CheckResult ServiceStatus
        {
            get => _serviceStatus;
            private set => _serviceStatus = value;
        }
        /// <summary>
        /// Prefers the supplied callback and returns without touching ServiceStatus. Only the
        /// fallback dialog updates the status, and only when it returns a non-null result, so
        /// cancelling keeps the previous one.
        /// </summary>
        public static void ShowServicePortal()
        {
            if (_showSuitePortal != null)
            {
                _showSuitePortal();
                return;
            }
            var portal = new ServicePortal(_systemCore, StringTable.DecodedString269(), false);
            portal.ShowDialog();
            if (portal.Result != null)
            {
                ServiceStatus = portal.Result;
            }
        }
        public static void Initialize(ServiceCore core, CheckResult status, System.Action openSuitePortal)
        {
            _systemCore = core;
            ServiceStatus = status;
            _showSuitePortal = openSuitePortal;
        }
        /// <summary>
        /// Each pair is built only while its handler is null. Repeated calls reuse the same events,
        /// and a call after ReleaseHandlers builds fresh ones.
        /// </summary>
        public static void EnsureHandlers()
        {
            if (TemplateHandler == null)
            {
                TemplateHandler = new TemplateCreationHandler();
                CreateTemplatesEvent = ExternalEvent.Create(TemplateHandler);
            }

            if (JuegoHandler == null)
            {
                JuegoHandler = new JuegoDeVistasHandler();
                JuegoEvent = ExternalEvent.Create(JuegoHandler);
            }
        }

        /// <summary>
        /// The fields are nulled after disposal, so a second call does nothing harmful and
        /// EnsureHandlers can recreate both pairs.
        /// </summary>
        public static void ReleaseHandlers()
        {
            CreateTemplatesEvent?.Dispose();
            CreateTemplatesEvent = null;
            TemplateHandler = null;

            JuegoEvent?.Dispose();
            JuegoEvent = null;
            JuegoHandler = null;
        }
        public static ExternalEvent CreateTemplatesEvent
        {
            get => _createTemplatesEvent;
            private set => _createTemplatesEvent = value;
        }
        public static TemplateCreationHandler TemplateHandler
        {
            get => _templateHandler;
            private set => _templateHandler = value;
        }

        private static ExternalEvent _juegoEvent;
        private static JuegoDeVistasHandler _juegoHandler;
        public static ExternalEvent JuegoEvent
        {
            get => _juegoEvent;
            private set => _juegoEvent = value;
        }
        public static JuegoDeVistasHandler JuegoHandler
        {
            get => _juegoHandler;
            private set => _juegoHandler = value;
        }
    }
}
