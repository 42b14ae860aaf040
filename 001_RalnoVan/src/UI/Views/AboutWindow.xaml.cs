/*
 * Code-behind for the About dialog. After the XAML elements are created, it replaces the window
 * title, the description, the field labels and the close-button text with strings looked up by
 * key, and its only action is closing the window.
 */
using System.Windows;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// AboutWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AboutWindow : System.Windows.Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            // Must come after InitializeComponent, because the named elements it writes to are
            // created there.
            ApplyLocalization();
        }

        /// <summary>
        /// 应用本地化文本到UI元素
        /// </summary>
        private void ApplyLocalization()
        {
            // 设置窗口标题
            this.Title = RalnoVan.Localization.Lang.Get("About_Title");

            // 设置静态文本标签
            LblDesc.Text = RalnoVan.Localization.Lang.Get("About_Description");
            LblCompanyLabel.Text = RalnoVan.Localization.Lang.Get("About_Company");
            LblPlatformLabel.Text = RalnoVan.Localization.Lang.Get("About_Platform");
            LblFrameworkLabel.Text = RalnoVan.Localization.Lang.Get("About_Framework");
            LblCopyrightLabel.Text = RalnoVan.Localization.Lang.Get("About_Copyright");

            // 设置按钮文本
            BtnClose.Content = RalnoVan.Localization.Lang.Get("Btn_Cancel");
        }

        /// <summary>
        /// The close button's label reuses the generic cancel key, and clicking it just closes the
        /// window.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
