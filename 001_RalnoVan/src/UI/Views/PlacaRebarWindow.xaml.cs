/*
 * A dialog that edits a PlacaRebarConfig in place. The constructor fills the combos and calls
 * LoadConfig, which copies Config into the controls; SaveConfig copies them back. EnablePreview is
 * optional: it creates a ColumnPreviewHost and connects the canvas and field events so that each
 * edit runs RefreshPreview, which saves the controls, drops manual data that no longer fits and
 * redraws. In manual mode, segments move between the canvas spans (feet) and Config.Segmentos
 * (mm). Presets read and apply Config through ConexionPresets, and EnLote batches their changes.
 * Generate saves once more and closes with DialogResult true.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Helpers;
using RalnoVan.Models;
using RalnoVan.UI.Controls;

namespace RalnoVan.UI.Views
{
    public partial class PlacaRebarWindow : Window
    {
        /// <summary>
        /// The caller's own instance: SaveConfig, RefreshPreview and applied presets write straight
        /// into it, so the caller reads the result from this object after the dialog closes.
        /// </summary>
        public PlacaRebarConfig        Config   { get; }
        /// <summary>
        /// Stays null unless the caller sets it; then Sugerencia returns null and preset naming
        /// falls back to the partition text.
        /// </summary>
        public Evvilin.Structural.ElementoEstructural?              Elemento { get; set; }
        /// <summary>
        /// Null until EnablePreview runs; every handler that needs the canvas returns early on
        /// null, so the window also works as a plain form.
        /// </summary>
        private ColumnPreviewHost?     _preview;
        /// <summary>
        /// Used only in RefreshPreview to orient the hooks; while it is null no orientation is
        /// passed to the preview.
        /// </summary>
        private PlacaRebarEngine?    _source;

        /// <summary>
        /// The same list feeds the three bar combos and is handed to the preview for per-bar types.
        /// </summary>
        private readonly List<string> _barTypes;

        /// <summary>Cantidad de barras del último arrastre; si cambia, se olvidan las posiciones a mano.</summary>
        private int _barrasAlArrastrar = -1;

        /// <summary>True while LoadConfig copies Config into the controls.</summary>
        private bool _cargando;

        /// <summary>
        /// With an empty barTypes list and no stored main bar, MainBarType stays blank and the
        /// combos are empty.
        /// </summary>
        public PlacaRebarWindow(PlacaRebarConfig config, List<string> barTypes, List<string> partitions)
        {
            Config = config;
            InitializeComponent();
            WindowConfigService.Attach(this);

            _barTypes = barTypes;
            if (string.IsNullOrWhiteSpace(Config.MainBarType) && barTypes.Count > 0)
                Config.MainBarType = barTypes[0];

            // Items are set before LoadConfig so the stored names have entries to match.
            CmbMainBar.ItemsSource    = barTypes;
            CmbStirrupType.ItemsSource = barTypes;
            CmbWebBar.ItemsSource     = barTypes;
            CmbPartition.ItemsSource  = partitions;
            ConectarPresets();
            LoadConfig();
        }

        /// <summary>
        /// Numbers are written with the invariant culture so ParseD reads them back unchanged.
        /// </summary>
        private void LoadConfig()
        {
            TxtCover.Text          = Config.Cover.ToString(CultureInfo.InvariantCulture);
            TxtStirrupSpacing.Text = Config.StirrupSpacing;
            TxtWebSpacing.Text     = Config.WebSpacingMm.ToString(CultureInfo.InvariantCulture);
            TxtFoundationCover.Text = Config.FoundationCoverMm.ToString(CultureInfo.InvariantCulture);
            TxtStartHook.Text      = Config.StartHookMm.ToString(CultureInfo.InvariantCulture);

            ComboDefaults.Elegir(CmbMainBar,      Config.MainBarType,   "5/8");
            ComboDefaults.Elegir(CmbStirrupType,  Config.StirrupBarType, "3/8");
            ComboDefaults.Elegir(CmbWebBar,       Config.WebBarType,    "5/8");
            ComboDefaults.Elegir(CmbPartition,    Config.Partition,     "");
            _cargando = true;
            ChkManual        .IsChecked = Config.ManualSegments;
            _cargando = false;
            ChkBothSides     .IsChecked = Config.StirrupBothSides;
            ChkWireTies      .IsChecked = Config.PlaceWireTies;
            ChkStartHook     .IsChecked = Config.UseStartHook;
            ChkTwoCurtains   .IsChecked = Config.WebTwoCurtains;
            ChkTrimBeams     .IsChecked = Config.AutoTrimToBeams;
            ChkFoundation    .IsChecked = Config.ExtendToFoundation;
            ChkLinked        .IsChecked = Config.IncludeLinkedModels;
            // Clamped to 0..2, the three CmbPata items; an out-of-range stored value such as 5
            // shows as the last item.
            CmbPata          .SelectedIndex = Math.Max(0, Math.Min(2, Config.PataModo));

            // Runs after the checkboxes are set so the panels match the loaded manual state.
            ActualizarPaneles();
        }

        /// <summary>
        /// Blank or unreadable fields fall back to fixed defaults: cover 40, web spacing 200,
        /// foundation cover 50, hook length 0, and a default stirrup pattern when its box is blank.
        /// </summary>
        private void SaveConfig()
        {
            Config.Cover = ParseD(TxtCover.Text, 40.0);
            Config.StirrupSpacing = string.IsNullOrWhiteSpace(TxtStirrupSpacing.Text)
                ? "4@0.05, 3@0.10, 2@0.15, R@0.20" : TxtStirrupSpacing.Text.Trim();
            Config.WebSpacingMm   = ParseD(TxtWebSpacing.Text, 200.0);
            Config.FoundationCoverMm = ParseD(TxtFoundationCover.Text, 50.0);
            Config.StartHookMm       = ParseD(TxtStartHook.Text, 0.0);
            // With nothing selected, the main bar keeps its previous value, while the stirrup, web
            // and partition types become empty strings.
            Config.MainBarType    = CmbMainBar.SelectedItem as string ?? Config.MainBarType;
            Config.StirrupBarType = CmbStirrupType.SelectedItem as string ?? "";
            Config.WebBarType     = CmbWebBar.SelectedItem as string ?? "";
            Config.Partition      = CmbPartition.SelectedItem as string ?? "";
            Config.ManualSegments = ChkManual.IsChecked == true;
            // Always true in automatic mode; in manual mode only when the canvas web has bars, and
            // false when there is no preview.
            Config.WebEnabled     = !Config.ManualSegments
                || (_preview?.Section.Canvas.AlmaConBarras ?? false);
            Config.WebTwoCurtains = ChkTwoCurtains.IsChecked == true;
            Config.StirrupBothSides = ChkBothSides.IsChecked == true;
            Config.PlaceWireTies    = ChkWireTies.IsChecked == true;
            Config.AutoTrimToBeams   = ChkTrimBeams.IsChecked == true;
            Config.ExtendToFoundation = ChkFoundation.IsChecked == true;
            Config.UseStartHook     = ChkStartHook.IsChecked == true;
            // A SelectedIndex of -1 (nothing chosen) is stored as 0.
            Config.PataModo         = Math.Max(0, CmbPata.SelectedIndex);
            Config.IncludeLinkedModels = ChkLinked.IsChecked == true;
        }

        /// <summary>
        /// A comma becomes a dot, so "12,5" reads as 12.5 in any culture; null, blank or invalid
        /// text returns def, as does "1,234.5", which turns into "1.234.5".
        /// </summary>
        private static double ParseD(string? s, double def)
            => double.TryParse((s ?? "").Trim().Replace(',', '.'),
                 NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def;

        /// <summary>Arranca la vista en el cruce con el muro; el resto llega por <paramref name="stack"/>.</summary>
        public void EnablePreview(PlacaRebarEngine source, Autodesk.Revit.DB.Element muro,
            List<Autodesk.Revit.DB.Element>? stack = null)
        {
            // The preview is attached first; then stored offsets, removed and custom stirrups and
            // per-bar types are pushed into it before any event is connected.
            _source      = source;
            _preview     = new ColumnPreviewHost(this, PanelSection, PanelElevation,
                                                 ColPreview, RowSection, BtnVisualize);
            _preview.Attach(source, muro, stack);
            _preview.SetAutoPerimeter(Config.AutoPerimeterStirrup);
            _preview.SetBarOffsets(Config.BarBottomOffsetFt, Config.BarTopOffsetFt);
            _preview.WriteRemovedStirrups(Config.RemovedStirrupZ);
            _preview.WriteCustomStirrups(Config.CustomStirrups);
            _preview.WriteBarTypes(Config.BarTypePerBar, _barTypes);
            // Field handlers are added only here; without a preview, RefreshPreview would return
            // at once anyway.
            CablearCampos();

            PanelSection.BarTypesChanged += (_, _) => RefreshPreview();
            PanelSection.CutsChanged  += (_, _) => SegmentosDesdeCortes();
            // Turning the web on or off changes the set of bars, so drag positions, hooks and
            // per-bar types are forgotten.
            PanelSection.AlmaCambiada += (_, _) =>
            {
                OlvidarManual();
                ActualizarPaneles();
                RefreshPreview();
            };
            // The tuple carries the zone index, bar type and bar count for ArmarZona.
            PanelSection.ZonaConfigurada += (_, d) => ArmarZona(d.Item1, d.Item2, d.Item3);
            PanelSection.SelectionChanged += (_, _) =>
            {
                _preview?.MarcarSeleccion();
            };
            PanelSection.BarsMoved     += (_, _) => GuardarArrastre();
            PanelSection.HooksChanged  += (_, _) => GuardarGanchos();
            PanelSection.EstribosCambiados += (_, _) => RefreshPreview();
            // Elevation edits are only stored in Config; they do not trigger a redraw.
            PanelElevation.StirrupsChanged += (_, _) => GuardarAlzado();
            PanelElevation.BarsStretched   += (_, _) => GuardarAlzado();
            // The pattern edited in the elevation goes into the text box, whose TextChanged runs
            // RefreshPreview.
            PanelElevation.Canvas.StirrupPatternChanged += (_, patron) => TxtStirrupSpacing.Text = patron;

            Ties.Attach(PanelSection);
            Ties.Changed += (_, _) => RefreshPreview();

            // Copies the stored segments onto the canvas now that the preview exists.
            TramosDesdeSegmentos();
            // Visualize is shown only once a preview is available.
            BtnVisualize.Visibility = System.Windows.Visibility.Visible;
        }

        private void CablearCampos()
        {
            TxtCover.TextChanged         += (_, _) => RefreshPreview();
            TxtStirrupSpacing.TextChanged += (_, _) => RefreshPreview();
            TxtWebSpacing.TextChanged    += (_, _) => RefreshPreview();
            TxtFoundationCover.TextChanged += (_, _) => RefreshPreview();
            TxtStartHook.TextChanged     += (_, _) => RefreshPreview();
            CmbMainBar.SelectionChanged  += (_, _) => RefreshPreview();
            CmbStirrupType.SelectionChanged += (_, _) => RefreshPreview();
            CmbWebBar.SelectionChanged   += (_, _) => RefreshPreview();
            CmbPartition.SelectionChanged += (_, _) => RefreshPreview();
            // A new hook mode discards per-bar hook directions so the mode applies to every bar.
            CmbPata.SelectionChanged     += (_, _) =>
            {
                Config.HookDirX.Clear();
                Config.HookDirY.Clear();
                RefreshPreview();
            };
            // ChkManual is left out because its own handler already refreshes.
            foreach (var c in new[] {ChkBothSides, ChkWireTies, ChkStartHook, ChkTwoCurtains,
                                     ChkTrimBeams, ChkFoundation, ChkLinked})
            {
                c.Checked   += (_, _) => RefreshPreview();
                c.Unchecked += (_, _) => RefreshPreview();
            }
        }

        /// <summary>
        /// Turning manual mode on starts from a blank state in both Config and the canvas, except
        /// while LoadConfig sets the box from Config; turning it off keeps the data and only
        /// updates the panels and the preview.
        /// </summary>
        private void ChkManual_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (ChkManual.IsChecked == true && !_cargando)
            {
                Config.Segmentos.Clear();
                Config.ZonasConBarras.Clear();
                BtnPaso1.IsChecked = BtnPaso2.IsChecked = BtnPaso3.IsChecked = false;
                Config.ManualBarX.Clear();
                Config.ManualBarY.Clear();
                Config.HookDirX.Clear();
                Config.HookDirY.Clear();
                Config.BarTypePerBar.Clear();
                _barrasAlArrastrar = -1;

                if (_preview != null)
                {
                    _preview.Tramos.Clear();
                    _preview.Section.Canvas.ZonasConBarras.Clear();
                    _preview.Section.Canvas.AlmaConBarras = false;
                    _preview.WriteBarTypes(new List<string>(), _barTypes);
                }
            }
            ActualizarPaneles();
            RefreshPreview();
        }

        private void ActualizarPaneles()
        {
            // The web panel is hidden only in manual mode while step 3 is off and the canvas web
            // has no bars; for example, manual with the web marked stays visible.
            bool manual = ChkManual.IsChecked == true;
            PanelAlma.Visibility = manual && BtnPaso3.IsChecked != true
                                   && !(_preview?.Section.Canvas.AlmaConBarras ?? false)
                ? Visibility.Collapsed : Visibility.Visible;
            PanelSegmentos.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The same clearing as entering manual mode, but the mode stays on and the step buttons
        /// keep their state.
        /// </summary>
        private void BtnQuitarTramos_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_preview == null) return;
            _preview.Tramos.Clear();
            _preview.Section.Canvas.ZonasConBarras.Clear();
            _preview.Section.Canvas.AlmaConBarras = false;
            Config.Segmentos.Clear();
            Config.ZonasConBarras.Clear();
            OlvidarManual();
            ActualizarPaneles();
            RefreshPreview();
        }

        /// <summary>Olvida las posiciones, ganchos y tipos de barra puestos a mano.</summary>
        private void OlvidarManual()
        {
            // Only the X and hook-X lists and the per-bar types are checked; the Y lists are
            // cleared together with them, so they are treated as a pair.
            if (Config.ManualBarX.Count == 0 && Config.HookDirX.Count == 0
                && Config.BarTypePerBar.Count == 0) return;
            Config.ManualBarX.Clear();
            Config.ManualBarY.Clear();
            Config.HookDirX.Clear();
            Config.HookDirY.Clear();
            Config.BarTypePerBar.Clear();
            // Reset so the next drag sets a fresh count for RefreshPreview to compare against.
            _barrasAlArrastrar = -1;
            _preview?.WriteBarTypes(new List<string>(), _barTypes);
        }

        private void Paso_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_preview == null) return;
            // The Tag picks the step, and the three buttons act as a radio group; clicking the
            // active one leaves it checked, because its tag sets it on again.
            string? modo = (sender as System.Windows.Controls.Primitives.ToggleButton)?.Tag as string;
            BtnPaso1.IsChecked = modo == "1";
            BtnPaso2.IsChecked = modo == "2";
            BtnPaso3.IsChecked = modo == "3";
            var cs = _preview.Section;
            cs.Modo = modo switch
            {
                "1" => IrregularSectionCanvas.ModoLienzo.Limite,
                "2" => IrregularSectionCanvas.ModoLienzo.Nucleo,
                "3" => IrregularSectionCanvas.ModoLienzo.Alma,
                _   => IrregularSectionCanvas.ModoLienzo.Nada,
            };
            ActualizarPaneles();
            // The first step click on a collapsed preview opens it and draws it.
            if (!_preview.Expanded) { _preview.Toggle(); RefreshPreview(); }
        }

        private void ArmarZona(int zona, string barra, int cantidad)
        {
            // Zone indexes outside the current segments are ignored.
            if (_preview == null || zona < 0 || zona >= Config.Segmentos.Count) return;
            PlacaSegmento s = Config.Segmentos[zona];
            s.BarType  = barra;
            s.BarCount = cantidad;
            Config.ZonasConBarras.Clear();
            // Config's zone list is replaced by a copy of the canvas list, keeping the two in
            // sync.
            Config.ZonasConBarras.AddRange(_preview.Section.Canvas.ZonasConBarras);
            OlvidarManual();
            RefreshPreview();
        }

        /// <summary>Tramos del lienzo (pies) → segmentos (mm), conservando cantidad y tipo por posición.</summary>
        private void SegmentosDesdeCortes()
        {
            if (_preview == null) return;
            var viejos = Config.Segmentos;
            Config.Segmentos = new List<PlacaSegmento>();
            foreach (var (desde, hasta) in _preview.Tramos)
            {
                // Feet times 304.8 gives mm, and span direction does not matter: (1.5, 0.5) ft
                // gives DesdeMm 152 and LargoMm 305 after rounding.
                double d = Math.Min(desde, hasta) * 304.8;
                double l = Math.Abs(hasta - desde) * 304.8;
                // Spans of 1 mm or less are dropped; later spans then take their index, and with
                // it the inherited count and type.
                if (l <= 1) continue;
                int    i = Config.Segmentos.Count;
                // Count and type are inherited by position from the old list; new positions get 4
                // bars of the main type.
                Config.Segmentos.Add(new PlacaSegmento
                {
                    DesdeMm  = Math.Round(d), LargoMm = Math.Round(l),
                    BarCount = i < viejos.Count ? viejos[i].BarCount : 4,
                    BarType  = i < viejos.Count ? viejos[i].BarType  : Config.MainBarType,
                });
            }
            // Zones that point past the new segment count are removed.
            Config.ZonasConBarras.RemoveAll(z => z < 0 || z >= Config.Segmentos.Count);
            OlvidarManual();
            RefreshPreview();
        }

        /// <summary>Segmentos (mm) → tramos del lienzo (pies).</summary>
        private void TramosDesdeSegmentos()
        {
            if (_preview == null) return;
            // The reverse conversion without rounding, so 152 mm becomes about 0.4987 ft.
            const double mmAFt = 1.0 / 304.8;
            var cs = _preview.Section.Canvas;
            _preview.Tramos.Clear();
            cs.ZonasConBarras.Clear();
            foreach (var s in Config.Segmentos)
            {
                double d = s.DesdeMm * mmAFt;
                _preview.Tramos.Add((d, d + s.LargoMm * mmAFt));
            }
            // Canvas zones and the web flag are rebuilt from Config, then the canvas is redrawn.
            foreach (int z in Config.ZonasConBarras) cs.ZonasConBarras.Add(z);
            cs.AlmaConBarras = Config.WebEnabled;
            cs.InvalidateVisual();
        }

        /// <summary>Al dejar la primera pestaña se apagan los pasos y el lienzo sale de sus modos.</summary>
        private void Pestanas_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectionChanged also bubbles up from the combos inside the tabs; only the
            // TabControl's own changes count.
            if (!ReferenceEquals(e.OriginalSource, Pestanas)) return;
            if (_preview == null || Pestanas.SelectedIndex == 0) return;
            BtnPaso1.IsChecked = BtnPaso2.IsChecked = BtnPaso3.IsChecked = false;
            _preview.Section.SalirDeModos();
        }

        /// <summary>Guarda las barras arrastradas, relativas al centro de su contorno.</summary>
        private void GuardarArrastre()
        {
            var barras = PanelSection.Canvas.Bars;
            // Offsets are stored from the center of the bars' bounds, not in absolute canvas
            // coordinates.
            var c = Helpers.ColumnPlacer.PlantaColumnas.Centroide(PanelSection.Canvas.BarBounds);
            Config.ManualBarX = barras.Select(b => b.X - c.X).ToList();
            Config.ManualBarY = barras.Select(b => b.Y - c.Y).ToList();
            Config.NumberOfBars = barras.Count;
            // The drag's bar count is kept so RefreshPreview can tell when the count later
            // changes.
            _barrasAlArrastrar = barras.Count;
            RefreshPreview();
        }

        /// <summary>Guarda la dirección de los ganchos y toma del lienzo el largo de la pata.</summary>
        private void GuardarGanchos()
        {
            Config.HookDirX = PanelSection.Canvas.HookDirs.Select(d => d.X).ToList();
            Config.HookDirY = PanelSection.Canvas.HookDirs.Select(d => d.Y).ToList();
            // The canvas length is in feet; this converts it to mm.
            double pie = PanelSection.Canvas.HookLengthFt * 304.8;
            // A new value is adopted only when it is over 1 mm and differs from the stored one by
            // more than 1 mm: 249.9 against a stored 250 is ignored.
            if (pie > 1 && Math.Abs(pie - Config.StartHookMm) > 1)
            {
                Config.StartHookMm = Math.Round(pie);
                TxtStartHook.Text  = Config.StartHookMm.ToString(CultureInfo.InvariantCulture);
            }
            RefreshPreview();
        }

        private void GuardarAlzado()
        {
            // Stores the elevation's state only; no redraw follows.
            if (_preview == null) return;
            Config.RemovedStirrupZ = _preview.ReadRemovedStirrups();
            Config.BarBottomOffsetFt = _preview.BarBottomOffsetFt;
            Config.BarTopOffsetFt    = _preview.BarTopOffsetFt;
        }

        private void BtnVisualize_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_preview == null) return;
            _preview.Toggle();
            RefreshPreview();
        }

        private void RefreshPreview()
        {
            // Skipped while a batch is running, without a preview, or while the preview is
            // collapsed; any exception is only logged as a warning.
            if (_enLote || _preview == null || !_preview.Expanded) return;
            try
            {
                // Config must match the controls before anything below reads it.
                SaveConfig();
                // Cambió la cantidad: las de antes no cierran y sobran — se olvidan.
                if (Config.ManualBarX.Count > 0 && Config.NumberOfBars != _barrasAlArrastrar)
                {
                    Config.ManualBarX.Clear();
                    Config.ManualBarY.Clear();
                    Config.HookDirX.Clear();
                    Config.HookDirY.Clear();
                }
                // Preview state is read back into Config on every pass, so presets and generation
                // see the canvas edits.
                Config.CustomStirrups    = _preview.ReadCustomStirrups();
                Config.AutoPerimeterStirrup = _preview.AutoPerimeter;
                Config.RemovedStirrupZ   = _preview.ReadRemovedStirrups();
                Config.BarTypePerBar     = _preview.ReadBarTypes();
                // Null when there is no source.
                var doblados = _source?.OrientarPatas(
                    PanelSection.Canvas.Bars, Config.HookDirX, Config.HookDirY, PanelSection.FootingCenter);
                // 0 means no hook, a positive value is converted to feet (300 mm gives about 0.984
                // ft), and -1 asks for an automatic length.
                double gancho = !Config.UseStartHook ? 0
                              : Config.StartHookMm > 0 ? Config.StartHookMm / 304.8   // mm → pies
                              : -1;                                                   // automático
                // These values are cleared in Config for drawing and restored afterwards.
                int    barras = Config.NumberOfBars;
                string patron = Config.StirrupSpacing;
                bool   alma   = Config.WebEnabled;
                if (Presets.HayVacios)
                {
                    Config.NumberOfBars = 0;
                    Config.StirrupSpacing = "";
                    Config.WebEnabled = false;
                }
                try
                {
                    _preview.Refresh(Config.Cover, doblados, gancho);
                    PanelElevation.Canvas.StirrupPattern  = Config.StirrupSpacing;
                    PanelElevation.Canvas.StirrupBothSides = Config.StirrupBothSides;
                }
                finally
                {
                    Config.NumberOfBars   = barras;
                    Config.StirrupSpacing = patron;
                    Config.WebEnabled     = alma;
                }
                // Sin medida a mano, el pie arranca del corte real y se queda entero.
                if (Config.UseStartHook && Config.StartHookMm <= 0 && _preview.HookLengthFt > 0)
                {
                    Config.StartHookMm = Math.Round(_preview.HookLengthFt * 304.8);
                    // Writing the box raises TextChanged and a nested RefreshPreview; StartHookMm
                    // is now positive there, so this branch does not run again.
                    TxtStartHook.Text  = Config.StartHookMm.ToString(CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex) { Log.Warn($"PlacaRebarWindow.RefreshPreview: {ex.Message}"); }
        }

        // ── Presets + generar ───────────────────────────────────────────────

        private void ConectarPresets()
        {
            // Leer saves the controls before handing out Config. Aplicar copies the preset into
            // the existing instance, keeping the caller's reference valid, then reloads the
            // controls, rebuilds the canvas spans and restores the preview. Nombre prefers a
            // non-empty element name over the partition text.
            Presets.Conectar(new ConexionPresets
            {
                Ventana  = this,
                Tipo     = typeof(PlacaRebarConfig),
                Leer     = () => { SaveConfig(); return Config; },
                Aplicar  = config =>
                {
                    CopiaDeConfig.Copiar(Config, config);
                    LoadConfig();
                    TramosDesdeSegmentos();
                    _preview?.Restaurar(Config.CustomStirrups, Config.RemovedStirrupZ,
                        Config.BarTypePerBar, _barTypes, Config.BarBottomOffsetFt,
                        Config.BarTopOffsetFt, Config.AutoPerimeterStirrup);
                },
                Nueva    = () => new PlacaRebarConfig(),
                Nombre   = () => Elemento?.Nombre is { Length: > 0 } n ? n : CmbPartition.Text,
                Campos   = new Control[] { CmbPartition, TxtCover, CmbMainBar, ChkManual, CmbWebBar,
                                           TxtWebSpacing, ChkTwoCurtains, CmbStirrupType,
                                           TxtStirrupSpacing, ChkBothSides, ChkWireTies,
                                           TxtFoundationCover, ChkStartHook, CmbPata, TxtStartHook,
                                           ChkTrimBeams, ChkFoundation, ChkLinked },
                Sugerir  = Sugerencia,
                Lote     = EnLote,
            });
        }

        /// <summary>
        /// True while EnLote runs its changes; RefreshPreview returns early during that time.
        /// </summary>
        private bool _enLote;

        /// <summary>Al pegar un preset se cambian varios controles seguidos; la vista de la columna
        /// se redibuja una sola vez al soltar.</summary>
        private void EnLote(Action cambios)
        {
            // The previous value is restored in finally, so in a nested batch only the outermost
            // call ends with a real redraw.
            bool anterior = _enLote;
            _enLote = true;
            try { cambios(); }
            finally { _enLote = anterior; }
            RefreshPreview();
        }

        /// <summary>
        /// Returns null without an element. Otherwise it maps each control to a suggested value and
        /// its explanation text.
        /// </summary>
        private IDictionary<Control, Sugerido>? Sugerencia()
        {
            if (Elemento is null) return null;
            var r = MotorSugerencias.Placa(Elemento);
            double desarrolloMm = ReglasBase.Recubrimiento(TipoElemento.Zapata);
            var mapa = new MapaSugerencia()
                .Tipo(CmbPartition)
                .Recubrimiento(TxtCover, r.RecubrimientoMm, TipoElemento.Placa, Elemento)
                .Poner(TxtFoundationCover, desarrolloMm, TextosSugerencia.Recubrimiento(
                    desarrolloMm, Elemento.RecubrimientoMm))
                .Malla(r.Alma, CmbWebBar, TxtWebSpacing, TextosSugerencia.MallaPlaca(r.Alma))
                .Poner(ChkTwoCurtains, r.DosCortinas, TextosSugerencia.Capas(
                    Math.Min(Elemento.AnchoMm, Elemento.AltoMm), r.DosCortinas))
                .Estribos(r.Estribos, r.Borde, CmbStirrupType, TxtStirrupSpacing,
                          ChkBothSides, TextosSugerencia.EstribosPlaca(r.Estribos));
            // Main bar and hook suggestions are added only when the result has an edge bar.
            if (r.Borde is { } borde)
            {
                // The hook length comes from the bar diameter and is used both to turn the start
                // hook on and for its length.
                double patMm = MotorSugerencias.Pata(borde.DiametroMm);
                // Areas use the smaller side in cm: 200 mm gives 20 cm and 400 cm² gross, so the
                // minimum is 4 cm²; 8 bars of 2 cm² place 16 cm², a ratio of 0.04.
                mapa.Poner(CmbMainBar, borde.Nombre, TextosSugerencia.AceroColumna(
                        new SugerenciaAceroColumna
                        {
                            AsColocadaCm2 = r.BarrasBorde * borde.AreaCm2,
                            AsMinimaCm2 = 0.01 * Math.Pow(
                                Math.Min(Elemento.AnchoMm, Elemento.AltoMm) / 10.0, 2),
                            Cuantia = r.BarrasBorde * borde.AreaCm2
                                      / Math.Pow(Math.Min(Elemento.AnchoMm, Elemento.AltoMm) / 10.0, 2),
                        }))
                    .Poner(ChkStartHook, true, TextosSugerencia.Pata(patMm))
                    .Poner(TxtStartHook, patMm, TextosSugerencia.Pata(patMm));
            }
            return mapa.Resultado;
        }

        private void BtnGenerate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Nothing happens unless the presets report they are ready.
            if (!Presets.ListoParaGenerar()) return;
            // Captures the last edits, which matters when there is no preview and RefreshPreview
            // never ran.
            SaveConfig();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Config is not rolled back; values saved by earlier refreshes or applied presets
            // remain in the caller's object.
            DialogResult = false;
            Close();
        }
    }
}
