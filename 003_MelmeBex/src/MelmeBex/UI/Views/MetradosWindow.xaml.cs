/*
 * Hosts the quantity take-off window. The constructor resolves one service per trade plus an
 * orchestrator, hooks Revit's DocumentChanged, fills the country selector and shows the dashboard.
 * Sidebar clicks are queued to the Revit thread, where each section control is built once, cached
 * by name and refreshed when shown again. Model changes restart a 700 ms debounce whose tick
 * pushes deltas to the Excel bridge and refreshes only the visible section. A separate 2 s timer
 * pushes the full take-off when Excel changes. The _refrescando flag is shared by the debounce,
 * the Excel watcher and full extraction so they do not overlap, and closing the window unhooks all
 * of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using App.Quantities;
using Addin.BrickPlacement;
using RevitDispatcher2 = Addin.BrickPlacement.RevitDispatcher2;
using ContractDocuments;
using Diagnostics2;
using Excavation;
using Finishes;
using MelmeBex.Localization;
using MelmeBex.Models.Metrados;
using MelmeBex.Models.Metrados.Regional;
using MelmeBex.Commands.Metrados;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Ventana principal de EVVILIN Metrados Enterprise v1.0
    /// Sistema profesional de extracción de metrados desde Revit
    /// </summary>
    public partial class MetradosWindow : Window
    {
        /// <summary>
        /// Revit application handle, required: the constructor throws on null, and every hook and
        /// every restart goes through it.
        /// </summary>
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Services are resolved once in the constructor and kept for the window's lifetime; a
        /// country change rebuilds the container and opens a new window instead of reassigning
        /// them.
        /// </summary>
        private readonly RevitDocumentService _revitService;
        private readonly IConcretoService _concretoService;
        private readonly IAceroService _aceroService;
        private readonly IEncofradoService _encofradoService;
        private readonly IAlbanileriaService _albanileriaService;
        private readonly IAcabadosService _acabadosService;
        private readonly ICarpinteriaService _carpinteriaService;
        private readonly IInstalacionesService _instalacionesService;
        private readonly IExportacionService _exportacionService;
        private readonly IMetradosOrchestrator _orquestador;

        /// <summary>
        /// Section controls keyed by section label (for example "Concreto"), built on first visit
        /// and reused afterwards; cleared when the extraction scope changes so every section is
        /// rebuilt.
        /// </summary>
        private readonly Dictionary<string, UIElement> _secciones = new Dictionary<string, UIElement>();
        /// <summary>
        /// Sidebar button currently treated as active; its Name is what gets navigated to again
        /// after a scope change.
        /// </summary>
        private Button? _botonActivo;
        /// <summary>
        /// Mirrors the real-time checkbox, which starts checked in the markup.
        /// </summary>
        private bool _realtimeEnabled = true;
        /// <summary>
        /// Last successful full extraction; dropped when the scope changes.
        /// </summary>
        private MetradosCompletoDto? _metradosCache;
        private DispatcherTimer? _realtimeDebounce;
        /// <summary>
        /// Busy flag shared by the real-time refresh, the Excel watcher and full extraction; while
        /// it is set, debounce ticks and watcher ticks do nothing and a second extraction click is
        /// ignored.
        /// </summary>
        private bool _refrescando;
        /// <summary>
        /// Tracks whether the DocumentChanged handler is attached, so unhooking removes it only
        /// once.
        /// </summary>
        private bool _documentChangedHooked;
        /// <summary>
        /// Excel bridge, created the first time LiveSync is checked and disposed when the window
        /// closes.
        /// </summary>
        private MetradosExcelBridge? _excelSync;
        /// <summary>
        /// Polls every 2 s once LiveSync has been checked; it is created once and afterwards only
        /// stopped and restarted.
        /// </summary>
        private DispatcherTimer? _excelVigia;
        /// <summary>
        /// Set while the country combo is being filled, so the SelectionChanged raised by adding
        /// and selecting items does not trigger a country change and window restart.
        /// </summary>
        private bool _cargandoPais;

        /// <summary>Constructor principal del MetradosWindow</summary>
        public MetradosWindow(UIApplication uiApp)
        {
            InitializeComponent();
            Title = Lang.Get("Metrados_Title");

            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));

            // Resolver servicios desde DI container
            _revitService = AppServices.Resolve<RevitDocumentService>();
            _concretoService = AppServices.Resolve<IConcretoService>();
            _aceroService = AppServices.Resolve<IAceroService>();
            _encofradoService = AppServices.Resolve<IEncofradoService>();
            _albanileriaService = AppServices.Resolve<IAlbanileriaService>();
            _acabadosService = AppServices.Resolve<IAcabadosService>();
            _carpinteriaService = AppServices.Resolve<ICarpinteriaService>();
            _instalacionesService = AppServices.Resolve<IInstalacionesService>();
            _exportacionService = AppServices.Resolve<IExportacionService>();
            _orquestador = AppServices.Resolve<IMetradosOrchestrator>();

            AppLogger.LogInfo("═══════════════════════════════════════════════════════════════");
            AppLogger.LogInfo("EVVILIN METRADOS ENTERPRISE v1.0 - VENTANA PRINCIPAL");
            AppLogger.LogInfo("═══════════════════════════════════════════════════════════════");
            AppLogger.LogInfo("Servicios resueltos desde DI container");

            // Real-time hooks are set up before any section exists, so the first dashboard load
            // already runs with DocumentChanged attached; a failure there is logged and the window
            // still opens.
            ConfigurarTiempoReal();
            CargarSelectorPais();
            InicializarVentana();
        }


        /// <summary>Documento Revit activo (propiedad pública para acceso desde sub-controles)</summary>
        public Document? DocumentoActivo => _revitService.Document;

        /// <summary>Inicializar ventana y cargar información del proyecto</summary>
        private void InicializarVentana()
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), "")) {
                CargarInfoProyecto();
                // The dashboard button becomes the active button here without its Tag being set; a
                // later scope change navigates to it again by name.
                _botonActivo = BtnDashboard; // Dashboard activado por defecto
                // Called directly on the UI thread, not through NavegarASeccion, so the first
                // section is built synchronously inside the busy scope.
                MostrarDashboard();
            }
        }

        /// <summary>Cargar información del proyecto actual</summary>
        private void CargarInfoProyecto()
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), "")) {
                try
                {
                    string nombreProyecto = _revitService.ObtenerNombreProyecto();
                    // A blank or whitespace name shows the fixed "Sin proyecto" text, while an
                    // exception shows the localized Revit-project label instead.
                    TxtNombreProyecto.Text = !string.IsNullOrWhiteSpace(nombreProyecto)
                   ? nombreProyecto
                   : "Sin proyecto";
                }
                catch (Exception ex)
                {
                    TxtNombreProyecto.Text = Lang.Get("Metrados_RevitProject");
                    AppLogger.LogException(ex, "Error al cargar info del proyecto");
                }
            }
        }

        /// <summary>
        /// Tiempo real del metrado: los cambios del modelo de Revit se agrupan con un retardo y
        /// la sección visible se recalcula.
        /// </summary>
        private void ConfigurarTiempoReal()
        {
            try
            {
                // Each model change stops and restarts this timer, so a burst ticks only once, 700
                // ms after its last change: changes at 0, 300 and 600 ms give one tick at 1300 ms.
                _realtimeDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                _realtimeDebounce.Tick += RealtimeDebounce_Tick;
                // Hooked on the application, so it fires for every open document;
                // OnRevitDocumentChanged filters to the service's document.
                _uiApp.Application.DocumentChanged += OnRevitDocumentChanged;
                _documentChangedHooked = true;
                // Closing the window is the only path that detaches the handler and the timers,
                // and that includes the old window during a country restart.
                Closed += (s, e) => DesengancharTiempoReal();
            }
            catch (Exception ex) { AppLogger.LogException(ex, "No se pudo activar el tiempo real de Metrados"); }
        }

        /// <summary>
        /// Undoes what ConfigurarTiempoReal and LiveSync set up; each step checks its own state, so
        /// a second call finds nothing left to detach. The Excel watcher is only stopped, not
        /// released.
        /// </summary>
        private void DesengancharTiempoReal()
        {
            try
            {
                if (_documentChangedHooked) { _uiApp.Application.DocumentChanged -= OnRevitDocumentChanged; _documentChangedHooked = false; }
                if (_realtimeDebounce != null) { _realtimeDebounce.Stop(); _realtimeDebounce.Tick -= RealtimeDebounce_Tick; _realtimeDebounce = null; }
                _excelVigia?.Stop();
                // Unsubscribed before Dispose and the field cleared, so a later LiveSync toggle
                // builds a fresh bridge through the ??= in ChkExcelSync_Changed.
                if (_excelSync != null) { _excelSync.StatusChanged -= MostrarEstadoExcel; _excelSync.Dispose(); _excelSync = null; }
            }
            catch (Exception ex) { ErrorLogger.LogException("Views", "MetradosWindow.DesengancharTiempoReal", ex); }
        }

        /// <summary>Cualquier cambio del modelo reinicia el debounce (rápido y sin tocar la UI)</summary>
        private void OnRevitDocumentChanged(object? sender, DocumentChangedEventArgs e)
        {
            // Changes are ignored only when both consumers are off; either the window's real-time
            // refresh or an enabled Excel bridge keeps the debounce alive.
            if (!_realtimeEnabled && _excelSync?.IsEnabled != true) return;
            try
            {
                var doc = e.GetDocument();
                // Changes from other open documents, and events with no document, are dropped.
                if (doc == null || !doc.Equals(_revitService.Document)) return;
                int cambios = e.GetAddedElementIds().Count + e.GetModifiedElementIds().Count + e.GetDeletedElementIds().Count;
                // A change event that adds, modifies and deletes nothing does not restart the
                // countdown.
                if (cambios == 0) return;

                // Stop then Start resets the countdown to the full 700 ms instead of letting an
                // earlier start fire.
                _realtimeDebounce?.Stop();
                _realtimeDebounce?.Start();
                MostrarEstadoTiempoReal(Lang.Get("Costos_RealTimeDetected"), "MacOSOrange");
            }
            catch (Exception ex) { ErrorLogger.LogException("Views", "MetradosWindow.OnRevitDocumentChanged", ex); }
        }

        private void RealtimeDebounce_Tick(object? sender, EventArgs e)
        {
            // Stopped first so the timer fires once per burst; if a refresh or a full extraction
            // is still running, this burst is dropped and the next model change starts a new
            // countdown.
            _realtimeDebounce?.Stop();
            if (_refrescando) return;

            var doc = _revitService.Document;
            // A closed or invalid document pauses real time until a later change lands on a valid
            // document.
            if (doc == null || !doc.IsValidObject)
            {
                MostrarEstadoTiempoReal(Lang.Get("Costos_RealTimePaused"), "MacOSGray2");
                return;
            }

            // El vínculo Excel avanza en vivo mientras la ventana de Metrados está abierta: corre siempre
            // que LiveSync esté encendido, aunque el tiempo real de la ventana esté apagado.
            if (_excelSync?.IsEnabled == true)
                RevitDispatcher2.RunOnRevitThread(() => _excelSync?.PushDelta());

            // Only the window's own refresh remains past this point, and the real-time checkbox
            // switches it off independently of Excel.
            if (!_realtimeEnabled) return;

            // Solo se refresca la sección que se está viendo.
            if (ContentArea?.Content is not IMetradoRefrescable refrescable) return;

            // Set on the UI thread before the work is queued and cleared in the finally on the
            // Revit thread, so the flag spans the whole queued refresh, failures included.
            _refrescando = true;
            RevitDispatcher2.RunOnRevitThread(() =>
            {
                try
                {
                    refrescable.RefrescarDatos();
                    // The status shows the local wall-clock time of the refresh as HH:mm:ss, for
                    // example 14:05:09.
                    MostrarEstadoTiempoReal(string.Format(Lang.Get("Costos_RealTimeUpdated"), DateTime.Now.ToString("HH:mm:ss")), "MacOSGreen");
                }
                catch (Exception ex)
                {
                    AppLogger.LogException(ex, "Error en refresco de tiempo real de Metrados");
                    MostrarEstadoTiempoReal(Lang.Get("Common_Error"), "MacOSRed");
                }
                finally
                {
                    _refrescando = false;
                }
            });
        }

        /// <summary>
        /// LiveSync con Excel: al activarlo, el vínculo se enciende en el hilo de Revit y un vigía
        /// sigue a Excel. Si Excel no está, el estado lo indica.
        /// </summary>
        private void ChkExcelSync_Changed(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), "")) {
                try
                {
                    if (ChkExcelSync?.IsChecked == true)
                    {
                        _excelSync ??= new MetradosExcelBridge(_revitService, _orquestador);
                        // Repeated toggles reuse one bridge; removing the handler before adding it
                        // keeps exactly one StatusChanged subscription.
                        _excelSync.StatusChanged -= MostrarEstadoExcel;
                        _excelSync.StatusChanged += MostrarEstadoExcel;

                        // Excel conversa en STA: el vínculo se enciende desde el hilo de Revit, nunca aquí.
                        RevitDispatcher2.RunOnRevitThread(() => _excelSync.Start(_uiApp));
                        // The watcher start and the alive check run here on the UI thread,
                        // independently of when the queued Start executes on the Revit thread.
                        IniciarVigiaExcel();
                        if (!MetradosExcelBridge.IsExcelAlive)
                            MostrarEstadoExcel("Abra Excel con el complemento MetradosQUARITIA y active su LiveSync");
                    }
                    else
                    {
                        // Unchecking stops the watcher and the bridge but keeps the bridge
                        // instance for the next check; the empty message clears the status text.
                        _excelVigia?.Stop();
                        _excelSync?.Stop();
                        MostrarEstadoExcel(string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.LogException(ex, "Error al cambiar el LiveSync con Excel");
                    MostrarEstadoExcel("Error al activar el LiveSync con Excel");
                }
            }
        }

        /// <summary>
        /// Vigía de Excel: cada 2 s, si el vínculo detecta un cambio en Excel y no se está refrescando,
        /// se vuelve a enviar todo el metrado desde el hilo de Revit.
        /// </summary>
        private void IniciarVigiaExcel()
        {
            // The timer and its Tick handler are created once per window, so re-enabling LiveSync
            // only restarts it and never stacks handlers.
            if (_excelVigia == null)
            {
                _excelVigia = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _excelVigia.Tick += (s, e) =>
                {
                    // Reads the field into a local so the queued PushFull uses the bridge seen at
                    // this tick, even if the field is cleared before it runs.
                    var sync = _excelSync;
                    // Nothing is pushed while no bridge exists, while a refresh or extraction is
                    // running, or when the bridge reports no Excel change.
                    if (sync == null || _refrescando || !sync.DetectExcelChange()) return;
                    RevitDispatcher2.RunOnRevitThread(() => sync.PushFull());
                };
            }
            _excelVigia.Start();
        }

        /// <summary>Muestra el estado del LiveSync con Excel</summary>
        private void MostrarEstadoExcel(string mensaje)
        {
            using var _w = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            // Callers may be on any thread, so the update runs inline on the dispatcher thread and
            // is otherwise posted to it with the message captured.
            if (Dispatcher.CheckAccess()) AplicarEstadoExcel();
            else Dispatcher.BeginInvoke(new Action(AplicarEstadoExcel));

            void AplicarEstadoExcel()
            {
                if (TxtExcelSyncStatus != null)
                    TxtExcelSyncStatus.Text = mensaje;
                try
                {
                    if (DotExcelSync != null)
                    {
                        // Dot color: gray while the bridge is missing or not enabled, green when
                        // it is enabled and Excel is running, orange when it is enabled but Excel
                        // is not.
                        string colorKey = _excelSync?.IsEnabled != true ? "MacOSGray2"
                            : MetradosExcelBridge.IsExcelAlive ? "MacOSGreen" : "MacOSOrange";
                        BrushHelper.SetBrush(DotExcelSync, "Fill", colorKey);
                    }
                }
                catch (Exception ex) { ErrorLogger.LogException("Views", "MetradosWindow.MostrarEstadoExcel", ex); }
            }
        }

        /// <summary>
        /// Turning real time off also stops a pending countdown, which drops that countdown's Excel
        /// delta push too. Turning it on does not start the timer, so the next refresh waits for
        /// the next model change.
        /// </summary>
        private void ChkTiempoReal_Changed(object sender, RoutedEventArgs e)
        {
            _realtimeEnabled = ChkTiempoReal?.IsChecked == true;
            if (_realtimeEnabled)
            {
                MostrarEstadoTiempoReal(Lang.Get("Costos_RealTimeOn"), "MacOSGreen");
            }
            else
            {
                _realtimeDebounce?.Stop();
                MostrarEstadoTiempoReal(Lang.Get("Costos_RealTimeOff"), "MacOSGray2");
            }
        }

        // ── Alcance de extracción: enlaces de Revit y elementos demolidos ──

        private void ChkAlcance_Changed(object sender, RoutedEventArgs e)
        {
            // Ignored until the window has loaded.
            if (!IsLoaded) return;

            // El nuevo alcance se aplica en el hilo de Revit y la sección activa se vuelve a cargar.
            RevitDispatcher2.RunOnRevitThread(() =>
            {
                try
                {
                    var alcance = _revitService.Scope;
                    // The links flag goes through SetIncludeLinks while demolished elements use a
                    // plain property; the log then reads back IncluirVinculos and
                    // VinculosIncluidos.
                    alcance.SetIncludeLinks(ChkVinculos?.IsChecked == true);
                    alcance.IncluirDemolidos = ChkDemolidos?.IsChecked == true;

                    AppLogger.LogInfo($"Alcance del metrado: vinculos={alcance.IncluirVinculos} " +
                        $"({alcance.VinculosIncluidos}) demolidos={alcance.IncluirDemolidos}");

                    // Both caches are cleared because the cached section controls and the last
                    // extraction were built under the old scope.
                    _secciones.Clear();
                    _metradosCache = null;
                    // Calls the core directly because this already runs on the Revit thread; the
                    // cache is empty, so the active section is rebuilt from scratch.
                    if (_botonActivo != null) NavegarASeccionCore(_botonActivo.Name);
                }
                catch (Exception ex)
                {
                    AppLogger.LogException(ex, "Error al cambiar el alcance del metrado");
                }
            });
        }

        /// <summary>
        /// Shared status line for real time, the extraction summary, progress and errors; the text
        /// is set first, and a failure while easing the dot color is logged, not raised.
        /// </summary>
        private void MostrarEstadoTiempoReal(string mensaje, string brushKey)
        {
            if (TxtRealtimeStatus != null) TxtRealtimeStatus.Text = mensaje;
            try
            {
                if (DotTiempoReal != null)
                    BrushHelper.SetBrush(DotTiempoReal, "Fill", brushKey);
            }
            catch (Exception ex) { ErrorLogger.LogException("Views", "MetradosWindow.MostrarEstadoTiempoReal", ex); }
        }

        // ──────────────────────────────────────────────
        //  SELECTOR DE PAÍS (norma regional de medición)
        // ──────────────────────────────────────────────

        /// <summary>
        /// Construye el selector con las normas registradas. Sin override manda la detección
        /// automática; el usuario puede forzar cualquier perfil.
        /// </summary>
        private void CargarSelectorPais()
        {
            try
            {
                // Items.Clear and the adds and selections below may raise SelectionChanged; the
                // flag makes that handler return until the finally clears it.
                _cargandoPais = true;
                CmbPais.Items.Clear();

                var perfilActivo = RegionProfileContext.Current.CountryCode;
                // Missing settings count as automatic.
                bool manual = CountryDetectionService.LoadSettings()?.ManualOverride == true;

                // The automatic entry carries an empty Tag, which the selection handler reads as
                // automatic; without a manual override its label also shows the active country
                // code after a dash.
                var auto = new ComboBoxItem {
                    Content = manual ? Lang.Get("Metrados_CountryAuto")
                        : Lang.Get("Metrados_CountryAuto") + " — " + perfilActivo,
                    Tag = ""
                };
                CmbPais.Items.Add(auto);

                foreach (var perfil in RegionProfileRegistry.Elegibles())
                {
                    var item = new ComboBoxItem { Content = perfil.DisplayName, Tag = perfil.CountryCode };
                    CmbPais.Items.Add(item);
                    // A profile is preselected only when a manual override exists, matched on
                    // country code without regard to case.
                    if (manual && perfil.CountryCode.Equals(perfilActivo, StringComparison.OrdinalIgnoreCase))
                        CmbPais.SelectedItem = item;
                }

                // With no override, or when no eligible profile matches the active code, the
                // automatic entry ends up selected.
                CmbPais.SelectedItem ??= auto;
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, "Error cargando selector de país");
            }
            finally
            {
                _cargandoPais = false;
            }
        }

        private void CmbPais_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), "")) {
                // Selections made while the combo is being filled are ignored.
                if (_cargandoPais) return;
                if (CmbPais.SelectedItem is not ComboBoxItem item) return;

                string country = item.Tag?.ToString() ?? "";
                try
                {
                    // An empty Tag means the automatic entry.
                    if (country.Length == 0)
                    {
                        // Automático: se limpia el override y se re-detecta (con timeout: la ventana sigue viva).
                        CountryDetectionService.ClearOverride();
                        var tareaDeteccion = Task.Run(() => CountryDetectionService.DetectAsync());
                        // Detection gets at most 3 seconds; on timeout the code goes on with a
                        // fallback detection whose country code is "PE" and source "default", and
                        // that detection's Profile becomes active.
                        var deteccion = tareaDeteccion.Wait(TimeSpan.FromSeconds(3))
                                ? tareaDeteccion.Result
                                : new CountryDetection { CountryCode = "PE", Source = "default" };
                        RegionProfileContext.SetActive(deteccion.Profile);
                    }
                    else
                    {
                        // Override manual: se persiste y se aplica al instante.
                        CountryDetectionService.SetManualOverride(country);
                    }

                    // La moneda se recarga para la nueva norma.
                    CurrencyService.Reload();
                    CurrencyService.LoadUserCurrency();
                    // Both branches end in a full restart of the services and the window.
                    ReiniciarConNuevoPerfil();
                }
                catch (Exception ex)
                {
                    AppLogger.LogException(ex, "Error al cambiar el país/norma");
                }
            }
        }

        /// <summary>
        /// Un cambio de norma reconstruye el contenedor de servicios y vuelve a abrir la ventana.
        /// </summary>
        private void ReiniciarConNuevoPerfil()
        {
            // Runs on the Revit thread. Services are resolved only in the constructor, so the
            // container is shut down and initialized again and a new window is built under the new
            // profile. The new window is registered and shown before this one closes, and closing
            // detaches this window's hooks through its Closed handler.
            RevitDispatcher2.RunOnRevitThread(() =>
            {
                try
                {
                    AppServices.Shutdown();
                    AppServices.Initialize(_uiApp);
                    var nueva = new MetradosWindow(_uiApp);
                    AbrirMetradosCommand.RegistrarVentana(nueva);
                    nueva.Show();
                    Close();
                }
                catch (Exception ex)
                {
                    AppLogger.LogException(ex, "Error reiniciando Metrados con el nuevo perfil");
                }
            });
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no system title bar (WindowStyle None), so this strip supplies
            // double-click maximize or restore and dragging.
            if (e.ClickCount == 2)
            {
                AlternarMaximizar();
            }
            else if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove works only while the left button is down, hence the ButtonState check;
                // any failure is logged.
                try { DragMove(); }
                catch (Exception ex) { ErrorLogger.LogException("Views", "MetradosWindow.TitleBar_MouseLeftButtonDown", ex); }
            }
        }

        /// <summary>Cerrar la ventana del plugin</summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>Minimizar ventana</summary>
        private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        /// <summary>Alternar entre maximizar y restaurar la ventana</summary>
        private void BtnMaximize_Click(object sender, RoutedEventArgs e) => AlternarMaximizar();

        private void AlternarMaximizar()
        {
            // A normal or minimized window becomes maximized, and a maximized one returns to
            // normal.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        /// <summary>Manejar clic en botones de navegación del sidebar</summary>
        private void BtnNavegacion_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button boton) return;

            // The visual state changes immediately on the UI thread, while the section switch is
            // queued to the Revit thread.
            ActualizarEstadoVisual(boton);
            NavegarASeccion(boton.Name);
        }

        /// <summary>Actualizar estado visual de los botones del sidebar</summary>
        private void ActualizarEstadoVisual(Button nuevoBoton)
        {
            // Restaurar estilo del botón anterior
            if (_botonActivo != null)
            {
                // Clearing the previous Tag leaves at most one sidebar button tagged "Selected".
                _botonActivo.Tag = null; // Eliminar tag para que no sea activo
            }

            // Aplicar estilo al nuevo botón
            nuevoBoton.Tag = "Selected";
            _botonActivo = nuevoBoton;
        }

        /// <summary>
        /// All sidebar and dashboard navigation passes through here, so section controls are built
        /// and refreshed on the Revit thread.
        /// </summary>
        private void NavegarASeccion(string nombreBoton)
        {
            // La sección se cambia desde el hilo de Revit.
            RevitDispatcher2.RunOnRevitThread(() => NavegarASeccionCore(nombreBoton));
        }

        private void NavegarASeccionCore(string nombreBoton)
        {
            try
            {
                // Keys are the sidebar buttons' x:Name values; any other name falls back to the
                // dashboard.
                switch (nombreBoton)
                {
                    case "BtnDashboard":
                        MostrarDashboard();
                        break;
                    case "BtnConcreto":
                        MostrarConcreto();
                        break;
                    case "BtnAcero":
                        MostrarAcero();
                        break;
                    case "BtnEncofrado":
                        MostrarEncofrado();
                        break;
                    case "BtnAlbanileria":
                        MostrarAlbanileria();
                        break;
                    case "BtnAcabados":
                        MostrarAcabados();
                        break;
                    case "BtnCarpinteria":
                        MostrarCarpinteria();
                        break;
                    case "BtnSanitarias":
                        MostrarSanitarias();
                        break;
                    case "BtnElectricas":
                        MostrarElectricas();
                        break;
                    case "BtnExportar":
                        MostrarExportacion();
                        break;
                    default:
                        MostrarDashboard();
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failure while building or refreshing a section is logged and shown in an error
                // dialog that names the button.
                MostrarError($"Error al navegar a {nombreBoton}", ex);
            }
        }

        /// <summary>Muestra el Dashboard en el panel central</summary>
        private void MostrarDashboard() => CambiarContenido("Dashboard", () =>
        {
            // Built once and cached like any section, so the SeccionSolicitada subscription is
            // made once per dashboard instance.
            var dashboard = new DashboardProControl(_uiApp);
            dashboard.SeccionSolicitada += IrASeccion;
            return dashboard;
        });

        /// <summary>
        /// Navega a una sección pedida desde el Dashboard: marca el botón del menú y cambia el
        /// contenido siguiendo el flujo habitual.
        /// </summary>
        private void IrASeccion(string nombreBoton)
        {
            // The name must resolve to a Button in this window's namescope; anything else is
            // ignored.
            if (FindName(nombreBoton) is not Button boton) return;
            ActualizarEstadoVisual(boton);
            NavegarASeccion(nombreBoton);
        }
        private void MostrarConcreto() => CambiarContenido("Concreto", () => new ConcretoControl(_concretoService, _revitService));
        private void MostrarAcero() => CambiarContenido("Acero", () => new AceroControl(_aceroService, _revitService));
        private void MostrarEncofrado() => CambiarContenido("Encofrado", () => new EncofradoControl(_encofradoService, _revitService));
        private void MostrarAlbanileria() => CambiarContenido("Albañilería", () => new AlbanileriaControl(_albanileriaService, _revitService));
        private void MostrarAcabados() => CambiarContenido("Acabados", () => new AcabadosControl(_acabadosService, _revitService));
        private void MostrarCarpinteria() => CambiarContenido("Carpintería", () => new CarpinteriaControl(_carpinteriaService, _revitService));
        /// <summary>
        /// Plumbing and electrical share one control type, told apart by the discipline string, and
        /// are cached under separate keys so each keeps its own instance.
        /// </summary>
        private void MostrarSanitarias() => CambiarContenido("Sanitarias", () => new InstalacionesControl(_instalacionesService, _revitService, "SANITARIO"));
        private void MostrarElectricas() => CambiarContenido("Eléctricas", () => new InstalacionesControl(_instalacionesService, _revitService, "ELECTRICO"));
        private void MostrarExportacion() => CambiarContenido("Exportar", () => new ExportacionControl(_exportacionService, _revitService));

        /// <summary>Carga (o reutiliza) una sección en el panel central y refresca sus datos</summary>
        private void CambiarContenido(string nombreSeccion, Func<UIElement> construir)
        {
            // Before the content area exists, nothing is built or cached.
            if (ContentArea == null) return;

            // A first visit builds and caches the control without calling RefrescarDatos; later
            // visits refresh the cached control before showing it.
            if (!_secciones.TryGetValue(nombreSeccion, out var control))
            {
                control = construir();
                _secciones[nombreSeccion] = control;
            }
            else if (control is IMetradoRefrescable refrescable)
            {
                // A refresh failure is only logged as a warning, and the cached control is still
                // shown with its earlier data.
                try { refrescable.RefrescarDatos(); } // la sección cacheada se actualiza al mostrarse
                catch (Exception ex) { AppLogger.LogWarning($"No se pudo refrescar {nombreSeccion}: {ex.Message}"); }
            }

            ContentArea.Content = control;
        }

        // ══════════════════════════════════════════════════════════════
        //  EXTRACCIÓN COMPLETA + INFORME DE SUPUESTOS
        // ══════════════════════════════════════════════════════════════

        private async void BtnExtraerTodo_Click(object sender, RoutedEventArgs e)
        {
            // Uses the busy flag shared with the real-time refresh and the Excel watcher: a click
            // during a refresh is ignored, and while extracting, their timer ticks do nothing.
            if (_refrescando) return;
            _refrescando = true;
            // The button stays disabled for the whole extraction and is re-enabled in the finally,
            // whatever the outcome.
            if (BtnExtraerTodo != null) BtnExtraerTodo.IsEnabled = false;

            try
            {
                var datos = await ExtraerTodoAsync();
                // A failed or thrown extraction has already reported its status, so nothing more
                // is shown.
                if (datos == null) return;

                MostrarResumenExtraccion(datos);
                // The summary comes first, then the visible section is refreshed on the Revit
                // thread, then the verification dialog is shown.
                if (ContentArea?.Content is IMetradoRefrescable refrescable)
                    RevitDispatcher2.RunOnRevitThread(() => refrescable.RefrescarDatos());
                MostrarInformeVerificacion(datos);
            }
            catch (Exception ex)
            {
                // Being async void, this handler has no caller to pass an exception to, so
                // anything that escapes is logged here.
                ErrorLogger.LogError("MelmeBex", "MetradosWindow.BtnExtraerTodo_Click", ex.Message, ex);
            }
            finally
            {
                _refrescando = false;
                if (BtnExtraerTodo != null) BtnExtraerTodo.IsEnabled = true;
            }
        }

        private async Task<MetradosCompletoDto?> ExtraerTodoAsync()
        {
            try
            {
                // Progress<T> created here captures the UI synchronization context, so reports are
                // posted back to this thread; MostrarProgreso still checks access.
                var progreso = new Progress<ProgressInfo>(p => MostrarProgreso(p));
                var resultado = await _orquestador.ExtraerTodoAsync(progress: progreso);

                // A failed result shows its error message, or the generic error text when it has
                // none, and yields null.
                if (!resultado.IsSuccess)
                {
                    MostrarEstadoTiempoReal(resultado.ErrorMessage ?? Lang.Get("Common_Error"), "MacOSRed");
                    return null;
                }

                // Only a successful extraction replaces the cached take-off.
                _metradosCache = resultado.Value;
                return _metradosCache;
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, "Error en la extracción completa de metrados");
                MostrarEstadoTiempoReal(Lang.Get("Common_Error"), "MacOSRed");
                return null;
            }
        }

        private void MostrarResumenExtraccion(MetradosCompletoDto datos)
        {
            // Element count and model-derived percentage always appear, assumed and unmeasured
            // counts only when above zero, then the time with one decimal. With 5 unmeasured, 0
            // assumed and 12.34 s, the line has no assumed part, ends with the unmeasured part and
            // "12.3 s" (separator per current culture), and the dot turns orange.
            var calidad = datos.CalidadGlobal;
            var partes = new List<string>
            {
                string.Format(Lang.Get("Metrados_StatusElements"), datos.TotalElementos),
                string.Format(Lang.Get("Metrados_StatusFromModel"), calidad.PorcentajeReal)
            };
            if (calidad.Supuestos > 0) partes.Add(string.Format(Lang.Get("Metrados_StatusAssumed"), calidad.Supuestos));
            if (calidad.SinMedida > 0) partes.Add(string.Format(Lang.Get("Metrados_StatusUnmeasured"), calidad.SinMedida));
            partes.Add($"{datos.TiempoExtraccion.TotalSeconds:F1} s");
            // Only unmeasured elements turn the dot orange; assumed quantities alone keep it
            // green.
            MostrarEstadoTiempoReal(string.Join("  ·  ", partes),
                calidad.SinMedida > 0 ? "MacOSOrange" : "MacOSGreen");
        }

        /// <summary>Muestra el informe de verificación de la extracción en un diálogo.</summary>
        private void MostrarInformeVerificacion(MetradosCompletoDto datos)
        {
            string informe = ConstruirInformeVerificacion(datos);
            Dialogs.Show(Lang.Get("Metrados_VerifyTitle"), informe, Dialogs.MessageIcon.Info);
        }

        /// <summary>Texto del informe en curso: lo que SE HIZO, lo que MIDIÓ y lo que SUPUSO por partida.</summary>
        private static string ConstruirInformeVerificacion(MetradosCompletoDto datos)
        {
            var sb = new StringBuilder();
            var calidad = datos.CalidadGlobal;

            sb.AppendLine(string.Format(Lang.Get("Metrados_VerifyHeader"),
                datos.TotalElementos, datos.TiempoExtraccion.TotalSeconds));
            sb.AppendLine();

            // Chapters are listed largest first by element total, one line each.
            foreach (var kv in datos.CalidadPorCapitulo.OrderByDescending(c => c.Value.Total))
            {
                var c = kv.Value;
                // The name is padded to 16 characters (longer names are not cut), the total
                // right-aligned in 6 and the percentage in 5 with no decimals. A chapter
                // "Concreto" with 312 elements at 95.6 % becomes "Concreto", 8 spaces, "   312",
                // three spaces, "   96" and " % ".
                sb.Append(kv.Key.PadRight(16));
                sb.Append($"{c.Total,6}   {c.PorcentajeReal,5:F0} % ");
                sb.Append(Lang.Get("Metrados_VerifyFromModel"));
                // The unmeasured count is appended only for chapters that have some.
                if (c.SinMedida > 0) sb.Append(string.Format("   " + Lang.Get("Metrados_VerifyUnmeasured"), c.SinMedida));
                sb.AppendLine();
            }

            sb.AppendLine();
            sb.AppendLine(string.Format(Lang.Get("Metrados_VerifyTotals"), calidad.DesdeModelo, calidad.Supuestos));

            // Links read, design-option discards and demolition discards each get a line only when
            // non-zero.
            if (datos.VinculosLeidos > 0)
                sb.AppendLine(string.Format(Lang.Get("Metrados_VerifyLinks"), datos.VinculosLeidos));
            if (datos.DescartadosPorOpcion > 0)
                sb.AppendLine(string.Format(Lang.Get("Metrados_VerifyDesignOptions"), datos.DescartadosPorOpcion));
            if (datos.DescartadosPorDemolicion > 0)
                sb.AppendLine(string.Format(Lang.Get("Metrados_VerifyDemolished"), datos.DescartadosPorDemolicion));

            // Lists up to 8 quality notes from elements not measured from the model, most frequent
            // first, each with its count; elements without a note are left out.
            var notasFrecuentes = datos.TodosLosElementos
                .Where(x => !x.EsMedido && !string.IsNullOrEmpty(x.NotaCalidad))
                .GroupBy(x => x.NotaCalidad!)
                .OrderByDescending(g => g.Count())
                .Take(8).ToList();
            if (notasFrecuentes.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(Lang.Get("Metrados_VerifyNotes"));
                foreach (var g in notasFrecuentes)
                    sb.AppendLine($"  · ({g.Count()}) {g.Key}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Same dispatcher pattern as MostrarEstadoExcel; it overwrites the shared status text with
        /// phase, message and percentage, for example "… (40 %)".
        /// </summary>
        private void MostrarProgreso(ProgressInfo p)
        {
            if (Dispatcher.CheckAccess()) AplicarProgreso();
            else Dispatcher.BeginInvoke(new Action(AplicarProgreso));

            void AplicarProgreso()
            {
                if (TxtRealtimeStatus != null)
                    TxtRealtimeStatus.Text = $"{p.Fase} · {p.Mensaje} ({p.Porcentaje} %)";
            }
        }

        /// <summary>
        /// The error is logged first, then shown with the exception message under the given text.
        /// </summary>
        private void MostrarError(string mensaje, Exception ex)
        {
            AppLogger.LogException(ex, mensaje);
            Dialogs.Show("Error - EVVILIN Metrados", $"{mensaje}\n\n{ex.Message}", Dialogs.MessageIcon.Error);
        }
    }
}
