/*
 * Edits a FootingRebarConfig in place through a modal dialog. The constructor first binds the
 * caller's lists to the combo boxes, and only then does LoadConfig copy the config's values into
 * the controls. The Generate button writes every control back into the same config object through
 * SaveConfig before returning true. Cancel returns false without touching the config. Because
 * Config is the object the caller passed in, the caller sees the edits directly, with no copy
 * involved.
 */
using System.Collections.Generic;
using System.Windows;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Views;

/// <summary>
/// Dialog for viewing and editing complex footing rebar configuration.
/// </summary>
public partial class ComplexFootingWindow : Window
{
    public FootingRebarConfig Config { get; }

    /// <summary>
    /// One barTypes list is shared by all five bar-diameter combos, and one shapes list by all
    /// three shape combos.
    /// </summary>
    public ComplexFootingWindow(FootingRebarConfig config, List<string> barTypes, List<string> shapes, List<string> partitions)
    {
        InitializeComponent();
        Config = config;
        ApplyLocalization();

        CmbPartition.ItemsSource = partitions;
        // Preselects the first partition when the list is not empty; an empty list leaves no
        // selection.
        if (partitions.Count > 0) CmbPartition.SelectedIndex = 0;

        CmbTopBar.ItemsSource = barTypes;
        CmbBottomBar.ItemsSource = barTypes;
        CmbSideBar.ItemsSource = barTypes;
        CmbColMainBar.ItemsSource = barTypes;
        CmbColStirrup.ItemsSource = barTypes;
        CmbTopShape.ItemsSource = shapes;
        CmbBottomShape.ItemsSource = shapes;
        CmbSideShape.ItemsSource = shapes;

        // Must run after the ItemsSource assignments, because SelectCombo searches the combo's
        // Items and would find nothing to select before they are bound.
        LoadConfig();
    }

    private void ApplyLocalization()
    {
        Title = Lang.Get("CxFooting_Title");
        GrpGeneral.Text = Lang.Get("Footing_GeneralSettings");
        LblTopMm.Text = Lang.Get("Footing_TopMm");
        LblSideMm.Text = Lang.Get("Footing_SideMm");
        LblBottomMm.Text = Lang.Get("Footing_BottomMm");
        LblPartition.Text = Lang.Get("Footing_Partition");

        TabTop.Header = Lang.Get("Footing_TabTopLayer");
        TabBottom.Header = Lang.Get("Footing_TabBottomLayer");
        TabSide.Header = Lang.Get("Footing_TabSideRebar");
        TabColumn.Header = Lang.Get("Footing_TabColumnRebar");

        ChkEnableTop.Content = Lang.Get("Footing_EnableTopLayer");
        LblTopBar.Text = Lang.Get("Footing_BarDiameter");
        LblTopShape.Text = Lang.Get("Footing_Shape");
        LblTopSpacing.Text = Lang.Get("Footing_SpacingMm");
        ChkTopLeg.Content = Lang.Get("Footing_CustomLeg");

        ChkEnableBottom.Content = Lang.Get("Footing_EnableBottomLayer");
        LblBottomBar.Text = Lang.Get("Footing_BarDiameter");
        LblBottomShape.Text = Lang.Get("Footing_Shape");
        LblBottomSpacing.Text = Lang.Get("Footing_SpacingMm");
        ChkBottomLeg.Content = Lang.Get("Footing_CustomLeg");

        ChkEnableSide.Content = Lang.Get("Footing_EnableSideRebar");
        LblSideBar.Text = Lang.Get("Footing_BarDiameter");
        LblSideShape.Text = Lang.Get("Footing_Shape");
        LblSideBars.Text = Lang.Get("Footing_NumberOfBars");

        ChkEnableColumn.Content = Lang.Get("Footing_EnableColumnRebar");
        LblColCover.Text = Lang.Get("Footing_CoverMm");
        LblColMainBar.Text = Lang.Get("Footing_MainBarDia");
        LblColTotalBars.Text = Lang.Get("Footing_TotalBars");
        LblColStirrup.Text = Lang.Get("Footing_StirrupDia");
        LblColStirrupSpc.Text = Lang.Get("Footing_StirrupSpc");

        BtnGenerate.Content = Lang.Get("Btn_Generate");
        BtnCancel.Content = Lang.Get("Btn_Cancel");
    }

