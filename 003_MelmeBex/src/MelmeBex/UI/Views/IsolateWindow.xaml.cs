/*
 * Shows a borderless dialog whose mode buttons each carry an IsolateMode name in their Tag.
 * Clicking one parses that name, stores it in SelectedMode and closes with DialogResult true,
 * while the close and cancel buttons close with false, leaving SelectedMode at its
 * SelectionTemporary default.
 */
using System.Windows;
using MelmeBex.Commands.Utilidades;

namespace MelmeBex.UI.Views
{
    public partial class IsolateWindow : Window
    {
        public IsolateMode SelectedMode { get; private set; } = IsolateMode.SelectionTemporary;

        public IsolateWindow(int selectionCount)
        {
            InitializeComponent();
        }

        private void Mode_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Button btn)) return;
            string tag = btn.Tag as string;
            if (tag == null) return;
            // A Tag that does not match an IsolateMode name leaves the dialog open and the mode
            // unchanged.
            if (!System.Enum.TryParse(tag, out IsolateMode mode)) return;
            SelectedMode = mode;
            DialogResult = true;
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer down, so the exception is logged
            // instead of escaping the handler.
            try { DragMove(); } catch (System.Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "IsolateWindow.TitleBar_MouseLeftButtonDown", ex); }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
