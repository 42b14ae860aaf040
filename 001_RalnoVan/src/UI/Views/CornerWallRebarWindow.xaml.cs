/*
 * Edits a CornerWallRebarConfig in a dialog. The constructor fills the rebar-type list and copies
 * the config into the fields. Create writes the fields back into the same object the caller passed
 * in, so the caller sees the changes through its own reference. Leg length can be typed, or
 * derived as 40 times a diameter read from the selected bar-type name. In that auto mode the text
 * box is disabled, and Config.LegLength is written each time the value is recomputed, even before
 * Create.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace RalnoVan.UI.Views
{
    public partial class CornerWallRebarWindow : Window
    {
        public Models.CornerWallRebarConfig Config { get; }

        /// <summary>
        /// ItemsSource must be set before LoadConfig so that SelectCombo can find Config.RebarType
        /// among the items.
        /// </summary>
        public CornerWallRebarWindow(Models.CornerWallRebarConfig config, List<string> barTypes)
        {
            InitializeComponent();
            Config = config;
            ApplyLocalization();
            CmbRebarType.ItemsSource = barTypes;
            LoadConfig();
        }

        private void ApplyLocalization()
        {
            Title = Localization.Lang.Get("CornerWall_Title");
            LblTitle.Text = Localization.Lang.Get("CornerWall_Title");
            LblRebarType.Text = Localization.Lang.Get("CornerWall_RebarType");
            LblPartition.Text = Localization.Lang.Get("CornerWall_Partition");
            LblCover.Text = Localization.Lang.Get("CornerWall_Cover");
            LblSpacing.Text = Localization.Lang.Get("CornerWall_Spacing");
            LblLegLength.Text = Localization.Lang.Get("CornerWall_LegLength");
            ChkAuto40D.Content = Localization.Lang.Get("CornerWall_Auto40D");
            BtnCreate.Content = Localization.Lang.Get("CornerWall_BtnCreate");
            BtnCancel.Content = Localization.Lang.Get("Btn_Cancel");
        }

        private void LoadConfig()
        {
            TxtPartition.Text = Config.Partition;
            TxtCover.Text = Config.Cover.ToString();
            TxtSpacing.Text = Config.Spacing.ToString();
            TxtLegLength.Text = Config.LegLength.ToString();
            ChkAuto40D.IsChecked = Config.AutoLegLength;
            TxtLegLength.IsEnabled = !Config.AutoLegLength;
            SelectCombo(CmbRebarType, Config.RebarType);
            // This runs after SelectCombo because it reads the selected bar type. In auto mode it
            // overwrites Config.LegLength with the 40×diameter value.
            if (Config.AutoLegLength) UpdateAutoLegLength();
        }

        /// <summary>
        /// Unparsable numbers fall back to 25 cover, 200 spacing and 400 leg length. With no bar
        /// type selected, RebarType becomes an empty string.
        /// </summary>
        private void SaveConfig()
        {
            Config.RebarType = CmbRebarType.SelectedItem?.ToString() ?? "";
            Config.Partition = TxtPartition.Text;
            Config.Cover = ParseDouble(TxtCover.Text, 25);
            Config.Spacing = ParseDouble(TxtSpacing.Text, 200);
            Config.AutoLegLength = ChkAuto40D.IsChecked == true;
            if (Config.AutoLegLength) UpdateAutoLegLength();
            else Config.LegLength = ParseDouble(TxtLegLength.Text, 400);
        }

        /// <summary>
        /// The leg length is re-derived only when switching to auto; switching off keeps the last
        /// value in the box for editing.
        /// </summary>
        private void ChkAuto40D_Changed(object sender, RoutedEventArgs e)
        {
            bool auto = ChkAuto40D.IsChecked == true;
            TxtLegLength.IsEnabled = !auto;
            if (auto) UpdateAutoLegLength();
        }

        /// <summary>
        /// Example: "D16" gives 16 × 40 = 640. A diameter below 2.5 gives under 100 and is replaced
        /// by 400. A name without digits parses as 10 and so also yields 400.
        /// </summary>
        private void UpdateAutoLegLength()
        {
            string typeName = CmbRebarType.SelectedItem?.ToString() ?? "";
            double dia = ExtractDiameterFromName(typeName);
            double legL = dia * 40.0;
            if (legL < 100.0) legL = 400.0;
            TxtLegLength.Text = legL.ToString("0");
            Config.LegLength = legL;
        }

        /// <summary>
        /// Takes the first run of digits, allowing dots once a digit has been seen, and stops at
        /// the next other character: "Ø12.5 mm" yields 12.5 and "D10-500" yields 10. A run that
        /// fails to parse, such as "12.5.3", or a name with no digit returns 10.
        /// </summary>
        private static double ExtractDiameterFromName(string name)
        {
            string numStr = "";
            bool found = false;
            foreach (char c in name)
            {
                if (char.IsDigit(c) || (c == '.' && found)) { numStr += c; found = true; }
                else if (found) break;
            }
            return double.TryParse(numStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 10;
        }

        /// <summary>
        /// SaveConfig runs before DialogResult is set, so Config holds the entered values by the
        /// time the dialog returns true.
        /// </summary>
        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            SaveConfig();
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Config is not written back here, but in auto mode Config.LegLength may already have been
        /// changed by UpdateAutoLegLength.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Items are matched by their ToString text. An empty value or no match selects the first
        /// item, and an empty list leaves nothing selected, so SaveConfig then stores an empty
        /// type.
        /// </summary>
        private static void SelectCombo(System.Windows.Controls.ComboBox cmb, string value)
        {
            if (string.IsNullOrEmpty(value)) { if (cmb.Items.Count > 0) cmb.SelectedIndex = 0; return; }
            for (int i = 0; i < cmb.Items.Count; i++)
                if (cmb.Items[i]?.ToString() == value) { cmb.SelectedIndex = i; return; }
            if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
        }

        /// <summary>
        /// Parses with the current culture, unlike ExtractDiameterFromName, which uses the
        /// invariant culture.
        /// </summary>
        private static double ParseDouble(string text, double fallback)
            => double.TryParse(text, out double v) ? v : fallback;
    }
}
