/*
 * Code-behind for the borderless section dialog, built like the elevation dialog. It exposes the
 * id of the view its view model created, turns the view model's close request into the dialog
 * result and closes, unsubscribes after closing, and drags from its title bar.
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
    /// Lógica de interacción para SectionWindow.xaml
    /// </summary>
    public partial class SectionWindow : Window
    {
        private SectionViewModel _viewModel;
        
        /// <summary>
        /// Falls back to InvalidElementId when no view model is set or it has no id, so callers
        /// always get a non-null value.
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
                // Setting DialogResult before Close lets ShowDialog return the view model's
                // success flag; failures here are logged rather than thrown.
                DialogResult = e.Success;
                Close();
            }
            catch (Exception ex)
            {
                _logger.Error("SectionWindow", "Error al cerrar la ventana", ex);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only the left button may start DragMove; other failures are logged as warnings
                // and the window stays where it is.
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception ex)
            {
                _logger.Warning("SectionWindow", $"No se pudo mover la ventana: {ex.Message}");
            }
        }

    }
}
