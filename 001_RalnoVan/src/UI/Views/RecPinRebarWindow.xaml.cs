/*
 * Lets the user pick one bar type and one shape from caller lists, plus a stirrup spacing text and
 * a both-sides flag, and exposes them through properties that the caller reads after DialogResult
 * true. The bar type defaults to the first entry, and the shape defaults to "M_01" when that entry
 * is present.
 */
using System.Collections.Generic;
using System.Windows;
using RebarPlacement;

namespace RalnoVan.UI.Views
{
    public partial class RecPinRebarWindow : Window
    {
        public string SelectedBarType { get; private set; } = "";
        public string SelectedShape { get; private set; } = "";
        /// <summary>
        /// This default spacing text is kept when the user's entry fails the HasSpacingRules check.
        /// </summary>
        public string StirrupSpacing { get; private set; } = "4@0.05, 3@0.10, 2@0.15, 1@0.17, R@0.20";
        public bool StirrupBothSides { get; private set; } = true;

        public RecPinRebarWindow(List<string> barTypes, List<string> shapes)
        {
            InitializeComponent();

            CmbBarType.ItemsSource = barTypes;
            if (barTypes.Count > 0) CmbBarType.SelectedIndex = 0;

            CmbShape.ItemsSource = shapes;
            int idxM01 = shapes.FindIndex(s => s == "M_01");
            // With no "M_01" the first shape is chosen, and an empty list gets -1, meaning no
            // selection.
            CmbShape.SelectedIndex = idxM01 >= 0 ? idxM01 : (shapes.Count > 0 ? 0 : -1);

            ApplyLocalization();
        }

        private void ApplyLocalization()
        {
            Title = Localization.Lang.Get("RecPin_Title");
            LblBarType.Text = Localization.Lang.Get("RecPin_BarType");
            LblShape.Text = Localization.Lang.Get("RecPin_Shape");
            LblSpacing.Text = Localization.Lang.Get("Stirrup_Spacing");
            ChkBothSides.Content = Localization.Lang.Get("Stirrup_BothSides");
            LblSpacingHint.Text = Localization.Lang.Get("Stirrup_Hint");
            LblSpacingExample.Text = Localization.Lang.Get("Stirrup_Example");
            BtnCreate.Content = Localization.Lang.Get("RecPin_BtnCreate");
            BtnCancel.Content = Localization.Lang.Get("RecPin_BtnCancel");
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            // An empty combo leaves SelectedItem null, which becomes an empty string rather than
            // null.
            SelectedBarType = CmbBarType.SelectedItem as string ?? "";
            SelectedShape = CmbShape.SelectedItem as string ?? "";
            string spacing = TxtStirrupSpacing.Text.Trim();
            if (DialogExtensions.HasSpacingRules(spacing))
                StirrupSpacing = spacing;
            // An indeterminate checkbox state counts as false.
            StirrupBothSides = ChkBothSides.IsChecked ?? false;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
