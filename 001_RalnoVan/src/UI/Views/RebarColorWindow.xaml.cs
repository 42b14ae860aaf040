/*
 * Edits one colour per rebar diameter and hands the result to the caller through callbacks, so the
 * window itself keeps no model beyond the list bound to LvDiameters. Choosing a partition fetches
 * its diameter names through getDiameters and rebuilds that list in gray. Double-click, Random and
 * Reset change the items in that list, and Apply and Reset read it back and call the caller's
 * delegates. The "<All>" entry is passed on as a null partition. Apply leaves the window open, so
 * several partitions can be coloured in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    public partial class RebarColorWindow : Window
    {
        private readonly List<string> _partitions;
        /// <summary>
        /// Callbacks supplied by the owner; each receives the partition name, or null meaning all
        /// partitions.
        /// </summary>
        private readonly Func<string, List<string>> _getDiameters;
        private readonly Action<Dictionary<string, Color>, string> _applyColors;
        private readonly Action<string> _resetColors;

        public RebarColorWindow(
            List<string> partitions,
            Func<string, List<string>> getDiameters,
            Action<Dictionary<string, Color>, string> applyColors,
            Action<string> resetColors)
        {
            InitializeComponent();
            _partitions   = partitions;
            _getDiameters = getDiameters;
            _applyColors  = applyColors;
            _resetColors  = resetColors;

            // "<All>" is put first so that index 0 means all partitions; GetSelectedPartition
            // turns it back into null.
            var partItems = new List<string> { "<All>" };
            partItems.AddRange(partitions);
            CbPartition.ItemsSource = partItems;
            CbPartition.SelectedIndex = 0;

            ApplyLocalization();
        }

        private void ApplyLocalization()
        {
            Title                 = Lang.Get("RebarColor_Title");
            LblPartition.Text     = Lang.Get("RebarColor_Partition");
            ColDiameter.Header    = Lang.Get("RebarColor_ColDiameter");
            ColColor.Header       = Lang.Get("RebarColor_ColColor");
            LblHint.Text          = Lang.Get("RebarColor_Hint");
            BtnRandomColor.Content = Lang.Get("RebarColor_BtnRandom");
            BtnReset.Content      = Lang.Get("RebarColor_BtnReset");
            BtnApply.Content     = Lang.Get("RebarColor_BtnApply");
            BtnClose.Content      = Lang.Get("RebarColor_BtnClose");
        }

        private string GetSelectedPartition()
        {
            var sel = CbPartition.SelectedItem as string;
            // Returns null both for "<All>" and when nothing is selected.
            return sel == "<All>" ? null : sel;
        }

        private void CbPartition_SelectionChanged(
            object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => RefreshDiameters();

        private void RefreshDiameters()
        {
            string partition = GetSelectedPartition();
            var diameters = _getDiameters(partition);
            // Each refresh starts every diameter at gray, so colours picked but not applied are
            // lost on a partition change, and colours already applied are not read back.
            var items = diameters
                .Select(d => new DiameterColorItem { Name = d, Color = Colors.Gray })
                .ToList();
            LvDiameters.ItemsSource = items;
        }

        private void LvDiameters_MouseDoubleClick(
            object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (LvDiameters.SelectedItem is not DiameterColorItem item) return;

            // The WinForms dialog is seeded with the current RGB; alpha is dropped both ways, so
            // the chosen colour comes back fully opaque.
            var dlg = new Forms.ColorDialog
            {
                Color = System.Drawing.Color.FromArgb(
                    item.Color.R, item.Color.G, item.Color.B),
                FullOpen = false
            };
            if (dlg.ShowDialog() == Forms.DialogResult.OK)
            {
                item.Color = Color.FromRgb(
                    dlg.Color.R, dlg.Color.G, dlg.Color.B);
            }
        }

        private void BtnRandomColor_Click(object sender, RoutedEventArgs e)
        {
            Color[] palette =
            {
                Colors.Red, Colors.Green, Colors.Blue, Colors.Orange,
                Colors.Purple, Colors.Magenta, Colors.Cyan, Colors.Yellow,
                Colors.LimeGreen, Colors.DeepPink, Colors.DodgerBlue,
                Colors.Gold, Colors.Coral, Colors.Teal, Colors.Tomato,
                Colors.SlateBlue
            };

            // Does nothing until a diameter list has been bound. Colours cycle through the
            // 16-entry palette: item i gets palette[i % 16], so the 17th item (i = 16) gets Red
            // again.
            if (LvDiameters.ItemsSource is not List<DiameterColorItem> items) return;
            for (int i = 0; i < items.Count; i++)
                items[i].Color = palette[i % palette.Length];
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            if (LvDiameters.ItemsSource is not List<DiameterColorItem> items) return;
            foreach (var item in items)
                item.Color = Colors.Gray;

            // Clears the list to gray first, then asks the owner to reset the same partition (null
            // for all).
            _resetColors(GetSelectedPartition());
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            if (LvDiameters.ItemsSource is not List<DiameterColorItem> items)
                return;

            // Keyed by diameter name, so if two items share a name the later one's colour wins.
            var dict = new Dictionary<string, Color>();
            foreach (var item in items)
                dict[item.Name] = item.Color;

            _applyColors(dict, GetSelectedPartition());
            // NO cerramos — mantiene la ventana abierta
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
            => Close();
    }
}
