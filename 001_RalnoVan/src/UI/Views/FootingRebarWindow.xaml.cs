/*
 * Edits a FootingRebarConfig through a WPF dialog. The constructor fills the combo boxes from the
 * caller's lists and then LoadConfig copies the config's values into the controls, using
 * SelectCombo to match stored strings against combo items. When Generate is clicked, SaveConfig
 * parses every control back into the same config object, substituting fixed defaults for
 * unreadable numbers, and the dialog returns true. Cancel returns false without writing anything,
 * so the caller should read Config only after a true result.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RalnoVan.Localization;
using RalnoVan.Models;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Footing Rebar configuration window.
    /// </summary>
    public partial class FootingRebarWindow : Window
    {
        /// <summary>
        /// This is the same instance passed to the constructor, not a copy, so SaveConfig changes
        /// the caller's object directly.
        /// </summary>
        public FootingRebarConfig Config { get; }

        /// <summary>
        /// The five bar combos share one barTypes list and the three shape combos share one shapes
        /// list as their ItemsSource. Partition starts on the first entry, or stays unselected when
        /// the list is empty.
        /// </summary>
        public FootingRebarWindow(FootingRebarConfig config, List<string> barTypes, List<string> shapes, List<string> partitions)
        {
            InitializeComponent();
            Config = config;
            ApplyLocalization();

            CmbPartition.ItemsSource = partitions;
            if (partitions.Count > 0) CmbPartition.SelectedIndex = 0;

            CmbTopBar.ItemsSource = barTypes;
            CmbBottomBar.ItemsSource = barTypes;
            CmbSideBar.ItemsSource = barTypes;
            CmbColMainBar.ItemsSource = barTypes;
            CmbColStirrup.ItemsSource = barTypes;

            CmbTopShape.ItemsSource = shapes;
            CmbBottomShape.ItemsSource = shapes;
            CmbSideShape.ItemsSource = shapes;

            // This must run after the ItemsSource assignments, because SelectCombo searches
            // cmb.Items. Earlier, every combo would be empty and no stored value could be
            // selected.
            LoadConfig();
        }

        /// <summary>
        /// Several labels on different tabs reuse one key, such as Footing_BarDiameter,
        /// Footing_Shape and Footing_SpacingMm, so each tab shows the same wording for matching
        /// fields.
        /// </summary>
        private void ApplyLocalization()
        {
            Title = Lang.Get("Footing_Title");
            GrpGeneral.Text = Lang.Get("Footing_GeneralSettings");
            LblTopMm.Text = Lang.Get("Footing_TopMm");
            LblSideMm.Text = Lang.Get("Footing_SideMm");
            LblBottomMm.Text = Lang.Get("Footing_BottomMm");
            LblPartition.Text = Lang.Get("Footing_Partition");

            TabTop.Header = Lang.Get("Footing_TabTopLayer");
            TabBottom.Header = Lang.Get("Footing_TabBottomLayer");
            TabSide.Header = Lang.Get("Footing_TabSideRebar");
            TabColumn.Header = Lang.Get("Footing_TabColumnRebar");

            ChkEnableTop.Content = Lang.Get("Footing_EnableTopLayer");
            LblTopBar.Text = Lang.Get("Footing_BarDiameter");
            LblTopShape.Text = Lang.Get("Footing_Shape");
            LblTopSpacing.Text = Lang.Get("Footing_SpacingMm");
            ChkTopLeg.Content = Lang.Get("Footing_CustomLeg");

            ChkEnableBottom.Content = Lang.Get("Footing_EnableBottomLayer");
            LblBottomBar.Text = Lang.Get("Footing_BarDiameter");
            LblBottomShape.Text = Lang.Get("Footing_Shape");
            LblBottomSpacing.Text = Lang.Get("Footing_SpacingMm");
            ChkBottomLeg.Content = Lang.Get("Footing_CustomLeg");

            ChkEnableSide.Content = Lang.Get("Footing_EnableSideRebar");
            LblSideBar.Text = Lang.Get("Footing_BarDiameter");
            LblSideShape.Text = Lang.Get("Footing_Shape");
            LblSideBars.Text = Lang.Get("Footing_NumberOfBars");

            ChkEnableColumn.Content = Lang.Get("Footing_EnableColumnRebar");
            LblColCover.Text = Lang.Get("Footing_CoverMm");
            LblColMainBar.Text = Lang.Get("Footing_MainBarDia");
            LblColTotalBars.Text = Lang.Get("Footing_TotalBars");
            LblColStirrup.Text = Lang.Get("Footing_StirrupDia");
            LblColStirrupSpc.Text = Lang.Get("Footing_StirrupSpc");

            BtnGenerate.Content = Lang.Get("Btn_Generate");
            BtnCancel.Content = Lang.Get("Btn_Cancel");
        }

        private void LoadConfig()
        {
            // Numbers are written with the current culture's ToString. This matches the
            // culture-sensitive double.TryParse in ParseDouble, so values round-trip on the same
            // machine.
            TxtTopCover.Text = Config.TopCover.ToString();
            TxtSideCover.Text = Config.SideCover.ToString();
            TxtBottomCover.Text = Config.BottomCover.ToString();

            ChkEnableTop.IsChecked = Config.EnableTopLayer;
            SelectCombo(CmbTopBar, Config.TopBarDiameter);
            SelectCombo(CmbTopShape, Config.TopShape);
            TxtTopSpacing.Text = Config.TopSpacing.ToString();
            ChkTopLeg.IsChecked = Config.TopCustomLeg;
            TxtTopLeg.Text = Config.TopCustomLegValue.ToString();

            ChkEnableBottom.IsChecked = Config.EnableBottomLayer;
            SelectCombo(CmbBottomBar, Config.BottomBarDiameter);
            SelectCombo(CmbBottomShape, Config.BottomShape);
            TxtBottomSpacing.Text = Config.BottomSpacing.ToString();
            ChkBottomLeg.IsChecked = Config.BottomCustomLeg;
            TxtBottomLeg.Text = Config.BottomCustomLegValue.ToString();

            ChkEnableSide.IsChecked = Config.EnableSideRebar;
            SelectCombo(CmbSideBar, Config.SideBarDiameter);
            SelectCombo(CmbSideShape, Config.SideShape);
            TxtSideBars.Text = Config.SideNumberOfBars.ToString();

            ChkEnableColumn.IsChecked = Config.EnableColumnRebar;
            TxtColCover.Text = Config.ColumnCover.ToString();
            SelectCombo(CmbColMainBar, Config.ColumnMainBarDia);
            TxtColTotalBars.Text = Config.ColumnTotalBars.ToString();
            SelectCombo(CmbColStirrup, Config.ColumnStirrupDia);
            TxtColStirrupSpc.Text = Config.ColumnStirrupSpacing.ToString();
        }

        private void SaveConfig()
        {
            // Each text box has its own fallback, not the previous config value. For example,
            // clearing TxtBottomCover or typing "abc" stores 75, even if the config held 100
            // before.
            Config.TopCover = ParseDouble(TxtTopCover.Text, 50);
            Config.SideCover = ParseDouble(TxtSideCover.Text, 50);
            Config.BottomCover = ParseDouble(TxtBottomCover.Text, 75);

            // IsChecked is a nullable bool, so comparing it with true turns both unchecked and
            // indeterminate into false.
            Config.EnableTopLayer = ChkEnableTop.IsChecked == true;
            // With no selection this stores an empty string. On the next load, SelectCombo treats
            // an empty string by selecting the first item.
            Config.TopBarDiameter = CmbTopBar.SelectedItem?.ToString() ?? "";
            Config.TopShape = CmbTopShape.SelectedItem?.ToString() ?? "";
            Config.TopSpacing = ParseDouble(TxtTopSpacing.Text, 150);
            Config.TopCustomLeg = ChkTopLeg.IsChecked == true;
            Config.TopCustomLegValue = ParseDouble(TxtTopLeg.Text, 300);

            Config.EnableBottomLayer = ChkEnableBottom.IsChecked == true;
            Config.BottomBarDiameter = CmbBottomBar.SelectedItem?.ToString() ?? "";
            Config.BottomShape = CmbBottomShape.SelectedItem?.ToString() ?? "";
            Config.BottomSpacing = ParseDouble(TxtBottomSpacing.Text, 150);
            Config.BottomCustomLeg = ChkBottomLeg.IsChecked == true;
            Config.BottomCustomLegValue = ParseDouble(TxtBottomLeg.Text, 300);

            Config.EnableSideRebar = ChkEnableSide.IsChecked == true;
            Config.SideBarDiameter = CmbSideBar.SelectedItem?.ToString() ?? "";
            Config.SideShape = CmbSideShape.SelectedItem?.ToString() ?? "";
            // Integer fields use int.TryParse, so a decimal entry such as "2.5" fails and stores
            // the fallback of 2.
            Config.SideNumberOfBars = ParseInt(TxtSideBars.Text, 2);

            Config.EnableColumnRebar = ChkEnableColumn.IsChecked == true;
            Config.ColumnCover = ParseDouble(TxtColCover.Text, 40);
            Config.ColumnMainBarDia = CmbColMainBar.SelectedItem?.ToString() ?? "";
            Config.ColumnTotalBars = ParseInt(TxtColTotalBars.Text, 6);
            Config.ColumnStirrupDia = CmbColStirrup.SelectedItem?.ToString() ?? "";
            Config.ColumnStirrupSpacing = ParseDouble(TxtColStirrupSpc.Text, 200);
        }

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            // Config is written only on this path, and always before DialogResult is set, so the
            // caller sees the saved values once ShowDialog returns true.
            SaveConfig();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // SaveConfig is not called here, so any edits made in the controls are discarded and
            // Config keeps the values it was loaded with.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Matches by exact ToString equality. For items D10, D13 and D16, the value "D16" selects
        /// index 2. The value "D19", a null value or an empty value selects index 0. A combo with
        /// no items is left unselected.
        /// </summary>
        private static void SelectCombo(ComboBox cmb, string value)
        {
            if (string.IsNullOrEmpty(value)) { if (cmb.Items.Count > 0) cmb.SelectedIndex = 0; return; }
            for (int i = 0; i < cmb.Items.Count; i++)
            {
                if (cmb.Items[i]?.ToString() == value) { cmb.SelectedIndex = i; return; }
            }
            if (cmb.Items.Count > 0) cmb.SelectedIndex = 0;
        }

        /// <summary>
        /// A failed parse, including empty text, returns the fallback. For example, "12.5" gives
        /// 12.5 and "" gives the fallback.
        /// </summary>
        private static double ParseDouble(string text, double fallback) => double.TryParse(text, out var v) ? v : fallback;
        private static int ParseInt(string text, int fallback) => int.TryParse(text, out var v) ? v : fallback;
    }
}
