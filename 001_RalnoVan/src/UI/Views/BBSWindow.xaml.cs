/*
 * Shows a list of BbsAnalyzer items in a grid, with two totals worked out once in the constructor
 * and labels localised by key. A copy button puts the text from BbsAnalyzer.FormatTable on the
 * clipboard.
 */
using System.Collections.Generic;
using System.Windows;
using RebarPlacement;

namespace RalnoVan.UI.Views
{
    public partial class BBSWindow : System.Windows.Window
    {
        /// <summary>
        /// Kept so the copy button formats the same list the grid shows.
        /// </summary>
        private readonly List<BbsAnalyzer.BbsItem> _items;

        public BBSWindow(List<BbsAnalyzer.BbsItem> items)
        {
            InitializeComponent();
            _items = items;
            // The grid is bound straight to the list, but the totals below are computed only once,
            // so later changes to the list do not update them.
            DgBBS.ItemsSource = items;

            // 更新合计
            double totalWeight = 0;
            // The bar total is the sum of every item's Count; for example, items with counts 4 and
            // 6 give 10.
            int totalBars = 0;
            foreach (var item in items)
            {
                totalWeight += item.Cost;
                totalBars += item.Count;
            }
            // F2 keeps two decimals in the current culture, so 12.5 shows as "12.50 kg".
            TxtTotalWeight.Text = $"{totalWeight:F2} kg";
            TxtTotalBars.Text = totalBars.ToString();

            // 应用本地化
            ApplyLocalization();
        }

        /// <summary>
        /// 应用本地化文本到UI元素
        /// </summary>
        private void ApplyLocalization()
        {
            // 设置窗口标题
            this.Title = RalnoVan.Localization.Lang.Get("BBS_Title");

            // 设置界面标签
            LblHeader.Text = RalnoVan.Localization.Lang.Get("BBS_Header");
            LblTotalWeight.Text = RalnoVan.Localization.Lang.Get("BBS_LblTotalWeight");
            LblTotalBars.Text = RalnoVan.Localization.Lang.Get("BBS_LblTotalBars");

            // 设置按钮文本
            BtnCopy.Content = RalnoVan.Localization.Lang.Get("BBS_BtnCopy");
            BtnClose.Content = RalnoVan.Localization.Lang.Get("BBS_BtnClose");
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            // The formatted text replaces whatever was on the clipboard, and a localised
            // confirmation follows.
            string csv = BbsAnalyzer.FormatTable(_items);
            System.Windows.Clipboard.SetText(csv);
            System.Windows.MessageBox.Show(RalnoVan.Localization.Lang.Get("BBS_CopiedMsg"), "RalnoVan");
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
