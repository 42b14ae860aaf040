/*
 * Builds a modal dialog that lists the open model's sheets, title block types, section view
 * templates, scales, text note types and linear dimension types, then pre-selects the choices last
 * saved for the given scope string. The constructor fills every combo under a busy overlay and
 * applies the saved preferences by matching labels. Only then does it clear the loading flag, so
 * that the sheet combo's handler starts toggling the title-block controls. On Execute the selected
 * ids and scale are copied into public properties and preferences are saved by label; Cancel
 * leaves every id at InvalidElementId and saves nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    /// Ventana de configuración previa de una orden de despiece. Recoge la
    /// lámina destino, el cajetín y la plantilla de las vistas de sección
    /// creadas a partir de los ajustes del usuario en vez de los predeterminados
    /// fijos en código. La escala de la sección queda recordada junto con el
    /// resto (escala fija o calculada automáticamente).
    ///
    /// Ambito distingue el recuerdo de cada tipo de orden: cada uno recuerda
    /// sus propias elecciones.
    public partial class DespieceConfigWindow : Window
    {
        /// <summary>
        /// Every loader queries this document, so all listed ids belong to it.
        /// </summary>
        private readonly Autodesk.Revit.DB.Document _doc;
        /// <summary>
        /// Key passed to both PreferenciasDespiece.Cargar and Guardar, so each scope value keeps
        /// its own remembered choices.
        /// </summary>
        private readonly string _ambito;

        /// <summary>
        /// 0 means the automatic entry; any other value comes from
        /// EscalasDespiece.EscalasNormalizadas. It is set only by Execute, so it stays 0 after
        /// Cancel.
        /// </summary>
        public int SectionScale { get; private set; }

        /// Estado de la casilla «una pieza»; sólo cuenta si la casilla está visible.
        public bool UnaPieza { get; private set; }

        /// <summary>
        /// Los ajustes en una sola pasada, listos para el generador de
        /// despieces: no hacen falta diez propiedades.
        /// </summary>
        public OpcionesDespiece Opciones => new(
            TargetSheetId, TitleBlockTypeId, ViewTemplateId,
            TextStyleId, DimStyleId, TagStyleId, SectionScale, false);

        /// <summary>
        /// Stays InvalidElementId when the leading sheet entry is chosen; that same entry is the
        /// only one for which the title-block controls are shown.
        /// </summary>
        public ElementId TargetSheetId { get; private set; } = ElementId.InvalidElementId;
        public ElementId TitleBlockTypeId { get; private set; } = ElementId.InvalidElementId;
        /// <summary>
        /// For the template and the text and tag styles, an invalid id comes from the placeholder
        /// entry that leads each of those combos. DimStyleId and TitleBlockTypeId have no
        /// placeholder and are invalid only when the model has no matching types.
        /// </summary>
        public ElementId ViewTemplateId { get; private set; } = ElementId.InvalidElementId;
        public ElementId TextStyleId { get; private set; } = ElementId.InvalidElementId;
        public ElementId DimStyleId { get; private set; } = ElementId.InvalidElementId;
        public ElementId TagStyleId { get; private set; } = ElementId.InvalidElementId;

        /// <summary>
        /// <paramref name="permitirUnaPieza"/> muestra la casilla «una pieza»
        /// con el texto <paramref name="textoUnaPieza"/>.
        /// </summary>
        public DespieceConfigWindow(UIDocument uidoc, string title, string ambito, bool permitirUnaPieza = false, string textoUnaPieza = "")
        {
            InitializeComponent();
            _doc = uidoc.Document;
            _ambito = ambito;
            Title = title;
            // Collapsing the panel also forces UnaPieza to false, because Execute reads the
            // checkbox only while the panel is visible.
            PnlSinglePiece.Visibility = permitirUnaPieza ? Visibility.Visible : Visibility.Collapsed;
            ChkSinglePiece.Content = textoUnaPieza;
            ChkSinglePiece.ToolTip = Lang.Get("Desp_SinglePieceTip");

            // The overlay is disposed when the using block ends, after loading and preferences,
            // even if a loader throws.
            using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
            {
                // The loaders must run before AplicarPreferencias. Seleccionar searches each
                // combo's ItemsSource and returns early while it is unset.
                CargarLaminas();
                CargarCajetines();
                CargarPlantillas();
                CargarEscalas();
                CargarEstilosTexto();
                CargarEstilosCota();
                CargarEstilosEtiqueta();

                // Últimas elegidas para este ámbito; al abrir se proponen estas,
                // no la escala automática ni la primera opción.
                AplicarPreferencias(PreferenciasDespiece.Cargar(_ambito));
            }

            // Until this point CmbSheet_SelectionChanged returns early, so SelectedIndex changes
            // during loading do not touch visibility. The visibility is instead computed once on
            // the next line.
            _cargando = false;
            ActualizarVisibilidadCajetin();
        }

        /// <summary>
        /// Initialized to true, so it already holds during InitializeComponent and all the loaders.
        /// </summary>
        private bool _cargando = true;

        private void CargarLaminas()
        {
            // The first entry carries an invalid id and is selected by default. Sheets follow it,
            // sorted by number ignoring case and labelled as number and name.
            List<IdLabel> items = new() { new IdLabel { Id = ElementId.InvalidElementId, Label = Lang.Get("Typ_NewSheet") } };

            items.AddRange(new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase)
                .Select(s => new IdLabel { Id = s.Id, Label = s.SheetNumber + " — " + s.Name }));

            CmbSheet.ItemsSource = items;
            CmbSheet.SelectedIndex = 0;
        }

        private void CargarCajetines()
        {
            // Sorted by family and then type name. With no title block types the list is empty and
            // the combo keeps no selection.
            List<IdLabel> items = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<ElementType>()
                .OrderBy(t => t.FamilyName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .Select(t => new IdLabel { Id = t.Id, Label = t.FamilyName + " — " + t.Name })
                .ToList();

            CmbTitleBlock.ItemsSource = items;
            if (items.Count > 0) CmbTitleBlock.SelectedIndex = 0;
        }

        private void CargarPlantillas()
        {
            List<IdLabel> items = new() { new IdLabel { Id = ElementId.InvalidElementId, Label = Lang.Get("Typ_NoTemplate") } };

            // Only templates whose view type is Section qualify, leaving out plan or elevation
            // templates.
            items.AddRange(new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>()
                .Where(v => v.IsTemplate && v.ViewType == ViewType.Section)
                .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                .Select(v => new IdLabel { Id = v.Id, Label = v.Name }));

            CmbTemplate.ItemsSource = items;
            CmbTemplate.SelectedIndex = 0;
        }

        // Escala de sección: "automático" más la lista normalizada común.
        private void CargarEscalas()
        {
            // Value 0 is the automatic entry; each normalized value e is labelled "1 : e", so 50
            // would read "1 : 50".
            List<ScaleOption> items = new() { new ScaleOption { Value = 0, Label = Lang.Get("Typ_ScaleAuto") } };
            items.AddRange(EscalasDespiece.EscalasNormalizadas.Select(e => new ScaleOption { Value = e, Label = string.Format("1 : {0}", e) }));
            CmbScale.DisplayMemberPath = "Label";
            CmbScale.SelectedValuePath = "Value";
            CmbScale.ItemsSource = items;
            CmbScale.SelectedIndex = 0;
        }

        private void CargarEstilosTexto()
        {
            CmbText.ItemsSource = EstilosDeTexto();
            CmbText.SelectedIndex = 0;
        }

        // Tipos de texto del proyecto, precedidos de una entrada automática.
        private List<IdLabel> EstilosDeTexto()
        {
            List<IdLabel> items = new() { new IdLabel { Id = ElementId.InvalidElementId, Label = Lang.Get("Desp_StyleAuto") } };

            items.AddRange(new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
                .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .Select(t => new IdLabel { Id = t.Id, Label = t.Name }));

            return items;
        }

        private void CargarEstilosCota()
        {
            // Only Linear and LinearFixed dimension types qualify. There is no automatic entry, so
            // the first matching type by name is the default.
            List<IdLabel> items = new FilteredElementCollector(_doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .Where(d => d.StyleType == DimensionStyleType.Linear || d.StyleType == DimensionStyleType.LinearFixed)
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .Select(d => new IdLabel { Id = d.Id, Label = d.Name })
                .ToList();

            CmbDim.ItemsSource = items;
            if (items.Count > 0) CmbDim.SelectedIndex = 0;
        }

        private void CargarEstilosEtiqueta()
        {
            // Filled from EstilosDeTexto, which builds a new list on each call, so this combo
            // offers the same automatic entry and text note types as CmbText.
            CmbTag.ItemsSource = EstilosDeTexto();
            CmbTag.SelectedIndex = 0;
        }

        /// Deja cada combo en las últimas opciones de este ámbito y la escala
        /// en la última usada. Un valor que ya no exista no deja el combo en
        /// blanco: permanece la opción por defecto.
        private void AplicarPreferencias(PreferenciasDespiece previas)
        {
            Seleccionar(CmbTitleBlock,    previas.Cajetin);
            Seleccionar(CmbTemplate,      previas.Plantilla);
            Seleccionar(CmbText,          previas.EstiloTexto);
            Seleccionar(CmbDim,           previas.EstiloCota);
            Seleccionar(CmbTag,           previas.EstiloEtiqueta);

            // A saved scale that matches no option leaves the automatic entry selected. A saved 0
            // matches that entry directly.
            if (CmbScale.ItemsSource is IEnumerable<ScaleOption> escalas)
            {
                ScaleOption preferida = escalas.FirstOrDefault(e => e.Value == previas.Escala);
                if (preferida != null) CmbScale.SelectedItem = preferida;
            }
        }

        /// <summary>
        /// Matches by exact, case-sensitive label, and the first match wins when labels repeat. A
        /// null or empty label, or a label that is no longer present, leaves the default chosen by
        /// the loader.
        /// </summary>
        private static void Seleccionar(System.Windows.Controls.ComboBox combo, string etiqueta)
        {
            if (string.IsNullOrEmpty(etiqueta) || combo.ItemsSource is not IEnumerable<IdLabel> items) return;
            IdLabel opcion = items.FirstOrDefault(i => i.Label == etiqueta);
            if (opcion != null) combo.SelectedItem = opcion;
        }

        /// Últimas opciones para las próximas aperturas. Se guardan por nombre,
        /// no por Id, para poder buscarlas luego en cualquier proyecto.
        private void GuardarPreferencias()
        {
            // SectionScale must already hold the chosen value, which is why BtnExecute_Click
            // assigns the properties before calling this.
            new PreferenciasDespiece
            {
                Cajetin       = Etiqueta(CmbTitleBlock),
                Plantilla     = Etiqueta(CmbTemplate),
                EstiloTexto   = Etiqueta(CmbText),
                EstiloCota    = Etiqueta(CmbDim),
                EstiloEtiqueta = Etiqueta(CmbTag),
                Escala = SectionScale,
                CrearPlanta = false
            }.Guardar(_ambito);
        }

        /// <summary>
        /// A combo with no selection yields an empty string, which Seleccionar ignores on the next
        /// opening.
        /// </summary>
        private static string Etiqueta(System.Windows.Controls.ComboBox combo) => (combo.SelectedItem as IdLabel)?.Label ?? string.Empty;

        // El cajetín sólo aplica si se crea la lámina: si el usuario elige una existente, ocultamos el control.
        private void ActualizarVisibilidadCajetin()
        {
            // Only the leading invalid-id entry shows the title-block label and combo; choosing
            // any existing sheet collapses both.
            Visibility v = (CmbSheet.SelectedItem as IdLabel)?.Id == ElementId.InvalidElementId ? Visibility.Visible : Visibility.Collapsed;
            LblTitleBlock.Visibility = v;
            CmbTitleBlock.Visibility = v;
        }

        private void CmbSheet_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_cargando) return;
            ActualizarVisibilidadCajetin();
        }

        private void BtnExecute_Click(object sender, RoutedEventArgs e)
        {
            // Each ?? falls back to InvalidElementId when a combo has no selection, such as an
            // empty title block or dimension type list.
            TargetSheetId    = (CmbSheet.SelectedItem   as IdLabel)?.Id ?? ElementId.InvalidElementId;
            TitleBlockTypeId = (CmbTitleBlock.SelectedItem as IdLabel)?.Id ?? ElementId.InvalidElementId;
            ViewTemplateId   = (CmbTemplate.SelectedItem  as IdLabel)?.Id ?? ElementId.InvalidElementId;
            TextStyleId      = (CmbText.SelectedItem      as IdLabel)?.Id ?? ElementId.InvalidElementId;
            DimStyleId       = (CmbDim.SelectedItem       as IdLabel)?.Id ?? ElementId.InvalidElementId;
            TagStyleId       = (CmbTag.SelectedItem       as IdLabel)?.Id ?? ElementId.InvalidElementId;
            // With no selection the scale falls back to 0, the automatic value.
            SectionScale     = (CmbScale.SelectedItem     as ScaleOption)?.Value ?? 0;
            UnaPieza         = PnlSinglePiece.Visibility == Visibility.Visible
                               && ChkSinglePiece.IsChecked == true;
            // Preferences are written only here, so Cancel or closing the window keeps the
            // previously saved ones.
            GuardarPreferencias();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns false, and the id properties keep their InvalidElementId
            // defaults.
            DialogResult = false;
            Close();
        }

        // ----------------- Item poco pesado para los ComboBox -----------------
        public sealed class IdLabel
        {
            public ElementId Id { get; set; } = ElementId.InvalidElementId;
            public string Label { get; set; } = string.Empty;
        }

        /// <summary>
        /// SelectedValuePath binds to Value, and AplicarPreferencias compares this Value against
        /// the saved scale.
        /// </summary>
        private sealed class ScaleOption
        {
            public int Value { get; set; }
            public string Label { get; set; } = string.Empty;
        }
    }
}
