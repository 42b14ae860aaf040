/*
 * Code-behind for the irregular-column rebar dialog. It copies an IrregularColumnRebarConfig into
 * the form controls, updates that same config object as the user edits fields or works in the Plan
 * and Elevation canvases, and writes the whole form back through SaveToConfig before presets read
 * it or a bar count is suggested. The _loading flag is true while values are set from code, so
 * handlers that check it skip side effects. Plan events store manual bar offsets, hook directions
 * and custom ties, and Elevation events store removed stirrup heights and bar end offsets. A
 * presets bar reads and applies whole configs and asks Sugerencia for values derived from the
 * section profile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using JetBrains.Annotations;
using RalnoVan.Helpers;
using RalnoVan.Helpers.ColumnPlacer;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.UI.Controls;
using RevitService;

namespace RalnoVan.UI.Views
{
    public partial class IrregularColumnRebarWindow : Window
    {
        /// <summary>
        /// The config is changed in place by the handlers and by preset application, which copies
        /// values into it rather than replacing it.
        /// </summary>
        [NotNull]
        private readonly IrregularColumnRebarConfig _cfg;
        /// <summary>
        /// Service used to read element centres and outlines, parse bar diameters from type names
        /// and build the irregular section.
        /// </summary>
        [NotNull]
        private readonly RebarGenerationService _gen;
        /// <summary>
        /// Column element whose section feeds the bar count suggestion; it is also the footing
        /// source when no stacked element has a bounding box.
        /// </summary>
        [NotNull]
        private readonly Element _reference;
        /// <summary>
        /// Never null: the constructor replaces a null list with an empty one, so ReadFooting can
        /// query it without a check.
        /// </summary>
        [NotNull]
        private readonly List<Element> _stack;
        /// <summary>
        /// Changed only by Expand and Collapse, and read to decide which of the two the Visualize
        /// button calls.
        /// </summary>
        private bool _expanded;
        /// <summary>
        /// Starts true, so handlers that fire while the constructor sets up controls return early;
        /// the constructor clears it once LoadFromConfig has run.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Guards TryAutoTie against running again while it is adding a tie and clearing the plan
        /// selection.
        /// </summary>
        private bool _adding;
        /// <summary>
        /// In ClosedStirrup mode, selecting bars never creates a tie by itself and the Add stirrup
        /// button is shown; the other modes create a tie as soon as two bars are selected.
        /// </summary>
        private TieType _tieMode = TieType.ClosedStirrup;
        /// <summary>
        /// When this is null or has fewer than three profile points, Sugerencia skips the area and
        /// perimeter based values.
        /// </summary>
        [CanBeNull]
        private RebarGenerationService.IrregularSection _section;
        [CanBeNull]
        private TraslapeColumnaUi _traslape;
        /// <summary>
        /// ReadFooting fills both footing fields; if reading throws, the centre stays null and the
        /// outline stays empty.
        /// </summary>
        [CanBeNull]
        private XYZ _footingCenter;
        [NotNull]
        private List<Pt2> _footingOutline = new List<Pt2>();

        /// <summary>
        /// Window sizes in WPF device-independent units; CollapsedWidth matches the Width the
        /// window starts with.
        /// </summary>
        private const double CollapsedWidth = 500;
        private const double ExpandedWidth = 840;
        private const double ExpandedHeight = 780;

        /// <summary>
        /// The order is deliberate: controls exist after InitializeComponent, the saved config is
        /// loaded while _loading is still true, and only then are the canvas and bar type events
        /// attached, so loading does not overwrite a saved hook length or record moves.
        /// </summary>
        public IrregularColumnRebarWindow(
            [NotNull] IrregularColumnRebarConfig cfg,
            [NotNull] RebarGenerationService gen,
            [NotNull] Element reference,
            [NotNull] List<Element> stack,
            [NotNull] List<string> barTypes,
            [NotNull] List<string> partitions)
        {
            _cfg = cfg;
            _gen = gen;
            _reference = reference;
            _stack = stack ?? new List<Element>();
            InitializeComponent();
            WindowConfigService.Attach(this);

            CmbBarType.ItemsSource = barTypes;
            CmbStirrupType.ItemsSource = barTypes;
            CmbPartition.ItemsSource = partitions;
            ConectarPresets();

            // The position of each name must match the ColumnViewMode values, because
            // CmbView_SelectionChanged casts the selected index to that enum.
            CmbView.ItemsSource = new[]
            {
                Lang.Get("IrrCol_ViewFront"), Lang.Get("IrrCol_ViewRight"),
                Lang.Get("IrrCol_ViewBack"), Lang.Get("IrrCol_ViewLeft"),
                Lang.Get("IrrCol_ViewPlan"), Lang.Get("IrrCol_ViewIso")
            };
            // This selection change is ignored by CmbView_SelectionChanged because _loading is
            // still true, so the elevation keeps its own mode here.
            CmbView.SelectedIndex = 0;

            CmbScope.ItemsSource = new[] { Lang.Get("IrrCol_ScopeColumn"), Lang.Get("IrrCol_ScopeFooting") };
            CmbScope.SelectedIndex = 0;

            // The toolbar icons use the same brush per tie type that TieVisuals supplies, so each
            // button matches how that tie type is coloured.
            IcoClosed.Stroke = TieVisuals.BrushOf(TieType.ClosedStirrup);
            Ico135135.Stroke = TieVisuals.BrushOf(TieType.Tie135_135);
            Ico13590.Stroke = TieVisuals.BrushOf(TieType.Tie135_90);
            Ico9090.Stroke = TieVisuals.BrushOf(TieType.Tie90_90);

            SyncTieButtons();
            LoadFromConfig();
            _loading = false;

            // Changing the bar type fills in a hook length only when the box holds no positive
            // value, because AutoHook is called without force.
            CmbBarType.SelectionChanged += (_, __) =>
            {
                if (_loading) return;
                AutoHook();
                RefreshPreview();
            };
            // The label is updated first, then TryAutoTie may turn the selection into a tie and
            // clear it, and the elevation highlight is built from whatever selection remains.
            Plan.SelectionChanged += (_, __) =>
            {
                UpdateSelectionLabel();
                TryAutoTie();
                MarcarSeleccion();
            };
            Plan.BarsMoved += (_, __) => OnBarsMoved();
            Plan.HooksChanged += (_, __) => OnHooksChanged();
            Plan.EstribosCambiados += (_, __) => RefreshPreview();
            // Both elevation edits are persisted the same way, by recomputing removed stirrup
            // heights and both bar end offsets.
            Elevation.StirrupsChanged += (_, __) => GuardarAlzado();
            Elevation.BarsStretched += (_, __) => GuardarAlzado();

            _traslape = new TraslapeColumnaUi(ChkLap, CmbLapType, TxtStockLength, Elevation, _cfg,
                                              () => RefreshPreview());

            ReadFooting();
            // The first preview is drawn once the window has loaded rather than inside the
            // constructor.
            Loaded += (_, __) => RefreshPreview();
        }

        /// <summary>
        /// Pushes config values into the controls, formatted with the invariant culture so that
        /// ParseD and ParseI can read them back. Custom stirrups are appended to Plan without
        /// clearing it first, and only their bar indices and type are copied, so callers clear
        /// Plan.CustomStirrups beforehand, as the preset Aplicar does.
        /// </summary>
        private void LoadFromConfig()
        {
            TxtCover.Text = _cfg.Cover.ToString(CultureInfo.InvariantCulture);
            TxtBarCount.Text = _cfg.BarCount.ToString(CultureInfo.InvariantCulture);
            TxtMaxSpacing.Text = _cfg.MaxBarSpacing.ToString(CultureInfo.InvariantCulture);
            TxtStirrupSpacing.Text = _cfg.StirrupSpacing;
            TxtFoundationCover.Text = _cfg.FoundationCover.ToString(CultureInfo.InvariantCulture);
            // When the saved name is blank or nothing ends up selected, the following line falls
            // back to the first item if the list is not empty.
            if (!String.IsNullOrWhiteSpace(_cfg.MainBarType)) CmbBarType.SelectedItem = _cfg.MainBarType;
            if (CmbBarType.SelectedItem == null && CmbBarType.Items.Count > 0) CmbBarType.SelectedIndex = 0;
            if (!String.IsNullOrWhiteSpace(_cfg.StirrupBarType)) CmbStirrupType.SelectedItem = _cfg.StirrupBarType;
            if (CmbStirrupType.SelectedItem == null && CmbStirrupType.Items.Count > 0) CmbStirrupType.SelectedIndex = 0;
            if (!String.IsNullOrWhiteSpace(_cfg.Partition)) CmbPartition.SelectedItem = _cfg.Partition;
            if (CmbPartition.SelectedItem == null && CmbPartition.Items.Count > 0) CmbPartition.SelectedIndex = 0;
            RbAuto.IsChecked = _cfg.BarMode == IrregularBarMode.Automatic;
            RbManual.IsChecked = _cfg.BarMode == IrregularBarMode.Manual;
            ChkBothEnds.IsChecked = _cfg.StirrupsBothEnds;
            ChkWireTies.IsChecked = _cfg.PlaceWireTies;
            ChkFoundation.IsChecked = _cfg.ExtendToFoundation;
            ChkStack.IsChecked = _cfg.StackContinuous;
            ChkLinks.IsChecked = _cfg.IncludeLinkedModels;
            ChkHook.IsChecked = _cfg.UseStartHook;
            TxtHook.Text = _cfg.StartHookMm.ToString(CultureInfo.InvariantCulture);
            UpdateHookPanel();
            foreach (var s in _cfg.CustomStirrups)
                Plan.CustomStirrups.Add(new IrregularSectionCanvas.CanvasTie
                {
                    Bars = new List<int>(s.BarIndices),
                    Type = s.Type
                });
        }

        /// <summary>
        /// Every numeric box is parsed and clamped, and a box that does not parse gets its default.
        /// For example, a cover of "12,5" becomes 12.5, "abc" becomes 40 and "900" is clamped to
        /// 300.
        /// </summary>
        private void SaveToConfig()
        {
            _cfg.Cover = ParseD(TxtCover.Text, 40, 5, 300);
            _cfg.BarCount = ParseI(TxtBarCount.Text, 8, 3, 200);
            _cfg.MaxBarSpacing = ParseD(TxtMaxSpacing.Text, 250, 50, 1000);
            _cfg.StirrupSpacing = String.IsNullOrWhiteSpace(TxtStirrupSpacing.Text)
                                      ? "4@0.05, 3@0.10, 2@0.15, R@0.20"
                                      : TxtStirrupSpacing.Text.Trim();
            _cfg.FoundationCover = ParseD(TxtFoundationCover.Text, 50, 5, 300);
            _cfg.UseStartHook = ChkHook.IsChecked == true;
            // The hook length is stored as 0 whenever the hook is off, whatever the box holds.
            _cfg.StartHookMm = _cfg.UseStartHook ? ParseD(TxtHook.Text, 0, 0, 2000) : 0;
            _cfg.MainBarType = CmbBarType.SelectedItem as string ?? "";
            _cfg.StirrupBarType = CmbStirrupType.SelectedItem as string ?? "";
            _cfg.BarMode = RbManual.IsChecked == true ? IrregularBarMode.Manual : IrregularBarMode.Automatic;
            _cfg.StirrupsBothEnds = ChkBothEnds.IsChecked == true;
            _cfg.PlaceWireTies = ChkWireTies.IsChecked == true;
            _cfg.ExtendToFoundation = ChkFoundation.IsChecked == true;
            _cfg.StackContinuous = ChkStack.IsChecked == true;
            _cfg.IncludeLinkedModels = ChkLinks.IsChecked == true;
            _cfg.Partition = CmbPartition.SelectedItem as string ?? "";
            // Keeps a tie that has at least two nodes, or a tie (IsTie) with exactly two bars, or
            // any other stirrup with at least three bars. For example, a closed stirrup with two
            // bars and no nodes is not saved.
            _cfg.CustomStirrups = Plan.CustomStirrups
                .Where(g => g.Nodos.Count >= 2 || (g.IsTie ? g.Bars.Count == 2 : g.Bars.Count >= 3))
                .Select(g => new CustomStirrup
                {
                    BarIndices = new List<int>(g.Bars),
                    Type = g.Type,
                    NodoX = g.Nodos.Select(n => n.X).ToList(),
                    NodoY = g.Nodos.Select(n => n.Y).ToList()
                })
                .ToList();
        }

        /// <summary>
        /// Commas are replaced with dots so that "25,4" parses as 25.4 under the invariant culture;
        /// as a result, "1,250.5" becomes "1.250.5", fails to parse and returns def. A parsed value
        /// is clamped to the range min to max.
        /// </summary>
        [NotNull]
        private static double ParseD(string s, double def, double min, double max)
            => Double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
                               CultureInfo.InvariantCulture, out var v) ? Math.Min(Math.Max(v, min), max) : def;

        /// <summary>
        /// Only plain integers parse: "8.0" or "8,5" fail and return def, while "500" with max 200
        /// is clamped to 200.
        /// </summary>
        [NotNull]
        private static int ParseI(string s, int def, int min, int max)
            => int.TryParse((s ?? "").Trim(), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out var v) ? Math.Min(Math.Max(v, min), max) : def;

        /// <summary>
        /// Removed stirrups are stored as Z heights rather than indices, and indices outside
        /// StirrupZs are dropped. Bar ends are stored as offsets from ZBottom and ZTop, with NaN
        /// meaning not stretched and giving 0; for example, ZBottom 10 and BarBottomFt 9.5 give
        /// -0.5.
        /// </summary>
        private void GuardarAlzado()
        {
            _cfg.RemovedStirrupZ = Elevation.RemovedStirrups
                                            .Where(i => i >= 0 && i < Elevation.StirrupZs.Count)
                                            .Select(i => Elevation.StirrupZs[i])
                                            .ToList();
            _cfg.BarBottomOffsetFt = double.IsNaN(Elevation.BarBottomFt)
                                         ? 0 : Elevation.BarBottomFt - Elevation.ZBottom;
            _cfg.BarTopOffsetFt = double.IsNaN(Elevation.BarTopFt)
                                      ? 0 : Elevation.BarTopFt - Elevation.ZTop;
        }

        /// <summary>
        /// Replaces the elevation highlight with the bar indices currently selected in the plan,
        /// then redraws.
        /// </summary>
        private void MarcarSeleccion()
        {
            Elevation.SelectedBars.Clear();
            foreach (var i in Plan.Selected) Elevation.SelectedBars.Add(i);
            Elevation.Refresh();
        }

        /// <summary>
        /// The label is empty only when no bar is selected and the plan has no custom stirrups;
        /// otherwise it shows both counts.
        /// </summary>
        private void UpdateSelectionLabel()
        {
            var nBarras = Plan.Selected.Count;
            LblSelected.Text = nBarras == 0 && Plan.CustomStirrups.Count == 0
                ? ""
                : String.Format(Lang.Get("IrrCol_SelectedCount"), nBarras, Plan.CustomStirrups.Count);
        }

        private void Config_Changed(object sender, TextChangedEventArgs e) => RefreshPreview();

        private void Config_Toggled(object sender, RoutedEventArgs e) { if (!_loading) RefreshPreview(); }

        private void Config_Selected(object sender, SelectionChangedEventArgs e) { if (!_loading) RefreshPreview(); }

        /// <summary>
        /// Manual positions, hook directions and custom stirrups all refer to bars by index, so any
        /// change of count clears them and the selection. The flag check keeps OnBarsMoved, which
        /// sets this box under _loading, from wiping the positions it has just saved.
        /// </summary>
        private void BarCount_Changed(object sender, TextChangedEventArgs e)
        {
            if (_loading) return;
            _cfg.ManualBarX.Clear();
            _cfg.ManualBarY.Clear();
            _cfg.HookDirX.Clear();
            _cfg.HookDirY.Clear();
            Plan.Recordar();
            //After a count reset the old stirrups may no longer tie the same bars, so they are cleared
            Plan.CustomStirrups.Clear();
            Plan.ClearSelection();
            RefreshPreview();
        }

        private void ChkDims_Changed(object sender, RoutedEventArgs e)
        {
            Plan.ShowDimensions = ChkDims.IsChecked == true;
            Plan.InvalidateVisual();
        }

        /// <summary>
        /// Uses the stacked element with the lowest bounding box bottom as the pedestal, or
        /// _reference if no element has a bounding box. A failure is logged and leaves the earlier
        /// footing values unchanged.
        /// </summary>
        private void ReadFooting()
        {
            try
            {
                var pedestal = _stack.Where(e => e?.get_BoundingBox(null) != null)
                                     .OrderBy(e => e.get_BoundingBox(null).Min.Z)
                                     .FirstOrDefault() ?? _reference;
                _footingCenter = _gen.GetElementCenter(pedestal, _cfg);
                _footingOutline = _gen.GetElementPoints(pedestal, _cfg);
            }
            catch (Exception ex) { Log.Warn("IrregularColumnRebarWindow.ReadFooting: " + ex.Message); }
        }

        /// <summary>
        /// Hook directions are stored as two parallel lists in Plan.HookDirs order, so index i in
        /// HookDirX and HookDirY belongs to the same bar.
        /// </summary>
        private void OnHooksChanged()
        {
            _cfg.HookDirX = Plan.HookDirs.Select(d => d.X).ToList();
            _cfg.HookDirY = Plan.HookDirs.Select(d => d.Y).ToList();
        }

        /// <summary>
        /// Dragging bars switches to manual mode and stores each bar relative to the centroid of
        /// Plan.BarBounds; for example, bars at (1,1) and (3,1) with centroid (2,1) give X offsets
        /// of -1 and 1.
        /// </summary>
        private void OnBarsMoved()
        {
            _cfg.BarMode = IrregularBarMode.Manual;
            var centro = PlantaColumnas.Centroide(Plan.BarBounds);
            _cfg.ManualBarX = Plan.Bars.Select(b => b.X - centro.X).ToList();
            _cfg.ManualBarY = Plan.Bars.Select(b => b.Y - centro.Y).ToList();
            // Raising _loading keeps Mode_Changed and BarCount_Changed from reacting to these
            // updates made from code; otherwise the count change would clear the positions saved
            // just above.
            _loading = true;
            RbManual.IsChecked = true;
            RbAuto.IsChecked = false;
            TxtBarCount.Text = Plan.Bars.Count.ToString(CultureInfo.InvariantCulture);
            _loading = false;
            LblPlanInfo.Text = String.Format(Lang.Get("IrrCol_PlanInfo"), Plan.Profile.Count, Plan.Bars.Count, _cfg.Cover);
            UpdateSelectionLabel();
        }

        private void UpdateHookPanel()
        {
            bool on = ChkHook.IsChecked == true;
            PanelHook.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Returns 0 when no bar type is selected, which AutoHook treats as an unknown diameter and
        /// ignores.
        /// </summary>
        private double SelectedBarDiameterMm()
        {
            var sel = CmbBarType.SelectedItem as string;
            return string.IsNullOrWhiteSpace(sel) ? 0.0 : _gen.ParseTypeDiameterMm(sel);
        }

        /// <summary>
        /// Fills TxtHook with 12 times the selected bar diameter when forced,
        /// or when the box does not hold a positive length yet.
        /// </summary>
        private void AutoHook(bool force = false)
        {
            double dbMm = SelectedBarDiameterMm();
            if (dbMm <= 0) return;
            // For example, a 16 mm bar gives 12 × 16 = 192, written as "192".
            double v = Math.Round(12.0 * dbMm);
            var cur = ParseD(TxtHook.Text, 0, 0, 2000);
            if (force || cur <= 0)
                TxtHook.Text = v.ToString("F0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turning the hook on always replaces the length with 12 bar diameters; turning it off
        /// only hides the panel, and SaveToConfig then stores 0.
        /// </summary>
        private void ChkHook_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            bool on = ChkHook.IsChecked == true;
            UpdateHookPanel();
            if (on) AutoHook(true);
            RefreshPreview();
        }

        private void CmbView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Besides the _loading check, this also returns before Elevation exists; Math.Max maps
            // an index of -1 (no selection) to the first view mode.
            if (_loading || Elevation == null) return;
            Elevation.Mode = (ColumnViewMode)Math.Max(0, CmbView.SelectedIndex);
            Elevation.ResetView();
        }

        private void BtnFitView_Click(object sender, RoutedEventArgs e) => Elevation.ResetView();

        /// <summary>
        /// Only Checked is wired, so this runs for the radio button that has just become checked.
        /// Switching to Automatic discards manual positions and hook directions, and switching to
        /// Manual opens the previews so bars can be placed.
        /// </summary>
        private void Mode_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            if (RbAuto.IsChecked == true)
            {
                _cfg.ManualBarX.Clear();
                _cfg.ManualBarY.Clear();
                _cfg.HookDirX.Clear();
                _cfg.HookDirY.Clear();
            }
            RefreshPreview();
            if (RbManual.IsChecked == true && !_expanded) Expand();
        }

        private void BtnVisualize_Click(object sender, RoutedEventArgs e)
        {
            if (_expanded) Collapse();
            else Expand();
        }

        /// <summary>
        /// Opens the gap column, the elevation column and the plan row, shows both panels, and
        /// switches the window from sizing to its content to the fixed expanded size.
        /// </summary>
        private void Expand()
        {
            _expanded = true;
            ColGap.Width = new GridLength(12);
            ColElevation.Width = new GridLength(1, GridUnitType.Star);
            RowPlan.Height = new GridLength(1, GridUnitType.Star);
            PanelPlan.Visibility = Visibility.Visible;
            PanelElevation.Visibility = Visibility.Visible;
            SizeToContent = SizeToContent.Manual;
            Width = ExpandedWidth;
            Height = ExpandedHeight;
            BtnVisualize.Content = Lang.Get("IrrCol_Collapse");
            RefreshPreview();
        }

        private void Collapse()
        {
            // Width is set before SizeToContent goes back to Height, so the collapsed window is
            // fixed in width but follows the form in height.
            _expanded = false;
            ColGap.Width = new GridLength(0);
            ColElevation.Width = new GridLength(0);
            RowPlan.Height = new GridLength(0);
            PanelPlan.Visibility = Visibility.Collapsed;
            PanelElevation.Visibility = Visibility.Collapsed;
            Width = CollapsedWidth;
            SizeToContent = SizeToContent.Height;
            BtnVisualize.Content = Lang.Get("IrrCol_Visualize");
        }

        /// <summary>
        /// The form is saved first so the section is built with the current cover and settings. Max
        /// spacing in millimetres is divided by 304.8 to get feet, so 250 mm becomes about 0.82 ft.
        /// Writing the count raises BarCount_Changed, which clears manual data.
        /// </summary>
        private void BtnSuggest_Click(object sender, RoutedEventArgs e)
        {
            SaveToConfig();
            var sec = _gen.BuildIrregularSection(_reference, _cfg);
            if (sec == null || sec.StirrupPath.Count < 3) return;
            int n = IrregularColumnGeometry.SuggestBarCount(sec.StirrupPath, _cfg.MaxBarSpacing / 304.8);
            TxtBarCount.Text = n.ToString(CultureInfo.InvariantCulture);
            RefreshPreview();
        }

        private void TieType_Click(object sender, RoutedEventArgs e)
        {
            var tag = (sender as System.Windows.Controls.Primitives.ToggleButton)?.Tag as string;
            // Tags "1" to "3" choose the open tie shapes, and any other tag, including "0" on the
            // closed button, means a closed stirrup.
            _tieMode = tag switch
            {
                "1" => TieType.Tie135_135,
                "2" => TieType.Tie135_90,
                "3" => TieType.Tie90_90,
                _ => TieType.ClosedStirrup
            };
            // The selection is cleared so bars picked under the old mode cannot form a tie under
            // the new one.
            Plan.ClearSelection();
            SyncTieButtons();
        }

        private void SyncTieButtons()
        {
            TglClosed.IsChecked = _tieMode == TieType.ClosedStirrup;
            TglTie135135.IsChecked = _tieMode == TieType.Tie135_135;
            TglTie13590.IsChecked = _tieMode == TieType.Tie135_90;
            TglTie9090.IsChecked = _tieMode == TieType.Tie90_90;
            BtnAddStirrup.Visibility = _tieMode == TieType.ClosedStirrup ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// In a tie mode, as soon as two or more bars are selected, they become one tie with their
        /// indices sorted. For example, selecting bar 5 and then bar 2 gives Bars [2, 5]. Recordar
        /// runs before the stirrups change.
        /// </summary>
        private void TryAutoTie()
        {
            if (_tieMode == TieType.ClosedStirrup || _adding) return;
            if (Plan.Selected.Count < 2) return;
            _adding = true;
            try
            {
                Plan.Recordar();
                Plan.CustomStirrups.Add(new IrregularSectionCanvas.CanvasTie
                {
                    Bars = Plan.Selected.OrderBy(i => i).ToList(),
                    Type = _tieMode
                });
                Plan.ClearSelection();
            }
            finally { _adding = false; }
            RefreshPreview();
        }

        /// <summary>
        /// Removes every custom stirrup and also turns off the automatic perimeter stirrup in the
        /// config.
        /// </summary>
        private void BtnClearStirrups_Click(object sender, RoutedEventArgs e)
        {
            Plan.CustomStirrups.Clear();
            Plan.ClearSelection();
            _cfg.AutoPerimeterStirrup = false;
            RefreshPreview();
        }
        /// <summary>
        /// Set by the caller; while it is null, Sugerencia returns null and the preset name comes
        /// from the partition text.
        /// </summary>
        [CanBeNull] public Evvilin.Structural.ElementoEstructural Elemento { get; set; }
        /// <summary>
        /// Leer saves the form before returning the config. Aplicar copies the preset into _cfg,
        /// clears the plan stirrups so LoadFromConfig does not append duplicates, then reloads the
        /// controls. Lote runs a batch of changes with _loading raised, restores the previous value
        /// even if the batch throws, and refreshes once at the end.
        /// </summary>
        private void ConectarPresets() => Presets.Conectar(new RalnoVan.UI.Controls.ConexionPresets
        {
            Ventana = this, Tipo = typeof(RalnoVan.Models.IrregularColumnRebarConfig),
            Leer = () => { SaveToConfig(); return _cfg; },
            Aplicar = c => { RalnoVan.Helpers.CopiaDeConfig.Copiar(_cfg, c); Plan.CustomStirrups.Clear(); LoadFromConfig(); },
            Nueva = () => new RalnoVan.Models.IrregularColumnRebarConfig(),
            Nombre = () => Elemento?.Nombre is string k && k.Length > 0 ? k : CmbPartition.Text,
            Campos = new System.Windows.Controls.Control[]
            {
                CmbPartition, TxtCover, RbAuto, RbManual, CmbBarType, TxtBarCount, TxtMaxSpacing,
                ChkHook, TxtHook, CmbStirrupType, TxtStirrupSpacing, ChkBothEnds,
                ChkWireTies, ChkFoundation, TxtFoundationCover, ChkStack, ChkLinks
            },
            Sugerir = Sugerencia,
            Lote = cambios => { bool p = _loading; _loading = true; try { cambios(); } finally { _loading = p; } RefreshPreview(); }
        });

        /// <summary>
        /// Uses the section profile (in feet) to compute gross area, perimeter and extents in
        /// millimetres for the element before asking the design rules for values. For example, a 1
        /// ft square gives an area of 92903.04 mm², a perimeter of 1219.2 mm and a width of 4A/P =
        /// 304.8 mm. The minimum bar count is the larger of 4 and the number of profile vertices,
        /// so an L shape with six corners gives 6.
        /// </summary>
        [CanBeNull]
        private System.Collections.Generic.IDictionary<System.Windows.Controls.Control, RalnoVan.UI.Controls.Sugerido> Sugerencia()
        {
            if (Elemento == null) return null;
            if (_section?.Profile is System.Collections.Generic.List<Pt2> perfil && perfil.Count >= 3)
            {
                double areaFt2 = 0, perimFt = 0;
                for (int i = 0; i < perfil.Count; i++)
                {
                    var a = perfil[i]; var b = perfil[(i + 1) % perfil.Count];
                    // Shoelace sum: its sign depends on whether the profile runs clockwise or
                    // counter-clockwise, which is why the area below uses the absolute value and
                    // halves it.
                    areaFt2 += a.X * b.Y - b.X * a.Y;
                    perimFt += System.Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                }
                const double mm = 25.4 * 12.0;
                double areaMm2 = System.Math.Abs(areaFt2) / 2.0 * mm * mm;
                double perimMm = perimFt * mm;
                double lado1 = (perfil.Max(p => p.X) - perfil.Min(p => p.X)) * mm;
                double lado2 = (perfil.Max(p => p.Y) - perfil.Min(p => p.Y)) * mm;
                Elemento.AreaBrutaMm2 = areaMm2;
                // The width is the smaller of the shortest bounding side and 4A/P, which stays
                // small for thin arms that a bounding box would overstate; with a zero perimeter,
                // lado1 is used instead.
                Elemento.AnchoMm = System.Math.Min(System.Math.Min(lado1, lado2), perimMm > 0 ? 4.0 * areaMm2 / perimMm : lado1);
                Elemento.AltoMm = System.Math.Max(lado1, lado2);
                Elemento.BarrasMinimas = System.Math.Max(4, perfil.Count);
            }
            var re = MotorSugerencias.Columna(Elemento);
            // The foundation cover is the minimum cover for the Zapata environment, suggested with
            // a text comparing it to the element's own cover.
            double recZ = ReglasBase.Recubrimiento(TipoElemento.Zapata);
            var d = new RalnoVan.UI.MapaSugerencia().Tipo(CmbPartition)
                .Recubrimiento(TxtCover, re.RecubrimientoMm, TipoElemento.Columna, Elemento)
                .Poner(TxtFoundationCover, recZ, RalnoVan.UI.Controls.TextosSugerencia.Recubrimiento(recZ, Elemento.RecubrimientoMm))
                .Columna(re, CmbBarType, TxtBarCount, CmbStirrupType, TxtStirrupSpacing, ChkBothEnds, ChkHook, TxtHook);
            // Only when the rules define longitudinal steel are Automatic mode and a 300 mm
            // maximum spacing suggested.
            if (re.Longitudinal != null)
                d.Poner(RbAuto, true, RalnoVan.UI.Controls.TextosSugerencia.AceroColumna(re))
                 .Poner(TxtMaxSpacing, 300, RalnoVan.UI.Controls.TextosSugerencia.AceroColumna(re));
            return d.Resultado;
        }

        /// <summary>
        /// Saves the form, rebuilds the section from the service and redraws the plan and the
        /// elevation with it: the outline, the tie path (while the perimeter tie is on), the bars
        /// and their hooks, and in the elevation the tie heights of the whole stack, the crossing
        /// beams and the bar end offsets. The footing outline shows with the footing scope.
        /// </summary>
        private void RefreshPreview()
        {
            if (_loading) return;
            SaveToConfig();
            _section = _gen.BuildIrregularSection(_reference, _cfg);
            if (_section == null || _section.StirrupPath.Count < 3)
            {
                LblPlanInfo.Text = Lang.Get(_section == null ? "IrrCol_NoProfile" : "IrrCol_CoverTooLarge");
                return;
            }
            var bars = _section.Bars;
            Plan.BarBounds = _section.StirrupPath;
            Plan.Footing = CmbScope.SelectedIndex == 1 ? _footingOutline : new List<Pt2>();
            Plan.SetSection(_section.Profile, _cfg.AutoPerimeterStirrup ? _section.StirrupPath : new List<Pt2>(), bars);
            if (_cfg.HookDirX.Count == bars.Count && _cfg.HookDirY.Count == bars.Count)
                Plan.SetHooks(_cfg.HookDirX.Zip(_cfg.HookDirY, (x, y) => new Pt2(x, y)));
            LblPlanInfo.Text = String.Format(Lang.Get("IrrCol_PlanInfo"), _section.Profile.Count, bars.Count, _cfg.Cover);
            Plan.InvalidateVisual();

            var pila = _stack.Count > 0 ? _stack : new List<Element> { _reference };
            var cajas = pila.Select(c => c.get_BoundingBox(null)).Where(b => b != null).ToList();
            if (cajas.Count == 0) return;
            Elevation.Profile = _section.Profile;
            Elevation.StirrupPath = _cfg.AutoPerimeterStirrup ? _section.StirrupPath : new List<Pt2>();
            Elevation.Bars = bars;
            Elevation.ZBottom = cajas.Min(b => b.Min.Z);
            Elevation.ZTop = cajas.Max(b => b.Max.Z);
            double dbMm = SelectedBarDiameterMm();
            Elevation.MainDiameterFt = dbMm / 304.8;
            Elevation.StirrupDiameterFt = string.IsNullOrWhiteSpace(_cfg.StirrupBarType) ? 0 : _gen.ParseTypeDiameterMm(_cfg.StirrupBarType) / 304.8;
            Elevation.HookLengthFt = !_cfg.UseStartHook ? 0 : _cfg.StartHookMm > 0 ? _cfg.StartHookMm / 304.8 : 12 * dbMm / 304.8;
            Elevation.HookDirs.Clear();
            Elevation.HookDirs.AddRange(Plan.HookDirs);
            Elevation.StirrupZs.Clear();
            Elevation.Beams.Clear();
            foreach (var caja in cajas)
            {
                var vigas = RebarUtils.GetCrossingBeamIntervals(_reference.Document, caja, caja.Min.Z, caja.Max.Z);
                Elevation.Beams.AddRange(vigas);
                Elevation.StirrupZs.AddRange(RebarUtils.ComputeColumnStirrupZsAtBeams(_cfg.StirrupSpacing, _cfg.StirrupsBothEnds,
                    caja.Min.Z, caja.Max.Z, _cfg.Cover / 304.8, vigas));
            }
            Elevation.StirrupBothSides = _cfg.StirrupsBothEnds;
            Elevation.RemovedStirrups.Clear();
            for (int i = 0; i < Elevation.StirrupZs.Count; i++)
                if (_cfg.RemovedStirrupZ.Any(z => Math.Abs(z - Elevation.StirrupZs[i]) < 1e-6)) Elevation.RemovedStirrups.Add(i);
            Elevation.BarBottomFt = _cfg.BarBottomOffsetFt != 0 ? Elevation.ZBottom + _cfg.BarBottomOffsetFt : double.NaN;
            Elevation.BarTopFt = _cfg.BarTopOffsetFt != 0 ? Elevation.ZTop + _cfg.BarTopOffsetFt : double.NaN;
            Elevation.Refresh();
        }

        /// <summary>The column scope shows the column alone, the footing scope adds the footing outline.</summary>
        private void CmbScope_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_loading) RefreshPreview();
        }

        /// <summary>Makes a closed stirrup of the selected bars; it needs at least three.</summary>
        private void BtnAddStirrup_Click(object sender, RoutedEventArgs e)
        {
            if (Plan.Selected.Count < 3) return;
            Plan.Recordar();
            Plan.CustomStirrups.Add(new IrregularSectionCanvas.CanvasTie
            {
                Bars = Plan.Selected.OrderBy(i => i).ToList(),
                Type = TieType.ClosedStirrup
            });
            Plan.ClearSelection();
            UpdateSelectionLabel();
            RefreshPreview();
        }

        /// <summary>Saves the form and closes with true, unless the presets bar holds generation back.</summary>
        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            if (!Presets.ListoParaGenerar()) return;
            SaveToConfig();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to false marks the dialog as cancelled for the code that opened
            // it.
            DialogResult = false;
            Close();
        }
    }
}
