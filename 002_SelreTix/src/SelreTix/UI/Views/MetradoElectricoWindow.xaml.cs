/*
 * Lists priced budget lines for electrical work. The constructor attaches a cost summary panel to
 * the item list and the total text, then loads the lines at once. Reload repeats that same load.
 */
using System.Collections.Generic;
using System.Windows;
using App.Layout;
using SelreTix.Helpers;
using SelreTix.Localization;
using SelreTix.Utils;
using Electrical.Catalog;

namespace SelreTix.UI.Views
{
    public partial class MetradoElectricoWindow : Window
    {
        /// <summary>
        /// Fixed discipline key. It is the only value that sets this window apart from the
        /// fire-protection and sanitary windows.
        /// </summary>
        private const string Disciplina = "ELECTRICO";
        private readonly Autodesk.Revit.UI.UIApplication _uiApp;
        private readonly CostSummaryPanel _precios;

        private List<BudgetLine> _partidas = new();

        public MetradoElectricoWindow(Autodesk.Revit.UI.UIApplication uiApp)
        {
            InitializeComponent();
            WindowConfigService.Attach(this);
            _uiApp = uiApp;
            // The panel pulls the list through this callback, so whichever list the field holds
            // after a reload is the one summarized and totalled.
            _precios = CostSummaryPanel.Create(this, LstPartidas, TxtTotalPrecios, () => _partidas);
            // Runs before the window is shown, so the first display already holds loaded lines.
            Cargar();
        }

        private void BtnRecargar_Click(object sender, RoutedEventArgs e) => Cargar();
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            // A maximized window returns to normal; any other state, minimized included, becomes
            // maximized.
            WindowState = WindowState == System.Windows.WindowState.Maximized ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized;
        }
    }
}
