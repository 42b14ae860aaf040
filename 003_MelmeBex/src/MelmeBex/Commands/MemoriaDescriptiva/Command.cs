/*
 * Opens the descriptive-report window with the same service and document checks as the contracts
 * command, keeping one window in a static field: a loaded window is brought forward, otherwise
 * the report view model is built from the active document and shown.
 */
using System;
using App.BrickEdges;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ContractDocuments;
using Diagnostics2;
using Finishes;
using MelmeBex.Localization;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.MemoriaDescriptiva
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Command : IExternalCommand
    {
        private static MemoriaDescriptivaWindow _window;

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
                if (!ServiceGate2.IsServiceActive) { ServiceGate2.ShowServicePortal(); if (!ServiceGate2.IsServiceActive) return Result.Cancelled; }

                var doc = uiApp.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    Dialogs.Show(Lang.Get("MDescriptiva_Title"), Lang.Get("Common_NoDocument"));
                    return Result.Cancelled;
                }

                if (_window != null && _window.IsLoaded)
                {
                    _window.Activate();
                    if (_window.WindowState == System.Windows.WindowState.Minimized)
                        _window.WindowState = System.Windows.WindowState.Normal;
                    return Result.Succeeded;
                }

                _window = new MemoriaDescriptivaWindow(new ProjectReportViewModel(doc));
                _window.Closed += (s, e) => _window = null;
                _window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                ErrorLogger.Error("MelmeBex", "Command.OpenFromUiApp", $"[MemoriaDescriptiva] {ex}", ex);
                message = Lang.Get("MDescriptiva_Title") + ": " + ex.Message;
                Dialogs.Show("Error", message);
                return Result.Failed;
            }
        }
    }
}
