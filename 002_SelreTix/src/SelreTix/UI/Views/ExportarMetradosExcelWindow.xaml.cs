/*
 * Prepares an export of quantity tables to an Excel workbook. On opening it fills TxtRuta with a
 * proposed output path and loads the inventory rows through Cargar, which Recargar runs again. The
 * XAML also provides Examinar, Cuantificación and Exportar buttons, and the title bar handlers
 * below replace the window chrome that WindowStyle None removes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SelreTix.Core.Exportacion;
using Electrical.Catalog;
using ArchivoUtil = SelreTix.Core.Archivos.ArchivoUtil;

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Exporta las planillas de metrados a un libro de Excel.
    /// </summary>
    public partial class ExportarMetradosExcelWindow : Window
    {
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Starts empty, so the window has a list to work with before Cargar fills it.
        /// </summary>
        private List<SummaryRow> _inventario = new List<SummaryRow>();

        public ExportarMetradosExcelWindow(UIApplication uiApp)
        {
            InitializeComponent();
            // Unlike the other windows, this one also passes the name TxtRuta to
            // WindowConfigService.Attach.
            Helpers.WindowConfigService.Attach(this, "TxtRuta");
            _uiApp = uiApp;
            // The proposed path is written before Cargar runs, so the box already holds a path
            // whatever the load does.
            TxtRuta.Text = RutaPropuesta();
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
