/*
 * Edits a RoundColumnRebarConfig covering main bars, spiral or hoop bars with their spacing, cover
 * and a top-column flag. The constructor fills the combo boxes from caller lists, and LoadConfig
 * then copies the config's current values into the controls. On Generate, SaveConfig writes the
 * controls back into the same config object the caller passed in, so the caller sees the edits
 * through its own reference. Cancel leaves the config untouched.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Views
{
    public partial class RoundColumnRebarWindow : Window
    {
        public RoundColumnRebarConfig Config { get; }

        public RoundColumnRebarWindow(RoundColumnRebarConfig config,
            List<string> barTypes, List<string> shapes,
            List<string> partitions)
        {
            InitializeComponent();
            Config = config;

            ApplyLocalization();
            CmbPartition.ItemsSource = partitions;
            // The partition list defaults to its first entry; an empty list leaves nothing
            // selected.
            if (partitions.Count > 0) CmbPartition.SelectedIndex = 0;

            CmbMainBarType.ItemsSource = barTypes;
            CmbSpiralType.ItemsSource = barTypes;
            CmbMainShape.ItemsSource = shapes;
            CmbSpiralShape.ItemsSource = shapes;

            // LoadConfig must come after the ItemsSource assignments, since SelectCombo searches
            // the combo items and would find none before them.
            LoadConfig();
        }

        private void ApplyLocalization()
        {
            Title = Lang.Get("RndCol_Title");
            LblPartition.Text = Lang.Get("ColRebar_Partition");
            LblCover.Text = Lang.Get("ColRebar_Cover");
            TabMainBars.Header = Lang.Get("ColRebar_TabMainBars");
            LblMainBarType.Text = Lang.Get("ColRebar_BarType");
            LblMainShape.Text = Lang.Get("ColRebar_Shape");
            LblNumBars.Text = Lang.Get("ColRebar_NumBars");
            TabStirrups.Header = Lang.Get("RndCol_TabHoops");
            LblSpiralType.Text = Lang.Get("ColRebar_BarType");
            LblSpiralShape.Text = Lang.Get("ColRebar_Shape");
            LblStirrupSpacing.Text = Lang.Get("Stirrup_Spacing");
            ChkBothSides.Content = Lang.Get("Stirrup_BothSides");
            LblSpacingHint.Text = Lang.Get("Stirrup_Hint");
            LblSpacingExample.Text = Lang.Get("Stirrup_Example");
            TabEnding.Header = Lang.Get("ColRebar_TabEnding");
            ChkTopColumn.Content = Lang.Get("ColRebar_IsTopColumn");
            BtnGenerate.Content = Lang.Get("Btn_Generate");
            BtnCancel.Content = Lang.Get("Btn_Cancel");
        }

        private void LoadConfig()
        {
            // Cover is written with the current culture's ToString, and ParseDouble reads it back
            // with the same culture.
            TxtCover.Text = Config.Cover.ToString();
            SelectCombo(CmbMainBarType, Config.MainBarType);
            SelectCombo(CmbMainShape, Config.MainBarShape);
            TxtNumBars.Text = Config.NumberOfBars.ToString();
            SelectCombo(CmbSpiralType, Config.SpiralBarType);
            SelectCombo(CmbSpiralShape, Config.SpiralShape);
            TxtStirrupSpacing.Text = Config.StirrupSpacing;
            ChkBothSides.IsChecked = Config.StirrupBothSides;
            ChkTopColumn.IsChecked = Config.IsTopColumn;
        }

        private void SaveConfig()
        {
            // Unparseable cover falls back to 30.0 and an unparseable bar count falls back to 8.
            // Both values parse with the current culture's number format.
            Config.Cover = ParseDouble(TxtCover.Text, 30.0);
            Config.MainBarType = CmbMainBarType.SelectedItem?.ToString() ?? "";
            Config.MainBarShape = CmbMainShape.SelectedItem?.ToString() ?? "";
            Config.NumberOfBars = ParseInt(TxtNumBars.Text, 8);
            Config.SpiralBarType = CmbSpiralType.SelectedItem?.ToString() ?? "";
            Config.SpiralShape = CmbSpiralShape.SelectedItem?.ToString() ?? "";
            // The default spacing text is used only when Text is null; an empty box saves an empty
            // string.
            Config.StirrupSpacing = TxtStirrupSpacing.Text?.Trim() ?? "4@0.05, 3@0.10, 2@0.15, 1@0.17, R@0.20";
            Config.StirrupBothSides = ChkBothSides.IsChecked ?? false;
            Config.IsTopColumn = ChkTopColumn.IsChecked ?? false;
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

        /// <summary>Select exact match or first item as fallback.</summary>
        private static void SelectCombo(ComboBox cmb, string value)
        {
            // A null or empty value, or one with no matching item, selects the first item; an
            // empty combo stays unselected.
            if (string.IsNullOrEmpty(value))
            {
                if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
                return;
            }
            for (int i = 0; i < cmb.Items.Count; i++)
            {
                // Items are compared by their ToString text, so a config value must match the
                // displayed string exactly, including case.
                if (cmb.Items[i]?.ToString() == value) { cmb.SelectedIndex = i; return; }
            }
            if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
        }

        private static double ParseDouble(string text, double fallback)
            => double.TryParse(text, out double v) ? v : fallback;

        private static int ParseInt(string text, int fallback)
            => int.TryParse(text, out int v) ? v : fallback;
    }
}
