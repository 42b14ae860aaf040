/*
 * The start and end of the add-in, which Revit calls through IExternalApplication. OnStartup sets
 * the interface language, keeps the UI dispatcher, checks the licence once (the check runs off the
 * UI thread and may refuse), hands the result to every module, starts the licence watcher, builds
 * the suite tab and the Add-Ins panels, registers the external events and the SmartBrick wall
 * updater (unregistered in OnShutdown) and starts the MCP service
 * when the user asked for it. The ribbon is built whatever the licence says: each command asks
 * IsServiceActive itself.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using App.BrickEdges;
using App.Resources;
using Diagnostics2;
using Evvilin.Core.Services;
using MelmeBex.Localization;
using MelmeBex.Mcp;

namespace MelmeBex
{
    public partial class App
    {
        private static ServiceCore _systemCore;
        private static LicenseWatcher _licenseWatcher;

        /// <summary>
        /// Runs the licence check again, so a session signed in since start-up (by this or another
        /// add-in of the suite) is taken up. True only when the check now passes.
        /// </summary>
        public static bool TryActivateFromSharedSession()
        {
            try
            {
                _systemCore ??= new ServiceCore(ModuleName);
                ServiceStatus = Task.Run(() => _systemCore.CheckAsync()).Result;
                PropagateServiceState();
            }
            catch (Exception ex) { ErrorLogger.LogException(ModuleName, nameof(TryActivateFromSharedSession), ex); }
            return IsServiceActive;
        }

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                Lang.Init(application.ControlledApplication.Language);
                _uiDispatcher = Dispatcher.CurrentDispatcher;

                _systemCore = new ServiceCore(ModuleName);
                try { ServiceStatus = Task.Run(() => _systemCore.CheckAsync()).Result; }
                catch (Exception ex) { ErrorLogger.LogException(ModuleName, nameof(OnStartup), ex); }
                PropagateServiceState();
                RestartLicenseWatcher();

                // A tab that already exists (another add-in of the suite made it) is reused.
                try { application.CreateRibbonTab(RibbonTab); }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { }

                string dll = typeof(App).Assembly.Location;
                RibbonBuilder.RegisterRibbons(application, RibbonTab, PanelesCinta(dll), ModuleName);
                CreatePanelAnalysis(application, dll);
                CreatePanelFamiliasAddIns(application, dll);
                CreatePanelMcpAddIns(application, dll);
                CreatePanelUtilidades1AddIns(application, dll);

                InitializeExternalEvents();
                // SmartBrick walls re-cut their bricks when a door or window is added, moved or deleted.
                Safe(nameof(BrickWallManager), () => BrickWallManager.RegisterUpdater(application.ActiveAddInId));
                // The version bridge hooks the save and open events and makes its own external events.
                Safe(nameof(Commands.PuenteVersiones.PuenteAutomatico), () => Commands.PuenteVersiones.PuenteAutomatico.Registrar(application));
                // The MCP service needs its Revit-thread dispatcher before anything can start it.
                McpService.Preparar(application.ControlledApplication.VersionNumber);
                ArrancarMcpSiCorresponde();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ModuleName, nameof(OnStartup), ex);
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            try { _licenseWatcher?.Dispose(); }
            catch (Exception ex) { ErrorLogger.LogException(ModuleName, nameof(OnShutdown), ex); }
            try { McpService.Detener(); }
            catch (Exception ex) { ErrorLogger.LogException(ModuleName, nameof(OnShutdown), ex); }
            CleanupExternalEvents();
            Safe(nameof(BrickWallManager), BrickWallManager.UnregisterUpdater);
            return Result.Succeeded;
        }

        /// <summary>Abre el portal de servicio (inicio de sesión y licencia) y difunde su resultado a los módulos.</summary>
        public static void ShowServicePortal()
        {
            try
            {
                var portal = new ServicePortal(_systemCore, ModuleName);
                portal.ShowDialog();
                if (portal.Result == null) return;
                ServiceStatus = portal.Result;
                PropagateServiceState();
            }
            catch (Exception ex) { ErrorLogger.LogException(ModuleName, nameof(ShowServicePortal), ex); }
        }
    }
}
