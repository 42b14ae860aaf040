/*
 * Runs the assistant's typed system commands and its menu-driven navigation inside the chat
 * window. The 'set' and 'not' commands first change the AI state object, then switch the router
 * online or offline, then refresh the status indicator and the title. The status, cache and rate
 * commands read statistics from the rate limiter and the response cache, then show a full text
 * report and speak a shorter summary. The menu methods share _currentDiscipline and
 * _navigationStack: choosing a discipline sets both, and later action choices push onto the stack
 * and read the discipline to find handlers or bundles. All speech goes through SpeakSafely, which
 * does nothing while voice is off and never lets a speech failure reach the caller.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelmeBex.Helpers.Chat;
using MelmeBex.Services.Chat;
using Autodesk.Revit.DB;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// ChatWindow.Commands.cs - System Commands
    /// Commands: conjor, set, not, status, cache, rate, lang
    /// </summary>
    public partial class ChatWindow
    {
        /// <summary>Desactivar voz</summary>
        private Task<bool> HandleDeactivateVoiceCommand()
        {
            // Muting and stopping happen only when a voice service exists, but the text reply
            // below is added either way, so the command always answers and reports success.
            if (_chatVoiceService != null)
            {
                _chatVoiceService.IsMuted = true;
                _chatVoiceService.StopSpeaking();
            }
            AddBotResponse("Voz desactivada. Escribe 'vz' para reactivar.");
            return Task.FromResult(true);
        }

        /// <summary>Mostrar ayuda de Azure Speech</summary>
        private Task<bool> HandleAzureSpeechConfigCommand()
        {
            // Besides the text hint, the window switches to the mobile assistant tab so the voice
            // settings are in view; the command always returns true.
            AddBotResponse("Ve a la pestana SOFIA para configurar la voz.\n\nComandos: 'vz' = activar, 'zv' = silenciar");
            MainTabControl.SelectedItem = TabSoffIAMobile;
            return Task.FromResult(true);
        }

        #region System Commands

        /// <summary>
        /// Always returns true, so every path counts as handled. There are three outcomes: no key
        /// stored, AI already on, or a new activation attempt. Each outcome adds a text reply and
        /// speaks a fixed sentence with cleanForSpeech false, so those strings skip
        /// CleanMessageForSpeech.
        /// </summary>
        private async Task<bool> HandleSetCommand(AIStateManager aiState)
        {
            // INVALIDAR CACHE antes de verificar API Key para asegurar lectura fresca
            ApiKeyConfig.InvalidateCache();
            
            // When no key is found, the AI state is left untouched and the method stops before any
            // router work.
            if (!aiState.HasApiKey)
            {
                // The reply text comes from the localization service, but the spoken sentence
                // below is fixed Spanish whatever the current language.
                string noKeyMsg = _localization.Get("ai_no_key");
                AddBotResponse(noKeyMsg);
                // Siempre hablar cuando falta configuración
                SpeakSafely("No hay API Key configurada. Ve al centro de ayuda.", cleanForSpeech: false);
                return true;
            }

            // Even when the state already says enabled, the router is brought back online here,
            // because the flag on aiState does not by itself set the router's mode; a router that
            // was never created is built in the else branch.
            if (aiState.IsAIEnabled)
            {
                // Asegurar que el router existe y esté en modo online
                if (_router != null)
                {
                    // The offline preference is cleared before activation; this is the same pair
                    // of calls EnsureRouterInitializedWithStoredKey makes for an existing router.
                    _router.SetPreferOffline(false);
                    _router.ActivateAIModeProgrammatically();
                }
                else
                {
                    // If building the router throws inside this helper, the error is only logged
                    // and _router stays null.
                    EnsureRouterInitializedWithStoredKey();
                }
                
                UpdateAIStatusIndicator();
                UpdateTitleInternal("IA ACTIVA");
                
                string alreadyActiveMsg = "La IA ya esta ACTIVA.\n\nPuedes usar comandos como:\n- 'crear un muro de 5 metros'\n- 'numerar todas las puertas'\n- 'not' para desactivar";
                AddBotResponse(alreadyActiveMsg);
                
                // Siempre hablar cuando está activa
                SpeakSafely("La IA ya está activa. Puedes pedirme cualquier cosa.", cleanForSpeech: false);
                return true;
            }

            // Intentar activar la IA
            bool activated = aiState.EnableAI();
            
            // Only a successful EnableAI touches the router; on failure the router keeps whatever
            // mode it had, and the user is pointed to the help centre.
            if (activated)
            {
                // Inicializar y configurar el router (LOGICA CENTRALIZADA)
                EnsureRouterInitializedWithStoredKey();

                // Forzar ON line explícitamente tras activar
                if (_router != null)
                {
                    // The null check covers the case where router creation in the helper just
                    // failed and was logged.
                    _router.SetPreferOffline(false);
                    _router.ActivateAIModeProgrammatically();
                }
                
                // The indicator is refreshed only after both the state flag and the router have
                // been switched.
                UpdateAIStatusIndicator();
                
                // Mensaje simple y directo
                string activatedMsg = "Perfecto! La IA esta ahora ACTIVA.\n\nPuedes pedirme cualquier cosa en lenguaje natural.\n\nUsa 'not' para desactivarla cuando quieras.";
                AddBotResponse(activatedMsg);
                
                SpeakSafely("Perfecto! La inteligencia artificial esta ahora activa.", cleanForSpeech: false);
                
                // The title changes only on success; the failure branch leaves it as it was.
                UpdateTitleInternal("IA ACTIVA");
            }
            else
            {
                // NO saber por qué falló - mensaje simple
                string errorMsg = "No se pudo activar la IA.\n\nVerifica tu API Key en 'CENTRO DE AYUDA'.";
                AddBotResponse(errorMsg);
                SpeakSafely("No se pudo activar la inteligencia artificial. Verifica tu API Key.", cleanForSpeech: false);
            }

            return true;
        }

        /// <summary>
        /// Works like HandleSetCommand in reverse: when the AI is already off it only replies;
        /// otherwise it disables the state first, then forces the router offline, then refreshes
        /// the indicator and the title.
        /// </summary>
        private async Task<bool> HandleNotCommand(AIStateManager aiState)
        {
            if (!aiState.IsAIEnabled)
            {
                string alreadyOffMsg = "La IA ya esta DESACTIVADA.\n\nUsa 'set' para activarla cuando la necesites.";
                AddBotResponse(alreadyOffMsg);
                SpeakSafely("La inteligencia artificial ya está desactivada. Usa set para activarla.", cleanForSpeech: false);
                return true;
            }

            // DisableAI runs before the router calls, so the state flag goes off even when no
            // router exists; with a null router only the flag, the indicator and the title change.
            aiState.DisableAI();
            
            // Forzar modo offline en el router (LOGICA CENTRALIZADA)
            if (_router != null)
            {
                _router.SetPreferOffline(true);
                _router.DeactivateAIModeProgrammatically();
            }
            
            UpdateAIStatusIndicator();
            
            string deactivatedMsg = "IA desactivada correctamente.\n\nAhora estoy trabajando en modo local (sin consumir API).\n\nUsa 'set' cuando quieras activar la IA de nuevo.";
            AddBotResponse(deactivatedMsg);
            
            // Voz simple para desactivar
            SpeakSafely("Inteligencia artificial desactivada.", cleanForSpeech: false);
            
            UpdateTitleInternal("IA INACTIVA");

            return true;
        }

        /// <summary>
        /// Combines three sources into one report: the state text, the rate limiter statistics and
        /// the cache statistics. Example: with 12 of 60 hourly requests used, the text shows
        /// "12/60" and the spoken line says "12 de 60". The per-minute counts, the cache maximum
        /// and the hit total appear only in the text.
        /// </summary>
        private async Task<bool> HandleStatusCommand(AIStateManager aiState)
        {
            string statusText = aiState.GetStatusText();
            var rateLimitStats = _rateLimiter.GetStatistics();
            var cacheStats = _aiCache.GetStatistics();

            string fullStatus = $"ESTADO DEL SISTEMA\n\n{statusText}\n\n" +
                                $"RATE LIMIT:\n" +
                                $"- Requests esta hora: {rateLimitStats.RequestsInLastHour}/{rateLimitStats.MaxRequestsPerHour}\n" +
                                $"- Requests este minuto: {rateLimitStats.RequestsInLastMinute}/{rateLimitStats.MaxRequestsPerMinute}\n\n" +
                                $"CACHE:\n" +
                                $"- Entradas activas: {cacheStats.ActiveEntries}/{cacheStats.MaxSize}\n" +
                                $"- Cache hits totales: {cacheStats.TotalHits}";

            AddBotResponse(fullStatus);
            
            string statusVoice = $"Estado del sistema. {statusText}. Has usado {rateLimitStats.RequestsInLastHour} de {rateLimitStats.MaxRequestsPerHour} solicitudes esta hora. Cache con {cacheStats.ActiveEntries} entradas activas.";
            SpeakSafely(statusVoice, cleanForSpeech: false);

            return true;
        }

        /// <summary>
        /// The text shows all four cache figures; the spoken line leaves out TotalEntries.
        /// </summary>
        private async Task<bool> HandleCacheCommand()
        {
            var stats = _aiCache.GetStatistics();
            
            string cacheMsg = $"ESTADISTICAS DE CACHE\n\n" +
                              $"- Total de entradas: {stats.TotalEntries}\n" +
                              $"- Entradas activas: {stats.ActiveEntries}\n" +
                              $"- Cache hits totales: {stats.TotalHits}\n" +
                              $"- Tamano maximo: {stats.MaxSize}\n\n" +
                              $"El cache guarda respuestas para evitar reprocesar solicitudes identicas.";
            
            AddBotResponse(cacheMsg);
            
            string cacheVoice = $"Estadísticas de cache. {stats.ActiveEntries} entradas activas de un máximo de {stats.MaxSize}. Total de aciertos: {stats.TotalHits}.";
            SpeakSafely(cacheVoice, cleanForSpeech: false);

            return true;
        }

        /// <summary>
        /// Only the hourly figures are spoken; the per-minute, five-minute and remaining-per-minute
        /// counts appear only in the text.
        /// </summary>
        private async Task<bool> HandleRateLimitCommand()
        {
            var stats = _rateLimiter.GetStatistics();
            
            string rateLimitMsg = $"ESTADISTICAS DE RATE LIMIT\n\n" +
                                  $"- Requests ultima hora: {stats.RequestsInLastHour}/{stats.MaxRequestsPerHour}\n" +
                                  $"- Requests ultimo minuto: {stats.RequestsInLastMinute}/{stats.MaxRequestsPerMinute}\n" +
                                  $"- Requests ultimos 5 min: {stats.RequestsInLast5Minutes}\n" +
                                  $"- Restantes (hora): {stats.RemainingRequestsThisHour}\n" +
                                  $"- Restantes (minuto): {stats.RemainingRequestsThisMinute}\n\n" +
                                  $"El rate limiter previene abuso y controla costos de API.";
            
            AddBotResponse(rateLimitMsg);
            
            string rateVoice = $"Rate limit. Has usado {stats.RequestsInLastHour} de {stats.MaxRequestsPerHour} solicitudes esta hora. Te quedan {stats.RemainingRequestsThisHour} disponibles.";
            SpeakSafely(rateVoice, cleanForSpeech: false);

            return true;
        }

        /// <summary>
        /// Takes the token after the first space and lowers it; any words after that are ignored.
        /// Example: "lang EN extra" gives parts[1] "EN", which is lowered to "en" and selects
        /// English. Two spaces in a row produce an empty token, which falls to the unsupported
        /// branch.
        /// </summary>
        private async Task<bool> HandleLanguageCommand(string input)
        {
            // Extraer idioma del comando (ej: "lang es" -> "es")
            var parts = input.Split(' ');
            // The bare command returns false with no reply and no speech; this is the only path
            // here that does not report the command as handled.
            if (parts.Length < 2)
            {
                // Solo "lang" sin parámetro, no hablar
                return false;
            }

            string lang = parts[1].ToLower();
            // Each language accepts a two-letter code or one of two spelled-out names without
            // accents; any other token maps to null.
            LocalizationService.Language? language = lang switch
            {
                "es" or "espanol" or "spanish" => LocalizationService.Language.Spanish,
                "en" or "english" or "ingles" => LocalizationService.Language.English,
                "pt" or "portugues" or "portuguese" => LocalizationService.Language.Portuguese,
                "fr" or "francais" or "french" => LocalizationService.Language.French,
                _ => null
            };

            if (language.HasValue)
            {
                // The welcome text is read after SetLanguage, so that lookup runs under the new
                // setting. The confirmation echoes the lowered token as it was typed, for example
                // "spanish", not a language name.
                _localization.SetLanguage(language.Value);
                string langMsg = $"Idioma cambiado a: {lang}";
                AddSystemMessage(langMsg);
                AddBotResponse(_localization.Get("welcome"));
                SpeakSafely($"Idioma cambiado a {lang}", cleanForSpeech: false);
                return true;
            }
            else
            {
                // An unknown code still returns true, so it counts as handled once the hint has
                // been shown.
                string errorMsg = "Idioma no soportado. Usa: es, en, pt, fr";
                AddBotResponse(errorMsg);
                SpeakSafely("Idioma no soportado. Usa español, inglés, portugués o francés.", cleanForSpeech: false);
                return true;
            }
        }

        /// <summary>
        /// Manejador del comando "conjor" - Mostrar opciones de automatización
        /// </summary>
        private async Task<bool> HandleConjorCommand()
        {
            // Mostrar el comando que ingresó el usuario
            DisplayUserMessage("conjor");
            
            // Mostrar título
            AddSystemMessage("EVVILIN TASKS BUNDLES");
            
            // Mensaje de bienvenida
            string welcomeMsg = "Bienvenido al sistema de automatizacion profesional\n\n" +
                              "Este menu te permite ejecutar operaciones masivas en tu proyecto BIM.\n\n" +
                              "Que deseas hacer? ";
            AddBotResponse(welcomeMsg);
            
            // SpeakSafely does not wait, so the discipline menu below is drawn while the sentence
            // is still playing.
            SpeakSafely("Bienvenido al sistema de automatización profesional. Selecciona una disciplina: Arquitectura, Estructuras, Eléctricas, Sanitarias o Mecánicas.", cleanForSpeech: false);
            
            // Mostrar opciones de disciplina
            ShowBundlesMenu();
            return true;
        }

        /// <summary>
        /// Muestra el menú principal de bundles con todas las disciplinas
        /// </summary>
        private void ShowBundlesMenu()
        {
            // These codes carry the BUNDLES_DISCIPLINE_ prefix, which keeps them apart from the
            // plain DISCIPLINE_ codes of ShowDisciplineMenu. This menu pushes nothing onto
            // _navigationStack, and, like every menu here, it is not added to history.
            AddBotResponseWithOptions(
                "SELECCIONA UNA DISCIPLINA\n\nCada disciplina tiene operaciones especializadas:",
                new[] {
                    ("Arquitectura", "BUNDLES_DISCIPLINE_ARCHITECTURE"),
                    ("Estructuras", "BUNDLES_DISCIPLINE_STRUCTURE"),
                    ("Electricas", "BUNDLES_DISCIPLINE_ELECTRICAL"),
                    ("Sanitarias", "BUNDLES_DISCIPLINE_PLUMBING"),
                    ("Mecanicas", "BUNDLES_DISCIPLINE_MECHANICAL")
                });
        }

        /// <summary>
        /// Muestra las acciones disponibles para una disciplina específica
        /// </summary>
        private void ShowBundlesActions(string disciplineCode)
        {
            // The prefixed code is stored as it is; GetBundlesForCurrentContext later rewrites it
            // to the plain DISCIPLINE_ form, so both spellings reach the same bundle lookup.
            _currentDiscipline = disciplineCode;
            _navigationStack.Push(disciplineCode);
            
            // The heading uses the end of the code, so "BUNDLES_DISCIPLINE_PLUMBING" gives
            // "PLUMBING"; headings therefore show English code words, not the Spanish labels of
            // the menu.
            string discipline = disciplineCode.Replace("BUNDLES_DISCIPLINE_", "");
            
            AddBotResponseWithOptions(
                $"{discipline.ToUpper()} - ACCIONES DISPONIBLES\n\nSelecciona el tipo de operacion:",
                new[] {
                    ("Crear (Vistas, Hojas)", "BUNDLES_ACTION_CREATE"),
                    ("Acotar", "BUNDLES_ACTION_DIMENSION"),
                    ("Etiquetar", "BUNDLES_ACTION_TAG"),
                    ("Colocar", "BUNDLES_ACTION_PLACE"),
                    ("Importar", "BUNDLES_ACTION_IMPORT"),
                    ("Analisis", "BUNDLES_ACTION_ANALYZE")
                });
        }

        /// <summary>
        /// Muestra el listado de bundles filtrado por disciplina y acción
        /// </summary>
        private void ShowBundlesByAction(string actionCode)
        {
            // The action code is pushed before the lookup, so it stays on the stack even when no
            // bundles are found.
            _navigationStack.Push(actionCode);
            
            // An unrecognised code is shown as "Accion".
            string actionName = actionCode switch
            {
                "BUNDLES_ACTION_CREATE" => "Crear",
                "BUNDLES_ACTION_DIMENSION" => "Acotar",
                "BUNDLES_ACTION_TAG" => "Etiquetar",
                "BUNDLES_ACTION_PLACE" => "Colocar",
                "BUNDLES_ACTION_IMPORT" => "Importar",
                "BUNDLES_ACTION_ANALYZE" => "Analisis",
                _ => "Accion"
            };
            
            // The result is the registered bundles, or the fixed example list when none are
            // registered, or an empty array.
            var bundleOptions = GetBundlesForCurrentContext(actionCode);
            
            // The list is empty when no discipline is set, or when the discipline and action pair
            // has no example list, for example Electricas with Acotar.
            if (bundleOptions.Length == 0)
            {
                AddBotResponse($"No hay bundles disponibles para {actionName} en esta disciplina.\n\nProximamente se agregaran mas opciones.");
            }
            else
            {
                AddBotResponseWithOptions(
                    $"{actionName.ToUpper()} - BUNDLES DISPONIBLES\n\nSelecciona la operacion que deseas ejecutar:",
                    bundleOptions);
            }
        }

        /// <summary>
        /// Obtiene los bundles disponibles para la disciplina y acción actual
        /// </summary>
        private (string text, string code)[] GetBundlesForCurrentContext(string actionCode)
        {
            // Both "BUNDLES_DISCIPLINE_ARCHITECTURE" and "DISCIPLINE_ARCHITECTURE" become
            // "DISCIPLINE_ARCHITECTURE" here, because Replace leaves the plain form unchanged; a
            // null _currentDiscipline stays null through the ?. call.
            var discipline = _currentDiscipline?.Replace("BUNDLES_DISCIPLINE_", "DISCIPLINE_");
            // With no discipline the method returns early, so the registry is never queried.
            if (string.IsNullOrEmpty(discipline))
                return Array.Empty<(string, string)>();
            
            if (actionCode == "BUNDLES_ACTION_ANALYZE")
                return GetExampleBundles(discipline, actionCode);
            
            // Obtener bundles desde TasksBundleManager
            BundleCategory category = actionCode switch
            {
                "BUNDLES_ACTION_CREATE" => BundleCategory.Create,
                "BUNDLES_ACTION_DIMENSION" => BundleCategory.Dimension,
                "BUNDLES_ACTION_TAG" => BundleCategory.Tag,
                "BUNDLES_ACTION_PLACE" => BundleCategory.Place,
                "BUNDLES_ACTION_IMPORT" => BundleCategory.Import,
                _ => BundleCategory.Create
            };
            
            // Obtener bundles registrados
            var bundles = TasksBundleManager.GetBundlesByDiscipline(discipline)
                .Where(b => b.Category == category)
                .Select(b => (b.DisplayName, b.CommandCode))
                .ToArray();
            
            // Si no hay bundles, devolver ejemplos de bundles planeados
            if (!bundles.Any())
            {
                // Falls back to the examples only when the registry has no bundle of this category
                // for the discipline, so a single registered bundle hides all the examples for
                // that pair.
                return GetExampleBundles(discipline, actionCode);
            }
            
            return bundles;
        }

        /// <summary>
        /// Devuelve ejemplos de bundles planeados cuando no hay bundles reales registrados
        /// </summary>
        private (string text, string code)[] GetExampleBundles(string disciplineCode, string actionCode)
        {
            // ARQUITECTURA - Bundles planeados
            if (disciplineCode == "DISCIPLINE_ARCHITECTURE")
            {
                // Architecture has lists for create, tag and dimension; any other action passes
                // through the later discipline checks, none of which can match, to the empty array
                // at the end.
                if (actionCode == "BUNDLES_ACTION_CREATE")
                {
                    return new[] {
                        ("Crear vistas por nivel", "BUNDLE_ARCH_CREATE_VIEWS_BY_LEVEL"),
                        ("Crear hojas por nivel", "BUNDLE_ARCH_CREATE_SHEETS_BY_LEVEL"),
                        ("Crear vistas por habitacion", "BUNDLE_ARCH_CREATE_VIEWS_BY_ROOM"),
                        ("Crear hojas por categoria", "BUNDLE_ARCH_CREATE_SHEETS_BY_CATEGORY")
                    };
                }
                else if (actionCode == "BUNDLES_ACTION_TAG")
                {
                    return new[] {
                        ("Etiquetar muros", "BUNDLE_ARCH_TAG_WALLS"),
                        ("Etiquetar puertas", "BUNDLE_ARCH_TAG_DOORS"),
                        ("Etiquetar ventanas", "BUNDLE_ARCH_TAG_WINDOWS"),
                        ("Etiquetar habitaciones", "BUNDLE_ARCH_TAG_ROOMS")
                    };
                }
                else if (actionCode == "BUNDLES_ACTION_DIMENSION")
                {
                    return new[] {
                        ("Acotar muros por vista", "BUNDLE_ARCH_DIM_WALLS"),
                        ("Acotar habitaciones", "BUNDLE_ARCH_DIM_ROOMS")
                    };
                }
            }
            
            // ESTRUCTURAS - Bundles planeados
            if (disciplineCode == "DISCIPLINE_STRUCTURE")
            {
                // Structure offers the same three actions as architecture, with shorter lists.
                if (actionCode == "BUNDLES_ACTION_CREATE")
                {
                    return new[] {
                        ("Crear planos estructurales por nivel", "BUNDLE_STRUCT_CREATE_VIEWS_BY_LEVEL"),
                        ("Crear hojas estructurales", "BUNDLE_STRUCT_CREATE_SHEETS")
                    };
                }
                else if (actionCode == "BUNDLES_ACTION_TAG")
                {
                    return new[] {
                        ("Etiquetar columnas", "BUNDLE_STRUCT_TAG_COLUMNS"),
                        ("Etiquetar vigas", "BUNDLE_STRUCT_TAG_BEAMS"),
                        ("Etiquetar fundaciones", "BUNDLE_STRUCT_TAG_FOUNDATIONS")
                    };
                }
                else if (actionCode == "BUNDLES_ACTION_DIMENSION")
                {
                    return new[] {
                        ("Acotar columnas", "BUNDLE_STRUCT_DIM_COLUMNS"),
                        ("Acotar ejes", "BUNDLE_STRUCT_DIM_GRIDS")
                    };
                }
            }
            
            // ELECTRICAS - Bundles planeados
            if (disciplineCode == "DISCIPLINE_ELECTRICAL")
            {
                // Electrical, plumbing and mechanical have lists only for create and tag.
                if (actionCode == "BUNDLES_ACTION_CREATE")
                {
                    return new[] {
                        ("Crear planos electricos por nivel", "BUNDLE_ELEC_CREATE_VIEWS_BY_LEVEL"),
                        ("Crear hojas electricas", "BUNDLE_ELEC_CREATE_SHEETS")
                    };
                }
                else if (actionCode == "BUNDLES_ACTION_TAG")
                {
                    return new[] {
                        ("Etiquetar luminarias", "BUNDLE_ELEC_TAG_FIXTURES"),
                        ("Etiquetar tomacorrientes", "BUNDLE_ELEC_TAG_OUTLETS")
                    };
                }
            }
            
            // SANITARIAS - Bundles planeados
            if (disciplineCode == "DISCIPLINE_PLUMBING")
            {
                if (actionCode == "BUNDLES_ACTION_CREATE")
                {
                    return new[] {
                        ("Crear planos sanitarios por nivel", "BUNDLE_PLUMB_CREATE_VIEWS_BY_LEVEL")
                    };
                }
                else if (actionCode == "BUNDLES_ACTION_TAG")
                {
                    return new[] {
                        ("Etiquetar equipos sanitarios", "BUNDLE_PLUMB_TAG_FIXTURES")
                    };
                }
            }
            
            // MECANICAS - Bundles planeados
            if (disciplineCode == "DISCIPLINE_MECHANICAL")
            {
                if (actionCode == "BUNDLES_ACTION_CREATE")
                {
                    return new[] {
                        ("Crear planos mecanicos por nivel", "BUNDLE_MECH_CREATE_VIEWS_BY_LEVEL")
                    };
                }
                else if (actionCode == "BUNDLES_ACTION_TAG")
                {
                    return new[] {
                        ("Etiquetar equipos HVAC", "BUNDLE_MECH_TAG_EQUIPMENT"),
                        ("Etiquetar difusores", "BUNDLE_MECH_TAG_DIFFUSERS")
                    };
                }
            }
            
            // Reached for any discipline outside the five and for any action without a list, such
            // as place, import or analyze in every discipline.
            return Array.Empty<(string, string)>();
        }

        /// <summary>
        /// Habla con voz de manera segura (no espera, fire-and-forget controlado)
        /// </summary>
        private void SpeakSafely(string text, bool cleanForSpeech = true, string voiceStyle = null)
        {
            // Si la voz está desactivada, no hacer nada
            if (!_voiceEnabled)
                return;
            
            if (string.IsNullOrWhiteSpace(text))
                return;
            
            // Humanizar, limpiar los signos ?!: y aplicar ritmo
            var humanized = HumanizeForVoice(text);
            // With cleanForSpeech false, which every caller in this file passes, only humanizing
            // is applied.
            var cleaned = cleanForSpeech ? CleanMessageForSpeech(humanized) : humanized;
            // Processed text that comes out blank ends here without speaking. The style below is
            // detected from the original text, not from the cleaned one.
            if (string.IsNullOrWhiteSpace(cleaned))
                return;
            
            // Detectar estilo de voz automáticamente según contenido
            if (voiceStyle == null)
                voiceStyle = DetectVoiceStyle(text);

            // Fire-and-forget controlado con manejo de errores
            _ = SpeakWithFallbackAsync(cleaned, voiceStyle).ContinueWith(t =>
            {
                // The continuation is attached only for faults and does nothing with them, so
                // speech errors never reach the user, and the caller returns before speech
                // finishes.
                if (t.IsFaulted)
                {
                    // Error silencioso - no mostrar al usuario
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Detecta el estilo de voz más apropiado según el contenido del mensaje
        /// </summary>
        private string DetectVoiceStyle(string text)
        {
            // The checks run in order and the first match wins, using lowercase substring search,
            // so keywords inside longer words also count. Example: "No se pudo activar la
            // inteligencia artificial" matches "no se pudo" and gives "assistant". "Crear vistas
            // por nivel?" matches "nivel" and gives "normal" before the question check is reached.
            // Only text that matches no keyword and ends in "?" gives "friendly".
            var lower = text.ToLowerInvariant();
            
            // Mensajes de error o advertencia
            if (lower.Contains("error") || lower.Contains("falló") || lower.Contains("fallo") ||
                lower.Contains("no se pudo") || lower.Contains("problema"))
                return "assistant";
            
            // Mensajes de confirmación de acción
            if (lower.Contains("creado") || lower.Contains("modificado") || lower.Contains("completado") ||
                lower.Contains("exportado") || lower.Contains("generado") || lower.Contains("hecho") ||
                lower.Contains("listo") || lower.Contains("elemento") || lower.Contains("muro"))
                return "assistant";
            
            // Mensajes con datos/información
            if (lower.Contains("total") || lower.Contains("nivel") || lower.Contains("piso") ||
                lower.Contains("cantidad") || lower.Contains("resumen") || lower.Contains("informe"))
                return "normal";
            
            // Preguntas o invitaciones → suave, amigable
            if (text.TrimEnd().EndsWith("?"))
                return "friendly";
            
            // Error and confirmation messages both give "assistant"; everything that matches
            // nothing, including plain statements, gives "normal".
            return "normal";
        }

        /// <summary>
        /// Garantiza que el router esté inicializado usando el API key guardado en el helper (se reutiliza)
        /// </summary>
        private void EnsureRouterInitializedWithStoredKey()
        {
            // There are two paths: an existing router is only switched online and activated;
            // otherwise a new router is built and switched the same way.
            try
            {
                if (_router != null)
                {
                    _router.SetPreferOffline(false);
                    // Activación manual del modo IA (no solo prefer offline)
                    _router.ActivateAIModeProgrammatically();
                    return;
                }

                // Inicialización perezosa segura
                var revitService = new AIRevitService(null, null);
                // The router is built from an AIRevitService created with two nulls, plus
                // _ttsService, null and _chatModeRouter. It is assigned before the mode calls, so
                // if those calls throw, _router is still kept.
                _router = new IntelligentRouter(revitService, _ttsService, null, _chatModeRouter);
                _router.SetPreferOffline(false);
                _router.ActivateAIModeProgrammatically();
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed; callers carry on and must check _router
                // for null themselves.
                Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.Commands.EnsureRouterInitializedWithStoredKey", $"[EnsureRouter] Error: {ex.Message}", ex);
            }
        }

        #endregion

        #region Discipline Navigation

        /// <summary>
        /// Muestra el menú de disciplinas cuando el usuario elige "find DCTO"
        /// </summary>
        private void ShowDisciplineMenu()
        {
            // These are the plain DISCIPLINE_ codes, the form that HandleDisciplineSelection and
            // DisciplineHandlerFactory receive.
            AddBotResponseWithOptions(
                "En que disciplina estas trabajando hoy?\n\nSelecciona para acceder a herramientas especializadas:",
                new[] {
                    ("Arquitectura", "DISCIPLINE_ARCHITECTURE"),
                    ("Estructuras", "DISCIPLINE_STRUCTURE"),
                    ("Electricas", "DISCIPLINE_ELECTRICAL"),
                    ("Sanitarias", "DISCIPLINE_PLUMBING"),
                    ("Mecanicas", "DISCIPLINE_MECHANICAL")
                });
        }

        /// <summary>
        /// Maneja la selección de disciplina
        /// </summary>
        private void HandleDisciplineSelection(string disciplineCode, bool skipUserMessage = false)
        {
            // The state and the stack are updated before the handler check, so a discipline with
            // no handler is still stored as current and pushed; ShowCreateOptions for that
            // discipline then returns without output.
            _currentDiscipline = disciplineCode;
            _navigationStack.Push(disciplineCode);
            
            var handler = DisciplineHandlerFactory.GetHandler(disciplineCode);
            // With no handler, the user gets an "in development" reply, and the user's choice is
            // not echoed.
            if (handler == null)
            {
                AddBotResponse("Esta disciplina esta en desarrollo. Pronto estara disponible.");
                return;
            }

            // Solo mostrar el mensaje del usuario si NO se pidió saltarlo (para módulos diferentes)
            if (!skipUserMessage)
            {
                DisplayUserMessage(handler.DisciplineName);
            }
            
            // Mensaje de bienvenida de la disciplina con opción de Tasks Bundles
            var intro = GetDisciplineIntroduction(disciplineCode);
            // Builds the bundles entry from the plain code, so "DISCIPLINE_STRUCTURE" becomes
            // "BUNDLES_DISCIPLINE_STRUCTURE", the same code ShowBundlesMenu offers for that
            // discipline.
            var bundlesCode = "BUNDLES_DISCIPLINE_" + disciplineCode.Replace("DISCIPLINE_", "");
            
            AddBotResponseWithOptions(
                $"{intro}\n\nQue deseas hacer?",
                new[] {
                    ("Tasks Bundles (Operaciones masivas)", bundlesCode),
                    ("Crear (Individual)", "ACTION_CREATE"),
                    ("Documentar", "ACTION_DOCUMENT"),
                    ("Analizar", "ACTION_ANALYZE"),
                    ("Modificar", "ACTION_MODIFY")
                });
        }

        /// <summary>
        /// Obtiene la introducción de cada disciplina
        /// </summary>
        private string GetDisciplineIntroduction(string disciplineCode)
        {
            // Any code outside the five gets the generic "Disciplina seleccionada" text.
            return disciplineCode switch
            {
                "DISCIPLINE_ARCHITECTURE" => "ARQUITECTURA\nHerramientas para diseno arquitectonico:\n- Muros, puertas, ventanas\n- Pisos, techos, escaleras\n- Habitaciones y areas",
                "DISCIPLINE_STRUCTURE" => "ESTRUCTURAS\nHerramientas para diseno estructural:\n- Columnas, vigas, losas\n- Fundaciones y cimientos\n- Armaduras y refuerzos",
                "DISCIPLINE_ELECTRICAL" => "ELECTRICAS\nHerramientas para instalaciones electricas:\n- Luminarias y equipos\n- Circuitos y tableros\n- Alimentadores y cargas",
                "DISCIPLINE_PLUMBING" => "SANITARIAS\nHerramientas para instalaciones sanitarias:\n- Tuberias y accesorios\n- Valvulas y conexiones\n- Drenajes y desagues",
                "DISCIPLINE_MECHANICAL" => "MECANICAS\nHerramientas para instalaciones mecanicas:\n- Ductos de HVAC\n- Equipos y difusores\n- Sistemas de ventilacion",
                _ => "Disciplina seleccionada"
            };
        }

        /// <summary>
        /// Maneja la selección de acción (crear, documentar, analizar, modificar)
        /// </summary>
        private void HandleActionSelection(string actionCode, bool skipUserMessage = false)
        {
            // The code is pushed before the echo and the dispatch, whether or not it is
            // recognised.
            _navigationStack.Push(actionCode);
            
            if (!skipUserMessage)
            {
                var actionName = GetActionName(actionCode);
                DisplayUserMessage(actionName);
            }
            
            // There is no default case: an unknown code is pushed and may be echoed as "Accion",
            // but no menu is shown.
            switch (actionCode)
            {
                case "ACTION_CREATE":
                    ShowCreateOptions();
                    break;
                case "ACTION_DOCUMENT":
                    ShowDocumentOptions();
                    break;
                case "ACTION_ANALYZE":
                    ShowAnalyzeOptions();
                    break;
                case "ACTION_MODIFY":
                    ShowModifyOptions();
                    break;
            }
        }

        /// <summary>
        /// Obtiene el nombre de una acción por su código
        /// </summary>
        private string GetActionName(string actionCode)
        {
            return actionCode switch
            {
                "ACTION_CREATE" => "Crear",
                "ACTION_DOCUMENT" => "Documentar",
                "ACTION_ANALYZE" => "Analizar",
                "ACTION_MODIFY" => "Modificar",
                _ => "Accion"
            };
        }

        #endregion

        #region Disciplinary Menus

        /// <summary>
        /// Muestra opciones de creación para la disciplina actual
        /// </summary>
        private void ShowCreateOptions()
        {
            // Reads the _currentDiscipline set by the last discipline choice. When no handler is
            // found, nothing is shown; otherwise the handler's create options are shown as they
            // are.
            var handler = DisciplineHandlerFactory.GetHandler(_currentDiscipline);
            if (handler == null) return;

            var options = handler.GetCreateOptions();
            
            AddBotResponseWithOptions(
                $"CREAR - {handler.DisciplineName}\n\nSelecciona el elemento que deseas crear:",
                options);
        }

        /// <summary>
        /// Muestra opciones de documentación para la disciplina actual
        /// </summary>
        private void ShowDocumentOptions()
        {
            // Follows the same pattern as ShowCreateOptions, using the handler's document options
            // instead.
            var handler = DisciplineHandlerFactory.GetHandler(_currentDiscipline);
            if (handler == null) return;

            var options = handler.GetDocumentOptions();
            
            AddBotResponseWithOptions(
                $"DOCUMENTAR - {handler.DisciplineName}\n\nGenera documentacion tecnica:",
                options);
        }

        #endregion
    }
}
