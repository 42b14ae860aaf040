/*
 * Shows a dialog that edits a BorePileRebarConfig in place. The constructor fills the combo boxes
 * from the supplied lists, and LoadConfig copies the config values into the controls. On Generate,
 * SaveConfig parses the controls back into the same config object, then the dialog closes with
 * DialogResult true. Cancel closes with false and leaves the config as it was.
 */
using System.Collections.Generic;
using System.Windows;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Views;

public partial class BorePileRebarWindow : Window
{
    /// <summary>
    /// The same object the caller passed in. SaveConfig writes into it, so after a true result the
    /// caller reads the edited values through its own reference.
    /// </summary>
    public BorePileRebarConfig Config { get; }

    public BorePileRebarWindow(BorePileRebarConfig config,
                               List<string> barTypes, List<string> shapes, List<string> partitions)
    {
        // Must run first, because it creates the named controls used below.
        InitializeComponent();
        Config = config;
        ApplyLocalization();

        CmbPartition.ItemsSource = partitions;
        if (partitions.Count > 0) CmbPartition.SelectedIndex = 0;

        // Both bar-type combos share one list, and both shape combos share another. ItemsSource is
        // set before LoadConfig so that SelectCombo has items to match against.
        CmbMainBarType.ItemsSource = barTypes;
        CmbSpiralType.ItemsSource = barTypes;
        CmbMainShape.ItemsSource = shapes;
        CmbSpiralShape.ItemsSource = shapes;

        LoadConfig();
    }

    private void ApplyLocalization()
    {
        Title = Lang.Get("BorePile_Title");
        LblPartition.Text = Lang.Get("BorePile_Partition");
        LblCover.Text = Lang.Get("BorePile_Cover");
        TabMainBars.Header = Lang.Get("BorePile_TabMainBars");
        LblMainBarType.Text = Lang.Get("BorePile_BarType");
        LblMainShape.Text = Lang.Get("BorePile_Shape");
        LblNumBars.Text = Lang.Get("BorePile_NumBars");
        TabSpiral.Header = Lang.Get("BorePile_TabSpiral");
        LblSpiralType.Text = Lang.Get("BorePile_BarType");
        LblSpiralShape.Text = Lang.Get("BorePile_Shape");
        LblSpiralSpacing.Text = Lang.Get("BorePile_Spacing");
        BtnGenerate.Content = Lang.Get("Btn_Generate");
        BtnCancel.Content = Lang.Get("Btn_Cancel");
    }

    private void LoadConfig()
    {
        TxtCover.Text = Config.Cover.ToString();
        SelectCombo(CmbMainBarType, Config.MainBarType);
        SelectCombo(CmbMainShape, Config.MainBarShape);
        TxtNumBars.Text = Config.NumberOfBars.ToString();
        SelectCombo(CmbSpiralType, Config.SpiralBarType);
        SelectCombo(CmbSpiralShape, Config.SpiralShape);
        TxtSpiralSpacing.Text = Config.SpiralSpacing.ToString();
    }

    private void SaveConfig()
    {
        // Text that does not parse falls back to a default; for example, "abc" gives a cover of
        // 75.0. Negative numbers are accepted as typed.
        Config.Cover = ParseDouble(TxtCover.Text, 75.0);
        Config.MainBarType = CmbMainBarType.SelectedItem?.ToString() ?? "";
        Config.MainBarShape = CmbMainShape.SelectedItem?.ToString() ?? "";
        Config.NumberOfBars = ParseInt(TxtNumBars.Text, 8);
        Config.SpiralBarType = CmbSpiralType.SelectedItem?.ToString() ?? "";
        Config.SpiralShape = CmbSpiralShape.SelectedItem?.ToString() ?? "";
        Config.SpiralSpacing = ParseDouble(TxtSpiralSpacing.Text, 150.0);
    }

    private void BtnGenerate_Click(object sender, RoutedEventArgs e)
    {
        SaveConfig();
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Selects the item whose ToString equals value. An empty value or no match selects the first
    /// item, so with items T12 and T16 and value T20, T12 is chosen. If there are no items, nothing
    /// is selected.
    /// </summary>
    private static void SelectCombo(System.Windows.Controls.ComboBox cmb, string value)
    {
        if (string.IsNullOrEmpty(value)) { if (cmb.Items.Count > 0) cmb.SelectedIndex = 0; return; }
        for (int i = 0; i < cmb.Items.Count; i++)
            if (cmb.Items[i]?.ToString() == value) { cmb.SelectedIndex = i; return; }
        if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
    }

    /// <summary>
    /// double.TryParse without a format provider follows the current culture, so the accepted
    /// decimal separator depends on the user's settings.
    /// </summary>
    private static double ParseDouble(string text, double fallback)
        => double.TryParse(text, out double v) ? v : fallback;

    private static int ParseInt(string text, int fallback)
        => int.TryParse(text, out int v) ? v : fallback;
}
