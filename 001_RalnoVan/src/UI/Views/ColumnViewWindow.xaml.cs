/*
 * Shows a modal dialog that asks which column section views to create and how far to offset them,
 * in millimetres. The caller reads the three properties after the dialog returns true. On cancel,
 * the properties keep their defaults.
 */
using System.Windows;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views;

/// <summary>
/// Dialog for creating column section views.
/// </summary>
public partial class ColumnViewWindow : Window
{
    public bool CreateLongSection { get; private set; } = true;
    public bool CreateCrossSection { get; private set; } = true;
    /// <summary>
    /// Starts at 500 and is replaced only when the offset text parses as a positive number.
    /// </summary>
    public double OffsetMm { get; private set; } = 500;
    public ColumnViewWindow()
    {
        InitializeComponent();
        ApplyLocalization();
    }

    private void ApplyLocalization()
    {
        Title = Lang.Get("View_ColumnTitle");
        LblHeader.Text = Lang.Get("View_ColumnHeader");
        ChkLong.Content = Lang.Get("View_LongSection");
        ChkCross.Content = Lang.Get("View_CrossSection");
        LblOffset.Text = Lang.Get("View_Offset");
        BtnGenerate.Content = Lang.Get("Btn_Generate");
        BtnCancel.Content = Lang.Get("Btn_Cancel");
    }

    private void BtnGenerate_Click(object sender, RoutedEventArgs e)
    {
        // An unchecked or indeterminate (null) checkbox both count as false.
        CreateLongSection = ChkLong.IsChecked == true;
        CreateCrossSection = ChkCross.IsChecked == true;
        // Text such as "abc", "0" or "-20" is ignored, so OffsetMm keeps its previous value (500
        // at first).
        if (double.TryParse(TxtOffset.Text, out var o) && o > 0)
            OffsetMm = o;
        // Setting DialogResult on a window opened with ShowDialog closes it and returns true to
        // the caller.
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
