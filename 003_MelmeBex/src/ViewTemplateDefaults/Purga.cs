/*
 * Static state lets the module check its licensed service and open the service portal. Configure
 * stores the service core, the last check result and an optional portal callback. IsServiceActive
 * asks the core about module "PurgaModelo". ShowPortal either uses the callback or opens a modal
 * ServicePortal. PurgeReport holds the counts and message of a purge.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using MelmeBex.Localization;

namespace ViewTemplateDefaults
{
    public partial class SuiteServiceHost
    {
        private static Diagnostics2.ServiceCore _systemCore;
        private const string MODULE_NAME = "PurgaModelo";

        private static Action _showSuitePortal;

        public static bool IsServiceActive
        {
            get
            {
                // This is false until a service core has been provided, for example by Configure.
                return _systemCore != null && _systemCore.IsServiceActive(MODULE_NAME);
            }
        }

        public static Evvilin.Core.Services.Models.CheckResult ServiceStatus { get; private set; }

        public static void ShowPortal()
        {
            // A configured callback takes priority. In that case ServiceStatus is left unchanged.
            if (_showSuitePortal != null)
            {
                _showSuitePortal();
            }
            else
            {
                var portal = new Evvilin.Core.Services.ServicePortal(_systemCore, Lang.Get(TextKey.SuitePortalTitle));
                portal.ShowDialog();
                // A portal closed without a result keeps the previous status.
                if (portal.Result != null)
                {
                    ServiceStatus = portal.Result;
                }
            }
        }

        /// <summary>
        /// Each call replaces all three values. A null showPortal makes ShowPortal fall back to the
        /// built-in dialog.
        /// </summary>
        public static void Configure(Diagnostics2.ServiceCore sc, Evvilin.Core.Services.Models.CheckResult cr, Action showPortal)
        {
            _systemCore = sc;
            ServiceStatus = cr;
            _showSuitePortal = showPortal;
        }

        public Autodesk.Revit.UI.Result OnStartup(UIControlledApplication app)
        {
            // Startup does no work and always reports success.
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }

    public sealed class PurgeReport
    {
        public bool Succeeded { get; set; }
        /// <summary>
        /// Defaults to the TextKey constant, not to translated text.
        /// </summary>
        public string Mensaje { get; set; } = TextKey.PurgeComplete;
        public int Aletas { get; set; }
        public int Elementos { get; set; }
        public int Omitidas { get; set; }
    }
}
