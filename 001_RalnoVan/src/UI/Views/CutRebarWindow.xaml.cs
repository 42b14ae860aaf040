/*
 * Shows a finished CutRebarService.CutRebarBatch without editing it. Four grids list the cut
 * plans, the stock totals per size, the waste totals and the input pieces. The copy button writes
 * the same four sets to the clipboard as tab-separated text. The batch comes in once through the
 * constructor, so the grids and the clipboard text are built from the same data. Grid captions
 * come from Lang, while the clipboard headers are fixed English strings.
 */
using System.Linq;
using System.Windows;
using RalnoVan.Localization;
using RebarPlacement;

namespace RalnoVan.UI.Views
{
    public partial class CutRebarWindow : Window
    {
        /// <summary>
        /// Set once in the constructor and read by both LoadData and BtnCopy_Click; nothing in the
        /// window changes it.
        /// </summary>
        private readonly CutRebarService.CutRebarBatch _result;

        public CutRebarWindow(CutRebarService.CutRebarBatch result)
        {
            // Must run first, because it creates the named controls that ApplyLocalization and
            // LoadData write to.
            InitializeComponent();
            _result = result;
            ApplyLocalization();
            LoadData();
        }

        private void ApplyLocalization()
        {
            Title = Lang.Get("CutRebar_Title");
            TxtHeader.Text = Lang.Get("CutRebar_Header");
            BtnCopy.Content = Lang.Get("CutRebar_BtnCopy");
            BtnClose.Content = Lang.Get("CutRebar_BtnClose");

            TabCuttingPatterns.Header = Lang.Get("CutRebar_TabPatterns");
            TabTotalStock.Header = Lang.Get("CutRebar_TabStock");
            TabWaste.Header = Lang.Get("CutRebar_TabWaste");
            TabInputData.Header = Lang.Get("CutRebar_TabInput");

            ColPatRebarType.Header = Lang.Get("CutRebar_ColRebarType");
            ColPatId.Header = Lang.Get("CutRebar_ColPatternId");
            ColPatQty.Header = Lang.Get("CutRebar_ColQtyBars");
            ColPatCutting.Header = Lang.Get("CutRebar_ColCuttingPattern");
            ColPatUsed.Header = Lang.Get("CutRebar_ColUsed");
            ColPatWaste.Header = Lang.Get("CutRebar_ColWaste");
            ColPatEff.Header = Lang.Get("CutRebar_ColEfficiency");

            ColStockType.Header = Lang.Get("CutRebar_ColRebarType");
            ColStockDia.Header = Lang.Get("CutRebar_ColDiameter");
            ColStockTotal.Header = Lang.Get("CutRebar_ColTotalBars");

            ColWasteType.Header = Lang.Get("CutRebar_ColRebarType");
            ColWasteDia.Header = Lang.Get("CutRebar_ColDiameter");
            ColWasteTotal.Header = Lang.Get("CutRebar_ColTotalWaste");
            ColWastePct.Header = Lang.Get("CutRebar_ColWastePct");

            ColInputType.Header = Lang.Get("CutRebar_ColType");
            ColInputLen.Header = Lang.Get("CutRebar_ColOrigLen");
            ColInputQty.Header = Lang.Get("CutRebar_ColQty");
        }

        /// <summary>
        /// Each grid gets a List of anonymous rows whose values are already formatted strings or
        /// plain counts, so the grid shows them as given, and ToList fixes the rows at load time.
        /// </summary>
        private void LoadData()
        {
            // Each cut length goes through FormatLength and the results are joined with " + " into
            // one cell. Utilization uses the "0" format, so 87.6 shows as 88%.
            DgPatterns.ItemsSource = _result.CutPlans
                .Select(p => new
                {
                    RebarType = p.Name,
                    PatternId = p.Number,
                    QtyBars = p.Count,
                    CuttingPattern = string.Join(" + ", p.Cuts.Select(v => CutRebarService.FormatLength(v))),
                    Aperto = CutRebarService.FormatLength(p.Used),
                    Sobra = CutRebarService.FormatLength(p.Waste),
                    Efficiency = $"{p.Utilization:0}%"
                }).ToList();

            // Length is written with no decimals, so 12.0 becomes "12"; Count is passed through
            // unformatted.
            DgStock.ItemsSource = _result.SizeSummaries
                .Select(s => new { RebarType = s.Name, Diametro = s.Length.ToString("0"), TotalBarsNeeded = s.Count })
                .ToList();

            // Percent uses "0.##", which drops trailing zeros: 3.456 shows as 3.46% and 5 shows as
            // 5%.
            DgWaste.ItemsSource = _result.WasteSummaries
                .Select(w => new
                {
                    RebarType = w.Name,
                    Diametro = w.Length.ToString("0"),
                    TotalWaste = CutRebarService.FormatLength(w.Total),
                    WastePct = $"{w.Percent:0.##}%"
                }).ToList();

            DgInput.ItemsSource = _result.Pieces
                .Select(d => new { RebarType = d.Name, Orig = CutRebarService.FormatLength(d.Span), Qty = d.Quantity })
                .ToList();
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            // A blank line separates the sections and tabs separate the columns, so a paste into a
            // spreadsheet puts each field in its own cell. Each row repeats the formatting
            // LoadData uses for the matching grid.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== CUTTING PATTERNS ===");
            sb.AppendLine("Rebar Type\tPattern ID\tQty (Bars)\tCutting Pattern (m)\tUsed (m)\tWaste (m)\tEfficiency");
            foreach (var p in _result.CutPlans)
            {
                var pat = string.Join(" + ", p.Cuts.Select(v => CutRebarService.FormatLength(v)));
                sb.AppendLine($"{p.Name}\t{p.Number}\t{p.Count}\t{pat}\t{CutRebarService.FormatLength(p.Used)}\t{CutRebarService.FormatLength(p.Waste)}\t{p.Utilization:0}%");
            }

            sb.AppendLine();
            sb.AppendLine("=== TOTAL STOCK NEEDED ===");
            sb.AppendLine("Rebar Type\tDiameter (mm)\tTotal 12m Bars Needed");
            foreach (var s in _result.SizeSummaries)
                sb.AppendLine($"{s.Name}\t{s.Length:0}\t{s.Count}");

            sb.AppendLine();
            sb.AppendLine("=== WASTE ANALYSIS ===");
            sb.AppendLine("Rebar Type\tDiameter (mm)\tTotal Waste (m)\tWaste %");
            foreach (var w in _result.WasteSummaries)
                sb.AppendLine($"{w.Name}\t{w.Length:0}\t{CutRebarService.FormatLength(w.Total)}\t{w.Percent:0.##}%");

            sb.AppendLine();
            sb.AppendLine("=== INPUT DATA ===");
            sb.AppendLine("Type\tOriginal Length (m)\tQty");
            foreach (var d in _result.Pieces)
                sb.AppendLine($"{d.Name}\t{CutRebarService.FormatLength(d.Span)}\t{d.Quantity}");

            // Replaces any text already on the clipboard; the localized message box appears only
            // after this call returns.
            Clipboard.SetText(sb.ToString());
            MessageBox.Show(Lang.Get("CutRebar_CopiedMsg"), "RalnoVan",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Closes without setting DialogResult, since this window returns nothing to its caller.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
