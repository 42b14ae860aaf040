/*
 * Drives a two-way link between one Revit document and one CSI product, through either a direct
 * connection to the running program or a file-based bridge to a plug-in living inside it. The
 * constructor wires a chain of services that all share one RevitContext and one
 * ETABSConnectionService, and their events come back onto the UI thread through EnUi. Bound
 * properties become a SyncSettings snapshot in Ajustes, and AplicarAjustes pushes that snapshot
 * into the engine, poller, selection sync and bridge and saves it. Every call into the connection
 * service runs on a background task holding its Cerrojo lock. ActualizarIndicadores rebuilds all
 * status texts and dots after each state change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ContractDocuments;
using Diagnostics2;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evvilin.Bridge;
using MelmeBex.Localization;
using MelmeBex.Models.RevitETABS;
using UnitSystem = MelmeBex.Models.RevitETABS.UnitSystem;
using MelmeBex.Services.RevitETABS;
using MelmeBex.UI.Views;

namespace MelmeBex.Helpers.RevitETABS
{
    /// <summary>
    /// El puente Revit ↔ CSI: un <see cref="SyncEngine"/> por producto sobre un mismo documento de Revit.
    /// Mismo motor, distinto <see cref="CsiProducto"/>.
    /// </summary>
    public sealed partial class PuenteCsiViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Upper bound on EventLog entries. Registrar inserts at the top and trims from the bottom,
        /// so when 300 entries exist, the next insert drops the oldest one.
        /// </summary>
        private const int MaxEventos = 300;

        /// <summary>
        /// Dispatcher of the thread that built the view model. EnUi uses it to bring callbacks from
        /// background services onto that thread, and the probe timer ticks on it.
        /// </summary>
        private readonly Dispatcher _ui;
        /// <summary>
        /// Shared Revit-side context. The mapping, engine, poller, selection sync and results
        /// services all receive this same instance, so element collection, transactions and
        /// colouring go through one object.
        /// </summary>
        private readonly RevitContext _revit;
        /// <summary>
        /// Direct connection to the analysis program. In this class every call to it is made inside
        /// Task.Run while holding its Cerrojo lock, so calls from the view never interleave with
        /// one another or with other lock holders.
        /// </summary>
        private readonly ETABSConnectionService _etabs;
        /// <summary>
        /// Pairing between Revit element ids and program labels. The counters shown in the view are
        /// copied from it by ActualizarContadores.
        /// </summary>
        private readonly ElementMappingService _mapping;
        /// <summary>
        /// Engine that holds pending Revit changes and sends them. It reports status, progress,
        /// pending count, completion and connection loss through the events wired in the
        /// constructor.
        /// </summary>
        private readonly SyncEngine _engine;
        /// <summary>
        /// Watches the program side for changes. ActualizarSondeo starts and stops it;
        /// disconnecting and connection loss stop it directly.
        /// </summary>
        private readonly ETABSReversePoller _poller;
        private readonly CsiSeleccionSync _seleccion;
        private readonly RevitDocumentChangedHandler _cambios;
        private readonly AnalysisResultsService _resultados;
        private readonly ConfigurationService _config;
        private readonly ReportService _reportes = new();
        /// <summary>
        /// Timer that runs RevisarComplemento every two seconds on the UI dispatcher, so the
        /// plug-in's live state is checked even without a direct connection.
        /// </summary>
        private readonly DispatcherTimer _sonda;
        /// <summary>
        /// Shared bridge host. It stays null if IniciarPuente fails, and every use checks for that.
        /// Dispose detaches and releases it.
        /// </summary>
        private BridgeHost? _agent;
        /// <summary>
        /// True only while CargarAjustes copies saved values into the bound properties. The change
        /// handlers then skip applying and saving on each single assignment.
        /// </summary>
        private bool _cargando;
        /// <summary>
        /// Set first thing in Dispose. After that EnUi drops every new callback from background
        /// services.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Newest entry first, capped at MaxEventos. Only touched on the UI thread.
        /// </summary>
        public ObservableCollection<SyncEvent> EventLog { get; } = new();
        /// <summary>
        /// Names offered for overlays. After connecting it holds load cases followed by
        /// combinations; after importing results it holds the result set's case names instead.
        /// </summary>
        public ObservableCollection<string> LoadCases { get; } = new();
        public ObservableCollection<BaseReaction> BaseReactions { get; } = new();

        /// <summary>
        /// True only while a direct connection is up. Any change also refreshes CanConnect and
        /// PuedeSincronizar for bindings.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanConnect), nameof(PuedeSincronizar))] private bool _isConnected;
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanConnect))] private bool _isConnecting;
        /// <summary>
        /// True while the bridge reports live state for this product. Only RevisarComplemento sets
        /// it.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(PuedeSincronizar))] private bool _pluginActivo;
        [ObservableProperty] private bool _isSyncing;
        /// <summary>
        /// Lock flag of the program's model. It is set on connect, after analysis, after a failed
        /// full sync, after an unlock attempt and when the engine reports Locked. It is cleared on
        /// disconnect.
        /// </summary>
        [ObservableProperty] private bool _modeloBloqueado;

        [ObservableProperty] private string _connectionStatusText = Lang.Get("CSI_EstDesconectado");
        [ObservableProperty] private string _hostVersion = string.Empty;
        [ObservableProperty] private string _hostModelPath = string.Empty;
        [ObservableProperty] private string _hostExecutablePath = string.Empty;
        [ObservableProperty] private string _syncStatusText = Lang.Get("CSI_EstInactivo");
        /// <summary>
        /// Localized text for the engine's last status. SyncStatusText shows it only when some
        /// channel exists and no warning is active.
        /// </summary>
        private string _estadoMotor = Lang.Get("CSI_EstInactivo");
        /// <summary>
        /// File name, without extension, of the model open in the plug-in. Empty while the plug-in
        /// is not alive.
        /// </summary>
        private string _modeloComplemento = string.Empty;
        /// <summary>
        /// Dot keys are "ok", "trabajando", "error" or empty. Only ActualizarIndicadores assigns
        /// them.
        /// </summary>
        [ObservableProperty] private string _puntoEstado = string.Empty;

        /// <summary>
        /// Texts and dots for the send side, the receive side and the connection card. Each is
        /// rebuilt on every ActualizarIndicadores call.
        /// </summary>
        [ObservableProperty] private string _estadoEnvio = string.Empty;
        [ObservableProperty] private string _puntoEnvio = string.Empty;
        [ObservableProperty] private string _estadoRecepcion = string.Empty;
        [ObservableProperty] private string _puntoRecepcion = string.Empty;
        [ObservableProperty] private string _resumenConexion = string.Empty;
        [ObservableProperty] private string _detalleConexion = string.Empty;
        [ObservableProperty] private string _puntoConexion = string.Empty;
        [ObservableProperty] private string _avisoTexto = string.Empty;
        /// <summary>
        /// These defaults hold only until the constructor calls CargarAjustes with the saved
        /// settings.
        /// </summary>
        [ObservableProperty] private bool _autoSyncEnabled = true;
        [ObservableProperty] private bool _seleccionSincronizada = true;
        [ObservableProperty] private bool _isMetric = true;
        /// <summary>
        /// Raw bound values. Ajustes clamps them before they are used, so the properties may hold
        /// out-of-range numbers that never reach the services.
        /// </summary>
        [ObservableProperty] private int _debounceMs = 800;
        [ObservableProperty] private int _intervaloSondeoMs = 2000;
        /// <summary>
        /// Index into SyncDirection. Ajustes clamps it to 0..2, so an index of 5 is treated as 2
        /// and −1 as 0.
        /// </summary>
        [ObservableProperty] private int _syncDirectionIndex = 2;

        /// <summary>
        /// Set when results are shown and cleared by disconnecting or by a successful unlock. Any
        /// change also refreshes MostrarGraficos.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(MostrarGraficos))] private bool _hasResults;
        [ObservableProperty] private double _syncProgress;
        /// <summary>
        /// Lock flag taken from the plug-in's live state. It only counts while PluginActivo is
        /// true.
        /// </summary>
        private bool _complementoBloqueado;
        /// <summary>
        /// Message of the last failed plug-in reply. It becomes null after a successful reply or
        /// when the plug-in is no longer alive. While set, it produces a warning.
        /// </summary>
        private string? _rechazo;
        /// <summary>
        /// Set by ReconstruirVinculosAsync when the program holds no frames and no shells.
        /// ConnectAsync then passes it to EnviarSiEstaVacio.
        /// </summary>
        private bool _csiVacio;
        [ObservableProperty] private bool _hayAviso;
        /// <summary>
        /// True only when connected and the model is locked. It enables the unlock action.
        /// </summary>
        [ObservableProperty] private bool _puedeDesbloquear;

        /// <summary>
        /// Copies of the mapping, poller and engine counts. ActualizarContadores refreshes them
        /// after syncs, rebuilds and poller changes.
        /// </summary>
        [ObservableProperty] private int _mappedElementCount;
        [ObservableProperty] private int _pendingChanges;
        [ObservableProperty] private int _orphanCount;

        /// <summary>Elementos que el <see cref="ETABSReversePoller"/> vio en el CSI y aún no están en el mapa.</summary>
        [ObservableProperty] private int _nuevosEnCsi;

        /// <summary>Componentes de fuerza que se pueden pintar sobre los elementos de Revit.</summary>
        public IReadOnlyList<string> Componentes { get; } = new[]
        {
            Lang.Get("CSI_CompAxial"), Lang.Get("CSI_CompV2"), Lang.Get("CSI_CompV3"),
            Lang.Get("CSI_CompT"), Lang.Get("CSI_CompM2"), Lang.Get("CSI_CompM3"),
        };

        /// <summary>
        /// Case chosen for overlays. It is kept across reloads while its name is still listed.
        /// </summary>
        [ObservableProperty] private string _selectedLoadCase = string.Empty;

        /// <summary>
        /// Index into Componentes and into ForceComponent. ApplyOverlayAsync clamps it to 0..5.
        /// </summary>
        [ObservableProperty] private int _componenteIndex;
        /// <summary>
        /// Built only for products with storeys, by MostrarResultados.
        /// </summary>
        [ObservableProperty] private PlotModel? _storyForcesPlot;
        [ObservableProperty] private PlotModel? _storyDriftsPlot;
        [ObservableProperty] private AnalysisSummary? _analysisSummary;
        /// <summary>
        /// Category filters. Together with the other settings they are persisted, and each change
        /// reapplies all settings.
        /// </summary>
        [ObservableProperty] private bool _filterColumns = true;
        [ObservableProperty] private bool _filterBeams = true;
        [ObservableProperty] private bool _filterBraces = true;
        [ObservableProperty] private bool _filterFloors = true;
        [ObservableProperty] private bool _filterWalls = true;
        [ObservableProperty] private bool _filterFoundations = true;

        /// <summary>
        /// Must run on the thread that owns the view, because that thread's dispatcher is captured
        /// for EnUi and for the probe timer.
        /// </summary>
        public PuenteCsiViewModel(UIApplication uiApp, Document doc, CsiProducto producto)
        {
            _ui = Dispatcher.CurrentDispatcher;
            Producto = producto;
            // Services are created in dependency order. Each one receives the instances built
            // before it, so all of them share one Revit context, one connection and one mapping.
            _revit = new RevitContext(uiApp, doc, producto);
            _etabs = new ETABSConnectionService(producto);
            _mapping = new ElementMappingService(_revit, _etabs);
            _engine = new SyncEngine(_mapping, _revit, _etabs);
            _poller = new ETABSReversePoller(_etabs, _revit, _mapping, _engine);
            _seleccion = new CsiSeleccionSync(_revit, _etabs, _mapping);
            _cambios = new RevitDocumentChangedHandler(doc, _engine, _revit.PrefijoTransaccion);
            _resultados = new AnalysisResultsService(_etabs, _mapping);
            _config = new ConfigurationService(producto);

            // Loading comes after every service exists, because the final AplicarAjustes inside it
            // writes into the engine, poller and selection sync.
            CargarAjustes(_config.LoadSettings());

            // Engine events can fire on any thread, so each handler is routed through EnUi.
            // Progress arrives as a fraction: 0.35 is shown as 35.
            _engine.StatusChanged += s => EnUi(() => AlCambiarEstado(s));
            _engine.EventOccurred += e => EnUi(() => Registrar(e));
            _engine.ProgressChanged += p => EnUi(() => SyncProgress = p * 100);
            _engine.PendingChanged += n => EnUi(() => PendingChanges = n);
            _engine.SyncCompleted += _ => EnUi(ActualizarContadores);
            _engine.ConexionPerdida += () => EnUi(AlPerderConexion);
            // Gives the engine EnviarPorPuente as its bridge send route. That method returns false
            // when there is no host or no live plug-in.
            _engine.EnvioPorPuente = EnviarPorPuente;

            // The poller's log entries and difference changes go to the same log and counters as
            // the engine's.
            _poller.EventOccurred += e => EnUi(() => Registrar(e));
            _poller.DiferenciasCambiaron += () => EnUi(ActualizarContadores);

            // Monitoring and the engine start before the bridge host exists. The AplicarAjustes
            // call made while loading therefore ran with _agent null, and IniciarPuente sets the
            // live-sync flag itself.
            _cambios.StartMonitoring();
            _engine.Start();
            _seleccion.Start();

            IniciarPuente(uiApp, doc);

            // Background-priority ticks. The direct call below sets PluginActivo at once instead
            // of after the first two seconds.
            _sonda = new DispatcherTimer(DispatcherPriority.Background, _ui) { Interval = TimeSpan.FromSeconds(2) };
            _sonda.Tick += (_, _) => RevisarComplemento();
            _sonda.Start();
            RevisarComplemento();
        }

        public CsiProducto Producto { get; }

        /// <summary>Ventana en la que vive esta vista, para apilar encima los cuadros de diálogo propios.</summary>
        public Window? Ventana { get; set; }
        /// <summary>
        /// Localized texts that take the product name as their first format argument.
        /// </summary>
        public string Titulo => string.Format(Lang.Get("CSI_Titulo"), Producto.Nombre);
        public string EtiquetaEjecutable => string.Format(Lang.Get("CSI_Ejecutable"), Producto.Nombre);
        public string DirRevitACsi => string.Format(Lang.Get("CSI_DirRevitACsi"), Producto.Nombre);
        public string DirCsiARevit => string.Format(Lang.Get("CSI_DirCsiARevit"), Producto.Nombre);
        public string DirAmbas => Lang.Get("CSI_DirAmbas");
        public string EtiquetaBorrados => string.Format(Lang.Get("CSI_BorradosEn"), Producto.Nombre);
        public string EtiquetaNuevos => string.Format(Lang.Get("CSI_NuevosEn"), Producto.Nombre);
        public bool TienePisos => Producto.TienePisos;
        /// <summary>
        /// False while connected and also during an attempt, so a second connect cannot start.
        /// </summary>
        public bool CanConnect => !IsConnected && !IsConnecting;
        /// <summary>Se puede enviar al CSI mientras haya conexión directa o un modelo con el complemento abierto.</summary>
        public bool PuedeSincronizar => IsConnected || PluginActivo;

        /// <summary>
        /// Charts only apply to products with storeys, and only once results have been shown.
        /// </summary>
        public bool MostrarGraficos => TienePisos && HasResults;

        /// <summary>
        /// Copies saved settings into the bound properties, reading each category filter through
        /// Incluye, then applies the result.
        /// </summary>
        private void CargarAjustes(SyncSettings s)
        {
            // Cargar estos valores dispara los avisos de cambio, y cada uno volvería a aplicar y guardar los ajustes.
            _cargando = true;
            DebounceMs = s.DebounceMs;
            AutoSyncEnabled = s.AutoSyncEnabled;
            SeleccionSincronizada = s.SeleccionSincronizada;
            IntervaloSondeoMs = s.IntervaloSondeoMs;
            IsMetric = s.Units == UnitSystem.Metric;
            SyncDirectionIndex = (int)s.Direction;
            HostExecutablePath = s.RutaEjecutable;
            FilterColumns = s.Incluye(RevitElementCategory.StructuralColumn);
            FilterBeams = s.Incluye(RevitElementCategory.StructuralBeam);
            FilterBraces = s.Incluye(RevitElementCategory.StructuralBrace);
            FilterFloors = s.Incluye(RevitElementCategory.Floor);
            FilterWalls = s.Incluye(RevitElementCategory.StructuralWall);
            FilterFoundations = s.Incluye(RevitElementCategory.StructuralFoundation);
            _cargando = false;
            // After the flag is cleared, this single apply replaces the one per property that was
            // suppressed. It also saves the settings back.
            AplicarAjustes();
        }

        /// <summary>
        /// Builds a fresh SyncSettings snapshot from the current properties, with limits of
        /// 100..5000 ms for debounce, 500..15000 ms for the poll interval and 0..2 for direction.
        /// For example, IntervaloSondeoMs = 200 gives 500. The properties themselves are left
        /// unchanged.
        /// </summary>
        private SyncSettings Ajustes() => new()
        {
            DebounceMs = Math.Max(100, Math.Min(5000, DebounceMs)),
            AutoSyncEnabled = AutoSyncEnabled,
            SeleccionSincronizada = SeleccionSincronizada,
            IntervaloSondeoMs = Math.Max(500, Math.Min(15000, IntervaloSondeoMs)),
            Units = IsMetric ? UnitSystem.Metric : UnitSystem.Imperial,
            Direction = (SyncDirection)Math.Max(0, Math.Min(2, SyncDirectionIndex)),
            RutaEjecutable = HostExecutablePath,
            CategoryFilters = new Dictionary<RevitElementCategory, bool>
            {
                [RevitElementCategory.StructuralColumn] = FilterColumns,
                [RevitElementCategory.StructuralBeam] = FilterBeams,
                [RevitElementCategory.StructuralBrace] = FilterBraces,
                [RevitElementCategory.Floor] = FilterFloors,
                [RevitElementCategory.StructuralWall] = FilterWalls,
                [RevitElementCategory.StructuralFoundation] = FilterFoundations,
            },
        };

        /// <summary>
        /// Single place where settings take effect: engine, poll interval, selection sync, bridge
        /// live sync, saved file, poller start or stop, and indicators. The whole method is skipped
        /// while loading.
        /// </summary>
        private void AplicarAjustes()
        {
            if (_cargando) return;
            SyncSettings ajustes = Ajustes();
            _engine.Settings = ajustes;
            _poller.IntervaloMs = ajustes.IntervaloSondeoMs;
            _seleccion.Activa = ajustes.SeleccionSincronizada;
            // The plug-in is told that live sync is on only when auto sync is enabled and the
            // settings' EnviaRevit holds.
            _agent?.SetLiveSyncFor(Producto.App, ajustes.AutoSyncEnabled && ajustes.EnviaRevit);
            _config.SaveSettings(ajustes);
            // Whether the poller runs depends on the new settings, so this is re-evaluated before
            // the indicators are rebuilt.
            ActualizarSondeo();
            ActualizarIndicadores();
        }

        /// <summary>
        /// These changes only alter what the indicators show; they are not part of the settings.
        /// </summary>
        partial void OnConnectionStatusTextChanged(string value) => ActualizarIndicadores();
        /// <summary>
        /// The executable path is part of the saved settings, so setting it, also from ConnectAsync
        /// or BrowseHost, saves them.
        /// </summary>
        partial void OnHostExecutablePathChanged(string value) => AplicarAjustes();
        partial void OnIsConnectedChanged(bool value) => ActualizarIndicadores();
        partial void OnIsConnectingChanged(bool value) => ActualizarIndicadores();
        partial void OnModeloBloqueadoChanged(bool value) => ActualizarIndicadores();

        /// <summary>
        /// Settings are applied first. The loading check after that keeps loading from logging a
        /// message or resuming the engine. Switching on also calls Reanudar.
        /// </summary>
        partial void OnAutoSyncEnabledChanged(bool value)
        {
            AplicarAjustes();
            if (_cargando) return;
            AddEvent(SyncSeverity.Info, Lang.Get(value ? "CSI_MsgLiveOn" : "CSI_MsgLiveOff"));
            if (value) _engine.Reanudar();
        }

        partial void OnSeleccionSincronizadaChanged(bool value) => AplicarAjustes();
        partial void OnIsMetricChanged(bool value) => AplicarAjustes();
        partial void OnDebounceMsChanged(int value) => AplicarAjustes();
        partial void OnIntervaloSondeoMsChanged(int value) => AplicarAjustes();
        partial void OnSyncDirectionIndexChanged(int value) => AplicarAjustes();
        partial void OnFilterColumnsChanged(bool value) => AplicarAjustes();
        partial void OnFilterBeamsChanged(bool value) => AplicarAjustes();
        partial void OnFilterBracesChanged(bool value) => AplicarAjustes();
        partial void OnFilterFloorsChanged(bool value) => AplicarAjustes();
        partial void OnFilterWallsChanged(bool value) => AplicarAjustes();
        partial void OnFilterFoundationsChanged(bool value) => AplicarAjustes();

        /// <summary>Categorías estructurales que hay que recoger de Revit, según el filtro marcado.</summary>
        private IReadOnlyList<RevitElementCategory> Categorias()
            => CsiExtractor.Categorias.Where(c => _engine.Settings.Incluye(c)).ToList();

        /// <summary>
        /// Connects directly to the program. It finds an executable when none is running and no
        /// path is set, connects under the lock, and then rebuilds links, loads case names, reads
        /// the lock state and resumes the engine.
        /// </summary>
        [RelayCommand]
        private async Task ConnectAsync()
        {
            if (!CanConnect) return;
            IsConnecting = true;
            try
            {
                using (BusyIndicator.Begin2(string.Format(Lang.Get("CSI_BusyConectando"), Producto.Nombre), ""))
                {
                    // A running process decides between attaching to it and launching from the
                    // path.
                    bool enEjecucion = Process.GetProcessesByName(Producto.Proceso).Length != 0;
                    if (!enEjecucion && string.IsNullOrWhiteSpace(HostExecutablePath))
                    {
                        ConnectionStatusText = Lang.Get("CSI_EstBuscando");
                        // The search runs off the UI thread. A null result ends the attempt with
                        // an error and leaves the path empty.
                        string? encontrada = await Task.Run(() => Producto.BuscarEjecutable());
                        if (encontrada == null)
                        {
                            ConnectionStatusText = Lang.Get("CSI_EstNoEncontrado");
                            AddEvent(SyncSeverity.Error, string.Format(Lang.Get("CSI_MsgNoInstalado"), Producto.Nombre));
                            return;
                        }
                        HostExecutablePath = encontrada;
                    }

                    ConnectionStatusText = Lang.Get("CSI_EstConectando");
                    // Copied into a local so the background lambda never reads the bound property.
                    string ruta = HostExecutablePath;
                    bool conectado = await Task.Run(() =>
                    {
                        lock (_etabs.Cerrojo)
                        {
                            // Attaches when the process already runs or no path is known.
                            // Otherwise it launches from the path, and the progress messages it
                            // reports reach the status text through EnUi.
                            return enEjecucion || string.IsNullOrWhiteSpace(ruta)
                                ? _etabs.Connect()
                                : _etabs.Connect(ruta, m => EnUi(() => ConnectionStatusText = m));
                        }
                    });
                    if (!conectado)
                    {
                        // A failure while the plug-in is alive is only a warning, because sending
                        // through the bridge still works.
                        ConnectionStatusText = PluginActivo ? Lang.Get("CSI_EstSoloComplemento") : Lang.Get("CSI_EstFallo");
                        AddEvent(PluginActivo ? SyncSeverity.Warning : SyncSeverity.Error,
                            string.Format(Lang.Get("CSI_MsgFalloConexion"), Producto.Nombre, _etabs.LastError));
                        if (PluginActivo)
                            AddEvent(SyncSeverity.Info, string.Format(Lang.Get("CSI_MsgSoloComplemento"), Producto.Nombre));
                        return;
                    }

                    IsConnected = true;
                    HostVersion = _etabs.VersionString;
                    HostModelPath = _etabs.ModelPath;
                    ConnectionStatusText = string.Format(Lang.Get("CSI_EstConectado"), Producto.Nombre, HostVersion);
                    // The mapping cache is reset before rebuilding, since the model on the other
                    // side may not be the one seen before.
                    _mapping.ReiniciarCache();
                    // Order matters: the rebuild also sets _csiVacio, which is read at the end,
                    // and the case names need the connection to be up.
                    await ReconstruirVinculosAsync();
                    await CargarCasosAsync();
                    ModeloBloqueado = await LeerBloqueoAsync();
                    AddEvent(SyncSeverity.Info, string.Format(Lang.Get("CSI_MsgConectado"), Producto.Nombre, HostVersion, MappedElementCount));
                    // Now that IsConnected is true, the poller can start if the settings allow it.
                    ActualizarSondeo();
                    _engine.Reanudar();
                    // An empty program model may trigger an automatic full send, subject to the
                    // checks in EnviarSiEstaVacio.
                    EnviarSiEstaVacio(_csiVacio);
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a failure status and an error event. The finally block
                // still clears IsConnecting.
                ConnectionStatusText = Lang.Get("CSI_EstFallo");
                AddEvent(SyncSeverity.Error, ex.Message);
            }
            finally
            {
                IsConnecting = false;
                ActualizarIndicadores();
            }
        }

        [RelayCommand]
        private async Task DisconnectAsync()
        {
            // The poller is stopped first, so it does not poll while the connection closes. The
            // disconnect waits for the lock, so calls already running finish first.
            _poller.Stop();
            await Task.Run(() => { lock (_etabs.Cerrojo) _etabs.Disconnect(); });
            IsConnected = false;
            ModeloBloqueado = false;
            HostVersion = string.Empty;
            HostModelPath = string.Empty;
            // Results are cleared as well, unlike on a lost connection, where they stay visible.
            HasResults = false;
            ConnectionStatusText = Lang.Get("CSI_EstDesconectado");
            AddEvent(SyncSeverity.Info, string.Format(Lang.Get("CSI_MsgDesconectado"), Producto.Nombre));
            ActualizarIndicadores();
        }

        /// <summary>Vuelve a emparejar los elementos de Revit con las barras y placas que hay en el CSI.</summary>
        private async Task ReconstruirVinculosAsync()
        {
            // Collects every extractor category, not only the ticked ones.
            List<ElementTransferData> datos = await _revit.CollectStructuralElementsAsync(CsiExtractor.Categorias);
            await Task.Run(() =>
            {
                lock (_etabs.Cerrojo)
                {
                    // Labels are compared ignoring case, so "B12" and "b12" count as the same
                    // frame.
                    HashSet<string> barras = new(_etabs.GetAllFrameLabels(), StringComparer.OrdinalIgnoreCase);
                    HashSet<string> placas = new(_etabs.GetAllShellLabels(), StringComparer.OrdinalIgnoreCase);
                    // Records whether the program's model holds nothing, for the initial-send
                    // check in ConnectAsync.
                    _csiVacio = barras.Count + placas.Count == 0;
                    _mapping.Reconstruir(datos, barras, placas);
                }
                // Labels are saved after the lock has been released.
                _mapping.GuardarEtiquetas();
            });
            ActualizarContadores();
        }

        /// <summary>
        /// Reads case and combination names in one locked call. Cases are listed first, then
        /// combinations. The previous choice is kept if still listed; otherwise the first name is
        /// chosen, or an empty string if there are none.
        /// </summary>
        private async Task CargarCasosAsync()
        {
            (string[] casos, string[] combos) = await Task.Run(() =>
            {
                lock (_etabs.Cerrojo)
                {
                    return (_etabs.GetLoadCaseNames(), _etabs.GetLoadCombinationNames());
                }
            });
            string previo = SelectedLoadCase;
            LoadCases.Clear();
            foreach (string n in casos.Concat(combos)) LoadCases.Add(n);
            SelectedLoadCase = LoadCases.Contains(previo) ? previo : LoadCases.FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Runs when the engine reports a lost connection. It returns early if already
        /// disconnected, so repeated reports act once. The disconnect is started under the lock
        /// without waiting, so the view updates at once.
        /// </summary>
        private void AlPerderConexion()
        {
            if (!IsConnected) return;
            _poller.Stop();
            _ = Task.Run(() => { lock (_etabs.Cerrojo) _etabs.Disconnect(); });
            IsConnected = false;
            ConnectionStatusText = Lang.Get("CSI_EstPerdida");
            ActualizarIndicadores();
        }

        [RelayCommand]
        private void BrowseHost()
        {
            // The suggested file name is the product's process name with ".exe" added.
            OpenFileDialog dialogo = new()
            {
                Title = string.Format(Lang.Get("CSI_ElegirEjecutable"), Producto.Nombre),
                Filter = Lang.Get("CSI_FiltroEjecutable"),
                FileName = Producto.Proceso + ".exe",
            };
            // Choosing a file sets the path, which also saves the settings.
            if (Dialogo(dialogo)) HostExecutablePath = dialogo.FileName;
        }

        /// <summary>
        /// Shows the dialog owned by Ventana when it is set, so it stays above the view. Any result
        /// other than true counts as cancelled.
        /// </summary>
        private bool Dialogo(CommonDialog dlg)
            => (Ventana != null ? dlg.ShowDialog(Ventana) : dlg.ShowDialog()) == true;

        /// <summary>
        /// Reports locked only while still connected, so it returns false after the connection
        /// drops.
        /// </summary>
        private Task<bool> LeerBloqueoAsync() => Task.Run(() =>
        {
            lock (_etabs.Cerrojo) return _etabs.IsConnected && _etabs.ModeloBloqueado;
        });

        [RelayCommand]
        private async Task DesbloquearAsync()
        {
            if (!IsConnected) return;
            // There is a single option, so index 0 confirms. Any other value, including closing
            // the dialog, cancels.
            int sel = OpcionesWindow.Preguntar(Ventana, Titulo, string.Format(Lang.Get("CSI_DesbloquearPregunta"), Producto.Nombre), [
                (Lang.Get("CSI_DesbloquearSi"), string.Format(Lang.Get("CSI_DesbloquearSiDet"), Producto.Nombre)),
            ]);
            if (sel != 0) return;

            bool ok = await Task.Run(() =>
            {
                lock (_etabs.Cerrojo) return _etabs.Desbloquear();
            });
            // Failure marks the model as locked. Success clears the lock, hides results through
            // HasResults and resumes the engine.
            ModeloBloqueado = !ok;
            HasResults = HasResults && !ok;
            AddEvent(ok ? SyncSeverity.Info : SyncSeverity.Error,
                string.Format(Lang.Get(ok ? "CSI_MsgDesbloqueado" : "CSI_MsgNoDesbloqueado"), Producto.Nombre));
            if (ok) _engine.Reanudar();
            ActualizarIndicadores();
        }

        /// <summary>Manda el modelo de Revit entero: por el motor si hay conexión directa, o como paquete al complemento.</summary>
        [RelayCommand]
        private async Task FullSyncAsync()
        {
            // Returns at once while a sync, import or rebar export holds IsSyncing.
            if (IsSyncing) return;
            if (!PuedeSincronizar)
            {
                Dialogs.ShowWarning(string.Format(Lang.Get("CSI_MsgSinCanal"), Producto.Nombre), Titulo, null);
                return;
            }
            IsSyncing = true;
            SyncProgress = 0;
            try
            {
                using (BusyIndicator.Begin2(string.Format(Lang.Get("CSI_BusyCompleta"), Producto.Nombre), ""))
                {
                    // Only the ticked categories are collected. An empty list ends the send with
                    // an info event.
                    List<ElementTransferData> datos = await _revit.CollectStructuralElementsAsync(Categorias());
                    if (datos.Count == 0)
                    {
                        AddEvent(SyncSeverity.Info, Lang.Get("CSI_MsgSinElementos"));
                        return;
                    }

                    // Without a direct connection, the data goes to the plug-in as a package file.
                    if (!IsConnected)
                    {
                        // The package is built from the element data. Levels and computed loads
                        // are added on background tasks.
                        BridgeModel modelo = CsiExtractor.APuente(datos, null);
                        modelo.Niveles.AddRange(await Task.Run(() => _revit.GetLevels()));
                        modelo.Cargas.AddRange(await Task.Run(() => _revit.CalcularCargas(datos)));
                        string ruta = await Task.Run(() =>
                        {
                            // Old packages are removed before saving. An empty returned path means
                            // the save failed.
                            BridgeModel.Cleanup();
                            return BridgeModel.Save(modelo);
                        });
                        if (ruta.Length == 0 || _agent == null)
                        {
                            AddEvent(SyncSeverity.Error, Lang.Get("CSI_MsgPaqueteFallo"));
                            return;
                        }
                        // PushAll asks the plug-in to take the whole package. Its reply comes
                        // later through RespuestaComplemento; the event logged here only records
                        // that it was sent.
                        BridgeCommand comando = new() { Target = Producto.App, Verb = BridgeVerb.PushAll };
                        comando.Payload["modelPath"] = ruta;
                        _agent.Enviar(comando, RespuestaComplemento);
                        AddEvent(SyncSeverity.Info, string.Format(Lang.Get("CSI_MsgEnviadoComplemento"), modelo.Count, Producto.Nombre));
                        return;
                    }

                    // With a direct connection, the engine sends the elements itself and reports
                    // progress as a fraction.
                    await _engine.FullSyncAsync(datos, p => EnUi(() => SyncProgress = p * 100));
                    ActualizarContadores();
                }
            }
            catch (Exception ex)
            {
                AddEvent(SyncSeverity.Error, string.Format(Lang.Get("CSI_MsgCompletaFallo"), ex.Message));
                // After a failure the lock state is read again, so the indicators match the
                // program.
                if (IsConnected) ModeloBloqueado = await LeerBloqueoAsync();
            }
            finally
            {
                IsSyncing = false;
                // Progress is set to 100 on every path, including early returns and failures.
                SyncProgress = 100;
            }
        }

        [RelayCommand]
        private async Task SyncNowAsync()
        {
            if (IsSyncing) return;
            IsSyncing = true;
            try
            {
                // The "nothing pending" message appears only when the engine reports no successes,
                // no failures and no pending changes remain.
                SyncResult r = await _engine.SyncNowAsync();
                if (r.SuccessCount + r.FailureCount == 0 && PendingChanges == 0)
                    AddEvent(SyncSeverity.Info, Lang.Get("CSI_MsgNadaPendiente"));
            }
            finally { IsSyncing = false; ActualizarContadores(); }
        }

        /// <summary>Compara Revit con el CSI y deja elegir qué lado manda en cada tipo de diferencia.</summary>
        [RelayCommand]
        private async Task RevisarDiferenciasAsync()
        {
            // The comparison reads frames and shells from the program, so it needs the direct
            // connection.
            if (!IsConnected)
            {
                Dialogs.ShowWarning(string.Format(Lang.Get("CSI_MsgRequiereCom"), Producto.Nombre), Titulo, null);
                return;
            }

            CsiDiferencias dif;
            try
            {
            using (BusyIndicator.Begin2(string.Format(Lang.Get("CSI_BusyComparando"), Producto.Nombre), ""))
            {
                // Revit elements are collected first. Frames and shell labels are then read in one
                // locked call inside the UnidadesSI scope.
                List<ElementTransferData> datos = await _revit.CollectStructuralElementsAsync(Categorias());
                (IReadOnlyList<CsiBarra> barras, HashSet<string> placas) = await Task.Run<(IReadOnlyList<CsiBarra>, HashSet<string>)>(() =>
                {
                    lock (_etabs.Cerrojo)
                    using (_etabs.UnidadesSI())
                    {
                        return (_etabs.LeerBarras(), new HashSet<string>(_etabs.GetAllShellLabels(), StringComparer.OrdinalIgnoreCase));
                    }
                });
                // The result splits into Distintos, SinVincular, BorradosEnCsi and NuevosEnCsi,
                // which drive the options below.
                dif = CsiRevision.Calcular(datos, barras, placas, _mapping);
            }
            }
            catch (Exception ex)
            {
                AddEvent(SyncSeverity.Error, ex.Message);
                return;
            }

            // Counters take the comparison's numbers even if the user later dismisses the dialog.
            OrphanCount = dif.BorradosEnCsi.Count;
            NuevosEnCsi = dif.NuevosEnCsi.Count;
            if (dif.Total == 0)
            {
                Dialogs.ShowInfo(string.Format(Lang.Get("CSI_DifNinguna"), Producto.Nombre), Titulo, null);
                return;
            }

            // Each option pairs a label and a detail with the action to run if it is picked. Only
            // options with something to act on are added.
            List<(string Texto, string Detalle, Func<Task<string>> Accion)> opciones = new();
            // Revit wins over both differing and unlinked elements. For example, 3 differing and 2
            // unlinked give one option whose detail carries 3 and 2.
            if (dif.Distintos.Count + dif.SinVincular.Count > 0)
                opciones.Add((string.Format(Lang.Get("CSI_DifRevitManda"), Producto.Nombre),
                    string.Format(Lang.Get("CSI_DifRevitMandaDet"), dif.Distintos.Count, dif.SinVincular.Count),
                    () => AplicarRevitEnCsiAsync(dif)));
            // The option where the program wins only covers differing elements.
            if (dif.Distintos.Count > 0)
                opciones.Add((string.Format(Lang.Get("CSI_DifCsiManda"), Producto.Nombre),
                    string.Format(Lang.Get("CSI_DifCsiMandaDet"), dif.Distintos.Count),
                    () => AplicarCsiEnRevitAsync(dif)));
            // Elements deleted in the program can either be sent again or deleted from Revit too.
            if (dif.BorradosEnCsi.Count > 0)
            {
                opciones.Add((string.Format(Lang.Get("CSI_DifReenviar"), Producto.Nombre),
                    string.Format(Lang.Get("CSI_DifReenviarDet"), dif.BorradosEnCsi.Count),
                    () => ReenviarBorradosAsync(dif)));
                opciones.Add((Lang.Get("CSI_DifBorrar"),
                    string.Format(Lang.Get("CSI_DifBorrarDet"), dif.BorradosEnCsi.Count, Producto.Nombre),
                    () => BorrarEnRevitAsync(dif)));
            }

            string pregunta = string.Format(Lang.Get("CSI_DifPregunta"), Producto.Nombre, dif.Distintos.Count,
                dif.SinVincular.Count, dif.BorradosEnCsi.Count, dif.NuevosEnCsi.Count);
            // When no option applies, the summary appears in a timed dialog and nothing changes.
            if (opciones.Count == 0)
            {
                Dialogs.ShowTimed(pregunta, Titulo, 5);
                return;
            }

            // sel is an index into opciones. A negative value means the dialog was dismissed.
            int sel = OpcionesWindow.Preguntar(Ventana, Titulo, pregunta, opciones.Select(o => (o.Texto, o.Detalle)).ToArray());
            if (sel < 0) return;

            try
            {
                string mensaje;
                using (BusyIndicator.Begin2(opciones[sel].Texto, ""))
                    mensaje = await opciones[sel].Accion();
                AddEvent(SyncSeverity.Info, mensaje);
            }
            catch (Exception ex) { AddEvent(SyncSeverity.Error, ex.Message); }

            // The poller takes a fresh snapshot in the background after the chosen action, without
            // being awaited.
            _ = Task.Run(() => _poller.TakeSnapshot());
            ActualizarContadores();
        }

        /// <summary>Lleva al CSI lo que Revit tiene distinto o sin vincular.</summary>
        private Task<string> AplicarRevitEnCsiAsync(CsiDiferencias dif) => Task.Run(() =>
        {
            // Only successful updates and mappings are counted. For example, 4 differing of which
            // 3 update, plus 2 unlinked that both map, gives 5.
            int actualizados = 0;
            lock (_etabs.Cerrojo)
            using (_etabs.UnidadesSI())
            {
                foreach ((ElementTransferData d, CsiBarra _) in dif.Distintos)
                    if (_mapping.UpdateElement(d)) actualizados++;

                foreach (ElementTransferData d in dif.SinVincular)
                    if (_mapping.MapElement(d).Status == MappingStatus.Mapped) actualizados++;

                // The view is refreshed once, after all writes, while still holding the lock.
                _etabs.RefreshView();
            }
            // Labels are saved after the lock is released.
            _mapping.GuardarEtiquetas();
            return string.Format(Lang.Get("CSI_MsgRevitAplicado"), actualizados, Producto.Nombre);
        });

        /// <summary>
        /// Applies each differing frame from the program onto its Revit element in one transaction.
        /// An element counts as done if it moved or changed type. Those with no equivalent type are
        /// counted separately and appended to the message.
        /// </summary>
        private async Task<string> AplicarCsiEnRevitAsync(CsiDiferencias dif)
        {
            int hechos = 0, sinTipo = 0;
            await _revit.ExecuteInTransactionAsync(string.Format(Lang.Get("CSI_TxDesdeCsi"), Producto.Nombre), doc =>
            {
                foreach ((ElementTransferData d, CsiBarra b) in dif.Distintos)
                {
                    CsiRevit.ResultadoBarra r = CsiRevit.AplicarBarra(doc, d.Mapping.RevitElementId, b);
                    if (r.Movido || r.TipoCambiado) hechos++;
                    if (r.SinTipoEquivalente) sinTipo++;
                }
            });
            string texto = string.Format(Lang.Get("CSI_PollAplicados"), hechos, Producto.Nombre, 0);
            return sinTipo > 0 ? texto + " · " + string.Format(Lang.Get("CSI_PollSinTipo"), sinTipo, Producto.Nombre) : texto;
        }

        /// <summary>Vuelve a mandar al CSI los elementos que se borraron allí pero siguen en Revit.</summary>
        private async Task<string> ReenviarBorradosAsync(CsiDiferencias dif)
        {
            // Data is collected again from Revit for all categories and narrowed to the deleted
            // ids, so the resend uses current Revit data.
            var ids = dif.BorradosEnCsi.Select(m => m.RevitElementId).ToHashSet();
            var datos = (await _revit.CollectStructuralElementsAsync(CsiExtractor.Categorias)).Where(d => ids.Contains(d.Mapping.RevitElementId)).ToList();
            return await Task.Run(() =>
            {
                int enviados = 0;
                lock (_etabs.Cerrojo)
                using (_etabs.UnidadesSI())
                {
                    foreach (ElementTransferData d in datos)
                    {
                        // Each element goes through UpdateElement, and only successes are counted.
                        if (_mapping.UpdateElement(d)) enviados++;
                    }
                    _etabs.RefreshView();
                }
                _mapping.GuardarEtiquetas();
                return string.Format(Lang.Get("CSI_MsgRevitAplicado"), enviados, Producto.Nombre);
            });
        }

        /// <summary>
        /// Deletes the elements in one Revit transaction. Mappings are released only if it commits,
        /// so a failed transaction leaves the map as it was. The reported count is what
        /// CsiRevit.Borrar returned.
        /// </summary>
        private async Task<string> BorrarEnRevitAsync(CsiDiferencias dif)
        {
            var ids = dif.BorradosEnCsi.Select(m => m.RevitElementId).ToList();
            int borrados = 0;
            bool ok = await _revit.ExecuteInTransactionAsync(string.Format(Lang.Get("CSI_TxBorrar"), Producto.Nombre), doc =>
            {
                borrados = CsiRevit.Borrar(doc, ids);
            });
            if (ok) foreach (long id in ids) _mapping.Soltar(id);
            return string.Format(Lang.Get("CSI_MsgBorradosRevit"), borrados);
        }

        /// <summary>Guarda la envolvente de fuerzas de las combinaciones para el diseño del refuerzo.</summary>
        [RelayCommand]
        private async Task LlevarARebarAsync()
        {
            // Shares IsSyncing with syncs and imports, so none of them overlap.
            if (!IsConnected || IsSyncing) return;
            IsSyncing = true;
            try
            {
                // The active document's title is read on the calling thread, before the background
                // work starts. It names the saved envelope.
                string documento = _revit.ActiveDocument?.Title ?? string.Empty;
                ResultadosModelo? envolvente;
                using (BusyIndicator.Begin2(string.Format(Lang.Get("CSI_BusyRebar"), Producto.Nombre), ""))
                    envolvente = await Task.Run<ResultadosModelo?>(() =>
                    {
                        // Results are imported on demand when none are cached. If still none
                        // exist, the envelope is null.
                        if (_resultados.CurrentResults == null) _resultados.ImportResults(null);
                        AnalysisResultSet? r = _resultados.CurrentResults;
                        if (r == null) return null;
                        // The envelope uses combinations only; if there are none, every load case
                        // is used. For example, cases D and L plus one combination yield just that
                        // combination.
                        List<string> casos = r.LoadCases.Where(c => c.IsCombination).Select(c => c.Name).ToList();
                        if (casos.Count == 0) casos = r.LoadCases.Select(c => c.Name).ToList();
                        // Forces from every chosen case are folded per element into the
                        // accumulator. The result is tagged with the product name and model path.
                        AcumuladorEnvolvente acumulador = new();
                        foreach (string caso in casos)
                            foreach (MemberForceResult f in _resultados.FuerzasDeCaso(caso))
                                acumulador.Agregar(f.RevitElementId, f.FrameLabel, caso, f.AxialPKN, f.ShearV2KN, f.ShearV3KN,
                                    f.TorsionKNm, f.MomentM2KNm, f.MomentM3KNm);
                        return acumulador.Resultado(Producto.Nombre, _etabs.ModelPath);
                    });

                if (envolvente == null)
                {
                    Dialogs.ShowWarning(string.Format(Lang.Get("CSI_MsgSinResultados"), Producto.Nombre), Titulo, null);
                    return;
                }
                // Results that produced no frame entries are reported apart from having no results
                // at all.
                if (envolvente.Elementos.Count == 0)
                {
                    Dialogs.ShowWarning(Lang.Get("CSI_MsgRebarSinBarras"), Titulo, null);
                    return;
                }

                // Saved under the document's title. The returned path goes to the log.
                string ruta = ResultadosEtabs.Guardar(documento, envolvente);
                AddEvent(SyncSeverity.Info, string.Format(Lang.Get("CSI_MsgRebar"), envolvente.Elementos.Count, envolvente.Combinaciones));
                RevitETABSLogger.Info("Resultados para Rebar: " + ruta);
                Dialogs.ShowInfo(string.Format(Lang.Get("CSI_MsgRebarExito"), envolvente.Elementos.Count, envolvente.Combinaciones, Producto.Nombre), Titulo, null);
            }
            catch (Exception ex) { AddEvent(SyncSeverity.Error, ex.Message); }
            finally { IsSyncing = false; }
        }

        [RelayCommand]
        private async Task ImportResultsAsync()
        {
            // Needs the direct connection and no other long task running.
            if (!IsConnected || IsSyncing) return;
            IsSyncing = true;
            SyncProgress = 0;
            try
            {
                AnalysisResultSet? resultados;
                using (BusyIndicator.Begin2(string.Format(Lang.Get("CSI_BusyResultados"), Producto.Nombre), ""))
                    resultados = await Task.Run(() => _resultados.ImportResults(p => EnUi(() => SyncProgress = p * 100)));

                if (resultados == null)
                {
                    Dialogs.ShowWarning(string.Format(Lang.Get("CSI_MsgSinResultados"), Producto.Nombre), Titulo, null);
                    return;
                }
                MostrarResultados(resultados);
                AddEvent(SyncSeverity.Info, string.Format(Lang.Get("CSI_MsgResultados"), resultados.LoadCases.Count, resultados.BaseReactions.Count));
            }
            catch (Exception ex) { AddEvent(SyncSeverity.Error, ex.Message); }
            finally { IsSyncing = false; }
        }

        [RelayCommand]
        private async Task AnalizarAsync()
        {
            if (!IsConnected || IsSyncing) return;
            // The program must have a saved model path before it can analyse.
            if (string.IsNullOrWhiteSpace(_etabs.ModelPath))
            {
                Dialogs.ShowWarning(string.Format(Lang.Get("CSI_MsgGuardarAntes"), Producto.Nombre), Titulo, null);
                return;
            }

            bool ok;
            using (BusyIndicator.Begin2(string.Format(Lang.Get("CSI_BusyAnalizando"), Producto.Nombre), ""))
                ok = await Task.Run(() =>
                {
                    lock (_etabs.Cerrojo) return _etabs.RunAnalysis();
                });
            // Tras un análisis correcto el programa deja el modelo bloqueado
            ModeloBloqueado = ok || await LeerBloqueoAsync();
            if (!ok)
            {
                AddEvent(SyncSeverity.Error, string.Format(Lang.Get("CSI_MsgAnalisisFallo"), Producto.Nombre));
                return;
            }
            AddEvent(SyncSeverity.Info, string.Format(Lang.Get("CSI_MsgAnalisisOk"), Producto.Nombre));
            // A successful analysis goes straight into importing the results.
            await ImportResultsAsync();
        }

        /// <summary>
        /// Shows imported results: summary, base reactions and case names, keeping the previous
        /// case if it is still present. Charts are built only for products with storeys.
        /// </summary>
        private void MostrarResultados(AnalysisResultSet r)
        {
            HasResults = true;
            AnalysisSummary = _resultados.CurrentSummary;
            BaseReactions.Clear();
            foreach (var br in r.BaseReactions) BaseReactions.Add(br);
            string? previo = SelectedLoadCase;
            LoadCases.Clear();
            foreach (var lc in r.LoadCases) LoadCases.Add(lc.Name);
            SelectedLoadCase = LoadCases.Contains(previo) ? previo : LoadCases.FirstOrDefault() ?? string.Empty;

            if (TienePisos)
            {
                // Storey shear: for each storey, the largest absolute Vx and Vy over all its rows.
                // For example, rows with Vx −120 and 90 give 120. Storeys appear in the order they
                // are first met.
                StoryForcesPlot = Grafico(Lang.Get("CSI_GrafCortante"), Lang.Get("CSI_GrafCortanteEje"),
                    r.StoryForces.GroupBy(f => f.StoryName)
                    .Select(g => (g.Key, g.Max(f => Math.Abs(f.ShearVxKN)), g.Max(f => Math.Abs(f.ShearVyKN)))).ToList());
                // Drift: for each storey, the largest absolute ratio among rows marked "X" and
                // among rows marked "Y". A direction with no rows gives 0 through DefaultIfEmpty.
                StoryDriftsPlot = Grafico(Lang.Get("CSI_GrafDeriva"), Lang.Get("CSI_GrafDerivaEje"),
                    r.StoryDrifts.GroupBy(d => d.StoryName).Select(g => (g.Key,
                        g.Where(d => d.Direction == "X").Select(d => Math.Abs(d.DriftRatio)).DefaultIfEmpty(0).Max(),
                        g.Where(d => d.Direction == "Y").Select(d => Math.Abs(d.DriftRatio)).DefaultIfEmpty(0).Max())).ToList());
            }
        }

        /// <summary>Color de un recurso del tema, para que el gráfico siga los colores de la ventana.</summary>
        private static OxyColor ColorTema(string clave)
        {
            System.Windows.Media.Color? color = (Application.Current?.TryFindResource(clave) as SolidColorBrush)?.Color
                        ?? (Application.Current?.TryFindResource(clave) as System.Windows.Media.Color?);
            return color is { } c ? OxyColor.FromArgb(c.A, c.R, c.G, c.B) : OxyColors.Automatic;
        }

        /// <summary>
        /// Horizontal bar chart with categories on the left axis and one X series and one Y series.
        /// Bars are added in row order, so the i-th row's values sit at the i-th category.
        /// </summary>
        private static PlotModel Grafico(string titulo, string eje, IReadOnlyList<(string, double, double)> filas)
        {
            OxyColor texto = ColorTema("MacOSText");
            OxyColor marco = ColorTema("MacOSGray3");
            PlotModel m = new() { Title = titulo, TitleFontSize = 12, TextColor = texto, PlotAreaBorderColor = marco, IsLegendVisible = true };
            m.Axes.Add(new CategoryAxis { Position = AxisPosition.Left, ItemsSource = filas.Select(f => f.Item1).ToArray(),
                TextColor = texto, TicklineColor = marco, AxislineColor = marco });
            m.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = eje, TextColor = texto,
                TicklineColor = marco, AxislineColor = marco, MajorGridlineStyle = LineStyle.Dot, MajorGridlineColor = marco });
            BarSeries x = new() { Title = "X", FillColor = ColorTema("MacOSBlue") };
            BarSeries y = new() { Title = "Y", FillColor = ColorTema("MacOSOrange") };
            foreach (var f in filas) { x.Items.Add(new BarItem(f.Item2)); y.Items.Add(new BarItem(f.Item3)); }
            m.Series.Add(x);
            m.Series.Add(y);
            return m;
        }

        /// <summary>Pinta los elementos de Revit según la componente de fuerza elegida en el caso seleccionado.</summary>
        [RelayCommand]
        private async Task ApplyOverlayAsync()
        {
            // Needs shown results and a chosen case; otherwise nothing happens.
            if (!HasResults || string.IsNullOrEmpty(SelectedLoadCase)) return;
            try
            {
                string caso = SelectedLoadCase;
                // Index clamped to the six components, so 7 becomes 5.
                ForceComponent componente = (ForceComponent)Math.Max(0, Math.Min(5, ComponenteIndex));
                IReadOnlyList<MemberForceResult> fuerzas;
                using (BusyIndicator.Begin2(string.Format(Lang.Get("CSI_BusyFuerzas"), caso), ""))
                    fuerzas = await Task.Run(() => _resultados.FuerzasDeCaso(caso));

                // One value per Revit element for the chosen component. An empty map means this
                // case has no forces.
                Dictionary<long, double> valores = CsiResultados.PorElemento(fuerzas, componente);
                if (valores.Count == 0)
                {
                    Dialogs.ShowWarning(string.Format(Lang.Get("CSI_MsgSinFuerzas"), caso), Titulo, null);
                    return;
                }

                // Colours spread between this case's own minimum and maximum, so the scale is
                // relative to the values shown.
                double min = valores.Values.Min();
                double max = valores.Values.Max();
                Dictionary<long, (byte, byte, byte)> colores = valores.ToDictionary(kv => kv.Key, kv => CsiResultados.Escala(kv.Value, min, max));
                // Returns how many elements were actually painted.
                int pintados = await _revit.AplicarColoresAsync(colores);
                AnalysisSummary = _resultados.CurrentSummary;
                AddEvent(SyncSeverity.Info, string.Format(Lang.Get("CSI_MsgColores"), pintados, Componentes[(int)componente], caso, min, max));
            }
            catch (Exception ex) { AddEvent(SyncSeverity.Error, ex.Message); }
        }

        [RelayCommand]
        private async Task ClearOverlayAsync()
        {
            int limpiados = await _revit.LimpiarColoresAsync();
            AddEvent(SyncSeverity.Info, string.Format(Lang.Get("CSI_MsgColoresQuitados"), limpiados));
        }

        [RelayCommand]
        private void ExportReport()
        {
            // Needs both a result set and a summary; otherwise the export does nothing.
            AnalysisResultSet? r = _resultados.CurrentResults;
            AnalysisSummary? s = _resultados.CurrentSummary;
            if (r == null || s == null) return;

            SaveFileDialog dialogo = new()
            {
                Title = Lang.Get("CSI_ReporteTitulo"),
                Filter = Lang.Get("CSI_ReporteFiltro"),
                FileName = $"{Producto.Nombre}_{DateTime.Now:yyyyMMdd_HHmm}",
            };
            if (!Dialogo(dialogo)) return;

            try
            {
                using (BusyIndicator.Begin2(Lang.Get("CSI_BusyReporte"), ""))
                    _reportes.Export(Producto.Nombre, r, s,
                    dialogo.FilterIndex == 2 ? ReportFormat.Excel : ReportFormat.PDF,
                    dialogo.FileName, IsMetric ? UnitSystem.Metric : UnitSystem.Imperial);
                AddEvent(SyncSeverity.Info, string.Format(Lang.Get("CSI_MsgReporte"), dialogo.FileName));
            }
            catch (Exception ex) { AddEvent(SyncSeverity.Error, string.Format(Lang.Get("CSI_MsgReporteFallo"), ex.Message)); }
        }

        [RelayCommand]
        private void OpenLogFolder()
        {
            try
            {
                // The folder is created first, so opening it does not fail because it is missing.
                // Errors only go to the log.
                Directory.CreateDirectory(Config.LogPath);
                Process.Start(new ProcessStartInfo(Config.LogPath) { UseShellExecute = true });
            }
            catch (Exception ex) { RevitETABSLogger.Error("PuenteCsiViewModel.OpenLogFolder", ex); }
        }

        // --- Puente de bajo nivel con el complemento vivo ---

        private void IniciarPuente(UIApplication uiApp, Document doc)
        {
            try
            {
                _agent = BridgeHost.Acquire(uiApp);
                _agent.UpdateModelPath(doc);
                BridgeHost.HostCallbacks adaptador = _agent.GetCallbacks(Producto.App);
                // Commands triggered by the plug-in run on the UI thread, just like button clicks.
                adaptador.SetLiveSync = on => EnUi(() => AutoSyncEnabled = on);
                adaptador.SyncNow = () => EnUi(() => SyncNowCommand.Execute(null));
                adaptador.PushAll = () => EnUi(() => FullSyncCommand.Execute(null));
                // Seleccionar en el modelo lo que se seleccionó en el programa: los ids llegan por el puente.
                adaptador.SelectElements = (csv, _) =>
                {
                    // Text is split on commas, semicolons or spaces. Tokens that do not parse or
                    // are not positive are dropped. For example, "12, abc;0 40" gives 12 and 40.
                    List<long> ids = (csv ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(t => long.TryParse(t, out long id) ? id : 0L).Where(id => id > 0).ToList();
                    // Selection starts without being awaited.
                    if (ids.Count > 0) _revit.SeleccionarAsync(ids, true).ContinueWith(tarea => { }, TaskScheduler.Default);
                };
                // The host is shared, so messages from other products are ignored.
                _agent.RemoteCommandReceived += (origen, mensaje) =>
                {
                    if (origen == Producto.App) EnUi(() => AddEvent(SyncSeverity.Info, mensaje));
                };
                // Set here because the earlier AplicarAjustes ran before any host existed.
                _agent.SetLiveSyncFor(Producto.App, AutoSyncEnabled && _engine.Settings.EnviaRevit);
                _seleccion.EnviarPorPuente = EnviarSeleccionPorPuente;
            }
            catch (Exception ex)
            {
                AddEvent(SyncSeverity.Warning, string.Format(Lang.Get("CSI_MsgPuenteFallo"), ex.Message));
            }
        }

        /// <summary>Manda el modelo al complemento por el puente, si el complemento está vivo.</summary>
        private bool EnviarPorPuente(BridgeModel m)
        {
            // No host, or no live state for this product, makes the engine get false.
            if (_agent == null || BridgeChannel.ReadLiveState(Producto.App) == null) return false;
            BridgeModel.Cleanup();
            string ruta = BridgeModel.Save(m);
            if (ruta.Length == 0) return false;
            BridgeCommand comando = new() { Target = Producto.App, Verb = BridgeVerb.SyncNow };
            comando.Payload["modelPath"] = ruta;
            // Success means Enviar returned a non-empty string. The reply itself comes later
            // through RespuestaComplemento.
            return _agent.Enviar(comando, RespuestaComplemento).Length > 0;
        }

        /// <summary>
        /// Revit selection goes to the plug-in only while it is alive. No reply handler is passed.
        /// </summary>
        private void EnviarSeleccionPorPuente(IReadOnlyCollection<long> ids)
        {
            if (_agent == null || !PluginActivo) return;
            BridgeCommand comando = new() { Target = Producto.App, Verb = BridgeVerb.SelectElements };
            comando.Payload["elementIds"] = string.Join(",", ids);
            _agent.Enviar(comando, null);
        }

        /// <summary>
        /// Plug-in replies may arrive off the UI thread. A failed reply keeps its message in
        /// _rechazo, which shows a warning until a later success or until the plug-in is gone.
        /// </summary>
        private void RespuestaComplemento(BridgeCommandResult r) => EnUi(() =>
        {
            _rechazo = r.Success ? null : r.Message;
            AddEvent(r.Success ? SyncSeverity.Info : SyncSeverity.Warning,
                string.Format(Lang.Get("CSI_MsgRespuestaComplemento"), Producto.Nombre, r.Message));
            ActualizarIndicadores();
        });

        /// <summary>
        /// Runs every two seconds. It detects the plug-in appearing or disappearing, logs each
        /// change once, copies the plug-in's model name and lock flag, and publishes this view's
        /// counts.
        /// </summary>
        private void RevisarComplemento()
        {
            BridgeHostState? estado = BridgeChannel.ReadLiveState(Producto.App);
            bool vivo = estado != null;
            if (vivo != PluginActivo)
            {
                PluginActivo = vivo;
                AddEvent(SyncSeverity.Info,
                    string.Format(Lang.Get(vivo ? "CSI_MsgComplementoVivo" : "CSI_MsgComplementoPerdido"), Producto.Nombre));
                if (vivo)
                {
                    _engine.Reanudar();
                    // Un modelo vacío en el complemento es la señal de que le toca recibir todo lo de Revit.
                    if (!IsConnected) EnviarSiEstaVacio(estado!.MappedElements == 0);
                }
            }
            // estado is non-null here whenever vivo is true.
            _modeloComplemento = vivo ? Path.GetFileNameWithoutExtension(estado!.ModelPath) : string.Empty;
            _complementoBloqueado = vivo && estado!.ModelLocked;
            if (!vivo) _rechazo = null;

            // Publica en el estado del puente lo que sabe esta vista
            if (_agent != null)
            {
                // Written every tick with the last values set by engine events or
                // ActualizarContadores.
                _agent.State.PendingChanges = PendingChanges;
                _agent.State.MappedElements = MappedElementCount;
            }
            ActualizarIndicadores();
        }

        /// <summary>
        /// Starts a full send only when the other side is empty, auto sync is on, the settings'
        /// EnviaRevit holds and no sync is running.
        /// </summary>
        private void EnviarSiEstaVacio(bool vacio)
        {
            if (!vacio || !AutoSyncEnabled || !_engine.Settings.EnviaRevit || IsSyncing) return;
            AddEvent(SyncSeverity.Info, string.Format(Lang.Get("CSI_MsgEnvioInicial"), Producto.Nombre));
            FullSyncCommand.Execute(null);
        }

        /// <summary>
        /// The poller runs only when connected, with auto sync on and with RecibeRevit allowed.
        /// Start and Stop are called only when the state has to change.
        /// </summary>
        private void ActualizarSondeo()
        {
            bool debeSondear = IsConnected && AutoSyncEnabled && _engine.Settings.RecibeRevit;
            if (debeSondear && !_poller.Activo) _poller.Start();
            else if (!debeSondear && _poller.Activo) _poller.Stop();
        }

        /// <summary>
        /// A Locked status sets the lock flag, but no other status clears it. Clearing happens on
        /// disconnect, on unlock or when the lock is read again.
        /// </summary>
        private void AlCambiarEstado(SyncStatus s)
        {
            if (s == SyncStatus.Locked) ModeloBloqueado = true;
            _estadoMotor = Lang.Get(s switch
            {
                SyncStatus.Syncing => "CSI_EstSincronizando",
                SyncStatus.Pending => "CSI_EstPendiente",
                SyncStatus.Locked => "CSI_EstBloqueado",
                SyncStatus.Error => "CSI_EstError",
                SyncStatus.Disconnected => "CSI_EstPerdida",
                _ => "CSI_EstInactivo",
            });
            ActualizarIndicadores();
        }

        /// <summary>
        /// Must run on the UI thread, since it sets bound properties.
        /// </summary>
        private void ActualizarContadores()
        {
            MappedElementCount = _mapping.MappedCount;
            OrphanCount = _mapping.OrphanCount;
            NuevosEnCsi = _poller.Nuevos;
            PendingChanges = _engine.PendingCount;
        }

        /// <summary>Refresca los indicadores de la ventana según estado y dirección.</summary>
        private void ActualizarIndicadores()
        {
            SyncSettings s = _engine.Settings;
            string txSinGuardar = Lang.Get("CSI_SinGuardar");

            // Send side, in order of precedence: disabled direction, paused, locked direct
            // connection, direct connection, plug-in, no channel. For example, connected and
            // locked with auto sync on shows the locked text with the "trabajando" dot.
            if (!s.EnviaRevit)
            {
                EstadoEnvio = Lang.Get("CSI_EnvDesactivado");
                PuntoEnvio = string.Empty;
            }
            else if (!AutoSyncEnabled)
            {
                EstadoEnvio = Lang.Get("CSI_EnvPausa");
                PuntoEnvio = string.Empty;
            }
            else if (ModeloBloqueado && IsConnected)
            {
                EstadoEnvio = Lang.Get("CSI_EstBloqueado");
                PuntoEnvio = "trabajando";
            }
            else if (IsConnected)
            {
                EstadoEnvio = Lang.Get("CSI_EnvCom");
                PuntoEnvio = "ok";
            }
            else if (PluginActivo)
            {
                EstadoEnvio = Lang.Get("CSI_EnvComplemento");
                PuntoEnvio = "ok";
            }
            else
            {
                EstadoEnvio = Lang.Get("CSI_EnvSinCanal");
                PuntoEnvio = string.Empty;
            }

            // Receiving is done by the poller, which needs the direct connection.
            if (!s.RecibeRevit)
            {
                EstadoRecepcion = Lang.Get("CSI_EnvDesactivado");
                PuntoRecepcion = string.Empty;
            }
            else if (!IsConnected)
            {
                EstadoRecepcion = Lang.Get("CSI_RecRequiereCom");
                PuntoRecepcion = string.Empty;
            }
            else if (_poller.Activo)
            {
                // Shows the poll interval in milliseconds.
                EstadoRecepcion = string.Format(Lang.Get("CSI_RecActivo"), _poller.IntervaloMs);
                PuntoRecepcion = "ok";
            }
            else
            {
                EstadoRecepcion = Lang.Get("CSI_EnvPausa");
                PuntoRecepcion = string.Empty;
            }

            // The connection card prefers the direct connection, then the plug-in, and shows the
            // model's file name or the unsaved text.
            if (IsConnected)
            {
                ResumenConexion = string.Format(Lang.Get("CSI_ConexionCom"), Producto.Nombre, HostVersion);
                DetalleConexion = string.IsNullOrEmpty(HostModelPath) ? txSinGuardar : Path.GetFileNameWithoutExtension(HostModelPath);
                PuntoConexion = ModeloBloqueado ? "trabajando" : "ok";
            }
            else if (PluginActivo)
            {
                ResumenConexion = string.Format(Lang.Get("CSI_ConexionComplemento"), Producto.Nombre);
                DetalleConexion = string.IsNullOrEmpty(_modeloComplemento) ? txSinGuardar : _modeloComplemento;
                PuntoConexion = _complementoBloqueado || _rechazo != null ? "trabajando" : "ok";
            }
            else
            {
                ResumenConexion = string.Format(Lang.Get("CSI_ConexionNinguna"), Producto.Nombre);
                DetalleConexion = IsConnecting ? ConnectionStatusText : Lang.Get("CSI_ConexionComoConectar");
                PuntoConexion = string.Empty;
            }

            // Warnings, in order of precedence: locked direct model, locked plug-in model,
            // rejected plug-in reply. The plug-in warnings only apply without a direct connection.
            PuedeDesbloquear = IsConnected && ModeloBloqueado;
            if (PuedeDesbloquear)
                AvisoTexto = string.Format(Lang.Get("CSI_AvisoBloqueadoCom"), Producto.Nombre);
            else if (!IsConnected && PluginActivo && _complementoBloqueado)
                AvisoTexto = string.Format(Lang.Get("CSI_AvisoBloqueadoComplemento"), Producto.Nombre);
            else if (!IsConnected && PluginActivo && _rechazo != null)
                AvisoTexto = string.Format(Lang.Get("CSI_AvisoRechazo"), Producto.Nombre, _rechazo);
            else
                AvisoTexto = string.Empty;
            HayAviso = AvisoTexto.Length > 0;

            bool hayCanal = IsConnected || PluginActivo;
            // Overall dot: engine error first, then syncing or any warning, then "ok" if any
            // channel exists.
            PuntoEstado = _engine.Status == SyncStatus.Error ? "error"
                : _engine.Status == SyncStatus.Syncing || HayAviso ? "trabajando"
                : hayCanal ? "ok" : string.Empty;
            // With a warning, the status shows the rejected text only when a rejection is the sole
            // cause; otherwise it shows the locked text.
            SyncStatusText = HayAviso
                ? Lang.Get(_rechazo != null && !_complementoBloqueado && !PuedeDesbloquear ? "CSI_EstRechazado" : "CSI_EstBloqueado")
                : hayCanal ? _estadoMotor : Lang.Get("CSI_EstDesconectado");
        }

        /// <summary>
        /// Must run on the UI thread. Background callers reach it through EnUi.
        /// </summary>
        private void Registrar(SyncEvent e)
        {
            EventLog.Insert(0, e);
            while (EventLog.Count > MaxEventos) EventLog.RemoveAt(EventLog.Count - 1);
        }

        /// <summary>
        /// Timestamps are stored in UTC.
        /// </summary>
        private void AddEvent(SyncSeverity severity, string message)
            => Registrar(new SyncEvent { Severity = severity, Message = message, TimestampUtc = DateTime.UtcNow });

        /// <summary>
        /// Runs inline when already on the UI thread; otherwise it queues the action without
        /// waiting. Calls made after Dispose are dropped, while actions queued earlier still run.
        /// </summary>
        private void EnUi(Action accion)
        {
            if (_disposed) return;
            if (_ui.CheckAccess()) accion();
            else _ui.BeginInvoke(accion);
        }

        /// <summary>
        /// Stops the timer and change monitoring first, then the services that use the connection,
        /// then the bridge and the Revit context. A second call returns at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _sonda.Stop();
            _cambios.StopMonitoring();
            _seleccion.Dispose();
            _poller.Dispose();
            _engine.Dispose();
            if (_agent != null)
            {
                // This product's callbacks are detached before the shared host is released.
                _agent.DetachOrigin(Producto.App);
                _agent.Release();
                _agent = null;
            }
            _revit.Dispose();
            // Se libera bajo el cerrojo, cuando termine lo que tuviera pendiente
            _ = Task.Run(() => { lock (_etabs.Cerrojo) _etabs.Dispose(); });
        }
    }
}
