/*
 * Lets the user edit a RebarNumberingConfig, preview how the collected rebars group, and hand the
 * planned groups back to the caller. Each preview copies the controls into the config, asks the
 * injected collector for the rebars of the chosen scope, has the service plan the groups, then
 * gives each group a mark in list order. The config object is shared with the caller and is
 * changed by every preview, not only by Apply. Groups holds the last preview and is what the
 * caller reads after the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.Services;
using Autodesk.Revit.DB.Structure;

namespace RalnoVan.UI.Views
{
    public partial class RebarNumberingWindow : Window
    {
        private readonly RebarNumberingConfig _cfg;
        /// <summary>
        /// Supplies the rebars for a scope; it is called on every preview, so the set follows the
        /// scope chosen at that moment.
        /// </summary>
        private readonly Func<NumberingScope, List<Rebar>> _collect;
        private readonly RebarNumberingService _service;
        /// <summary>
        /// Replaced by each preview; it starts empty so Count can be read before the first one.
        /// </summary>
        public List<RebarNumberingService.NumberingGroup> Groups { get; private set; } = new List<RebarNumberingService.NumberingGroup>();

        public RebarNumberingWindow(RebarNumberingConfig cfg,
                                    RebarNumberingService service,
                                    Func<NumberingScope, List<Rebar>> collect)
        {
            _cfg = cfg;
            _service = service;
            _collect = collect;
            InitializeComponent();
            WindowConfigService.Attach(this);
            // The item order must match the NumberingScope and NumberingSort values, because the
            // selected index is cast to and from those enums.
            CmbScope.ItemsSource = new[] { Lang.Get("Num_ScopeView"), Lang.Get("Num_ScopeModel"),
                                           Lang.Get("Num_ScopeSelection") };
            CmbSort.ItemsSource = new[] { Lang.Get("Num_SortDiameter"), Lang.Get("Num_SortLength"),
                                          Lang.Get("Num_SortHost"), Lang.Get("Num_SortShape") };
            // Runs after the combo boxes have items, so the restored indexes select something.
            LoadFromConfig();
            // The first preview waits until the window is shown, so the grid and count label are
            // filled on open.
            Loaded += (_, __) => Preview();
        }

        private void LoadFromConfig()
        {
            CmbScope.SelectedIndex = (int)_cfg.Scope;
            CmbSort.SelectedIndex = (int)_cfg.Sort;
            TxtPrefix.Text = _cfg.Prefix;
            TxtStart.Text = _cfg.StartNumber.ToString(CultureInfo.InvariantCulture);
            TxtPad.Text = _cfg.PadWidth.ToString(CultureInfo.InvariantCulture);
            TxtParam.Text = _cfg.TargetParameter;
            TxtTol.Text = _cfg.LengthToleranceMm.ToString(CultureInfo.InvariantCulture);
            ChkShape.IsChecked = _cfg.GroupByShape;
            ChkDiameter.IsChecked = _cfg.GroupByDiameter;
            ChkLength.IsChecked = _cfg.GroupByLength;
            ChkHost.IsChecked = _cfg.GroupByHost;
            ChkRenumber.IsChecked = _cfg.RenumberExisting;
            ChkRestart.IsChecked = _cfg.RestartPerPartition;
            ChkComments.IsChecked = _cfg.AlsoWriteComments;
        }

        private void SaveToConfig()
        {
            // SelectedIndex is -1 when nothing is chosen; Math.Max maps that to the first enum
            // value.
            _cfg.Scope = (NumberingScope)Math.Max(0, CmbScope.SelectedIndex);
            _cfg.Sort = (NumberingSort)Math.Max(0, CmbSort.SelectedIndex);
            _cfg.Prefix = TxtPrefix.Text?.Trim() ?? "";
            // Invalid text falls back to the default and valid numbers are clamped, e.g. padding
            // "12" becomes 8 and "abc" becomes 0.
            _cfg.StartNumber = ParseInt(TxtStart.Text, 1, 0, 999999);
            _cfg.PadWidth = ParseInt(TxtPad.Text, 0, 0, 8);
            // A blank parameter name falls back to "Mark".
            _cfg.TargetParameter = string.IsNullOrWhiteSpace(TxtParam.Text) ? "Mark" : TxtParam.Text.Trim();
            _cfg.LengthToleranceMm = ParseDouble(TxtTol.Text, 10, 0.1, 1000);
            _cfg.GroupByShape = ChkShape.IsChecked == true;
            _cfg.GroupByDiameter = ChkDiameter.IsChecked == true;
            _cfg.GroupByLength = ChkLength.IsChecked == true;
            _cfg.GroupByHost = ChkHost.IsChecked == true;
            _cfg.RenumberExisting = ChkRenumber.IsChecked == true;
            _cfg.RestartPerPartition = ChkRestart.IsChecked == true;
            _cfg.AlsoWriteComments = ChkComments.IsChecked == true;
        }

        /// <summary>
        /// Clamps a parsed value into [min, max]; null or unparsable text gives def.
        /// </summary>
        private static int ParseInt(string s, int def, int min, int max)
            => int.TryParse(s?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
               ? Math.Min(max, Math.Max(min, v)) : def;

        /// <summary>
        /// A comma is read as the decimal point, so "2,5" gives 2.5; "0" is raised to the 0.1
        /// minimum.
        /// </summary>
        private static double ParseDouble(string s, double def, double min, double max)
            => double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
                               CultureInfo.InvariantCulture, out double v) ? Math.Min(max, Math.Max(min, v)) : def;

        private void Preview()
        {
            try
            {
                // Reads the controls first so the collector and planner see the current inputs.
                SaveToConfig();
                var rebars = _collect(_cfg.Scope);
                Groups = _service.Plan(rebars, _cfg);
                // genera marcas previas
                int seq = _cfg.StartNumber;
                foreach (var g in Groups)
                {
                    // With PadWidth 3 and start 7, the custom format "000" gives "007", prefix "B"
                    // makes "B007", and the next group gets "B008".
                    string num = _cfg.PadWidth > 0 ? seq.ToString(new string('0', _cfg.PadWidth)) : seq.ToString();
                    g.Mark = string.IsNullOrEmpty(_cfg.Prefix) ? num : _cfg.Prefix + num;
                    seq++;
                }
                // Clearing the source first makes the grid rebuild its rows and show the new
                // marks.
                DgPreview.ItemsSource = null;
                DgPreview.ItemsSource = Groups;
                int totalBars = Groups.Sum(g => g.BarCount);
                LblCounts.Text = $"{Groups.Count} {Lang.Get("Num_Groups")} · {totalBars} {Lang.Get("Num_Bars")}";
            }
            catch (Exception ex)
            {
                // If collecting or planning fails, Groups is emptied; the error is logged and the
                // count shows a dash.
                Groups = new List<RebarNumberingService.NumberingGroup>();
                Log.Error("RebarNumberingWindow.Preview", ex);
                LblCounts.Text = "—";
            }
        }

        private void BtnPreview_Click(object sender, RoutedEventArgs e) => Preview();

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // Re-runs the preview so the returned Groups and the config match the inputs as they
            // are when Apply is pressed.
            Preview();
            // An empty plan keeps the dialog open with a message instead of returning true.
            if (Groups.Count == 0)
            {
                EvvilinDialog.Show(Lang.Get("Num_Title"), Lang.Get("Num_NoRebar"));
                return;
            }
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel does not undo config values already written by a preview.
            DialogResult = false;
            Close();
        }
    }
}
