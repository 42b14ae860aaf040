namespace RalnoVan.UI.Views;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

public partial class QuickRebarWindow : Window
{
    // Thuộc tính để lưu loại thép đã chọn
    public string SelectedBarType { get; private set; }

    /// <summary>
    /// An empty list leaves the combo box with nothing selected.
    /// </summary>
    public QuickRebarWindow(List<string> barTypes)
    {
        InitializeComponent();

        // Gán danh sách vào ComboBox
        CmbBarType.ItemsSource = barTypes;
        // Nếu có ít nhất 1 lựa chọn, chọn cái đầu tiên
        if (barTypes.Count > 0)
        {
            CmbBarType.SelectedIndex = 0;
        }
    }

    // Sự kiện Click cho nút Create
    private void BtnCreate_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the other dialogs, this gives null rather than an empty string when nothing is
        // selected.
        SelectedBarType = CmbBarType.SelectedItem as string;

        // Đóng cửa sổ và trả về kết quả DialogResult = true (Giúp ViewModel biết user đã đồng ý)
        DialogResult = true; 
        Close();
    }

    // Sự kiện Click cho nút Cancel
    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
