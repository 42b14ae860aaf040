/*
 * A modal dialog that edits the PinRebarConfig passed in by the caller. The constructor fills the
 * bar-diameter and shape combo boxes from the given lists, picks default entries, copies the
 * spacing and both-sides values from the config into the controls, then sets the localized labels.
 * Create writes the choices back into that same config object and sets DialogResult to true.
 * Cancel sets it to false without changing the config.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Localization;
using RalnoVan.Models;
using RebarPlacement;

namespace RalnoVan.UI.Views
{
    public partial class PinRebarWindow : Window
    {
        public PinRebarConfig Config { get; }

        public PinRebarWindow(PinRebarConfig config,
                              List<string> barTypes,
                              List<string> shapes)
        {
            InitializeComponent();
            Config = config;
            CbBarDiameter.ItemsSource = barTypes;
            CbBarDiameter.SelectedIndex = barTypes.Count > 0 ? 0 : -1;

            CbRebarShape.ItemsSource = shapes;
            // Prefers "M_01" if present, otherwise the first shape, or no selection (-1) when the
            // list is empty. For ["M_00","M_01"] this gives index 1.
            int idx = shapes.FindIndex(s => s == "M_01");
            CbRebarShape.SelectedIndex = idx >= 0 ? idx : (shapes.Count > 0 ? 0 : -1);

            TxtStirrupSpacing.Text = config.StirrupSpacing;
            ChkBothSides.IsChecked = config.StirrupBothSides;

            ApplyLocalization();
        }

        private void ApplyLocalization()
        {
            Title = Lang.Get("PinRebar_Title");
            LblBarDiameter.Text = Lang.Get("PinRebar_BarDiameter");
            LblRebarShape.Text = Lang.Get("PinRebar_RebarShape");
            LblSpacing.Text = Lang.Get("Stirrup_Spacing");
            ChkBothSides.Content = Lang.Get("Stirrup_BothSides");
            LblSpacingHint.Text = Lang.Get("Stirrup_Hint");
            LblSpacingExample.Text = Lang.Get("Stirrup_Example");
            BtnCreate.Content = Lang.Get("PinRebar_BtnCreate");
            BtnCancel.Content = Lang.Get("PinRebar_BtnCancel");
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, SelectedItem is null, so an empty string is stored instead.
            Config.BarDiameter = CbBarDiameter.SelectedItem as string ?? "";
            Config.RebarShape = CbRebarShape.SelectedItem as string ?? "";
            string spacing = TxtStirrupSpacing.Text.Trim();
            // Spacing text that HasSpacingRules rejects is ignored, so the config keeps its
            // earlier spacing.
            if (DialogExtensions.HasSpacingRules(spacing))
                Config.StirrupSpacing = spacing;
            Config.StirrupBothSides = ChkBothSides.IsChecked == true;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
