/*
 * Shows four caller-supplied lists of names (bar types, diameters, partitions and host categories)
 * and, on confirm, copies whatever the user picked in each list into the matching Selected
 * property. The caller reads those properties after the dialog closes with DialogResult true. On
 * cancel they stay the empty lists they start as.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace RalnoVan.UI.Views
{
    public partial class RebarSelectionWindow : Window
    {
        /// <summary>
        /// Each Selected list starts empty rather than null, so a caller reading it after cancel
        /// gets zero items and no exception.
        /// </summary>
        public List<string> SelectedBarTypes { get; private set; } = new List<string>();
        public List<string> SelectedDiameters { get; private set; } = new List<string>();
        public List<string> SelectedPartitions { get; private set; } = new List<string>();
        public List<string> SelectedHostCategories { get; private set; } = new List<string>();

        public RebarSelectionWindow(List<string> barTypes,
            List<string> diameters,
            List<string> partitions,
            List<string> hostCategories)
        {
            InitializeComponent();
            LstBarTypes.ItemsSource = barTypes;
            LstDiameters.ItemsSource = diameters;
            LstPartitions.ItemsSource = partitions;
            LstHostCats.ItemsSource = hostCategories;

            ApplyLocalization();
        }

        private void ApplyLocalization()
        {
            Title = Localization.Lang.Get("RebarSel_Title");
            LblTitle.Text = Localization.Lang.Get("RebarSel_Header");
            LblBarType.Text = Localization.Lang.Get("RebarSel_BarTypes");
            LblDiameter.Text = Localization.Lang.Get("RebarSel_Diameters");
            LblPartition.Text = Localization.Lang.Get("RebarSel_Partitions");
            LblHostCat.Text = Localization.Lang.Get("RebarSel_HostCats");
            BtnSelect.Content = Localization.Lang.Get("RebarSel_BtnSelect");
            BtnCancel.Content = Localization.Lang.Get("RebarSel_BtnCancel");
        }

        private void BtnSelect_Click(object sender, RoutedEventArgs e)
        {
            // Cast<string> holds because every list was bound to a List<string>. A list with
            // nothing picked yields an empty list, not null.
            SelectedBarTypes = LstBarTypes.SelectedItems.Cast<string>().ToList();
            SelectedDiameters = LstDiameters.SelectedItems.Cast<string>().ToList();
            SelectedPartitions = LstPartitions.SelectedItems.Cast<string>().ToList();
            SelectedHostCategories = LstHostCats.SelectedItems.Cast<string>().ToList();
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
