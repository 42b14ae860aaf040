/*
 * Collects typical beam dimensions, bar counts, stirrup spacing and cover. Each property starts at
 * a fixed default. On Generate, a field overwrites its property only when its text parses to a
 * positive number, so the caller reads the properties after a true result.
 */
using System.Windows;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Dialog for specifying typical beam dimensions, bar counts, stirrup spacing and cover.
    /// </summary>
    public partial class BeamTypicalWindow : Window
    {
        public double WidthMm { get; private set; } = 300;
        public double HeightMm { get; private set; } = 600;
        public int TopBars { get; private set; } = 3;
        public int BottomBars { get; private set; } = 3;
        public double StirrupSpacingMm { get; private set; } = 150;
        public double CoverMm { get; private set; } = 30;

        public BeamTypicalWindow()
        {
            InitializeComponent();
            ApplyLocalization();
        }

        private void ApplyLocalization()
        {
            Title = Lang.Get("Typical_BeamTitle");
            LblHeader.Text = Lang.Get("Typical_BeamHeader");
            LblWidth.Text = Lang.Get("Typical_Width");
            LblHeight.Text = Lang.Get("Typical_Height");
            LblTopBars.Text = Lang.Get("Typical_TopBars");
            LblBotBars.Text = Lang.Get("Typical_BotBars");
            LblStirrup.Text = Lang.Get("Typical_StirrupSpacing");
            LblCover.Text = Lang.Get("Typical_Cover");
            BtnGenerate.Content = Lang.Get("Btn_Generate");
            BtnCancel.Content = Lang.Get("Btn_Cancel");
        }

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            // Text such as "0", "-5" or "abc" leaves WidthMm at 300; the other fields below follow
            // the same rule.
            if (double.TryParse(TxtWidth.Text, out double w) && w > 0) WidthMm = w;
            if (double.TryParse(TxtHeight.Text, out double h) && h > 0) HeightMm = h;
            // Bar counts must parse as whole numbers, so "3.5" keeps the default of 3.
            if (int.TryParse(TxtTopBars.Text, out int t) && t > 0) TopBars = t;
            if (int.TryParse(TxtBotBars.Text, out int b) && b > 0) BottomBars = b;
            if (double.TryParse(TxtStirrup.Text, out double s) && s > 0) StirrupSpacingMm = s;
            if (double.TryParse(TxtCover.Text, out double c) && c > 0) CoverMm = c;
            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }

        /// <summary>
        /// The properties keep their defaults, but the caller gets false and should not read them.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
