/*
 * Checks the slope of drain pipes against the criteria of a chosen standard and shows one result
 * row per pipe with a coloured verdict. The standard combo box swaps the criteria list in
 * Norma_Cambiada, with _cargandoNorma muting that handler whenever code changes the selection.
 * Reloads come from the constructor, the reload button and the scope radio buttons through Cargar.
 * Contar tallies the verdicts into the four counters, and FilaPendiente turns each SlopeCheckRow
 * into a display row whose colours match those counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Layout;
using CompletenessCheck;
using Electrical.Catalog;
using SelreTix.Helpers;
using SelreTix.Localization;
using WinUi = System.Windows.Controls;

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Verifica el pendiente real de cada tubo de desagüe frente al criterio
    /// de la norma seleccionada.
    /// </summary>
    public partial class VerificarPendientesWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;

        private List<Element> _elementos = new();

        private readonly List<RegionEntry> _normas = SizingTables.GetRegionOptions();
        /// <summary>
        /// Starting criteria, bound to LstCriterios until Norma_Cambiada loads the chosen
        /// standard's rules.
        /// </summary>
        private List<DrainSlopeRule> _criterios = SlopeCatalog.GetSlopeTable();
        /// <summary>
        /// Set while code changes CmbNorma.SelectedItem, so Norma_Cambiada ignores the resulting
        /// event.
        /// </summary>
        private bool _cargandoNorma;

        public VerificarPendientesWindow(UIApplication uiApp)
        {
            InitializeComponent();
            WindowConfigService.Attach(this);

            _uiApp = uiApp;
            // Null when Revit has no active document.
            _doc = uiApp.ActiveUIDocument?.Document;

            // Preselects the active standard without replacing the starting criteria. First throws
            // if no option matches it.
            _cargandoNorma = true;
            CmbNorma.ItemsSource = _normas;
            CmbNorma.SelectedItem = _normas.First(x => x.Region == SizingTables.ActiveStandard());
            _cargandoNorma = false;

            LstCriterios.ItemsSource = _criterios;
            // No scope button starts checked, so this first run uses the fallback scope of
            // AlcanceActual.
            Cargar();
        }

        /// <summary>
        /// Selección is tested first, then Vista activa. With neither checked, which includes
        /// before any button has been checked, the whole model is used.
        /// </summary>
        private ScopeKind AlcanceActual =>
            RbSeleccion.IsChecked == true ? ScopeKind.Seleccion
                : RbVistaActiva.IsChecked == true ? ScopeKind.VistaActiva
                : ScopeKind.Modelo;

        // ============================================================ UI ==

        private void Contar(List<SlopeCheckRow> h)
        {
            // A null list counts as zero for every verdict. For example, the verdicts
            // Insuficiente, Correcta, Correcta give 1, 0, 2 and 0. Each verdict is counted in its
            // own pass over the list.
            int i = h?.Count(x => x.Veredicto == PendingVerdict.Insuficiente) ?? 0;
            int s = h?.Count(x => x.Veredicto == PendingVerdict.SinPendiente) ?? 0;
            int c = h?.Count(x => x.Veredicto == PendingVerdict.Correcta) ?? 0;
            int n = h?.Count(x => x.Veredicto == PendingVerdict.NoAplica) ?? 0;

            TxtInsuficientes.Text = i.ToString();
            TxtSinPendiente.Text = s.ToString();
            TxtCorrectas.Text = c.ToString();
            TxtNoAplica.Text = n.ToString();
        }

        private void Norma_Cambiada(object sender, WinUi.SelectionChangedEventArgs e)
        {
            if (_cargandoNorma) return;

            var n = CmbNorma.SelectedItem as RegionEntry;
            if (n == null) return;
            // The custom entry has no criteria table, so the current criteria stay.
            if (n.Region == Region.Personalizado) return;

            _criterios = SizingTables.GetSlopeRules(n.Region);
            // Clearing first makes the list rebind, even if the same list instance is returned.
            LstCriterios.ItemsSource = null;
            LstCriterios.ItemsSource = _criterios;
        }

        /// <summary>
        /// Si el usuario retoca un criterio a mano, la lista ya no corresponde
        /// a la norma elegida y el desplegable pasa a "Personalizada".
        /// </summary>
        private void SellarNorma()
        {
            var n = CmbNorma.SelectedItem as RegionEntry;
            if (n == null) return;
            if (n.Region == Region.Personalizado) return;

            // Returns early while the criteria still match the selected standard. Otherwise the
            // box moves to the custom entry under the guard, which keeps the edited criteria.
            if (SizingTables.MatchesClearanceRules(_criterios, n.Region)) return;

            _cargandoNorma = true;
            CmbNorma.SelectedItem = _normas.First(x => x.Region == Region.Personalizado);
            _cargandoNorma = false;
        }

        /// <summary>Reúne los tubos del alcance elegido y los verifica.</summary>
        private void Cargar()
        {
            _elementos = _doc == null
                ? new List<Element>()
                : CompletenessChecker.CollectElements(_doc, _uiApp.ActiveUIDocument, SlopeCatalog.Categorias, AlcanceActual);
            Verificar();
        }

        /// <summary>Juzga los tubos reunidos con los criterios de la lista y pinta filas y contadores.</summary>
        private void Verificar()
        {
            SellarNorma();
            List<SlopeCheckRow> filas = SlopeCatalog.Check(_doc, _elementos, _criterios);
            LstResultados.ItemsSource = filas.Select(FilaPendiente.De).ToList();
            Contar(filas);
        }

        private void BtnVerificar_Click(object sender, RoutedEventArgs e)
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working"))) Verificar();
        }

        /// <summary>Doble clic en una fila: selecciona el tubo y lleva la vista hasta él.</summary>
        private void Resultado_DobleClic(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (LstResultados.SelectedItem is FilaPendiente fila && fila.Id != ElementId.InvalidElementId)
                VentanaRevit.Enfocar(_uiApp, new List<ElementId> { fila.Id });
        }

        private void BtnRecargar_Click(object sender, RoutedEventArgs e) => Cargar();

        private void Alcance_Checked(object sender, RoutedEventArgs e)
        {
            using var _bz = BusyOverlay.Show(Lang.Get("Busy_Working"));
            // The overlay lasts until the method returns. Before the window has loaded, nothing is
            // reloaded.
            if (!IsLoaded) return;

            Cargar();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        /// <summary>
        /// Colores congelados.
        /// </summary>
        private sealed class FilaPendiente
        {
            /// <summary>
            /// Builds one brush per colour for all rows. Freezing makes each brush read-only, so it
            /// can be shared.
            /// </summary>
            private static System.Windows.Media.Brush Congelado(string hex)
            {
                var b = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
                b.Freeze();
                return b;
            }
            /// <summary>
            /// These colours match the colours of the four counters in the window.
            /// </summary>
            private static readonly System.Windows.Media.Brush Rojo = Congelado("#FF3B30");
            private static readonly System.Windows.Media.Brush Ambar = Congelado("#FF9500");
            private static readonly System.Windows.Media.Brush Verde = Congelado("#22B14C");
            private static readonly System.Windows.Media.Brush Gris = Congelado("#8E8E93");

            /// <summary>
            /// Rows with a blank system name show the element name instead. NoAplica rows show a
            /// dash for the real and minimum slope. Any verdict other than the three named ones
            /// falls to grey.
            /// </summary>
            public static FilaPendiente De(SlopeCheckRow h) => new FilaPendiente
            {
                Id = h.Id,
                Sistema = string.IsNullOrWhiteSpace(h.Sistema) ? h.Nombre : h.Sistema,
                Nivel = h.Nivel,
                DiametroTexto = h.DiametroTexto,
                RealTexto = h.Veredicto == PendingVerdict.NoAplica ? "—" : h.RealTexto,
                MinTexto = h.Veredicto == PendingVerdict.NoAplica ? "—" : h.MinTexto,
                LongitudTexto = h.LongitudTexto,
                VeredictoTexto = h.VeredictoTexto,
                Color = h.Veredicto == PendingVerdict.Insuficiente ? Rojo
                      : h.Veredicto == PendingVerdict.SinPendiente ? Ambar
                      : h.Veredicto == PendingVerdict.Correcta ? Verde
                      : Gris
            };

            /// <summary>
            /// Id defaults to InvalidElementId and Color to transparent for rows that aren't built
            /// through De.
            /// </summary>
            public ElementId Id { get; set; } = ElementId.InvalidElementId;
            public string Sistema { get; set; } = "";
            public string Nivel { get; set; } = "";
            public string DiametroTexto { get; set; } = "";
            public string RealTexto { get; set; } = "";
            public string MinTexto { get; set; } = "";
            public string LongitudTexto { get; set; } = "";
            public string VeredictoTexto { get; set; } = "";
            public System.Windows.Media.Brush Color { get; set; } = System.Windows.Media.Brushes.Transparent;
        }
    }
}
