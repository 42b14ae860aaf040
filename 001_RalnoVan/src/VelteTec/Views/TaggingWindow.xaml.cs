/*
 * Code-behind for the borderless tagging dialog. It closes itself when its view model requests it,
 * without setting a dialog result, and removes that handler once the window has closed. The user
 * can drag it from the custom title bar.
 */
using System;
using System.Windows;
using System.Windows.Input;
using RalnoVan.VelteTec.Interfaces;
using RalnoVan.VelteTec.Services;
using RalnoVan.VelteTec.ViewModels;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

// Usar el servicio de logging con alias para evitar conflictos
using AppLogger = RalnoVan.VelteTec.Logging.Logger;
using ILogger = RalnoVan.VelteTec.Logging.ILogger;

namespace RalnoVan.VelteTec.Views
{
    /// <summary>
    /// Lógica de interacción para TaggingWindow.xaml
    /// </summary>
    public partial class TaggingWindow : Window
    {
        private TaggingViewModel _viewModel;

        private readonly ILogger _logger = AppLogger.Instance;

        private void ViewModel_CloseWindowRequested(object sender, CloseWindowEventArgs e)
        {
            try
            {
                // Errors raised while closing are logged rather than propagated into the view
                // model that fired the event.
                Close();
            }
            catch (Exception ex)
            {
                _logger.Error("TaggingWindow", "Error al cerrar", ex);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (_viewModel != null)
                _viewModel.CloseWindowRequested -= ViewModel_CloseWindowRequested;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Restricting to the left button matches DragMove's requirement; any failure only
                // logs a warning.
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception ex)
            {
                _logger.Warning("TaggingWindow", $"No se pudo mover la ventana: {ex.Message}");
            }
        }
    }
}
