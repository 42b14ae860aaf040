/*
 * Dialog that collects a diameter, a total bar count and a cover for a column; the caller reads
 * DiameterMm, TotalBars and CoverMm after it closes with DialogResult true, or leaves them at
 * their defaults of 600, 8 and 30.
 */
using System.Windows;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    public partial class RColumnTypicalWindow : Window
    {
        public double DiameterMm { get; private set; } = 600;
        public int    TotalBars  { get; private set; } = 8;
        public double CoverMm    { get; private set; } = 30;

        public RColumnTypicalWindow()
        {
            InitializeComponent();
            ApplyLocalization();
        }

        private void ApplyLocalization()
        {
            Title               = Lang.Get("Typical_RColumnTitle");
            LblHeader.Text      = Lang.Get("Typical_RColumnHeader");
            LblDiameter.Text    = Lang.Get("Typical_Diameter");
            LblBars.Text        = Lang.Get("Typical_TotalBars");
            LblCover.Text       = Lang.Get("Typical_Cover");
            BtnGenerate.Content = Lang.Get("Btn_Generate");
            BtnCancel.Content   = Lang.Get("Btn_Cancel");
        }

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            // A field that fails to parse or is not positive keeps its earlier value, so typing
            // "abc" or "-5" for the diameter leaves 600; the dialog still closes with true either
            // way.
            if (double.TryParse(TxtDiameter.Text, out double d) && d > 0) DiameterMm = d;
            if (int.TryParse(TxtBars.Text, out int b) && b > 0)            TotalBars  = b;
            if (double.TryParse(TxtCover.Text, out double c) && c > 0)     CoverMm    = c;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
            => DialogResult = false;
    }
}
