using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Helpers;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    public partial class PointLapWindow : Window
    {
        public string SelectedBarType { get; private set; } = "";
        /// <summary>
        /// These defaults are what the caller reads if a field fails to parse.
        /// </summary>
        public double LapMultiplier { get; private set; } = 40.0;
        public double OffsetMm { get; private set; } = 0.0;

        /// <summary>
        /// The preview uses the fixed multiplier, for example 40 × 16 mm = 640 mm.
        /// </summary>
        public PointLapWindow(List<string> barTypes, string currentBarType, double diaMm)
        {
            InitializeComponent();

            // Thiet lap danh sach Bar Type (List of strings)
            CmbBarType.ItemsSource = barTypes;

            // Dat lua chon mac dinh theo loai Bar hien tai cua dai hien tai
            int selectedIndex = barTypes.IndexOf(currentBarType);
            // A current bar type that is not in the list falls back to the first entry.
            CmbBarType.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;

            // Thiet lap gia tri mac dinh
            TxtLapMultiplier.Text = RebarUtils.LapMultiplier.ToString();

            // Vi du: Hien thi gia tri noi co tinh toan duoc
            LblInfo.Text = $"Lap = {RebarUtils.LapMultiplier} × {diaMm} mm = {RebarUtils.LapMultiplier * diaMm} mm";

            ApplyLocalization();
        }

        private void ApplyLocalization()
        {
            Title = Lang.Get("PointLap_Title");
            LblBarType.Text = Lang.Get("PointLap_BarType");
            LblLapMultiplier.Text = Lang.Get("PointLap_LapMultiplier");
            LblOffset.Text = Lang.Get("PointLap_Offset");
            BtnCreate.Content = Lang.Get("PointLap_BtnCreate");
            BtnCancel.Content = Lang.Get("PointLap_BtnCancel");
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            // Lay gia tri tu cac control (ke ca combobox chua string)
            SelectedBarType = CmbBarType.SelectedItem as string ?? "";

            // Non-numeric, zero or negative input keeps the previous multiplier, 40 by default.
            if (double.TryParse(TxtLapMultiplier.Text, out double lapMult) && lapMult > 0)
                LapMultiplier = lapMult;

            // Any parseable number is accepted here, negatives included. Unparseable text leaves
            // the offset at 0.
            if (double.TryParse(TxtOffset.Text, out double off))
                OffsetMm = off;

            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
