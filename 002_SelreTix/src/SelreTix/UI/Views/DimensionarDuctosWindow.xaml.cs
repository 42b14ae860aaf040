/*
 * Checks each duct segment's velocity and friction against limits typed by the user and lists the
 * segments with colour-coded cells. The constructor fills the scope and standard combos, applies
 * the active region and calls Cargar to load the segments. The active region supplies the standard
 * diameter series, which is shown as text. Friccion and VelocidadMax read their text boxes on
 * every access and fall back to defaults, so the limits are never stored in fields. _cargandoNorma
 * guards changes the code makes to the standard combo, and scope changes reload only once the
 * window has loaded.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using CompletenessCheck;
using Electrical.Catalog;
using SelreTix.Helpers;
using SelreTix.Localization;
using PipeSizing = Electrical.Catalog.PipeSizing;

namespace SelreTix.UI.Views;

/// <summary>
/// Dimensionado de conductos. Coteja la velocidad y la fricción de cada
/// tramo con los topes indicados y muestra el diámetro necesario.
/// </summary>
public partial class DimensionarDuctosWindow : Window
{
    /// <summary>
    /// Fila de la tabla de tramos, con los veredictos ya resueltos a
    /// colores de texto y de fondo.
    /// </summary>
    private sealed class FilaTramo
    {
        /// <summary>
        /// Frozen brushes can be shared as statics by every row without WPF tracking changes to
        /// them.
        /// </summary>
        private static Brush Congelado(string hex)
        {
            SolidColorBrush pincel = new((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
            pincel.Freeze();
            return pincel;
        }

        private static readonly Brush Rojo = Congelado("#FF3B30");
        private static readonly Brush Verde = Congelado("#22B14C");
        private static readonly Brush Gris = Congelado("#8E8E93");
        /// <summary>
        /// These strings are eight-digit ARGB, where the leading pair sets the alpha channel, so
        /// the backgrounds are partly transparent.
        /// </summary>
        private static readonly Brush FondoRojo = Congelado("#1AFF3B30");
        private static readonly Brush FondoVerde = Congelado("#1A22B14C");
        private static readonly Brush Transparente = Congelado("#00000000");

        /// <summary>
        /// Stays InvalidElementId until De copies the segment's id.
        /// </summary>
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Sistema { get; set; } = string.Empty;
        public string FormaTexto { get; set; } = string.Empty;
        public string TamanoTexto { get; set; } = string.Empty;
        public string CaudalTexto { get; set; } = string.Empty;
        public string VelocidadTexto { get; set; } = string.Empty;
        public string FriccionTexto { get; set; } = string.Empty;
        public string NecesarioTexto { get; set; } = string.Empty;
        public string Nivel { get; set; } = string.Empty;

        public Brush ColorVelocidad { get; set; } = Gris;
        public Brush FondoVelocidad { get; set; } = Transparente;
        public Brush ColorFriccion { get; set; } = Gris;
        public Brush FondoFriccion { get; set; } = Transparente;
        public Brush ColorNecesario { get; set; } = Gris;

        /// <summary>
        /// A segment with verdict SinCaudal gets grey text and no background in both check cells.
        /// Otherwise each cell is red on a red tint when its limit was passed, and green on a green
        /// tint when it was not.
        /// </summary>
        public static FilaTramo De(SegmentSizing t)
        {
            bool sinCaudal = t.Veredicto == DuctVerdict.SinCaudal;

            return new FilaTramo
            {
                Id = t.Id,
                Sistema = string.IsNullOrWhiteSpace(t.Sistema) ? t.Nombre : t.Sistema,
                FormaTexto = t.FormaTexto,
                TamanoTexto = t.TamanoTexto,
                CaudalTexto = t.CaudalTexto,
                VelocidadTexto = t.VelocidadTexto,
                FriccionTexto = t.FriccionTexto,
                NecesarioTexto = t.NecesarioTexto,
                Nivel = t.Nivel,
                ColorVelocidad = sinCaudal ? Gris : (t.VelocidadPasada ? Rojo : Verde),
                FondoVelocidad = sinCaudal ? Transparente : (t.VelocidadPasada ? FondoRojo : FondoVerde),
                ColorFriccion = sinCaudal ? Gris : (t.FriccionPasada ? Rojo : Verde),
                FondoFriccion = sinCaudal ? Transparente : (t.FriccionPasada ? FondoRojo : FondoVerde),
                ColorNecesario = !sinCaudal && t.DiametroNecesarioMm > t.EquivalenteMm ? Rojo : Gris,
            };
        }
    }

    private readonly UIApplication _uiApp;
    private readonly Document? _doc;
    /// <summary>
    /// True while code sets CmbNorma's selection itself, so Norma_Cambiada ignores that change.
    /// </summary>
    private bool _cargandoNorma;

    private readonly List<RegionEntry> _normas = SizingTables.GetRegionOptions();
    /// <summary>
    /// Standard diameters of the current region in millimetres, replaced by AplicarRegion.
    /// </summary>
    private List<double> _serie = new();
    private List<Element> _elementos = new();
    private List<SegmentSizing> _tramos = new();

    /// <inheritdoc cref="WindowConfigService"/>
    public DimensionarDuctosWindow(UIApplication uiApp)
    {
        InitializeComponent();
        WindowConfigService.Attach(this);

        _uiApp = uiApp;
        _doc   = uiApp.ActiveUIDocument?.Document;

        CmbAlcance.ItemsSource = new[]
        {
            Lang.Get("MEP_ScopeActiveView"),
            Lang.Get("MEP_ScopeWholeModel"),
            Lang.Get("MEP_ScopeSelection")
        };
        // Fires Alcance_Cambiado, which returns because the window is not loaded; the
        // constructor's final Cargar does the load.
        CmbAlcance.SelectedIndex = 1;

        _cargandoNorma = true;
        CmbNorma.ItemsSource  = _normas;
        // First throws if no entry matches the active region.
        CmbNorma.SelectedItem = _normas.First(x => x.Region == SizingTables.ActiveStandard());
        _cargandoNorma = false;

        // Called directly because the flag kept Norma_Cambiada from doing it.
        AplicarRegion(SizingTables.ActiveStandard());
        Cargar();
    }

    /// <summary>
    /// Index 1 is the whole model and 2 is the selection; 0 or -1 falls back to the active view.
    /// </summary>
    private ScopeKind AlcanceActual => CmbAlcance.SelectedIndex switch
    {
        1 => ScopeKind.Modelo,
        2 => ScopeKind.Seleccion,
        _ => ScopeKind.VistaActiva,
    };

    /// <summary>Tope de fricción escrito, o 0.8 si no es un número positivo.</summary>
    private double Friccion
    {
        get
        {
            // Parses with the current culture and any number style. Text that fails, or a value of
            // zero or less, gives 0.8, so "abc" and "-1" both yield 0.8; in a culture with comma
            // decimals, "1,2" yields 1.2.
            return double.TryParse(TxtFriccion.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out double v) && v > 0
                ? v
                : 0.8;
        }
    }

    private double VelocidadMax
    {
        get
        {
            // Same parsing as Friccion, with 8.0 as the fallback, so an empty box gives 8.0.
            return double.TryParse(TxtVelocidad.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out double v) && v > 0
                ? v
                : 8.0;
        }
    }

    // ------------------------------------------------------------------
    // Norma.
    // ------------------------------------------------------------------

    private void AplicarRegion(Region region)
    {
        _serie = SizingTables.GetStandardDiametersMm(region);

        // Each diameter is written with no decimals, so 99.6 shows as 100; the series 100 and 125
        // gives "100  ·  125 mm".
        TxtSerie.Text = string.Join("  ·  ", _serie.Select(s => s.ToString("0", CultureInfo.CurrentCulture))) + " mm";
    }

    private void Norma_Cambiada(object sender, SelectionChangedEventArgs e)
    {
        if (_cargandoNorma) return;
        if (CmbNorma.SelectedItem is not RegionEntry norma) return;

        // Choosing Personalizado leaves the current series in place.
        if (norma.Region == Region.Personalizado) return;

        AplicarRegion(norma.Region);
    }

    /// <summary>Reúne los ductos del alcance y los dimensiona.</summary>
    private void Cargar()
    {
        _elementos = _doc == null
            ? new List<Element>()
            : CompletenessChecker.CollectElements(_doc, _uiApp.ActiveUIDocument, PipeSizing.Categorias, AlcanceActual);
        Evaluar();
    }

    /// <summary>Velocidad y fricción de cada ducto frente a los límites de la pantalla.</summary>
    private void Evaluar()
    {
        _tramos = PipeSizing.Evaluate(_doc, _elementos, Friccion, VelocidadMax, _serie);
        LstTramos.ItemsSource = _tramos.Select(FilaTramo.De).ToList();
        TxtAmbos.Text = _tramos.Count(t => t.Veredicto == DuctVerdict.Ambos).ToString();
        TxtVelocidadAlta.Text = _tramos.Count(t => t.Veredicto == DuctVerdict.VelocidadAlta).ToString();
        TxtSub.Text = _tramos.Count(t => t.Veredicto == DuctVerdict.Subdimensionado).ToString();
        SegmentSizing peor = _tramos.Where(t => t.Veredicto != DuctVerdict.SinCaudal).OrderByDescending(t => t.FriccionPaM).FirstOrDefault();
        TxtPeor.Text = peor == null ? "—" : peor.Nombre + " · " + peor.FriccionTexto;
    }

    private void BtnEjecutar_Click(object sender, RoutedEventArgs e)
    {
        using (BusyOverlay.Show(Lang.Get("Busy_Working"))) Evaluar();
    }

    /// <summary>Copia la tabla al portapapeles, separada por tabuladores.</summary>
    private void BtnCopiar_Click(object sender, RoutedEventArgs e)
    {
        var texto = new System.Text.StringBuilder();
        foreach (SegmentSizing t in _tramos)
            texto.AppendLine(string.Join("\t", t.Nombre, t.Sistema, t.Nivel, t.FormaTexto, t.TamanoTexto, t.CaudalTexto, t.VelocidadTexto, t.FriccionTexto, t.NecesarioTexto));
        Clipboard.SetText(texto.ToString());
    }

    private void Tramo_DobleClic(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (LstTramos.SelectedItem is FilaTramo fila && fila.Id != ElementId.InvalidElementId)
            VentanaRevit.Enfocar(_uiApp, new List<ElementId> { fila.Id });
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => BarraTitulo.Arrastrar(this, e);

    private void BtnRecargar_Click(object sender, RoutedEventArgs e) => Cargar();

    private void Alcance_Cambiado(object sender, SelectionChangedEventArgs e)
    {
        // The overlay is disposed when the handler returns, including the early return before the
        // window has loaded.
        using var busy = BusyOverlay.Show(Lang.Get("Busy_Working"));
        if (!IsLoaded) return;
        Cargar();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)    => Close();
    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// Toggles between maximized and normal.
    /// </summary>
    private void MaximizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
}
