/*
 * Drives a chat panel for Revit users. Each submitted text is recorded as a user message and then
 * routed in a fixed order: telemetry keywords first, then local keyword rules, then the AI
 * service. Whatever nonblank reply comes back is appended as a bot message. Local rules either
 * read the active Revit document through RevitHelper or return fixed guidance text, and the AI
 * path receives a dictionary describing the open project. The Messages collection is the shared
 * state that the send, toggle, clear and export commands all append to, empty or write out.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Annotations;
using MelmeBex.Helpers.Chat;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    public sealed class ChatWindowViewModel : IChatWindowViewModel
    {
        private readonly IAIService _aiService;
        private readonly UIApplication _uiApp;

        public ICommand SendMessageCommand { get; }
        public ICommand ToggleAIModeCommand { get; }
        public ICommand ClearChatCommand { get; }
        public ICommand ExportChatCommand { get; }

        /// <summary>
        /// Get-only and never reassigned, so bound views keep one collection whose change
        /// notifications report every add and the clear.
        /// </summary>
        public ObservableCollection<ChatMessage> Messages { get; } = new ObservableCollection<ChatMessage>();

        /// <summary>
        /// Both dependencies are required; a null argument throws before any command is built.
        /// </summary>
        public ChatWindowViewModel(IAIService aiService, UIApplication uiApp)
        {
            _aiService = aiService ?? throw new ArgumentNullException(nameof(aiService));
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            // The send command is enabled only when its parameter is a nonblank string; a
            // non-string parameter becomes null through "as" and so disables it.
            SendMessageCommand = new RelayCommand(async p => await ProcessInputAsync(p as string), p => !string.IsNullOrWhiteSpace(p as string));
            ToggleAIModeCommand = new RelayCommand(_ => ToggleAIMode());
            ClearChatCommand = new RelayCommand(_ => Clear());
            ExportChatCommand = new RelayCommand(async _ => await ExportAsync());
        }

        /// <summary>
        /// The three Add methods drop null, empty or whitespace text, so blank entries never reach
        /// Messages.
        /// </summary>
        public void AddUserMessage(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
                Messages.Add(new ChatMessage(text, ChatMessageType.User));
        }

        public void AddBotMessage(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
                Messages.Add(new ChatMessage(text, ChatMessageType.Bot));
        }

        public void AddSystemMessage(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
                Messages.Add(new ChatMessage(text, ChatMessageType.System));
        }

        /// <summary>
        /// The user's text is shown before the reply is produced, so it appears even when
        /// generation fails.
        /// </summary>
        public async Task ProcessInputAsync(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return;

            AddUserMessage(input);

            var response = string.Empty;
            try
            {
                response = await GenerateResponseAsync(input);
            }
            catch (Exception ex)
            {
                // Any exception thrown while routing or calling the AI service becomes a bot
                // message with this prefix instead of leaving the command.
                response = "Error processing request: " + ex.Message;
            }

            // A blank result, such as an AI message that is empty and has no suggestions, adds
            // nothing to the chat.
            if (!string.IsNullOrWhiteSpace(response))
                AddBotMessage(response);
        }

        private async Task<string> GenerateResponseAsync(string input)
        {
            // This lowercased copy is used only for the telemetry check; the local rules lowercase
            // on their own, and the AI service and fallback receive the original casing.
            var lowerInput = input?.ToLowerInvariant() ?? string.Empty;

            // Telemetry is checked first, so a phrase like "estado ia" never reaches the local
            // rules or the AI service.
            if (IsDatasetTelemetryRequest(lowerInput))
            {
                return BuildTelemetryReport();
            }

            var localResponse = GenerateLocalResponse(input);
            if (!string.IsNullOrWhiteSpace(localResponse))
            {
                return localResponse;
            }

            // Para todas las demás solicitudes, pasar al servicio de IA principal
            var contextMetadata = await GetRevitContextAsync();
            // The context may be null when no document is open or collection failed, and the
            // service is called anyway.
            var aiResponse = await _aiService.ProcessIntelligentMessageAsync(input, string.Empty, contextMetadata);
            // A null AI result is answered with keyword-based hints rather than an error.
            if (aiResponse == null)
            {
                return BuildFallbackResponse(input);
            }

            return BuildAIResponse(aiResponse);
        }

        private string BuildTelemetryReport()
        {
            var stats = _aiService.GetDatasetTelemetry();
            // Each figure is read from the service's telemetry dictionary by a fixed key, and a
            // missing key prints as 0.
            var report = $"Dataset Offline Telemetry:\n" +
                         $" Loaded Intents: {GetStatValue(stats, "LoadedIntents")}\n" +
                         $" Dataset Hits: {GetStatValue(stats, "DatasetHits")}\n" +
                         $" Dataset Misses: {GetStatValue(stats, "DatasetMisses")}\n" +
                         $" Hit Rate: {GetStatValue(stats, "DatasetHitRate")}%\n" +
                         $" Cached Entries: {GetStatValue(stats, "CachedEntries")}\n\n" +
                         "Try: 'what is revit api', 'difference between revit api and dynamo', 'optimize model'";
            return report;
        }

        private static object GetStatValue(System.Collections.Generic.Dictionary<string, object> stats, string key)
        {
            // Example: if the dictionary lacks "DatasetHitRate", the line reads "Hit Rate: 0%".
            return stats.ContainsKey(key) ? stats[key] : 0;
        }

        /// <summary>
        /// The parameter is dynamic, so Message and Suggestions are resolved at run time on
        /// whatever object the service returned.
        /// </summary>
        private string BuildAIResponse(dynamic aiResponse)
        {
            var message = aiResponse.Message ?? string.Empty;
            // Example: Message "Done" with suggestions ["a","b"] gives "Done", a blank line, then
            // "Suggestions: a|b"; at most five suggestions are shown.
            var suggestions = ((object)aiResponse.Suggestions as System.Collections.IEnumerable)?.Cast<object>().ToList();
            var hasSuggestions = suggestions != null && suggestions.Any();
            return hasSuggestions
                ? $"{message}\n\nSuggestions: {string.Join("|", suggestions.Take(5))}"
                : (string)message;
        }

        private async Task<System.Collections.Generic.Dictionary<string, object>> GetRevitContextAsync()
        {
            // Collection runs on the calling thread. The result is null when no document is open or any
            // helper call throws, so the AI request gets either the full dictionary or nothing.
            return await Task.FromResult(new Func<System.Collections.Generic.Dictionary<string, object>>(() =>
            {
                var doc = _uiApp?.ActiveUIDocument?.Document;
                if (doc == null) return null;

                try
                {
                    // Obtener datos completos del proyecto
                    var levels = RevitHelper.ObtenerNiveles(doc);
                    var views = RevitHelper.ObtenerVistas(doc);
                    var templates = RevitHelper.ObtenerPlantillasVista(doc);
                    var families = RevitHelper.ObtenerFamilias(doc);
                    var sheets = RevitHelper.ObtenerHojas(doc);
                    var sharedParams = RevitHelper.ObtenerParametrosCompartidos(doc);
                    var disciplinas = RevitHelper.ObtenerDisciplinas(doc);
                    var categorias = RevitHelper.ObtenerCategorias(doc);

                    // Counts only element instances in the document, skipping element types.
                    int totalElements = new FilteredElementCollector(doc)
                        .WhereElementIsNotElementType()
                        .GetElementCount();

                    // Each list is stored next to its count so the receiver has both; Disciplinas
                    // and Categorias are stored without counts.
                    return new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "ProjectName", doc.Title },
                        { "RevitVersion", _uiApp.Application.VersionName },
                        { "Levels", levels },
                        { "LevelsCount", levels.Count },
                        { "TotalElements", totalElements },
                        { "Views", views },
                        { "ViewsCount", views.Count },
                        { "ViewTemplates", templates },
                        { "ViewTemplatesCount", templates.Count },
                        { "Families", families },
                        { "FamiliesCount", families.Count },
                        { "Sheets", sheets },
                        { "SheetsCount", sheets.Count },
                        { "Disciplinas", disciplinas },
                        { "Categorias", categorias },
                        { "SharedParameters", sharedParams },
                        { "SharedParametersCount", sharedParams.Count }
                    };
                }
                catch
                {
                    return null;
                }
            })());
        }

        private bool IsDatasetTelemetryRequest(string lowerInput)
        {
            if (string.IsNullOrWhiteSpace(lowerInput)) return false;
            // Matching is a substring test on the lowercased input, and every phrase is listed
            // with and without accents.
            var datasetKeywords = new[] { "estadisticas dataset", "estadísticas dataset", "metricas dataset", "métricas dataset", "telemetria dataset", "telemetría dataset", "ver dataset", "dataset ia", "estado ia", "estadisticas ia", "estadísticas ia", "metricas ia", "métricas ia" };
            return datasetKeywords.Any(keyword => lowerInput.Contains(keyword));
        }

        /// <summary>
        /// Rules are tried in this order and the first match returns, so order decides which rule
        /// wins when text fits several. An empty string tells the caller there is no local answer.
        /// </summary>
        private string GenerateLocalResponse(string? input)
        {
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;

            var text = input.ToLowerInvariant();
            var doc = _uiApp?.ActiveUIDocument?.Document;

            // ============================================================
            // COMANDOS CON ACCESO A REVIT - Construir datos locales útiles
            // ============================================================
            
            // Comando: ver/listar niveles
            if ((text == "niveles" || text == "nivel" || text.Contains("cuantos niveles") || text.Contains("cuántos niveles")) && !text.Contains("crear"))
            {
                // Only the exact words or a "how many levels" phrase qualify. Any text containing
                // "crear" is left to later rules so that creation requests are not listed as
                // levels.
                return HandleLevelsQuery(doc);
            }

            // Comando: ver/listar vistas
            if ((text == "vistas" || text == "vista" || text.Contains("cuantas vistas") || text.Contains("cuántas vistas")) && !text.Contains("crear"))
            {
                // Same shape as the levels rule: exact word or a count phrase, with "crear"
                // excluded.
                return HandleViewsQuery(doc);
            }

            // Comando: analiza mi proyecto
            if (text.Contains("analiz") || (text.Contains("mi") && text.Contains("proyecto")))
            {
                // Matches any text containing "analiz", or containing both "mi" and "proyecto" as
                // substrings. Because it precedes the greeting rule, "hola, analiza" gets the
                // analysis.
                return HandleProjectAnalysis(doc);
            }

            // ============================================================
            // COMANDOS SIN ACCESO A REVIT - Respuestas de orientación
            // ============================================================

            // Saludos
            if (IsGreeting(text))
            {
                // Greetings must begin the text, since the check uses StartsWith.
                return BuildGreetingResponse();
            }

            // Identidad
            if (IsIdentityQuery(text))
            {
                return BuildIdentityResponse();
            }

            // Estado / Como estás
            if (IsStatusQuery(text))
            {
                return "Ready to assist with your Revit project. Try: 'levels', 'analyze my project', 'create views', 'calculate formwork'.";
            }

            // Optimización
            if (IsOptimizationQuery(text))
            {
                // Optimization precedes formwork, so text containing both "optimizar" and
                // "encofrado" gets the optimization answer.
                return BuildOptimizationResponse();
            }

            // Encofrado
            if (IsFormworkQuery(text))
            {
                // The English word "formwork" is accepted as well as the Spanish one.
                return HandleFormworkQuery(text);
            }

            // Crear vistas
            if (IsCreateViewQuery(text))
            {
                // Reached by "crear vista" phrases, which the views rule skipped because of
                // "crear", or by text naming both "vista" and "planta".
                return HandleCreateViewQuery(text);
            }

            // Familias
            if (IsFamilyQuery(text))
            {
                return HandleFamilyQuery(text);
            }

            // Exportación
            if (IsExportQuery(text))
            {
                // Any mention of pdf, dwg or ifc as a substring triggers this answer, even without
                // an export verb.
                return "Available exports: PDF (sheet sets), DWG by discipline, IFC for coordination, and Schedules to Excel. Specify format: 'export pdf', 'export dwg', 'export ifc', 'export excel'.";
            }

            // Ayuda / Tutorial
            if (IsHelpQuery(text))
            {
                // The help rule matches any "como" substring, but the status rule runs earlier, so
                // "como estas" never gets here.
                return "Technical help: I can explain workflows for creating views, preparing documentation, automating tasks with Dynamo, or improving performance. Ask: 'how to create views by level' or 'model cleanup tutorial'.";
            }

            // Desarrollador
            if (IsDeveloperQuery(text))
            {
                // Reached only when no earlier rule matched. Example: "quien programo esto" has
                // "quien" and "program", hits no identity phrase and has no "como".
                return "Developed by EvviLin to accelerate BIM workflows in Revit. I integrate local logic and, if you enable AI mode, advanced external models. Do you want to activate AI mode?";
            }

            // No hay respuesta local específica
            return string.Empty;
        }

        // ============================================================
        // HANDLERS QUE CONSTRUYEN RESPUESTAS LOCALES CON DATOS REVIT
        // ============================================================

        private bool IsLevelsQuery(string input)
        {
            // Holds the same condition as the levels branch of GenerateLocalResponse.
            return (input == "niveles" || input == "nivel" || input.Contains("cuantos niveles") || input.Contains("cuántos niveles")) && !input.Contains("crear");
        }

        /// <summary>
        /// Returns a fixed message when no document is open and another when the level list is
        /// empty; otherwise it reports the count and the names.
        /// </summary>
        private string HandleLevelsQuery(Autodesk.Revit.DB.Document doc)
        {
            if (doc == null)
            {
                return "Cannot access levels. Is Revit open with a project?";
            }

            var levels = RevitHelper.ObtenerNiveles(doc);
            if (!levels.Any())
            {
                return "No levels found in the current project.";
            }

            // Names are joined with newlines, so only the first name carries the leading space
            // from the template.
            var levelList = string.Join("\n", levels);
            return $"Detected {levels.Count} levels in your project:\n\n {levelList}\n\nTip: Type 'create views [level name]' to generate views.";
        }

        private bool IsViewsQuery(string input)
        {
            return (input == "vistas" || input == "vista" || input.Contains("cuantas vistas") || input.Contains("cuántas vistas")) && !input.Contains("crear");
        }

        private string HandleViewsQuery(Autodesk.Revit.DB.Document doc)
        {
            if (doc == null)
            {
                return "Cannot access views. Is Revit open?";
            }

            // Only the counts of views and templates are reported, not their names.
            var views = RevitHelper.ObtenerVistas(doc);
            var templates = RevitHelper.ObtenerPlantillasVista(doc);

            return $"Views in your project:\n\n" +
                   $" Created Views: {views.Count}\n" +
                   $" Available Templates: {templates.Count}\n\n" +
                   "Do you want to create more views by level?";
        }

        private bool IsProjectAnalysisQuery(string input)
        {
            // Holds the same condition as the analysis branch of GenerateLocalResponse.
            return input.Contains("analiz") || (input.Contains("mi") && input.Contains("proyecto"));
        }

        private string HandleProjectAnalysis(Autodesk.Revit.DB.Document doc)
        {
            if (doc == null)
            {
                return "Cannot analyze project. Is Revit open?";
            }

            var levels = RevitHelper.ObtenerNiveles(doc);
            var views = RevitHelper.ObtenerVistas(doc);
            var families = RevitHelper.ObtenerFamilias(doc);
            var sheets = RevitHelper.ObtenerHojas(doc);
            var disciplinas = RevitHelper.ObtenerDisciplinas(doc);

            // Disciplines are newline-joined; an empty list leaves that section blank but still
            // prints its heading.
            return $"Complete project analysis:\n\n" +
                   $"Project: {doc.Title}\n\n" +
                   $"Structure:\n" +
                   $" Levels: {levels.Count}\n" +
                   $" Views: {views.Count}\n" +
                   $" Loaded Families: {families.Count}\n" +
                   $" Sheets: {sheets.Count}\n\n" +
                   $"Detected Disciplines:\n " + string.Join("\n", disciplinas) + "\n\n" +
                   "What would you like to optimize or create?";
        }

        // ============================================================
        // DETECTORES Y CONSTRUCTORES DE RESPUESTAS LOCALES
        // ============================================================

        private bool IsGreeting(string input)
        {
            var greetings = new[] { "hola", "buenos dias", "buenos días", "buenas tardes", "buenas noches", "hey", "saludos" };
            return greetings.Any(g => input.StartsWith(g));
        }

        private string BuildGreetingResponse()
        {
            // Uses local time. Example: hour 11 gives "Good morning", 12 through 17 give "Good
            // afternoon", and 18 or later gives "Good evening".
            var hour = DateTime.Now.Hour;
            var timeGreeting = hour < 12 ? "Good morning" : hour < 18 ? "Good afternoon" : "Good evening";
            return $"{timeGreeting}! I'm EvviLin Copilot. How can I help with your Revit workflow today? Examples: 'levels', 'analyze my project', 'create views'.";
        }

        private bool IsIdentityQuery(string input)
        {
            var keywords = new[] { "quien eres", "quién eres", "quien te creo", "quién te creó", "quien te desarroll", "quien te hizo", "cual es tu nombre", "como te llamas", "que eres" };
            // Substring test, so these phrases also match inside longer sentences.
            return keywords.Any(k => input.Contains(k));
        }

        private string BuildIdentityResponse()
        {
            return "I'm EvviLin Copilot: a specialized assistant for Revit, BIM, and automation. Developed by the EvviLin team to accelerate tasks like view creation, documentation, analysis, and model optimization. Ask something specific and I'll guide you step by step.";
        }

        private bool IsStatusQuery(string input)
        {
            return input.Contains("como estas") || input.Contains("cómo estás") || input.Contains("que tal") || input.Contains("qué tal");
        }

        private bool IsOptimizationQuery(string input)
        {
            // Matching is limited to these four Spanish substrings.
            return input.Contains("optimizar") || input.Contains("rendimiento") || input.Contains("modelo lento") || input.Contains("modelo pesado");
        }

        private string BuildOptimizationResponse()
        {
            return "Model optimization: I can suggest cleanup of unused families, style purging, reduction of unnecessary views, warning review, and detail level adjustment. Which aspect do you want to optimize: performance, file size, load times, or navigation?";
        }

        private bool IsFormworkQuery(string input)
        {
            return input.Contains("encofrado") || input.Contains("formwork");
        }

        private string HandleFormworkQuery(string input)
        {
            // "columna" is checked before "viga", so text naming both gets the column answer.
            if (input.Contains("columna"))
            {
                return "Column formwork: I collect dimensions, heights, and quantities. Then calculate surface area (4 faces + top if applicable) and volume. Start automatic calculation for all columns?";
            }
            if (input.Contains("viga"))
            {
                return "Beam formwork: area = perimeter * length, checking hidden sides by adjacent slabs. Need report by type or global?";
            }
            return "I can calculate formwork for columns, beams, and slabs generating estimated surfaces and volumes. Specify element: 'column formwork', 'beam formwork', or 'slab formwork'.";
        }

        private bool IsCreateViewQuery(string input)
        {
            return input.Contains("crear vista") || (input.Contains("vista") && input.Contains("planta"));
        }

        private string HandleCreateViewQuery(string input)
        {
            // Elevation words are checked first; every other view request gets the general
            // view-creation answer.
            if (input.Contains("alzado") || input.Contains("elevacion") || input.Contains("elevación"))
            {
                return "Elevation generation: I can create elevations for all facades by detecting model boundaries. Create automatic elevations?";
            }
            return "View creation: I can generate floor plans by level, apply templates, and create main sections. Do you want to list available levels or apply a template to a specific level?";
        }

        private bool IsFamilyQuery(string input)
        {
            return input.Contains("familia");
        }

        private string HandleFamilyQuery(string input)
        {
            // "cargar" is checked before "crear", so text with both gets the loading answer.
            if (input.Contains("cargar"))
            {
                return "Batch family loading: specify source folder and filter (by category). Start batch loading?";
            }
            if (input.Contains("crear"))
            {
                return "Family creation: specify type (door, window, furniture) and I'll give you parametric base steps. What type?";
            }
            return "Family management: load, create parametric, edit shared parameters, or clean duplicates. Specify action: 'load families', 'create family', 'edit parameters'.";
        }

        private bool IsExportQuery(string input)
        {
            // Includes bare format names, so "pdf" alone counts as an export request.
            return input.Contains("exportar") || input.Contains("pdf") || input.Contains("dwg") || input.Contains("ifc");
        }

        private bool IsHelpQuery(string input)
        {
            return input.StartsWith("ayuda") || input.Contains("tutorial") || input.Contains("explicar") || input.Contains("como");
        }

        private bool IsDeveloperQuery(string input)
        {
            return input.Contains("quien") && (input.Contains("program") || input.Contains("desarroll") || input.Contains("creo"));
        }

        private string BuildFallbackResponse(string input)
        {
            // Runs on the original, non-lowercased input, so the comparison ignores case itself.
            // The checks go vista, familia, nivel, and the first match wins.
            if (input.Contains("vista", StringComparison.OrdinalIgnoreCase))
            {
                return "Do you want to create views by level, apply a template, or generate sections?";
            }

            if (input.Contains("familia", StringComparison.OrdinalIgnoreCase))
            {
                return "I can help you load, create, or modify families. What specific action?";
            }

            if (input.Contains("nivel", StringComparison.OrdinalIgnoreCase))
            {
                return "Type 'levels' to see all available levels in your project.";
            }

            return "Can you provide more context? Examples: 'levels', 'analyze my project', 'create views', 'optimize model'";
        }

        private void ToggleAIMode()
        {
            // Flips the service's current mode and then posts the service's own description of the
            // new mode as a system message.
            var isAI = _aiService.IsAIMode;
            _aiService.SetMode(!isAI);
            AddSystemMessage(_aiService.GetCurrentModeDescription());
        }

        private void Clear()
        {
            // Emptying the collection in place keeps bindings to it valid.
            Messages.Clear();
            // The restart note is added right after clearing, so the chat never stays empty after
            // Clear.
            AddBotMessage("Chat restarted - ready for new commands.");
        }

        private async Task ExportAsync()
        {
            try
            {
                // Each line shows the message time to the minute and a speaker label; any type
                // other than User or Bot is labeled "System".
                var log = Messages
                    .Select(m => $"[{m.Timestamp:HH:mm}] {(m.Type == ChatMessageType.User ? "User" : m.Type == ChatMessageType.Bot ? "Copilot" : "System")}: {m.Text}")
                    .ToArray();
                // The file name holds the current date and time to the minute, and the file is
                // written to the user's desktop folder.
                var filename = $"EvviLin_Chat_{DateTime.Now:yyyyMMdd_HHmm}.txt";
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), filename);
                await RevitLoggerService.SaveLogAsync(path, log);
                AddBotMessage($"Conversation exported to: {path}");
            }
            catch (Exception ex)
            {
                // Export failures are reported in the chat instead of escaping the command.
                AddBotMessage($"Export error: {ex.Message}");
            }
        }
    }
}
