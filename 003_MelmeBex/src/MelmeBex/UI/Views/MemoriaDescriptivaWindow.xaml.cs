/*
 * Shows a project report view model in a borderless window whose own title bar handles dragging,
 * closing, minimizing and maximizing, since there is no system chrome.
 */
using System;
using System.Windows;
using System.Windows.Input;
using App.BrickEdges;
using ContractDocuments;
using MelmeBex.Localization;

namespace MelmeBex.UI.Views;

public partial class MemoriaDescriptivaWindow : Window
{
private readonly ProjectReportViewModel _viewModel;

public MemoriaDescriptivaWindow(ProjectReportViewModel viewModel)
{
_viewModel = viewModel ?? throw new ArgumentNullException("viewModel");
InitializeComponent();
ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
base.DataContext = _viewModel;
base.Title = Lang.Get("MDescriptiva_Title");
// Shuts the view model down whenever the window closes, whichever path closed it.
base.Closed += (object s, EventArgs e) => _viewModel.Shutdown();
}

private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
{
if (e.ChangedButton == MouseButton.Left)
{
DragMove();
}
}

private void CloseButton_Click(object sender, RoutedEventArgs e)
{
Close();
}

private void MinimizeButton_Click(object sender, RoutedEventArgs e)
{
base.WindowState = WindowState.Minimized;
}

private void MaximizeButton_Click(object sender, RoutedEventArgs e)
{
base.WindowState = ((WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized);
}
}
