/*
 * Collects the reinforcement settings for a T-shaped column in a modal window and keeps them in
 * one shared TColumnRebarConfig, which the caller reads through Config after the dialog closes
 * with true. LoadConfig copies the config into the controls, and SaveConfig reads the controls
 * back into it, using fixed fallbacks when a value does not parse. The presets bar works only
 * through callbacks: it reads the config, applies a copy, builds code-based suggestions from the
 * flange and web sizes, and wraps bulk changes in EnLote. The preview exists only after
 * EnablePreview; from then on each field edit and each canvas event runs RefreshPreview, which
 * saves the config, merges in the canvas edits and redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlzadoViz = RalnoVan.Helpers.ColumnPlacer.PlantaColumnas;
using System.Globalization;
using System.Windows;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.UI.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RalnoVan.UI.Views
{
    /// <summary>Modal para colocar refuerzo en columnas T.</summary>
    public partial class TColumnRebarWindow : Window
    {
        /// <summary>
        /// The same instance lives for the whole dialog: presets copy into it rather than replacing
        /// it, so Config always exposes the live object.
        /// </summary>
        private readonly TColumnRebarConfig _config;
        public TColumnRebarConfig Config => _config;

        /// <summary>
        /// When this is null, Sugerencia returns null, so the presets bar gets no code-based
        /// suggestions.
        /// </summary>
        public Evvilin.Structural.ElementoEstructural? Elemento { get; set; }
        /// <summary>
        /// True while EnLote runs a batch of changes; RefreshPreview returns early while it is set.
        /// </summary>
        private bool _enLote;
        /// <summary>
        /// Bar count recorded by the last drag. It starts at -1, so it matches no count, and
        /// RefreshPreview clears any manual offsets that exist before the first drag.
        /// </summary>
        private int _barrasAlArrastrar = -1;
        /// <summary>
        /// Stays null until EnablePreview runs; every preview path checks for null first.
        /// </summary>
        private ColumnPreviewHost? _preview;
        /// <summary>
        /// Null when the preview source is not an ElementoDeRevit. RefreshPreview then passes null
        /// bars to the preview.
        /// </summary>
        private Emisores.EmisorColumna? _source;

        /// <summary>
        /// The item lists are set before LoadConfig so that the stored bar types can be selected
        /// from them. ConectarPresets runs last so its callbacks see controls that are already
        /// filled.
        /// </summary>
        public TColumnRebarWindow(TColumnRebarConfig config, List<string> barTypes, List<string> partitions)
        {
            InitializeComponent();
            _config = config;
            ApplyLocalization();

            CmbPartition.ItemsSource = partitions;
            if (partitions.Count > 0) CmbPartition.SelectedIndex = 0;

            CmbMainBarType.ItemsSource = barTypes;
            CmbStirrupType.ItemsSource = barTypes;

            LoadConfig();
            ConectarPresets();
        }

        /// <summary>
        /// Replaces the fallback texts in the XAML with localized strings; controls with no entry
        /// here keep their XAML text.
        /// </summary>
        private void ApplyLocalization()
        {
            Title                          = Lang.Get("TColRebar_Title");
            LblPartition.Text              = Lang.Get("ColRebar_Partition");
            LblCover.Text                  = Lang.Get("ColRebar_Cover");
            LblGeomTitle.Text              = Lang.Get("TColRebar_Geometry");
            LblFlangeW.Text                = Lang.Get("TColRebar_FlangeWidth");
            LblFlangeD.Text                = Lang.Get("TColRebar_FlangeDepth");
            LblWebW.Text                   = Lang.Get("TColRebar_WebWidth");
            LblWebD.Text                   = Lang.Get("TColRebar_WebDepth");
            TabMainBars.Header             = Lang.Get("ColRebar_TabMainBars");
            LblMainBarType.Text            = Lang.Get("ColRebar_BarType");
            LblNumBars.Text                = Lang.Get("ColRebar_NumBars");
            TabStirrups.Header             = Lang.Get("ColRebar_TabStirrups");
            LblStirrupType.Text            = Lang.Get("ColRebar_BarType");
            LblStirrupSpacing.Text         = Lang.Get("Stirrup_Spacing");
            ChkBothSides.Content           = Lang.Get("Stirrup_BothSides");
            ChkAutoTrim.Content            = Lang.Get("Column_AutoTrimToBeams");
            ChkAutoTrim.ToolTip            = Lang.Get("Column_AutoTrimTip");
            TabEnding.Header               = Lang.Get("ColRebar_TabEnding");
            ChkTopColumn.Content           = Lang.Get("ColRebar_IsTopColumn");
            BtnGenerate.Content            = Lang.Get("Btn_Generate");
            BtnCancel.Content              = Lang.Get("Btn_Cancel");
        }

        /// <summary>
        /// Plain ToString uses the current culture. The hook length is written in invariant form to
        /// match ParseHook.
        /// </summary>
        private void LoadConfig()
        {
            TxtCover.Text            = _config.Cover.ToString();
            TxtFlangeW.Text          = _config.FlangeWidth.ToString();
            TxtFlangeD.Text          = _config.FlangeDepth.ToString();
            TxtWebW.Text             = _config.WebWidth.ToString();
            TxtWebD.Text             = _config.WebDepth.ToString();
            ComboDefaults.Elegir(CmbMainBarType,   _config.MainBarType,  "5/8");
            TxtNumBars.Text          = _config.NumberOfBars.ToString();
            ComboDefaults.Elegir(CmbStirrupType,   _config.StirrupBarType, "3/8");
            TxtStirrupSpacing.Text   = _config.StirrupSpacing;
            ChkBothSides.IsChecked   = _config.StirrupBothSides;
            ChkAutoTrim.IsChecked    = _config.AutoTrimToBeams;
            ChkWireTies.IsChecked    = _config.PlaceWireTies;
            ChkTopColumn.IsChecked   = _config.IsTopColumn;
            ChkStartHook.IsChecked   = _config.UseStartHook;
            TxtStartHook.Text        = _config.StartHookMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ChkStack.IsChecked       = _config.StackContinuous;
        }

        /// <summary>
        /// Each unparsable field falls back to a fixed value: cover 30, flange 600 by 200, web 300
        /// by 400, and 8 bars. An empty bar-type selection is stored as an empty string.
        /// </summary>
        private void SaveConfig()
        {
            _config.Cover           = ParseDouble(TxtCover.Text, 30);
            _config.FlangeWidth     = ParseDouble(TxtFlangeW.Text, 600);
            _config.FlangeDepth     = ParseDouble(TxtFlangeD.Text, 200);
            _config.WebWidth        = ParseDouble(TxtWebW.Text, 300);
            _config.WebDepth        = ParseDouble(TxtWebD.Text, 400);
            _config.MainBarType     = CmbMainBarType.SelectedItem?.ToString() ?? "";
            _config.NumberOfBars    = ParseInt(TxtNumBars.Text, 8);
            _config.StirrupBarType  = CmbStirrupType.SelectedItem?.ToString() ?? "";
            // The default pattern is used only when Text is null. An empty box is stored as an
            // empty string.
            _config.StirrupSpacing  = TxtStirrupSpacing.Text?.Trim() ?? "4@0.05, 3@0.10, 2@0.15, R@0.20";
            _config.StirrupBothSides = ChkBothSides.IsChecked == true;
            _config.AutoTrimToBeams = ChkAutoTrim.IsChecked == true;
            _config.PlaceWireTies   = ChkWireTies.IsChecked == true;
            _config.IsTopColumn     = ChkTopColumn.IsChecked == true;
            _config.UseStartHook    = ChkStartHook.IsChecked == true;
            // An unchecked hook always stores 0, whatever the box holds.
            _config.StartHookMm     = _config.UseStartHook ? ParseHook(TxtStartHook.Text) : 0;
            _config.StackContinuous = ChkStack.IsChecked == true;
        }

        /// <summary>
        /// Leer saves first so a stored preset matches what is on screen. Aplicar copies into
        /// _config, reloads the controls and then restores the preview's canvas state from the
        /// copied values.
        /// </summary>
        private void ConectarPresets()
        {
            Presets.Conectar(new ConexionPresets
            {
                Ventana = this,
                Tipo    = typeof(TColumnRebarConfig),
                Leer    = () => { SaveConfig(); return _config; },
                Aplicar = c => { CopiaDeConfig.Copiar(_config, c); LoadConfig();
                                 // The preview gets the current main bar type names so it can
                                 // match the per-bar types against them.
                                 _preview?.Restaurar(_config.CustomStirrups, _config.RemovedStirrupZ, _config.BarTypePerBar,
                                     CmbMainBarType.Items.Cast<object>().Select(o => o?.ToString() ?? "").ToList(),
                                     _config.BarBottomOffsetFt, _config.BarTopOffsetFt,
                                     _config.AutoPerimeterStirrup); },
                Nueva   = () => new TColumnRebarConfig(),
                Nombre  = () => Elemento?.Nombre is { Length: > 0 } n ? n : CmbPartition.Text,
                Campos  = new System.Windows.Controls.Control[]
                { CmbPartition, TxtCover, TxtFlangeW, TxtFlangeD, TxtWebW, TxtWebD,
                  CmbMainBarType, TxtNumBars, CmbStirrupType, TxtStirrupSpacing, ChkBothSides, ChkAutoTrim,
                  ChkWireTies, ChkStartHook, TxtStartHook, ChkStack, ChkTopColumn },
                Sugerir = Sugerencia,
                Lote    = EnLote,
            });
        }
        /// <summary>
        /// The previous flag is saved and restored, so nested batches keep suppression until the
        /// outermost one ends. The finally block clears the flag even if the batch throws, and one
        /// refresh follows. Applying a preset across 17 fields thus redraws once, not 17 times.
        /// </summary>
        private void EnLote(System.Action cambios)
        {
            var previo = _enLote;
            _enLote = true;
            try { cambios(); } finally { _enLote = previo; }
            RefreshPreview();
        }

        /// <summary>
        /// The sizes come from the text boxes and fall back to the config when a box is empty or
        /// not positive. With 600, 200, 300 and 400 this gives width min(200,300)=200 and height
        /// max(600,200+400)=600. The area is 600*200 + 300*400 = 240000 mm².
        /// </summary>
        private IDictionary<System.Windows.Controls.Control, Sugerido>? Sugerencia()
        {
            if (Elemento is null) return null;
            double aAla   = Medida(TxtFlangeW, _config.FlangeWidth);
            double tAla   = Medida(TxtFlangeD, _config.FlangeDepth);
            double aAlma  = Medida(TxtWebW, _config.WebWidth);
            double hAlma  = Medida(TxtWebD, _config.WebDepth);
            Elemento.AnchoMm = Math.Min(tAla, aAlma);
            Elemento.AltoMm  = Math.Max(aAla, tAla + hAlma);
            // La propia T, para el límite de área proporcional del código.
            Elemento.AreaBrutaMm2 = aAla * tAla + aAlma * hAlma;
            // Fixed minimum bar count passed to the suggestion engine for every T column.
            Elemento.BarrasMinimas = 8;

            // The result fills a map from each control to its suggested value, covering partition,
            // cover, bars, stirrups, both-sides and start hook.
            var sug = MotorSugerencias.Columna(Elemento);
            return new MapaSugerencia()
                .Tipo(CmbPartition)
                .Recubrimiento(TxtCover, sug.RecubrimientoMm, TipoElemento.Columna, Elemento)
                .Columna(sug, CmbMainBarType, TxtNumBars, CmbStirrupType, TxtStirrupSpacing,
                         ChkBothSides, ChkStartHook, TxtStartHook)
                .Resultado;
        }

        /// <summary>
        /// Parses with the current culture, unlike ParseHook. Zero or negative values count as
        /// missing.
        /// </summary>
        private static double Medida(System.Windows.Controls.TextBox campo, double respaldo)
            => double.TryParse(campo.Text, out var v) && v > 0 ? v : respaldo;

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            // Leaves the dialog open when the presets bar reports that it is not ready to
            // generate.
            if (!Presets.ListoParaGenerar()) return;
            // The config is saved again here, so values forced by RefreshPreview for empty cells
            // are replaced by the parsed controls or their fallbacks.
            SaveConfig();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // ── Helpers ───────────────────────────────────────────
        private static double ParseDouble(string? text, double fallback)
            => double.TryParse(text, out var v) ? v : fallback;

        /// <summary>
        /// Any non-integer text, including "8.0", falls back to the given count.
        /// </summary>
        private static int ParseInt(string? text, int fallback)
            => int.TryParse(text, out var v) ? v : fallback;

        // ── PREVIEW ──
        public void EnablePreview(IColumnSource source, Element column, List<Element>? stack = null)
        {
            // Attach runs before the other preview calls, which act on the attached element.
            _source  = source as Emisores.EmisorColumna;
            _preview = new ColumnPreviewHost(this, PanelSection, PanelElevation, ColPreview, RowSection, BtnVisualize);
            _preview.Attach(source, column, stack);
            // Antes de CablearCampos: el primer refresco ya lleva los traslapes de
            // la config, no los defectos inminentes del fondo.
            _preview.ConectarTraslapes(_config, new Action(RefreshPreview), () => _config.StackContinuous);
            // Set before the fields are wired, so the first refresh already uses the stored
            // perimeter choice.
            _preview.SetAutoPerimeter(_config.AutoPerimeterStirrup);
            CablearCampos();
            // Offsets and removed stirrups are written from the config, so the preview starts from
            // the saved state.
            _preview.SetBarOffsets(_config.BarBottomOffsetFt, _config.BarTopOffsetFt);
            _preview.WriteRemovedStirrups(_config.RemovedStirrupZ);
            // Elevation edits only update the config and do not redraw.
            PanelElevation.StirrupsChanged += (_, _) => GuardarAlzado();
            PanelElevation.BarsStretched   += (_, _) => GuardarAlzado();
            // Edits to the pattern on the canvas go into the spacing box; its TextChanged handler
            // then refreshes and writes the pattern back to the canvas.
            PanelElevation.Canvas.StirrupPatternChanged += (_, patron) => { TxtStirrupSpacing.Text = patron; };
            _preview.WriteBarTypes(_config.BarTypePerBar,
                CmbMainBarType.Items.Cast<object>().Select(o => o?.ToString() ?? "").ToList());

            // Tipos por varilla: colorea geometría y sección del canvas
            PanelSection.BarTypesChanged += (_, _) => RefreshPreview();
            PanelSection.SelectionChanged += (_, _) => _preview?.MarcarSeleccion();
            // The tie picker stays hidden until a preview exists; its changes trigger a redraw.
            Ties.Attach(PanelSection);
            Ties.Changed += (_, _) => RefreshPreview();
            Ties.Visibility = Visibility.Visible;

            // Arrastre/ganchos ajustan el número de barras, por eso van al final:
            // el cableado de campos reinicia el arrastre al cambiar ese número.
            PanelSection.BarsMoved    += (_, _) => GuardarArrastre();
            PanelSection.HooksChanged += (_, _) => GuardarGanchos();
            PanelSection.EstribosCambiados += (_, _) => RefreshPreview();

            // The toggle button shows only when a preview is available; the XAML starts it
            // collapsed.
            BtnVisualize.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// These handlers are attached only by EnablePreview, so without a preview no edit causes a
        /// refresh. Checked and Unchecked are separate WPF events, so each checkbox needs both.
        /// </summary>
        private void CablearCampos()
        {
            CmbPartition.SelectionChanged     += (_, _) => RefreshPreview();
            TxtCover.TextChanged              += (_, _) => RefreshPreview();
            TxtFlangeW.TextChanged            += (_, _) => RefreshPreview();
            TxtFlangeD.TextChanged            += (_, _) => RefreshPreview();
            TxtWebW.TextChanged               += (_, _) => RefreshPreview();
            TxtWebD.TextChanged               += (_, _) => RefreshPreview();
            CmbMainBarType.SelectionChanged   += (_, _) => RefreshPreview();
            TxtNumBars.TextChanged            += (_, _) => RefreshPreview();
            CmbStirrupType.SelectionChanged   += (_, _) => RefreshPreview();
            TxtStirrupSpacing.TextChanged     += (_, _) => RefreshPreview();
            ChkBothSides.Checked              += (_, _) => RefreshPreview();
            ChkBothSides.Unchecked            += (_, _) => RefreshPreview();
            ChkAutoTrim.Checked               += (_, _) => RefreshPreview();
            ChkAutoTrim.Unchecked             += (_, _) => RefreshPreview();
            ChkWireTies.Checked               += (_, _) => RefreshPreview();
            ChkWireTies.Unchecked             += (_, _) => RefreshPreview();
            ChkStartHook.Checked              += (_, _) => RefreshPreview();
            ChkStartHook.Unchecked            += (_, _) => RefreshPreview();
            TxtStartHook.TextChanged          += (_, _) => RefreshPreview();
            ChkStack.Checked                  += (_, _) => RefreshPreview();
            ChkStack.Unchecked                += (_, _) => RefreshPreview();
            ChkTopColumn.Checked              += (_, _) => RefreshPreview();
            ChkTopColumn.Unchecked            += (_, _) => RefreshPreview();
        }

        /// <summary>
        /// With no preview the button hides itself. Toggling to collapsed causes no redraw, because
        /// RefreshPreview needs Expanded.
        /// </summary>
        private void BtnVisualize_Click(object sender, RoutedEventArgs e)
        {
            if (_preview is null)
            {
                BtnVisualize.Visibility = Visibility.Collapsed;
                return;
            }
            _preview.Toggle();
            RefreshPreview();
        }

        // Direcciones de gancho → config (materializadas por la lista del canvas)
        private void GuardarGanchos()
        {
            // Hook directions are stored as parallel X and Y lists in the same order as the canvas
            // list.
            var dirs = _preview?.Section.Canvas.HookDirs;
            if (dirs is null) return;
            _config.HookDirX = dirs.Select(d => d.X).ToList();
            _config.HookDirY = dirs.Select(d => d.Y).ToList();
            RefreshPreview();
        }

        // Arrastre → offsets a config (relativos al centro de la sección)
        private void GuardarArrastre()
        {
            var bars   = PanelSection.Canvas.Bars;
            // Offsets are taken from the centre of the bar bounds, so the same layout gives the
            // same offsets wherever the section sits.
            var centro = AlzadoViz.Centroide(PanelSection.Canvas.BarBounds);
            _config.ManualBarX = bars.Select(b => b.X - centro.X).ToList();
            _config.ManualBarY = bars.Select(b => b.Y - centro.Y).ToList();
            _config.NumberOfBars = bars.Count;     // una barra más/menos
            // Recording the count lets the next refresh keep the offsets. Setting TxtNumBars also
            // fires TextChanged, which refreshes once more.
            _barrasAlArrastrar = bars.Count;
            TxtNumBars.Text = bars.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            RefreshPreview();
        }

        // Estribos quitados + desfase de varillas → config
        private void GuardarAlzado()
        {
            // Copies only the elevation state into the config; no redraw follows.
            if (_preview is null) return;
            _config.RemovedStirrupZ = _preview.ReadRemovedStirrups();
            _config.BarBottomOffsetFt = _preview.BarBottomOffsetFt;
            _config.BarTopOffsetFt    = _preview.BarTopOffsetFt;
        }

        private void RefreshPreview()
        {
            // Skips the work during a batch, without a preview, or while the preview is collapsed;
            // a later refresh picks the changes up.
            if (_enLote || _preview is null || !_preview.Expanded) return;
            try
            {
                // Saving first makes NumberOfBars reflect the typed count before it is compared
                // with the count from the drag.
                SaveConfig();
                // El arrastre solo sobrevive mientras el número de barras siga;
                // si el usuario lo cambia, mandan los dígitos.
                if (_config.ManualBarX.Count > 0 &&
                    _config.NumberOfBars != _barrasAlArrastrar)
                {
                    // The hook directions are cleared together with the offsets because they
                    // belong to the same dragged bars.
                    _config.ManualBarX.Clear();
                    _config.ManualBarY.Clear();
                    _config.HookDirX.Clear();
                    _config.HookDirY.Clear();
                }
                _config.CustomStirrups   = _preview.ReadCustomStirrups();
                _config.RemovedStirrupZ  = _preview.ReadRemovedStirrups();
                _config.BarTypePerBar    = _preview.ReadBarTypes();
                _config.BarBottomOffsetFt = _preview.BarBottomOffsetFt;
                _config.BarTopOffsetFt    = _preview.BarTopOffsetFt;
                _config.AutoPerimeterStirrup = _preview.AutoPerimeter;
                // Barras y direcciones vienen materializadas de la sección.
                var barras = _source?.PosicionarBarras(
                    _preview.Section.Canvas.Bars,
                    _config.HookDirX, _config.HookDirY, _preview.Section.FootingCenter);
                // Hook off gives 0. A positive length in millimetres is converted to feet at 304.8
                // mm per foot, so 152.4 gives 0.5. Otherwise -1 is passed on.
                double gancho = !_config.UseStartHook ? 0
                              : _config.StartHookMm > 0 ? _config.StartHookMm * (1.0 / 304.8)
                              : -1;
                // El usuario vació una celda: el vacío manda también al generar.
                // La UI se queda como está (validación visible, no tumbos).
                if (Presets.HayVacios)
                {
                    // These forced values stay in _config until the next SaveConfig replaces them.
                    _config.NumberOfBars = 0;
                    _config.StirrupSpacing = "";
                }
                _preview.Refresh(_config.Cover, barras, gancho);
                PanelElevation.Canvas.StirrupPattern  = _config.StirrupSpacing;
                PanelElevation.Canvas.StirrupBothSides = _config.StirrupBothSides;
                // Eco: el TextBox muestra el largo real calculado en Pies→mm
                if (_config.UseStartHook && _config.StartHookMm <= 0 && _preview.HookLengthFt > 0)
                {
                    // With 0.5 ft this stores 152. Setting the text fires another refresh that
                    // parses 152 > 0, so the echo does not repeat.
                    _config.StartHookMm = Math.Round(_preview.HookLengthFt * 304.8);
                    TxtStartHook.Text = _config.StartHookMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex) { Log.Warn("TColumnRebarWindow.RefreshPreview: " + ex.Message); }
        }

        /// <summary>
        /// A comma is accepted as the decimal mark, so "150,5" gives 150.5. Results are clamped to
        /// the range 0 to 2000, so "3000" gives 2000 and "-5" gives 0, and text that does not parse
        /// gives 0.
        /// </summary>
        private static double ParseHook(string? s)
            => double.TryParse((s ?? "").Trim().Replace(',', '.'),
                   System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var v)
               ? Math.Max(0, Math.Min(v, 2000)) : 0; // mm; 0 = automático
    }
}
