/*
 * Lets the user choose a standard, a scope and a hazard class, and shows that class's maximum
 * area, maximum spacing and minimum spacing in editable boxes. Each sprinkler is listed with a
 * verdict colour and an occupancy bar. _criterios holds the rules of every class for one standard.
 * AplicarRegion loads those rules and PintarCriterio copies the current class's values into the
 * boxes. CriterioEnPantalla reads the boxes back, using the table values when a box is not usable.
 * SellarNorma compares the boxes with the standard and switches the header to custom when they
 * differ. As in the clearance window, the _cargandoNorma flag stops programmatic changes of
 * standard from reloading the rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Layout;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CompletenessCheck;
using SelreTix.Helpers;
using SelreTix.Localization;
using Electrical.Catalog;

namespace SelreTix.UI.Views
{
    /// <summary>
    /// Ventana del comprobador de cobertura de rociadores: pide el alcance y la clase de
    /// riesgo, muestra los valores que se aplican y lista los rociadores con su veredicto y
    /// su barra de ocupación. Este archivo solo gestiona el estado.
    /// </summary>
    public partial class CoberturaRociadoresWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        private bool _cargandoNorma;

        private readonly List<RegionEntry> _normas = SizingTables.GetRegionOptions();
        /// <summary>
        /// Empty until the constructor calls AplicarRegion.
        /// </summary>
        private List<SpacingRule> _criterios = new();
        private List<Element> _elementos = new();

        /// <summary>Una fila lista para pintar, con su barra de ocupación ya calculada.</summary>
        private sealed class FilaRociador
        {
            /// <summary>
            /// Bar width in pixels, bound directly to the rectangle in the occupancy column.
            /// </summary>
            public double AnchoBarra { get; set; }

            /// <summary>
            /// El color se congela: así el control no tiene que observar una
            /// <see cref="Brush"/> mutable por si cambia.
            /// </summary>
            private static Brush Congelado(string hex)
            {
                var pincel = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
                pincel.Freeze();
                return pincel;
            }

            /// <summary>
            /// Copies the result's texts and replaces a blank level with a placeholder. The bar is
            /// 0 when the area is not positive; otherwise it is Ocupacion times 88 with a 2-pixel
            /// minimum and an 88-pixel maximum. For example, 0.5 gives 44 and 0.01 gives 0.88,
            /// which is raised to 2, while 1.5 gives 132, which is lowered to 88. Any
            /// verdict outside the four listed ones is grey.
            /// </summary>
            public static FilaRociador De(FixtureSpacing r) => new()
            {
                Id = r.Id,
                Nombre = r.Nombre,
                Nivel = string.IsNullOrWhiteSpace(r.Nivel) ? Lang.Get("Roc_SinNivel") : r.Nivel,
                VeredictoTexto = r.VeredictoTexto,
                SxTexto = r.SxTexto,
                SyTexto = r.SyTexto,
                CercanoTexto = r.CercanoTexto,
                AreaTexto = r.AreaTexto,
                MaxTexto = r.MaxTexto,
                AnchoBarra = r.AreaM2 <= 0 ? 0 : Math.Min(AnchoMax, Math.Max(2, r.Ocupacion * AnchoMax)),
                Color = r.Veredicto switch
                {
                    FixtureVerdict.AreaExcedida => Rojo,
                    FixtureVerdict.SeparacionExcesiva => Ambar,
                    FixtureVerdict.DemasiadoJuntos => Azul,
                    FixtureVerdict.Correcto => Verde,
                    _ => Gris,
                },
            };

            public ElementId Id { get; set; } = ElementId.InvalidElementId;
            public string Nombre { get; set; } = "";
            public string Nivel { get; set; } = "";
            public string VeredictoTexto { get; set; } = "";
            public string SxTexto { get; set; } = "";
            public string SyTexto { get; set; } = "";
            public string CercanoTexto { get; set; } = "";
            public string AreaTexto { get; set; } = "";
            public string MaxTexto { get; set; } = "";
            public Brush Color { get; set; } = Gris;

            /// <summary>
            /// Full-occupancy width, kept below the column's 100-pixel width.
            /// </summary>
            private const double AnchoMax = 88;
            private static readonly Brush Rojo = Congelado("#FF3B30");
            private static readonly Brush Ambar = Congelado("#FF9500");
            private static readonly Brush Azul = Congelado("#0A84FF");
            private static readonly Brush Verde = Congelado("#22B14C");
            private static readonly Brush Gris = Congelado("#8E8E93");
        }

        public CoberturaRociadoresWindow(UIApplication uiApp)
        {
            InitializeComponent();
            WindowConfigService.Attach(this);
            _uiApp = uiApp;
            _doc = uiApp.ActiveUIDocument?.Document;

            CmbAlcance.ItemsSource = new[]
            {
                Lang.Get("MEP_ScopeActiveView"),
                Lang.Get("MEP_ScopeWholeModel"),
                Lang.Get("MEP_ScopeSelection"),
            };
            // This window starts on the whole model, while the clearance window starts on the
            // active view.
            CmbAlcance.SelectedIndex = 1;

            _cargandoNorma = true;
            CmbNorma.ItemsSource = _normas;
            CmbNorma.SelectedItem = _normas.First(x => x.Region == SizingTables.ActiveStandard());
            _cargandoNorma = false;

            // Called directly because the flag kept Norma_Cambiada from loading the rules when the
            // standard was selected above.
            AplicarRegion(SizingTables.ActiveStandard());
            Cargar();
        }

        private ScopeKind AlcanceActual => CmbAlcance.SelectedIndex switch
        {
            1 => ScopeKind.Modelo,
            2 => ScopeKind.Seleccion,
            _ => ScopeKind.VistaActiva,
        };

        /// <summary>
        /// When neither light nor extra is checked, the class is ordinary; the markup checks
        /// ordinary by default.
        /// </summary>
        private SprinklerClass ClaseActual =>
            RbLigero.IsChecked == true ? SprinklerClass.Ligero :
            RbExtra.IsChecked == true ? SprinklerClass.Alto :
            SprinklerClass.Ordinario;

        /// <summary>Los tres valores de pantalla, leídos con las mismas reglas que las cajas.</summary>
        private SpacingRule CriterioEnPantalla()
        {
            // If the table has no rule for this class, an empty SpacingRule supplies the
            // fallbacks. Each value comes from its box only when Leer accepts the box's text.
            var actual = _criterios.FirstOrDefault(c => c.Clase == ClaseActual) ?? new SpacingRule();
            return new SpacingRule
            {
                Clase = ClaseActual,
                Fuente = actual.Fuente,
                AreaMaxM2 = Leer(TxtArea.Text, actual.AreaMaxM2),
                SeparacionMaxM = Leer(TxtSepMax.Text, actual.SeparacionMaxM),
                SeparacionMinM = Leer(TxtSepMin.Text, actual.SeparacionMinM),
            };
        }

        /// <summary>Un número de la pantalla: si no es válido o es 0, se queda lo que había.</summary>
        private static double Leer(string texto, double siFalla)
        {
            // Parses using the current culture, so the decimal separator is the user's own. Zero,
            // negatives and text that does not parse all return siFalla; for example "0" keeps the
            // table value.
            return double.TryParse(texto, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out double v) && v > 0
                ? v : siFalla;
        }

        /// <summary>
        /// Pasa los criterios a los de una norma tipo y los muestra en las cajas. No recalcula.
        /// </summary>
        private void AplicarRegion(Region region)
        {
            // Replaces the rules of every class at once. It neither reloads the results nor seals
            // the header.
            _criterios = SizingTables.GetClearanceRules(region);
            PintarCriterio();
        }

        /// <summary>Muestra en las cajas los valores de la clase que toca.</summary>
        private void PintarCriterio()
        {
            var c = _criterios.FirstOrDefault(x => x.Clase == ClaseActual);
            // If the table has no rule for the class, the boxes keep their previous text.
            if (c == null) return;

            TxtArea.Text = c.AreaTexto;
            TxtSepMax.Text = c.MaxTexto;
            TxtSepMin.Text = c.MinTexto;
        }

        private void Clase_Checked(object sender, RoutedEventArgs e)
        {
            // The markup's IsChecked on the ordinary option raises this during
            // InitializeComponent, before the rules are loaded. The constructor paints the boxes
            // itself through AplicarRegion.
            if (!IsLoaded) return;
            PintarCriterio();
        }

        private void Norma_Cambiada(object sender, SelectionChangedEventArgs e)
        {
            if (_cargandoNorma) return;
            if (CmbNorma.SelectedItem is not RegionEntry norma) return;
            // The custom entry keeps the rules and the typed values as they are.
            if (norma.Region == Region.Personalizado) return;

            AplicarRegion(norma.Region);
        }

        /// <summary>
        /// Mira si los valores de pantalla son los de la norma que se muestra y, si no, pasa
        /// la cabecera a «Personalizado». No rellena las cajas: son las medidas que el
        /// usuario ha escrito a mano, y machacarlas le haría perder el trabajo sin avisar.
        /// </summary>
        private void SellarNorma()
        {
            if (CmbNorma.SelectedItem is not RegionEntry norma) return;
            if (norma.Region == Region.Personalizado) return;

            var uno = _criterios.FirstOrDefault(c => c.Clase == ClaseActual);
            var ahora = CriterioEnPantalla();
            // The header stays on the standard only when the current class's three screen values
            // are within 1e-6 of the table and the whole table still matches the standard. For
            // example, if the standard gives 12 m² and the user types 15, the header switches to
            // custom. Text that does not parse falls back to the table value, so it counts as
            // unchanged.
            bool iguales = uno != null
                && Math.Abs(uno.AreaMaxM2 - ahora.AreaMaxM2) < 1e-6
                && Math.Abs(uno.SeparacionMaxM - ahora.SeparacionMaxM) < 1e-6
                && Math.Abs(uno.SeparacionMinM - ahora.SeparacionMinM) < 1e-6;
            if (iguales && SizingTables.MatchesClearanceRules(_criterios, norma.Region)) return;

            // Guarded so the switch to custom does not reload the standard's rules over the user's
            // values.
            _cargandoNorma = true;
            CmbNorma.SelectedItem = _normas.First(x => x.Region == Region.Personalizado);
            _cargandoNorma = false;
        }

        /// <summary>Reúne los rociadores del alcance y los juzga con el criterio de la pantalla.</summary>
        private void Cargar()
        {
            _elementos = _doc == null
                ? new List<Element>()
                : CompletenessChecker.CollectElements(_doc, _uiApp.ActiveUIDocument, FixtureSpacingAnalyzer.Categorias, AlcanceActual);
            Verificar();
        }

        private void Verificar()
        {
            SellarNorma();
            List<FixtureSpacing> fichas = FixtureSpacingAnalyzer.Analyze(_doc, _elementos, CriterioEnPantalla());
            LstRociadores.ItemsSource = fichas.Select(FilaRociador.De).ToList();
            TxtAreaExcedida.Text = fichas.Count(f => f.Veredicto == FixtureVerdict.AreaExcedida).ToString();
            TxtSepExcesiva.Text = fichas.Count(f => f.Veredicto == FixtureVerdict.SeparacionExcesiva).ToString();
            TxtJuntos.Text = fichas.Count(f => f.Veredicto == FixtureVerdict.DemasiadoJuntos).ToString();
            TxtCorrectos.Text = fichas.Count(f => f.Veredicto == FixtureVerdict.Correcto).ToString();
        }

        private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working"))) Verificar();
        }

        private void Rociador_DobleClic(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (LstRociadores.SelectedItem is FilaRociador fila && fila.Id != ElementId.InvalidElementId)
                VentanaRevit.Enfocar(_uiApp, new List<ElementId> { fila.Id });
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

        private void BtnRecargar_Click(object sender, RoutedEventArgs e) => Cargar();

        private void Alcance_Cambiado(object sender, SelectionChangedEventArgs e)
        {
            // Setting SelectedIndex in the constructor raises this before the window is loaded;
            // the IsLoaded check leaves the first load to the constructor.
            using var _ = BusyOverlay.Show(Lang.Get("Busy_Working"));
            if (!IsLoaded) return;
            Cargar();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}
