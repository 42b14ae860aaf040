/*
 * Lets the user pick a standard, shows that standard's spacing rules, and lists conflicting
 * element pairs in a grid. The combo box drives the rule list through Norma_Cambiada, while
 * _cargandoNorma lets code change the selection without that handler replacing the rules. The
 * scope radio buttons and the reload button both rerun Cargar, and selecting or double-clicking a
 * conflict row leads to BtnSeleccionar_Click. Each ServiceClearance result becomes a FilaConflicto
 * whose dot colour separates touching pairs from pairs that are only too close.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CompletenessCheck;
using Electrical.Catalog;
using SelreTix.Helpers;
using SelreTix.Localization;
using WinUi = System.Windows.Controls;

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Separacion entre elementos de instalacion. Reglas escogibles por norma
    /// y dos escenarios: contacto y separacion insuficiente.
    /// </summary>
    public partial class VerificarClearancesWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        /// <summary>
        /// Starting rule list, bound to LstReglas until Norma_Cambiada swaps in the chosen
        /// standard's rules.
        /// </summary>
        private List<SystemPairRule> _reglas = CableRouting.LoadCircuits();
        private List<Element> _elementos = new();

        private readonly List<RegionEntry> _normas = SizingTables.GetRegionOptions();
        /// <summary>
        /// True while code sets CmbNorma.SelectedItem, so the SelectionChanged event that follows
        /// is ignored.
        /// </summary>
        private bool _cargandoNorma;

        public VerificarClearancesWindow(UIApplication uiApp)
        {
            InitializeComponent();
            WindowConfigService.Attach(this);

            _uiApp = uiApp;
            // Null when no document is open, since ActiveUIDocument may be null.
            _doc = uiApp.ActiveUIDocument?.Document;

            // Guarded so that preselecting the active standard doesn't trigger Norma_Cambiada and
            // replace the starting rules. First throws if no option matches ActiveStandard(), and
            // then the window isn't built.
            _cargandoNorma = true;
            CmbNorma.ItemsSource = _normas;
            CmbNorma.SelectedItem = _normas.First(x => x.Region == SizingTables.ActiveStandard());
            _cargandoNorma = false;

            LstReglas.ItemsSource = _reglas;
            // No scope button starts checked in the markup, so this first run uses the VistaActiva
            // fallback of AlcanceActual.
            Cargar();
        }

        // ----------------------------------------------------------------- UI

        private ScopeKind AlcanceActual =>
            RbSeleccion.IsChecked == true ? ScopeKind.Seleccion
                : RbTodoModelo.IsChecked == true ? ScopeKind.Modelo
                : ScopeKind.VistaActiva;

        private void Norma_Cambiada(object sender, WinUi.SelectionChangedEventArgs e)
        {
            // The custom entry has no rule table, so picking it keeps whatever rules are shown.
            if (_cargandoNorma) return;

            var n = CmbNorma.SelectedItem as RegionEntry;
            if (n == null) return;
            if (n.Region == Region.Personalizado) return;

            _reglas = SizingTables.GetPipeSeparations(n.Region);
            // Clearing ItemsSource first forces the list to rebuild, even if the same list
            // instance comes back.
            LstReglas.ItemsSource = null;
            LstReglas.ItemsSource = _reglas;
        }

        /// <summary>
        /// Si el usuario retoca una regla, la norma deja de corresponder y el
        /// desplegable pasa a "Personalizada".
        /// </summary>
        private void SellarNorma()
        {
            var n = CmbNorma.SelectedItem as RegionEntry;
            if (n == null) return;
            if (n.Region == Region.Personalizado) return;
            // Nothing changes while the current rules still equal the selected standard's table.
            // Only a mismatch moves the box to the custom entry, and it does so under the guard so
            // the edited rules stay.
            if (SizingTables.MatchesClearanceRules(_reglas, n.Region)) return;

            _cargandoNorma = true;
            CmbNorma.SelectedItem = _normas.First(x => x.Region == Region.Personalizado);
            _cargandoNorma = false;
        }

        private void Conflicto_DobleClic(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks on empty space leave no selected row and are ignored. Otherwise the
            // same path as the Seleccionar button runs.
            if (!(LstConflictos.SelectedItem is FilaConflicto))
                return;

            BtnSeleccionar_Click(sender, e);
        }

        private void LstConflictos_Seleccion(object sender, WinUi.SelectionChangedEventArgs e)
        {
            // Seleccionar is enabled only while a conflict row is selected, so clearing the
            // selection disables it again.
            BtnSeleccionar.IsEnabled = LstConflictos.SelectedItem is FilaConflicto;
        }

        /// <summary>Reúne los tramos del alcance y busca los que no guardan su separación.</summary>
        private void Cargar()
        {
            _elementos = _doc == null
                ? new List<Element>()
                : CompletenessChecker.CollectElements(_doc, _uiApp.ActiveUIDocument, CableRouting.Categorias, AlcanceActual);
            Verificar();
        }

        private void Verificar()
        {
            SellarNorma();
            List<ServiceClearance> conflictos = _doc == null ? new List<ServiceClearance>() : CableRouting.Check(_doc, _elementos, _reglas);
            LstConflictos.ItemsSource = conflictos.Select(FilaConflicto.De).ToList();
            TxtContactos.Text = conflictos.Count(c => c.SeTocan).ToString();
            TxtJustos.Text = conflictos.Count(c => !c.SeTocan).ToString();
            BtnSeleccionar.IsEnabled = false;
        }

        private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working"))) Verificar();
        }

        /// <summary>Selecciona los dos elementos del conflicto elegido y lleva la vista hasta ellos.</summary>
        private void BtnSeleccionar_Click(object sender, RoutedEventArgs e)
        {
            if (LstConflictos.SelectedItem is FilaConflicto fila)
                VentanaRevit.Enfocar(_uiApp, new List<ElementId> { fila.IdA, fila.IdB });
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        private void BtnRecargar_Click(object sender, RoutedEventArgs e) => Cargar();

        private void Alcance_Checked(object sender, RoutedEventArgs e)
        {
            // The overlay stays up until the method returns and covers the reload. Before the
            // window has loaded, the reload is skipped.
            using var _bz = BusyOverlay.Show(Lang.Get("Busy_Working"));
            if (!IsLoaded) return;
            Cargar();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        /// <summary>
        /// Flat display row for one ServiceClearance. Its text columns arrive already formatted and
        /// are bound as they are by the grid.
        /// </summary>
        private sealed class FilaConflicto
        {
            private static System.Windows.Media.Brush Congelado(string hex)
            {
                var b = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
                // Frozen brushes are read-only, so one instance can be shared by every row.
                b.Freeze();
                return b;
            }
            /// <summary>
            /// Same red and amber as the Contactos and Justos counters.
            /// </summary>
            private static readonly System.Windows.Media.Brush Rojo = Congelado("#FF3B30");
            private static readonly System.Windows.Media.Brush Ambar = Congelado("#FF9500");

            /// <summary>
            /// Pairs that touch (SeTocan) get red, and every other conflict gets amber.
            /// </summary>
            public static FilaConflicto De(ServiceClearance c) => new FilaConflicto
            {
                IdA = c.IdA, IdB = c.IdB,
                ServicioA = c.ServicioATexto, ServicioB = c.ServicioBTexto,
                NombreA = c.NombreA, NombreB = c.NombreB,
                RealTexto = c.RealTexto, MinTexto = c.MinTexto,
                FaltaTexto = c.FaltaTexto, Nivel = c.Nivel,
                Color = c.SeTocan ? Rojo : Ambar
            };

            /// <summary>
            /// The ids default to InvalidElementId, so a row never holds null ids.
            /// </summary>
            public ElementId IdA { get; set; } = ElementId.InvalidElementId;
            public ElementId IdB { get; set; } = ElementId.InvalidElementId;
            public string ServicioA { get; set; } = "";
            public string ServicioB { get; set; } = "";
            public string NombreA { get; set; } = "";
            public string NombreB { get; set; } = "";
            public string RealTexto { get; set; } = "";
            public string MinTexto { get; set; } = "";
            public string FaltaTexto { get; set; } = "";
            public string Nivel { get; set; } = "";
            public System.Windows.Media.Brush Color { get; set; } = Ambar;
        }
    }
}
