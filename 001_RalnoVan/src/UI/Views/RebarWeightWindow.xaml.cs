/*
 * Shows a running rebar weight total in kilograms and tonnes and lets the user grow or replace it
 * through caller-supplied callbacks. Each callback runs while the window is hidden. Its returned
 * kilograms are folded into _totalKg, UpdateDisplay refreshes both text lines, and the window is
 * then shown modally again. Copy puts the same figures on the clipboard.
 */
using System;
using System.Windows;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    public partial class RebarWeightWindow : Window
    {
        private double _totalKg;
        /// <summary>
        /// Both callbacks are optional; when one is null its button does nothing.
        /// </summary>
        private readonly Func<double> _addSelection;
        private readonly Func<double> _reSelect;

        public RebarWeightWindow(double totalKg, Func<double> addSelection = null, Func<double> reSelect = null)
        {
            InitializeComponent();
            _totalKg = totalKg;
            _addSelection = addSelection;
            _reSelect = reSelect;

            ApplyLocalization();
            UpdateDisplay();
        }

        private void ApplyLocalization()
        {
            Title = Lang.Get("RebarWeight_Title");
            TxtTitle.Text = Lang.Get("RebarWeight_Header");
            LblWeightKg.Text = Lang.Get("RebarWeight_LblWeightKg");
            BtnAddSelection.Content = Lang.Get("RebarWeight_BtnAdd");
            BtnReSelect.Content = Lang.Get("RebarWeight_BtnReSelect");
            BtnCopy.Content = Lang.Get("RebarWeight_BtnCopy");
            BtnClose.Content = Lang.Get("RebarWeight_BtnClose");
        }

        private void UpdateDisplay()
        {
            // N2 and N3 follow the current culture, so in en-US 2500 kg shows as 2,500.00 kg and
            // (2.500 Ton).
            TxtWeightKg.Text = $"{_totalKg:N2} kg";
            double ton = _totalKg / 1000.0;
            TxtWeightTon.Text = $"({ton:N3} Ton)";
        }

        private void BtnAddSelection_Click(object sender, RoutedEventArgs e)
        {
            if (_addSelection == null) return;
            Hide();
            // The returned weight is added, not assigned: a 1000 kg total plus a returned 250
            // gives 1250 kg.
            double addedKg = _addSelection();
            _totalKg += addedKg;
            UpdateDisplay();
            ShowDialog();
        }

        private void BtnReSelect_Click(object sender, RoutedEventArgs e)
        {
            if (_reSelect == null) return;
            Hide();
            double resultKg = _reSelect();
            // A negative result keeps the previous total, so a callback can return, for example,
            // -1 to leave the figure unchanged.
            if (resultKg >= 0) _totalKg = resultKg;
            UpdateDisplay();
            ShowDialog();
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            double ton = _totalKg / 1000.0;
            string text = $"{Lang.Get("RebarWeight_Header")}\n{Lang.Get("RebarWeight_LblWeightKg")}: {_totalKg:N2} kg\n" +
                          $"({ton:N3} Ton)";
            Clipboard.SetText(text);
            MessageBox.Show(Lang.Get("RebarWeight_CopiedMsg"),
                "RalnoVan", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
