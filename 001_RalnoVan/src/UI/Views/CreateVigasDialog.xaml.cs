/*
 * Collects the beam settings for a continuous run over the chosen columns. It works in one of two
 * modes. In normal mode, level and offset come from the combo and the text box. In face mode,
 * entered when a face height is passed to the constructor, those controls are disabled and only
 * the type and alignment are taken. Pressing "Elegir cara" sets PickFaceRequested and closes, so
 * the caller can reopen the dialog with the picked height. The alignment row is shown only when
 * the beam width differs from some column width.
 */
namespace RalnoVan.UI.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RalnoVan.Localization;
using Autodesk.Revit.DB;

using System.Windows.Input;

/// <summary>
/// Diálogo para crear una o más vigas en tramo continuo sobre los pilares
/// previamente seleccionados por el usuario en la vista.
/// Permite elegir la familia y simbolo de viga, el nivel y el offset respecto a dicho
/// nivel.
/// </summary>
public partial class CreateVigasDialog : Window
{
    /// <summary>
    /// Column widths in feet, compared against the selected beam width to decide whether the
    /// alignment row is shown.
    /// </summary>
    private readonly List<double> _anchosColumnasFt;

    /// <summary>Simbolo de viga (tipo) seleccionado por el usuario.</summary>
    public FamilySymbol? SelectedBeamSymbol { get; private set; }

    /// <summary>Nivel seleccionado. Null en modo cara (la cota manda).</summary>
    public Level? SelectedLevel { get; private set; }

    /// <summary>Desplazamiento del nivel en metros. 0 en modo cara.</summary>
    public double OffsetM { get; private set; }

    /// <summary>Verdadero si el usuario pide elegir la cara para escoger nivel.</summary>
    public bool PickFaceRequested { get; private set; }

    /// <summary>Cota elegida en la cara, en pies; null en modo normal.</summary>
    public double? CotaCaraFt { get; private set; }

    /// <summary>Alineación de la viga sobre el centro de los pilares.</summary>
    public AlineacionViga Alineacion { get; private set; } = AlineacionViga.Centro;

    /// <summary>
    /// Construye el diálogo con los tipos de viga y los niveles disponibles en
    /// el documento.
    /// </summary>
    public CreateVigasDialog(Document doc, List<FamilySymbol> symbols, List<Level> levels, List<double> anchosColumnasFt, double? cotaCaraFt)
    {
        InitializeComponent();
        RalnoVan.Helpers.WindowConfigService.Attach(this);
        _anchosColumnasFt = anchosColumnasFt;
        CotaCaraFt = cotaCaraFt;

        CmbBeamSymbol.ItemsSource = symbols
            .Select(s => new BeamSymbolItem(s))
            .ToList();
        CmbBeamSymbol.SelectedIndex = 0;
        // Each new beam type can change the width comparison, so the alignment row is recomputed
        // on every selection change.
        CmbBeamSymbol.SelectionChanged += (_, _) => ActualizarAlineacion();

        // Opciones de alineación.
        CmbAlineacion.ItemsSource = new[] { RalnoVan.Localization.Lang.Get("Vigas_AlignLeft"), RalnoVan.Localization.Lang.Get("Vigas_AlignCenter"), RalnoVan.Localization.Lang.Get("Vigas_AlignRight") };
        // Centro por defecto.
        CmbAlineacion.SelectedIndex = 1;

        CmbLevel.ItemsSource = levels;

        // Pre-seleccionar nivel de la vista activa; si no lo hay, el primero
        // de la lista.
        var nivelVista = doc.ActiveView?.GenLevel;
        // The null check inside the lambda means a view with no GenLevel falls back to the first
        // level. With an empty list, SelectedItem stays null and creation warns in normal mode.
        CmbLevel.SelectedItem = levels.FirstOrDefault(l => nivelVista != null && l.Id == nivelVista.Id)
                                 ?? levels.FirstOrDefault();

        // Deferred to Loaded so the initial visibility and enabled states match the constructor
        // arguments. Without ActualizarModo, a dialog opened with a face height would leave level
        // and offset editable.
        Loaded += (_, _) => { ActualizarAlineacion(); ActualizarModo(); };
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>Valida los campos y confirma la creación.</summary>
    private void BtnCreate_Click(object sender, RoutedEventArgs e)
    {
        // Also fails when nothing is selected, since a null SelectedItem does not match the
        // pattern.
        if (CmbBeamSymbol.SelectedItem is not BeamSymbolItem beamItem)
        { Aviso("Vigas_SelectBeamFamily"); return; }

        // En modo cara el nivel y la cota salen de la cara: se omiten.
        // En modo normal, los del combo y el offset.
        if (CotaCaraFt == null)
        {
            if (CmbLevel.SelectedItem is not Level selectedLevel)
            { Aviso("Vigas_SelectLevel"); return; }

            // Commas become dots and the invariant culture is used, so "1,5" and "1.5" both give
            // 1.5. A thousands-separated "1,000.5" becomes "1.000.5" and is rejected.
            if (!double.TryParse(TxtOffset.Text.Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var offsetM))
            { Aviso("Vigas_InvalidOffset"); return; }

            // Assigned only after every check passes, so a rejected attempt changes nothing. In
            // face mode SelectedLevel stays null and OffsetM keeps 0.
            SelectedLevel = selectedLevel;
            OffsetM = offsetM;
        }

        SelectedBeamSymbol = beamItem.Symbol;

        // La alineación solo se lee cuando el control está visible.
        Alineacion = FilaAlineacion.Visibility == Visibility.Visible
            ? (CmbAlineacion.SelectedIndex switch { 0 => AlineacionViga.Izquierda, 2 => AlineacionViga.Derecha, _ => AlineacionViga.Centro })
            : AlineacionViga.Centro;

        // Setting DialogResult to true closes the window. Cancel, Escape and pick-face close
        // without setting it.
        DialogResult = true;
    }

    /// <summary>
    /// Marca que el usuario quiere elegir una cara para obtener la cota y
    /// cierra el diálogo.
    /// </summary>
    private void BtnPickFace_Click(object sender, RoutedEventArgs e)
    {
        // The flag is what tells this close apart from a cancel, since both leave DialogResult
        // unset.
        PickFaceRequested = true;
        Close();
    }

    /// <summary>Cancela y cierra el diálogo sin crear ninguna viga.</summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Escape sale del modo cara (vuelve al modo normal) antes de cerrar
    /// el diálogo; así un segundo Escape cancela de verdad.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Handled here so no later handler also reacts to the same Escape.
        e.Handled = true;
        if (CotaCaraFt != null)
        {
            // Clearing the height returns to normal mode, so a later Crear reads the level combo
            // and the offset box again.
            CotaCaraFt = null;
            ActualizarModo();
        }
        else Close();
    }

