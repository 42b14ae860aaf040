/*
 * The terrain import's progress window, built in code (no part holds its XAML): a message, a bar
 * filled from Current of Total, and a Cancel button that cancels the import's token until
 * SinCancelar says the step under way can no longer be stopped.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Budgeting;
using MelmeBex.Localization;

namespace MelmeBex.UI.Views.BIM
{
    public sealed class ImportProgressWindow : Window
    {
        private readonly TextBlock _mensaje = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        private readonly ProgressBar _barra = new ProgressBar { Height = 16, IsIndeterminate = true };
        private readonly Button _cancelar = new Button { Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };

        public ImportProgressWindow(CancellationTokenSource cts)
        {
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _cancelar.Content = Lang.Get("Common_Cancel");
            _cancelar.Click += (s, e) => { cts.Cancel(); _cancelar.IsEnabled = false; };

            var raiz = new StackPanel { Margin = new Thickness(12) };
            raiz.Children.Add(_mensaje);
            raiz.Children.Add(_barra);
            raiz.Children.Add(_cancelar);
            Content = raiz;
        }

        /// <summary>Shows the report's message; with a total the bar shows Current of Total.</summary>
        public void Report(ProgressReport p)
        {
            _mensaje.Text = p.Message;
            _barra.IsIndeterminate = p.Total <= 0;
            if (p.Total > 0)
            {
                _barra.Maximum = p.Total;
                _barra.Value = p.Current;
            }
        }

        /// <summary>From here on the step can't be cancelled: shows the message and disables Cancel.</summary>
        public void SinCancelar(string mensaje)
        {
            Report(new ProgressReport { Message = mensaje });
            _cancelar.IsEnabled = false;
        }
    }
}
