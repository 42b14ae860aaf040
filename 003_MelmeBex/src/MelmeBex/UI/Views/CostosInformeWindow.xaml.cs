/*
 * Shows a cost report as plain text in a modal window with copy and close buttons. The constructor
 * is private, so callers go through the static Mostrar, which sets the owner and blocks until the
 * window closes.
 */
using System;
using System.Windows;
using ContractDocuments;

namespace MelmeBex.UI.Views
{
    /// <summary>Visor del informe en texto de costos.</summary>
    public partial class CostosInformeWindow : Window
    {
        private CostosInformeWindow(string titulo, string texto)
        {
            InitializeComponent();
            Title = titulo;
            TxtInforme.Text = texto;
        }

        public static void Mostrar(Window? dueno, string titulo, string texto)
        {
            var win = new CostosInformeWindow(titulo, texto);
            // A missing or hidden owner is skipped, and the window is centered on screen instead.
            if (dueno != null && dueno.IsVisible) win.Owner = dueno; else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowHelper.ApplyRoundedCorners(win);
            win.ShowDialog();
        }

        private void Copiar_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard failures are logged rather than shown.
            try { Clipboard.SetText(TxtInforme.Text); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Costos", "CostosInformeWindow.Copiar", ex); }
        }

        private void Cerrar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
