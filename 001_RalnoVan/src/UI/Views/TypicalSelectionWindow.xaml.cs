/*
 * Lists the instances of one category grouped by type, lets the user tick types, and gathers the
 * generation options the caller reads after the dialog closes. The constructor fills the type list
 * and every combo box under a busy overlay, then restores the choices stored for this category,
 * matching them by label. After that it wires the filtered view and one change handler per type,
 * and only then clears the loading flag. «Generar» copies the ticked instance ids and the combo
 * selections into the public properties, saves them as the category's preferences and closes with
 * a true result. «Cancelar» changes none of the properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Views;

/// <summary>
/// Ventana de selección de tipos para el despiece típico: lista de
/// categorías/familias-tipo del modelo con un contador de instancias, más las
/// opciones de generación (lámina, cajetín, plantilla, escala, estilos de
/// anotación y vista de planta).
/// </summary>
[SuppressMessage("Maintainability", "CA1515", Justification = "Convención de Revit")]
[SuppressMessage("Performance", "CA1861", Justification = "Legibilidad en UI")]
public partial class TypicalSelectionWindow : Window
{
    private readonly UIDocument _uidoc;
    /// <summary>
    /// Every loader queries this document, and CargarTipos also uses it to turn group keys back
    /// into type elements.
    /// </summary>
    private readonly Document _doc;
    /// <summary>Categoría del ámbito (BuiltInCategory) para la preferencia por ámbito.</summary>
    private readonly string _ambito;

    /// <summary>Indica si la vista de planta del despiece se creará.</summary>
    public bool CreatePlanView { get; private set; } = true;

    /// <summary>Escala de la vista de despiece (1:n). 0 = la del escalado automático.</summary>
    public int SectionScale { get; private set; }

    /// <summary>
    /// Estado de las opciones del cuadro (para el diálogo de ajustes automáticos
    /// del despiece típico).
    /// </summary>
    public OpcionesDespiece Opciones => new(
        TargetSheetId, TitleBlockTypeId, ViewTemplateId,
        TextStyleId, DimStyleId, TagStyleId,
        SectionScale, CreatePlanView);

    /// <summary>Mientras la ventana se está cargando, no se refrescan vistas vivas.</summary>
    private bool _cargando = true;

    /// <summary>Tipos del modelo que se pueden despiezar, con sus instancias.</summary>
    public ObservableCollection<TypeItem> Types { get; } = [];

    /// <summary>Ids de las instancias de los tipos seleccionados, una vez confirmado.</summary>
    public List<ElementId> SelectedElementIds { get; private set; } = [];

    /// <summary>Lámina destino elegida, o <see cref="ElementId.InvalidElementId"/> si es nueva.</summary>
    public ElementId TargetSheetId { get; private set; } = ElementId.InvalidElementId;

    /// <summary>Cajetín elegido para la lámina nueva, o inválido si no hay ninguno.</summary>
    public ElementId TitleBlockTypeId { get; private set; } = ElementId.InvalidElementId;

    /// <summary>Plantilla de vista elegida, o <see cref="ElementId.InvalidElementId"/> para ninguna.</summary>
    public ElementId ViewTemplateId { get; private set; } = ElementId.InvalidElementId;

    /// <summary>Estilo de texto de anotación, o <see cref="ElementId.InvalidElementId"/> para el de la vista.</summary>
    public ElementId TextStyleId { get; private set; } = ElementId.InvalidElementId;

    /// <summary>Estilo de cota de anotación, o <see cref="ElementId.InvalidElementId"/> para el de la vista.</summary>
    public ElementId DimStyleId { get; private set; } = ElementId.InvalidElementId;

    /// <summary>Estilo de etiqueta de las referencias de anotación, o <see cref="ElementId.InvalidElementId"/> para el de la vista.</summary>
    public ElementId TagStyleId { get; private set; } = ElementId.InvalidElementId;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="uidoc">Documento de Revit.</param>
    /// <param name="cat">Categoría de los elementos a listar (vigas o pilares).</param>
    /// <param name="title">Título de la ventana.</param>
    /// <param name="extraFilter">Filtro adicional sobre los elementos (p. ej. para excluir los no precolados en la serie de pilares).</param>
    public TypicalSelectionWindow(UIDocument uidoc, BuiltInCategory cat, string title,
        Predicate<Element>? extraFilter = null)
    {
        // Must run first, because the loaders below fill named controls that exist only once the
        // markup is loaded.
        InitializeComponent();

        _uidoc = uidoc;
        _doc = uidoc.Document;
        // The enum member name (e.g. OST_StructuralFraming) is the key for loading and saving
        // preferences, so each category keeps its own stored choices.
        _ambito = cat.ToString();

        Title = title;
        // El recorrido del proyecto puede tardar: overlay de «trabajando» hasta mostrar la ventana.
        using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
        {
            CargarTipos(cat, extraFilter);
            // Setting the sheet's SelectedIndex here raises CmbSheet_SelectionChanged while
            // _cargando is still true, so the handler returns early and the title-block visibility
            // is set later in the constructor.
            CargarLaminas();
            CargarCajetines();
            CargarPlantillas();
            CargarEscalas();
            CargarEstilosTexto();
            CargarEstilosCota();
            CargarEstilosEtiqueta();
            // Must come after every loader, because Seleccionar searches each combo's ItemsSource;
            // an empty combo would leave the stored choice unapplied. The target sheet is not
            // among the stored choices, so it always opens on the new-sheet entry.
            AplicarPreferencias(PreferenciasDespiece.Cargar(_ambito));
        }

        // La lista de tipos recibe un ICollectionView para poder filtrar por texto en vivo.
        LstTypes.ItemsSource = CollectionViewSource.GetDefaultView(Types);
        // Recuento vivo: una suscripción por tipo al cambio de su casilla.
        foreach (var tipo in Types)
            tipo.PropertyChanged += (_, _) => ActualizarEstado();

        // Cleared only after the view and handlers are in place, so the filter and sheet handlers
        // do no work during construction.
        _cargando = false;
        ActualizarVisibilidadCajetin();
        // Every TypeItem starts unticked, so «Generar» opens disabled until a type is ticked.
        ActualizarEstado();
    }

    // ---------------------------------------------------------------- carga

    /// <summary>
    /// Lista, agrupados por tipo, los elementos del modelo de una categoría.
    /// <paramref name="extra"/> permite acotar más, p. ej. los pilares por
    /// series (solo los precolados).
    /// </summary>
    private void CargarTipos(BuiltInCategory cat, Predicate<Element>? extra)
    {
        // Only instances are taken, after the optional extra predicate. They are grouped by type
        // id, and the group of elements with no type is dropped. Groups are sorted
        // case-insensitively by type name, and a key that resolves to no element sorts as an empty
        // name, ahead of the rest. Every group holds at least one instance.
        IOrderedEnumerable<IGrouping<ElementId, Element>> grupos = new FilteredElementCollector(_doc)
            .OfCategory(cat)
            .WhereElementIsNotElementType()
            .Where(e => extra == null || extra(e))
            .GroupBy(e => e.GetTypeId())
            .Where(g => g.Key != ElementId.InvalidElementId)
            .OrderBy(g => _doc.GetElement(g.Key)?.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase);

        foreach (var grupo in grupos)
        {
            var tipo = _doc.GetElement(grupo.Key);
            // Types that are not family symbols get a generic localized word in place of a family
            // name. For example, three instances of family F, type T, give the label "F — T  (3)".
            string familia = tipo is FamilySymbol sym ? sym.FamilyName : Lang.Get("Typ_Type");
            Types.Add(new TypeItem
            {
                Label = $"{familia} — {tipo?.Name ?? "?"}  ({grupo.Count()})",
                InstanceIds = grupo.Select(e => e.Id).ToList(),
            });
        }
    }

    /// <summary>
    /// Rellena el desplegable de láminas existentes, con «nueva lámina» como
    /// opción por defecto (el comportamiento habitual).
    /// </summary>
    private void CargarLaminas()
    {
        // The first entry carries InvalidElementId, which later tells ActualizarVisibilidadCajetin
        // and the caller that a new sheet is wanted. Placeholder sheets are left out, and real
        // sheets are sorted by sheet number.
        var items = new List<IdLabel>
        {
            new() { Id = ElementId.InvalidElementId, Label = Lang.Get("Typ_NewSheet") },
        };
        items.AddRange(new FilteredElementCollector(_doc)
            .OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .Where(s => !s.IsPlaceholder)
            .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase)
            .Select(s => new IdLabel { Id = s.Id, Label = $"{s.SheetNumber} — {s.Name}" }));
        CmbSheet.ItemsSource = items;
        CmbSheet.SelectedIndex = 0;
    }

    /// <summary>Rellena el desplegable de cajetines disponibles en el proyecto.</summary>
    private void CargarCajetines()
    {
        List<IdLabel> items = new FilteredElementCollector(_doc)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsElementType()
            .Cast<ElementType>()
            .OrderBy(t => t.FamilyName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .Select(t => new IdLabel { Id = t.Id, Label = $"{t.FamilyName} — {t.Name}" })
            .ToList();
        CmbTitleBlock.ItemsSource = items;
        // With no title blocks in the project the combo stays empty, so Etiqueta returns "" and
        // TitleBlockTypeId stays InvalidElementId.
        if (items.Count > 0) CmbTitleBlock.SelectedIndex = 0;
    }

    /// <summary>Rellena el desplegable de plantillas de vista disponibles en el proyecto.</summary>
    private void CargarPlantillas()
    {
        var items = new List<IdLabel>
        {
            new() { Id = ElementId.InvalidElementId, Label = Lang.Get("Typ_NoTemplate") },
        };
        items.AddRange(new FilteredElementCollector(_doc)
            .OfClass(typeof(View))
            .Cast<View>()
            .Where(v => v.IsTemplate)
            .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
            .Select(v => new IdLabel { Id = v.Id, Label = v.Name }));
        CmbTemplate.ItemsSource = items;
        CmbTemplate.SelectedIndex = 0;
    }

    /// <summary>
    /// Rellena el desplegable de escala de la vista de despiece. La opción
    /// «Automática» (0) difiere el valor al escalado automático.
    /// </summary>
    private void CargarEscalas()
    {
        // Value 0 stands for the automatic option. The remaining entries come from the standard
        // scales, each labelled "1 : n", e.g. 50 gives "1 : 50".
        var items = new List<ScaleOption> { new() { Value = 0, Label = Lang.Get("Typ_ScaleAuto") } };
        items.AddRange(EscalasDespiece.EscalasNormalizadas.Select(e => new ScaleOption
        {
            Value = e,
            Label = $"1 : {e}",
        }));
        CmbScale.DisplayMemberPath = nameof(ScaleOption.Label);
        CmbScale.SelectedValuePath = nameof(ScaleOption.Value);
        CmbScale.ItemsSource = items;
        CmbScale.SelectedIndex = 0;
    }

    // ----------------------- Estilos de anotación -----------------------

    /// <summary>Estilos de texto (notas) del proyecto.</summary>
    private void CargarEstilosTexto()
    {
        List<IdLabel> items = new FilteredElementCollector(_doc)
            .OfClass(typeof(TextNoteType))
            .Cast<TextNoteType>()
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .Select(t => new IdLabel { Id = t.Id, Label = t.Name })
            .ToList();
        CmbText.ItemsSource = items;
        if (items.Count > 0) CmbText.SelectedIndex = 0;
    }

    /// <summary>Estilos de cota del proyecto.</summary>
    private void CargarEstilosCota()
    {
        List<IdLabel> items = new FilteredElementCollector(_doc)
            .OfClass(typeof(DimensionType))
            .Cast<DimensionType>()
            .Where(d => d.StyleType == DimensionStyleType.Linear
                     || d.StyleType == DimensionStyleType.Diameter)
            .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .Select(d => new IdLabel { Id = d.Id, Label = d.Name })
            .ToList();
        CmbDim.ItemsSource = items;
        if (items.Count > 0) CmbDim.SelectedIndex = 0;
    }

    /// <summary>
    /// Estilos para las etiquetas de referencia: tipos de nota de texto
    /// (TextNoteType).
    /// </summary>
    private void CargarEstilosEtiqueta()
    {
        // Built from the same TextNoteType query as CargarEstilosTexto, so both combos list the
        // same styles but keep separate selections.
        List<IdLabel> items = new FilteredElementCollector(_doc)
            .OfClass(typeof(TextNoteType))
            .Cast<TextNoteType>()
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .Select(t => new IdLabel { Id = t.Id, Label = t.Name })
            .ToList();
        CmbTag.ItemsSource = items;
        if (items.Count > 0) CmbTag.SelectedIndex = 0;
    }

    /// <summary>
    /// Aplica las preferencias guardadas de la última vez que se usó el cuadro
    /// en la categoría actual: cada elección común se busca aquí por etiqueta en
    /// su desplegable (<see cref="Seleccionar"/>); si la opción ya no existe en
    /// el proyecto, se queda la de por defecto. La escala se aplica como Value.
    /// </summary>
    /// <param name="prefs">Preferencias previas.</param>
    private void AplicarPreferencias(PreferenciasDespiece prefs)
    {
        Seleccionar(CmbTitleBlock, prefs.Cajetin);
        Seleccionar(CmbTemplate, prefs.Plantilla);
        Seleccionar(CmbText, prefs.EstiloTexto);
        Seleccionar(CmbDim, prefs.EstiloCota);
        Seleccionar(CmbTag, prefs.EstiloEtiqueta);
        ChkPlanta.IsChecked = prefs.CrearPlanta;

        // The scale is matched by Value rather than by label, so a stored 0 restores the automatic
        // entry. A stored scale missing from the list leaves index 0, the automatic option,
        // selected.
        if (CmbScale.ItemsSource is IEnumerable<ScaleOption> escalas)
        {
            var hallada = escalas.FirstOrDefault(e => e.Value == prefs.Escala);
            if (hallada != null) CmbScale.SelectedItem = hallada;
        }
    }

    /// <summary>
    /// Selecciona en un desplegable la opción con una etiqueta dada; si no
    /// existe, sigue en la anterior.
    /// </summary>
    /// <param name="combo">Desplegable.</param>
    /// <param name="etiqueta">Etiqueta buscada (vacía: sin cambios).</param>
    private static void Seleccionar(ComboBox combo, string etiqueta)
    {
        // An empty stored label leaves the loader's default selection.
        if (string.IsNullOrEmpty(etiqueta)) return;
        if (combo.ItemsSource is not IEnumerable<IdLabel> items) return;
        // Ordinal, case-sensitive comparison: a style or template renamed since it was saved is
        // not found and the default stays. If two entries share a label, the first one wins.
        var hallada = items.FirstOrDefault(i => i.Label == etiqueta);
        if (hallada != null) combo.SelectedItem = hallada;
    }

    /// <summary>
    /// Guarda las opciones actuales como preferencias de la categoría. Se
    /// llama solo al confirmar (al pulsar «Generar»), no al cancelar.
    /// </summary>
    private void GuardarPreferencias() => new PreferenciasDespiece
    {
        Cajetin = Etiqueta(CmbTitleBlock),
        Plantilla = Etiqueta(CmbTemplate),
        EstiloTexto = Etiqueta(CmbText),
        EstiloCota = Etiqueta(CmbDim),
        EstiloEtiqueta = Etiqueta(CmbTag),
        Escala = SectionScale,
        CrearPlanta = CreatePlanView,
    }.Guardar(_ambito);

    /// <summary>Etiqueta de la opción seleccionada de un desplegable de IdLabel.</summary>
    /// <param name="combo">Desplegable.</param>
    /// <returns>La etiqueta o cadena vacía.</returns>
    private static string Etiqueta(ComboBox combo)
        => (combo.SelectedItem as IdLabel)?.Label ?? string.Empty;

    // ---------------------------------------------------------------- lógica

    /// <summary>Habilita el botón «Generar» según las instancias de los tipos marcados.</summary>
    private void ActualizarEstado()
    {
        // Because every group has at least one instance, the button is enabled exactly when at
        // least one type is ticked. Ticking types with 3 and 5 instances gives 8.
        int instancias = Types.Where(t => t.IsChecked).Sum(t => t.InstanceIds.Count);
        BtnExecute.IsEnabled = instancias > 0;
    }

    /// <summary>El cajetín solo aplica al generar una lámina nueva.</summary>
    private void ActualizarVisibilidadCajetin()
    {
        // The title-block row is shown only when the selected sheet entry has InvalidElementId,
        // which is the new-sheet entry.
        bool nueva = (CmbSheet.SelectedItem as IdLabel)?.Id == ElementId.InvalidElementId;
        LblTitleBlock.Visibility = nueva ? Visibility.Visible : Visibility.Collapsed;
        CmbTitleBlock.Visibility = nueva ? Visibility.Visible : Visibility.Collapsed;
    }

    // --------------------------------------------------------------- eventos

    private void CmbSheet_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_cargando) return;
        ActualizarVisibilidadCajetin();
    }

    private void TxtFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_cargando) return;
        // GetDefaultView returns the same view that the constructor set as the ListBox's
        // ItemsSource, so setting Filter here filters the visible list.
        if (CollectionViewSource.GetDefaultView(Types) is not { } view) return;
        // The trimmed text is matched as a case-insensitive substring of the whole label, so it
        // also hits the family name and the instance count. An empty filter sets Filter to null
        // and shows every type again.
        string filtro = TxtFilter.Text?.Trim() ?? string.Empty;
        view.Filter = filtro.Length == 0
            ? null
            : o => o is TypeItem t && t.Label.IndexOf(filtro, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }

    /// <summary>Selecciona en el modelo las instancias de los tipos marcados.</summary>
    private void BtnSelectInModel_Click(object sender, RoutedEventArgs e)
    {
        var ids = Types.Where(t => t.IsChecked).SelectMany(t => t.InstanceIds).ToList();
        if (ids.Count == 0)
        {
            EvvilinDialog.Show("RalnoVan", Lang.Get("Typ_PickAtLeastOne"));
            return;
        }
        _uidoc.Selection.SetElementIds(ids);
    }

    private void BtnAll_Click(object sender, RoutedEventArgs e) => MarcarVisibles(true);
    private void BtnNone_Click(object sender, RoutedEventArgs e) => MarcarVisibles(false);

    /// <summary>Marca o desmarca los tipos <b>visibles</b> (los que pasan el filtro de texto).</summary>
    private void MarcarVisibles(bool marcado)
    {
        foreach (TypeItem t in CollectionViewSource.GetDefaultView(Types).Cast<TypeItem>().ToList())
            t.IsChecked = marcado;
        ActualizarEstado();
    }

    private void BtnExecute_Click(object sender, RoutedEventArgs e)
    {
        // Ticked types that the text filter currently hides are still included.
        SelectedElementIds = Types.Where(t => t.IsChecked).SelectMany(t => t.InstanceIds).ToList();
        if (SelectedElementIds.Count == 0)
        {
            // Shows a message and keeps the window open without setting DialogResult.
            EvvilinDialog.Show("RalnoVan", Lang.Get("Typ_PickAtLeastOne"));
            return;
        }

        // Each id falls back to InvalidElementId when its combo has no selection. TitleBlockTypeId
        // is read even when an existing sheet hides the title-block row.
        TargetSheetId = (CmbSheet.SelectedItem as IdLabel)?.Id ?? ElementId.InvalidElementId;
        TitleBlockTypeId = (CmbTitleBlock.SelectedItem as IdLabel)?.Id ?? ElementId.InvalidElementId;
        ViewTemplateId = (CmbTemplate.SelectedItem as IdLabel)?.Id ?? ElementId.InvalidElementId;
        TextStyleId = (CmbText.SelectedItem as IdLabel)?.Id ?? ElementId.InvalidElementId;
        DimStyleId = (CmbDim.SelectedItem as IdLabel)?.Id ?? ElementId.InvalidElementId;
        TagStyleId = (CmbTag.SelectedItem as IdLabel)?.Id ?? ElementId.InvalidElementId;
        CreatePlanView = ChkPlanta.IsChecked == true;
        SectionScale = (CmbScale.SelectedItem as ScaleOption)?.Value ?? 0;
        // Must follow the assignments above, because GuardarPreferencias reads SectionScale and
        // CreatePlanView. The options are stored by label, and the title-block label is saved even
        // when its row is hidden.
        GuardarPreferencias();
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// IsCancel also routes Esc here. No properties change and no preferences are saved.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>Tipo de elemento (familia-tipo) que se puede despiezar y sus instancias.</summary>
    public sealed class TypeItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Backs the CheckBox binding, and every item starts unticked.
        /// </summary>
        private bool _isChecked;

        /// <summary>Texto visible (familia — tipo (n), con el recuento de instancias).</summary>
        public string Label { get; init; } = string.Empty;

        /// <summary>Ids de las instancias de esta familia-tipo.</summary>
        public List<ElementId> InstanceIds { get; init; } = [];

        /// <summary>Casilla enlazada al model.</summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Skipping unchanged values means re-ticking an already ticked item raises no
                // notification and no recount.
                if (_isChecked == value) return;
                _isChecked = value;
                // This one event updates the bound CheckBox and also triggers the ActualizarEstado
                // handler that the constructor attached to each item.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        /// <summary>Notificación de cambios en las propiedades (<see cref="IsChecked"/> del <b>ListBox</b>).</summary>
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Par id/etiqueta de los desplegables de láminas, cajetines, plantillas y
    /// estilos (en los cajetines la etiqueta es «familia — tipo»).
    /// </summary>
    public sealed class IdLabel
    {
        /// <summary>
        /// Defaults to InvalidElementId, the value that the new-sheet and no-template entries set
        /// explicitly.
        /// </summary>
        public ElementId Id { get; init; } = ElementId.InvalidElementId;
        public string Label { get; init; } = string.Empty;
    }

    /// <summary>Opción del desplegable de escala: valor 1:n y texto visible.</summary>
    private sealed class ScaleOption
    {
        /// <summary>
        /// 0 means automatic. Any other value is the n of the 1:n scale and ends up in
        /// SectionScale.
        /// </summary>
        public int Value { get; init; }
        public string Label { get; init; } = string.Empty;
    }
}
