/*
 * Asks for a lap multiplier and a crank slope and exposes them as properties, which keep their
 * defaults of 40 and 10.0 unless Create supplies valid values.
 */
using System.Windows;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    public partial class CrankLapWindow : Window
    {
        public int LapMultiplier { get; private set; } = 40;
        public double CrankSlope { get; private set; } = 10.0;

        public CrankLapWindow()
        {
            InitializeComponent();
            ApplyLocalization();
        }

        private void ApplyLocalization()
        {
            Title = Lang.Get("CrankLap_Title") + " — RalnoVan";
            TxtTitle.Text = Lang.Get("CrankLap_Title");
            LblLapLength.Text = Lang.Get("CrankLap_LapLength");
            LblCrankSlope.Text = Lang.Get("CrankLap_CrankSlope");
            BtnCreate.Content = Lang.Get("CrankLap_BtnCreate");
            BtnCancel.Content = Lang.Get("CrankLap_BtnCancel");
        }

        /// <summary>
        /// Each entry replaces its default only if it parses and is positive. Otherwise the default
        /// stays, and the dialog still returns true.
        /// </summary>
        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(TxtLapLength.Text, out int lap) && lap > 0)
                LapMultiplier = lap;
            if (double.TryParse(TxtCrankSlope.Text, out double slope) && slope > 0)
                CrankSlope = slope;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
