/*
 * Lists priced budget lines for sanitary work. The constructor attaches a cost summary panel to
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
    public partial class MetradoSanitarioWindow : Window
    {
        /// <summary>
        /// Fixed discipline key. It is the only value that sets this window apart from the
        /// fire-protection and electrical windows.
        /// </summary>
        private const string Disciplina = "SANITARIO";
        private readonly Autodesk.Revit.UI.UIApplication _uiApp;
        private readonly CostSummaryPanel _precios;

        private List<BudgetLine> _partidas = new();

        public MetradoSanitarioWindow(Autodesk.Revit.UI.UIApplication uiApp)
        {
            InitializeComponent();
            WindowConfigService.Attach(this);
            _uiApp = uiApp;
            // Created before the first load. Because the callback reads the field on every call,
            // later reassignments of the list need no rewiring.
            _precios = CostSummaryPanel.Create(this, LstPartidas, TxtTotalPrecios, () => _partidas);
            // Loads in the constructor, so the list is populated before the window opens.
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
            // Toggles maximized and normal; from minimized it goes straight to maximized.
            WindowState = WindowState == System.Windows.WindowState.Maximized ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized;
        }
    }
}
