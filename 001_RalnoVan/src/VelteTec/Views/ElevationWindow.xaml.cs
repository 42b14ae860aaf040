/*
 * Code-behind for the borderless elevation dialog. It exposes the id of the view its view model
 * created, closes itself when the view model asks, using the view model's success flag as the
 * dialog result, and removes that handler once the window has closed. It also lets the user drag
 * the window by its custom title bar.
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
    /// Lógica de interacción para ElevationWindow.xaml
    /// </summary>
    public partial class ElevationWindow : Window
    {
        private ElevationViewModel _viewModel;
        
        /// <summary>
        /// Yields InvalidElementId when there is no view model or it holds no id, so callers
        /// compare against that value instead of null.
        /// </summary>
        public ElementId CreatedViewId => _viewModel?.CreatedViewId ?? ElementId.InvalidElementId;
        
        private readonly ILogger _logger = AppLogger.Instance;
        
        private void Window_Closed(object sender, EventArgs e)
        {
            if (_viewModel != null)
                _viewModel.CloseWindowRequested -= ViewModel_CloseWindowRequested;
        }

        private void ViewModel_CloseWindowRequested(object sender, CloseWindowEventArgs e)
        {
            try
            {
                // e.Success becomes the ShowDialog return value; WPF allows setting it only on a
                // modal window, and any exception raised here goes to the log instead of back into
                // the view model.
                DialogResult = e.Success;
                Close();
            }
            catch (Exception ex)
            {
                _logger.Error("ElevationWindow", "Error al cerrar la ventana", ex);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove requires the left button to be down and throws otherwise; the catch
                // turns such a failure into a warning.
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception ex)
            {
                _logger.Warning("ElevationWindow", $"No se pudo mover la ventana: {ex.Message}");
            }
        }

    }
}