    /// <summary>
    /// En modo cara el nivel se calcula, así que se muestra el control
    /// deshabilitado con la cota elegida; en modo normal vuelve a manos del
    /// usuario.
    /// </summary>
    private void ActualizarModo()
    {
        var modoCara = CotaCaraFt != null;
        CmbLevel.IsEnabled = !modoCara;
        TxtOffset.IsEnabled = !modoCara;
        LblCara.Visibility = modoCara ? Visibility.Visible : Visibility.Collapsed;
        // Converts feet to metres for the label, e.g. 10 ft is shown as 3.048.
        if (modoCara) LblCara.Text = string.Format(Lang.Get("Vigas_FacePicked"), CotaCaraFt!.Value * 0.3048);
    }

    /// <summary>
    /// La alineación solo influye cuando la viga tiene distinto ancho que los
    /// pilares; con anchos iguales no hay nada que alinear y el control
    /// queda oculto (y a centro).
    /// </summary>
    private void ActualizarAlineacion()
    {
        var beamItem = CmbBeamSymbol.SelectedItem as BeamSymbolItem;
        // A width of 0 when nothing is selected makes the check below report no difference.
        var anchoViga = beamItem != null ? AnchoDeSimbolo(beamItem.Symbol) : 0.0;

        // Distintos en más de unos 5 mm.
        bool anchosDistintos =
            anchoViga > 0 && _anchosColumnasFt.Any(a => Math.Abs(a - anchoViga) > 0.016);

        // One differing column is enough: a 0.984 ft beam against a 1.312 ft column differs by
        // 0.328 > 0.016, so the row shows. An empty column list always hides it.
        FilaAlineacion.Visibility = anchosDistintos ? Visibility.Visible : Visibility.Collapsed;
        // BtnCreate already treats a hidden row as centre; resetting here also makes the row start
        // at centre when it reappears.
        if (!anchosDistintos) CmbAlineacion.SelectedIndex = 1; // centro
    }

    /// <summary>Avisa al usuario con el texto de la clave; el diálogo sigue abierto.</summary>
    private static void Aviso(string clave)
        => EvvilinDialog.Show(Lang.Get("Vigas_Title"), Lang.Get(clave));

    /// <summary>
    /// Ancho del tipo de viga en pies: el parámetro estructural de sección, si no
    /// el de nombre «b»; 0 si el tipo no lo da.
    /// </summary>
    private static double AnchoDeSimbolo(FamilySymbol simbolo)
    {
        var p = simbolo.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH);
        if (p == null || p.AsDouble() <= 0) p = simbolo.LookupParameter("b");
        return p != null && p.StorageType == StorageType.Double ? Math.Max(0, p.AsDouble()) : 0.0;
    }

    /// <summary>
    /// Entrada de la lista de símbolos con su nombre completo "Familia — Tipo".
    /// </summary>
    private sealed class BeamSymbolItem
    {
        /// <summary>Símbolo de viga representado.</summary>
        public FamilySymbol Symbol { get; }

        /// <summary>Nombre mostrado: familia y tipo.</summary>
        public string FullName { get; }

        /// <summary>Crea la entrada a partir del símbolo.</summary>
        /// <param name="symbol">The symbol.</param>
        public BeamSymbolItem(FamilySymbol symbol)
        { Symbol = symbol; FullName = symbol.FamilyName + " — " + symbol.Name; }
    }
}
