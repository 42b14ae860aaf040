/*
 * Shows a dialog that edits a ColumnRebarConfig in place, covering main bars, stirrups and the
 * column-ending option. The constructor fills the combos, loads the config into the controls and
 * then sets the ending description. Generate writes the controls back into the same config object
 * and closes with DialogResult true. Cancel closes with false and leaves the config unchanged.
 */
using System.Collections.Generic;
using System.Windows;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Views;

public partial class ColumnRebarWindow : Window
{
    /// <summary>
    /// The caller's own object. SaveConfig overwrites its fields, so the caller sees the edits
    /// through the reference it passed in.
    /// </summary>
    public ColumnRebarConfig Config { get; }

    public ColumnRebarWindow(ColumnRebarConfig config,
                             List<string> barTypes, List<string> shapes, List<string> partitions)
    {
        // Creates the named controls, so it must come before any access to them.
        InitializeComponent();
        Config = config;
        ApplyLocalization();

        CmbPartition.ItemsSource = partitions;
        if (partitions.Count > 0) CmbPartition.SelectedIndex = 0;

        // ItemsSource is assigned before LoadConfig so that SelectCombo can find matching items.
        CmbMainBarType.ItemsSource = barTypes;
        CmbStirrupType.ItemsSource = barTypes;
        CmbMainShape.ItemsSource = shapes;
        CmbStirrupShape.ItemsSource = shapes;

        LoadConfig();
        // Runs after LoadConfig so the description matches the loaded IsTopColumn value rather
        // than the checkbox's initial state.
        UpdateEndingDescription();
    }

    private void ApplyLocalization()
    {
        Title = Lang.Get("ColRebar_Title");
        LblPartition.Text = Lang.Get("ColRebar_Partition");
        LblCover.Text = Lang.Get("ColRebar_Cover");
        TabMainBars.Header = Lang.Get("ColRebar_TabMainBars");
        LblMainBarType.Text = Lang.Get("ColRebar_BarType");
        LblMainShape.Text = Lang.Get("ColRebar_Shape");
        LblNumBars.Text = Lang.Get("ColRebar_NumBars");
        TabStirrups.Header = Lang.Get("ColRebar_TabStirrups");
        LblStirrupType.Text = Lang.Get("ColRebar_BarType");
        LblStirrupShape.Text = Lang.Get("ColRebar_Shape");
        LblStirrupSpacing.Text = Lang.Get("Stirrup_Spacing");
        ChkBothSides.Content = Lang.Get("Stirrup_BothSides");
        LblSpacingHint.Text = Lang.Get("Stirrup_Hint");
        LblSpacingExample.Text = Lang.Get("Stirrup_Example");
        TabEnding.Header = Lang.Get("ColRebar_TabEnding");
        ChkTopColumn.Content = Lang.Get("ColRebar_IsTopColumn");
        LblDescTitle.Text = Lang.Get("ColRebar_Description");
        BtnGenerate.Content = Lang.Get("Btn_Generate");
        BtnCancel.Content = Lang.Get("Btn_Cancel");
    }

    private void LoadConfig()
    {
        TxtCover.Text = Config.Cover.ToString();
        SelectCombo(CmbMainBarType, Config.MainBarType);
        SelectCombo(CmbMainShape, Config.MainBarShape);
        TxtNumBars.Text = Config.NumberOfBars.ToString();
        SelectCombo(CmbStirrupType, Config.StirrupBarType);
        SelectCombo(CmbStirrupShape, Config.StirrupShape);
        // Stirrup spacing is raw text and is copied without parsing. SaveConfig only trims it.
        TxtStirrupSpacing.Text = Config.StirrupSpacing;
        ChkBothSides.IsChecked = Config.StirrupBothSides;
        ChkTopColumn.IsChecked = Config.IsTopColumn;
    }

    private void SaveConfig()
    {
        // Unparsable cover or bar-count text becomes 30.0 and 4. Negative values pass through
        // unchanged.
        Config.Cover = ParseDouble(TxtCover.Text, 30.0);
        Config.MainBarType = CmbMainBarType.SelectedItem?.ToString() ?? "";
        Config.MainBarShape = CmbMainShape.SelectedItem?.ToString() ?? "";
        Config.NumberOfBars = ParseInt(TxtNumBars.Text, 4);
        Config.StirrupBarType = CmbStirrupType.SelectedItem?.ToString() ?? "";
        Config.StirrupShape = CmbStirrupShape.SelectedItem?.ToString() ?? "";
        // The default pattern applies only when Text is null, so an empty box stores an empty
        // string.
        Config.StirrupSpacing = TxtStirrupSpacing.Text?.Trim() ?? "4@0.05, 3@0.10, 2@0.15, 1@0.17, R@0.20";
        // IsChecked is a nullable bool, and a null state is saved as false.
        Config.StirrupBothSides = ChkBothSides.IsChecked ?? false;
        Config.IsTopColumn = ChkTopColumn.IsChecked ?? false;
    }

    /// <summary>
    /// Picks one of two localized texts from the current checkbox state. A checked box shows the
    /// top-column text, while an unchecked or null state shows the splice text.
    /// </summary>
    private void UpdateEndingDescription()
    {
        LblDescText.Text = (ChkTopColumn.IsChecked ?? false)
            ? Lang.Get("ColRebar_DescTop")
            : Lang.Get("ColRebar_DescSplice");
    }

    /// <summary>
    /// Keeps the description in step with the checkbox whenever this handler is raised.
    /// </summary>
    private void ChkTopColumn_Changed(object sender, RoutedEventArgs e) => UpdateEndingDescription();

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
    /// Matches by ToString. An empty value or no match falls back to the first item, if any.
    /// </summary>
    private static void SelectCombo(System.Windows.Controls.ComboBox cmb, string value)
    {
        if (string.IsNullOrEmpty(value)) { if (cmb.Items.Count > 0) cmb.SelectedIndex = 0; return; }
        for (int i = 0; i < cmb.Items.Count; i++)
            if (cmb.Items[i]?.ToString() == value) { cmb.SelectedIndex = i; return; }
        if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
    }

    private static double ParseDouble(string text, double fallback)
        => double.TryParse(text, out double v) ? v : fallback;

    private static int ParseInt(string text, int fallback)
        => int.TryParse(text, out int v) ? v : fallback;
}
