/*
 * Drives one chat window's voice feedback, speech text preparation, lifetime, AI status display,
 * progress bar and command execution. Voice input shows a listening bubble and a red recording
 * timer; when recording ends, the UI switches to the typing indicator. Reply text for speech goes
 * through a fixed order of steps in CleanMessageForSpeech, which relies on RemoveEmojisSimple and
 * TruncateAtSentenceBoundary. All windows are kept in a shared static list, and a normal close
 * only hides a window until CerrarDeVerdad sets the static flag. Modelling commands run through
 * ExecuteCommandInternal inside a host transaction, reached either by raising an external event or
 * directly from EjecutarEnContextoApi, and are committed on success and rolled back otherwise.
 */
namespace MelmeBex.UI.Views
{
    using MelmeBex.Helpers.Chat;
    using MelmeBex.Services;
    using Diagnostics2;
    using Microsoft.Web.WebView2.Core;
    using QRCoder;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Threading;

    /// <summary>
    /// Ventana principal del chat de EVVILIN con integracion de IA, reconocimiento de voz y ejecucion de comandos.
    /// </summary>
    public partial class ChatWindow : Window
    {
        #region Voice Recognition UI Methods

        /// <summary>
        /// Actualiza la UI del microfono con feedback destacado y un cronómetro en vivo.
        /// </summary>
        private void UpdateMicrophoneRecordingUI(bool isRecording)
        {
            // The recording state resets the timer text to 00:00 each time it is shown; advancing
            // that text is left to the recording timer that OnPythonRecordingCompleted stops.
            if (isRecording)
            {
                // Modo RECORDING (Rojo destacado con cronómetro para confirmar que está grabando)
                MicrophoneIcon.Visibility = Visibility.Collapsed;
                RecordingTimer.Visibility = Visibility.Visible;
                RecordingTimer.Text = "00:00";
                // Recording colours are fetched by theme key through PincelTema, so they follow
                // the active theme instead of being fixed colours.
                RecordingTimer.Foreground = PincelTema("MacOSRed");
                BtnMicrophone.Background = PincelTema("BadgeRedBg");
                BtnMicrophone.ToolTip = MelmeBex.Localization.Lang.Get("Voz_GrabandoTip");
            }
            else
            {
                // Modo IDLE (Gris normal, sin cronómetro)
                MicrophoneIcon.Visibility = Visibility.Visible;
                // Idle hides the timer but leaves its last text in place; the next recording start
                // overwrites it with 00:00.
                RecordingTimer.Visibility = Visibility.Collapsed;
                // The idle background is transparent rather than a theme brush, so the button
                // blends into whatever surrounds it.
                BtnMicrophone.Background = System.Windows.Media.Brushes.Transparent;
                BtnMicrophone.ToolTip = "Activar micrófono para HABLAR";
            }
        }

        /// <summary>
        /// Agrega indicador visual de "Escuchando..."
        /// </summary>
        private void AddListeningIndicator()
        {
            // Removing first means repeated calls still leave at most one listening bubble in the
            // message list.
            RemoveListeningIndicator(); // Remover indicador previo

            // The Tag string is the only marker RemoveListeningIndicator looks for, so changing it
            // here without changing the comparison there would leave bubbles behind.
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 40, 4),
                Tag = "ListeningIndicator"
            };

            // The corner radius of 14,14,14,4 leaves the bottom-left corner sharp, which matches
            // the left alignment and the 40-pixel right margin of an incoming message.
            var bubble = new Border
            {
                Background = PincelTema("MacOSGreen"),
                CornerRadius = new CornerRadius(14, 14, 14, 4),
                Padding = new Thickness(12, 8, 12, 9)
            };

            var text = new TextBlock
            {
                Text = "Escuchando...",
                FontSize = 13,
                Foreground = PincelTema("MenuSelectionText"),
                FontWeight = FontWeights.Medium
            };

            bubble.Child = text;
            panel.Children.Add(bubble);

            // The bubble is appended after all existing messages, and the scroll follows so the
            // user sees it immediately.
            MessagesPanel.Children.Add(panel);
            MessagesScrollViewer.ScrollToEnd();

