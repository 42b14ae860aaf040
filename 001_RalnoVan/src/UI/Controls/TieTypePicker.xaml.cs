/*
 * Drives a paint-palette style editor for ties in an irregular column section. The checked toggle
 * button sets the active tie type. Each selection change on the attached canvas either places a
 * tie of that type at once (two or more marked bars) or, for a closed stirrup, waits for the add
 * button and three or more bars. Ties go into the canvas's CustomStirrups list, and Changed tells
 * the owner after each placement or clearing. TraslapeColumnaUi separately binds the splice
 * controls to a lap configuration and converts the canvas's edited splices from feet to
 * millimetres.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RalnoVan.Localization;
using RalnoVan.Models;
using Color = System.Windows.Media.Color;
using Path = System.Windows.Shapes.Path;

namespace RalnoVan.UI.Controls;

/// <summary>
/// Selector de tipo de amarre para armados de columna irregulares.
///
/// Funciona como una paleta de pintor: el <c>ToggleButton</c> elegido es el tipo activo y cada amarre
/// nuevo se coloca solo apenas hay varillas marcadas suficientes como para formarlo. El estribo cerrado
/// se agrega con su botón.
/// </summary>
public partial class TieTypePicker : UserControl
{
    /// <summary>
    /// Starts as closed stirrup, which matches the add button being visible after the constructor's
    /// first sync.
    /// </summary>
    private TieType _tieMode = TieType.ClosedStirrup;

    /// <summary>Lienzo de la sección activa. Se vuelve a apuntar al cambiar de pestaña.</summary>
    private ColumnSectionPanel? _target;

    /// <summary>
    /// True only while Colocar is adding a tie; during that time TryAutoTie returns at once, so a
    /// selection event raised while placing can't place a second tie.
    /// </summary>
    private bool _adding;

    /// <summary>
    /// Raised after a tie is placed and after Limpiar, never on selection changes alone.
    /// </summary>
    public event EventHandler? Changed;

    public TieTypePicker()
    {
        InitializeComponent();
        // The icons use the same cached brushes TieVisuals hands out elsewhere, so palette and
        // canvas colours always agree.
        IcoClosed.Stroke = TieVisuals.BrushOf(TieType.ClosedStirrup);
        Ico135135.Stroke = TieVisuals.BrushOf(TieType.Tie135_135);
        Ico13590.Stroke = TieVisuals.BrushOf(TieType.Tie135_90);
        Ico9090.Stroke = TieVisuals.BrushOf(TieType.Tie90_90);
        // Sets the initial checked state and the add button's visibility from the default type.
        SyncTieButtons();
    }

    /// <summary>Se acopla al panel actual; al cambiar de pestaña el lienzo nuevo toma el color activo.</summary>
    public void Attach(ColumnSectionPanel target)
    {
        if (_target != null) _target.Canvas.SelectionChanged -= Target_SelectionChanged;
        _target = target;
        _target.Canvas.SelectionChanged += Target_SelectionChanged;
        UpdateSelectionLabel();
    }

    private void Target_SelectionChanged(object? sender, EventArgs e)
    {
        // Each selection change refreshes the count label before trying an automatic tie, so the
        // label also reflects selections too small to form one.
        UpdateSelectionLabel();
        TryAutoTie();
    }

    /// <summary>El ToggleButton elegido pinta el tipo pendiente: las selecciones nuevas salen de ese color.</summary>
    private void TieType_Click(object sender, RoutedEventArgs e)
    {
        // The tags are the strings set in the XAML; a missing or unknown tag falls back to closed
        // stirrup.
        _tieMode = ((sender as ToggleButton)?.Tag as string) switch
        {
            "1" => TieType.Tie135_135,
            "2" => TieType.Tie135_90,
            "3" => TieType.Tie90_90,
            _ => TieType.ClosedStirrup
        };
        // Clearing the selection drops bars marked under the previous type, so they aren't turned
        // into a tie of the new one.
        _target?.Canvas.ClearSelection();
        SyncTieButtons();
    }

    private void SyncTieButtons()
    {
        // Every toggle is re-derived from _tieMode, which makes the four buttons act as one
        // exclusive group. Clicking the button that is already checked would uncheck it; this line
        // sets it checked again.
        TglClosed.IsChecked = _tieMode == TieType.ClosedStirrup;
        TglTie135135.IsChecked = _tieMode == TieType.Tie135_135;
        TglTie13590.IsChecked = _tieMode == TieType.Tie135_90;
        TglTie9090.IsChecked = _tieMode == TieType.Tie90_90;
        // Solo el estribo cerrado se agrega con el botón; los demás tipos se colocan solos al marcar.
        BtnAddStirrup.Visibility = _tieMode == TieType.ClosedStirrup ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Con dos o más varillas marcadas coloca el amarre del tipo activo.</summary>
    private void TryAutoTie()
    {
        // Closed stirrups are never placed automatically; they wait for BtnAddStirrup.
        if (_target == null || _tieMode == TieType.ClosedStirrup || _adding) return;
        // Two bars are the fewest that form a tie, so the tie appears as soon as the second bar is
        // marked.
        if (_target.Canvas.Selected.Count < 2) return;
        Colocar(_tieMode);
    }

    private void BtnAddStirrup_Click(object sender, RoutedEventArgs e)
    {
        // A closed stirrup needs at least three bars; with fewer, the click does nothing.
        if (_target == null || _target.Canvas.Selected.Count < 3) return;
        Colocar(TieType.ClosedStirrup);
    }

    private void Colocar(TieType tipo)
    {
        if (_target == null) return;
        // Recordar is called before the tie list changes, here and in Limpiar.
        _target.Canvas.Recordar();

        // The flag is reset in finally, so an exception while adding can't leave automatic ties
        // switched off.
        _adding = true;
        try
        {
            // Las varillas se guardan ordenadas por índice.
            _target.Canvas.CustomStirrups.Add(new IrregularSectionCanvas.CanvasTie
            {
                Bars = _target.Canvas.Selected.OrderBy(i => i).ToList(),
                Type = tipo
            });
            // Clearing after adding means the next marked bars start a new tie instead of
            // extending this one.
            _target.Canvas.ClearSelection();
        }
        finally
        {
            _adding = false;
        }

        UpdateSelectionLabel();
        // Changed fires only after the flag is reset and the label is updated.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void BtnClearStirrups_Click(object sender, RoutedEventArgs e) => Limpiar();

    /// <summary>Borra los amarres y también el perímetro automático.</summary>
    public void Limpiar()
    {
        if (_target == null) return;
        _target.Canvas.Recordar();
        _target.Canvas.CustomStirrups.Clear();
        _target.Canvas.ClearSelection();
        // Turning the automatic perimeter off is part of clearing, so afterwards the section has
        // no ties of any kind.
        _target.SetAutoPerimeter(false);
        UpdateSelectionLabel();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateSelectionLabel()
    {
        if (_target == null) return;
        int sel = _target.Canvas.Selected.Count;
        // The label is empty only when nothing is selected and no ties exist; 0 selected with 3
        // ties still shows the text with both counts.
        LblSelected.Text = sel == 0 && _target.Canvas.CustomStirrups.Count == 0
            ? ""
            : string.Format(Lang.Get("IrrCol_SelectedCount"), sel, _target.Canvas.CustomStirrups.Count);
    }
}

/// <summary>
/// Colores de los tipos de amarre, compartidos entre la paleta de pintor y los marcadores del lienzo.
/// Cada tipo tiene un color distinto.
/// </summary>
public static class TieVisuals
{
    /// <summary>Color RGB de un tipo de amarre.</summary>
    public static Color ColorOf(TieType type) => type switch
    {
        TieType.Tie135_135 => Color.FromRgb(0x21, 0x8B, 0x45), // X cerrado: verde
        TieType.Tie135_90 => Color.FromRgb(0xD1, 0x7A, 0x00),  // reborde abierto: naranjo
        TieType.Tie90_90 => Color.FromRgb(0x7B, 0x3F, 0xA8),   // perno: morado
        _ => Color.FromRgb(0xB4, 0x12, 0x12)                   // estribo: rojo
    };

    /// <summary>
    /// Holds one brush per tie type, created on the first request and reused afterwards.
    /// </summary>
    private static readonly Dictionary<TieType, System.Windows.Media.Brush> Cache = new();

    public static System.Windows.Media.Brush BrushOf(TieType type)
    {
        if (Cache.TryGetValue(type, out var brush)) return brush;
        var b = new System.Windows.Media.SolidColorBrush(ColorOf(type));
        // A frozen brush is immutable, so the same instance can be shared by every icon and
        // marker.
        b.Freeze();
        Cache[type] = b;
        return b;
    }
}

/// <summary>
/// Enlaza los controles de empalme de una sección (activar, tipo y largo de barra) con su
/// configuración y con los empalmes editables del lienzo.
/// </summary>
internal sealed class TraslapeColumnaUi
{
    /// <summary>
    /// Kept so Mostrar can update the checkbox and canvas later; the combo box and text box are
    /// reached only through the handlers.
    /// </summary>
    private readonly CheckBox _chk;
    private readonly ColumnViewCanvas _canvas;
    /// <summary>
    /// True while controls are set from code, so the selection and text handlers don't write those
    /// values back into the configuration.
    /// </summary>
    private bool _cargando;

    public TraslapeColumnaUi(CheckBox chk, ComboBox tipo, TextBox largo, ColumnViewCanvas canvas,
        IColumnLapConfig cfg, Action refrescar)
    {
        _chk = chk;
        _canvas = canvas;

        // The controls are filled from cfg with _cargando set, before any handler is attached.
        _cargando = true;
        tipo.ItemsSource = new[] { Lang.Get("AutoLap_Traditional"), Lang.Get("AutoLap_Coupler") };
        // Index 1 is always coupler and index 0 traditional, matching the order of ItemsSource.
        tipo.SelectedIndex = cfg.LapType == LapMode.Coupler ? 1 : 0;
        chk.IsChecked = cfg.LapEnabled;
        // Stock length in metres with up to two decimals, so 12 shows as "12" and 6.25 as "6.25".
        largo.Text = cfg.StockLengthM.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        _cargando = false;

        // WPF raises Click only on user interaction, so only a user's change to the checkbox marks
        // the lap setting as manual.
        chk.Click += (_, _) => { cfg.LapManual = true; cfg.LapEnabled = chk.IsChecked == true; refrescar(); };
        tipo.SelectionChanged += (_, _) =>
        {
            if (_cargando) return;
            cfg.LapType = tipo.SelectedIndex == 1 ? LapMode.Coupler : LapMode.Traditional;
            refrescar();
        };
        largo.TextChanged += (_, _) =>
        {
            if (_cargando) return;
            // A comma is accepted as decimal separator, so "12,5" gives 12.5. Unparseable text or
            // a value under 1 is ignored, and the previous length stays.
            if (!double.TryParse(largo.Text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v) || v < 1) return;
            cfg.StockLengthM = v;
            // A new stock length clears the manual flag, the edited flag and all stored splice
            // spots before refreshing.
            cfg.LapManual = false;
            cfg.SplicesEdited = false;
            cfg.SpliceSpots.Clear();
            refrescar();
        };

        // El plan trabaja en pies; la configuración guarda mm, con el centro medido desde la base.
        canvas.EmpalmesEditables = true;
        // Every edit on the canvas rewrites the stored spots from the plan, and a plan not marked
        // as edited empties the list. For example, a Centro of 10.5 ft with ZRef 2 ft gives (10.5
        // − 2) × 304.8 = 2590.8 mm, and a Largo of 2 ft gives 609.6, rounded to 610.
        canvas.EmpalmesCambiados += (_, _) =>
        {
            var plan = canvas.Empalmes;
            // With no plan shown there is nothing to copy, so cfg is left as it was.
            if (plan == null) return;
            cfg.SplicesEdited = plan.Editados;
            cfg.SpliceSpots = plan.Editados
                ? plan.Empalmes.Select(sp => new BeamSpliceSpot
                {
                    CentroMm = Math.Round((sp.Centro - plan.ZRef) * 304.8, 1),
                    // Con acoplador el traslapo es cero.
                    LapMm = plan.Acoplador ? 0 : Math.Round(sp.Largo * 304.8),
                    DesfaseMm = Math.Round(sp.Desfase * 304.8)
                }).ToList()
                : new List<BeamSpliceSpot>();
            refrescar();
        };
    }

    /// <summary>Muestra el plan en el lienzo y sincroniza la casilla con su estado.</summary>
    public void Mostrar(ColumnSplicePlan? plan)
    {
        // The plan is assigned even when it is null; only a non-null plan updates the checkbox.
        _canvas.Empalmes = plan;
        if (plan != null)
        {
            _cargando = true;
            _chk.IsChecked = plan.Activo;
            _cargando = false;
        }
        // Refresh runs in both cases, so the canvas redraws with or without a plan.
        _canvas.Refresh();
    }
}
