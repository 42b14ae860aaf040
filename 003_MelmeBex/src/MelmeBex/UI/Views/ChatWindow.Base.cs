/*
 * Hosts the assistant window: the constructor checks the host handles, builds the view model,
 * registers the discipline task bundles and starts the voice and AI services at once or defers
 * them. Each voice backend is created in its own try block, so a failure nulls that one service
 * and only updates the title. A failed text-to-speech start also switches voice output off.
 * Unloading the window stops the recording timer, disposes each service and ends the Python voice
 * server process. Three model commands (copy to levels, unhosted instances, unplaced rooms) each
 * return the same five-field tuple with a text report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Annotations;
using Diagnostics2;
using MelmeBex.Helpers.Chat;
using MelmeBex.Services.Chat;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Assistant Window - EVVILIN COPILOT
    /// </summary>
    public partial class ChatWindow : Window
    {
        /// <summary>
        /// Fields below are created once per window and shared by the partial class's other files.
        /// </summary>
        private readonly MultiSelectionManager _multiSelectionManager = new MultiSelectionManager();
        private Stack<string> _navigationStack = new Stack<string>();
        private Dictionary<string, object> _currentCommandContext = new Dictionary<string, object>();
        private string _currentDiscipline = null;
        private bool _voiceEnabled = true;
        // Voice-call mode (manos libres)
        private bool _isVoiceCallMode = false;
        /// <summary>
        /// A new call starts in the Conversation sub-mode.
        /// </summary>
        private VoiceCallSubMode _voiceCallSubMode = VoiceCallSubMode.Conversation;
        /// <summary>
        /// Starts at DateTime.MinValue, so any elapsed-time check against it sees a very large gap
        /// on the first click.
        /// </summary>
        private DateTime _lastMicClickTime = DateTime.MinValue;
        /// <summary>
        /// Each entry pairs the speaker (Who) with what was said, in the order the turns were
        /// added.
        /// </summary>
        private List<(string Who, string Text)> _callTranscript = new List<(string, string)>();
        private int _callSeconds = 0;
        private bool _callMicMuted = false; // silencia el micrófono a la IA (puede seguir escribiendo)
        private bool _historyLoaded = false; // se carga el historial UNA sola vez (Loaded)
        public void SetAIService(RevitAIService aiService)
        {
        }

        /// <summary>
        /// Safe to call from any thread: Dispatcher.Invoke runs the panel creation on the UI thread
        /// and blocks the caller until it is done.
        /// </summary>
        private void MostrarMensajeSistema(string mensaje)
        {
            this.Dispatcher.Invoke(() =>
            {
                var panel = CreateSystemMessagePanel(mensaje);
                // Sets full opacity explicitly, so the panel is visible as soon as it is added,
                // whatever opacity CreateSystemMessagePanel gave it.
                panel.Opacity = 1.0;
                MessagesPanel.Children.Add(panel);
                // Scrolls after the add so the new system message is the last thing in view.
                MessagesScrollViewer.ScrollToEnd();
            });
        }

        // Localización e/n-español
        private readonly LocalizationService _localization = new LocalizationService();

        // Evita interacción con la IA mientras se reproduce historial
        private bool _replayingHistory = false;

        // Timer de grabación
        private int _recordingSeconds = 0;
        private bool _isRecordingVoice = false;

        private bool _voiceIsFemale = false;
        private bool _mapInitialized = false;
        private bool _youtubeInitialized = false;

        /// <summary>
        /// Throws ArgumentNullException if any of the three host objects is null; the order of the
        /// steps that follow matters.
        /// </summary>
        public ChatWindow(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler externalEventHandler)
        {
            // Adds this instance to _vivas under a lock, before any other setup runs.
            lock (_vivas) { _vivas.Add(this); }
            InitializeComponent();

            // Validate and store parameters
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            // The external event and its handler are kept so that model changes can later be
            // raised into the host's API context.
            _externalEvent = externalEvent ?? throw new ArgumentNullException(nameof(externalEvent));
            _externalEventHandler = externalEventHandler ?? throw new ArgumentNullException(nameof(externalEventHandler));

            // Initialize cache and rate limiter
            _aiCache = new AIResponseCache(60, 100);
            // The view model takes _iaService, so the service must be built first.
            _rateLimiter = new RateLimiter(60, 10);

            // Initialize services
            _iaService = new IAService(null, null);

            // DataContext is set right after, so bindings in the XAML resolve against this view
            // model.
            _viewModel = new ChatWindowViewModel(_iaService, _uiApp);
            // Set DataContext to enable data binding
            this.DataContext = _viewModel;

            // Bundles are registered before voice startup; a failure here is logged and does not
            // stop the window from opening.
            RegisterTasksBundles();

            // When CrearSoloParaMotor is true, voice and AI startup is deferred: _vozPendiente
            // stays true until AsegurarVozSiSeMuestra calls ArrancarVozYIA.
            _vozPendiente = CrearSoloParaMotor;
            if (!_vozPendiente) ArrancarVozYIA();

            // Event handlers
            this.KeyDown += ChatWindow_KeyDown;

            // Unsubscribe timers when the view is unloaded
            this.Unloaded += ChatView_Unloaded;
            // Loaded and Unloaded pair the startup and release work with the window's visual
            // lifetime.
            this.Loaded += ChatWindow_Loaded;
        }

        /// <summary>
        /// Clears _vozPendiente first, so a later AsegurarVozSiSeMuestra call does not start the
        /// services a second time.
        /// </summary>
        private void ArrancarVozYIA()
        {
            _vozPendiente = false;
            // Fire-and-forget: the task is discarded, and the OnlyOnFaulted continuation means
            // OnBackgroundTaskFaulted runs only when startup throws.
            _ = InitializeVoiceAndAIServicesAsync()
                .ContinueWith(OnBackgroundTaskFaulted,
                    TaskContinuationOptions.OnlyOnFaulted);
        }

        // Se llama al mostrar la ventana en WM_QUERY_NEW_CHAT (seguridad por si Loaded no re-dispara).
        internal void AsegurarVozSiSeMuestra()
        {
            // Starts the services only if startup was deferred and has not run yet; otherwise this
            // does nothing.
            if (_vozPendiente) ArrancarVozYIA();
        }

        private void RegisterTasksBundles()
        {
            // One try covers all five factories, so an exception stops the remaining registrations
            // and is logged under ChatWindow.Base.
            try
            {
                ArchitectureBundlesFactory.RegisterAllBundles();
                StructureBundlesFactory.RegisterAllBundles();
                ElectricalBundlesFactory.RegisterAllBundles();
                PlumbingBundlesFactory.RegisterAllBundles();
                MechanicalBundlesFactory.RegisterAllBundles();

                var stats = TasksBundleManager.GetStatisticsReport();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Chat", "ChatWindow.Base.RegisterTasksBundles", "Error registrando bundles: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task, so awaiting it adds no thread switch.
        /// </summary>
        private Task InitializeTTSServiceAsync()
        {
            try
            {
                _ttsService = new TextToSpeechService();
                UpdateTitleInternal("TTS: OK");
            }
            catch (Exception ttsEx)
            {
                // On failure the field is nulled and _voiceEnabled is set false, so later code
                // that checks either one skips spoken output.
                _ttsService = null; // evita uso con instancia parcial/rota
                ErrorLogger.LogException("Chat", "ChatWindow.Base.InitializeTTSServiceAsync", "TTS no disponible: " + ttsEx.Message, ttsEx);
                UpdateTitleInternal("TTS: deshabilitado");
                _voiceEnabled = false; // No hay TTS disponible
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Also synchronous. Unlike the TTS path, a failure here leaves _voiceEnabled unchanged.
        /// </summary>
        private Task InitializeSTTServiceAsync()
        {
            try
            {
                _sttService = new SpeechToTextService();
                UpdateTitleInternal("STT: OK");

                // Conectar eventos del timer
                if (_sttService != null)
                {
                    // The handler is attached only when construction succeeded, so
                    // OnRecordingTimerTick receives ticks only from a live service.
                    _sttService.TimerTick += OnRecordingTimerTick;
                }
            }
            catch (Exception sttEx)
            {
                _sttService = null; // evita uso con instancia parcial/rota
                ErrorLogger.LogException("Chat", "ChatWindow.Base.InitializeSTTServiceAsync", "STT no disponible: " + sttEx.Message, sttEx);
                UpdateTitleInternal("STT: deshabilitado");
            }

            return Task.CompletedTask;
        }

        /// <summary>⚡ Arranca el servicio de voz Gemini Live (rápido, ~1-2s).</summary>
        private void InitializeNeuralVoiceService()
        {
            // Starts with the male voice (NeuralVoiceMale); a constructor exception leaves the
            // field null and is logged.
            try
            {
                _neuralVoiceService = new GeminiLiveVoiceService { VoiceName = NeuralVoiceMale };
            }
            catch (Exception ex)
            {
                _neuralVoiceService = null;
                ErrorLogger.LogException("Chat", "ChatWindow.Base.InitializeNeuralVoiceService",
                    "[Voice] GeminiLiveVoiceService no disponible: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Caches the startup task: callers share one running or finished task, and a new start
        /// happens only when none exists or the last one faulted.
        /// </summary>
        private Task AsegurarMotoresDeVozAsync()
        {
            // A task that completed normally is reused as is, so the engines start at most once
            // unless a retry clears the field.
            if (_motoresDeVoz == null || _motoresDeVoz.IsFaulted)
                _motoresDeVoz = ArrancarMotoresDeVozAsync();
            return _motoresDeVoz;
        }

        /// <summary>Vuelve a ensayar los motores. Llamar SOLO desde la UI (menú).</summary>
        private void ReintentarMotoresDeVoz()
        {
            // Clearing the cache first forces AsegurarMotoresDeVozAsync to start a new task even
            // when the previous one succeeded; the returned task is not awaited.
            _motoresDeVoz = null;
            AsegurarMotoresDeVozAsync();
        }

        /// <summary>
        /// Reads the key, region and voice from SecureApiKeyManager; the service is created only
        /// when both key and region are present.
        /// </summary>
        private Task InitializeAzureRestSpeechServiceAsync()
        {
            try
            {
                var keyManager = new SecureApiKeyManager();
                var azureKey = keyManager.GetApiKeyForProvider("azurespeech_key");
                var azureRegion = keyManager.GetApiKeyForProvider("azurespeech_region");
                var azureVoice = keyManager.GetApiKeyForProvider("azurespeech_voice");

                // A missing key or region is not an error: the method returns quietly and
                // _azureSpeechService stays as it was.
                if (string.IsNullOrWhiteSpace(azureKey) || string.IsNullOrWhiteSpace(azureRegion))
                {
                    return Task.CompletedTask;
                }

                _azureSpeechService = new AzureSpeechRestService();
                // An empty voice setting falls back to a fixed default voice name; the Initialize
                // result only decides which status the title shows.
                var initialized = _azureSpeechService.Initialize(
                    azureKey,
                    azureRegion,
                    string.IsNullOrWhiteSpace(azureVoice) ? "es-MX-DaliaNeural" : azureVoice);

                UpdateTitleInternal(initialized ? "AzureSpeech: OK" : "AzureSpeech: fallo");
            }
            catch (Exception ex)
            {
                _azureSpeechService = null;
                ErrorLogger.LogException("Chat", "ChatWindow.Base.InitializeAzureRestSpeechServiceAsync", "[AzureREST] Error init: " + ex.Message, ex);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns the first existing copy of chat_voice_server.py, or null when none is found.
        /// </summary>
        private string FindVoiceServerScript()
        {
            // Location can give an empty or null directory, which is why each candidate path falls
            // back to an empty string.
            var assemblyDir = Path.GetDirectoryName(typeof(ChatWindow).Assembly.Location);

            // Buscar en ubicaciones relativas al plugin
            var searchPaths = new[]
            {
                Path.Combine(assemblyDir ?? "", "voice-server", "chat_voice_server.py"),
                Path.Combine(assemblyDir ?? "", "..", "voice-server", "chat_voice_server.py"),
                Path.Combine(assemblyDir ?? "", "..", "..", "voice-server", "chat_voice_server.py"),
            };

            // Candidates are checked in order: the assembly folder, then its parent, then its
            // grandparent. Path.GetFullPath resolves the ".." parts before the existence check.
            foreach (var path in searchPaths)
            {
                var fullPath = Path.GetFullPath(path);
                if (File.Exists(fullPath))
                {
                    return fullPath;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks for an interpreter in priority order: a .venv inside serverDir, then the py
        /// launcher, then python on PATH. Returns the first that works, or null.
        /// </summary>
        private string FindPythonExecutable(string serverDir)
        {
            // Buscar .venv primero
            var possiblePythonPaths = new[]
            {
                Path.Combine(serverDir ?? "", ".venv", "Scripts", "python.exe"),
                "py",
                "python",
            };

            // File candidates are checked with File.Exists; the two bare command names are checked
            // by actually running them.
            foreach (var pythonPath in possiblePythonPaths)
            {
                if (pythonPath == "py" || pythonPath == "python")
                {
                    // Verificar si está en PATH
                    try
                    {
                        // Output is redirected and no window is created, so the probe runs
                        // silently and only its exit code is used.
                        var testProcess = new ProcessStartInfo
                        {
                            FileName = pythonPath,
                            Arguments = pythonPath == "py" ? "-3.9 --version" : "--version",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                        };

                        using (var proc = Process.Start(testProcess))
                        {
                            // Waits at most 3 seconds; if the probe has not exited by then,
                            // reading ExitCode throws, and the catch logs it and moves to the next
                            // candidate.
                            proc?.WaitForExit(3000);
                            if (proc?.ExitCode == 0)
                            {
                                return pythonPath == "py" ? "py" : "python";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A missing command (Process.Start cannot find the file) also lands here,
                        // so the loop goes on to the next candidate.
                        ErrorLogger.LogException("Chat", "ChatWindow.Base.FindPythonExecutable", ex);
                    }
                }
                else if (File.Exists(pythonPath))
                {
                    return pythonPath;
                }
            }

            return null;
        }

        /// <summary>
        /// Stops any active speech first, then kills the server process, and always releases the
        /// process handle.
        /// </summary>
        private void StopPythonVoiceServer()
        {
            try
            {
                // The inner try keeps a failure while stopping speech from skipping the process
                // kill below.
                try
                {
                    // The ??= operators fetch the cached backends only when the fields are still
                    // null; instances that already exist are kept.
                    _chatVoiceService ??= VoiceBackends.CachedPython();
                    _chatVoiceService?.StopSpeaking();
                    _neuralVoiceService ??= VoiceBackends.CachedGemini();
                    _neuralVoiceService?.Stop();
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("Chat", "ChatWindow.Base.StopPythonVoiceServer", ex);
                }

                // Kill is attempted only on a live process; the wait gives it up to 3 seconds to
                // exit.
                if (_pythonServerProcess != null && !_pythonServerProcess.HasExited)
                {
                    _pythonServerProcess.Kill();
                    _pythonServerProcess.WaitForExit(3000);
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Chat", "ChatWindow.Base.StopPythonVoiceServer", "[VoicePython] Error deteniendo servidor: " + ex.Message, ex);
            }
            finally
            {
                // The finally block runs even after a failed kill, so the field is always null
                // afterwards and a later call has nothing left to stop.
                _pythonServerProcess?.Dispose();
                _pythonServerProcess = null;
            }
        }

        /// <summary>
        /// Runs when the window leaves the visual tree and releases the timer, voice backends,
        /// server process, TTS and STT in that order, under one try that logs any failure.
        /// </summary>
        private void ChatView_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _recordingTimer?.Stop();
                _neuralVoiceService?.Dispose();
                _chatVoiceService?.Dispose();
                StopPythonVoiceServer();
                _ttsService?.Dispose();
                _sttService?.Dispose();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Chat", "ChatWindow.Base.ChatView_Unloaded", "Error al liberar: " + ex.Message, ex);
            }
        }

        // ══════════════════════════════════════════════════════════════
        // HANDLERS PARA TITLE BAR PERSONALIZADO
        // ══════════════════════════════════════════════════════════════

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Marks the event handled before dragging, so parent elements do not also react to
                // the press.
                e.Handled = true;
                // DragMove works only while the left button is held; the check and the catch below
                // cover the cases where it would throw.
                if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                {
                    // Usar DragMove para TODA la ventana
                    this.DragMove();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Chat", "ChatWindow.Base.TitleBar_MouseLeftButtonDown", "Error en TitleBar_MouseLeftButtonDown: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// If Close throws, the window is hidden instead, and a failure to hide is logged as well.
        /// </summary>
        private void CerrarVentana_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Chat", "ChatWindow.Base.CerrarVentana_Click", "Error al cerrar ventana: " + ex.Message, ex);
                try { this.Hide(); } catch (Exception hEx) { ErrorLogger.LogException("Chat", "ChatWindow.Base.CerrarVentana_Click", hEx); }
            }
        }

        // ====== FUNCIONES DE VOZ ======
        private void UpdateTitleInternal(string status)
        {
            // Marshals to the UI thread, so background startup code can update the title; the
            // caller blocks until the title is set.
            this.Dispatcher.Invoke(() =>
            {
                Title = "EVVILIN COPILOT - " + status;
            });
        }

        #region Comandos Específicos de Copiar y Pegar

        // COMANDO: Copiar a múltiples niveles
        private (bool success, string message, int totalCopied, int successfulLevels, int failedLevels) CopyToLevelsInternal(Document doc, UIDocument uidoc, Dictionary<string, object> parameters)
        {
            // Returns (success, report, copied count, and two more counts). Failures become a
            // false tuple carrying the message, never an exception.
            try
            {
                // Works on the current selection; with nothing selected it returns early and the
                // model is not touched.
                var selectedIds = uidoc.Selection.GetElementIds().ToList();
                if (!selectedIds.Any())
                    return (false, "Seleccione elementos para copiar a otros niveles", 0, 0, 0);

                // Obtener todos los niveles
                var levels = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();

                // With fewer than two levels there is no other level to copy to.
                if (levels.Count < 2)
                    return (false, "Se necesitan al menos 2 niveles para copiar", 0, 0, 0);

                // Obtener nivel del elemento seleccionado
                var sourceElement = doc.GetElement(selectedIds.First());
                // The source level comes from the first selected element only; the same elevation
                // offset is applied to every selected element.
                var currentLevelId = sourceElement.LevelId;
                var sourceLevel = doc.GetElement(currentLevelId) as Level;
                
                // Si no tiene nivel, intentar obtener nivel de otra forma
                if (sourceLevel == null)
                {
                    // Elements without a LevelId fall back to the schedule-level parameter, then
                    // to the family-level parameter.
                    var levelParam = sourceElement.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM) 
                                  ?? sourceElement.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
                    if (levelParam != null)
                        sourceLevel = doc.GetElement(levelParam.AsElementId()) as Level;
                }
                
                if (sourceLevel == null)
                    return (false, "No se pudo determinar el nivel del elemento seleccionado. Seleccione elementos con nivel asignado.", 0, 0, 0);
                
                // Si se especificó un nivel destino, filtrar; skip el nivel actual si "all"
                string targetLevelsStr = parameters.TryGetValue("levels", out var levelsVal) ? levelsVal?.ToString() : null;
                // Both the lowercase and capitalised "levels" keys are accepted; the lowercase one
                // wins when both are present.
                if (targetLevelsStr == null)
                    targetLevelsStr = parameters.TryGetValue("Levels", out var LevelsVal) ? LevelsVal?.ToString() : null;
                List<Level> targetLevels;
                // A specific value keeps the levels whose names match it, tested with
                // StringMatcher.Contains ignoring case. A missing, empty or "all" value takes
                // every level except the source.
                if (!string.IsNullOrEmpty(targetLevelsStr) && targetLevelsStr != "all")
                {
                    targetLevels = levels.Where(lv => (targetLevelsStr.IndexOf(lv.Name, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                }
                else
                {
                    targetLevels = levels.Where(lv => lv.Id != sourceLevel.Id).ToList();
                }

                var report = new StringBuilder();
                report.AppendLine("COPIA A MÚLTIPLES NIVELES");
                report.AppendLine();
                report.AppendLine($"ELEMENTOS ORIGEN: {selectedIds.Count}");
                report.AppendLine($"Nivel actual: {sourceLevel.Name}");
                // Revit keeps elevations in feet; multiplying by 0.3048 gives metres for the
                // report.
                report.AppendLine($"Elevación: {sourceLevel.Elevation * 0.3048:F2} m");
                report.AppendLine();
                report.AppendLine($"NIVELES DESTINO: {targetLevels.Count}");

                // Counts the new element ids returned by all successful copies across every target
                // level.
                int totalCopied = 0;

                // Copiar a cada nivel destino usando vector de elevación
                foreach (var targetLevel in targetLevels)
                {
                    // The copy is moved only vertically. Example: source at 10 ft and target at 20
                    // ft gives an offset of 10, the vector (0,0,10), and 3.05 m in the report.
                    var levelOffset = targetLevel.Elevation - sourceLevel.Elevation;
                    var translationVector = XYZ.BasisZ * levelOffset;

                    // CopyElements changes the document, so the caller must have a transaction
                    // open. Each level has its own try, so one failed level is reported and the
                    // loop continues.
                    try
                    {
                        var copiedIds = Autodesk.Revit.DB.ElementTransformUtils.CopyElements(
                            doc,
                            selectedIds.Select(id => id).ToList(),
                            translationVector);

                        totalCopied += copiedIds.Count;
                        report.AppendLine($"{targetLevel.Name}: {copiedIds.Count} copiados (?{levelOffset * 0.3048:F2}m)");
                    }
                    catch (Exception levelEx)
                    {
                        report.AppendLine($"[ERROR] {targetLevel.Name}: Error - {levelEx.Message}");
                    }
                }

                report.AppendLine();
                report.AppendLine($"TOTAL: {totalCopied} elementos creados en {targetLevels.Count} niveles");

                // Success here only means the loop ran; errors for single levels appear in the
                // report text.
                return (true, report.ToString(), totalCopied, 0, totalCopied);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        // COMANDO: Encontrar elementos sin anfitrión
        private (bool success, string message, int totalCopied, int successfulLevels, int failedLevels) FindUnhostedElementsInternal(Document doc)
        {
            // Scans every family instance that has a category and flags two cases: a required host
            // is missing, or a host is set but no longer resolves in the document.
            try
            {
                // Obtener elementos que deben tener anfitrión
                var elementsWithHost = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>()
                    .Where(fi => fi.Category != null)
                    .ToList();

                // Categorías que típicamente requieren anfitrión
                var hostRequiredCategories = new HashSet<BuiltInCategory>
                {
                    BuiltInCategory.OST_Doors,
                    BuiltInCategory.OST_Windows,
                    BuiltInCategory.OST_CurtainWallPanels,
                    BuiltInCategory.OST_CurtainWallMullions
                };

                var unhostedElements = new List<(FamilyInstance element, string category)>();

                foreach (var element in elementsWithHost)
                {
                    // Turns the category id into a BuiltInCategory through its numeric value, so
                    // it can be looked up in the set above.
                    var category = (BuiltInCategory)(int)ModelExtensions.ElementIdToLong(element.Category.Id);
                    
                    // Verificar si tiene anfitrión
                    if (hostRequiredCategories.Contains(category) && element.Host == null)
                    {
                        unhostedElements.Add((element, element.Category.Name));
                    }
                    // Verificar si el anfitrión es válido
                    else if (element.Host != null && doc.GetElement(element.Host.Id) == null)
                    {
                        unhostedElements.Add((element, element.Category.Name));
                    }
                }

                // An empty result is still a success, with zero in every count.
                if (!unhostedElements.Any())
                    return (true, "No se encontraron elementos sin anfitrión. El modelo está correcto.", 0, 0, 0);

                // Generar reporte
                var report = new StringBuilder();
                report.AppendLine("ELEMENTOS SIN ANFITRIÓN DETECTADOS");
                report.AppendLine();

                // Groups by category display name, largest group first.
                var grouped = unhostedElements.GroupBy(e => e.category)
                    .OrderByDescending(g => g.Count());

                foreach (var group in grouped)
                {
                    report.AppendLine($"{group.Key}: {group.Count()} elemento(s)");
                    // Each group lists at most three ids; for example, 5 doors print 3 lines and
                    // then "... y 2 más".
                    foreach (var item in group.Take(3))
                    {
                        var fi = item.element;
                        report.AppendLine($"• ID {ModelExtensions.ElementIdToLong(fi.Id)}: {fi.Name}");
                    }
                    if (group.Count() > 3)
                        report.AppendLine($"... y {group.Count() - 3} más");
                    report.AppendLine();
                }

                report.AppendLine($"TOTAL: {unhostedElements.Count} elementos sin anfitrión");
                report.AppendLine();
                report.AppendLine("ACCIÓN: Estos elementos pueden causar problemas.");
                report.AppendLine("Considere eliminarlos o reubicarlos en un muro válido.");

                // The number of flagged elements is returned in the last tuple slot.
                return (true, report.ToString(), 0, 0, unhostedElements.Count);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        // COMANDO: Encontrar ambientes no ubicados
        private (bool success, string message, int totalCopied, int successfulLevels, int failedLevels) FindUnplacedRoomsInternal(Document doc)
        {
            // Treats any room whose Area is zero or less as unplaced. The placed and unplaced
            // lists split all rooms between them, so their counts add up to the total.
            try
            {
                // Obtener todos los ambientes (Rooms)
                var allRooms = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<Room>()
                    .ToList();

                // Encontrar ambientes sin área (no ubicados)
                var unplacedRooms = allRooms.Where(r => r.Area <= 0).ToList();
                
                // Encontrar ambientes con área (ubicados)
                var placedRooms = allRooms.Where(r => r.Area > 0).ToList();

                // When every room is placed, the last tuple slot carries the total number of rooms
                // instead of the unplaced count.
                if (!unplacedRooms.Any())
                    return (true, $"Todos los {allRooms.Count} ambientes están correctamente ubicados.", 0, 0, allRooms.Count);

                // Generar reporte
                var report = new StringBuilder();
                report.AppendLine("AMBIENTES NO UBICADOS");
                report.AppendLine();
                report.AppendLine("RESUMEN:");
                report.AppendLine($"Ubicados: {placedRooms.Count}");
                report.AppendLine($"Sin ubicar: {unplacedRooms.Count}");
                report.AppendLine();
                report.AppendLine("AMBIENTES SIN UBICAR:");

                // At most 20 unplaced rooms are listed by name and id; for example, 23 print 20
                // lines and "... y 3 más".
                foreach (var room in unplacedRooms.Take(20))
                {
                    report.AppendLine($"• {room.Name} (ID: {ModelExtensions.ElementIdToInt(room.Id)})");
                }

                if (unplacedRooms.Count > 20)
                    report.AppendLine($"... y {unplacedRooms.Count - 20} más");

                report.AppendLine("\nResumen:");
                report.AppendLine($"• Ubicados: {placedRooms.Count}");
                report.AppendLine($"• Sin ubicar: {unplacedRooms.Count}");

                // Here the last slot carries the number of unplaced rooms.
                return (true, report.ToString(), 0, 0, unplacedRooms.Count);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        #endregion

    }
}
