/*
 * Provides the dialog that edits an LColumnRebarConfig for an L-shaped column, moving values
 * between the form fields and Config through LoadConfig and SaveConfig. A presets bar can read,
 * apply or suggest values, and EnLote groups its changes into a single preview update.
 * EnablePreview is optional: it attaches a plan and elevation preview and only then wires field
 * edits to RefreshPreview. RefreshPreview saves the form into Config, pulls the edited bars,
 * stirrups, offsets and hooks back from the preview, and redraws it. Generate saves Config and
 * closes with DialogResult true, so the caller reads the result from Config.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Helpers;
using static RalnoVan.Localization.Lang;
using RalnoVan.Models;
using RalnoVan.UI.Controls;
using System.Linq;

namespace RalnoVan.UI.Views
{
    public partial class LColumnRebarWindow : Window
    {
        public LColumnRebarConfig Config { get; }
        public Evvilin.Structural.ElementoEstructural? Elemento { get; set; }
        /// <summary>
        /// True while EnLote runs a batch of changes; RefreshPreview returns early so the preview
        /// is redrawn once, after the batch.
        /// </summary>
        private bool _enLote;
        /// <summary>
        /// Null until EnablePreview runs; every preview step checks it.
        /// </summary>
        private ColumnPreviewHost? _preview;
        /// <summary>
        /// Null when the preview source is not a ColumnaL; bar positions then reach the preview as
        /// null.
        /// </summary>
        private Emisores.EmisorColumna? _source;

        /// <summary>
        /// Bar count left by the last drag in the section view; -1 until a drag happens.
        /// RefreshPreview keeps manual positions only while NumberOfBars still equals this count.
        /// </summary>
        private int _barrasAlArrastrar = -1;

        public LColumnRebarWindow(
            LColumnRebarConfig config,
            List<string> barTypes,
            List<string> partitions)
        {
            // Named controls exist only after InitializeComponent, so localization and loading
            // must come after it.
            InitializeComponent();
            Config = config;
            ApplyLocalization();

            CmbPartition.ItemsSource = partitions;
            if (partitions.Count > 0) CmbPartition.SelectedIndex = 0;

            // Both combos get the same list. Items are set before LoadConfig so
            // ComboDefaults.Elegir can choose among them, with "5/8" and "3/8" as its fallbacks.
            CmbMainBarType.ItemsSource = barTypes;
            CmbStirrupType.ItemsSource = barTypes;

            LoadConfig();
            ConectarPresets();
        }

        private void ApplyLocalization()
        {
            Title = Get("LColRebar_Title");
            LblPartition.Text = Get("ColRebar_Partition");
            LblCover.Text = Get("ColRebar_Cover");
            LblGeomTitle.Text = Get("LColRebar_Geometry");
            LblFAWidth.Text = Get("LColRebar_FAWidth");
            LblFADepth.Text = Get("LColRebar_FADepth");
            LblFBWidth.Text = Get("LColRebar_FBWidth");
            LblFBDepth.Text = Get("LColRebar_FBDepth");
            TabMainBars.Header = Get("ColRebar_TabMainBars");
            LblMainBarType.Text = Get("ColRebar_BarType");
            LblNumBars.Text = Get("ColRebar_NumBars");
            TabStirrups.Header = Get("ColRebar_TabStirrups");
            LblStirrupType.Text = Get("ColRebar_BarType");
            LblStirrupSpacing.Text = Get("Stirrup_Spacing");
            ChkBothSides.Content = Get("Stirrup_BothSides");
            ChkAutoTrim.Content = Get("Column_AutoTrimToBeams");
            ChkAutoTrim.ToolTip = Get("Column_AutoTrimTip");
            TabEnding.Header = Get("ColRebar_TabEnding");
            ChkTopColumn.Content = Get("ColRebar_IsTopColumn");
            BtnGenerate.Content = Get("Btn_Generate");
            BtnCancel.Content = Get("Btn_Cancel");
        }

        private void LoadConfig()
        {
            TxtCover.Text = Config.Cover.ToString();
            TxtFAWidth.Text = Config.FlangeAWidth.ToString();
            TxtFADepth.Text = Config.FlangeADepth.ToString();
            TxtFBWidth.Text = Config.FlangeBWidth.ToString();
            TxtFBDepth.Text = Config.FlangeBDepth.ToString();
            ComboDefaults.Elegir(CmbMainBarType, Config.MainBarType, "5/8");
            TxtNumBars.Text = Config.NumberOfBars.ToString();
            ComboDefaults.Elegir(CmbStirrupType, Config.StirrupBarType, "3/8");
            TxtStirrupSpacing.Text = Config.StirrupSpacing;
            ChkBothSides.IsChecked = Config.StirrupBothSides;
            ChkAutoTrim.IsChecked = Config.AutoTrimToBeams;
            ChkWireTies.IsChecked = Config.PlaceWireTies;
            ChkTopColumn.IsChecked = Config.IsTopColumn;
            ChkStartHook.IsChecked = Config.UseStartHook;
            // Invariant culture keeps the decimal point, which ParseHook reads back.
            TxtStartHook.Text = Config.StartHookMm
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            ChkStack.IsChecked = Config.StackContinuous;
        }

        private void SaveConfig()
        {
            // ParseDouble uses the current culture. Text that does not parse falls back to the
            // literal shown, so an empty cover box saves 30.
            Config.Cover = ParseDouble(TxtCover.Text, 30d);
            Config.FlangeAWidth = ParseDouble(TxtFAWidth.Text, 600d);
            Config.FlangeADepth = ParseDouble(TxtFADepth.Text, 300d);
            Config.FlangeBWidth = ParseDouble(TxtFBWidth.Text, 300d);
            Config.FlangeBDepth = ParseDouble(TxtFBDepth.Text, 300d);
            Config.MainBarType = CmbMainBarType.SelectedItem?.ToString() ?? "";
            Config.NumberOfBars = ParseInt(TxtNumBars.Text, 8);
            Config.StirrupBarType = CmbStirrupType.SelectedItem?.ToString() ?? "";
            // The pattern default applies only when Text is null; an empty box saves an empty
            // string.
            Config.StirrupSpacing = TxtStirrupSpacing.Text?.Trim()
                ?? "4@0.05, 3@0.10, 2@0.15, R@0.20";
            Config.StirrupBothSides = ChkBothSides.IsChecked == true;
            Config.AutoTrimToBeams = ChkAutoTrim.IsChecked == true;
            Config.PlaceWireTies = ChkWireTies.IsChecked == true;
            Config.IsTopColumn = ChkTopColumn.IsChecked == true;
            Config.UseStartHook = ChkStartHook.IsChecked == true;
            // An unchecked hook always saves 0. A checked hook with bad text also saves 0, which
            // RefreshPreview treats as automatic length.
            Config.StartHookMm = Config.UseStartHook ? ParseHook(TxtStartHook.Text) : 0d;
            Config.StackContinuous = ChkStack.IsChecked == true;
        }

        // ── Presets ──────────────────────────────────────────────────────
        private void ConectarPresets()
        {
            // Leer saves the form first so the preset captures what is on screen.
            Presets.Conectar(new ConexionPresets
            {
                Ventana = this,
                Tipo = typeof(LColumnRebarConfig),
                Leer = () => { SaveConfig(); return Config; },
                Aplicar = c =>
                {
                    // Copies into the existing Config rather than replacing it, so the public
                    // Config and the preview links made in EnablePreview keep pointing at the same
                    // object.
                    Helpers.CopiaDeConfig.Copiar(Config, c);
                    LoadConfig();
                    // Preview state such as per-bar types, removed stirrups and bar offsets is not
                    // held in the form fields, so it is restored from Config separately. Bar types
                    // are matched against the main bar combo's item strings.
                    _preview?.Restaurar(Config.CustomStirrups, Config.RemovedStirrupZ,
                                        Config.BarTypePerBar,
                                        CmbMainBarType.Items.Cast<object>()
                                            .Select(o => o?.ToString() ?? "").ToList(),
                                        Config.BarBottomOffsetFt, Config.BarTopOffsetFt,
                                        Config.AutoPerimeterStirrup);
                },
                Nueva = () => new LColumnRebarConfig(),
                Nombre = () =>
                {
                    var e = Elemento?.Nombre;
                    // The preset name is the element name, or the partition combo text when the
                    // element is null or has no name.
                    return string.IsNullOrEmpty(e) ? CmbPartition.Text : e!;
                },
                Campos = new Control[]
                {
                    CmbPartition, TxtCover, TxtFAWidth, TxtFADepth, TxtFBWidth,
                    TxtFBDepth, CmbMainBarType, TxtNumBars, CmbStirrupType,
                    TxtStirrupSpacing, ChkBothSides, ChkAutoTrim, ChkWireTies,
                    ChkStartHook, TxtStartHook, ChkStack, ChkTopColumn
                },
                Sugerir = Sugerencia,
                Lote = EnLote
            });
        }

        /// <summary>Aplica un cambio en lote y actualiza la vista una sola vez.</summary>
        private void EnLote(Action cambios)
        {
            // Saves the previous flag so nested batches work: an inner call restores true, its
            // RefreshPreview returns early, and only the outermost call redraws.
            bool antes = _enLote;
            _enLote = true;
            try { cambios(); }
            finally { _enLote = antes; }

            RefreshPreview();
        }

        private IDictionary<Control, Sugerido>? Sugerencia()
        {
            // Suggestions need a structural element; with none, the presets bar gets null.
            if (Elemento == null) return null;

            // Each size is read from its box, or from Config when the text does not parse or is
            // zero or negative.
            double aPatin = Medida(TxtFAWidth, Config.FlangeAWidth);
            double cPatin = Medida(TxtFADepth, Config.FlangeADepth);
            double bPatin = Medida(TxtFBWidth, Config.FlangeBWidth);
            double dPatin = Medida(TxtFBDepth, Config.FlangeBDepth);

            // Writes a bounding size and gross area of the L onto Elemento before asking
            // GestorDTs. Example: A 600×300 and B 300×300 give width min(300,300)=300, height
            // max(600,300+300)=600, area 600·300+300·300=270000 mm².
            Elemento.AnchoMm = Math.Min(cPatin, bPatin);
            Elemento.AltoMm = Math.Max(aPatin, cPatin + dPatin);
            Elemento.AreaBrutaMm2 = aPatin * cPatin + bPatin * dPatin;
            Elemento.BarrasMinimas = 6;

            var sugerido = MotorSugerencias.Columna(Elemento);
            // Maps each suggested value onto its control; the map is returned to the presets bar.
            return new MapaSugerencia()
                .Tipo(CmbPartition)
                .Recubrimiento(TxtCover, sugerido.RecubrimientoMm,
                               TipoElemento.Columna, Elemento)
                .Columna(sugerido, CmbMainBarType, TxtNumBars, CmbStirrupType,
                         TxtStirrupSpacing, ChkBothSides, ChkStartHook, TxtStartHook)
                .Resultado;
        }

        private static double Medida(TextBox campo, double respaldo)
            => double.TryParse(campo.Text, out double v) && v > 0 ? v : respaldo;

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            // Stops when the presets bar refuses to generate. The dialog then stays open and
            // Config is unchanged.
            if (!Presets.ListoParaGenerar()) return;
            // Saves again because RefreshPreview may have zeroed NumberOfBars and StirrupSpacing
            // while Presets.HayVacios was true.
            SaveConfig();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private static double ParseDouble(string text, double fallback)
            => double.TryParse(text, out var v) ? v : fallback;

        private static int ParseInt(string text, int fallback)
            => int.TryParse(text, out var v) ? v : fallback;

        // ══════════════════ VISTA PREVIA ═════════════════════════════════
        public void EnablePreview(IColumnSource source,
                                  Autodesk.Revit.DB.Element column,
                                  List<Autodesk.Revit.DB.Element>? stack = null)
        {
            // The cast yields null for any source that is not an L column.
            _source = source as Emisores.EmisorColumna;

            _preview = new ColumnPreviewHost(this, PanelSection, PanelElevation,
                                             ColPreview, RowSection, BtnVisualize);
            _preview.Attach(source, column, stack);

            // Lap settings are linked before the fields are wired. The lambda reads
            // StackContinuous from Config on each call, so it sees later saves.
            _preview.ConectarTraslapes(Config, RefreshPreview,
                                       () => Config.StackContinuous);
            _preview.SetAutoPerimeter(Config.AutoPerimeterStirrup);

            // Field edits refresh the preview only from here on; without a preview they do
            // nothing.
            CablearCampos();

            _preview.SetBarOffsets(Config.BarBottomOffsetFt, Config.BarTopOffsetFt);
            _preview.WriteRemovedStirrups(Config.RemovedStirrupZ);

            // Elevation edits only save removed stirrups and bar offsets into Config; they do not
            // redraw.
            PanelElevation.StirrupsChanged += (_, _) => GuardarAlzado();
            PanelElevation.BarsStretched += (_, _) => GuardarAlzado();

            // Writing the pattern into the spacing box fires TextChanged, which refreshes the
            // preview through CablearCampos.
            PanelElevation.Canvas.StirrupPatternChanged +=
                (_, patron) => TxtStirrupSpacing.Text = patron;
            _preview.WriteBarTypes(Config.BarTypePerBar,
                CmbMainBarType.Items.Cast<object>()
                    .Select(o => o?.ToString() ?? "").ToList());

            PanelSection.BarTypesChanged += (_, _) => RefreshPreview();
            PanelSection.SelectionChanged += (_, _) =>
            {
                _preview?.MarcarSeleccion();
            };

            Ties.Attach(PanelSection);
            Ties.Changed += (_, _) => RefreshPreview();
            Ties.Visibility = Visibility.Visible;

            PanelSection.BarsMoved += (_, _) => GuardarArrastre();
            PanelSection.HooksChanged += (_, _) => GuardarGanchos();
            PanelSection.EstribosCambiados += (_, _) => RefreshPreview();

            BtnVisualize.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Every input field triggers a full RefreshPreview; check boxes need both Checked and
        /// Unchecked.
        /// </summary>
        private void CablearCampos()
        {
            CmbPartition.SelectionChanged += (_, _) => RefreshPreview();
            TxtCover.TextChanged += (_, _) => RefreshPreview();
            TxtFAWidth.TextChanged += (_, _) => RefreshPreview();
            TxtFADepth.TextChanged += (_, _) => RefreshPreview();
            TxtFBWidth.TextChanged += (_, _) => RefreshPreview();
            TxtFBDepth.TextChanged += (_, _) => RefreshPreview();
            CmbMainBarType.SelectionChanged += (_, _) => RefreshPreview();
            TxtNumBars.TextChanged += (_, _) => RefreshPreview();
            CmbStirrupType.SelectionChanged += (_, _) => RefreshPreview();
            TxtStirrupSpacing.TextChanged += (_, _) => RefreshPreview();
            ChkBothSides.Checked += (_, _) => RefreshPreview();
            ChkBothSides.Unchecked += (_, _) => RefreshPreview();
            ChkAutoTrim.Checked += (_, _) => RefreshPreview();
            ChkAutoTrim.Unchecked += (_, _) => RefreshPreview();
            ChkWireTies.Checked += (_, _) => RefreshPreview();
            ChkWireTies.Unchecked += (_, _) => RefreshPreview();
            ChkStartHook.Checked += (_, _) => RefreshPreview();
            ChkStartHook.Unchecked += (_, _) => RefreshPreview();
            TxtStartHook.TextChanged += (_, _) => RefreshPreview();
            ChkStack.Checked += (_, _) => RefreshPreview();
            ChkStack.Unchecked += (_, _) => RefreshPreview();
            ChkTopColumn.Checked += (_, _) => RefreshPreview();
            ChkTopColumn.Unchecked += (_, _) => RefreshPreview();
        }

        private void BtnVisualize_Click(object sender, RoutedEventArgs e)
        {
            // Without a preview the button has nothing to toggle, so it hides itself.
            if (_preview == null)
            {
                BtnVisualize.Visibility = Visibility.Collapsed;
                return;
            }
            _preview.Toggle();
            // Refresh after toggling because RefreshPreview does nothing while the preview is
            // collapsed.
            RefreshPreview();
        }

        private void GuardarGanchos()
        {
            var dirs = _preview?.Section.Canvas.HookDirs;
            if (dirs == null) return;
            // Hook directions are kept as parallel X and Y lists, one entry per bar in canvas
            // order.
            Config.HookDirX = dirs.Select(d => d.X).ToList();
            Config.HookDirY = dirs.Select(d => d.Y).ToList();
            RefreshPreview();
        }

        private void GuardarArrastre()
        {
            var centros = PanelSection.Canvas.Bars;
            // Positions are stored relative to the centre of the bars' bounding box. Example:
            // centre (0.5, 0.5) and a bar at (0.2, 0.8) store (-0.3, 0.3).
            var c = Helpers.ColumnPlacer.PlantaColumnas.Centroide(PanelSection.Canvas.BarBounds);

            Config.ManualBarX = centros.Select(b => b.X - c.X).ToList();
            Config.ManualBarY = centros.Select(b => b.Y - c.Y).ToList();

            Config.NumberOfBars = centros.Count;
            // Recording the count here lets the refresh below keep these manual positions.
            _barrasAlArrastrar = centros.Count;
            // Setting the text fires TextChanged, which refreshes the preview again with the same
            // count.
            TxtNumBars.Text = centros.Count
                .ToString(System.Globalization.CultureInfo.InvariantCulture);

            RefreshPreview();
        }

        private void GuardarAlzado()
        {
            if (_preview == null) return;
            Config.RemovedStirrupZ = _preview.ReadRemovedStirrups();
            Config.BarBottomOffsetFt = _preview.BarBottomOffsetFt;
            Config.BarTopOffsetFt = _preview.BarTopOffsetFt;
        }

        private void RefreshPreview()
        {
            // Skips during batches, without a preview, or while the preview is collapsed.
            if (_enLote || _preview == null || !_preview.Expanded) return;

            try
            {
                SaveConfig();

                // A bar count that differs from the last drag discards manual positions and hook
                // directions. Example: a drag leaves 8 bars and the user types 10, so all four
                // lists are cleared. Manual positions that came from a preset with no drag yet are
                // cleared on the first refresh, since the count is never -1.
                if (Config.ManualBarX.Count > 0 && Config.NumberOfBars != _barrasAlArrastrar)
                {
                    Config.ManualBarX.Clear();
                    Config.ManualBarY.Clear();
                    Config.HookDirX.Clear();
                    Config.HookDirY.Clear();
                }

                Config.CustomStirrups = _preview.ReadCustomStirrups();
                Config.RemovedStirrupZ = _preview.ReadRemovedStirrups();
                Config.BarTypePerBar = _preview.ReadBarTypes();
                Config.BarBottomOffsetFt = _preview.BarBottomOffsetFt;
                Config.BarTopOffsetFt = _preview.BarTopOffsetFt;
                Config.AutoPerimeterStirrup = _preview.AutoPerimeter;
                // Null when _source is null.
                var posiciones = _source?.PosicionarBarras(_preview.Section.Canvas.Bars,
                    Config.HookDirX, Config.HookDirY, _preview.Section.FootingCenter);

                // Hook length passed to the preview: 0 when unchecked, the millimetres converted
                // to feet when positive (150 mm is about 0.492 ft), and -1 when checked with 0,
                // which asks the preview for an automatic length.
                double hookFt = !Config.UseStartHook ? 0d
                              : Config.StartHookMm > 0d ? Config.StartHookMm * 0.0032808398950131233
                              : -1d;

                if (Presets.HayVacios)
                {
                    // These zeroed values stay in Config until the next SaveConfig; Generate saves
                    // again first.
                    Config.NumberOfBars = 0;
                    Config.StirrupSpacing = "";
                }
                _preview.Refresh(Config.Cover, posiciones, hookFt);

                PanelElevation.Canvas.StirrupPattern = Config.StirrupSpacing;
                PanelElevation.Canvas.StirrupBothSides = Config.StirrupBothSides;

                // Se espeja el valor automatico en la caja para que el usuario lo vea
                if (Config.UseStartHook && Config.StartHookMm <= 0d && _preview.HookLengthFt > 0d)
                {
                    // Feet to millimetres, rounded: 0.5 ft gives 152.4, stored as 152. Writing the
                    // box triggers another refresh, which then takes the positive branch.
                    Config.StartHookMm = Math.Round(_preview.HookLengthFt * 304.8);
                    TxtStartHook.Text = Config.StartHookMm
                        .ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged so a preview failure does not escape the event handler that
                // called it.
                Log.Warn($"LColumnRebarWindow.RefreshPreview: {ex.Message}");
            }
        }

        /// <summary>
        /// Accepts a comma or a point as decimal separator, so "12,5" reads as 12.5. Values are
        /// clamped to 0–2000 mm, and text that does not parse gives 0.
        /// </summary>
        private static double ParseHook(string? s)
            => double.TryParse((s ?? "").Trim().Replace(',', '.'),
                   System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out double v)
               ? Math.Max(0, Math.Min(v, 2000)) : 0d;
    }
}
