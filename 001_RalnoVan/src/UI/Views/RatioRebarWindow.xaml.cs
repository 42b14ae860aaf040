/*
 * Shows a read-only summary of volume, mass and their ratio, plus a detail table, in a localized
 * window. The constructor builds the controls, fills their labels from language keys, then writes
 * the passed numbers. Named controls exist only after InitializeComponent, so that call must come
 * first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    public partial class RatioRebarWindow : Window
    {
        public RatioRebarWindow(RatioData data)
        {
            InitializeComponent();
            ApplyLocalization();
            LoadData(data);
        }

        private void ApplyLocalization()
        {
            Title = Lang.Get("RatioRebar_Title");
            TxtTitle.Text = Lang.Get("RatioRebar_Header");
            LblVolume.Text = Lang.Get("RatioRebar_LblVolume");
            LblMass.Text = Lang.Get("RatioRebar_LblMass");
            LblRatio.Text = Lang.Get("RatioRebar_LblRatio");
            LblDetail.Text = Lang.Get("RatioRebar_LblDetail");
            BtnClose.Content = Lang.Get("RatioRebar_BtnClose");
            ColCategory.Header = Lang.Get("RatioRebar_ColCategory");
            ColTypeName.Header = Lang.Get("RatioRebar_ColTypeName");
            ColValue.Header = Lang.Get("RatioRebar_ColValue");
            ColUnit.Header = Lang.Get("RatioRebar_ColUnit");
        }

        /// <summary>
        /// Values arrive already computed; the window only formats them and does not check that the
        /// ratio equals mass over volume.
        /// </summary>
        public record RatioData(
            double VolumeM3,
            double MassKg,
            double RatioKgM3,
            List<DetailItem> Items);

        public record DetailItem(
            string Category,
            string TypeName,
            double Value,
            string Unit);

        private void LoadData(RatioData data)
        {
            // The format keeps at most two decimals and drops trailing zeros, so 12.5 shows as
            // 12.5 m³ and 3.456 as 3.46 m³.
            TxtVolume.Text = $"{data.VolumeM3:0.##} m³";
            TxtMass.Text = $"{data.MassKg:0.##} kg";
            TxtRatio.Text = $"{data.RatioKgM3:0.##} kg/m³";
            // Each item becomes an anonymous row whose Value is preformatted text, so the grid
            // shows rounded strings rather than numbers.
            DgDetail.ItemsSource = data.Items.Select(i => new
            {
                i.Category,
                i.TypeName,
                Value = i.Value.ToString("0.##"),
                i.Unit,
            }).ToList();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
