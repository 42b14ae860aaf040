/*
 * Lists the MEP inventory that schedules will be generated from. The constructor loads the rows
 * through Cargar, and Recargar runs it again. The XAML adds totals and summary text blocks, a
 * Cuantificación button and a Generar action. The title bar handlers stand in for the chrome that
 * WindowStyle None removes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SelreTix.Core.Archivos;
using SelreTix.Core.Schedules;
using Electrical.Catalog;

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Ventana para generar las tablas de planificación del inventario MEP.
    /// </summary>
    public partial class GenerarSchedulesWindow : Window
    {
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Starts as an empty list rather than null, so code that reads it before Cargar finds no
        /// rows.
        /// </summary>
        private List<SummaryRow> _inventario = new List<SummaryRow>();

        public GenerarSchedulesWindow(UIApplication uiApp)
        {
            InitializeComponent();
            Helpers.WindowConfigService.Attach(this);
            _uiApp = uiApp;
            // Loads at construction, so the inventory is shown as soon as the window opens, with
            // no need to press Recargar.
            Cargar();
        }

        private void BtnRecargar_Click(object sender, RoutedEventArgs e) => Cargar();

        // ── Barra propia de la ventana ──
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}
