/*
 * Opens the contracts window, following the same service and document checks as the other
 * commands, and keeps one window and one external event handler in static fields. A fresh handler
 * is created for every new window and disposed when that window closes, so the handler's lifetime
 * matches the window's. RegionDetector is initialised on each press, and any failure there is
 * logged but does not stop the opening.
 */
using System;
using Addin.BrickPlacement;
using App.BrickEdges;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ContractDocuments;
using Diagnostics2;
using Finishes;
using MelmeBex.UI.Views;
using MelmeBex.Localization;

namespace MelmeBex.Commands.Contratos
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Command : IExternalCommand
    {
        /// <summary>
        /// The window and its handler are created together and cleared together in the Closed
        /// handler.
        /// </summary>
        private static ContratosWindow _window;
        private static ContractSource _handler;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                var result = OpenFromUiApp(commandData.Application, out var m);
                if (!string.IsNullOrEmpty(m)) message = m;
                return result;
            }
        }

        /// <summary>Apertura reutilizable desde la Suite: mismo flujo y gating que el botón de la cinta.</summary>
        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;

            try
            {
                // Activation is checked through ServiceGate2, then checked again after the portal
                // is shown; it cancels if the service is still inactive.
                if (!ServiceGate2.IsServiceActive) { ServiceGate2.ShowServicePortal(); if (!ServiceGate2.IsServiceActive) return Result.Cancelled; }

                var doc = uiApp.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    Dialogs.Show(Lang.Get("Contratos_Title"), Lang.Get("Contratos_Err_NoDoc"));
                    return Result.Cancelled;
                }

                try { RegionDetector.EnsureInitialized(); } catch (Exception ex) { ErrorLogger.LogException("Contratos", "Command.OpenFromUiApp", ex); }

                // The reuse check comes after the document check, so bringing an open window
                // forward still requires an active document.
                if (_window != null && _window.IsLoaded)
                {
                    _window.Activate();
                    if (_window.WindowState == System.Windows.WindowState.Minimized)
                        _window.WindowState = System.Windows.WindowState.Normal;
                    return Result.Succeeded;
                }

                // A handler left over from a window that never finished loading is disposed before
                // a new one replaces it.
                if (_handler != null)
                {
                    _handler.Dispose();
                    _handler = null;
                }

                // Crear external event handler.
                _handler = new ContractSource();
                // Initialize is called before the view model receives the handler, so the handler
                // is ready when the window first shows.
                _handler.Initialize();

                // Construir VM pasándole uiApp.
                var vm = new ContractViewModel(_handler, uiApp);
                _window = new ContratosWindow(vm);
                // Disposing the handler when the window closes ends its external event along with
                // the window.
                _window.Closed += (s, e) =>
                {
                    _handler?.Dispose();
                    _handler = null;
                    _window = null;
                };
                _window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The full exception goes to the log; the user and Revit get only the title and
                // the message.
                ErrorLogger.Error("MelmeBex", "Command.OpenFromUiApp", $"[Contratos] Error en Command.Execute: {ex}", ex);
                message = Lang.Get("Contratos_Title") + ": " + ex.Message;
                Dialogs.Show("Error", message);
                return Result.Failed;
            }
        }
    }
}
