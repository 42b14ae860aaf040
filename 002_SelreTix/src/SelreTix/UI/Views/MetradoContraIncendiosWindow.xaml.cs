/*
 * Lists priced budget lines for fire protection. The constructor attaches a cost summary panel to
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
    public partial class MetradoContraIncendiosWindow : Window
    {
        /// <summary>
        /// Fixed discipline key. It is the only value that sets this window apart from the
        /// electrical and sanitary windows, which are otherwise the same.
        /// </summary>
        private const string Disciplina = "CONTRAINCENDIOS";
        private readonly Autodesk.Revit.UI.UIApplication _uiApp;
        private readonly CostSummaryPanel _precios;

        private List<BudgetLine> _partidas = new();

        public MetradoContraIncendiosWindow(Autodesk.Revit.UI.UIApplication uiApp)
        {
            InitializeComponent();
            WindowConfigService.Attach(this);
            _uiApp = uiApp;
            // The getter lambda reads the field on every call, so lines replaced by a later load
            // reach the panel without creating it again.
            _precios = CostSummaryPanel.Create(this, LstPartidas, TxtTotalPrecios, () => _partidas);
            // Loads during construction, so the list is filled before the window first appears.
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
            // Toggles between maximized and normal; a minimized window goes to maximized.
            WindowState = WindowState == System.Windows.WindowState.Maximized ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized;
        }
    }
}
