/*
 * Opens the take-off window (MetradosWindow) as an external command, from the AI chat (OpenFromUiApp) and
 * again after a change of country (RegistrarVentana), keeping at most one window per session.
 * Opening checks the service, reuses a loaded window, then builds the service container
 * (AppServices) around the active document and shows the window; closing the registered window
 * shuts the container down.
 */
using System;
using System.Windows;
using App.Quantities;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Diagnostics2;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.Metrados
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class AbrirMetradosCommand : IExternalCommand
    {
        private static MetradosWindow _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var result = OpenFromUiApp(commandData.Application, out var m);
            if (!string.IsNullOrEmpty(m)) message = m;
            return result;
        }

        /// <summary>Apertura reutilizable (cinta, chat): mismo gateo de servicio y de documento.</summary>
        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;
            try
            {
                if (!App.IsServiceActive) { App.ShowServicePortal(); if (!App.IsServiceActive) return Result.Cancelled; }

                if (_window != null && _window.IsLoaded)
                {
                    _window.Activate();
                    if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
                    return Result.Succeeded;
                }

                if (uiApp?.ActiveUIDocument?.Document == null)
                {
                    message = "Metrados: no active document";
                    return Result.Cancelled;
                }

                AppServices.Initialize(uiApp);
                var ventana = new MetradosWindow(uiApp);
                RegistrarVentana(ventana);
                ventana.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Metrados", "AbrirMetradosCommand.OpenFromUiApp", ex);
                AppServices.Shutdown();
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// La ventana pasa a ser la única abierta; al cerrarse se apaga el contenedor, salvo que
        /// otra ventana ya la haya reemplazado (cambio de país).
        /// </summary>
        public static void RegistrarVentana(MetradosWindow ventana)
        {
            if (ventana == null) return;
            _window = ventana;
            ventana.Closed += (s, e) =>
            {
                if (!ReferenceEquals(_window, ventana)) return;
                _window = null;
                AppServices.Shutdown();
            };
        }
    }
}
