/*
 * Edits a BeamRebarConfig for a curved beam in a dialog: cover, top and bottom main bar diameters
 * and counts, stirrup diameter, spacing text and a both-sides flag. The constructor binds the
 * partition list, and one shared bar-type list to the three diameter combos, then copies the
 * config into the controls. Generate writes the controls back into the same object the caller
 * passed in and closes with a true result. Cancel closes with false and leaves Config as it was.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using RalnoVan.Models;

namespace RalnoVan.UI.Views
{
    public partial class CurveBeamRebarWindow : Window
    {
        public BeamRebarConfig Config { get; }

        /// <summary>
        /// The bar-type list must be bound before LoadConfig so that SelectCombo can find the
        /// stored diameters. The partition combo selects its first entry when the list has any.
        /// </summary>
        public CurveBeamRebarWindow(BeamRebarConfig config, List<string> barTypes,
            List<string> shapes, List<string> partitions)
        {
            InitializeComponent();
            Config = config;
            ApplyLocalization();

            CmbPartition.ItemsSource = partitions;
            if (partitions.Count > 0) CmbPartition.SelectedIndex = 0;

            CmbTopMainDia.ItemsSource = barTypes;
            CmbBotMainDia.ItemsSource = barTypes;
            CmbStirrupDia.ItemsSource = barTypes;

            LoadConfig();
        }

        private void ApplyLocalization()
        {
            Title = Localization.Lang.Get("CurveBeam_Title");
            LblGeneralSettings.Text = Localization.Lang.Get("Beam_GeneralSettings");
            LblPartition.Text = Localization.Lang.Get("Beam_Partition");
            LblCover.Text = Localization.Lang.Get("Beam_Cover");
            TabTopBars.Header = Localization.Lang.Get("Beam_TabTopBars");
            TabBotBars.Header = Localization.Lang.Get("Beam_TabBotBars");
            TabStirrups.Header = Localization.Lang.Get("Beam_TabStirrups");
            LblTopMain.Text = Localization.Lang.Get("Beam_TopMain");
            LblBotMain.Text = Localization.Lang.Get("Beam_BotMain");
            LblStirrupConfig.Text = Localization.Lang.Get("Beam_StirrupConfig");
            LblTopMainDia.Text = Localization.Lang.Get("Beam_Diameter");
            LblTopMainCount.Text = Localization.Lang.Get("Beam_Count");
            LblBotMainDia.Text = Localization.Lang.Get("Beam_Diameter");
            LblBotMainCount.Text = Localization.Lang.Get("Beam_Count");
            LblStirrupDia.Text = Localization.Lang.Get("Beam_Diameter");
            LblStirrupSpacing.Text = Localization.Lang.Get("Stirrup_Spacing");
            ChkBothSides.Content = Localization.Lang.Get("Stirrup_BothSides");
            LblSpacingHint.Text = Localization.Lang.Get("Stirrup_Hint");
            LblSpacingExample.Text = Localization.Lang.Get("Stirrup_Example");
            BtnGenerate.Content = Localization.Lang.Get("Btn_Generate");
            BtnCancel.Content = Localization.Lang.Get("Btn_Cancel");
        }

        /// <summary>
        /// Stirrup spacing is kept as free text and is shown and saved without parsing.
        /// </summary>
        private void LoadConfig()
        {
            TxtCover.Text = Config.Cover.ToString();
            SelectCombo(CmbTopMainDia, Config.TopMainDiameter);
            TxtTopMainCount.Text = Config.TopMainCount.ToString();
            SelectCombo(CmbBotMainDia, Config.BotMainDiameter);
            TxtBotMainCount.Text = Config.BotMainCount.ToString();
            SelectCombo(CmbStirrupDia, Config.StirrupDiameter);
            TxtStirrupSpacing.Text = Config.StirrupSpacing;
            ChkBothSides.IsChecked = Config.StirrupBothSides;
        }

        /// <summary>
        /// Unparsable cover falls back to 30 and unparsable counts to 3. A combo with nothing
        /// selected stores an empty diameter string. Counts are not range-checked, so "0" or "-2"
        /// are saved as typed.
        /// </summary>
        private void SaveConfig()
        {
            Config.Cover = ParseDouble(TxtCover.Text, 30);
            Config.TopMainDiameter = CmbTopMainDia.SelectedItem?.ToString() ?? "";
            Config.TopMainCount = ParseInt(TxtTopMainCount.Text, 3);
            Config.BotMainDiameter = CmbBotMainDia.SelectedItem?.ToString() ?? "";
            Config.BotMainCount = ParseInt(TxtBotMainCount.Text, 3);
            Config.StirrupDiameter = CmbStirrupDia.SelectedItem?.ToString() ?? "";
            // The default pattern applies only if Text is null. An empty or blank box is trimmed
            // to an empty string and saved as such.
            Config.StirrupSpacing = TxtStirrupSpacing.Text?.Trim()
                ?? "4@0.05, 3@0.10, 2@0.15, 1@0.17, R@0.20";
            Config.StirrupBothSides = ChkBothSides.IsChecked == true;
        }

        /// <summary>
        /// SaveConfig runs first so that Config holds the entered values by the time the dialog
        /// returns true.
        /// </summary>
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
        /// Items are matched by their ToString text. An empty or unmatched value falls back to the
        /// first item, and an empty list leaves nothing selected.
        /// </summary>
        private static void SelectCombo(System.Windows.Controls.ComboBox cmb, string value)
        {
            if (string.IsNullOrEmpty(value)) { if (cmb.Items.Count > 0) cmb.SelectedIndex = 0; return; }
            for (int i = 0; i < cmb.Items.Count; i++)
                if (cmb.Items[i]?.ToString() == value) { cmb.SelectedIndex = i; return; }
            if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
        }

        /// <summary>
        /// Both parsers use the current culture, so the decimal separator follows the user's
        /// settings, and a value such as "1,5" may parse differently across locales.
        /// </summary>
        private static double ParseDouble(string text, double fallback)
            => double.TryParse(text, out double v) ? v : fallback;

        private static int ParseInt(string text, int fallback)
            => int.TryParse(text, out int v) ? v : fallback;
    }
}
