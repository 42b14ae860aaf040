/*
 * Edits a caller-supplied WallRebarConfig in place through a modal dialog, following the same
 * pattern as the slab dialog. The constructor localizes labels and fills the partition, diameter
 * and shape combos from the caller's lists, then loads the config into the controls. Generate
 * copies cover, layer count, diameter, shape and spacing back into Config and sets DialogResult to
 * true. Cancel sets it to false without saving.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Views
{
    public partial class WallRebarWindow : Window
    {
        /// <summary>
        /// The caller's own instance, which SaveConfig overwrites.
        /// </summary>
        public WallRebarConfig Config { get; }

        public WallRebarWindow(WallRebarConfig config, List<string> barTypes, List<string> shapes, List<string> partitions)
        {
            InitializeComponent();
            Config = config;
            ApplyLocalization();

            // All three lists are bound before LoadConfig so that SelectCombo can search populated
            // Items.
            CmbPartition.ItemsSource = partitions;
            CmbDiameter.ItemsSource = barTypes;
            CmbShape.ItemsSource = shapes;

            LoadConfig();
        }

        private void ApplyLocalization()
        {
            Title = Lang.Get("Wall_Title");
            LblSection1.Text = Lang.Get("Wall_GeneralSettings");
            LblPartition.Text = Lang.Get("Wall_Partition");
            LblCover.Text = Lang.Get("Wall_Cover");
            LblLayers.Text = Lang.Get("Wall_Layers");
            Rb1Layer.Content = Lang.Get("Wall_1Layer");
            Rb2Layers.Content = Lang.Get("Wall_2Layers");
            LblSection2.Text = Lang.Get("Wall_RebarDetails");
            LblDiameter.Text = Lang.Get("Wall_Diameter");
            LblShape.Text = Lang.Get("Wall_Shape");
            LblSpacing.Text = Lang.Get("Wall_Spacing");
            BtnGenerate.Content = Lang.Get("Btn_Generate");
            BtnCancel.Content = Lang.Get("Btn_Cancel");
        }

        private void LoadConfig()
        {
            TxtCover.Text = Config.Cover.ToString();
            TxtSpacing.Text = Config.Spacing.ToString();
            // Both radio buttons are set explicitly, so exactly one is checked whatever the XAML
            // default was.
            Rb2Layers.IsChecked = Config.TwoLayers;
            Rb1Layer.IsChecked = !Config.TwoLayers;
            SelectCombo(CmbDiameter, Config.Diameter);
            SelectCombo(CmbShape, Config.Shape);
            // The partition selection is always reset to the first entry and is not read from
            // Config.
            if (CmbPartition.Items.Count > 0) CmbPartition.SelectedIndex = 0;
        }

        private void SaveConfig()
        {
            // Bad or empty text falls back to 25 for cover and 200 for spacing. For example, a
            // spacing of "1,5,0" that fails to parse saves 200.
            Config.Cover = ParseDouble(TxtCover.Text, 25);
            // Only Rb2Layers is read, so the one-layer choice is stored as TwoLayers false.
            Config.TwoLayers = Rb2Layers.IsChecked == true;
            Config.Diameter = CmbDiameter.SelectedItem?.ToString() ?? "";
            Config.Shape = CmbShape.SelectedItem?.ToString() ?? "";
            Config.Spacing = ParseDouble(TxtSpacing.Text, 200);
        }

        /// <summary>
        /// Config is saved before DialogResult is set, so it is ready when ShowDialog returns true.
        /// The window must have been opened with ShowDialog.
        /// </summary>
        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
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
        /// Exact, case-sensitive ToString match. A null, empty or unmatched value falls back to the
        /// first item, and an empty combo is left unselected.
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
        /// Parses with the current culture and applies no range limits.
        /// </summary>
        private static double ParseDouble(string text, double fallback)
        {
            return double.TryParse(text, out double v) ? v : fallback;
        }
    }
}
