/*
 * Shows and controls the local MCP server held by the static McpService, within the limits set by
 * McpPoliticas. The constructor subscribes to McpService.EstadoCambio, loads the preferences,
 * applies policy locks and calls Refrescar. Refrescar is the one place that redraws the status
 * dot, the status text, the start/stop button and the key. Handlers that change preferences or the
 * key call it directly; the start/stop handler does not, so its redraw depends on EstadoCambio
 * being raised.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MelmeBex.Mcp;
using Dialogs = Diagnostics2.Dialogs;
using L = MelmeBex.Localization.Lang;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Ventana del servidor MCP: estado, preferencias de arranque y escritura,
    /// configuración de clientes, clave de acceso y carpeta de auditoría.
    /// </summary>
    public partial class McpWindow : Window
    {
        public McpWindow()
        {
            InitializeComponent();
            McpService.EstadoCambio += AlCambiarEstado;
            // The static event would otherwise keep a reference to this window's handler after it
            // closes and keep refreshing a closed window.
            Closed += (s, e) => McpService.EstadoCambio -= AlCambiarEstado;

            ChkArrancar.IsChecked = McpService.Preferencias.ArrancarAlAbrir;
            // Shows McpService.EscrituraEfectiva rather than the stored PermitirEscritura
            // preference.
            ChkEscritura.IsChecked = McpService.EscrituraEfectiva;

            // Si la política fija la escritura, el usuario no puede cambiarla.
            bool politicaEscritura = McpPoliticas.Escritura.HasValue;
            // When a policy fixes writing, the checkbox is locked and the policy note is shown.
            ChkEscritura.IsEnabled = !politicaEscritura;
            TxtPolitica.Visibility = politicaEscritura ? Visibility.Visible : Visibility.Collapsed;

            // Only BtnCodex is gated by policy here; the other configure and copy buttons stay
            // enabled.
            BtnCodex.IsEnabled = McpPoliticas.ConfigurarClientes && !McpPoliticas.Deshabilitado;

            // With auditing off, the heading gains a disabled note and the folder button is
            // locked.
            if (!McpPoliticas.Auditoria)
            {
                TxtAuditoria.Text = L.Get("Mcp_AuditoriaTitulo") + " · " + L.Get("Mcp_Deshabilitado");
                BtnAuditoria.IsEnabled = false;
            }

            Refrescar();
        }

        private void AlCambiarEstado()
        {
            // The event may be raised off the UI thread. BeginInvoke queues the redraw without
            // making the raising thread wait.
            if (Dispatcher.CheckAccess())
                Refrescar();
            else
                Dispatcher.BeginInvoke(new Action(Refrescar));
        }

        private void Refrescar()
        {
            bool activo = McpService.EstaActivo;
            // Green when running; otherwise the gray brush from the window resources, which
            // FindResource requires to exist.
            PuntoEstado.Fill = activo
                ? new SolidColorBrush(Color.FromRgb(39, 174, 96))
                : (Brush)FindResource("MacOSGray3");
            // Running shows the port; stopped shows the disabled-by-policy text first, then the
            // plain stopped text.
            TxtEstado.Text = activo
                ? string.Format(L.Get("Mcp_EstadoActivo"), McpService.Puerto)
                : McpPoliticas.Deshabilitado ? L.Get("Mcp_Deshabilitado") : L.Get("Mcp_EstadoDetenido");
            BtnServidor.Content = L.Get(activo ? "Mcp_Detener" : "Mcp_Iniciar");
            // A running server can always be stopped, even when policy disables the server;
            // starting is locked only by that policy.
            BtnServidor.IsEnabled = activo || !McpPoliticas.Deshabilitado;
            // Reread on every refresh, so a renewed key appears as soon as Refrescar runs.
            TxtClave.Text = McpService.Token;
        }

        private static string Copia(string ruta)
            => ruta == null ? null : string.Format(L.Get("Mcp_DesktopCopia"), ruta);

        private void BtnServidor_Click(object sender, RoutedEventArgs e)
        {
            if (McpService.EstaActivo)
            {
                McpService.Detener();
                Dialogs.ShowInfo(L.Get("Mcp_ToastDetenido"), Title);
            }
            else
            {
                // On failure, TryIniciarServidor's error text is shown as a warning.
                if (App.TryIniciarServidor(out string error))
                    Dialogs.ShowInfo(string.Format(L.Get("Mcp_ToastActivo"), McpService.Puerto), Title);
                else
                    Dialogs.ShowWarning(error, Title);
            }
        }

        private void Preferencia_Click(object sender, RoutedEventArgs e)
        {
            // The start-at-open preference is always saved. The write preference is saved only
            // when no policy fixes it, so a policy value is never written into the preferences.
            McpService.Preferencias.ArrancarAlAbrir = ChkArrancar.IsChecked == true;
            if (!McpPoliticas.Escritura.HasValue)
                McpService.Preferencias.PermitirEscritura = ChkEscritura.IsChecked == true;
            McpService.GuardarPreferencias();
            Refrescar();
        }

        private void BtnConfigurar_Click(object sender, RoutedEventArgs e)
        {
            // Each client handler starts by resolving the bridge path; a null path stops it with
            // the same warning before anything else runs.
            string ruta = McpService.RutaPuente();
            if (ruta == null)
            {
                Dialogs.ShowWarning(L.Get("Mcp_PuenteNoEncontrado"), Title);
                return;
            }

            try
            {
                Dialogs.ShowInfo(L.Get("Mcp_DesktopOk"), Title);
            }
            catch (Exception ex)
            {
                McpLog.Warn("ConfigurarClaudeDesktop: " + ex.Message);
                Dialogs.ShowError(ex.Message, Title);
            }
        }

        private void BtnCopiarConfig_Click(object sender, RoutedEventArgs e)
        {
            string ruta = McpService.RutaPuente();
            if (ruta == null)
            {
                Dialogs.ShowWarning(L.Get("Mcp_PuenteNoEncontrado"), Title);
                return;
            }

            Copiar(McpService.ConfiguracionDesktop(ruta));
        }

        private void BtnConfigurarCodex_Click(object sender, RoutedEventArgs e)
        {
            string ruta = McpService.RutaPuente();
            if (ruta == null)
            {
                Dialogs.ShowWarning(L.Get("Mcp_PuenteNoEncontrado"), Title);
                return;
            }

            try
            {
                // Asegurar returns false when nothing had to be written, which is reported as
                // already configured.
                bool escrito = McpCodex.Asegurar(ruta, out string aviso);
                Dialogs.ShowInfo(L.Get(escrito ? "Mcp_CodexOk" : "Mcp_CodexYaEstaba"), Title);
            }
            catch (Exception ex)
            {
                McpLog.Warn("ConfigurarChatGPT: " + ex.Message);
                Dialogs.ShowError(ex.Message, Title);
            }
        }

        private void BtnCopiarCodex_Click(object sender, RoutedEventArgs e)
        {
            string ruta = McpService.RutaPuente();
            if (ruta == null)
            {
                Dialogs.ShowWarning(L.Get("Mcp_PuenteNoEncontrado"), Title);
                return;
            }

            Copiar(McpService.ConfiguracionCodex(ruta));
        }

        private void BtnAuditoria_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // CreateDirectory does nothing if the folder exists and makes sure Explorer has a
                // folder to open. The quotes keep paths with spaces whole. Failures are only
                // logged at debug level, with no dialog.
                Directory.CreateDirectory(McpAuditoria.Carpeta);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + McpAuditoria.Carpeta + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                McpLog.Debug("Abrir auditoría: " + ex.Message);
            }
        }

        private void BtnCopiarClave_Click(object sender, RoutedEventArgs e) => Copiar(McpService.Token);

        private void BtnRenovar_Click(object sender, RoutedEventArgs e)
        {
            // No is the default button, so pressing Enter does not renew the key.
            var dialogo = new Autodesk.Revit.UI.TaskDialog(L.Get("Mcp_ClaveTitulo"))
            {
                MainInstruction = L.Get("Mcp_RenovarAviso"),
                CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Yes | Autodesk.Revit.UI.TaskDialogCommonButtons.No,
                DefaultButton = Autodesk.Revit.UI.TaskDialogResult.No
            };
            if (dialogo.Show() != Autodesk.Revit.UI.TaskDialogResult.Yes) return;

            // Renovar la clave exige reiniciar el servidor si estaba en marcha.
            bool estabaActivo = McpService.EstaActivo;
            // Order matters: stop, renew, then restart only if the server was running. A failed
            // restart is ignored here and shows only through the redraw.
            if (estabaActivo) McpService.Detener();
            McpStorage.RenovarToken();
            if (estabaActivo) App.TryIniciarServidor(out _);
            Refrescar();
        }

        private void Copiar(string texto)
        {
            try
            {
                // Clipboard.SetText throws on null text or when another process holds the
                // clipboard. The catch only logs at debug level, so the user then sees no
                // confirmation.
                Clipboard.SetText(texto);
                Dialogs.ShowInfo(L.Get("Mcp_Copiado"), Title);
            }
            catch (Exception ex)
            {
                McpLog.Debug("Portapapeles: " + ex.Message);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a press starts a drag; DragMove throws InvalidOperationException otherwise,
            // which is swallowed.
            if (e.ButtonState != MouseButtonState.Pressed) return;
            try { DragMove(); }
            catch (InvalidOperationException) { }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}
