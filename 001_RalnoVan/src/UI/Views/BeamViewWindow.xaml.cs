/*
 * Gathers the options for beam view creation. Two check boxes choose the long and cross sections,
 * and a text box gives the offset in millimetres. Generate copies the choices into the properties
 * and returns true; the offset replaces its default of 500 only when it parses to a positive
 * number.
 */
using System.Windows;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Dialog for configuring beam view creation options (long/cross section + offset distance).
    /// </summary>
    public partial class BeamViewWindow : Window
    {
        public bool CreateLongSection { get; private set; } = true;
        public bool CreateCrossSection { get; private set; } = true;
        public double OffsetMm { get; private set; } = 500;

        public BeamViewWindow()
        {
            InitializeComponent();
            ApplyLocalization();
        }

        private void ApplyLocalization()
        {
            Title = Lang.Get("View_BeamTitle");
            LblHeader.Text = Lang.Get("View_BeamHeader");
            ChkLong.Content = Lang.Get("View_LongSection");
            ChkCross.Content = Lang.Get("View_CrossSection");
            LblOffset.Text = Lang.Get("View_Offset");
            BtnGenerate.Content = Lang.Get("Btn_Generate");
            BtnCancel.Content = Lang.Get("Btn_Cancel");
        }

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            // A null (indeterminate) check state counts as not selected.
            CreateLongSection = ChkLong.IsChecked == true;
            CreateCrossSection = ChkCross.IsChecked == true;
            // Zero, negative or unparsable text keeps the earlier OffsetMm, which is 500 unless
            // already changed.
            if (double.TryParse(TxtOffset.Text, out double v) && v > 0)
                OffsetMm = v;
            DialogResult = true;
        }

        /// <summary>
        /// Cancel returns false and leaves the properties unchanged.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
