/*
 * Code-behind for the borderless sheet dialog. It exposes the id of the sheet its view model
 * created and closes when the view model raises its close request, dropping that subscription once
 * closed. Users move the window by its title bar.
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
    /// Lógica de interacción para SheetWindow.xaml
    /// </summary>
    public partial class SheetWindow : Window
    {
        private SheetViewModel _viewModel;

        /// <summary>
        /// InvalidElementId stands for no sheet created, covering both a missing view model and a
        /// null id.
        /// </summary>
        public ElementId CreatedSheetId => _viewModel?.CreatedSheetId ?? ElementId.InvalidElementId;

        private readonly ILogger _logger = AppLogger.Instance;

        private void ViewModel_CloseWindowRequested(object sender, CloseWindowEventArgs e)
        {
            try
            {
                // No DialogResult is set here, so ShowDialog's return value does not report
                // success; CreatedSheetId is what tells the caller whether a sheet was made.
                Close();
            }
            catch (Exception ex)
            {
                _logger.Error("SheetWindow", "Error al cerrar", ex);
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
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception ex)
            {
                _logger.Warning("SheetWindow", $"No se pudo mover la ventana: {ex.Message}");
            }
        }
    }
}
