/*
 * Runs speech recognition in a hidden WPF window that hosts a WebView2 page, bridging C# calls
 * into page script and page messages back into C#. InitializeAsync builds the window and control
 * on the dispatcher thread, loads an inline page and completes a shared init task when the page
 * posts its ready message or an 8-second wait runs out. RecognizeOnceAsync queues a pending task,
 * calls the page's start function and waits, while OnWebMessageReceived parses each posted
 * message, completes the oldest queued task still waiting and raises the matching event. All window and WebView2
 * access goes through the stored dispatcher, and Dispose tears both down there.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Diagnostics2;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace MelmeBex.Services.Chat
{

    public sealed class WebSpeechVoiceService : IDisposable
    {
        /// <summary>
        /// Off-screen host whose native handle the WebView2 control needs; created and closed only
        /// on the dispatcher thread.
        /// </summary>
        private Window _hostWindow;
        private WebView2 _webView;
        /// <summary>
        /// Shared initialization result. It is completed by the setup error path, by the timeout,
        /// or by the page's ready message, whichever comes first. Once created it is never cleared,
        /// so every later caller receives the first attempt's outcome.
        /// </summary>
        private TaskCompletionSource<bool> _initTcs;
        private bool _isInitialized;
        private bool _disposed;

        /// <summary>
        /// Thread that owns the window and control; every touch of _webView or _hostWindow is
        /// marshalled through it.
        /// </summary>
        private Dispatcher _dispatcher;

        /// <summary>
        /// Set only after the page reported ready with supported true within the wait.
        /// </summary>
        public bool IsInitialized => _isInitialized;

        public bool IsMuted { get; set; }

        /// <summary>
        /// Raised from the message handler with the recognized transcript, whether or not a
        /// RecognizeOnceAsync call was waiting for it.
        /// </summary>
        public event EventHandler<string> SpeechRecognized;
        /// <summary>
        /// Raised with the page's error text; a pending RecognizeOnceAsync call receives null
        /// instead of this text.
        /// </summary>
        public event EventHandler<string> SpeechError;

        /// <summary>Mensaje técnico del último fallo de inicialización (para diagnóstico).</summary>
        public string LastError { get; private set; }

        public WebSpeechVoiceService(Dispatcher dispatcher = null)
        {
            // Falls back from the given dispatcher to the application's, then to the calling
            // thread's own dispatcher.
            _dispatcher = dispatcher
                ?? Application.Current?.Dispatcher
                ?? Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// Waiting recognitions in call order. Each recognized, error or nomatch message completes
        /// the oldest entry still waiting, dropping those already cancelled or failed, so two
        /// overlapping calls are answered first-in, first-out.
        /// </summary>
        private readonly ConcurrentQueue<TaskCompletionSource<string>> _pendingRecognitions
            = new ConcurrentQueue<TaskCompletionSource<string>>();
        /// <summary>
        /// Guards only the check-and-create of _initTcs, so exactly one caller runs the setup.
        /// </summary>
        private readonly object _initLock = new object();


        /// <summary>
        /// Inicializa el host WebView2 y espera a que el motor de voz esté listo.
        /// Patrón para control en Window secundaria invisible:
        ///   1. Window con Width/Height pequeños, posicionada fuera del área visible
        ///   2. WebView2 ocupa toda la ventana
        ///   3. Window.Show() → HwndSource ya creado
        ///   4. EnsureCoreWebView2Async() con un environment propio
        ///   5. PermissionRequested: otorga microphone automáticamente
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            // Fast path once a previous initialization succeeded.
            if (_isInitialized) return true;

            TaskCompletionSource<bool> tcs;
            bool isOwner;
            lock (_initLock)
            {
                // The first caller becomes owner and performs setup; later callers share its task
                // and its result.
                if (_initTcs != null) { tcs = _initTcs; isOwner = false; }
                else { _initTcs = tcs = new TaskCompletionSource<bool>(); isOwner = true; }
            }
            if (!isOwner)
            {
                // Otro hilo ya iniciando — esperar
                return await tcs.Task.ConfigureAwait(false);
            }

            // Completing the shared task here also releases any callers already waiting on it.
            if (_dispatcher == null)
            {
                LastError = "Dispatcher no disponible";
                tcs.TrySetResult(false);
                return false;
            }

            try
            {
                // Awaiting this dispatcher operation returns once the lambda first yields, not
                // when the page is loaded; the timed wait below covers the remaining setup and the
                // ready message.
                await _dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        if (Application.Current == null)
                        {
                            // Creating an Application makes Application.Current non-null for the
                            // window code that follows; if construction throws, the error is
                            // logged and setup continues.
                            try { new Application(); } catch (Exception appEx) 
                            { 
                                global::Diagnostics2.ErrorLogger.LogException("Chat", "WebSpeechVoiceService.InitializeAsync", appEx); 
                            }
                        }

                        // 1) Ventana host — fuera de pantalla
                        _hostWindow = new Window
                        {
                            Width          = 1,
                            Height         = 1,
                            Left           = -32000,
                            Top            = -32000,
                            ShowInTaskbar  = false,
                            WindowStyle    = WindowStyle.None,
                            AllowsTransparency = true,
                            Background     = System.Windows.Media.Brushes.Transparent,
                            Topmost        = false,
                            Title          = "WebSpeechHost"
                        };

                        // 2) WebView2 ocupa toda la ventana
                        _webView = new WebView2();
                        // The control fills the window as its only content.
                        _hostWindow.Content = _webView;

                        // 3) Mostrar PRIMERO → HwndSource listo para WebView2
                        _hostWindow.Show();

                        // 4) UserDataFolder escribible (Revit.exe puede ignorar políticas del Edge del usuario)
                        var userDataFolder = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "EVVILIN", "WebSpeechWebView2");
                        // CreateDirectory does nothing if the folder already exists, so repeated
                        // initializations reuse the same profile.
                        Directory.CreateDirectory(userDataFolder);
                        // A null browser folder selects the installed WebView2 Runtime, and null
                        // options keep the defaults.
                        var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);

                        // 5) WebView2 control → CoreWebView2 con el environment custom
                        await _webView.EnsureCoreWebView2Async(env);

                        // 6) PermissionRequested → microphone auto-allow

                        _webView.CoreWebView2.PermissionRequested += (s, e) =>
                        {
                            // Only microphone requests are granted; other permission kinds keep
                            // their default state.
                            if (e.PermissionKind == CoreWebView2PermissionKind.Microphone)
                                e.State = CoreWebView2PermissionState.Allow;
                        };

                        // 7) Handler de mensajes ANTES de navegar (evita perder "ready")
                        _webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;

                        // 8) Navegar a la página que instancia la API del motor de voz
                        _webView.CoreWebView2.NavigateToString(BuildHtml());
                    }
                    catch (Exception initEx)
                    {
                        // Stored for diagnostics and the shared task is failed at once, so callers
                        // do not sit out the full timeout.
                        LastError = $"{initEx.GetType().Name}: {initEx.Message}";
                        global::Diagnostics2.ErrorLogger.LogException("Chat", "WebSpeechVoiceService.InitializeAsync",
                            $"[WebSpeech] Init error: {LastError}\n{initEx}", initEx);
                        tcs.TrySetResult(false);
                    }
                });

                // Esperar "ready" del JS (máx 8 s — TTS init en Windows puede tardar)
                var winner = await Task.WhenAny(tcs.Task, Task.Delay(8000)).ConfigureAwait(false);
                // If the shared task won, its value becomes the state, so a page that reports
                // supported false still yields false.
                if (object.ReferenceEquals(winner, tcs.Task))
                    _isInitialized = tcs.Task.Result;
                else
                    tcs.TrySetResult(false);

                return _isInitialized;
            }
            catch (Exception ex)
            {
                // Exceptions from scheduling the dispatcher work or from the wait end here, and
                // the shared task is failed for any other waiters.
                LastError = $"{ex.GetType().Name}: {ex.Message}";
                global::Diagnostics2.ErrorLogger.LogException("Chat", "WebSpeechVoiceService.InitializeAsync",
                    $"[WebSpeech] InitializeAsync exception: {LastError}\n{ex}", ex);
                tcs.TrySetResult(false);
                return false;
            }
        }


        /// <summary>
        /// Lanza reconocimiento de voz y espera el resultado o la cancelación.
        /// Internamente usa la Web Speech API del WebView2 a través del puente JS.
        /// </summary>
        public async Task<string> RecognizeOnceAsync(CancellationToken ct = default)
        {
            // Initializes lazily on first use and returns null when setup fails.
            if (!_isInitialized && !await InitializeAsync().ConfigureAwait(false))
                return null;

            var tcs = new TaskCompletionSource<string>();
            // Enqueued before the script starts, so a fast result message always finds its waiting
            // task.
            _pendingRecognitions.Enqueue(tcs);

            await _dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // Serializing the language produces a quoted, escaped JavaScript string
                    // literal, for example "es-ES" becomes the literal with its quotes, so the tag
                    // cannot break the script.
                    _webView.ExecuteScriptAsync($"window.startRecognition({System.Text.Json.JsonSerializer.Serialize(_language)});");
                }
                catch (Exception ex) 
                { 
                    global::Diagnostics2.ErrorLogger.LogException("Chat", "WebSpeechVoiceService.RecognizeOnceAsync", 
                        $"[WebSpeech] startRecognition error: {ex.Message}", ex); 
                    // A start failure on this side completes this call with null right away.
                    tcs.TrySetResult(null); 
                }
            });

            // If the token is already cancelled, the callback runs immediately. It cancels the
            // wait first, then asks the page to stop listening on the dispatcher thread.
            var reg = ct.Register(() =>
            {
                tcs.TrySetCanceled();
                _dispatcher.InvokeAsync(() =>
                {
                    try { _webView.ExecuteScriptAsync("window.stopRecognition();"); }
                    catch (Exception ex) { global::Diagnostics2.ErrorLogger.LogException("Chat", "WebSpeechVoiceService.RecognizeOnceAsync", ex); }
                });
            });

            try
            {
                // Resolves to the transcript on recognized, or null on error or nomatch.
                return await tcs.Task.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return null; }
            finally { reg.Dispose(); }
        }

        /// <summary>Idioma BCP-47 (ej. "es-ES", "en-US", "fr-FR"). JS recibe exactamente el valor.</summary>
        public void SetLanguage(string langTag) => _language = langTag ?? "es-ES";

        /// <summary>
        /// Default tag; SetLanguage with null also restores it. Read at each start call, so a
        /// change applies to the next recognition.
        /// </summary>
        private string _language = "es-ES";

        /// <summary>
        /// Handles every message the page posts. Only objects with a string type of ready,
        /// recognized, error or nomatch have an effect; any other type is ignored. Parse failures
        /// are caught and logged.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // postMessage(JSON.stringify(obj)) → WebMessageAsJson = "\"{\\\"type\\\":\\\"ready\\\"}\""
                // (doble-encoded: el JSON completo está escapado dentro de un string JSON)
                // postMessage(str)  → WebMessageAsJson = "\"texto\""  (ya es string)
                // postMessage(num)  → WebMessageAsJson = "42"           (número crudo)
                // Parseamos primero el exterior, luego intentamos desescapar si contiene JSON
                var eventJson = e.WebMessageAsJson;
                // Outer parse; a message string that is not itself JSON makes the inner parse
                // throw, which the catch below logs.
                using var outerDoc = System.Text.Json.JsonDocument.Parse(eventJson);
                using var doc = outerDoc.RootElement.ValueKind == System.Text.Json.JsonValueKind.String
                    ? System.Text.Json.JsonDocument.Parse(outerDoc.RootElement.GetString() ?? "{}")
                    : System.Text.Json.JsonDocument.Parse(eventJson);

                var root = doc.RootElement;
                // Bare strings, numbers and arrays are ignored.
                if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return;
                if (!root.TryGetProperty("type", out var typeProp)) return;

                var type = typeProp.GetString();
                switch (type)
                {
                    case "ready":
                        // Ready with supported true completes initialization successfully; a
                        // missing or false flag completes it with false.
                        if (root.TryGetProperty("supported", out var s) && s.GetBoolean())
                            _initTcs?.TrySetResult(true);
                        else
                            _initTcs?.TrySetResult(false);
                        break;
                    case "recognized":
                        if (root.TryGetProperty("text", out var t))
                        {
                            var text = t.GetString();
                            // The recognized text goes both to the oldest call still waiting and
                            // to the event; entries of cancelled or failed calls are dropped.
                            while (_pendingRecognitions.TryDequeue(out var tcs) && !tcs.TrySetResult(text)) { }
                            SpeechRecognized?.Invoke(this, text);
                        }
                        break;
                    case "error":
                        if (root.TryGetProperty("error", out var err))
                        {
                            var error = err.GetString();
                            // The oldest call still waiting gets null while the error text goes
                            // only to the event.
                            while (_pendingRecognitions.TryDequeue(out var tcs) && !tcs.TrySetResult(null)) { }
                            SpeechError?.Invoke(this, error);
                        }
                        break;
                    case "nomatch":
                        // No match completes the oldest call still waiting with null and raises
                        // no event.
                        while (_pendingRecognitions.TryDequeue(out var tcs2) && !tcs2.TrySetResult(null)) { }
                        break;
                }
            }
            catch (Exception ex) 
            { 
                global::Diagnostics2.ErrorLogger.LogException("Chat", "WebSpeechVoiceService.OnWebMessageReceived", 
                    $"[WebSpeech] OnWebMessage error: {ex.Message}", ex); 
            }
        }

        // ── INTERNO: raíz HTML ─────────────────────────────────────────

        private static string BuildHtml()
        {
            // The page builds one recognizer on first start and reuses it, updating its language
            // each time. It returns a single final result with one alternative and reports
            // results, errors and no-match as JSON messages. Supported requires both speech
            // recognition and speech synthesis, and ready is posted once when the script runs.
            return @"<!DOCTYPE html>
<html><head><meta charset='utf-8'><title>WebSpeech</title></head>
<body>
<script>
(function(){
  var SR = window.SpeechRecognition || window.webkitSpeechRecognition;
  var supported = !!SR && !!window.speechSynthesis;
  var rec = null;
  var lastFinal = null;

  function post(o){ try { window.chrome.webview.postMessage(JSON.stringify(o)); } catch(e){} }

  function ensureRec(lang){
    if (!SR) return null;
    if (!rec) {
      rec = new SR();
      rec.continuous = false;
      rec.interimResults = false;
      rec.maxAlternatives = 1;
      rec.onresult = function(ev){
        try {
          var t = ev.results[0][0].transcript;
          lastFinal = t;
          post({type:'recognized', text:t});
        } catch(e){ post({type:'error', error:String(e)}); }
      };
      rec.onerror = function(ev){ post({type:'error', error: ev.error || 'unknown'}); };
      rec.onnomatch = function(){ post({type:'nomatch'}); };
      rec.onend = function(){ };
    }
    rec.lang = lang || 'es-ES';
    return rec;
  }

  window.startRecognition = function(lang){
    try { var r = ensureRec(lang); if (r) r.start(); }
    catch(e){ post({type:'error', error:String(e)}); }
  };
  window.stopRecognition = function(){ try { if (rec) rec.stop(); } catch(e){} };

  function getBestSpanishVoice(){
    var voices = window.speechSynthesis.getVoices();
    var premium = voices.find(function(v){
      return v.lang && v.lang.toLowerCase().indexOf('es') === 0 &&
             (v.name.indexOf('Neural') >= 0 || v.name.indexOf('Google') >= 0 ||
              v.name.indexOf('Sabina') >= 0 || v.name.indexOf('Helena') >= 0 ||
              v.name.indexOf('Elvira') >= 0 || v.name.indexOf('Conchita') >= 0);
    });
    if (premium) return premium;
    return voices.find(function(v){ return v.lang && v.lang.toLowerCase().indexOf('es') === 0; });
  }

  window.speakStyled = function(text, lang, rate, pitch){
    try {
      window.speechSynthesis.cancel();
      var u = new SpeechSynthesisUtterance(text);
      u.lang   = lang  || 'es-ES';
      u.rate   = rate  || 1.0;
      u.pitch  = pitch || 1.0;
      u.volume = 1.0;
      var v = getBestSpanishVoice();
      if (v) u.voice = v;
      u.onend   = function(){ post({type:'tts_done'}); };
      u.onerror = function(e){ post({type:'tts_error', error:String(e.error)}); };
      window.speechSynthesis.speak(u);
    } catch(e){ post({type:'error', error:String(e)}); }
  };

  window.speak = function(text, lang){
    window.speakStyled(text, lang, 1.0, 1.0);
  };
  window.stopSpeaking = function(){ try { window.speechSynthesis.cancel(); } catch(e){} };

  if (window.speechSynthesis && window.speechSynthesis.onvoiceschanged !== undefined) {
    window.speechSynthesis.onvoiceschanged = function(){ };
    try { window.speechSynthesis.getVoices(); } catch(e){}
  }

  post({type:'ready', supported: supported});
})();
</script>
</body></html>";
        }

        // ── DISPOSE ───────────────────────────────────────────────────

        public void Dispose()
        {
            // Later calls do nothing; the flag is set before cleanup is scheduled.
            if (_disposed) return;
            _disposed = true;
            try
            {
                // InvokeAsync does not wait, so Dispose returns before the control and window are
                // actually released.
                _dispatcher?.InvokeAsync(() =>
                {
                    // Orden: primero webview, luego host window
                    try { _webView?.Dispose(); } catch (Exception ex) { ErrorLogger.LogException("Chat", "WebSpeechVoiceService.Dispose", ex); }
                    // The window is closed after the control it hosts has been disposed.
                    try { _hostWindow?.Close(); } catch (Exception ex2) { ErrorLogger.LogException("Chat", "WebSpeechVoiceService.Dispose", ex2); }
                });
            }
            catch (Exception ex) { ErrorLogger.LogException("Chat", "WebSpeechVoiceService.Dispose", ex); }
        }
    }
}
