/*
 * A modal one-line text prompt built entirely in code. After ShowDialog returns true, callers read
 * Value. Commit refuses blank text, so a true result always comes with non-whitespace input.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Single-field text input dialog, built in code.
    /// </summary>
    public sealed class InputDialog : Window
    {
        private readonly TextBox _textBox;

        public string Value => _textBox.Text;

        public InputDialog(string title, string prompt, string defaultValue = "")
        {
            Title              = title;
            Width              = 340;
            SizeToContent      = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode         = ResizeMode.NoResize;
            // The comma list makes WPF fall back to Segoe UI where the first family is not
            // installed.
            FontFamily         = new FontFamily("Segoe UI Variable Text, Segoe UI");

            var panel = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };

            var label = new TextBlock
            {
                Text         = prompt,
                FontSize     = 13,
                Margin       = new Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap
            };

            _textBox = new TextBox
            {
                Text = defaultValue,
                Padding = new Thickness(6, 4, 6, 4),
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 14)
            };
            // The selection made here stays when the Loaded handler focuses the box, so typing
            // replaces the default text.
            _textBox.SelectAll();

            _textBox.KeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Return) Commit();
                // Escape sets DialogResult to false before closing, so ShowDialog returns false
                // rather than null.
                if (e.Key == System.Windows.Input.Key.Escape) { DialogResult = false; Close(); }
            };

            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            var btnOk = new Button { Content = "OK", Width = 80,
                Padding = new Thickness(0, 4, 0, 4), Margin = new Thickness(0, 0, 8, 0),
                IsDefault = true };
            btnOk.Click += (_, _) => Commit();

            var btnCancel = new Button { Content = "Cancel", Width = 80,
                Padding = new Thickness(0, 4, 0, 4), IsCancel = true };
            btnCancel.Click += (_, _) => { DialogResult = false; Close(); };

            btnPanel.Children.Add(btnOk);
            btnPanel.Children.Add(btnCancel);

            panel.Children.Add(label);
            panel.Children.Add(_textBox);
            panel.Children.Add(btnPanel);

            Content = panel;
            Loaded += (_, _) => _textBox.Focus();
        }

        private void Commit()
        {
            // Blank or whitespace-only text leaves the dialog open, so Enter and OK do nothing
            // until something is typed.
            if (string.IsNullOrWhiteSpace(_textBox.Text)) return;
            DialogResult = true;
            Close();
        }
    }
}
