/*
 * Opens help resources through the shell: a user guide PDF beside the executable, plus fixed web,
 * mail and chat links. Every opener goes through SafeOpenUri, which passes the string to the
 * system's default handler and turns any launch failure into an error dialog instead of an
 * exception. The guide handler checks that the file exists first and shows a warning if it does
 * not, so the error dialog only reports launch failures.
 */
using System;
using System.Windows;
using MelmeBex.Localization;

namespace MelmeBex.UI.Views
{
    public partial class GridN8HelpWindow : Window
    {
        public GridN8HelpWindow()
        {
            InitializeComponent();
        }

        private void CerrarVentana_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// UseShellExecute = true lets a file path, an http URL or a mailto URI open in its
        /// associated application, and the catch here means no click handler needs its own try
        /// block.
        /// </summary>
        private static void SafeOpenUri(string uri)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), "No se pudo abrir: " + uri + "\n" + ex.Message, Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }

        private void AbrirGuiaUsuario_Click(object sender, RoutedEventArgs e)
        {
            // Building the path from the application base directory, not the working directory,
            // finds Resources beside the executable however the app was started.
            string pdfPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "GuiaUsuario_EvvilinAI.pdf");
            if (System.IO.File.Exists(pdfPath))
            {
                SafeOpenUri(pdfPath);
            }
            else
            {
                Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), "El archivo de la Guía de Usuario no se encontró. Asegúrate de que esté en la carpeta /Resources.", Diagnostics2.Dialogs.MessageIcon.Warning);
            }
        }
        
        private void AbrirFAQs_Click(object sender, RoutedEventArgs e)
        {
            SafeOpenUri("https://www.help.example/faq");
        }

        private void ContactarSoporte_Click(object sender, RoutedEventArgs e)
        {
            SafeOpenUri("mailto:soporte@help.example?subject=Soporte%20EvvilinAI&body=Hola%2C%20necesito%20ayuda%20con%20EvvilinAI.");
        }

        private void ContactarWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            string mensajePredefinido = "Hola, necesito soporte con EvvilinAI.";
            string telefono = "51900000000"; // Formato internacional sin +
            // The message is encoded when the link is built, so that in the query a space becomes
            // %20 and the comma becomes %2C.
            string encodedMessage = Uri.EscapeDataString(mensajePredefinido);
            string url = $"https://wa.me/{telefono}?text={encodedMessage}";
            
            SafeOpenUri(url);
        }

        private void AbrirFacebook_Click(object sender, RoutedEventArgs e) { SafeOpenUri("https://www.facebook.com/ExampleCompany"); }
        private void AbrirInstagram_Click(object sender, RoutedEventArgs e) { SafeOpenUri("https://www.instagram.com/examplecompany"); }
        private void AbrirLinkedIn_Click(object sender, RoutedEventArgs e) { SafeOpenUri("https://www.linkedin.com/company/examplecompany"); }
        private void AbrirYouTube_Click(object sender, RoutedEventArgs e) { SafeOpenUri("https://www.youtube.com/@examplecompany"); }
        private void AbrirTikTok_Click(object sender, RoutedEventArgs e) { SafeOpenUri("https://www.tiktok.com/@examplecompany"); }
        private void AbrirTwitter_Click(object sender, RoutedEventArgs e) { SafeOpenUri("https://twitter.com/examplecompany"); }
    }
}
