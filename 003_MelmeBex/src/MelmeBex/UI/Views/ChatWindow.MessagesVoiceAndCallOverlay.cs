/*
 * Manages the chat panel's message list and the voice features around it, as one part of a window
 * class whose other parts hold the fields and handlers used here. Saved history is replayed into
 * bubbles with day separators, then seeded into the conversation router so later replies keep
 * context. Spoken text is normalized and matched against a table of command variations: first
 * exactly, then by substring, then by edit distance, and otherwise the raw text is returned. When
 * nothing else answers, a keyword cascade picks a varied canned reply. The call overlay shares
 * _callSeconds, _callTimer, _voiceCallSubMode and the mute flags with its buttons. Recording
 * ticks, from an external callback or a local DispatcherTimer, drive the recording timer display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MelmeBex.Helpers;
using MelmeBex.Services.Chat;

namespace MelmeBex.UI.Views {
    public partial class ChatWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        /// <summary>
        /// Returns false and changes nothing when the store has no entries. Otherwise it renders
        /// them, appends a resume notice, scrolls to the end, seeds the router and returns true.
        /// maxMessages is passed to LoadRecent as its limit.
        /// </summary>
        public bool LoadChatHistory(int maxMessages = 40) {
            List<MelmeBex.Helpers.Chat.ChatMemoryStore.Entry> entries = MelmeBex.Helpers.Chat.ChatMemoryStore.LoadRecent(maxMessages);
            bool loaded;
            if (entries.Count == 0) {
                loaded = false;
            } else {
                // The flag stays set for the whole replay and is cleared in the finally block, so
                // an exception while rendering can't leave later messages marked as replayed.
                _replayingHistory = true;
                try {
                    // Holds the calendar day of the last separator. A header is added only when an
                    // entry's parsed date differs, so a run of entries from one day gets one
                    // header. Entries whose timestamp fails to parse get no header and leave
                    // lastDate unchanged.
                    DateTime? lastDate = null;
                    foreach (MelmeBex.Helpers.Chat.ChatMemoryStore.Entry entry in entries) {
                        DateTime parsed;
                        if (DateTime.TryParse(entry.Timestamp, out parsed)) {
                            if (!lastDate.HasValue || parsed.Date != lastDate.Value) {
                                // The pattern gives the weekday, day number, the literal "de", the
                                // month name and the year, rendered with the thread's current
                                // culture.
                                AddSystemMessage(string.Format("{0:dddd d 'de' MMMM, yyyy}", parsed));
                                lastDate = parsed.Date;
                            }
                        }
                        RenderHistoryEntry(entry.Role, entry.Message);
                    }

                    // Added after the loop, so it always sits below the replayed entries.
                    AddSystemMessage("Continuamos donde lo dejamos. P\u00eddeme lo que necesites.");
                } finally {
                    _replayingHistory = false;
                }

                // Scrolls once after the whole replay rather than once per entry.
                MessagesScrollViewer.ScrollToEnd();
                // Only user and bot entries are seeded. "bot" becomes the "model" tag, and any
                // other role is left out of the router's context even though it was still rendered
                // above.
                List<(string Tag, string Text)> history = (from e in entries
                                                           where e.Role == "user" || e.Role == "bot"
                                                           select (e.Role == "user" ? "user" : "model", e.Message)).ToList();
                // The null-conditional call means the history still shows when no router exists;
                // it just isn't seeded.
                _router?.SeedConversation(history);
                loaded = true;
            }
            return loaded;
        }

        /// <summary>
        /// Every bubble-adding method follows the same order: add to MessagesPanel, scroll to the
        /// end, then start the entry animation.
        /// </summary>
        public void AddSystemMessage(string message) {
            StackPanel panel = CreateSystemMessagePanel(message);
            MessagesPanel.Children.Add(panel);
            MessagesScrollViewer.ScrollToEnd();
            AnimateEntry(panel);
        }

        /// <summary>
        /// Each tuple becomes one option button through CreateOptionButton, with its two items
        /// passed in order and allowMultiSelect forwarded to every button.
        /// </summary>
        public void AddBotResponseWithOptions(string message, (string, string)[] options, bool allowMultiSelect = false) {
            StackPanel panel = CreateBotPanelWithOptions(message, options, allowMultiSelect);
            MessagesPanel.Children.Add(panel);
            MessagesScrollViewer.ScrollToEnd();
            AnimateEntry(panel);
        }

        /// <summary>
        /// Unlike the other add methods, code blocks are added without the entry animation.
        /// </summary>
        public void AddCodeBlock(string code) {
            MessagesPanel.Children.Add(BurbujasChat.Codigo(code));
            MessagesScrollViewer.ScrollToEnd();
        }

        /// <summary>
        /// Besides emptying the panel, this resets the navigation stack, the current discipline,
        /// the command context and multi-select mode, so no option flow survives the clear. The
        /// single system notice is then the only bubble left.
        /// </summary>
        public void ClearAllMessages() {
            MessagesPanel.Children.Clear();
            _navigationStack.Clear();
            _currentDiscipline = null;
            _currentCommandContext.Clear();
            _multiSelectionManager.DisableMultiSelectMode();
            AddSystemMessage("Chat limpiado");
        }

        /// <summary>
        /// Removing first keeps at most one indicator on screen, as long as the bubble from
        /// Escribiendo carries the name that RemoveTypingIndicator searches for.
        /// </summary>
        public void ShowTypingIndicator() {
            RemoveTypingIndicator();
            MessagesPanel.Children.Add(BurbujasChat.Escribiendo());
            MessagesScrollViewer.ScrollToEnd();
        }

        public void RemoveTypingIndicator() {
            // Only direct StackPanel children named "TypingIndicator" are matched, and only the
            // first of them is removed.
            StackPanel typing = MessagesPanel.Children.OfType<StackPanel>().FirstOrDefault((StackPanel sp) => sp.Name == "TypingIndicator");
            if (typing == null) {
                return;
            }

            MessagesPanel.Children.Remove(typing);
        }

        private StackPanel CreateBotMessagePanel(string message) {
            return BurbujasChat.Bot(message);
        }

        private StackPanel CreateUserMessagePanel(string message) {
            return BurbujasChat.Usuario(message);
        }

        private StackPanel CreateSystemMessagePanel(string message) {
            return BurbujasChat.Sistema(message);
        }

        /// <summary>
        /// All buttons are built eagerly with ToList before the bubble is created.
        /// </summary>
        private StackPanel CreateBotPanelWithOptions(string message, (string, string)[] options, bool allowMultiSelect) {
            List<FrameworkElement> buttons = options.Select(o => CreateOptionButton(o.Item1, o.Item2, allowMultiSelect)).ToList();
            return BurbujasChat.BotConOpciones(message, buttons);
        }

        /// <summary>
        /// Fades the element in over 220 ms. The slide and scale parts run only when
        /// RenderTransform is exactly a TranslateTransform or a ScaleTransform, so an element with
        /// no transform, or with a TransformGroup, only fades.
        /// </summary>
        private void AnimateEntry(UIElement element) {
            DoubleAnimation animation = new DoubleAnimation {
                From = 0.0,
                To = 1.0,
                Duration = new Duration(TimeSpan.FromMilliseconds(220.0)),
                EasingFunction = new CubicEase {
                    EasingMode = EasingMode.EaseOut
                }
            };
            element.BeginAnimation(UIElement.OpacityProperty, animation);
            if (element.RenderTransform is TranslateTransform translate) {
                // Slides from the transform's current X offset back to 0 over 260 ms, a little
                // longer than the fade.
                DoubleAnimation animation2 = new DoubleAnimation {
                    From = translate.X,
                    To = 0.0,
                    Duration = new Duration(TimeSpan.FromMilliseconds(260.0)),
                    EasingFunction = new CubicEase {
                        EasingMode = EasingMode.EaseOut
                    }
                };
                translate.BeginAnimation(TranslateTransform.XProperty, animation2);
            }
            if (element.RenderTransform is ScaleTransform scale) {
                // One animation object drives both axes, so the bubble grows evenly from 96% to
                // full size.
                DoubleAnimation animation3 = new DoubleAnimation {
                    From = 0.96,
                    To = 1.0,
                    Duration = new Duration(TimeSpan.FromMilliseconds(220.0)),
                    EasingFunction = new CubicEase {
                        EasingMode = EasingMode.EaseOut
                    }
                };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation3);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation3);
            }
        }

        /// <summary>
        /// Returns a command key, several keys joined together, or, when nothing matches, the
        /// original unnormalized text. Null or whitespace input comes back unchanged.
        /// </summary>
        private string TryRecognizeVoiceCommand(string spokenText) {
            if (string.IsNullOrWhiteSpace(spokenText)) {
                return spokenText;
            }
            string value = NormalizeText(spokenText);
            // The first hit in the dictionary's enumeration order wins, so when several variations
            // could match, the order of VoiceCommandVariations decides the result.
            foreach (KeyValuePair<string, string[]> command in VoiceCommandVariations) {
                foreach (string variation in command.Value) {
                    string normalized = NormalizeText(variation);
                    // An exact match returns the bare key without looking for other commands in
                    // the input.
                    if (value == normalized) {
                        return command.Key;
                    }
                    // Substring matches need a normalized variation of at least 3 characters. Very
                    // short variations, and empty ones that every string contains, can therefore
                    // only match exactly.
                    if (value.Contains(normalized) && !(normalized.Length < 3)) {
                        return BuildCommandFromContext(command.Key, value);
                    }
                }
            }
            // Edit-distance matching runs only when neither exact nor substring matching found
            // anything.
            string phonetic = FindBestPhoneticMatch(value);
            if (phonetic != null) {
                return phonetic;
            }
            return spokenText;
        }

        /// <summary>
        /// Produces a lowercase key with the listed accents and ñ folded to plain letters,
        /// punctuation removed and all whitespace removed, so "¿Crear Muro?" becomes "crearmuro".
        /// Null or empty input gives an empty string.
        /// </summary>
        private string NormalizeText(string text) {
            if (string.IsNullOrEmpty(text)) {
                return string.Empty;
            }
            string value = text.ToLowerInvariant().Trim();
            // Each character maps to a string and the pieces are joined through a StringBuilder;
            // characters outside the table pass through unchanged.
            value = (from c in value
                     select c switch {
                         'á' => "a",
                         'é' => "e",
                         'í' => "i",
                         'ó' => "o",
                         'ú' => "u",
                         'ñ' => "n",
                         'ü' => "u",
                         'Á' => "a",
                         'É' => "e",
                         'Í' => "i",
                         'Ó' => "o",
                         'Ú' => "u",
                         'Ñ' => "n",
                         'Ü' => "u",
                         _ => c.ToString()
                     }).Aggregate(new StringBuilder(), (StringBuilder sb, string ch) => sb.Append(ch), (StringBuilder sb) => sb.ToString());
            // \w is Unicode-aware in .NET, so accented letters missing from the table survive this
            // step.
            value = Regex.Replace(value, "[^\\w\\s]", "");
            // Because spaces are removed, "crear muro" and "crearmuro" normalize alike, and the
            // callers' substring tests ignore word boundaries.
            value = Regex.Replace(value, "\\s+", "");
            return value;
        }

        /// <summary>
        /// Collects baseCommand plus every other key that has at least one variation contained in
        /// fullInput. Each key is added at most once, in dictionary order, and the keys are
        /// concatenated with no separator, so matched keys A and B give "AB". fullInput must
        /// already be normalized, because the variations are normalized before the Contains test.
        /// </summary>
        private string BuildCommandFromContext(string baseCommand, string fullInput) {
            List<string> commands = new List<string>();
            commands.Add(baseCommand);
            foreach (KeyValuePair<string, string[]> command in VoiceCommandVariations) {
                if (command.Key == baseCommand) {
                    continue;
                }
                foreach (string variation in command.Value) {
                    string normalizedVariation = NormalizeText(variation);
                    // Unlike the first pass in TryRecognizeVoiceCommand, this check has no minimum
                    // length, so a short variation still adds its key here.
                    if (fullInput.Contains(normalizedVariation) && !commands.Contains(command.Key)) {
                        commands.Add(command.Key);
                        // One matching variation is enough for a key, so the inner loop stops.
                        break;
                    }
                }
            }
            // When nothing else matched, the base key is returned as is.
            if (commands.Count == 1) {
                return baseCommand;
            }
            return string.Join("", commands);
        }

        /// <summary>
        /// Returns the key of the closest variation within an edit distance of 2, or null if none
        /// is that close. Because the test is strictly less than, the first variation to reach the
        /// smallest distance keeps its key on ties. Input "crearmurp" against variation "crearmuro"
        /// has distance 1 and is accepted; a distance of 3 never is.
        /// </summary>
        private string FindBestPhoneticMatch(string input) {
            string bestMatch = null;
            int bestDistance = int.MaxValue;
            foreach (KeyValuePair<string, string[]> command in VoiceCommandVariations) {
                foreach (string variation in command.Value) {
                    int distance = CalculateLevenshteinDistance(input, NormalizeText(variation));
                    if (distance < bestDistance && distance <= 2) {
                        bestDistance = distance;
                        bestMatch = command.Key;
                    }
                }
            }
            return bestMatch;
        }

        /// <summary>
        /// Dynamic-programming edit distance: matrix[i, j] is the cost of turning the first i
        /// source characters into the first j target characters. Row 0 and column 0 hold pure
        /// insertion or deletion costs. Each cell takes the cheapest of delete, insert, or
        /// substitute, where substituting an equal character is free. For "muro" and "mura" the
        /// last cell is 1.
        /// </summary>
        private int CalculateLevenshteinDistance(string source, string target) {
            // If either string is empty, the distance is the other string's length, so "" against
            // "abc" is 3 and two empty strings give 0.
            if (string.IsNullOrEmpty(source)) {
                return string.IsNullOrEmpty(target) ? 0 : target.Length;
            }
            if (string.IsNullOrEmpty(target)) {
                return source.Length;
            }
            int sourceLength = source.Length;
            int targetLength = target.Length;
            int[,] matrix = new int[sourceLength + 1, targetLength + 1];
            for (int i = 0; i <= sourceLength; i++) {
                matrix[i, 0] = i;
            }
            for (int j = 0; j <= targetLength; j++) {
                matrix[0, j] = j;
            }
            for (int i = 1; i <= sourceLength; i++) {
                for (int j = 1; j <= targetLength; j++) {
                    int cost = ((target[j - 1] == source[i - 1]) ? 0 : 1);
                    matrix[i, j] = Math.Min(Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1), matrix[i - 1, j - 1] + cost);
                }
            }
            return matrix[sourceLength, targetLength];
        }

        /// <summary>
        /// Invoke blocks the raising thread until the UI text is set, so the event may come from a
        /// non-UI thread.
        /// </summary>
        private void OnRecordingTimerTick(object sender, TimerEventArgs e) {
            base.Dispatcher.Invoke(delegate {
                RecordingTimer.Text = e.ElapsedFormatted;
            });
        }

        // Pincel del recurso de tema; gris si falta.
        private System.Windows.Media.Brush PincelTema(string clave) {
            return TryFindResource(clave) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        }

        // Respuesta local variada que tiende a la conversacion real (saludos, estado del usuario,
        // presentacion, dudas generales), con un guiño a Revit cuando procede.
        private string GenerateHumanFallbackReply(string userText) {
            // Null becomes empty, and empty or blank input gets a fixed reply with no random
            // choice.
            string text = (userText ?? string.Empty).Trim();
            if (text.Length == 0) return "Te escucho, dime.";
            // Accents are folded only for matching; the original text is kept for the quoted echo
            // in the last branch.
            string low = text.ToLowerInvariant().Replace("á","a").Replace("é","e").Replace("í","i").Replace("ó","o").Replace("ú","u").Replace("ñ","n");
            string[] opciones;
            // Despedida
            if (Contains(low, "adios", "chao", "chau", "hasta luego", "nos vemos", "bye",
                               "colgar", "cuelga", "termina llamada", "fin llamada"))
                opciones = new[] { "Perfecto, hasta pronto. Recuerda que estoy aquí cuando me necesites.",
                                   "Hasta luego. Que tengas un excelente día.",
                                   "Vale, nos vemos. Cuando quieras retomar, solo abre el chat." };
            else if (Contains(low, "hola", "buenas", "buenos dias", "buenas tardes", "buenas noches", "que tal", "saludos", "hey"))
                opciones = new[] { "¡Hola! ¿Cómo estás? Estoy aquí, cuéntame en qué andas.",
                                   "¡Hey! Qué gusto escucharte. ¿En qué puedo ayudarte hoy?",
                                   "¡Hola! Aquí estoy, listo para conversar o trabajar. ¿Qué necesitas?" };
            else if (Contains(low, "como estas", "que tal estas", "como te va", "como andas", "todo bien"))
                opciones = new[] { "Muy bien, gracias por preguntar. ¿Y tú, cómo va tu día?",
                                   "Todo en orden por aquí. ¿Tú cómo vas? ¿Algo en lo que te eche una mano?",
                                   "De maravilla. Cuéntame, ¿qué tienes entre manos hoy?" };
            else if (Contains(low, "gracias", "te agradezco", "muchas gracias", "mil gracias"))
                opciones = new[] { "Con mucho gusto. ¿Algo más en lo que te ayude?",
                                   "Para eso estoy. Si necesitas otra cosa, dímelo.",
                                   "Un placer. Aquí seguimos cuando quieras." };
            else if (Contains(low, "quien eres", "como te llamas", "tu nombre", "que eres"))
                opciones = new[] { "Soy Evvilin, tu asistente de Revit. Puedo conversar contigo y también ayudarte con tu modelo.",
                                   "Me llamo Evvilin, soy tu copiloto BIM. ¿En qué te ayudo?",
                                   "Soy Evvilin, tu asistente para Revit y para conversar de lo que necesites." };
            else if (Contains(low, "que puedes hacer", "que sabes hacer", "para que sirves", "ayudame", "como funcionas"))
                opciones = new[] { "Puedo conversar contigo, responder preguntas sobre Revit y, si me lo pides, ejecutar comandos en tu modelo. Pídeme lo que quieras.",
                                   "Te ayudo con Revit: crear elementos, generar planos, automatizar tareas. Y también podemos solo charlar. ¿Qué prefieres?",
                                   "Hago muchas cosas: desde explicarte conceptos de BIM hasta ejecutar comandos en Revit. Tú dime y vamos." };
            else if (text.EndsWith("?") || text.StartsWith("¿") ||
                     Contains(low, "que ", "como ", "cuando ", "donde ", "por que", "porque", "cual ", "quien ", "puedes ", "sabes "))
                opciones = new[] { "Buena pregunta. Ahora mismo estoy en modo offline, así que no tengo respuesta completa, pero si activas la inteligencia artificial te respondo con detalle.",
                                   "Mmm, eso lo respondo mejor con la inteligencia artificial conectada. ¿Quieres que te explique cómo activarla?",
                                   "Te entiendo. Para responderte a fondo necesito la IA conectada. Mientras tanto, ¿quieres que te ayude con algún comando de Revit?" };
            else if (ContainsWord(low, "si", "claro", "vale", "ok", "okay", "de acuerdo", "perfecto", "dale"))
                opciones = new[] { "Perfecto. Cuéntame, ¿qué quieres hacer ahora?",
                                   "Genial. ¿Por dónde empezamos?",
                                   "Vale, te escucho." };
            else if (ContainsWord(low, "no", "para nada", "ni en broma", "negativo"))
                opciones = new[] { "Entendido. ¿Hay algo más que sí quieras hacer?",
                                   "Vale, sin problema. Dime cuando quieras intentar otra cosa.",
                                   "Anotado. Estoy aquí para lo que necesites." };
            else if (Contains(low, "cansado", "agotado", "estresado", "harto", "frustrado"))
                opciones = new[] { "Te entiendo, esos días pasan. Si quieres, paso yo a hacer alguna tarea repetitiva por ti.",
                                   "Respira un momento. Puedo encargarme de lo pesado, solo dime qué.",
                                   "Lo importante es ir paso a paso. ¿Qué te tiene así? Vemos cómo aliviarlo." };
            else
            {
                // Long input is echoed as its first 80 characters plus "...", so a 120-character
                // message shows 80 of them.
                string resumen = text.Length > 80 ? text.Substring(0, 80) + "..." : text;
                opciones = new[] { "Te escucho. Dijiste \"" + resumen + "\". ¿Quieres que te ayude con algo de Revit relacionado?",
                                   "Entiendo. Cuéntame un poco más, ¿qué quieres lograr?",
                                   "Vale, entendido. ¿Qué te gustaría hacer ahora?",
                                   "Anotado. Si quieres una respuesta más detallada, activa la inteligencia artificial. Mientras tanto, dime qué necesitas." };
            }
            // elige una distinta a la anterior (hasta 5 intentos) para no repetir
            string elegida;
            // Draws up to 5 times to avoid repeating the previous reply. With 3 options, the
            // chance that all 5 draws hit it is (1/3)^5, about 0.4%, and then the repeat is
            // accepted. A one-option list skips the check.
            int intentos = 0;
            do { elegida = opciones[_fallbackRng.Next(opciones.Length)]; intentos++; }
            while (opciones.Length > 1 && elegida == _lastFallbackReply && intentos < 5);
            // Kept in a field so the next call can avoid it.
            _lastFallbackReply = elegida;
            return elegida;
        }
        /// <summary>
        /// Returns true when any needle occurs in haystack, using a case-insensitive ordinal
        /// comparison.
        /// </summary>
        private static bool Contains(string haystack, params string[] needles) {
            foreach (string n in needles) if (haystack.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // Coincide solo con palabras o frases completas.
        private static bool ContainsWord(string haystack, params string[] words) {
            foreach (string w in words) if (Regex.IsMatch(haystack, "\\b" + Regex.Escape(w) + "\\b", RegexOptions.IgnoreCase)) return true;
            return false;
        }

        // ══════════════════════════════════════════════════════════
        // MODO LLAMADA DE VOZ (VoiceCall)
        // ══════════════════════════════════════════════════════════

        /// <summary>
        /// Detecta si el texto del usuario indica un cambio de sub-modo en la llamada.
        /// Retorna nulo si no es una orden de cambio de sub-modo.
        /// </summary>
        private VoiceCallSubMode? DetectVoiceCallModeSwitch(string text) {
            // text must not be null. Accents and ñ are folded, so "vámonos conversando" matches
            // its unaccented pattern, and because matching is by substring the phrase may sit
            // inside a longer sentence.
            string lower = text.ToLowerInvariant()
                .Replace("á", "a").Replace("é", "e").Replace("í", "i")
                .Replace("ó", "o").Replace("ú", "u").Replace("ñ", "n");

            string[] revitPatterns = {
                "vamos con revit", "vamos a revit", "cambios en revit",
                "trabajemos en revit", "modo revit", "activa revit",
                "quiero hacer cambios", "hagamos cambios", "vamos a ver que cambios",
                "vamos a hacer cambios", "trabajar en el modelo", "editar el modelo",
                "let's work", "revit mode"
            };

            // Revit patterns are checked before conversation patterns, so a sentence containing
            // one of each switches to RevitCommands.
            foreach (string pattern in revitPatterns) {
                if (lower.Contains(pattern)) {
                    return VoiceCallSubMode.RevitCommands;
                }
            }

            string[] conversationPatterns = {
                "solo conversemos", "vamonos conversando", "solo hablar",
                "modo conversacion", "solo platicar", "ya no toques",
                "no hagas cambios", "dejemos revit", "para los cambios",
                "modo charla", "hablemos nada mas", "just talk", "conversation mode"
            };

            foreach (string pattern in conversationPatterns) {
                if (lower.Contains(pattern)) {
                    return VoiceCallSubMode.Conversation;
                }
            }

            return null;
        }

        /// <summary>
        /// Substring test over the lowered text with vowel accents folded. Like the sub-mode
        /// detector, it throws on null text and matches phrases anywhere in a sentence.
        /// </summary>
        private bool IsEndCallCommand(string text) {
            string lower = text.ToLowerInvariant()
                .Replace("á", "a").Replace("é", "e").Replace("í", "i")
                .Replace("ó", "o").Replace("ú", "u");

            // Palabras/frases que indican colgar la llamada
            string[] endPhrases = {
                "terminar llamada", "finalizar llamada", "colgar", "adios",
                "ya terminamos", "hasta luego", "cortar llamada", "fin de llamada",
                "end call", "chao", "nos vemos", "bye"
            };

            // Any single phrase is enough to count as an end-call request.
            return endPhrases.Any(p => lower.Contains(p));
        }

        // ══════════════════════════════════════════════════════════
        // OVERLAY DE LLAMADA - UI
        // ══════════════════════════════════════════════════════════

        /// <summary>
        /// Muestra u oculta el overlay de llamada con animación de opacidad.
        /// </summary>
        private void ShowCallOverlay(bool show) {
            // The work is queued on the dispatcher, so this can be called from any thread; queued
            // show and hide calls run later in the order they were made.
            this.Dispatcher.BeginInvoke(new Action(() => {
                if (show) {
                    // Asegurar que el tab de Chat esté visible para ver el overlay
                    if (MainTabControl != null) MainTabControl.SelectedIndex = 0;

                    // The overlay becomes visible at zero opacity so the fade-in can start from 0.
                    VoiceCallOverlay.Visibility = Visibility.Visible;
                    VoiceCallOverlay.Opacity = 0;

                    // Resetear estado visual
                    CallStatusText.Text = "Conectando...";
                    CallTimerText.Text = "00:00";
                    // The label reflects the sub-mode at the moment of showing; BtnCallMode_Click
                    // keeps it in sync afterwards.
                    CallModeText.Text = _voiceCallSubMode == VoiceCallSubMode.RevitCommands
                        ? "Modo Revit" : "Conversación";

                    // Animación de aparición
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(400));
                    fadeIn.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
                    VoiceCallOverlay.BeginAnimation(UIElement.OpacityProperty, fadeIn);

                    // Iniciar cronómetro de llamada
                    _callSeconds = 0;
                    // A new timer is created on every show and ticks once per second on the UI
                    // thread, adding one to _callSeconds each time. The hide branch stops it and
                    // drops the reference.
                    _callTimer = new DispatcherTimer {
                        Interval = TimeSpan.FromSeconds(1)
                    };
                    _callTimer.Tick += CallTimer_Tick;
                    _callTimer.Start();

                } else {
                    // Detener timer
                    _callTimer?.Stop();
                    // _callSeconds is not reset when hiding, so DumpCallTranscriptToChat can still
                    // report the call length afterwards.
                    _callTimer = null;

                    // Detener animación de ondas
                    StopCallWaveAnimation();

                    // Animación de desaparición
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300));
                    // Visibility collapses only when the fade-out completes, so the overlay stays
                    // on screen during the 300 ms fade.
                    fadeOut.Completed += (s, _) => {
                        VoiceCallOverlay.Visibility = Visibility.Collapsed;
                    };
                    fadeOut.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn };
                    VoiceCallOverlay.BeginAnimation(UIElement.OpacityProperty, fadeOut);

                    // Restaurar botón mic normal en el toolbar principal
                    MicrophoneIcon.Text = "\uE720";
                    MicrophoneIcon.Foreground = PincelTema("MacOSBlue");
                    MicrophoneIcon.Visibility = Visibility.Visible;
                    RecordingTimer.Visibility = Visibility.Collapsed;
                    BtnMicrophone.Background = System.Windows.Media.Brushes.Transparent;
                    BtnMicrophone.ToolTip = MelmeBex.Localization.Lang.Get("Voz_MicrofonoTip");
                }
            }));
        }

        /// <summary>
        /// Counts whole seconds and formats minutes and seconds with two digits each, so 125
        /// seconds shows "02:05". Minutes keep growing past 99 instead of wrapping.
        /// </summary>
        private void CallTimer_Tick(object sender, EventArgs e) {
            _callSeconds++;
            int m = _callSeconds / 60;
            int s = _callSeconds % 60;
            CallTimerText.Text = $"{m:D2}:{s:D2}";
        }

        /// <summary>
        /// Does nothing when there is no transcript. Otherwise it posts a heading with the
        /// duration, then replays each line as a user bubble when the speaker is exactly "Tú" and
        /// as a bot bubble for any other speaker. It reads _callSeconds, so it must run before the
        /// next ShowCallOverlay(true) resets it.
        /// </summary>
        private void DumpCallTranscriptToChat() {
            if (_callTranscript == null || _callTranscript.Count == 0) return;
            string dur = $"{_callSeconds / 60:D2}:{_callSeconds % 60:D2}";
            AddBotResponse("Transcripción de llamada (" + dur + "):");
            foreach (var entry in _callTranscript) {
                string speaker = entry.Item1;
                string msg = entry.Item2;
                if (speaker == "Tú") DisplayUserMessage(msg);
                else AddBotResponse(msg);
            }
        }

        /// <summary>
        /// Anima las ondas de sonido variando su opacidad con desfases escalonados.
        /// Cada onda tiene un ciclo de 1.5s con ease InOut suave.
        /// </summary>
        private void StartCallWaveAnimation() {
            // The waves peak at 0.6, 0.4 and 0.25 opacity, and with AutoReverse each full rise and
            // fall takes 3 s. Any exception is logged and swallowed, so the call UI keeps running
            // without the waves.
            try {
                TimeSpan cycleDuration = TimeSpan.FromMilliseconds(1500);
                // One easing instance is shared by all three animations.
                var ease = new SineEase { EasingMode = EasingMode.EaseInOut };

                var wave1Anim = new DoubleAnimation(0.0, 0.6, cycleDuration) {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = ease
                };
                CallWave1.BeginAnimation(UIElement.OpacityProperty, wave1Anim);

                var wave2Anim = new DoubleAnimation(0.0, 0.4, cycleDuration) {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromMilliseconds(300), // desfase escalonado
                    EasingFunction = ease
                };
                CallWave2.BeginAnimation(UIElement.OpacityProperty, wave2Anim);

                var wave3Anim = new DoubleAnimation(0.0, 0.25, cycleDuration) {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromMilliseconds(600), // desfase escalonado
                    EasingFunction = ease
                };
                CallWave3.BeginAnimation(UIElement.OpacityProperty, wave3Anim);
            } catch (Exception ex) {
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Voice.StartCallWaveAnimation", ex);
            }
        }

        /// <summary>
        /// Detiene la animación de ondas y restaura valores estáticos.
        /// </summary>
        private void StopCallWaveAnimation() {
            // Passing null removes the running animation; only then do the local Opacity
            // assignments below show, because an active animation would override them.
            try {
                // Eliminar animaciones y establecer valores finales
                CallWave1.BeginAnimation(UIElement.OpacityProperty, null);
                CallWave2.BeginAnimation(UIElement.OpacityProperty, null);
                CallWave3.BeginAnimation(UIElement.OpacityProperty, null);
                CallWave1.Opacity = 0;
                CallWave2.Opacity = 0;
                CallWave3.Opacity = 0;
            } catch (Exception ex) {
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Voice.StopCallWaveAnimation", ex);
            }
        }

        // ── Botones del overlay de llamada ──

        private void BtnCallSpeaker_Click(object sender, RoutedEventArgs e) {
            // The speaker toggle flips _voiceEnabled and mutes the service while the speaker is
            // off or the microphone is muted; the status text update is queued on the dispatcher.
            _voiceEnabled = !_voiceEnabled;
            // Sincronizar con el servicio de voz
            if (_chatVoiceService != null) _chatVoiceService.IsMuted = !_voiceEnabled || _callMicMuted;

            this.Dispatcher.BeginInvoke(new Action(() => {
                CallStatusText.Text = _voiceEnabled ? "En llamada" : "Altavoz desactivado";
            }));
        }

        /// <summary>
        /// Toggles _callMicMuted and, when a voice service exists, keeps it muted while the
        /// microphone is muted or the speaker is off. The status text is then set directly, since
        /// a click handler already runs on the UI thread.
        /// </summary>
        private void BtnCallMute_Click(object sender, RoutedEventArgs e) {
            _callMicMuted = !_callMicMuted;
            // Sincronizar con el servicio de voz
            if (_chatVoiceService != null) _chatVoiceService.IsMuted = _callMicMuted || !_voiceEnabled;

            CallStatusText.Text = _callMicMuted ? "Micrófono silenciado" : "En llamada";
        }

        /// <summary>
        /// Flips between the two sub-modes, updates the overlay label, and announces the new mode
        /// through SpeakSafely.
        /// </summary>
        private void BtnCallMode_Click(object sender, RoutedEventArgs e) {
            _voiceCallSubMode = _voiceCallSubMode == VoiceCallSubMode.RevitCommands
                ? VoiceCallSubMode.Conversation
                : VoiceCallSubMode.RevitCommands;
            CallModeText.Text = _voiceCallSubMode == VoiceCallSubMode.RevitCommands ? "Modo Revit" : "Conversación";
            string modeMsg = _voiceCallSubMode == VoiceCallSubMode.RevitCommands
                ? "Modo Revit activado."
                : "Modo conversación activado.";
            SpeakSafely(modeMsg, false, null);
        }

        // ══════════════════════════════════════════════════════════
        // LIMPIA ESTADO DE UI AL CERRAR VOZ
        // ══════════════════════════════════════════════════════════

        private void CleanupVoiceUI() {
            // Resets all recording UI in one call: both indicators, the recording flag, the local
            // timer and the microphone button state.
            RemoveListeningIndicator();
            RemoveTypingIndicator();
            _isRecordingVoice = false;
            StopRecordingTimer();
            UpdateMicrophoneRecordingUI(false);
        }

        // ══════════════════════════════════════════════════════════
        // CRONÓMETRO DE GRABACIÓN
        // ══════════════════════════════════════════════════════════

        private void OnCallRecordingCompleted() {
            // Queued on the dispatcher so a callback from another thread can stop the timer and
            // swap the listening indicator for the typing indicator.
            this.Dispatcher.BeginInvoke(new Action(delegate {
                RemoveListeningIndicator();
                StopRecordingTimer();
                ShowTypingIndicator();
            }), Array.Empty<object>());
        }

        /// <summary>
        /// Takes the elapsed seconds from the caller instead of counting locally, and stores them
        /// in _recordingSeconds. Against a 30-second budget, the last five seconds show a
        /// countdown: at 26 s the text reads "00:26 (4s)", red on even seconds and orange on odd
        /// ones. Outside that window, orange marks silence after speech and red marks active
        /// recording.
        /// </summary>
        private void OnPythonRecordingTick(int elapsedSeconds, bool isSilencePostSpeech) {
            try {
                this.Dispatcher.BeginInvoke(new Action(() => {
                    _recordingSeconds = elapsedSeconds;
                    int m = elapsedSeconds / 60;
                    int s = elapsedSeconds % 60;

                    // At 30 s and beyond, remaining is 0 or negative, so the countdown suffix
                    // disappears.
                    int remaining = 30 - elapsedSeconds;
                    if (remaining <= 5 && remaining > 0) {
                        RecordingTimer.Text = $"{m:D2}:{s:D2} ({remaining}s)";
                    } else {
                        RecordingTimer.Text = $"{m:D2}:{s:D2}";
                    }

                    if (remaining <= 5 && remaining > 0) {
                        RecordingTimer.Foreground = (elapsedSeconds % 2 == 0) ? PincelTema("MacOSRed") : PincelTema("MacOSOrange");
                    } else if (isSilencePostSpeech) {
                        RecordingTimer.Foreground = PincelTema("MacOSOrange");
                    } else {
                        RecordingTimer.Foreground = PincelTema("MacOSRed");
                    }
                }));
            } catch (Exception ex) {
                // Only exceptions thrown while queuing are caught here; errors inside the queued
                // action occur later on the dispatcher.
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Voice.OnPythonRecordingTick", ex);
            }
        }

        /// <summary>
        /// Moves the recognized text onto the UI thread, where ProcessUserInput runs.
        /// </summary>
        private async void OnPythonSpeechRecognized(object sender, string recognizedText) {
            await this.Dispatcher.InvokeAsync(() => ProcessUserInput(recognizedText));
        }

        /// <summary>
        /// Reuses one timer instance. Removing the handler before adding it keeps a single
        /// subscription even when recording is started repeatedly. _recordingSeconds is not reset
        /// here, so the count continues from its current value.
        /// </summary>
        private void StartRecordingTimer() {
            if (_recordingTimer == null) {
                _recordingTimer = new DispatcherTimer();
            }
            _recordingTimer.Stop();
            _recordingTimer.Interval = TimeSpan.FromSeconds(1);
            _recordingTimer.Tick -= RecordingTimer_Tick;
            _recordingTimer.Tick += RecordingTimer_Tick;
            _recordingTimer.Start();
        }

        /// <summary>
        /// Does nothing when the timer was never created. The handler is detached, so the timer
        /// stays silent until StartRecordingTimer adds it again.
        /// </summary>
        private void StopRecordingTimer() {
            if (_recordingTimer != null) {
                _recordingTimer.Stop();
                _recordingTimer.Tick -= RecordingTimer_Tick;
            }
        }

        /// <summary>
        /// Advances the local count each second. From 25 to 30 s the colour alternates, red on even
        /// seconds and orange on odd ones. At 35 s, if still recording, it ends the recording state
        /// and clears the microphone UI and both indicators itself.
        /// </summary>
        private void RecordingTimer_Tick(object sender, EventArgs e) {
            _recordingSeconds++;
            int minutes = _recordingSeconds / 60;
            int seconds = _recordingSeconds % 60;
            RecordingTimer.Text = $"{minutes:D2}:{seconds:D2}";

            if (_recordingSeconds >= 25 && _recordingSeconds <= 30) {
                RecordingTimer.Foreground = (_recordingSeconds % 2 == 0) ? PincelTema("MacOSRed") : PincelTema("MacOSOrange");
            }

            if (_recordingSeconds >= 35 && _isRecordingVoice) {
                _isRecordingVoice = false;
                StopRecordingTimer();
                UpdateMicrophoneRecordingUI(false);
                RemoveListeningIndicator();
                RemoveTypingIndicator();
            }
        }
    }
}
