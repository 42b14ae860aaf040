/*
 * Builds a bar bending schedule from rebars that an injected delegate gathers for the chosen
 * scope, then shows its rows, totals and an unmarked-bar warning. Each rebuild copies the controls
 * into the shared BbsConfig before it collects bars and asks BbsService for a new report, which
 * Copy and Export later serialize as CSV. A rebuild runs once on Loaded and again on Refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Generador de planilla de doblado estándar a partir de las barras del
    /// host. Cada cambio de los controles vuelve a recolectar las barras y
    /// reconstruye la vista.
    /// </summary>
    public partial class BbsWindow : Window
    {
        private readonly BbsConfig _cfg;
        private readonly BbsService _service;
        private readonly Func<BbsScope, List<Rebar>> _collect;
        /// <summary>
        /// Starts as an empty report, so Copy and Export always have a report to serialize, even
        /// before the first rebuild.
        /// </summary>
        private BbsReport _report = new BbsReport();

        public BbsWindow(BbsConfig cfg, BbsService service,
            Func<BbsScope, List<Rebar>> collect)
        {
            _cfg = cfg;
            _service = service;
            _collect = collect;
            InitializeComponent();
            WindowConfigService.Attach(this);

            // The order of the items must follow the integer values of BbsScope and BbsGroupBy,
            // because SelectedIndex is cast straight to those enums in both directions.
            CmbScope.ItemsSource = new[]
            {
                Lang.Get("Num_ScopeView"), Lang.Get("Num_ScopeModel"), Lang.Get("Num_ScopeSelection")
            };
            CmbGroupBy.ItemsSource = new[]
            {
                Lang.Get("BBS_GroupMark"), Lang.Get("BBS_GroupHost"),
                Lang.Get("BBS_GroupPartition"), Lang.Get("BBS_GroupDiameter")
            };
            LoadFromConfig();
            this.Loaded += (_, _) => Rebuild();
        }

        private void LoadFromConfig()
        {
            CmbScope.SelectedIndex = (int)_cfg.Scope;
            CmbGroupBy.SelectedIndex = (int)_cfg.GroupBy;
            TxtMarkParam.Text = _cfg.MarkParameter;
            ChkDims.IsChecked = _cfg.IncludeSegmentDims;
            ChkCollapse.IsChecked = _cfg.CollapseIdentical;
            ChkSubtotal.IsChecked = _cfg.SubtotalPerGroup;
            ChkUnmarked.IsChecked = _cfg.IncludeUnmarked;
        }

        private void SaveToConfig()
        {
            // SelectedIndex is -1 when nothing is selected, so Math.Max maps that to the first
            // enum value; a blank mark parameter falls back to "Mark".
            _cfg.Scope = (BbsScope)Math.Max(0, CmbScope.SelectedIndex);
            _cfg.GroupBy = (BbsGroupBy)Math.Max(0, CmbGroupBy.SelectedIndex);
            _cfg.MarkParameter = string.IsNullOrWhiteSpace(TxtMarkParam.Text) ? "Mark" : TxtMarkParam.Text.Trim();
            _cfg.IncludeSegmentDims = ChkDims.IsChecked == true;
            _cfg.CollapseIdentical = ChkCollapse.IsChecked == true;
            _cfg.SubtotalPerGroup = ChkSubtotal.IsChecked == true;
            _cfg.IncludeUnmarked = ChkUnmarked.IsChecked == true;
        }

        private void Rebuild()
        {
            try
            {
                SaveToConfig();
                var bars = _collect(_cfg.Scope);
                _report = _service.Build(bars, _cfg);
                // Clearing ItemsSource before assigning the new rows makes the auto-generating
                // grid rebind and rebuild its columns, even when the same list instance comes
                // back.
                DgRows.ItemsSource = null;
                DgRows.ItemsSource = _report.Rows;
                // Totals use the invariant culture so decimals always print with a dot; 34.5 m and
                // 56.789 kg show as "34.50 m" and "56.79 kg".
                LblTotals.Text = string.Format(CultureInfo.InvariantCulture,
                    "{0}: {1}    {2} {3:F2} m    {4} {5:F2} kg",
                    Lang.Get("BBS_LblTotalBars").Trim(), _report.TotalBars,
                    Lang.Get("Num_ColLength"), _report.TotalLengthM,
                    Lang.Get("BBS_LblTotalWeight").Trim(), _report.TotalWeightKg);
                LblWarn.Text = _report.UnmarkedBars > 0
                    ? string.Format(Lang.Get("BBS_UnmarkedWarn"), _report.UnmarkedBars)
                    : "";
            }
            catch (Exception ex)
            {
                // A failure is logged and only the totals line is reset to a dash; the grid and
                // the warning are not cleared.
                Log.Error("BbsWindow.Rebuild", ex);
                LblTotals.Text = "—";
            }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => Rebuild();

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            // The using block disposes the overlay whether or not copying succeeds; a failure is
            // only logged as a warning, with no message to the user.
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
                try
                {
                    Clipboard.SetText(BbsService.ToCsv(_report, _cfg));
                    EvvilinDialog.Show(Lang.Get("BBS_Title"), Lang.Get("BBS_CopiedMsg"));
                }
                catch (Exception ex) { Log.Warn("BbsWindow.BtnCopy: " + ex.Message); }
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = Lang.Get("Filtro_Csv"),
                    FileName = "PlanillaDoblado.csv",
                    Title = Lang.Get("BBS_BtnExport")
                };
                if (dlg.ShowDialog() != true) return;
                // UTF8Encoding(true) writes a byte order mark so readers detect the file as UTF-8.
                File.WriteAllText(dlg.FileName, BbsService.ToCsv(_report, _cfg), new UTF8Encoding(true));
                Log.Info("BBS exportado a " + dlg.FileName);
                if (_cfg.OpenAfterExport)
                {
                    // Opening the file through the shell is best-effort: a failure is logged at
                    // debug level and the confirmation still shows.
                    try { System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); }
                    catch (Exception ex) { Log.Debug("BbsWindow.BtnExport abrir: " + ex.GetType().Name + ": " + ex.Message); }
                }
                EvvilinDialog.Show(Lang.Get("BBS_Title"), Lang.Get("BBS_Exported") + "\n" + dlg.FileName);
            }
            catch (Exception ex)
            {
                Log.Error("BbsWindow.BtnExport", ex);
                EvvilinDialog.Show(Lang.Get("BBS_Title"), ex.Message);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // _cfg already holds the control values from the last rebuild; changes made after it
            // without Refresh are not saved here.
            DialogResult = true;
            Close();
        }
    }
}
