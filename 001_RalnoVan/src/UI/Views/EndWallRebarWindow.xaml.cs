/*
 * Edits an EndWallRebarConfig in place. The constructor fills the two combo boxes from the given
 * lists, LoadConfig copies the config into the controls, and Create writes the controls back
 * through SaveConfig before closing with DialogResult true. Cancel closes with false and skips
 * SaveConfig. The auto bend length option still writes Config.BendLength whenever it recomputes,
 * both on load and when the box is ticked. With that option on, the bend length is 40 times a
 * diameter read from the selected bar type name, and 400 is used when the product is below 100.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RalnoVan.UI.Views
{
    public partial class EndWallRebarWindow : Window
    {
        /// <summary>
        /// This is the same object the caller passed in, and the caller reads its updated fields
        /// after the dialog returns true.
        /// </summary>
        public Models.EndWallRebarConfig Config { get; }

        public EndWallRebarWindow(Models.EndWallRebarConfig config, List<string> barTypes, List<string> shapes)
        {
            InitializeComponent();
            Config = config;

            ApplyLocalization();
            // The items are set before LoadConfig so that SelectCombo can find the stored names.
            CmbRebarType.ItemsSource = barTypes;
            CmbRebarShape.ItemsSource = shapes;
            LoadConfig();
        }

        private void ApplyLocalization()
        {
            Title = Localization.Lang.Get("EndWall_Title");
            LblTitle.Text = Localization.Lang.Get("EndWall_Title");
            LblRebarType.Text = Localization.Lang.Get("EndWall_RebarType");
            LblRebarShape.Text = Localization.Lang.Get("EndWall_RebarShape");
            LblPartition.Text = Localization.Lang.Get("EndWall_Partition");
            LblCover.Text = Localization.Lang.Get("EndWall_Cover");
            LblSpacing.Text = Localization.Lang.Get("EndWall_Spacing");
            LblBendLength.Text = Localization.Lang.Get("EndWall_BendLength");
            ChkAuto40D.Content = Localization.Lang.Get("EndWall_Auto40D");
            LblCreationMode.Text = Localization.Lang.Get("EndWall_CreationMode");
            RbBothSides.Content = Localization.Lang.Get("EndWall_BothSides");
            RbOneSide.Content = Localization.Lang.Get("EndWall_OneSide");
            BtnCreate.Content = Localization.Lang.Get("EndWall_BtnCreate");
            BtnCancel.Content = Localization.Lang.Get("Btn_Cancel");
        }

        private void LoadConfig()
        {
            TxtPartition.Text = Config.Partition;
            TxtCover.Text = Config.Cover.ToString();
            TxtSpacing.Text = Config.Spacing.ToString();
            TxtBendLength.Text = Config.BendLength.ToString();
            ChkAuto40D.IsChecked = Config.AutoBendLength;
            // The text box is locked while the bend length is computed automatically.
            TxtBendLength.IsEnabled = !Config.AutoBendLength;
            RbBothSides.IsChecked = Config.BothSides;
            RbOneSide.IsChecked = !Config.BothSides;

            // Select combo items
            SelectCombo(CmbRebarType, Config.RebarType);
            SelectCombo(CmbRebarShape, Config.RebarShape);
            // Runs after the combo selection because UpdateAutoBendLength reads the chosen bar
            // type.
            if (Config.AutoBendLength) UpdateAutoBendLength();
        }

        private void SaveConfig()
        {
            Config.RebarType = CmbRebarType.SelectedItem?.ToString() ?? "";
            Config.RebarShape = CmbRebarShape.SelectedItem?.ToString() ?? "";
            Config.Partition = TxtPartition.Text;
            // Text that fails to parse falls back to 25 for cover, 200 for spacing and 400 for
            // bend length. These parses use the current culture, unlike the invariant diameter
            // parse.
            Config.Cover = ParseDouble(TxtCover.Text, 25);
            Config.Spacing = ParseDouble(TxtSpacing.Text, 200);
            Config.AutoBendLength = ChkAuto40D.IsChecked ?? false;
            Config.BothSides = RbBothSides.IsChecked ?? false;
            // With auto on, the typed bend text is ignored and the value is recomputed from the
            // current bar type.
            if (Config.AutoBendLength) UpdateAutoBendLength();
            else Config.BendLength = ParseDouble(TxtBendLength.Text, 400);
        }

        private void ChkAuto40D_Changed(object sender, RoutedEventArgs e)
        {
            bool auto = ChkAuto40D.IsChecked ?? false;
            // Unticking only unlocks the box and keeps the last computed value as text.
            TxtBendLength.IsEnabled = !auto;
            if (auto) UpdateAutoBendLength();
        }

        private void UpdateAutoBendLength()
        {
            string selected = CmbRebarType.SelectedItem?.ToString() ?? "";
            double dia = ExtractDiameterFromName(selected);
            // A type named "D16" gives 16 × 40 = 640. "T2" gives 80, which is below 100, so 400 is
            // used. A name with no digits gives 10 × 40 = 400.
            double bend = dia * 40;
            if (bend < 100) bend = 400;
            TxtBendLength.Text = bend.ToString("0");
            Config.BendLength = bend;
        }

        /// <summary>
        /// Takes the first run of digits, counting dots only after a digit, e.g. "T12.5 bar" gives
        /// 12.5. With no digits the result is 10. Parsing uses the invariant culture.
        /// </summary>
        private static double ExtractDiameterFromName(string name)
        {
            var digits = "";
            bool foundNum = false;
            foreach (char c in name)
            {
                // A dot before the first digit is skipped, but a second dot is still collected, so
                // "12.5.3" fails to parse and gives 10.
                if (char.IsDigit(c) || (c == '.' && foundNum))
                { digits += c; foundNum = true; }
                else if (foundNum)
                    break;
            }
            return double.TryParse(digits, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 10;
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            SaveConfig();
            // Setting DialogResult requires the window to be shown with ShowDialog, and Close
            // follows it.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Selects the item whose ToString equals value. An empty value or no match selects the
        /// first item. An empty list leaves nothing selected, which SaveConfig then stores as an
        /// empty string.
        /// </summary>
        private static void SelectCombo(ComboBox cmb, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
                return;
            }
            for (int i = 0; i < cmb.Items.Count; i++)
            {
                if (cmb.Items[i]?.ToString() == value)
                {
                    cmb.SelectedIndex = i;
                    return;
                }
            }
            if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
        }

        private static double ParseDouble(string text, double fallback)
            => double.TryParse(text, out var v) ? v : fallback;
    }
}
