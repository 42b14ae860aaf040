/*
 * Code-behind for the SmartReport window. The constructor takes an already prepared view model,
 * binds it as DataContext and subscribes to its close request. The handler closes the window, and
 * Window_Closed removes the subscription so the view model no longer references the window.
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
    /// Ventana principal de SmartReport
    /// </summary>
    public partial class SmartReportWindow : Window
    {
        private SmartReportViewModel _viewModel;
        private readonly ILogger _logger = AppLogger.Instance;

        /// <summary>
        /// Constructor que recibe el ViewModel ya inicializado
        /// </summary>
        public SmartReportWindow(SmartReportViewModel viewModel)
        {
            InitializeComponent();

            // A null view model is refused before DataContext is set, so bindings never start
            // against a null context.
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = _viewModel;

            // The matching unsubscribe in Window_Closed keeps a longer-lived view model from
            // holding this window alive.
            _viewModel.CloseWindowRequested += ViewModel_CloseWindowRequested;
        }

        private void ViewModel_CloseWindowRequested(object sender, CloseWindowEventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                _logger.Error("SmartReportWindow", "Error al cerrar", ex);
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
                // DragMove throws unless the left button is down; the guard and the catch keep a
                // stray click from crashing the window.
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception ex)
            {
                _logger.Warning("SmartReportWindow", $"No se pudo mover la ventana: {ex.Message}");
            }
        }

    }
}
