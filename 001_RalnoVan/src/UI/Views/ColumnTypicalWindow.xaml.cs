/*
 * Collects width, depth, bar count, stirrup spacing and cover for a typical column and exposes
 * them as properties that start at preset defaults. On Generate, each valid field replaces its
 * default before the dialog returns true.
 */
using System.Windows;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views;

public partial class ColumnTypicalWindow : Window
{
    /// <summary>
    /// Each default is kept whenever its field is left empty, cannot be parsed, or is not above
    /// zero.
    /// </summary>
    public double WidthMm { get; private set; } = 400;
    public double DepthMm { get; private set; } = 400;
    public int TotalBars { get; private set; } = 8;
    public double StirrupSpacingMm { get; private set; } = 150;
    public double CoverMm { get; private set; } = 30;

    public ColumnTypicalWindow()
    {
        InitializeComponent();
        ApplyLocalization();
    }

    private void ApplyLocalization()
    {
        Title = Lang.Get("Typical_ColumnTitle");
        LblHeader.Text = Lang.Get("Typical_ColumnHeader");
        LblWidth.Text = Lang.Get("Typical_Width");
        LblDepth.Text = Lang.Get("Typical_Depth");
        LblBars.Text = Lang.Get("Typical_TotalBars");
        LblStirrup.Text = Lang.Get("Typical_StirrupSpacing");
        LblCover.Text = Lang.Get("Typical_Cover");
        BtnGenerate.Content = Lang.Get("Btn_Generate");
        BtnCancel.Content = Lang.Get("Btn_Cancel");
    }

    private void BtnGenerate_Click(object sender, RoutedEventArgs e)
    {
        // Fields update independently. For example, width "500" with bars "abc" gives WidthMm 500
        // and TotalBars 8, while "0" or "-5" keep the default.
        if (double.TryParse(TxtWidth.Text, out double w) && w > 0) WidthMm = w;
        if (double.TryParse(TxtDepth.Text, out double d) && d > 0) DepthMm = d;
        if (int.TryParse(TxtBars.Text, out int b) && b > 0) TotalBars = b;
        if (double.TryParse(TxtStirrup.Text, out double s) && s > 0) StirrupSpacingMm = s;
        if (double.TryParse(TxtCover.Text, out double c) && c > 0) CoverMm = c;
        // Setting DialogResult closes a window opened with ShowDialog, so no Close call is needed
        // here.
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
