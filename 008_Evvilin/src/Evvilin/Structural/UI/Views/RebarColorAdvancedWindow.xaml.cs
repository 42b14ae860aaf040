/*
 * Colours reinforcement bars in a Revit view by the values of one parameter, read either from each
 * bar or from its type. The constructor loads the saved named setups and then the parameter list,
 * and choosing a parameter calls CargarValores to refill the grid of RebarColorItem rows. Each row
 * holds a value, a count, a selection flag and a colour picked through a Windows Forms dialog, and
 * Ajustes turns a colour into Revit override settings. Named setups live in _configuraciones and
 * are converted to and from ColorConfig for ConfigFileWriter. The shared _cargando flag mutes the
 * selection and radio handlers while the code itself rewrites those controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core;
using WinForms = System.Windows.Forms;
using DrawingColor = System.Drawing.Color;
using RevitColor = Autodesk.Revit.DB.Color;
using Color = System.Windows.Media.Color;


namespace Evvilin.Structural.UI.Views
{
    /// <summary>
    /// Colorea la ARMADURA: un color por cada valor distinto del parámetro elegido.
    /// </summary>
    public partial class RebarColorAdvancedWindow : Window
    {
        private const string Modulo = "Structural";
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Grid rows. The grid is bound to this instance once, so later adds and removes show up
        /// without rebinding.
        /// </summary>
        private readonly ObservableCollection<RebarColorItem> _items = new();
        /// <summary>
        /// Keys are compared ignoring case, so two stored setups whose keys differ only in case end
        /// up as one entry, and the later one wins.
        /// </summary>
        private readonly Dictionary<string, RebarColorConfiguration> _configuraciones =
            new Dictionary<string, RebarColorConfiguration>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _previos = new();
        /// <summary>
        /// Set while code changes cbSettings, cbRebarParameter or the radio buttons, so their
        /// change handlers return at once instead of reloading.
        /// </summary>
        private bool _cargando;
        // El rótulo de la entrada de sesión sale del idioma activo.
        private readonly string _enSesion = Localization.Lang.Get("RebarColor_EnSesion");

        /// <summary>
        /// Returns false for a null view, for a view template, for a view that refuses graphic
        /// overrides, and for any exception the check throws.
        /// </summary>
        private static bool AdmiteColores(View vista)
        {
            try { return vista != null && !vista.IsTemplate && vista.AreGraphicsOverridesAllowed(); }
            catch { return false; }
        }

        private static readonly HashSet<BuiltInParameter> Excluidos = new HashSet<BuiltInParameter>
        {
            BuiltInParameter.ELEM_CATEGORY_PARAM, BuiltInParameter.ELEM_CATEGORY_PARAM_MT,
            BuiltInParameter.ELEM_FAMILY_PARAM, BuiltInParameter.ELEM_TYPE_PARAM,
            BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, BuiltInParameter.SYMBOL_ID_PARAM,
        };

        // Paleta por si no hay un parámetro con el color guardado: colores bien
        // separados entre si y con largo contraste sobre fondo negro o blanco.
        private static readonly Color[] Paleta =
        {
            Color.FromRgb(231, 76, 60),   Color.FromRgb(46, 204, 113),
            Color.FromRgb(52, 152, 219),  Color.FromRgb(241, 196, 15),
            Color.FromRgb(230, 126, 34),  Color.FromRgb(155, 89, 182),
            Color.FromRgb(26, 188, 156),  Color.FromRgb(192, 57, 43),
            Color.FromRgb(41, 128, 185),  Color.FromRgb(39, 174, 96),
            Color.FromRgb(211, 84, 0),    Color.FromRgb(142, 68, 173),
            Color.FromRgb(22, 160, 133),  Color.FromRgb(243, 156, 18),
            Color.FromRgb(127, 140, 141),
        };

        /// <summary>
        /// Order matters: controls exist only after InitializeComponent, and setups are loaded
        /// before parameters so both lists are filled before the user interacts.
        /// </summary>
        public RebarColorAdvancedWindow(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc.Document;

            InitializeComponent();
            // Conserva el estado de las dos listas.
            ControlStateStore.Attach(this, new[] { "cbSettings", "cbRebarParameter" });
            dgRebarColors.ItemsSource = _items;

            // Al cerrar sin la casilla marcada se devuelven los gráficos anteriores.
            Closing += (_, _) => { if (chkKeepOverrides.IsChecked != true) RestaurarPrevios(); };

            CargarConfiguraciones();
            CargarParametros(null);
        }

        /// <summary>
        /// InitializeComponent raises Checked for rbInstance, which is checked in XAML, before
        /// cbRebarParameter is assigned, so the guard skips that first call.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Durante la carga, o antes de que exista la lista de parámetros, no hay nada que recargar.
            if (_cargando || !IsInitialized || cbRebarParameter == null) return;
            CargarParametros(null);
        }

        private void BtnRefreshParams_Click(object sender, RoutedEventArgs e)
        {
            // Passes the current parameter name on to CargarParametros as the preferred entry. It
            // is null when nothing is selected.
            string preferido = (cbRebarParameter.SelectedItem as ParametroAcero)?.Nombre;
            CargarParametros(preferido);
        }

        private void CbRebarParameter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped while _cargando is set, so filling the parameter list does not trigger a
            // value reload for each intermediate selection.
            if (!_cargando) CargarValores();
        }

        // Valor del parámetro de una barra: el propio de la instancia o el de su tipo.
        // Cada tipo se consulta una sola vez aunque haya centenares de barras.
        private string Valor(Element barra, ParametroAcero parametro, Dictionary<long, string> cache)
        {
            // An instance parameter is read straight from the bar. Only type parameters go through
            // the cache.
            if (!parametro.DeTipo) return Texto(barra.LookupParameter(parametro.Nombre));

            ElementId idTipo = barra.GetTypeId();
            if (idTipo == ElementId.InvalidElementId) return null;

            long clave = RevitApiExtensions.ElementIdToLong(idTipo);
            // Null results are cached as well, because TryGetValue finds the key even when its
            // value is null. For example, 300 bars sharing 2 types cost 2 type lookups.
            if (!cache.TryGetValue(clave, out string valor))
                cache[clave] = valor = Texto(_doc.GetElement(idTipo)?.LookupParameter(parametro.Nombre));

            return valor;
        }

        /// <summary>
        /// With a null view the whole document is searched. Otherwise only elements visible in that
        /// view are returned, and in both cases element types are left out.
        /// </summary>
        private static IEnumerable<Element> Barras(Document doc, View vista)
            => (vista == null ? new FilteredElementCollector(doc)
                              : new FilteredElementCollector(doc, vista.Id))
               .OfCategory(BuiltInCategory.OST_Rebar)
               .WhereElementIsNotElementType();

        /// <summary>
        /// Quita las armaduras de la selección actual; los demás elementos siguen seleccionados.
        /// </summary>
        private void SoltarSeleccionDeAcero()
        {
            ICollection<ElementId> ids = _uidoc.Selection.GetElementIds();
            if (ids.Count == 0) return;

            // Built-in category ids equal the enum value, so casting OST_Rebar to long gives the
            // number to compare against each element's category id.
            long acero = (long)BuiltInCategory.OST_Rebar;
            List<ElementId> restantes = ids
                .Where(id =>
                {
                    Element elemento = _doc.GetElement(id);
                    // Elements that no longer resolve or that have no category are kept in the
                    // selection, never dropped.
                    return elemento == null
                        || elemento.Category == null
                        || RevitApiExtensions.ElementIdToLong(elemento.Category.Id) != acero;
                })
                .ToList();
            // The selection is only rewritten when at least one rebar was removed.
            if (restantes.Count != ids.Count) _uidoc.Selection.SetElementIds(restantes);
        }

        // Patrón de relleno sólido del documento, para pintar superficies y cortes.
        private static ElementId PatronSolido(Document doc)
            => new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(f => f.GetFillPattern()?.IsSolidFill ?? false)?.Id;

        /// <summary>
        /// Takes only the RGB bytes and ignores alpha. Line and pattern colours are always set, but
        /// the pattern ids only when a solid fill exists, because PatronSolido returns null when
        /// the document has none.
        /// </summary>
        private static OverrideGraphicSettings Ajustes(Color c, ElementId solido)
        {
            RevitColor color = new RevitColor(c.R, c.G, c.B);
            OverrideGraphicSettings ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineColor(color);
            ogs.SetCutLineColor(color);
            ogs.SetSurfaceForegroundPatternColor(color);
            ogs.SetCutForegroundPatternColor(color);
            if (solido != null)
            {
                ogs.SetSurfaceForegroundPatternId(solido);
                ogs.SetCutForegroundPatternId(solido);
            }
            return ogs;
        }

        private void ColorButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag is bound to its own row, so this reaches the item even when the
            // grid selection is on another row.
            if ((sender as FrameworkElement)?.Tag is RebarColorItem item)
                ElegirColor(item);
        }

        private void DgRebarColors_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgRebarColors.SelectedItem is RebarColorItem item)
                ElegirColor(item);
        }

        /// <summary>
        /// The dialog opens on the item's current colour, with the custom colour panel expanded.
        /// Cancelling leaves the item untouched.
        /// </summary>
        private static void ElegirColor(RebarColorItem item)
        {
            using var dialog = new WinForms.ColorDialog
            {
                Color = DrawingColor.FromArgb(item.WpfColor.R, item.WpfColor.G, item.WpfColor.B),
                FullOpen = true
            };
            if (dialog.ShowDialog() != WinForms.DialogResult.OK) return;

            item.WpfColor = Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B);
            // Choosing a colour also selects the row, so a recoloured value takes part in the next
            // apply without ticking it by hand.
            item.IsSelected = true;
        }

        private void ChkSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            // IsSelected raises a notice only on a real change, so rows that are already ticked
            // cost nothing.
            foreach (RebarColorItem item in _items) item.IsSelected = true;
        }

        private void ChkSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (RebarColorItem item in _items) item.IsSelected = false;
        }

        // ========= Configuraciones de colores =========

        private void CargarConfiguraciones()
        {
            // A full reload: setups deleted from the file also disappear here.
            _configuraciones.Clear();

            foreach (KeyValuePair<string, ColorConfig> kv in ConfigFileWriter.LoadConfigs())
            {
                ColorConfig cfg = kv.Value;
                // A blank stored name falls back to the dictionary key. The colours are converted
                // to WPF colours with ToMediaColor.
                _configuraciones[kv.Key] = new RebarColorConfiguration
                {
                    Name = string.IsNullOrWhiteSpace(cfg.Name) ? kv.Key : cfg.Name,
                    ParameterName = cfg.ParameterName,
                    IsTypeParameter = cfg.IsTypeParameter,
                    KeepOverrides = cfg.KeepOverrides,
                    CreatedDate = cfg.CreatedDate,
                    Items = cfg.Items.ToDictionary(
                        c => c.Key,
                        c => c.Value.ToMediaColor())
                };
            }

            // La entrada de la sesión va siempre primero.
            RefrescarConfiguraciones(null);
        }

        /// <summary>
        /// The combo shows the session entry first, then setup names with the newest CreatedDate
        /// first. It selects seleccion if present and the session entry otherwise.
        /// </summary>
        private void RefrescarConfiguraciones(string seleccion)
        {
            _cargando = true;
            try
            {
                var nombres = new List<string> { _enSesion };
                nombres.AddRange(_configuraciones.Values
                    .OrderByDescending(c => c.CreatedDate)
                    .Select(c => c.Name));

                cbSettings.ItemsSource = nombres;
                cbSettings.SelectedItem = seleccion != null && nombres.Contains(seleccion)
                    ? seleccion
                    : _enSesion;
            }
            finally
            {
                // Cleared in finally so that an exception while filling the combo cannot leave
                // every handler muted.
                _cargando = false;
            }
        }

        private void GuardarConfiguraciones()
        {
            // Writes every setup, not just the changed one. Colours go back through RgbColor.
            ConfigFileWriter.SaveConfigs(_configuraciones.ToDictionary(
                kv => kv.Key,
                kv => new ColorConfig
                {
                    Name = kv.Value.Name,
                    ParameterName = kv.Value.ParameterName,
                    IsTypeParameter = kv.Value.IsTypeParameter,
                    KeepOverrides = kv.Value.KeepOverrides,
                    CreatedDate = kv.Value.CreatedDate,
                    Items = kv.Value.Items.ToDictionary(
                        c => c.Key,
                        c => new RgbColor(c.Value))
                }));
        }

        private string ConfiguracionSeleccionada()
        {
            // Returns null both for the session entry and when nothing, or a non-string, is
            // selected.
            return cbSettings.SelectedItem is string nombre && nombre != _enSesion
                ? nombre
                : null;
        }

        private void CbSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_cargando) return;

            string nombre = ConfiguracionSeleccionada();
            // The lookup uses the displayed name as the key. A name with no matching key does
            // nothing.
            if (nombre == null || !_configuraciones.TryGetValue(nombre, out RebarColorConfiguration cfg)) return;

            // Cargar la configuración también elige el tipo de parámetro con el que se creó.
            if ((rbType.IsChecked == true) != cfg.IsTypeParameter)
            {
                // The flag stops RadioButton_Checked from reloading the parameters with no
                // preferred name between these two assignments.
                _cargando = true;
                rbType.IsChecked = cfg.IsTypeParameter;
                rbInstance.IsChecked = !cfg.IsTypeParameter;
                _cargando = false;
            }

            // The saved parameter name is passed as preferred, and the loop below then works on
            // whatever _items holds once this returns.
            CargarParametros(cfg.ParameterName);

            // Marcar y colorear los valores ya guardados en la configuración.
            foreach (RebarColorItem item in _items)
            {
                // The saved Items use case-sensitive keys. Rows whose value is absent are unticked
                // but keep their colour: with a saved {"A": red} and rows A and B, A is ticked and
                // red while B is unticked.
                item.IsSelected = cfg.Items.TryGetValue(item.Value, out Color color);
                if (item.IsSelected) item.WpfColor = color;
            }

            chkKeepOverrides.IsChecked = cfg.KeepOverrides;
        }

    }

    /// <summary>
    /// Un parámetro de ACERO, etiquetado por su origen: la instancia o el tipo de la barra.
    /// </summary>
    public sealed class ParametroAcero
    {
        /// <summary>
        /// Immutable once built.
        /// </summary>
        public ParametroAcero(string nombre, bool deTipo)
        {
            Nombre = nombre;
            DeTipo = deTipo;
        }

        public string Nombre { get; }
        public bool DeTipo { get; }

        /// <summary>
        /// The text cbRebarParameter shows through DisplayMemberPath, currently just the name.
        /// </summary>
        public string Etiqueta => Nombre;
    }

    /// <summary>
    /// Item para mostrar en el DataGrid de colores.
    /// </summary>
    public class RebarColorItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        private Color _wpfColor;

        public string Value { get; set; } = string.Empty;

        public int Cantidad { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            // Only notifies on a real change, so the two-way checkbox binding does not loop.
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        }

        /// <summary>Color en formato WPF</summary>
        public Color WpfColor
        {
            get => _wpfColor;
            set
            {
                if (_wpfColor != value)
                {
                    _wpfColor = value;
                    OnPropertyChanged(nameof(WpfColor));
                    // ColorBrush is computed from _wpfColor, so it is raised too so that the
                    // button background rebinds.
                    OnPropertyChanged(nameof(ColorBrush));
                }
            }
        }

        /// <summary>
        /// Builds a new brush on every read.
        /// </summary>
        public SolidColorBrush ColorBrush => new SolidColorBrush(_wpfColor);

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Configuración guardada
    /// </summary>
    public class RebarColorConfiguration
    {
        public string Name { get; set; } = "";
        public string ParameterName { get; set; } = "";
        public bool IsTypeParameter { get; set; }
        public bool KeepOverrides { get; set; }
        /// <summary>
        /// Keyed by parameter value text, one colour per value.
        /// </summary>
        public Dictionary<string, Color> Items { get; set; } = new();
        public DateTime CreatedDate { get; set; }
    }

    /// <summary>
    /// ViewModel para mostrar el desglose de divisiones
    /// </summary>
    public class AnalysisDisplayItem
    {
        public string ColumnName { get; set; } = string.Empty;
        public int BeamCount { get; set; }
        public string TopLevelName { get; set; } = string.Empty;
        public string SplitRatioText { get; set; } = string.Empty;
        public string StatusMessage { get; set; } = string.Empty;
    }
}