            AnimateEntry(panel);
        }

        /// <summary>
        /// Elimina los indicadores de "Escuchando..."
        /// </summary>
        private void RemoveListeningIndicator()
        {
            // The loop walks backwards so RemoveAt does not shift the indices of children not yet
            // visited; every tagged element is removed, not just the first, and a null Tag is
            // skipped by the null-conditional.
            for (int i = MessagesPanel.Children.Count - 1; i >= 0; i--)
            {
                if (MessagesPanel.Children[i] is FrameworkElement element &&
                    element.Tag?.ToString() == "ListeningIndicator")
                {
                    MessagesPanel.Children.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Detiene el indicador y cronómetro cuando Python ha cortado la grabación,
        /// indicando que la IA ha comenzado a procesar el texto.
        /// </summary>
        private void OnPythonRecordingCompleted()
        {
            // BeginInvoke queues the work on the window's UI thread without blocking the caller,
            // so this can be signalled from any thread. The order matters: the listening bubble
            // and timer go first, then the microphone returns to idle, and only then does the
            // typing indicator appear in their place.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                RemoveListeningIndicator();
                StopRecordingTimer();
                UpdateMicrophoneRecordingUI(false);
                ShowTypingIndicator();
            }));
        }

        #endregion Voice Recognition UI Methods

        #region AI Voice Integration

        /// <summary>
        /// Limpia un mensaje para síntesis de voz eliminando elementos no deseados.
        /// Solo preserva texto legible en español, números y puntuación básica.
        /// </summary>
        private string CleanMessageForSpeech(string message)
        {
            // Null and empty input both return an empty string, so callers never get null back
            // from this method.
            if (string.IsNullOrEmpty(message)) return string.Empty;

            // The steps are order-dependent. Fenced code blocks are replaced before inline
            // backticks so a fence is not eaten piecemeal, and bold is stripped before single
            // asterisks so "**a**" becomes "a" instead of leaving a stray asterisk.
            try
            {
                string cleaned = message;

                // ✅ 1. Eliminar bloques de CÓDIGO completos
                cleaned = Regex.Replace(cleaned, @"```[\s\S]*?```", "... [código omitido] ...", RegexOptions.Multiline);

                // ✅ 2. Eliminar código inline `backticks`
                cleaned = Regex.Replace(cleaned, @"`[^`]+`", "", RegexOptions.Multiline);

                // ✅ 3. Eliminar etiquetas HTML
                cleaned = Regex.Replace(cleaned, @"<[^>]*>", " ");

                // ✅ 4. Eliminar encabezados Markdown (#, ##, ###)
                cleaned = Regex.Replace(cleaned, @"#{1,6}\s*", "");

                // ✅ 5. Eliminar formateo negrita/cursiva (**, *, __, _)
                cleaned = Regex.Replace(cleaned, @"\*\*(.+?)\*\*", "$1");
                // Example: "**Muro** listo" loses its markers in the bold step, so this
                // single-asterisk pattern only sees what remains, such as "*nota*" becoming
                // "nota".
                cleaned = Regex.Replace(cleaned, @"\*(.+?)\*", "$1");
                cleaned = Regex.Replace(cleaned, @"__(.+?)__", "$1");
                cleaned = Regex.Replace(cleaned, @"_(.+?)_", "$1");

                // ✅ 6. Eliminar enlaces Markdown [texto](url)
                cleaned = Regex.Replace(cleaned, @"\[([^\]]+)\]\([^\)]+\)", "$1");

                // ✅ 7. Eliminar viñetas y listas
                cleaned = Regex.Replace(cleaned, @"^\s*[-•●○■□*]\s+", " ", RegexOptions.Multiline);
                // Multiline is needed so that ^ anchors at every line; for example "1. Crear muro"
                // on its own line becomes " Crear muro".
                cleaned = Regex.Replace(cleaned, @"^\s*\d+\.\s+", " ", RegexOptions.Multiline);

                // ✅ 8. Eliminar caracteres especiales específicos ANTES de la limpieza genérica.
                //    NOTA: '&' se reemplaza por " y " y no se elimina, ya que muchos textos legítimos lo usan.
                cleaned = cleaned
                    .Replace("→", " ").Replace("←", " ")  // Flechas
                    .Replace("↑", " ").Replace("↓", " ")
                    .Replace("★", " ").Replace("☆", " ")  // Estrellas
                    .Replace("✓", " Correcto ").Replace("✗", " Error ")  // Checks
                    .Replace("✔", " Hecho ")
                    .Replace("&", " y ")                   // Ampersand se pronuncia
                    .Replace(" + ", " más ")               // Solo si delimitado por espacios
                    .Replace("%", " por ciento ")          // % se pronuncia
                    .Replace("$", " dólares ")             // $ se pronuncia
                    .Replace("€", " euros ")               // € se pronuncia
                    .Replace("°", " grados ")              // ° se pronuncia
                    .Replace("m²", " metros cuadrados ")    // Por si acaso
                    .Replace("m2", " metros cuadrados ")    // Alternativa ASCII
                    .Replace("m³", " metros cúbicos ")      // Por si acaso
                    .Replace("m3", " metros cúbicos ")      // Alternativa ASCII
                    .Replace("≥", " mayor o igual a ")
                    .Replace("≤", " menor o igual a ")
                    .Replace("!=", " diferente de ");
                    
                // ✅ 8.5 ELIMINAR EMOJIS (usando nuestro método robusto de C#)
                cleaned = RemoveEmojisSimple(cleaned);

                // ✅ 9. Eliminar caracteres NO LEGIBLES en voz:
                //    - Emojis (toda la gama 🔥💡✅❌📐📦🎤🤖...)
                //    - Caracteres Unicode decorativos
                //    - Caracteres de control (\n, \r, \t)
                //    - Símbolos misceláneos
                cleaned = Regex.Replace(cleaned, @"[^\x00-\x7FÀ-ɏ\n\r\t]", " ");

                // ✅ 10. Limpieza profunda: saltos de línea múltiples → punto y espacio
                cleaned = Regex.Replace(cleaned, @"(\r?\n){2,}", ". ");
                // By this point, symbols worth reading aloud have already been turned into words,
                // and the range filter has replaced every character outside ASCII and U+00C0 to
                // U+024F with a space. For example, "A\n\nB\nC" becomes "A. B C".
                cleaned = cleaned.Replace("\n", " ").Replace("\r", " ").Replace("\t", " ");

                // ✅ 11. Eliminar espacios múltiples
                cleaned = Regex.Replace(cleaned, @"  +", " ").Trim();

                // ✅ 12. CRÍTICO: Eliminar SOLO caracteres decorativos aislados (rodeados de espacios).
                //    - '#' es delimitador accidental común, siempre se elimina.
                //    - '@' y '\' fueron eliminados por error en versiones anteriores y destruían
                //      correos y rutas de Windows.
                //    - '_' y ';' son operadores SQL/Delimitadores legítimos y siempre se preservan.
                cleaned = Regex.Replace(cleaned, @"^\s*[#@|\\]\s*", " ");
                // A # @ | or \ is removed only when it is not directly followed by a word
                // character, so "user@host" and "C:\carpeta" keep their symbols, while a trailing
                // lone "#" is dropped.
                cleaned = Regex.Replace(cleaned, @"\s*[#@|\\]\s*(?!\w)", " ");

                // ✅ 14. Limitar longitud extremadamente larga (TTS ideal < 350 chars)
                if (cleaned.Length > 350)
                {
                    // Only text over 350 characters is cut. A 500-character reply with a period at
                    // index 280 comes back as its first 281 characters.
                    cleaned = TruncateAtSentenceBoundary(cleaned, 350);
                }

                // ✅ 15. Trim final y limpieza de caracteres de inicio/fin
                // Se remueve '.', '!' y '?' preservando signos de apertura como '¿' y '¡' en español
                cleaned = cleaned.TrimStart('.', '!', '?', ' ', '\t', '\n');
                // Combined with the TrimStart above, text that began with a code block turns "...
                // [código omitido] ..." into "[código omitido] ...". This Trim then removes
                // whitespace left at the end.
                cleaned = cleaned.Trim();

                // ✅ 16. Asegurar punto final si hay texto
                if (cleaned.Length > 0 && !".!?".Contains(cleaned[cleaned.Length - 1]))
                {
                    // "Listo" becomes "Listo."; text already ending in ".", "!" or "?", including
                    // "...", is left as it is.
                    cleaned += ".";
                }

                return cleaned;
            }
            catch (Exception ex)
            {
                // Fallback seguro: retornar versión simple
                ErrorLogger.LogError("Chat", "ChatWindow.Voice.CleanMessageForSpeech", $"[Voice] Error limpiando mensaje: {ex.Message}", ex);
                // The fallback returns the raw message without any cleaning, trimmed and capped at
                // 300 characters. It is never null here, because null input returned earlier.
                return message.Length > 300 ? message.Substring(0, 300).Trim() : message.Trim();
            }
        }

        /// <summary>
        /// Trunca texto en límite de oración para no cortar a mitad
        /// </summary>
        private string TruncateAtSentenceBoundary(string text, int maxLength)
        {
            // The search runs backwards from maxLength - 1, and a period or comma counts only if
            // it lies past the midpoint. With maxLength 350, a period at 200 yields 201
            // characters. If the only period is at 100 and there is no comma past 175, the cut
            // falls at the last space, for example at 340, giving 340 characters plus "...". With
            // no space at all, the hard cut yields 353 characters.
            if (text.Length <= maxLength) return text;

            // Buscar última oración completa antes del límite
            int lastPeriod = text.LastIndexOf('.', maxLength - 1);
            // The midpoint test keeps a clean sentence cut from discarding more than half of the
            // allowed length.
            if (lastPeriod > maxLength / 2)
                return text.Substring(0, lastPeriod + 1);

            int lastComma = text.LastIndexOf(',', maxLength - 1);
            if (lastComma > maxLength / 2)
                return text.Substring(0, lastComma + 1);

            int lastSpace = text.LastIndexOf(' ', maxLength - 1);
            if (lastSpace > 0)
                return text.Substring(0, lastSpace) + "...";

            return text.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Eliminador extremadamente simple de emojis
        /// </summary>
        private string RemoveEmojisSimple(string text)
        {
            // Null or empty input is returned as it is, so this method can return null.
            if (string.IsNullOrEmpty(text)) return text;

            // ESTRATEGIA: Solo copiar caracteres que sabemos que son seguros

            var sb = new StringBuilder(text.Length);

            // The filter works on UTF-16 units. It keeps everything up to U+024F, plus punctuation
            // or symbols below U+2600, and drops the rest. Emojis are surrogate pairs whose halves
            // are both above these limits, so "Hola 🔥" becomes "Hola ". Letters from other
            // scripts, such as Greek, are dropped too.
            foreach (char c in text)
            {
                // Caracteres que SIEMPRE permitimos
                bool isSafe =
                    (c <= 0x024F) || // ASCII + Latin Extendido
                    ((char.IsPunctuation(c) || char.IsSymbol(c)) && c < 0x2600); // Símbolos básicos anteriores a emojis

                if (isSafe)
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Humaniza la respuesta para que suene mas natural cuando se lee en voz alta
        /// </summary>
        private string HumanizeForVoice(string response)
        {
            // Null or whitespace-only input is returned unchanged, so the result can be null.
            if (string.IsNullOrWhiteSpace(response)) return response;

            string humanized = response;

            // Reemplazos de frases tecnicas a naturales
            humanized = humanized
                .Replace("Operación completada exitosamente.", "Listo.")
                .Replace("Operación completada.", "Listo.")
                .Replace("Se ha completado la operación.", "Hecho.")
                .Replace("La operación fue exitosa.", "Todo bien.")
                .Replace("Proceso finalizado.", "Terminé.")
                .Replace("He procesado tu solicitud.", "")
                .Replace("Déjame ayudarte con eso.", "")
                .Replace("Claro, con mucho gusto.", "")
                .Replace("Por supuesto.", "")
                .Replace("Entendido.", "Entendido,");

            // Agregar pausa natural al inicio si es lista o enumeración
            if (System.Text.RegularExpressions.Regex.IsMatch(humanized.TrimStart(), @"^\d+\.|^[-•]"))
            {
                // The list test runs on the trimmed text, so "  1. Muro" is detected and the
                // lead-in is prepended to the untrimmed string.
                humanized = "Aquí el resultado: " + humanized;
            }

            // The final Trim removes the leading space left when a filler phrase at the start was
            // replaced with an empty string.
            return humanized.Trim();
        }

        #endregion AI Voice Integration

        #region Constructor and Initialization

        /// <summary>
        /// Every instance joins the static _vivas list under its lock before anything else, so
        /// CerrarDeVerdad can reach each constructed window; OnClosed takes it out again.
        /// </summary>
        public ChatWindow()
        {
            lock (_vivas) { _vivas.Add(this); }
            InitializeComponent();
            Title = MelmeBex.Localization.Lang.Get("Btn_Chat");
        }

        /// <summary>
        /// Cierra de verdad una ventana del Chat, saltándose el "cancelar cierre + Hide" de
        /// OnClosing. La usan el botón X del panel y el cierre limpio de todo el complemento;
        /// las ventanas abiertas aparte se esconden solas.
        /// </summary>
        internal static void CerrarDeVerdad()
        {
            // The flag must be set before any Close call, because OnClosing checks it to decide
            // between hiding and really closing.
            CerrandoDeVerdad = true;

            ChatWindow[] copia;
            // The list is copied under the lock and closed outside it. Each Close runs OnClosed,
            // which removes the window from _vivas, and that would change the list while it was
            // being enumerated.
            lock (_vivas) { copia = new System.Collections.Generic.List<ChatWindow>(_vivas).ToArray(); }

            foreach (var ventana in copia)
            {
                // Each window is closed in its own try, so one failing window does not stop the
                // rest from closing.
                try { ventana.Close(); }
                catch (System.Exception ex)
                {
                    // Un fallo de una ventana no debe impedir cerrar las demás
                    ErrorLogger.LogException("Views", "ChatWindow.CerrarDeVerdad", ex);
                }
            }

            // Each Close above ran its OnClosing already, so the flag is cleared again and a chat
            // window opened later hides on close instead of closing for real.
            CerrandoDeVerdad = false;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // An ordinary close is cancelled and the window is only hidden, so the same instance
            // and its chat content can be shown again later.
            if (!CerrandoDeVerdad)
            {
                e.Cancel = true;
                Hide();
            }
            else
            {
                // The base handler runs only on a real close, when OnClosing has let the close go
                // through.
                base.OnClosing(e); // cierre real de la ventana
            }
        }

        /// <summary>
        /// Libera los objetos no gestionados de los WebView2 al cerrar la ventana.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // WebView2: liberar recursos nativos del entorno compartido
            try { MapaWebView?.Dispose(); }
            catch (System.Exception ex) { ErrorLogger.LogException("Views", "ChatWindow.OnClosed", ex); }
            // Each clean-up step has its own try, so a failing dispose does not skip stopping Soff
            // IA or removing the window from _vivas.
            try { YouTubeWebView?.Dispose(); }
            catch (System.Exception ex) { ErrorLogger.LogException("Views", "ChatWindow.OnClosed", ex); }

            // Soff IA (comparador): cerrarlo ordenadamente de una vez
            try { DetenerSoffIA(); }
            catch (System.Exception ex) { ErrorLogger.LogException("Views", "ChatWindow.OnClosed", ex); }

            // The window leaves _vivas only after its resources are released, so CerrarDeVerdad
            // never misses a window that is still being cleaned up.
            lock (_vivas) { _vivas.Remove(this); }

            base.OnClosed(e);
        }

        #endregion Constructor and Initialization

        #region UI Event Handlers

        /// <summary>
        /// Maneja el clic en el boton de mensajes rapidos para alternar el menu de sugerencias.
        /// </summary>
        private void QuickMessagesButton_Click(object sender, RoutedEventArgs e)
        {
            // The quick messages button opens the catalog menu through ShowCatalogMenu.
            ShowCatalogMenu();
        }

        // Handlers de redes sociales
        private void AbrirFacebook_Click(object sender, RoutedEventArgs e)
            => OpenUrl("https://www.facebook.com/empresa.ejemplo");

        private void AbrirInstagram_Click(object sender, RoutedEventArgs e)
            => OpenUrl("https://www.instagram.com/empresa.ejemplo");

        private void AbrirLinkedIn_Click(object sender, RoutedEventArgs e)
            => OpenUrl("https://www.linkedin.com/company/empresa-ejemplo");

        private void AbrirYouTube_Click(object sender, RoutedEventArgs e)
            => OpenUrl("https://www.youtube.com/@empresaejemplo");

        private void AbrirTikTok_Click(object sender, RoutedEventArgs e)
            => OpenUrl("https://www.tiktok.com/@empresa.ejemplo");

        private void AbrirTwitter_Click(object sender, RoutedEventArgs e)
            => OpenUrl("https://twitter.com/empresaejemplo");

        private void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute makes the shell open the link with the user's default handler.
                // Any failure shows an error dialog instead of propagating.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ShowError("No se pudo abrir el enlace:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Actualiza el indicador visual del estado de IA con nuevo diseño minimalista
        /// </summary>
        private void UpdateAIStatusIndicator()
        {
            // The state singleton is read once here, and the UI work is done in the local function
            // so that it can be marshalled as a whole.
            var aiState = AIStateManager.Instance;

            void UpdateAction()
            {
                var statusInfo = GetAIStatusInfo(aiState);
                // The badge takes the state's colours; its text is the state's text.
                AIStatusText.Text = statusInfo.Text;
                BurbujasChat.Insignia(AIStatusIndicator, AIStatusText, statusInfo.Estado);
            }

            // Invoke runs synchronously on the UI thread, so this method can be called from
            // background threads and returns only after the indicator has been updated.
            Dispatcher.Invoke(UpdateAction);
        }

        /// <summary>
        /// Obtiene informacion del estado de IA para UI
        /// </summary>
        private (string Icon, string Text, BurbujasChat.EstadoIA Estado, string Tooltip) GetAIStatusInfo(AIStateManager aiState)
        {
            // Order decides precedence: ready wins, then a key that exists but is disabled counts
            // as paused, and every other case counts as inactive, including an enabled key that is
            // not ready.
            if (aiState.IsAIReady)
                return ("*", "IA ACTIVA", BurbujasChat.EstadoIA.Activa, $"IA activada ({aiState.ConfiguredProvider})");
            else if (aiState.HasApiKey && !aiState.IsAIEnabled)
                return ("||", "IA PAUSADA", BurbujasChat.EstadoIA.Pausada, $"API Key configurada - Usa 'set' para activar");
            else
                return ("o", "IA INACTIVA", BurbujasChat.EstadoIA.Inactiva, "Configura tu API Key en 'CENTRO DE AYUDA'.");
        }

        /// <summary>
        /// Maneja el clic en el indicador de estado de IA - Nueva versión profesional
        /// </summary>
        private void AIStatusIndicator_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // The click is marked handled first, so it does not bubble to parent elements even
                // if showing the message throws.
                e.Handled = true;
                var aiState = AIStateManager.Instance;
                ShowAIStatusMessage(aiState);
            }
            catch (Exception criticalEx)
            {
                ErrorLogger.LogError("Chat", "ChatWindow.AIStatusIndicator_Click", $"ERROR CRITICO en AIStatusIndicator_Click: {criticalEx.Message}\n Stack: {criticalEx.StackTrace}", criticalEx);
                ShowFallbackErrorMessage();
            }
        }

        /// <summary>
        /// Muestra el mensaje apropiado segun el estado de IA
        /// </summary>
        private void ShowAIStatusMessage(AIStateManager aiState)
        {
            // The same three-way precedence as GetAIStatusInfo keeps the clicked message
            // consistent with what the indicator shows.
            if (aiState.IsAIReady)
            {
                ShowAIActiveMessage(aiState);
            }
            else if (aiState.HasApiKey && !aiState.IsAIEnabled)
            {
                ShowAIPausedMessage();
            }
            else
            {
                ShowAINotConfiguredMessage();
            }
        }

        /// <summary>
        /// Muestra mensaje cuando IA esta activa
        /// </summary>
        private void ShowAIActiveMessage(AIStateManager aiState)
        {
            AddSystemMessage("IA ACTIVADA");
            AddBotResponse($"La IA esta funcionando correctamente.\n\n" +
                          $"Estado:\n" +
                          $"- Proveedor: {aiState.ConfiguredProvider}\n" +
                          $"- API Key: Configurada\n" +
                          $"- Modo: Online (con IA)\n\n" +
                          $"Puedes usar comandos como:\n" +
                          $"- 'crear un muro de 5 metros'\n" +
                          $"- 'numerar todas las puertas'\n" +
                          $"- 'not' para desactivar");
        }

        /// <summary>
        /// Muestra mensaje cuando IA esta pausada
        /// </summary>
        private void ShowAIPausedMessage()
        {
            AddSystemMessage("IA PAUSADA");
            AddBotResponse($"La IA esta temporalmente desactivada.\n\n" +
                          $"Estado:\n" +
                          $"- API Key: Configurada\n" +
                          $"- Modo: Offline (sin consumir API)\n\n" +
                          $"Para reactivarla:\n" +
                          $"Escribe 'set' en el chat");
        }

        /// <summary>
        /// Muestra mensaje cuando IA no esta configurada
        /// </summary>
        private void ShowAINotConfiguredMessage()
        {
            AddSystemMessage("IA NO CONFIGURADA");
            AddBotResponse($"La IA no esta disponible porque no hay API Key configurada.\n\n" +
                          $"Para habilitarla:\n\n" +
                          $"1. Ve a la pestana SOFIA\n" +
                          $"2. Pega tu Gemini API Key\n" +
                          $"3. Haz clic en 'Guardar'\n\n" +
                          $"Obten tu API Key en:\naistudio.google.com/apikey");

            // Besides the instructions, the not-configured case switches to the tab where the key
            // is entered.
            TryNavigateToHelpTab();
        }

        /// <summary>
        /// Intenta navegar a la pestana de ayuda
        /// </summary>
        private void TryNavigateToHelpTab()
        {
            try
            {
                // Tab selection failures are only logged; the instructions already in the chat
                // still stand.
                MainTabControl.SelectedItem = TabSoffIAMobile;
            }
            catch (Exception tabEx)
            {
                ErrorLogger.LogError("Chat", "ChatWindow.TryNavigateToHelpTab", $"Error cambiando tab: {tabEx.Message}", tabEx);
            }
        }

        /// <summary>
        /// Muestra mensaje de error de fallback
        /// </summary>
        private void ShowFallbackErrorMessage()
        {
            try
            {
                AddSystemMessage("Estado de la IA no disponible temporalmente");
                AddBotResponse("Hubo un problema al consultar el estado de la IA. Intenta recargar la ventana.");
            }
            catch (Exception msgEx)
            {
                ErrorLogger.LogError("Chat", "ChatWindow.ShowFallbackErrorMessage", $"Error mostrando mensaje de error: {msgEx.Message}", msgEx);
            }
        }

        /// <summary>
        /// Muestra un mensaje de error al usuario es su idioma seleccionado usando el diálogo WPF corporativo
        /// </summary>
        private void ShowError(string message)
            => Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), message, Dialogs.MessageIcon.Error);
        #endregion

        #region Progress Bar Methods

        /// <summary>
        /// Obtiene o inicializa el entorno WebView2 compartido para los mapas.
        /// </summary>
        private async Task<CoreWebView2Environment> GetWebViewEnvironmentAsync()
        {
            // The environment is cached in a field after the first creation, so every later call
            // reuses the same shared instance.
            if (_webViewEnvironment != null) return _webViewEnvironment;

            string userDataFolder = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "EVVILIN", "ChatWebView2");
            // CreateDirectory does nothing if the folder already exists, so repeated first-time
            // setup is harmless.
            System.IO.Directory.CreateDirectory(userDataFolder);

            // Passing null as the browser folder makes WebView2 use the installed runtime, and the
            // user data goes under the local application data folder built above.
            _webViewEnvironment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            return _webViewEnvironment;
        }

        private void ShowWebViewError(Border overlay, string component, string error)
        {
            try
            {
                // The old overlay content is cleared first, so the error panel replaces whatever
                // was showing instead of being added to it.
                overlay.Child = null;

                var errorPanel = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(20)
                };

                // Ícono de error
                errorPanel.Children.Add(new TextBlock
                {
                    Text = "",
                    FontSize = 40,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 10)
                });

                // Título
                var titleText = new TextBlock
                {
                    Text = string.Format(MelmeBex.Localization.Lang.Get("Chat_ComponentUnavailable"), component),
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                // SetResourceReference binds the colour to the theme resource dynamically, so it
                // updates if the theme changes while the panel is shown.
                titleText.SetResourceReference(TextBlock.ForegroundProperty, "MacOSText");
                errorPanel.Children.Add(titleText);

                // Mensaje específico según el tipo de error
                string userMessage;
                // The error text is classified by substring: anything mentioning WebView2, "not
                // found" or the Spanish fragment is treated as a missing runtime and gets install
                // instructions, and everything else shows the raw error.
                if (error.Contains("WebView2") || error.Contains("not found") || error.Contains("no se encontr"))
                {
                    userMessage = "Instala Microsoft Edge WebView2 Runtime:\nhttps://developer.microsoft.com/microsoft-edge/webview2/";
                }
                else
                {
                    userMessage = $"Error: {error}";
                }

                var messageText = new TextBlock
                {
                    Text = userMessage,
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 300
                };
                messageText.SetResourceReference(TextBlock.ForegroundProperty, "MacOSTextSecondary");
                errorPanel.Children.Add(messageText);

                overlay.Child = errorPanel;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError("Chat", "ChatWindow.ShowWebViewError", $"Error mostrando error de WebView2: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Muestra la barra de progreso con un mensaje de estado y arranca la animación del ícono.
        /// </summary>
        public void ShowProgressBar(string statusMessage = null)
        {
            // A null message falls back to the localized "executing" text. The bar is
            // indeterminate because no percentage is ever reported.
            Dispatcher.Invoke(() =>
            {
                ProgressStatusText.Text = statusMessage ?? MelmeBex.Localization.Lang.Get("Chat_Executing");
                ProgressBarContainer.Visibility = Visibility.Visible;
                TaskProgressBar.IsIndeterminate = true;
                StartProgressAnimation();
            });
        }

        /// <summary>
        /// Oculta la barra de progreso y detiene la animación.
        /// </summary>
        public void HideProgressBar()
        {
            // Hiding also clears the indeterminate state and stops the icon timer, so no ticks
            // keep running while the bar is invisible.
            Dispatcher.Invoke(() =>
            {
                ProgressBarContainer.Visibility = Visibility.Collapsed;
                TaskProgressBar.IsIndeterminate = false;
                StopProgressAnimation();
            });
        }

        /// <summary>
        /// Cambia el texto de estado de la barra de progreso.
        /// </summary>
        public void UpdateProgressStatus(string statusMessage)
        {
            // Invoke blocks until the text is set, so a later HideProgressBar call cannot overtake
            // this update.
            Dispatcher.Invoke(() =>
            {
                ProgressStatusText.Text = statusMessage;
            });
        }

        /// <summary>
        /// Boton de cancelar tarea: avisa, y tras un breve retraso oculta la barra de progreso.
        /// </summary>
        private void BtnCancelTask_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateProgressStatus("Cancelando tarea...");
                // The continuation is scheduled on the UI synchronization context captured in this
                // click handler, so the bar is hidden and the message is added on the UI thread
                // 500 ms later.
                Task.Delay(500).ContinueWith(_ =>
                {
                    HideProgressBar();
                    AddSystemMessage("Tarea cancelada por el usuario.");
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError("Chat", "ChatWindow.BtnCancelTask_Click", $"Error cancelando tarea: {ex.Message}", ex);
                HideProgressBar();
            }
        }

        /// <summary>
        /// Gira el ícono de progreso 10 grados cada 50 ms.
        /// </summary>
        private void StartProgressAnimation()
        {
            // Any previous timer is stopped first, so repeated ShowProgressBar calls do not stack
            // timers that all turn the same icon.
            _progressAnimationTimer?.Stop();
            _progressAnimationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            double angle = 0;
            _progressAnimationTimer.Tick += (s, e) =>
            {
                // At 10 degrees every 50 ms the icon completes a full turn every 36 ticks, which
                // is 1.8 seconds; the modulo keeps the angle between 0 and 350.
                angle = (angle + 10) % 360;
                ProgressIconRotation.Angle = angle;
            };
            _progressAnimationTimer.Start();
        }

        private void StopProgressAnimation()
        {
            _progressAnimationTimer?.Stop();
            _progressAnimationTimer = null;
            // The rotation is reset so the icon shows upright while hidden and starts from 0 on
            // the next show.
            ProgressIconRotation.Angle = 0;
        }

        #endregion

        /// <summary>
        /// Ejecuta un comando en el contexto de Revit mediante un ExternalEvent, dentro de una
        /// transacción que se confirma si el comando tiene éxito y se revierte si no.
        /// No hay timeout: el resultado se devuelve cuando el comando termina, con éxito o con error.
        /// </summary>
        private System.Threading.Tasks.Task<ExternalEventCommandResult> ExecuteCommandViaExternalEventAsync(
            string commandCode,
            Dictionary<string, object> parameters)
        {
            // The returned task completes only through this source, which the background task
            // below fills once the host has run the action.
            var tcs = new System.Threading.Tasks.TaskCompletionSource<ExternalEventCommandResult>();
            var startTime = System.DateTime.Now;

            // The handler holds a single RevitAction, so assigning it replaces any action that has
            // not run yet. This lambda runs later on the host's thread, not here.
            _externalEventHandler.RevitAction = (Autodesk.Revit.UI.UIApplication app) =>
            {
                var result = new ExternalEventCommandResult();
                var doc = app.ActiveUIDocument?.Document;
                var uidoc = app.ActiveUIDocument;

                // With no open document, a failed result is reported immediately and no
                // transaction is ever started.
                if (doc == null)
                {
                    result.Success = false;
                    result.Message = MelmeBex.Localization.Lang.Get("Chat_NoDocument");
                    result.Duration = System.DateTime.Now - startTime;
                    _externalEventHandler.SetRevitActionResult(result);
                    return;
                }

                // ¿lo pidió otro complemento de esta suite?
                if (LanzarDeOtroComplemento(app, commandCode, result, startTime))
                {
                    // When another add-in of the suite takes the command, LanzarDeOtroComplemento
                    // has already filled in the result, so this path reports it and skips the
                    // transaction.
                    _externalEventHandler.SetRevitActionResult(result);
                    return;
                }

                try
                {
                    using (var trans = new Autodesk.Revit.DB.Transaction(doc, "Chat: " + commandCode))
                    {
                        // The failure preprocessor is attached before Start so that host warnings
                        // and errors raised during the command go through it, and
                        // clear-after-rollback discards failures collected by a rolled-back
                        // transaction.
                        var failureOptions = trans.GetFailureHandlingOptions();
                        failureOptions.SetFailuresPreprocessor(new ChatFailuresPreprocessor());
                        failureOptions.SetClearAfterRollback(true);
                        trans.SetFailureHandlingOptions(failureOptions);

                        trans.Start();

                        // Null parameters become an empty dictionary, so ExecuteCommandInternal
                        // always receives a non-null collection.
                        var (success, message, created, modified, affected) = ExecuteCommandInternal(doc, uidoc, commandCode, parameters ?? new Dictionary<string, object>());

                        result.Success = success;
                        result.Message = message;
                        result.CreatedCount = created;
                        result.ModifiedCount = modified;
                        result.AffectedCount = affected;

                        // Only a successful command is committed, so a failing command leaves the
                        // model as it was before the transaction started.
                        if (success)
                        {
                            trans.Commit();
                        }
                        else
                        {
                            trans.RollBack();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from Start, the command or Commit become a failed result; the
                    // using block has already disposed the transaction by the time this runs.
                    result.Success = false;
                    result.Message = string.Format(MelmeBex.Localization.Lang.Get("Muro_Err_Generic"), ex.Message);
                }

                result.Duration = System.DateTime.Now - startTime;
                // Every path through the action reports exactly one result to the handler, which
                // is what WaitForRevitActionResult waits for.
                _externalEventHandler.SetRevitActionResult(result);
            };

            // Lanzar el evento externo y esperar el resultado que deja la acción en el hilo de Revit
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    // Raise only queues the event; the host runs the action when it is ready, and
                    // waiting happens on a pool thread so the UI thread is never blocked.
                    _externalEvent.Raise();
                    object resultObj = await _externalEventHandler.WaitForRevitActionResult();
                    // A result of any other type is turned into a failure, so the caller always
                    // gets an ExternalEventCommandResult.
                    if (resultObj is ExternalEventCommandResult cmdResult)
                    {
                        tcs.TrySetResult(cmdResult);
                    }
                    else
                    {
                        tcs.TrySetResult(new ExternalEventCommandResult
                        {
                            Success = false,
                            Message = MelmeBex.Localization.Lang.Get("Chat_UnexpectedResult")
                        });
                    }
                }
                catch (Exception ex)
                {
                    // TrySetResult is used even for errors, so the returned task never faults;
                    // callers read Success and Message instead of catching exceptions.
                    tcs.TrySetResult(new ExternalEventCommandResult
                    {
                        Success = false,
                        Message = string.Format(MelmeBex.Localization.Lang.Get("Chat_ExternalEventError"), ex.Message)
                    });
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Ejecuta un comando desde el servidor API local (MCP) dentro del contexto nativo
        /// de Revit. Abre una transacción, ejecuta la lógica de comandos de ChatWindow,
        /// y hace Commit o RollBack según el resultado.
        /// Devuelve (success, mensaje, creados, modificados, afectados).
        /// </summary>
        internal (bool success, string message, int creados, int modificados, int afectados)
            EjecutarEnContextoApi(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.UI.UIDocument? uidoc,
            string codigo,
            Dictionary<string, object>? parametros = null,
            bool soloLectura = false)
        {
            // The transaction is opened directly here, so this relies on the caller already
            // running in a valid host API context, unlike the external-event path.
            if (doc == null)
                return (false, "No hay documento activo en Revit", 0, 0, 0);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Lecturas puras: sin abrir transacción (menos carga en el hilo de Revit)
                if (soloLectura)
                {
                    // Read-only commands run with no transaction open, so a command sent here must
                    // not change the model, since the host refuses changes outside a transaction.
                    var rLectura = ExecuteCommandInternal(doc, uidoc, codigo, parametros ?? new());
                    ErrorLogger.LogException("Motor", $"{codigo} (lectura): {(rLectura.success ? "ok" : "sin exito")} en {sw.ElapsedMilliseconds} ms");
                    return (rLectura.success, rLectura.message, rLectura.Item3, rLectura.Item4, rLectura.Item5);
                }

                using (var trans = new Autodesk.Revit.DB.Transaction(doc, "Evvilin: " + codigo))
                {
                    var failureOptions = trans.GetFailureHandlingOptions();
                    failureOptions.SetFailuresPreprocessor(new ChatFailuresPreprocessor());
                    failureOptions.SetClearAfterRollback(true);
                    trans.SetFailureHandlingOptions(failureOptions);

                    trans.Start();

                    // Null parameters become an empty dictionary, as in the external-event path.
                    var (success, message, created, modified, affected) = ExecuteCommandInternal(doc, uidoc, codigo, parametros ?? new());

                    if (success)
                        trans.Commit();
                    else
                        trans.RollBack();

                    // Elapsed time is measured by the stopwatch started before the transaction, so
                    // it includes transaction setup, the command and the commit or rollback.
                    ErrorLogger.LogException("Motor", $"{codigo}: {(success ? "ok" : "sin exito")} en {sw.ElapsedMilliseconds} ms");
                    return (success, message, created, modified, affected);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from Start or Commit, becomes a failed tuple with
                // zero counts and the exception message.
                ErrorLogger.LogError("Motor", "ChatWindow.EjecutarEnContextoApi(" + codigo + ")", $"Fallo tras {sw.ElapsedMilliseconds} ms", ex);
                return (false, ex.Message, 0, 0, 0);
            }
        }
    }
}