    /// <summary>
    /// Numbers are shown with ToString in the current culture, which is the same culture
    /// ParseDouble uses when reading them back.
    /// </summary>
    private void LoadConfig()
    {
        TxtTopCover.Text = Config.TopCover.ToString();
        TxtSideCover.Text = Config.SideCover.ToString();
        TxtBottomCover.Text = Config.BottomCover.ToString();

        ChkEnableTop.IsChecked = Config.EnableTopLayer;
        SelectCombo(CmbTopBar, Config.TopBarDiameter);
        SelectCombo(CmbTopShape, Config.TopShape);
        TxtTopSpacing.Text = Config.TopSpacing.ToString();
        ChkTopLeg.IsChecked = Config.TopCustomLeg;
        TxtTopLeg.Text = Config.TopCustomLegValue.ToString();

        ChkEnableBottom.IsChecked = Config.EnableBottomLayer;
        SelectCombo(CmbBottomBar, Config.BottomBarDiameter);
        SelectCombo(CmbBottomShape, Config.BottomShape);
        TxtBottomSpacing.Text = Config.BottomSpacing.ToString();
        ChkBottomLeg.IsChecked = Config.BottomCustomLeg;
        TxtBottomLeg.Text = Config.BottomCustomLegValue.ToString();

        ChkEnableSide.IsChecked = Config.EnableSideRebar;
        SelectCombo(CmbSideBar, Config.SideBarDiameter);
        SelectCombo(CmbSideShape, Config.SideShape);
        TxtSideBars.Text = Config.SideNumberOfBars.ToString();

        ChkEnableColumn.IsChecked = Config.EnableColumnRebar;
        TxtColCover.Text = Config.ColumnCover.ToString();
        SelectCombo(CmbColMainBar, Config.ColumnMainBarDia);
        TxtColTotalBars.Text = Config.ColumnTotalBars.ToString();
        SelectCombo(CmbColStirrup, Config.ColumnStirrupDia);
        TxtColStirrupSpc.Text = Config.ColumnStirrupSpacing.ToString();
    }

    /// <summary>
    /// Any field that fails to parse falls back to a fixed default instead of keeping its loaded
    /// value. For example, a blank top cover becomes 50, a blank bottom cover 75, and blank top
    /// spacing 150. Zero and negative numbers parse successfully and are stored as typed.
    /// </summary>
    private void SaveConfig()
    {
        Config.TopCover = ParseDouble(TxtTopCover.Text, 50);
        Config.SideCover = ParseDouble(TxtSideCover.Text, 50);
        Config.BottomCover = ParseDouble(TxtBottomCover.Text, 75);

        Config.EnableTopLayer = ChkEnableTop.IsChecked == true;
        // With no selection, an empty string is stored; the next LoadConfig maps that empty string
        // to the combo's first item.
        Config.TopBarDiameter = CmbTopBar.SelectedItem?.ToString() ?? "";
        Config.TopShape = CmbTopShape.SelectedItem?.ToString() ?? "";
        Config.TopSpacing = ParseDouble(TxtTopSpacing.Text, 150);
        Config.TopCustomLeg = ChkTopLeg.IsChecked == true;
        Config.TopCustomLegValue = ParseDouble(TxtTopLeg.Text, 300);

        Config.EnableBottomLayer = ChkEnableBottom.IsChecked == true;
        Config.BottomBarDiameter = CmbBottomBar.SelectedItem?.ToString() ?? "";
        Config.BottomShape = CmbBottomShape.SelectedItem?.ToString() ?? "";
        Config.BottomSpacing = ParseDouble(TxtBottomSpacing.Text, 150);
        Config.BottomCustomLeg = ChkBottomLeg.IsChecked == true;
        Config.BottomCustomLegValue = ParseDouble(TxtBottomLeg.Text, 300);

        Config.EnableSideRebar = ChkEnableSide.IsChecked == true;
        Config.SideBarDiameter = CmbSideBar.SelectedItem?.ToString() ?? "";
        Config.SideShape = CmbSideShape.SelectedItem?.ToString() ?? "";
        // Integer fields reject decimal text, so "3.5" falls back to 2 bars.
        Config.SideNumberOfBars = ParseInt(TxtSideBars.Text, 2);

        Config.EnableColumnRebar = ChkEnableColumn.IsChecked == true;
        Config.ColumnCover = ParseDouble(TxtColCover.Text, 40);
        Config.ColumnMainBarDia = CmbColMainBar.SelectedItem?.ToString() ?? "";
        Config.ColumnTotalBars = ParseInt(TxtColTotalBars.Text, 6);
        Config.ColumnStirrupDia = CmbColStirrup.SelectedItem?.ToString() ?? "";
        Config.ColumnStirrupSpacing = ParseDouble(TxtColStirrupSpc.Text, 200);
    }

    private void BtnGenerate_Click(object sender, RoutedEventArgs e)
    {
        // The config is written only on Generate, so cancelling leaves it exactly as it was passed
        // in.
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
    /// Matches by comparing each item's ToString with value. With items "12", "16", "20", the value
    /// "16" selects index 1, while "25" or an empty value selects index 0. An empty combo keeps its
    /// current selection.
    /// </summary>
    private static void SelectCombo(System.Windows.Controls.ComboBox cmb, string value)
    {
        if (string.IsNullOrEmpty(value)) { if (cmb.Items.Count > 0) cmb.SelectedIndex = 0; return; }
        for (int i = 0; i < cmb.Items.Count; i++)
        {
            if (cmb.Items[i]?.ToString() == value) { cmb.SelectedIndex = i; return; }
        }
        if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
    }

    /// <summary>
    /// Uses the current culture's number format, so the accepted decimal separator depends on the
    /// user's system settings.
    /// </summary>
    private static double ParseDouble(string text, double fallback) => double.TryParse(text, out var v) ? v : fallback;
    private static int ParseInt(string text, int fallback) => int.TryParse(text, out var v) ? v : fallback;
}
