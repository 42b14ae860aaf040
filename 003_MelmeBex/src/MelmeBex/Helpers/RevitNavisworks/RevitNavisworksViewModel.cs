/*
 * Keeps one Revit document connected to the review application through a bridge host, and holds
 * the state the sync window binds to. Document change and save events, bridge callbacks and
 * commands all lead to a debounced export. The export runs the export service on the Revit API
 * queue, then tells the other side where the new file is. Selections travel both ways: Idling
 * pushes Revit's selection out, and incoming id lists are applied through the same queue, with two
 * id sets stopping the echo. Clash results come from a local run or from a file the other side
 * names, and both rebuild ClashItems and the per-test summaries used by the report. Work from
 * other threads reaches the UI only through EnUi, which drops everything once Dispose has run.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Annotations;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evvilin.Bridge;
using MelmeBex.Models.RevitNavisworks;
using MelmeBex.Services.RevitETABS;
using MelmeBex.Services.RevitNavisworks;
using ContractDocuments;
using Microsoft.Win32;
using ReportService = MelmeBex.Services.RevitNavisworks.ReportService;

namespace MelmeBex.Helpers.RevitNavisworks
{
    /// <summary>
    /// Estado de la sincronización Revit→Navisworks.
    ///
    /// Exportar, seleccionar elementos que llegan de Navisworks, crear vistas
    /// y buscar choques pasan por la cola de la API de Revit y esperan turno.
    /// Las lecturas pasivas — estado del puente, el viaje que manda
    /// Navisworks — no la piden porque el puente no usa la API.
    /// </summary>
    public sealed partial class RevitNavisworksViewModel : ObservableObject, IDisposable
    {
        /// <summary>Lo que la suite escribe para que Navisworks la lea.</summary>
        private static readonly string[] ExtensionesCoordinacion = { ".nwc", ".nwd", ".nwf", ".ifc", ".fbx" };
        /// <summary>
        /// Upper bound for EventLog. New entries go in at index 0, so the oldest fall off the end
        /// once there are more than 300.
        /// </summary>
        private const int MaxEventos = 300;

        // ------------------------------------------------------------------
        // Estado
        // ------------------------------------------------------------------
        public ObservableCollection<SyncEvent> EventLog { get; } = new();
        /// <summary>
        /// Replaced as a whole by a local clash run or by an import, never merged, so it always
        /// shows one result set.
        /// </summary>
        public ObservableCollection<ClashItem> ClashItems { get; } = new();
        /// <summary>
        /// Per-test summaries handed to the report. They are rebuilt together with ClashItems: one
        /// entry after a local run, one per distinct test name after an import.
        /// </summary>
        private readonly System.Collections.Generic.List<ClashResult> _pruebas = new();
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        private readonly System.Windows.Threading.Dispatcher _ui;
        /// <summary>
        /// Every call that touches the Revit API goes through this queue, including those started
        /// from bridge threads. It is disposed last in Dispose.
        /// </summary>
        private readonly RevitApiCola _cola;
        /// <summary>
        /// Polls the bridge's live state every two seconds at Background priority on the UI
        /// dispatcher.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _sonda;
        /// <summary>
        /// Stays null if the bridge could not be acquired, and is set back to null in Dispose.
        /// Senders check it and fall back to BridgeChannel.Send.
        /// </summary>
        private BridgeHost? _agent;
        /// <summary>
        /// The pending debounce timer. It is replaced on each request, so only the last request of
        /// a burst fires.
        /// </summary>
        private System.Threading.Timer? _pausa;

        /// <summary>
        /// Null before the first probe, so the first result, alive or not, always counts as a
        /// change and is logged.
        /// </summary>
        private bool? _navisVisto;
        /// <summary>
        /// Marks an export in progress. A request that arrives meanwhile only sets
        /// _pendienteTrasExportar instead of starting a second export.
        /// </summary>
        private bool _exportando;
        private bool _pendienteTrasExportar;
        /// <summary>
        /// True while CargarAjustes assigns properties. The change handlers see it and neither save
        /// the settings back nor start a live-sync export.
        /// </summary>
        private bool _cargando;
        private bool _disposed;

        /// <summary>
        /// La última selección que <em>enviamos</em>, para no transmitir lo
        /// mismo mil veces. Importa: avisar de "cambió la selección en Revit"
        /// hace que Navis seleccione, y eso dispara su evento otra vez, que
        /// corre otro viaje y avisa otra vez. Sin este corte es un bucle.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _relojSeleccion = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Updated even when nothing is sent. Selecting {1,2} sends it; clearing it sets this to
        /// the empty set without sending; selecting {1,2} again differs from the empty set and is
        /// sent once more.
        /// </summary>
        private System.Collections.Generic.HashSet<long> _ultimaSeleccion = new();
        /// <summary>
        /// Ids most recently applied in Revit from outside. OnIdling does not send a selection
        /// equal to this set. Nothing clears it; only the next incoming selection replaces it.
        /// </summary>
        private System.Collections.Generic.HashSet<long> _recibidaDeNavis = new();

        /// <summary>Ventana dueña — para que los diálogos vayan modales a ella.</summary>
        public System.Windows.Window? Ventana { get; set; }

        // ------------------------------------------------------------------
        // Propiedades
        // ------------------------------------------------------------------
        [ObservableProperty] private bool _isSyncing;
        [ObservableProperty] private string _nwcOutputPath = string.Empty;
        [ObservableProperty] private double _syncProgress;
        [ObservableProperty] private int _watchedFileCount;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(PuntoNavis))] private bool _isNavisAlive;
        [ObservableProperty] private string _navisStatusText = Localization.Lang.Get("NAV_NavisCerrado");
        [ObservableProperty] private bool _isLiveSyncOn;
        [ObservableProperty] private bool _seleccionCompartida = true;
        /// <summary>
        /// Debounce delay in milliseconds. It is clamped to 500–10000 each time it is used and when
        /// it is saved.
        /// </summary>
        [ObservableProperty] private int _debounceMs = 1200;
        [ObservableProperty] private bool _exportOnSave = true;
        [ObservableProperty] private bool _includeLinkedModels;
        [ObservableProperty] private bool _convertElementIds = true;
        [ObservableProperty] private bool _hasClashResults;
        [ObservableProperty] private int _totalClashes;
        [ObservableProperty] private string _ultimaExportacion = "—";
        [ObservableProperty] private string _tamanoUltimo = "—";
        [ObservableProperty] private ClashItem? _choqueSeleccionado;

        /// <summary>
        /// Clave del punto del semáforo. El rojo por defecto cubre los
        /// decadentes: vacío, el agente sin entrar, o el puente caído
        /// después de haber estado vivo.
        /// </summary>
        public string PuntoNavis =>
            IsSyncing ? "trabajando" :
            IsNavisAlive ? "ok" : string.Empty;

        // ------------------------------------------------------------------
        // Ciclo de vida
        // ------------------------------------------------------------------
        public RevitNavisworksViewModel(UIApplication uiApp, Document doc)
        {
            // The dispatcher of the creating thread is taken as the UI thread. Every later EnUi
            // call marshals to it.
            _uiApp = uiApp;
            _doc = doc;
            _ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            _cola = new RevitApiCola();

            // Settings load before the events and the bridge are wired. This way, IniciarPuente
            // already passes the saved live-sync flag, and loading cannot trigger an export.
            CargarAjustes();

            DocumentEvents.DocumentoCambiado += OnDocumentChanged;
            DocumentEvents.DocumentoGuardado += OnDocumentSaved;
            // En Idling se comprueba la selección compartida hacia Navisworks.
            DocumentEvents.Inactivo += OnIdling;

            IniciarPuente();

            _sonda = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background, _ui)
            { Interval = TimeSpan.FromSeconds(2) };
            _sonda.Tick += (_, _) => RevisarNavisworks();
            _sonda.Start();
            // One immediate probe, so the status is correct before the first two-second tick.
            RevisarNavisworks();
        }

        // ------------------------------------------------------------------
        // Ajustes
        // ------------------------------------------------------------------
        private void CargarAjustes()
        {
            _cargando = true;
            NavisAjustes a;
            try
            {
                // A missing file, unreadable JSON or a null result all fall back to default
                // settings.
                a = File.Exists(Config.ConfigFilePath)
                    ? JsonSerializer.Deserialize<NavisAjustes>(File.ReadAllText(Config.ConfigFilePath)) ?? new NavisAjustes()
                    : new NavisAjustes();
            }
            catch
            {
                a = new NavisAjustes();
            }

            // A saved folder is kept only if it still exists. Otherwise the default folder under
            // the bridge root is used and created.
            NwcOutputPath = !string.IsNullOrWhiteSpace(a.Carpeta) && Directory.Exists(a.Carpeta)
                ? a.Carpeta
                : CarpetaPorDefecto();
            DebounceMs = a.DebounceMs;
            ExportOnSave = a.ExportarAlGuardar;
            IncludeLinkedModels = a.IncluirVinculos;
            ConvertElementIds = a.ConvertirIds;
            SeleccionCompartida = a.SeleccionCompartida;
            IsLiveSyncOn = a.TiempoReal;

            // No settings are saved during this load, because _cargando stays true until the next
            // line.
            WatchedFileCount = ContarArchivos(NwcOutputPath);
            _cargando = false;
        }

        private void GuardarAjustes()
        {
            // Stops the writes caused by every property assignment in CargarAjustes.
            if (_cargando)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(Config.AppDataFolder);
                // The delay is clamped before writing. A value of 200 is stored as 500, and 20000
                // as 10000.
                File.WriteAllText(Config.ConfigFilePath, JsonSerializer.Serialize(new NavisAjustes
                {
                    Carpeta = NwcOutputPath,
                    DebounceMs = Math.Max(500, Math.Min(10000, DebounceMs)),
                    ExportarAlGuardar = ExportOnSave,
                    IncluirVinculos = IncludeLinkedModels,
                    ConvertirIds = ConvertElementIds,
                    SeleccionCompartida = SeleccionCompartida,
                    TiempoReal = IsLiveSyncOn
                }, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                // Save failures are only logged. The in-memory settings stay as they are.
                RevitNavisworksLogger.Error("GuardarAjustes", ex);
            }
        }

        // ------------------------------------------------------------------
        // Cambios de propiedades
        // ------------------------------------------------------------------
        partial void OnNwcOutputPathChanged(string value) => GuardarAjustes();

        partial void OnIsSyncingChanged(bool value) => OnPropertyChanged(nameof(PuntoNavis));

        partial void OnIsLiveSyncOnChanged(bool value)
        {
            // Unlike the other handlers, this one also has side effects. The check keeps loading
            // from telling the bridge, logging or starting an export.
            if (_cargando)
            {
                return;
            }
            GuardarAjustes();
            _agent?.SetLiveSyncFor(BridgeApp.Navisworks, value);
            AddEvent(Localization.Lang.Get(value ? "NAV_LiveOn" : "NAV_LiveOff"));
            if (value)
            {
                // Turning live sync on starts an export right away, so the other side gets the
                // current model without waiting for an edit.
                SolicitarExportacion();
            }
        }

        partial void OnSeleccionCompartidaChanged(bool value) => GuardarAjustes();

        partial void OnDebounceMsChanged(int value) => GuardarAjustes();

        partial void OnExportOnSaveChanged(bool value) => GuardarAjustes();

        partial void OnIncludeLinkedModelsChanged(bool value) => GuardarAjustes();

        partial void OnConvertElementIdsChanged(bool value) => GuardarAjustes();

        [RelayCommand]
        private void BrowseOutputFolder()
        {
            // The dialog starts in the current folder. Assigning the new path saves it through
            // OnNwcOutputPathChanged.
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = Localization.Lang.Get("NAV_ElegirCarpeta"),
                SelectedPath = NwcOutputPath
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            NwcOutputPath = dlg.SelectedPath;
            WatchedFileCount = ContarArchivos(NwcOutputPath);
            AddEvent(string.Format(Localization.Lang.Get("NAV_MsgCarpeta"), NwcOutputPath));
        }

        // ------------------------------------------------------------------
        // Exportación
        // ------------------------------------------------------------------
        /// <summary>
        /// Un cambio no pide un .nwc tras otro: Revit dispara muchos eventos
        /// seguidos y la exportación tarda. Se espera a que cese la ráfaga y
        /// entonces se exporta una sola vez.
        /// </summary>
        private void SolicitarExportacion()
        {
            // Disposing the previous timer restarts the countdown. With the default 1200 ms, five
            // change events 200 ms apart cause a single export 1200 ms after the last one.
            _pausa?.Dispose();

            // The timer fires on a thread-pool thread, so the export is handed to the UI thread
            // through EnUi. The due time uses the same 500–10000 clamp as the saved setting.
            _pausa = new System.Threading.Timer(
                _ => EnUi(() => { _ = ExportarAsync(); }),
                null,
                Math.Max(500, Math.Min(10000, DebounceMs)),
                System.Threading.Timeout.Infinite);
        }

        private async Task ExportarAsync()
        {
            // A debounce timer or bridge callback can still arrive after Dispose. This check drops
            // it.
            if (_disposed)
            {
                return;
            }
            // The callers in this class reach this point on the UI thread, so the plain flags are
            // enough to stop overlap. The pending request is replayed in finally.
            if (_exportando)
            {
                _pendienteTrasExportar = true;
                return;
            }
            _exportando = true;
            IsSyncing = true;
            SyncProgress = 10;

            try
            {
                // The settings are copied before queuing, so the queued export uses the values
                // from when it started, even if the user changes them while it waits.
                var carpeta = NwcOutputPath;
                var nombre = string.IsNullOrEmpty(_doc.Title) ? "model" : _doc.Title;
                var vinculos = IncludeLinkedModels;
                var ids = ConvertElementIds;

                var resultado = await _cola.EncolarAsync(
                    _ => new NavisworksExportService(_doc).Export(carpeta, nombre, vinculos, ids));
                SyncProgress = 100;

                if (!resultado.Success)
                {
                    // A failed result is only logged. The file count, time and size shown keep
                    // their previous values.
                    AddEvent(string.IsNullOrEmpty(resultado.ErrorMessage)
                        ? Localization.Lang.Get("NAV_MsgExportFallo")
                        : resultado.ErrorMessage);
                    return;
                }

                // El .nwc ya está escrito. Avisar a Navisworks de viva voz;
                // el buzón queda como respaldo por si el puente no está en vivo.
                var cmd = new Evvilin.Bridge.BridgeCommand
                {
                    Target = BridgeApp.Navisworks,
                    Verb = BridgeVerb.SyncNow
                };
                cmd.Payload["nwcPath"] = resultado.OutputPath;
                cmd.Payload["outputFolder"] = carpeta;
                var agente = _agent;
                // A live agent also gets RespuestaNavis for the reply. Without an agent, the
                // command goes through BridgeChannel.Send with no callback.
                if (agente is not null) { agente.Enviar(cmd, RespuestaNavis); } else { BridgeChannel.Send(cmd); }

                WatchedFileCount = ContarArchivos(carpeta);
                UltimaExportacion = DateTime.Now.ToString("HH:mm:ss");
                // Sizes of 1 MiB or more are shown in MB with one decimal: 2,621,440 bytes gives
                // 2.5 MB. Smaller files are shown in whole KB: 512,000 bytes gives 500 KB.
                TamanoUltimo = resultado.FileSizeBytes >= 1024 * 1024
                    ? (resultado.FileSizeBytes / 1024.0 / 1024.0).ToString("N1") + " MB"
                    : (resultado.FileSizeBytes / 1024.0).ToString("N0") + " KB";
                AddEvent(string.Format(Localization.Lang.Get(IsNavisAlive ? "NAV_MsgEnviado" : "NAV_MsgEnEspera"),
                    Path.GetFileName(resultado.OutputPath),
                    resultado.FileSizeBytes / 1024.0,
                    resultado.Duration.TotalSeconds));
            }
            catch (Exception ex)
            {
                // Un fallo puntual del documento no mata el flujo: se anota y listo.
                AddEvent(string.Format(Localization.Lang.Get("NAV_MsgError"), ex.Message));
                RevitNavisworksLogger.Error("Exportar", ex);
            }
            finally
            {
                // Cleared in finally so that a failed export does not block later ones. A request
                // queued during the export is then started again through the debounce, not at
                // once.
                _exportando = false;
                IsSyncing = false;
                if (_pendienteTrasExportar)
                {
                    _pendienteTrasExportar = false;
                    SolicitarExportacion();
                }
            }
        }

        /// <summary>Exportación a mano, con el indicador de ocupado mientras dura.</summary>
        [RelayCommand]
        private async Task ExportNWCAsync()
        {
            // The busy indicator stays up only while this call runs. If an export is already
            // running, the call returns at once and the request is queued for afterwards.
            using (BusyIndicator.Begin2(Localization.Lang.Get("NAV_BusyExportando"), ""))
            {
                await ExportarAsync();
            }
        }

        private void OnDocumentChanged(object? sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
        {
            // Edits to other open documents are ignored, and so is everything while live sync is
            // off.
            if (!IsLiveSyncOn || e.GetDocument() != _doc)
            {
                return;
            }
            SolicitarExportacion();
        }

        private void OnDocumentSaved(object? sender, Autodesk.Revit.DB.Events.DocumentSavedEventArgs e)
        {
            if (!ExportOnSave || IsLiveSyncOn || e.Document != _doc)
            {
                return; // con el tiempo real encendido el cambio ya desencadena la exportación
            }
            SolicitarExportacion();
        }

        // ------------------------------------------------------------------
        // Navisworks
        // ------------------------------------------------------------------
        [RelayCommand]
        private void AbrirNavisworks()
        {
            // Without an executable path, the user only gets a message and nothing is logged.
            var ruta = ExecutablePaths.FindNavisworks();
            if (string.IsNullOrEmpty(ruta))
            {
                Diagnostics2.Dialogs.ShowInfo(Localization.Lang.Get("NAV_NoInstalado"), Localization.Lang.Get("NAV_Titulo"));
                return;
            }
            AddEvent(Localization.Lang.Get("NAV_Iniciando"));
            // Arranca Navisworks en segundo plano sin bloquear la interfaz.
            _ = System.Threading.Tasks.Task.Run(() =>
                ExecutablePaths.OpenIfClosed("Roamer", ruta, 8000));
        }

        private void OnIdling(object? sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            // Nothing is sent while sharing is off or the other side is not live.
            if (!SeleccionCompartida || !IsNavisAlive)
            {
                return;
            }
            // Idling fires very often. This keeps the comparison below to at most one run every
            // 400 ms.
            if (_relojSeleccion.ElapsedMilliseconds < 400) // sin martillear en cada inactividad
            {
                return;
            }
            _relojSeleccion.Restart();

            try
            {
                var uiDoc = _uiApp.ActiveUIDocument;
                if (uiDoc is null || uiDoc.Document != _doc)
                {
                    return;
                }
                var ids = new System.Collections.Generic.HashSet<long>(
                    uiDoc.Selection.GetElementIds().Select(id => ModelExtensions.ElementIdToLong(id)));
                // An unchanged selection is not sent again. Without this check, every Idling pass
                // would send the same ids.
                if (ids.SetEquals(_ultimaSeleccion))
                {
                    return;
                }
                _ultimaSeleccion = ids;
                // An empty selection is not sent. A selection equal to what just arrived from
                // outside is not echoed back, which stops the loop described on _relojSeleccion.
                if (ids.Count == 0 || ids.SetEquals(_recibidaDeNavis))
                {
                    return;
                }
                EnviarSeleccion(ids, enfocar: false);
            }
            catch (Exception ex)
            {
                // Errors here are only logged, so an exception in Idling never reaches Revit.
                Diagnostics2.ErrorLogger.LogException("RevitNavisworks", "OnIdling", ex);
            }
        }

        private void EnviarSeleccion(System.Collections.Generic.IEnumerable<long> ids, bool enfocar)
        {
            var cmd = new Evvilin.Bridge.BridgeCommand
            {
                Target = BridgeApp.Navisworks,
                Verb = BridgeVerb.SelectElements
            };
            // Ids go out as a comma-separated list. "focus" asks the other side to zoom to them as
            // well as select them.
            cmd.Payload["elementIds"] = string.Join(",", ids);
            cmd.Payload["mode"] = enfocar ? "focus" : "select";
            var agente = _agent;
            if (agente is not null) { agente.Enviar(cmd, null); } else { BridgeChannel.Send(cmd); }
        }

        [RelayCommand]
        private void MostrarEnNavisworks()
        {
            var uiDoc = _uiApp.ActiveUIDocument;
            // A missing active document gives an empty list, so the user sees the select-something
            // warning.
            var ids = uiDoc?.Selection.GetElementIds().Select(id => ModelExtensions.ElementIdToLong(id)).ToList() ?? new System.Collections.Generic.List<long>();
            if (ids.Count == 0)
            {
                Diagnostics2.Dialogs.ShowWarning(Localization.Lang.Get("NAV_SeleccioneAlgo"), Localization.Lang.Get("NAV_Titulo"));
                return;
            }
            if (!IsNavisAlive)
            {
                Diagnostics2.Dialogs.ShowInfo(Localization.Lang.Get("NAV_NavisCerrado"), Localization.Lang.Get("NAV_Titulo"));
                return;
            }

            EnviarSeleccion(ids, enfocar: true);
            AddEvent(string.Format(Localization.Lang.Get("NAV_MsgSeleccionEnviada"), ids.Count));
        }

        /// <summary>
        /// Lo que Navisworks marcó llega aquí y se selecciona en Revit; solo
        /// cuentan los ids que existen en este documento.
        /// </summary>
        private void SeleccionarEnRevit(System.Collections.Generic.IReadOnlyCollection<long> ids, bool enfocar)
        {
            // Set before queuing, then narrowed to the ids actually applied. By the time the new
            // selection shows up in Idling, it matches this set and is not sent back.
            _recibidaDeNavis = new System.Collections.Generic.HashSet<long>(ids);

            _ = _cola.EncolarAsync(app =>
            {
                var uiDoc = app.ActiveUIDocument;
                if (uiDoc is null || uiDoc.Document != _doc)
                {
                    return 0;
                }
                // Ids with no element in this document are dropped. If none remain, the Revit
                // selection is set to empty.
                var elementos = ids.Select(id => ElementIdConverter.ToElementId(id))
                                   .Where(id => _doc.GetElement(id) is not null)
                                   .ToList();
                _recibidaDeNavis = new System.Collections.Generic.HashSet<long>(
                    elementos.Select(id => ModelExtensions.ElementIdToLong(id)));
                uiDoc.Selection.SetElementIds(elementos);
                if (enfocar && elementos.Count > 0)
                {
                    uiDoc.ShowElements(elementos);
                }
                return elementos.Count;
            }).ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion && t.Result > 0)
                {
                    EnUi(() => AddEvent(string.Format(Localization.Lang.Get("NAV_MsgSeleccionRecibida"), t.Result)));
                }
            }, TaskScheduler.Default);
        }

        // ------------------------------------------------------------------
        // Choques
        // ------------------------------------------------------------------
        /// <summary>
        /// Estructura contra instalaciones.
        /// </summary>
        [RelayCommand]
        private async Task RunClashDetectionAsync()
        {
            // IsSyncing drives the "trabajando" status for the whole run. The busy indicator
            // covers only the wait for the queue.
            IsSyncing = true;
            try
            {
                ClashDetectionService.ClashRunResult run;
                using (BusyIndicator.Begin2(Localization.Lang.Get("NAV_BusyChoques"), ""))
                {
                    run = await _cola.EncolarAsync(_ =>
                        new ClashDetectionService(_doc).Run(
                            ClashDetectionService.StructureCategories,
                            ClashDetectionService.MepCategories,
                            Localization.Lang.Get("NAV_PruebaEstructuraMep"),
                            5000));
                }

                // Results replace the previous list whether they came from a local run or an
                // import.
                ClashItems.Clear();
                foreach (var c in run.Clashes)
                {
                    ClashItems.Add(c);
                }
                TotalClashes = run.Clashes.Count;
                // Set to true even when the run finds no clashes.
                HasClashResults = true;

                _pruebas.Clear();
                // A local run has no earlier run to compare with, so the total, active and new
                // counts are all the clash count.
                _pruebas.Add(new ClashResult { TestName = run.TestName, TotalClashes = run.Clashes.Count, ActiveClashes = run.Clashes.Count, NewClashes = run.Clashes.Count, LastRunUtc = DateTime.UtcNow });
                AddEvent(string.Format(Localization.Lang.Get("NAV_MsgChoques"), run.Clashes.Count, run.SetACount, run.SetBCount, run.Duration.TotalMilliseconds));
            }
            catch (Exception ex)
            {
                AddEvent(string.Format(Localization.Lang.Get("NAV_MsgError"), ex.Message));
                RevitNavisworksLogger.Error("Choques", ex);
            }
            finally
            {
                IsSyncing = false;
            }
        }

        /// <summary>
        /// La cámara que manda Navisworks se vuelve una vista de Revit. El
        /// hilo del puente no puede tocar la API, así que pasa por la cola.
        /// </summary>
        private void RecibirVistaNavis(System.Collections.Generic.IReadOnlyDictionary<string, string> datos)
        {
            // A payload that VistaNavis.DesdePayload cannot turn into a view is ignored, and
            // nothing is logged.
            var vista = VistaNavis.DesdePayload(datos.ToDictionary(kv => kv.Key, kv => kv.Value));
            if (vista is null)
            {
                return;
            }

            _ = _cola.EncolarAsync(app => VistaDesdeNavis.Crear(app.ActiveUIDocument, _doc, vista))
                     .ContinueWith(t =>
                     {
                         // An empty view name is reported as an error, the same as a faulted or
                         // cancelled task.
                         if (t.Status == TaskStatus.RanToCompletion && !string.IsNullOrEmpty(t.Result))
                         {
                             AddEvent(string.Format(Localization.Lang.Get("NAV_MsgVistaRecibida"), t.Result));
                         }
                         else
                         {
                             AddEvent(Localization.Lang.Get("NAV_MsgVistaError"));
                         }
                     }, TaskScheduler.Default);
        }

        private void RecibirChoquesNavis(string ruta)
        {
            // The file is loaded on the calling bridge thread. Only converting the records into
            // items goes through the API queue.
            var choques = ClashPayload.Load(ruta);
            if (choques is null) { AddEvent(Localization.Lang.Get("NAV_MsgChoquesNavisError")); return; }

            _ = _cola.EncolarAsync(app => new ClashDetectionService(_doc).DesdeNavisworks(choques))
                     .ContinueWith(t =>
                     {
                         // A faulted task only logs. The current clash list stays as it was.
                         if (t.Status != TaskStatus.RanToCompletion)
                         {
                             AddEvent(Localization.Lang.Get("NAV_MsgChoquesNavisError"));
                             return;
                         }
                         var items = t.Result;
                         EnUi(() =>
                         {
                             ClashItems.Clear();
                             foreach (var i in items)
                             {
                                 ClashItems.Add(i);
                             }
                             TotalClashes = items.Count;
                             // Unlike the local run, an import with no items leaves
                             // HasClashResults false.
                             HasClashResults = items.Count > 0;

                             // Una línea de "Pruebas" por prueba de Navisworks, con
                             // su total y los choques nuevos.
                             var nombres = items.Select(i => i.Prueba).Distinct().ToList();
                             _pruebas.Clear();
                             foreach (var n in nombres)
                             {
                                 _pruebas.Add(new ClashResult
                                 {
                                     TestName = n,
                                     TotalClashes = items.Count(i => i.Prueba == n),
                                     ActiveClashes = items.Count(i => i.Prueba == n),
                                     NewClashes = items.Count(i => i.Prueba == n && i.Estado == Localization.Lang.Get("NAV_EstadoNuevo")),
                                     LastRunUtc = DateTime.UtcNow
                                 });
                             }

                             // The last value is the number of loaded records that did not become
                             // items. For example, 40 records and 37 items give 3.
                             AddEvent(string.Format(Localization.Lang.Get("NAV_MsgChoquesNavis"),
                                 items.Count, nombres.Count, choques.Count - items.Count));
                         });
                     }, TaskScheduler.Default);
        }

        /// <summary>Muestra el choque elegido en Revit (lo seleccina y lo enfoca) y, con Navisworks abierto, en Navisworks.</summary>
        [RelayCommand]
        private void MostrarChoque()
        {
            var c = ChoqueSeleccionado;
            if (c is null)
            {
                return;
            }

            // Ids of 0 or below are dropped, so a clash whose other side is missing selects only
            // the element that is present.
            var ids = new System.Collections.Generic.List<long> { c.ElementIdA, c.ElementIdB }
                .Where(id => id > 0)
                .ToList();
            // Because this goes through SeleccionarEnRevit, these ids also become
            // _recibidaDeNavis. Idling does not echo them back; they are sent explicitly below.
            SeleccionarEnRevit(ids, enfocar: true);

            if (IsNavisAlive)
            {
                EnviarSeleccion(ids, enfocar: true);
            }
        }

        /// <summary>Exporta el informe en PDF o Excel, una fila por choque.</summary>
        [RelayCommand]
        private void ExportClashReport()
        {
            var dlg = new SaveFileDialog
            {
                Title = Localization.Lang.Get("Navis_GuardarReporte"),
                Filter = Localization.Lang.Get("Filtro_PdfExcel"),
                FileName = $"Navisworks_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
            };
            // The dialog is modal to Ventana when it is set, and ownerless otherwise. Cancelling
            // does nothing.
            if (!(Ventana is not null ? dlg.ShowDialog(Ventana) == true : dlg.ShowDialog() == true))
            {
                return;
            }

            try
            {
                // FilterIndex is 1-based. Index 2 gives Excel, and any other index gives PDF,
                // whatever the file name's extension.
                var formato = dlg.FilterIndex == 2
                    ? ReportService.ReportFormat.Excel
                    : ReportService.ReportFormat.PDF;
                using (BusyIndicator.Begin2(Localization.Lang.Get("NAV_BusyReporte"), ""))
                {
                    // The report runs synchronously on the UI thread, with the busy indicator
                    // shown for its duration.
                    new ReportService().Export(_pruebas, EventLog, NwcOutputPath, WatchedFileCount, formato, dlg.FileName, ClashItems);
                }
                AddEvent(string.Format(Localization.Lang.Get("NAV_MsgReporte"), dlg.FileName));
            }
            catch (Exception ex)
            {
                AddEvent(string.Format(Localization.Lang.Get("NAV_MsgError"), ex.Message));
                RevitNavisworksLogger.Error("Reporte", ex);
            }
        }

        [RelayCommand]
        private void OpenLogFolder()
        {
            try
            {
                // The folder is created first, so opening it through the shell cannot fail because
                // it is missing.
                Directory.CreateDirectory(Config.LogPath);
                Process.Start(new ProcessStartInfo(Config.LogPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("RevitNavisworks", "OpenLogFolder", ex);
            }
        }

        // ------------------------------------------------------------------
        // Puente con Navisworks
        // ------------------------------------------------------------------
        private void IniciarPuente()
        {
            try
            {
                // If Acquire throws, _agent stays null and every send falls back to
                // BridgeChannel.Send.
                _agent = BridgeHost.Acquire(_uiApp);
                _agent.UpdateModelPath(_doc);

                var navis = _agent.GetCallbacks(BridgeApp.Navisworks);
                // Bridge callbacks that touch view-model state are wrapped in EnUi. A folder that
                // does not exist is ignored, and the export still runs to the current folder.
                navis.ExportCoordination = carpeta => EnUi(() =>
                {
                    if (!string.IsNullOrEmpty(carpeta) && Directory.Exists(carpeta))
                    {
                        NwcOutputPath = carpeta;
                    }
                    _ = ExportarAsync();
                });
                // Setting the property through the UI thread runs OnIsLiveSyncOnChanged. That
                // saves the setting, logs the change and, when turned on, exports.
                navis.SetLiveSync = on => EnUi(() => IsLiveSyncOn = on);
                navis.PushAll = () => EnUi(() => _ = ExportarAsync());
                navis.SyncNow = () => EnUi(() => _ = ExportarAsync());
                navis.SelectElements = (csv, modo) =>
                {
                    // Any mix of commas, semicolons and spaces separates the ids, and tokens that
                    // are not numbers or not positive are dropped. "12, 34;x 0" gives [12, 34].
                    var ids = (csv ?? string.Empty)
                        .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(t => long.TryParse(t, out var n) ? n : 0L)
                        .Where(id => id > 0)
                        .ToList();
                    if (ids.Count > 0)
                    {
                        // Only the mode "select", in any letter case, selects without focusing. A
                        // null or other mode also focuses.
                        SeleccionarEnRevit(ids, enfocar: !string.Equals(modo, "select", StringComparison.OrdinalIgnoreCase));
                    }
                };
                navis.ImportViewpoint = datos => RecibirVistaNavis(datos);
                navis.ImportResults = (ruta, tipo) =>
                {
                    // Only results of type "clashes" are handled. Other types are ignored without
                    // logging.
                    if (string.Equals(tipo, "clashes", StringComparison.OrdinalIgnoreCase))
                    {
                        RecibirChoquesNavis(ruta);
                    }
                };

                _agent.RemoteCommandReceived += (origen, mensaje) =>
                {
                    if (origen == BridgeApp.Navisworks)
                    {
                        EnUi(() => AddEvent(mensaje));
                    }
                };

                // Tells the bridge the loaded live-sync flag, which CargarAjustes set before the
                // bridge existed.
                _agent.SetLiveSyncFor(BridgeApp.Navisworks, IsLiveSyncOn);
            }
            catch (Exception ex)
            {
                RevitNavisworksLogger.Error("IniciarPuente", ex);
            }
        }

        /// <summary>
        /// Runs on whatever thread the bridge replies on, so the log entry goes through EnUi.
        /// </summary>
        private void RespuestaNavis(BridgeCommandResult r) =>
            EnUi(() => AddEvent(string.Format(Localization.Lang.Get("NAV_MsgRespuesta"), r.Message)));

        /// <summary>
        /// Semáforo de Navisworks: lee el estado vivo que publica el puente.
        /// </summary>
        private void RevisarNavisworks()
        {
            // A null state means not alive. No other field of the state is used to decide this.
            var estado = BridgeChannel.ReadLiveState(BridgeApp.Navisworks);
            var vivo = estado is not null;

            // Logging and the export happen only on a change, not on every two-second tick.
            if (_navisVisto != vivo)
            {
                _navisVisto = vivo;
                IsNavisAlive = vivo;
                AddEvent(Localization.Lang.Get(vivo ? "NAV_MsgNavisVivo" : "NAV_MsgNavisPerdido"));

                // Con el tiempo real encendido, recién conectado toca exportar.
                if (vivo && IsLiveSyncOn)
                {
                    // Turning live on while live sync is enabled requests a debounced export, so a
                    // freshly opened review application gets the current model.
                    SolicitarExportacion();
                }
            }

            // The live state's own text is shown when it has any. Otherwise a generic open or
            // closed text is used.
            NavisStatusText = !vivo
                ? Localization.Lang.Get("NAV_NavisCerrado")
                : string.IsNullOrWhiteSpace(estado!.StatusText)
                    ? Localization.Lang.Get("NAV_NavisAbierto")
                    : estado.StatusText;
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------
        private static int ContarArchivos(string carpeta)
        {
            try
            {
                // Only files directly in the folder are counted, and the extension check ignores
                // case, so "A.NWC" counts. A missing folder or any IO error gives 0.
                return Directory.Exists(carpeta)
                    ? Directory.GetFiles(carpeta).Count(f => ExtensionesCoordinacion.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Carpeta por defecto de los .nwc: "navis" dentro de la carpeta del
        /// puente. Se puede cambiar por la que se quiera.
        /// </summary>
        private static string CarpetaPorDefecto()
        {
            var carpeta = Path.Combine(
                BridgeChannel.RootFolder, "navis");
            try
            {
                // A failure to create the folder is logged, and the path is returned anyway.
                Directory.CreateDirectory(carpeta);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("RevitNavisworks", "CarpetaPorDefecto", ex);
            }
            return carpeta;
        }

        private void AddEvent(string mensaje)
        {
            // Messages that arrive after Dispose, for example from late queue continuations, are
            // dropped.
            if (_disposed)
            {
                return;
            }
            EnUi(() =>
            {
                EventLog.Insert(0, new SyncEvent { Message = mensaje });
                // A loop rather than a single removal, so the log is back within MaxEventos after
                // any insert.
                while (EventLog.Count > MaxEventos)
                {
                    EventLog.RemoveAt(EventLog.Count - 1);
                }
            });
        }

        private void EnUi(Action accion)
        {
            if (_disposed)
            {
                return;
            }
            // On the UI thread the action runs inline. From any other thread it is posted with
            // BeginInvoke, and the caller does not wait for it.
            if (_ui.CheckAccess()) accion(); else _ui.BeginInvoke(accion);
        }

        public void Dispose()
        {
            // Safe to call twice; the second call returns immediately.
            if (_disposed)
            {
                return;
            }
            // Set first, so timer firings, bridge callbacks and queue continuations still in
            // flight are dropped by EnUi, AddEvent and ExportarAsync.
            _disposed = true;
            _sonda.Stop();
            _pausa?.Dispose();
            DocumentEvents.DocumentoCambiado -= OnDocumentChanged;
            DocumentEvents.DocumentoGuardado -= OnDocumentSaved;
            DocumentEvents.Inactivo -= OnIdling;
            if (_agent is not null)
            {
                // The bridge is detached and released before the queue is disposed, so no new
                // callback can queue API work into a disposed queue.
                _agent.DetachOrigin(BridgeApp.Navisworks);
                _agent.Release();
                _agent = null;
            }
            _cola.Dispose();
        }
    }
}
