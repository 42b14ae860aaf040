/*
 * Partial class of the chat window that turns discipline choices and command codes into calls on
 * discipline handlers, and walks the user through creating level views. It also hosts the phone
 * bridge: it fills in pairing fields, draws the pairing QR, starts the relay server and connects
 * the server's callbacks. Those callbacks route phone chat, direct engine commands, call state and
 * AI key get, set and clear requests back into this window. Work that touches the window is
 * marshalled through the Dispatcher. Every chat bubble goes through AddBotResponse or
 * DisplayUserMessage, which also write to ChatMemoryStore and mirror bot text to connected phones,
 * except while history is being replayed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Chat;
using Evvilin.Core.Services;
using MelmeBex.Models.Chat;
using OxyPlot;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using TextDataFormat = System.Windows.TextDataFormat;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Application = System.Windows.Application;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ListViewItem = System.Windows.Controls.ListViewItem;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using MelmeBex.Services.SoffIA;
using MelmeBex.Helpers.Chat;
using System.Windows.Interop;
using Color = System.Windows.Media.Color;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;
using TextBlock = System.Windows.Controls.TextBlock;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        #region ANALIZAR/MODIFICAR

        /// <summary>
        /// Gets the handler for the current discipline and shows its analyse options as a vertical
        /// list; with no handler for the discipline nothing is shown at all.
        /// </summary>
        private void ShowAnalyzeOptions()
        {
            var handler = DisciplineHandlerFactory.GetHandler(_currentDiscipline);
            if (handler == null) return;

            var options = handler.GetAnalyzeOptions();
            AddBotResponseWithOptions(
                $"ANALIZAR - {handler.DisciplineName}\n\nAnaliza tu proyecto:",
                options
            );
        }

        /// <summary>
        /// Works the same way as ShowAnalyzeOptions, but with the handler's modify options; with no
        /// handler for the discipline it returns without adding a message.
        /// </summary>
        private void ShowModifyOptions()
        {
            var handler = DisciplineHandlerFactory.GetHandler(_currentDiscipline);
            if (handler == null) return;

            var options = handler.GetModifyOptions();
            AddBotResponseWithOptions(
                $"MODIFICAR - {handler.DisciplineName}\n\nModifica elementos existentes:",
                options
            );
        }

        #endregion
        
        #region COMMAND EXECUTION DELEGATION
        
        /// <summary>
        /// This prefix list must match the branches in ExecuteHandlerCommand: a prefix accepted
        /// here but missing there makes the handler call return null, and the user then sees no
        /// reply.
        /// </summary>
        private bool IsExecutableCommand(string commandCode)
        {
            return commandCode.StartsWith("CREATE_") ||
                   commandCode.StartsWith("DOC_") ||
                   commandCode.StartsWith("ANALYZE_") ||
                   commandCode.StartsWith("MODIFY_") ||
                   commandCode.StartsWith("TAG_") ||
                   commandCode.StartsWith("DIM_") ||
                   commandCode.StartsWith("PLACE_");
        }

        private async Task ExecuteCommandUsingHandler(string commandCode, string disciplina = null)
        {
            // An explicit discipline argument overrides _currentDiscipline, so a caller can run a
            // command for another discipline without changing the window's current one.
            var handler = DisciplineHandlerFactory.GetHandler(disciplina ?? _currentDiscipline);
            if (handler == null)
            {
                AddBotResponse($"Comando {commandCode} no disponible para esta disciplina.");
                return;
            }

            try
            {
                var result = await ExecuteHandlerCommand(handler, commandCode);

                // A null result means no prefix matched in ExecuteHandlerCommand, and no message
                // is shown in that case.
                if (result != null)
                {
                    // A failed result still shows the handler's message, with a warning prefix, so
                    // the user always gets feedback when a result comes back.
                    AddBotResponse(result.Success ?
                        result.Message :
                        $"Advertencia: {result.Message}");

                    // Only a failure that carries an ErrorMessage is logged; a failure without one
                    // is shown to the user but not logged.
                    if (!result.Success && result.ErrorMessage != null)
                    {
                        LogError(new Exception(result.ErrorMessage), $"ExecuteCommand: {commandCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the handler call end here, so one failing command never escapes
                // into the button or router code that awaited it.
                LogError(ex, $"ExecuteCommandUsingHandler: {commandCode}");
                AddBotResponse($"Error ejecutando comando: {ex.Message}");
            }
        }

        private async Task<CommandResult> ExecuteHandlerCommand(IDisciplineHandler handler, string commandCode)
        {
            // Commands dispatched from here always get an empty parameter dictionary; this path
            // has no way to pass values to the handler.
            var parameters = new Dictionary<string, object>();

            // Every branch passes the same Revit UI application and external event pair, so the
            // handler can run model changes through the external event instead of from the window
            // thread.
            if (commandCode.StartsWith("CREATE_"))
                return await handler.ExecuteCreateCommandAsync(commandCode, parameters,
                    _uiApp, _externalEvent, _externalEventHandler);

            if (commandCode.StartsWith("DOC_"))
                return await handler.ExecuteDocumentCommandAsync(commandCode, parameters,
                    _uiApp, _externalEvent, _externalEventHandler);

            if (commandCode.StartsWith("ANALYZE_"))
                return await handler.ExecuteAnalyzeCommandAsync(commandCode, parameters,
                    _uiApp, _externalEvent, _externalEventHandler);

            if (commandCode.StartsWith("MODIFY_"))
                return await handler.ExecuteModifyCommandAsync(commandCode, parameters,
                    _uiApp, _externalEvent, _externalEventHandler);

            // TAG_, DIM_ and PLACE_ codes have no handler method of their own and all go through
            // the document command entry point, like DOC_.
            if (commandCode.StartsWith("TAG_"))
                return await handler.ExecuteDocumentCommandAsync(commandCode, parameters,
                    _uiApp, _externalEvent, _externalEventHandler);

            if (commandCode.StartsWith("DIM_"))
                return await handler.ExecuteDocumentCommandAsync(commandCode, parameters,
                    _uiApp, _externalEvent, _externalEventHandler);

            if (commandCode.StartsWith("PLACE_"))
                return await handler.ExecuteDocumentCommandAsync(commandCode, parameters,
                    _uiApp, _externalEvent, _externalEventHandler);

            // Reached only for codes that IsExecutableCommand would reject.
            return null;
        }

        /// <summary>
        /// The option codes listed here must match the cases in GetViewTypeName; a code missing
        /// there shows up as "Vista desconocida".
        /// </summary>
        private void HandleCreateLevels(bool skipUserMessage = false)
        {
            // When this is called from a path that already echoed the user's text, skipUserMessage
            // stops a second copy of the user bubble.
            if (!skipUserMessage)
            {
                DisplayUserMessage("Crear niveles");
            }

            AddBotResponseWithOptions(
                "CREAR VISTAS DE NIVEL\n\nQue tipo de vista deseas crear? ",
                new[]
                {
                    ("Plano en planta", "VIEW_FLOOR_PLAN"),
                    ("Techo reflejado", "VIEW_CEILING_PLAN"),
                    ("Plano estructural", "VIEW_STRUCTURAL_PLAN"),
                    ("Region de plano", "VIEW_AREA_PLAN"),
                    ("Plano de area", "VIEW_AREA")
                }
            );
        }

        private async Task HandleViewTypeSelection(string viewTypeCode, bool skipUserMessage = false)
        {
            // Resolves the display name first, so the echoed user bubble and the prompt below use
            // the same readable label.
            string viewTypeName = GetViewTypeName(viewTypeCode);

            if (!skipUserMessage)
            {
                DisplayUserMessage(viewTypeName);
            }

            // The level list comes from the model through GetExistingLevelsAsync; if it is empty
            // the flow stops here and nothing is stored in the command context.
            var levels = await GetExistingLevelsAsync();

            if (!levels.Any())
            {
                AddBotResponse("No se encontraron niveles en el proyecto.\n\nPrimero debes crear algunos niveles antes de generar vistas.");
                return;
            }

            // Each level name becomes an option coded "LEVEL_" plus the name, for example a level
            // named "Nivel 1" gives "LEVEL_Nivel 1". A fixed "CREATE_NEW_LEVEL" entry is appended
            // last.
            var levelOptions = levels.Select(level => (level, $"LEVEL_{level}"))
                               .Concat(new[] { ("Crear nuevo nivel", "CREATE_NEW_LEVEL") })
                               .ToArray();

            // Multi-select is switched on under the "LEVELS" key before the options are drawn, so
            // the Ctrl+click hint in the prompt already applies to the buttons that appear.
            _multiSelectionManager.EnableMultiSelectMode("LEVELS");

            AddBotResponseWithOptions(
                $"Selecciona los niveles para {viewTypeName}:\n\n" +
                $"Tip: Manten presionado Ctrl para seleccionar multiples niveles",
                levelOptions
            );

            // The chosen view type code is stored in the shared command context only after the
            // options have been shown. This is the one place in this method where the code
            // survives past the call.
            _currentCommandContext["ViewType"] = viewTypeCode;
        }

        private string GetViewTypeName(string viewTypeCode)
        {
            // Any code that is not one of the five listed gives "Vista desconocida" instead of
            // throwing.
            return viewTypeCode switch
            {
                "VIEW_FLOOR_PLAN" => "Plano en planta",
                "VIEW_CEILING_PLAN" => "Techo reflejado",
                "VIEW_STRUCTURAL_PLAN" => "Plano estructural",
                "VIEW_AREA_PLAN" => "Region de plano",
                "VIEW_AREA" => "Plano de area",
                _ => "Vista desconocida"
            };
        }

        private void DisplayMultipleFloorPlansResult(int successCount, int failCount)
        {
            // For example, 3 successes and 0 failures give "3 planos creados exitosamente", while
            // 3 and 1 give the two-line breakdown.
            if (failCount == 0)
            {
                AddBotResponse($"{successCount} planos creados exitosamente");
            }
            else
            {
                AddBotResponse($"Proceso completado:\n- Exitosos: {successCount}\n- Fallidos: {failCount}");
            }
        }

        // ========== DISCIPLINE AND CODE CONVERSION ==========

        private void SetDisciplineFromCommand(string commandCode)
        {
            // The checks run in order and the first match wins. CURTAIN is tested first, so
            // "CREATE_CURTAIN_PANEL" goes to architecture even though it also contains PANEL,
            // which would otherwise pick electrical. "CREATE_STRUCTURAL_COLUMN" goes to structure,
            // and a code that matches nothing falls back to architecture.
            if (commandCode.Contains("CURTAIN"))
                _currentDiscipline = "DISCIPLINE_ARCHITECTURE";
            else if (commandCode.Contains("STRUCTURAL") || commandCode.Contains("STRUCTURE") ||
                    commandCode.Contains("COLUMN") || commandCode.Contains("BEAM") ||
                    commandCode.Contains("FOUNDATION"))
                _currentDiscipline = "DISCIPLINE_STRUCTURE";
            else if (commandCode.Contains("ELECTRICAL") || commandCode.Contains("LIGHTING") ||
                    commandCode.Contains("SWITCH") || commandCode.Contains("PANEL"))
                _currentDiscipline = "DISCIPLINE_ELECTRICAL";
            else if (commandCode.Contains("PLUMBING") || commandCode.Contains("SANITAR"))
                _currentDiscipline = "DISCIPLINE_PLUMBING";
            else if (commandCode.Contains("MECHANICAL") || commandCode.Contains("HVAC") ||
                    commandCode.Contains("DIFFUSER"))
                _currentDiscipline = "DISCIPLINE_MECHANICAL";
            else
                _currentDiscipline = "DISCIPLINE_ARCHITECTURE";
        }
        
        /// <summary>
        /// Convierte texto a código de bundle probando los prefijos conocidos.
        /// NO usa IsMatch de AI
        /// </summary>
        private string ConvertToBundleCode(string text)
        {
            // Normalizar a mayúsculas sin tildes
            string upperText = text.ToUpperInvariant()
                .Replace("", "_")
                .Replace("Í", "I")
                .Replace("Á", "A")
                .Replace("É", "E")
                .Replace("Ó", "O")
                .Replace("Ú", "U");

            // Posibles formatos de código de bundle
            string[] possibleCodes = {
                "BUNDLE_" + upperText,
                "BUNDLE_ARCH_" + upperText,
                "BUNDLE_STRUCT_" + upperText,
                "BUNDLE_ELEC_" + upperText,
                upperText
            };

            // Buscar si alguno de los códigos existe en el bundle manager
            foreach (var code in possibleCodes)
            {
                // The candidates are tried in their listed order and the first one the bundle
                // manager knows is returned. The generic "BUNDLE_" form is tried first, the
                // discipline-specific prefixes after it, and the bare normalised text last.
                var bundle = TasksBundleManager.GetBundle(code);
                if (bundle != null)
                {
                    return code;
                }
            }

            // Null means no candidate exists as a bundle, so callers must handle null.
            return null;
        }

        #endregion
        /// <summary>
        /// Indica si una orden corresponde a algo que el motor sabe hacer
        /// (permite al DualRouter detectar acciones de Revit antes de pedírselo a la IA).
        /// </summary>
        internal static bool ConoceElMotor(string codigo) => VocabularioMotor.Conoce(codigo);

        /// <summary>
        /// Ejecuta una orden en lenguaje natural usando el motor existente
        /// (mismo camino que con los botones, sin inventar nada nuevo).
        /// </summary>
        internal async Task<(bool esAccion, bool ok, string mensaje)> EjecutarIntencionAsync(
            string texto, Dictionary<string, object> parametros = null)
        {
            // Text the vocabulary cannot resolve returns esAccion = false, which tells the caller
            // to treat it as normal chat rather than a Revit action.
            var codigo = VocabularioMotor.Resolver(texto);
            if (codigo == null) return (false, false, null);
            // Runs non-silently, unlike the phone command path, which passes silencioso: true.
            return await EjecutarCodigoAsync(codigo, parametros, yaConfirmado: false);
        }

        // ===================== SoffIA handlers =====================

        private void EnsureSoffIAInitialized()
        {
            // The flag is set before the work inside the try, so initialisation runs at most once
            // even if a step throws partway; a failed start is not retried on later calls.
            if (_soffIAInitialized) return;
            _soffIAInitialized = true;
            try
            {
                _soffIAHandler = MelmeBex.Commands.Chat.PushButton.SoffIAHandler;
                // The IP field is always overwritten with the detected address. The other fields
                // below are filled only when they are empty, so values the user typed survive.
                if (SoffIATxtIp != null) SoffIATxtIp.Text = SoffIABridgeServer.DetectPreferredIPv4();
                if (SoffIATxtUser != null && string.IsNullOrEmpty(SoffIATxtUser.Text))
                    SoffIATxtUser.Text = Environment.UserName ?? "Usuario";
                if (SoffIATxtAssistantName != null && string.IsNullOrEmpty(SoffIATxtAssistantName.Text))
                    SoffIATxtAssistantName.Text = "SoffIA";
                if (SoffIATxtPassword != null && string.IsNullOrEmpty(SoffIATxtPassword.Password))
                    SoffIATxtPassword.Password = GenerateReadablePassword(8);
                // The QR is built only after every field has a value, so the first payload already
                // carries the user, assistant name and password.
                RefreshSoffIAQr();

                // Conectar el reconocedor de voz → SoffIATranscriptor.
                EnchufarReconocedorDeVoz();
            }
            catch (Exception ex)
            {
                AppendSoffIALog("ERR init: " + ex.Message);
            }
        }

        private void TabSoffIAMobile_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued at Loaded priority so the work runs after the current load pass; the same
            // three steps are repeated in IsVisibleChanged and in the QR image's Loaded handler.
            Dispatcher.BeginInvoke(
                new Action(() => { EnsureSoffIAInitialized(); RefreshSoffIAQr(); AutoStartSoffIAServerIfNeeded(); }),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void TabSoffIAMobile_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change to visible does anything; hiding the tab leaves the server running.
            if ((bool)e.NewValue)
            {
                Dispatcher.BeginInvoke(
                    new Action(() => { EnsureSoffIAInitialized(); RefreshSoffIAQr(); AutoStartSoffIAServerIfNeeded(); }),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        private void SoffIATxtCredential_Changed(object sender, RoutedEventArgs e)
        {
            // Changes fired before initialisation has begun, such as while the window is still
            // loading, do not rebuild the QR.
            if (_soffIAInitialized) RefreshSoffIAQr();
        }

        private void SoffIAQrImage_Loaded(object sender, RoutedEventArgs e)
        {
            EnsureSoffIAInitialized();
            RefreshSoffIAQr();
            AutoStartSoffIAServerIfNeeded();
        }

        private void EnchufarReconocedorDeVoz()
        {
            // Hands the window's audio transcription method to SoffIATranscriptor, so voice audio
            // relayed by the server is transcribed by this window.
            SoffIATranscriptor.Reconocedor = TranscribeAudioAsync;
        }

        internal void DetenerSoffIA()
        {
            // A Dispose failure is logged and not rethrown, and the field is cleared either way,
            // so SoffIAEnMarcha then reports false and a later auto-start can build a new server.
            try { _soffIA?.Dispose(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.SoffIA.DetenerSoffIA", ex); }
            _soffIA = null;
        }

        internal bool SoffIAEnMarcha => _soffIA?.IsRunning ?? false;

        private void AutoStartSoffIAServerIfNeeded()
        {
            // Start the SoffIA server silently on first window open so the user can
            // pair from the PWA without an extra click. Skipped if already running or
            // if the password field is empty (race during init).
            try
            {
                // An auto-start request that comes in while a server is already running is dropped
                // here.
                if (_soffIA?.IsRunning ?? false) return;
                if (string.IsNullOrEmpty(SoffIATxtPassword?.Password)) return;
                // _soffIAHandler is set in EnsureSoffIAInitialized, so a call that comes before
                // initialisation also does nothing.
                if (_soffIAHandler == null) return;

                // The start is queued at Background priority, after pending UI work.
                // StartSoffIAServerSilent checks IsRunning again because two queued starts may
                // both have passed the check above.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { StartSoffIAServerSilent(); }
                    catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.SoffIA.AutoStartSoffIAServerIfNeeded", ex); }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.SoffIA.AutoStartSoffIAServerIfNeeded", ex); }
        }

        private void StartSoffIAServerSilent()
        {
            if (_soffIA?.IsRunning ?? false) return;
            try
            {
                // A port field that is missing, empty or not a number falls back to 5000; for
                // example "abc" gives 5000 and "5100" gives 5100.
                int port = int.TryParse(SoffIATxtPort?.Text, out int p) ? p : 5000;
                // The server allows chat, commands and voice, refuses saves, and requires
                // confirmation.
                var opts = new SoffIABridgeServer.ServerOptions
                {
                    Port = port,
                    Password = SoffIATxtPassword?.Password ?? "",
                    AllowChat = true,
                    AllowCommands = true,
                    AllowVoice = true,
                    AllowSave = false,
                    RequireConfirmation = true
                };
                _soffIA = new SoffIABridgeServer(_soffIAHandler, opts);
                // Every event and callback is attached before Start, so no request can come in
                // while a handler is still unset.
                _soffIA.Log += PostSoffIALog;
                _soffIA.ClientsChanged += ScheduleConnectionsRefresh;
                _soffIA.OnMobileChatRequest = HandleMobileChatAsync;
                _soffIA.OnEngineCommand = HandleEngineCommandFromMobile;
                _soffIA.OnEngineCommandList = VocabularioMotor.CatalogoJson;
                _soffIA.OnMobileCallStateChanged = HandleMobileCallStateChanged;
                _soffIA.OnApiKeyGet = HandleApiKeyGetFromMobile;
                _soffIA.OnApiKeySet = HandleApiKeySetFromMobile;
                _soffIA.OnApiKeyClear = HandleApiKeyClearFromMobile;
                _soffIA.Start();
                // The status pill is switched on only if the constructor and Start both returned
                // without throwing.
                UpdateSoffIAStatusUi(true);
            }
            catch (Exception ex)
            {
                AppendSoffIALog("AutoStart err: " + ex.Message);
            }
        }

        private void SoffIABtnDetectIp_Click(object sender, RoutedEventArgs e)
        {
            EnsureSoffIAInitialized();
            // Unlike initialisation, this always re-detects the IP and redraws the QR, replacing
            // any address the user typed.
            SoffIATxtIp.Text = SoffIABridgeServer.DetectPreferredIPv4();
            RefreshSoffIAQr();
        }

        private void SoffIABtnGenPwd_Click(object sender, RoutedEventArgs e)
        {
            EnsureSoffIAInitialized();
            // A new 8-character password replaces the old one. A server that is already running
            // keeps its own password, which RefreshSoffIAQr reads from the server's options.
            SoffIATxtPassword.Password = GenerateReadablePassword(8);
            RefreshSoffIAQr();
        }

        private void SoffIABtnRegenQr_Click(object sender, RoutedEventArgs e)
        {
            EnsureSoffIAInitialized();
            RefreshSoffIAQr();
        }

        private async Task<string> HandleMobileChatAsync(SoffIABridgeServer.MobileChatRequest req)
        {
            // A null text from the phone is treated as empty text.
            var text = req.Text ?? "";
            string reply = "";
            try
            {
                // The phone's text is echoed as a user bubble and processed on the UI thread. Any
                // reply goes through AddBotResponse, which broadcasts it back to the phone.
                await Dispatcher.InvokeAsync(async () =>
                {
                    // The phone decides whether the online AI is used: UseAi false skips it for
                    // this one request.
                    _skipAiThisCall = !req.UseAi;
                    await ProcessUserInput(text);
                });
                // The string returned to the server is only an acknowledgement; the assistant's
                // actual answer reaches the phone through the broadcast in AddBotResponse.
                reply = "received";
            }
            catch (Exception ex) { reply = "error: " + ex.Message; }
            return reply;
        }

        /// <summary>
        /// Orden explícita desde el móvil por comando (catálogo de VocabularioMotor),
        /// sin pasar por el de-dup de texto: los comandos son deliberados y se
        /// entregan por lote dentro de una misma Transacción.
        /// Devuelve {ok, command, name, message} o null si el código no existe.
        /// </summary>
        private async Task<Dictionary<string, object>> HandleEngineCommandFromMobile(string orden, Dictionary<string, object> args)
        {
            // El móvil manda el código directo ("LOAD_ARCH"), el nombre visible
            // ("Arquitectura") o el vocativo hablado ("oye ARQ"); se resuelven igual
            // que el texto por voz (las tildes no impiden casar nombre ni vocativo).
            string codigo = VocabularioMotor.Conoce(orden) ? orden : VocabularioMotor.Resolver(orden);
            // An order that is neither a known code nor resolvable text returns null, which the
            // method summary defines as "code does not exist".
            if (codigo == null) return null;

            Dictionary<string, object> parametros = null;
            // Null-valued arguments are dropped, and an empty or missing argument set gives null
            // parameters, not an empty dictionary.
            if (args != null && args.Count > 0)
            {
                parametros = new Dictionary<string, object>();
                foreach (var par in args) if (par.Value != null) parametros[par.Key] = par.Value;
            }

            (bool esAccion, bool ok, string mensaje) r = (false, false, "");
            // InvokeAsync with an async lambda returns an operation that wraps a Task. The first
            // await gets that Task and the second waits for the command to actually finish, so r
            // is filled in before it is read below.
            await await Dispatcher.InvokeAsync(async () =>
            {
                r = await EjecutarCodigoAsync(codigo, parametros, yaConfirmado: true);
            });

            // If the engine reports that the code was not an action, the phone gets null, the same
            // as an unknown code.
            if (!r.esAccion) return null;

            return new Dictionary<string, object>
            {
                ["ok"] = r.ok,
                ["command"] = codigo,
                ["name"] = VocabularioMotor.Nombrar(codigo),
                ["message"] = r.mensaje
            };
        }

        internal void NotifyMobileAssistantText(string text)
        {
            // With no running server, or with empty text, nothing is sent.
            if (_soffIA?.IsRunning != true || string.IsNullOrEmpty(text)) return;
            // The broadcast is started and not awaited, so a slow phone connection never delays
            // adding the bubble.
            _soffIA.BroadcastAssistantReplyAsync(text);
        }

        // Mobile call -> main UI indicator. The call itself is served by the mobile app
        // (native speech + VoiceCallService->SoffIAClient); this only mirrors its state.
        private void HandleMobileCallStateChanged(string deviceId, bool started)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The call counts as active only when it has started and has a device id.
                    // StartTime is cleared when the call ends, and the device id doubles as the
                    // displayed name.
                    var data = new Dictionary<string, object>
                    {
                        ["IsActive"] = started && !string.IsNullOrEmpty(deviceId),
                        ["DeviceId"] = deviceId ?? "",
                        ["StartTime"] = started ? (object)DateTime.Now : null,
                        ["DeviceName"] = deviceId ?? ""
                    };
                    HandleMobileCallState(started, deviceId);
                }));
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.SoffIA.HandleMobileCallStateChanged", ex); }
        }

        private static string MaskApiKeyForMobile(string apiKey)
        {
            // A null or empty key gives an empty string, which the status objects below use for
            // "nothing configured".
            if (string.IsNullOrEmpty(apiKey)) return "";
            // Keys of 11 characters or fewer are fully starred, because the 7 leading and 4
            // trailing characters would otherwise expose the whole key. A 20-character key shows
            // its first 7 characters, then "...", then its last 4.
            if (apiKey.Length <= 11) return new string('*', apiKey.Length);
            return apiKey.Substring(0, 7) + "..." + apiKey.Substring(apiKey.Length - 4);
        }

        private static string DetectProvider(string apiKey, string hint)
            => "gemini";

        private SoffIABridgeServer.ApiKeyStatus HandleApiKeyGetFromMobile()
        {
            try
            {
                var mgr = new MelmeBex.Helpers.Chat.SecureApiKeyManager();
                // Only the "gemini" slot is read. A read error and a missing key both give the
                // not-configured status below.
                var apiKey = mgr.GetApiKey("gemini");
                if (!string.IsNullOrEmpty(apiKey))
                    return new SoffIABridgeServer.ApiKeyStatus { Configured = true, Provider = "gemini", Masked = MaskApiKeyForMobile(apiKey) };
            }
            catch (Exception ex) { AppendSoffIALog("ApiKey get err: " + ex.Message); }
            return new SoffIABridgeServer.ApiKeyStatus { Configured = false, Provider = "", Masked = "" };
        }

        private SoffIABridgeServer.ApiKeyStatus HandleApiKeySetFromMobile(string providerHint, string apiKey)
        {
            // A null or whitespace-only key is turned into a clear request, so sending an empty
            // key from the phone removes the stored one.
            apiKey = apiKey?.Trim() ?? "";
            if (string.IsNullOrEmpty(apiKey))
                return HandleApiKeyClearFromMobile(providerHint);

            var provider = DetectProvider(apiKey, providerHint);

            try
            {
                var mgr = new MelmeBex.Helpers.Chat.SecureApiKeyManager();
                mgr.SetApiKey(provider, apiKey);

                // The cache is invalidated right after storing, so later reads through
                // ApiKeyConfig see the new key, not a cached value.
                ApiKeyConfig.InvalidateCache();

                AppendSoffIALog("API Key actualizada desde el móvil (proveedor: " + provider + ")");

                try
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            var wnd = this;
                            if (wnd != null)
                            {
                                var t = wnd.GetType();
                                // The router setup and AI activation are looked up by name through
                                // reflection. If either private method is missing, the
                                // null-conditional call skips it without error.
                                var initRouter = t.GetMethod("InitializeRouterWithApiKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                initRouter?.Invoke(wnd, new object[] { apiKey });

                                var activateAI = t.GetMethod("ActivateAI", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                activateAI?.Invoke(wnd, null);

                                // The confirmation bubble is added after both reflection calls
                                // return; if either throws, the catch below runs instead and no
                                // bubble is added.
                                AddSystemMessage("API Key configurada desde el móvil. IA activada.");
                            }
                        }
                        catch (Exception ex) { AppendSoffIALog("Router reinit err: " + ex.Message); }
                    }));
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.SoffIA.HandleApiKeySetFromMobile", ex); }

                return new SoffIABridgeServer.ApiKeyStatus { Configured = true, Provider = provider, Masked = MaskApiKeyForMobile(apiKey) };
            }
            catch (Exception ex)
            {
                AppendSoffIALog("ApiKey set err: " + ex.Message);
                // Storage failures are rethrown after the log call, so the server sees the failure
                // instead of a status.
                throw;
            }
        }

        private SoffIABridgeServer.ApiKeyStatus HandleApiKeyClearFromMobile(string providerHint)
        {
            try
            {
                var mgr = new MelmeBex.Helpers.Chat.SecureApiKeyManager();
                // Only the "gemini" slot is cleared, matching the provider that DetectProvider
                // always returns; providerHint is not used.
                mgr.RemoveApiKey("gemini");
                ApiKeyConfig.InvalidateCache();
                AppendSoffIALog("API Key eliminada desde el móvil");
                try { Dispatcher.BeginInvoke(new Action(() => AddSystemMessage("🗝️ API Key eliminada desde el móvil."))); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.SoffIA.HandleApiKeyClearFromMobile", ex); }
            }
            catch (Exception ex) { AppendSoffIALog("ApiKey clear err: " + ex.Message); }

            // The not-configured status is returned even when removal threw, because the error is
            // only logged.
            return new SoffIABridgeServer.ApiKeyStatus { Configured = false, Provider = "", Masked = "" };
        }

        private void RefreshSoffIAQr()
        {
            try
            {
                var running = _soffIA?.IsRunning ?? false;
                var ip = SoffIATxtIp?.Text ?? SoffIABridgeServer.DetectPreferredIPv4();
                // While a server is running, the port and password come from its live options, not
                // from the text fields. The QR therefore always matches what the server accepts,
                // even if the fields were edited after it started.
                int port = running ? _soffIA.Options.Port : (int.TryParse(SoffIATxtPort?.Text, out int p) ? p : 5000);
                var pwd = running ? _soffIA.Options.Password : (SoffIATxtPassword?.Password ?? "");
                var user = SoffIATxtUser?.Text ?? "";
                var asst = SoffIATxtAssistantName?.Text ?? "SoffIA";

                string huella = "";
                // If the certificate fingerprint cannot be read it stays empty; the payload is
                // then built with secure set to false and no fingerprint.
                try { huella = SoffIACertificate.Huella(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.SoffIA.RefreshSoffIAQr", ex); }

                // Single payload string; marked secure only when a certificate
                // fingerprint is available.
                var payload = SoffIAQrHelper.BuildPairingPayload(ip, port, pwd, user, asst, "SoffIA", huella, tls: huella.Length > 0);
                if (SoffIAQrImage != null)
                    SoffIAQrImage.Source = SoffIAQrHelper.Generate(payload, 8);
                // The same payload string drawn in the QR is shown as text, so it can be copied by
                // hand when scanning is not possible.
                if (SoffIATxtPairUrl != null)
                    SoffIATxtPairUrl.Text = payload;
            }
            catch (Exception ex)
            {
                AppendSoffIALog("QR err: " + ex.Message);
            }
        }

        private void UpdateSoffIAStatusUi(bool running)
        {
            if (SoffIAStatusPill != null)
                SoffIAStatusPill.SetResourceReference(Border.BackgroundProperty, running ? "BadgeGreenBg" : "BadgeGrayBg");
            if (SoffIAStatusText != null)
            {
                SoffIAStatusText.Text = running ? "ON" : "OFF";
                SoffIAStatusText.SetResourceReference(TextBlock.ForegroundProperty, running ? "BadgeGreenFg" : "BadgeGrayFg");
            }
            if (SoffIABtnStartStopIcon != null) SoffIABtnStartStopIcon.Text = running ? "\uE71A" : "\uE768";
            if (SoffIABtnStartStopText != null) SoffIABtnStartStopText.Text = running ? "Detener servidor" : "Iniciar servidor";
            UpdateConnectionsLabel();
        }

        private void UpdateConnectionsLabel()
        {
            if (SoffIATxtConnections == null) return;
            var n = _soffIA?.ConnectedCount ?? 0;
            // Singular and plural are chosen from the count: 1 gives "1 dispositivo conectado",
            // while 0 or 2 give "dispositivos conectados". With no server the count is 0.
            SoffIATxtConnections.Text = $"{n} dispositivo{(n == 1 ? "" : "s")} conectado{(n == 1 ? "" : "s")}";
        }

        private void AppendSoffIALog(string msg)
        {
            // Log messages are discarded.
        }

        private static string GenerateReadablePassword(int len = 8)
        {
            // No ambiguous chars (0/O/1/I) for easy typing on mobile
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var bytes = new byte[len];
            // A cryptographic random source is used, not System.Random, because the result is the
            // pairing password.
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            var chars = bytes.Select(b => alphabet[b % alphabet.Length]).ToArray();
            return new string(chars);
        }
        public void AddBotResponse(string message)
        {
            var responsePanel = CreateBotMessagePanel(message);
            MessagesPanel.Children.Add(responsePanel);
            MessagesScrollViewer.ScrollToEnd();
            AnimateEntry(responsePanel);
            // While history is being replayed the bubble is drawn but not appended, so old entries
            // are not written to the store a second time.
            if (!_replayingHistory) ChatMemoryStore.Append("bot", message);
            // Broadcast errors are logged and not rethrown, so a phone problem never stops the
            // bubble from showing on the desktop.
            try { NotifyMobileAssistantText(message); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "ChatWindow.UI.AddBotResponse", ex); }
        }

        /// <summary>
        /// Empieza una burbuja de asistente vacía y devuelve su TextBox interno
        /// para que el streaming del agente pueda añadir tokens conforme llegan.
        /// El consumidor llamará AppendStreamingText por cada delta y al final no
        /// añade nada más — la burbuja queda completa.
        /// </summary>
        public (StackPanel panel, TextBox target) BeginStreamingBotResponse()
        {
            // The bubble starts empty and is not written to ChatMemoryStore or sent to phones,
            // unlike AddBotResponse; streamed text reaches neither unless the caller sends it
            // separately.
            var panel = CreateBotMessagePanel(string.Empty);
            // BurbujasChat.Texto returns the TextBox inside the new panel, and this is the target
            // that AppendStreamingText will extend.
            var target = BurbujasChat.Texto(panel);
            MessagesPanel.Children.Add(panel);
            MessagesScrollViewer.ScrollToEnd();
            AnimateEntry(panel);

            return (panel, target);
        }

        public void AppendStreamingText(TextBox target, string delta)
        {
            // A null target or an empty delta is ignored, so the final empty chunks of a stream
            // are harmless.
            if (target == null || string.IsNullOrEmpty(delta)) return;
            // Each delta is added to the end of the text in arrival order, and the view scrolls
            // after every chunk to keep the newest text visible.
            target.Text += delta;
            MessagesScrollViewer.ScrollToEnd();
        }

        /// <summary>Borra del chat la burbuja indicada.</summary>
        public void RemoveMessagePanel(StackPanel panel)
        {
            // Only the on-screen panel is removed; any entry already written to ChatMemoryStore
            // stays there.
            if (panel != null) MessagesPanel.Children.Remove(panel);
        }

        public void DisplayUserMessage(string message)
        {
            var userPanel = CreateUserMessagePanel(message);
            MessagesPanel.Children.Add(userPanel);
            MessagesScrollViewer.ScrollToEnd();
            AnimateEntry(userPanel);
            // As in AddBotResponse, the message is not stored during history replay. User text is
            // never broadcast to phones.
            if (!_replayingHistory) ChatMemoryStore.Append("user", message);
        }

        // Rehidrata una entrada del JSONL en el panel SIN escribirla al store (la
        // reproducción no debe re-añadir al archivo).
        private void RenderHistoryEntry(string role, string message)
        {
            // Any role other than "user" is drawn as a bot bubble. Replayed entries skip the entry
            // animation, scrolling, storing and phone broadcast that live messages get.
            if (role == "user") MessagesPanel.Children.Add(CreateUserMessagePanel(message));
            else MessagesPanel.Children.Add(CreateBotMessagePanel(message));
        }
    }
}
