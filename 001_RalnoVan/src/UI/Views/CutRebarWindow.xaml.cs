using System.Linq;
using System.Windows;
using RalnoVan.Localization;
using RebarPlacement;

namespace RalnoVan.UI.Views
{
    public partial class CutRebarWindow : Window
    {
        /// <summary>
        /// The batch is only read here; both the grids and the clipboard text are built from it, so
        /// they always show the same rows.
        /// </summary>
        private readonly CutRebarService.CutRebarBatch _result;

        /// <summary>
        /// The XAML named elements exist only after InitializeComponent, so localization and data
        /// loading must come after it.
        /// </summary>
        public CutRebarWindow(CutRebarService.CutRebarBatch result)
        {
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
        /// Each grid gets a projection of anonymous objects built once, so the grids show the batch
        /// as it was when the window opened and do not follow later changes to it.
        /// </summary>
        private void LoadData()
        {
            DgPatterns.ItemsSource = _result.Patterns
                .Select(p => new
                {
                    p.RebarType,
                    p.PatternId,
                    p.QtyBars,
                    CuttingPattern = string.Join(" + ", p.Pieces.Select(v => CutRebarService.MmToCm(v))),
                    Aperto = CutRebarService.MmToCm(p.UsedMm),
                    Sobra = CutRebarService.MmToCm(p.WasteMm),
                    Efficiency = $"{p.EfficiencyPct:0}%"
                }).ToList();

            DgStock.ItemsSource = _result.TotalStock
                .Select(s => new { s.RebarType, Diametro = s.DiameterMm.ToString("0"), s.TotalBarsNeeded })
                .ToList();

            DgWaste.ItemsSource = _result.WasteAnalysis
                .Select(w => new
                {
                    w.RebarType,
                    Diametro = w.DiameterMm.ToString("0"),
                    TotalWaste = CutRebarService.MmToCm(w.TotalWasteMm),
                    WastePct = $"{w.WastePct:0.##}%"
                }).ToList();

            DgInput.ItemsSource = _result.RebarNeeds
                .Select(d => new { d.RebarType, Orig = CutRebarService.MmToCm(d.OriginalMm), d.Qty })
                .ToList();
        }

        /// <summary>
        /// Sections are separated by a blank line and columns by tabs so the text pastes into a
        /// spreadsheet as four tables. The headers here are fixed English text and do not follow
        /// the localized grid headers.
        /// </summary>
        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== CUTTING PATTERNS ===");
            sb.AppendLine("Rebar Type\tPattern ID\tQty (Bars)\tCutting Pattern (m)\tUsed (m)\tWaste (m)\tEfficiency");
            foreach (var p in _result.Patterns)
            {
                var pat = string.Join(" + ", p.Pieces.Select(v => CutRebarService.MmToCm(v)));
                sb.AppendLine($"{p.RebarType}\t{p.PatternId}\t{p.QtyBars}\t{pat}\t{CutRebarService.MmToCm(p.UsedMm)}\t{CutRebarService.MmToCm(p.WasteMm)}\t{p.EfficiencyPct:0}%");
            }

            sb.AppendLine();
            sb.AppendLine("=== TOTAL STOCK NEEDED ===");
            sb.AppendLine("Rebar Type\tDiameter (mm)\tTotal 12m Bars Needed");
            foreach (var s in _result.TotalStock)
                sb.AppendLine($"{s.RebarType}\t{s.DiameterMm:0}\t{s.TotalBarsNeeded}");

            sb.AppendLine();
            sb.AppendLine("=== WASTE ANALYSIS ===");
            sb.AppendLine("Rebar Type\tDiameter (mm)\tTotal Waste (m)\tWaste %");
            foreach (var w in _result.WasteAnalysis)
                sb.AppendLine($"{w.RebarType}\t{w.DiameterMm:0}\t{CutRebarService.MmToCm(w.TotalWasteMm)}\t{w.WastePct:0.##}%");

            sb.AppendLine();
            sb.AppendLine("=== INPUT DATA ===");
            sb.AppendLine("Type\tOriginal Length (m)\tQty");
            foreach (var d in _result.RebarNeeds)
                sb.AppendLine($"{d.RebarType}\t{CutRebarService.MmToCm(d.OriginalMm)}\t{d.Qty}");

            // Clipboard.SetText throws if the clipboard is held by another process, and in that
            // case the confirmation message is never shown.
            Clipboard.SetText(sb.ToString());
            MessageBox.Show(Lang.Get("CutRebar_CopiedMsg"), "RalnoVan",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
