/*
 * Sizes drainage stacks under a chosen regional standard and shows each one in a colour-coded
 * table. The constructor fills the scope, standard, system and K-factor lists, then applies the
 * active region and calls Cargar to load the stacks. AplicarRegion swaps the capacity table and
 * picks between the discharge-unit method and the CaudalEuropeo flow method; the system and K
 * controls show only for the flow method. Every time code sets the standard combo itself, it does
 * so with _cargandoNorma raised, so Norma_Cambiada does not reapply a region. Handlers that reload
 * check IsLoaded because the constructor's own selections fire them before the window is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CompletenessCheck;
using Electrical.Catalog;
using SelreTix.Helpers;
using SelreTix.Localization;

namespace SelreTix.UI.Views;

/// <summary>
/// Dimensionado de bajantes por Unidades de Descarga o por caudal, según
/// la norma elegida. Lista cada montante con su diámetro y el necesario.
/// </summary>
public partial class DimensionarBajantesWindow : Window
{
    /// <summary>
    /// Fila de la tabla de montantes, con el veredicto ya resuelto a color.
    /// </summary>
    private sealed class FilaMontante
    {
        /// <summary>
        /// Builds a brush from a colour string and freezes it, so one static instance can be shared
        /// by every row without WPF tracking changes to it.
        /// </summary>
        private static Brush Congelado(string hex)
        {
            SolidColorBrush pincel = new((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
            pincel.Freeze();
            return pincel;
        }

        private static readonly Brush Rojo = Congelado("#FF3B30");
        private static readonly Brush Ambar = Congelado("#FF9500");
        private static readonly Brush Verde = Congelado("#22B14C");
        private static readonly Brush Gris = Congelado("#8E8E93");

        /// <summary>
        /// The property has no setter, so De fills it after the object initializer; it holds the
        /// element ids behind the row.
        /// </summary>
        public List<ElementId> Tramos { get; } = new();

        public string Sistema { get; set; } = string.Empty;
        public string NivelInferior { get; set; } = string.Empty;
        public string AlturaTexto { get; set; } = string.Empty;
        public string AparatosTexto { get; set; } = string.Empty;
        public string UnidadesTexto { get; set; } = string.Empty;
        public string CaudalTexto { get; set; } = string.Empty;
        public string DiametroTexto { get; set; } = string.Empty;
        public string NecesarioTexto { get; set; } = string.Empty;

        /// <summary>
        /// Stays grey unless De maps a known verdict to another brush.
        /// </summary>
        public Brush Color { get; set; } = Gris;

        /// <summary>
        /// Copies the display texts one to one and maps the verdict: Insuficiente to Rojo, Justo to
        /// Ambar, Suficiente to Verde, and any other value to Gris.
        /// </summary>
        public static FilaMontante De(SizingResult m)
        {
            FilaMontante fila = new FilaMontante
            {
                Sistema = m.Sistema,
                NivelInferior = m.NivelInferior,
                AlturaTexto = m.AlturaTexto,
                AparatosTexto = m.AparatosTexto,
                UnidadesTexto = m.UnidadesTexto,
                CaudalTexto = m.CaudalTexto,
                DiametroTexto = m.DiametroTexto,
                NecesarioTexto = m.NecesarioTexto,
                Color = m.Veredicto switch
                {
                    Verdict.Insuficiente => Rojo,
                    Verdict.Justo => Ambar,
                    Verdict.Suficiente => Verde,
                    _ => Gris,
                },
            };
            fila.Tramos.AddRange(m.Tramos);
            return fila;
        }
    }

    private readonly UIApplication _uiApp;
    private readonly Document? _doc;
    /// <summary>
    /// True while code sets CmbNorma's selection itself; Norma_Cambiada then returns at once, so no
    /// region is reapplied.
    /// </summary>
    private bool _cargandoNorma;

    private readonly List<RegionEntry> _normas = SizingTables.GetRegionOptions();
    private List<PipeSizeRow> _capacidad = new();
    private List<DuctSystemEntry> _aparatos = new();
    private List<Element> _elementos = new();
    private List<LabeledValue> _factores = SizingTables.GetDemandFactors();

    /// <summary>
    /// Set by AplicarRegion from the region's category; it decides which unit count
    /// RefrescarSinAsignar checks and whether the flow panel is visible.
    /// </summary>
    private SizingMethod _metodo = SizingMethod.UnidadesDescarga;

    /// <summary>K del factor de simultaneidad, 0.5 por defecto.</summary>
    private double _k = 0.5;

    /// <inheritdoc cref="WindowConfigService"/>
    public DimensionarBajantesWindow(UIApplication uiApp)
    {
        InitializeComponent();
        WindowConfigService.Attach(this);

        _uiApp = uiApp;
        // Null when Revit has no active document, because of the null-conditional on
        // ActiveUIDocument.
        _doc   = uiApp.ActiveUIDocument?.Document;

        CmbAlcance.ItemsSource = new[]
        {
            Lang.Get("MEP_ScopeActiveView"),
            Lang.Get("MEP_ScopeWholeModel"),
            Lang.Get("MEP_ScopeSelection")
        };
        // Whole model is the default scope. This fires Alcance_Cambiado, which returns because the
        // window is not loaded yet; the constructor's final Cargar does the load.
        CmbAlcance.SelectedIndex = 1;

        _cargandoNorma = true;
        CmbNorma.ItemsSource   = _normas;
        // First throws if no entry matches the active region, so the options list must contain it.
        CmbNorma.SelectedItem  = _normas.First(x => x.Region == SizingTables.ActiveStandard());
        _cargandoNorma = false;

        CmbSistema.ItemsSource = SizingTables.GetNoteTexts();
        // Fires Sistema_Cambiado, which sets the active system to 0 but skips the list refresh
        // while the window is not loaded.
        CmbSistema.SelectedIndex = 0;

        LstFactorK.ItemsSource = _factores;

        // Called directly because the flag kept Norma_Cambiada from doing it above.
        AplicarRegion(SizingTables.ActiveStandard());
        Cargar();
    }

    /// <summary>
    /// Index 1 is the whole model and 2 is the selection; 0, or -1 when nothing is selected, falls
    /// back to the active view.
    /// </summary>
    private ScopeKind AlcanceActual => CmbAlcance.SelectedIndex switch
    {
        1 => ScopeKind.Modelo,
        2 => ScopeKind.Seleccion,
        _ => ScopeKind.VistaActiva,
    };

    private void AplicarRegion(Region region)
    {
        _capacidad = SizingTables.GetFixtureUnitTable(region);
        // Clearing ItemsSource first makes the ListView rebuild its rows even if the same list
        // instance comes back.
        LstCapacidad.ItemsSource = null;
        LstCapacidad.ItemsSource = _capacidad;

        _metodo = SizingTables.GetRegionCategory(region) == RegionCategory.Europeo ? SizingMethod.CaudalEuropeo : SizingMethod.UnidadesDescarga;
        bool caudal = _metodo == SizingMethod.CaudalEuropeo;

        TxtMetodo.Text = caudal ? Lang.Get("Baj_MetodoCaudal") : Lang.Get("Baj_MetodoUD");
        PanelEuropeo.Visibility = caudal ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Fija el sistema activo de los aparatos y refresca su lista.
    /// </summary>
    private void Sistema_Cambiado(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SistemaActivo is static, so this one value applies to every DuctSystemEntry; an index of
        // -1 becomes 0.
        DuctSystemEntry.SistemaActivo = CmbSistema.SelectedIndex < 0 ? 0 : CmbSistema.SelectedIndex;

        if (!IsLoaded) return;
        // The list instance itself is unchanged, so it is unbound and rebound to make the rows
        // show the values for the new system.
        LstAparatos.ItemsSource = null;
        LstAparatos.ItemsSource = _aparatos;
        RefrescarSinAsignar();
    }

    /// <summary>
    /// Toma el factor K de la opción marcada.
    /// </summary>
    private void FactorK_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        // The radio buttons come from LstFactorK's item template, so each button's DataContext is
        // the LabeledValue it was built for. None is checked at start, so _k keeps 0.5 until one
        // is picked.
        if (sender is not System.Windows.Controls.RadioButton boton) return;
        if (boton.DataContext is not LabeledValue factor) return;

        _k = factor.K;
    }

    /// <summary>Muestra cuántos aparatos quedan sin unidades asignadas.</summary>
    private void RefrescarSinAsignar()
    {
        int sistema = CmbSistema.SelectedIndex < 0 ? 0 : CmbSistema.SelectedIndex;

        // Under the flow method, a fixture is unassigned when its value for the current system is
        // zero or less; otherwise, when its Unidades is zero or less. For example, three such
        // fixtures put 3 into the message, and none clears the text.
        int sin = _metodo == SizingMethod.CaudalEuropeo
            ? _aparatos.Count(a => a.DuPorSistema[sistema] <= 0)
            : _aparatos.Count(a => a.Unidades <= 0);

        TxtSinAsignar.Text = sin == 0 ? "" : string.Format(Lang.Get("Baj_SinAsignar"), sin);
    }

    private void Norma_Cambiada(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_cargandoNorma) return;
        if (CmbNorma.SelectedItem is not RegionEntry norma) return;

        // Choosing Personalizado keeps the current capacity table and method instead of loading
        // new ones.
        if (norma.Region == Region.Personalizado) return;

        AplicarRegion(norma.Region);
    }

    /// <summary>
    /// Si la tabla de capacidades no cumple las reglas de la norma elegida,
    /// pasa el combo a la norma personalizada.
    /// </summary>
    private void SellarNorma()
    {
        if (CmbNorma.SelectedItem is not RegionEntry norma) return;

        if (norma.Region == Region.Personalizado) return;
        // Nothing changes while the table still meets the selected standard's rules.
        if (SizingTables.MatchesClearanceRules(_capacidad, norma.Region)) return;

        _cargandoNorma = true;
        // The flag keeps Norma_Cambiada from reacting, so the edited table stays loaded.
        CmbNorma.SelectedItem = _normas.First(x => x.Region == Region.Personalizado);
        _cargandoNorma = false;
    }

    /// <summary>Reúne tubos y aparatos del alcance elegido, lista los tipos de aparato y dimensiona.</summary>
    private void Cargar()
    {
        _elementos = _doc == null
            ? new List<Element>()
            : CompletenessChecker.CollectElements(_doc, _uiApp.ActiveUIDocument, CompletenessCheck.PipeSizing.Categorias, AlcanceActual);
        _aparatos = CompletenessCheck.PipeSizing.CountFixtures(_doc, _elementos, _aparatos);
        LstAparatos.ItemsSource = null;
        LstAparatos.ItemsSource = _aparatos;
        Dimensionar();
    }

    /// <summary>Dimensiona los montantes con la tabla y el método actuales y pinta filas y contadores.</summary>
    private void Dimensionar()
    {
        SellarNorma();
        RefrescarSinAsignar();
        int sistema = CmbSistema.SelectedIndex < 0 ? 0 : CmbSistema.SelectedIndex;
        List<SizingResult> montantes = CompletenessCheck.PipeSizing.SizeStacks(_doc, _elementos, _aparatos, _capacidad, _metodo, sistema, _k);
        LstMontantes.ItemsSource = montantes.Select(FilaMontante.De).ToList();
        TxtInsuficientes.Text = montantes.Count(m => m.Veredicto == Verdict.Insuficiente) + " " + Lang.Get("Baj_Insuficiente");
        TxtJustos.Text = montantes.Count(m => m.Veredicto == Verdict.Justo) + " " + Lang.Get("Baj_Justo");
        TxtSuficientes.Text = montantes.Count(m => m.Veredicto == Verdict.Suficiente) + " " + Lang.Get("Baj_Suficiente");
    }

    private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
    {
        using (BusyOverlay.Show(Lang.Get("Busy_Working"))) Dimensionar();
    }

    /// <summary>Doble clic en un montante: selecciona sus tramos y lleva la vista hasta ellos.</summary>
    private void Montante_DobleClic(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (LstMontantes.SelectedItem is FilaMontante fila && fila.Tramos.Count > 0)
            VentanaRevit.Enfocar(_uiApp, fila.Tramos);
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

    private void BtnRecargar_Click(object sender, RoutedEventArgs e) => Cargar();

    private void Alcance_Cambiado(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The overlay is disposed when the handler returns, including the early return before the
        // window has loaded.
        using var busy = BusyOverlay.Show(Lang.Get("Busy_Working"));
        if (!IsLoaded) return;
        Cargar();
    }

    // ------------------------------------------------------------------
    // Ventana con barra de titulo propia.
    // ------------------------------------------------------------------

    private void CloseButton_Click(object sender, RoutedEventArgs e)    => Close();
    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// Toggles between maximized and normal.
    /// </summary>
    private void MaximizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
}
