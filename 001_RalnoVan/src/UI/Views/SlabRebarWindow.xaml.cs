/*
 * Edits a caller-supplied SlabRebarConfig in place through a modal dialog. The constructor
 * localizes the labels and fills the four combo boxes from the caller's bar-type and shape lists.
 * It then copies the config values into the controls. Generate writes every control back into the
 * same Config object and sets DialogResult to true. Cancel sets it to false without calling
 * SaveConfig, so the config keeps its incoming values. The caller reads Config after ShowDialog
 * returns.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Views
{
    public partial class SlabRebarWindow : Window
    {
        /// <summary>
        /// This is the instance the caller passed in, and SaveConfig overwrites its properties, so
        /// edits show up through the caller's own reference.
        /// </summary>
        public SlabRebarConfig Config { get; }

        public SlabRebarWindow(SlabRebarConfig config, List<string> barTypes, List<string> shapes)
        {
            InitializeComponent();
            Config = config;
            ApplyLocalization();

            // The top and bottom combos share one list object. ItemsSource must be set before
            // LoadConfig, because SelectCombo searches Items and would find nothing in an empty
            // combo.
            CmbTopDia.ItemsSource = barTypes;
            CmbBotDia.ItemsSource = barTypes;
            CmbTopShape.ItemsSource = shapes;
            CmbBotShape.ItemsSource = shapes;

            LoadConfig();
        }

        private void ApplyLocalization()
        {
            Title = Lang.Get("Slab_Title");
            LblSectionCover.Text = Lang.Get("Slab_CoverSection");
            LblCoverValue.Text = Lang.Get("Slab_CoverValue");
            TabTopLayer.Header = Lang.Get("Slab_TabTopLayer");
            ChkTopEnable.Content = Lang.Get("Slab_EnableTop");
            TabBotLayer.Header = Lang.Get("Slab_TabBotLayer");
            ChkBotEnable.Content = Lang.Get("Slab_EnableBot");
            LblTopDia.Text = Lang.Get("Slab_Diameter");
            LblTopShape.Text = Lang.Get("Slab_Shape");
            LblTopSpacing.Text = Lang.Get("Slab_Spacing");
            LblBotDia.Text = Lang.Get("Slab_Diameter");
            LblBotShape.Text = Lang.Get("Slab_Shape");
            LblBotSpacing.Text = Lang.Get("Slab_Spacing");
            LblTopNote.Text = Lang.Get("Slab_Note");
            LblBotNote.Text = Lang.Get("Slab_Note");
            BtnGenerate.Content = Lang.Get("Btn_Generate");
            BtnCancel.Content = Lang.Get("Btn_Cancel");
        }

        private void LoadConfig()
        {
            // ToString and the TryParse in ParseDouble both use the current culture, so a value
            // shown here parses back to the same number.
            TxtCover.Text = Config.Cover.ToString();
            ChkTopEnable.IsChecked = Config.EnableTopLayer;
            SelectCombo(CmbTopDia, Config.TopDiameter);
            SelectCombo(CmbTopShape, Config.TopShape);
            TxtTopSpacing.Text = Config.TopSpacing.ToString();
            ChkBotEnable.IsChecked = Config.EnableBottomLayer;
            SelectCombo(CmbBotDia, Config.BotDiameter);
            SelectCombo(CmbBotShape, Config.BotShape);
            TxtBotSpacing.Text = Config.BotSpacing.ToString();
        }

        private void SaveConfig()
        {
            // Unparsable or empty text silently becomes the fallback: 25 for cover and 200 for
            // spacing. For example, "abc" in the cover box saves 25.
            Config.Cover = ParseDouble(TxtCover.Text, 25);
            // IsChecked is a nullable bool, so an indeterminate checkbox is saved as false.
            Config.EnableTopLayer = ChkTopEnable.IsChecked == true;
            // When nothing is selected, such as with an empty bar-type list, an empty string is
            // stored rather than null.
            Config.TopDiameter = CmbTopDia.SelectedItem?.ToString() ?? "";
            Config.TopShape = CmbTopShape.SelectedItem?.ToString() ?? "";
            Config.TopSpacing = ParseDouble(TxtTopSpacing.Text, 200);
            Config.EnableBottomLayer = ChkBotEnable.IsChecked == true;
            Config.BotDiameter = CmbBotDia.SelectedItem?.ToString() ?? "";
            Config.BotShape = CmbBotShape.SelectedItem?.ToString() ?? "";
            Config.BotSpacing = ParseDouble(TxtBotSpacing.Text, 200);
        }

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            // Saving before DialogResult is set means Config is already updated when ShowDialog
            // returns true. Setting DialogResult needs the window to have been opened with
            // ShowDialog.
            SaveConfig();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Matches items by exact, case-sensitive ToString equality. A null, empty or unmatched
        /// value selects the first item, so a stored "X" against items "A", "B" shows "A". An empty
        /// combo keeps no selection.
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

        /// <summary>
        /// No range check is made, so zero or negative cover and spacing values pass through to
        /// Config.
        /// </summary>
        private static double ParseDouble(string text, double fallback)
        {
            return double.TryParse(text, out double v) ? v : fallback;
        }
    }
}
