/*
 * Drives cost estimation for one Revit document. At construction it creates the extraction,
 * building, storage, export, import and validation helpers, then extracts element quantities and
 * builds or updates a budget. Model data flows through ExtraerMetrados and ExtraerMetradosCore
 * into _elementos and _presupuesto, and RefrescarTablero projects both onto the dashboard grids,
 * KPI texts and tree. Two DispatcherTimers keep this current: a 700 ms debounce re-extracts after
 * relevant model changes, and a 2-second clock syncs prices with a linked Excel workbook in both
 * directions. The _refrescando, _cambiosPendientes and _sincronizandoPrecios flags stop runs from
 * overlapping, and _presupuestoEsAutomatico decides whether a refresh rebuilds the budget or only
 * reconciles quantities in a budget the user has taken over.
 */
#nullable enable
using System.Linq;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Interaction logic for CostosWindow.xaml
    /// </summary>
    public partial class CostosWindow : System.Windows.Window
    {
        /// <summary>
        /// Linked price workbook. It stays null until the Excel button creates or opens one, or
        /// until a remembered path is resumed at startup. RelojPrecios_Tick does nothing while it
        /// is null.
        /// </summary>
        private Budgeting.BudgetFile? _enlacePrecios = null;
        /// <summary>
        /// Created only on the first EnlazarPrecios call. Linking again reuses this timer, so Tick
        /// and Closed handlers are never attached twice.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _relojPrecios;
        /// <summary>
        /// Re-entrancy guard for RelojPrecios_Tick. It is true for the length of one sync, so a
        /// tick that fires while a dialog, save or export from the previous tick is still running
        /// returns at once.
        /// </summary>
        private bool _sincronizandoPrecios = false;
        private readonly Autodesk.Revit.UI.UIApplication _uiApp;
        private readonly Autodesk.Revit.DB.Document _doc;
        private readonly Budgeting.RevitCostExtractor _extraccion;
        private readonly ContractDocuments.BudgetBuilder _presupuestoService;
        private readonly ContractDocuments.RevitElementSelector _interactionService;
        private readonly ContractDocuments.BudgetStore _storageService;
        private readonly Budgeting.BudgetExporter _exportService;
        private readonly ContractDocuments.BudgetReportBuilder _pdfService;
        private readonly Budgeting.BudgetImporter _importService;
        private readonly ContractDocuments.BudgetValidator _validacionService;
        private readonly Budgeting.FileLogger _logger;
        /// <summary>
        /// Active budget. It is null before the first successful extraction and right after
        /// CrearNuevoPresupuesto. Regeneration, import and list selection replace the whole object
        /// rather than mutate it, so every open panel must be handed the new instance after each
        /// swap.
        /// </summary>
        private MelmeBex.Models.Costos.Presupuesto? _presupuesto;
        /// <summary>
        /// Latest extraction result, one entry per Revit element. The same list instance is bound
        /// to DataGridElementos, which is why RefrescarTablero clears ItemsSource before assigning
        /// it again.
        /// </summary>
        private System.Collections.Generic.List<MelmeBex.Models.Costos.ElementoRevit> _elementos = new System.Collections.Generic.List<MelmeBex.Models.Costos.ElementoRevit>();
        /// <summary>
        /// Per-category summaries rebuilt by RefrescarTablero. The KPI helpers look up categories
        /// here by exact name and fall back to zero when a category is missing.
        /// </summary>
        private System.Collections.Generic.List<MelmeBex.Models.Costos.ResumenElementos> _resumen = new System.Collections.Generic.List<MelmeBex.Models.Costos.ResumenElementos>();
        /// <summary>
        /// Each relevant model change restarts this timer, so a burst of edits produces a single
        /// extraction 700 ms after the last one.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _realtimeDebounce;
        /// <summary>
        /// Mirrors the real-time check box. While false, model change events, debounce ticks and
        /// the rescheduling of pending changes are all ignored, and changes made in that period are
        /// not replayed later.
        /// </summary>
        private bool _realtimeEnabled = true;
        /// <summary>
        /// Set by ExtraerMetrados when an extraction is run or queued, and cleared in
        /// ExtraerMetradosCore's finally block, or at once if queuing is refused. While true, new
        /// extraction requests only mark _cambiosPendientes and price ticks are skipped.
        /// </summary>
        private bool _refrescando;
        /// <summary>
        /// Records a change that arrived during an extraction. The finally block of
        /// ExtraerMetradosCore turns it into exactly one more debounced run.
        /// </summary>
        private bool _cambiosPendientes;
        /// <summary>
        /// Lets DesengancharTiempoReal unsubscribe from DocumentChanged only if the subscription
        /// actually succeeded.
        /// </summary>
        private bool _documentChangedHooked;
        /// <summary>
        /// True while the budget is generated from the model and may be rebuilt on every
        /// extraction. Any user edit, import, list selection or confirmed sync sets it to false.
        /// After that, extractions only reconcile quantities, and price changes from Excel are
        /// saved to storage.
        /// </summary>
        private bool _presupuestoEsAutomatico = true;
        /// <summary>
        /// Queue used by EnContextoRevit for actions that touch the model. It is null when
        /// construction failed or after the window closed, and EnContextoRevit then runs actions
        /// inline.
        /// </summary>
        private Finishes.ExternalActionRunner? _eventHandler;
        /// <summary>
        /// Side panels are created lazily on first navigation and then reused, so their event
        /// subscriptions are attached only once. The ones that exist are reloaded whenever
        /// _presupuesto is replaced.
        /// </summary>
        private CostosReportesControl? _reportesControl;
        private CostosConfiguracionControl? _configuracionControl;
        private CostosInsumosControl? _insumosControl;
        private CostosListaPresupuestosControl? _listaPresupuestosControl;
        private CostosPresupuestoControl? _presupuestoControl;
        private CostosPartidasControl? _partidasControl;
        /// <summary>
        /// Collapse state. Maximizing is refused while this is true, and a title-bar double-click
        /// expands the window instead of maximizing it.
        /// </summary>
        private bool _isCollapsed = false;
        private double _expandedWidth = 0;
        /// <summary>
        /// Snapshot of the dashboard's original children, taken once. Panel switching clears
        /// ContentPanel, and MostrarDashboard puts these same element instances back.
        /// </summary>
        private System.Windows.UIElement[]? _dashboardContent = null;
        private double _expandedHeight = 0;
        /// <summary>
        /// Window position saved before collapsing. ExpandWindow returns to it only when both
        /// coordinates are positive; otherwise it centres the window in the work area.
        /// </summary>
        private System.Windows.Point _lastPosition;
        /// <summary>
        /// Size of the collapsed title-bar strip. ExpandWindow also animates from these values
        /// rather than from the current size.
        /// </summary>
        private const double CollapsedHeight = 50;
        private const double CollapsedWidth = 400;
        /// <summary>
        /// Order matters here. InitializeComponent must run first so the named controls exist. The
        /// logger is created before the action runner so a failure to create the runner can be
        /// logged. The region, currency, pack and price-cache setup runs before InitializeUI, which
        /// performs the first extraction and pricing.
        /// </summary>
        public CostosWindow(Autodesk.Revit.UI.UIApplication uiApp, Autodesk.Revit.DB.Document doc)
        {
            this.InitializeComponent();
            this.Title = MelmeBex.Localization.Lang.Get("Costos_Title");
            this._uiApp = uiApp;
            this._doc = doc;
            this._extraccion = new Budgeting.RevitCostExtractor(doc);
            this._presupuestoService = new ContractDocuments.BudgetBuilder();
            this._interactionService = new ContractDocuments.RevitElementSelector(uiApp.ActiveUIDocument);
            this._storageService = new ContractDocuments.BudgetStore();
            this._exportService = new Budgeting.BudgetExporter();
            this._pdfService = new ContractDocuments.BudgetReportBuilder();
            this._importService = new Budgeting.BudgetImporter();
            this._validacionService = new ContractDocuments.BudgetValidator();
            this._logger = new Budgeting.FileLogger();
            // Old log files are pruned every time the window opens.
            this._logger.DeleteOldFiles();
            // If the runner cannot be created, the window still works, and EnContextoRevit falls
            // back to running actions immediately.
            try
            {
                this._eventHandler = new Finishes.ExternalActionRunner();
            }
            catch (System.Exception exc)
            {
                this._eventHandler = null;
                this._logger.LogException("", exc);
            }
            // Clearing the field after Dispose means any later EnContextoRevit call takes the
            // inline path instead of reaching a disposed runner.
            this.Closed += (s, e) => { this._eventHandler?.Dispose(); this._eventHandler = null; };
            Addin.BrickPlacement.RegionDetector.EnsureInitialized();
            Finishes.CurrencyService.Reload();
            Finishes.CurrencyService.LoadUserCurrency();
            ContractDocuments.InstallFolders.CopyPackToRegistry();
            // The cache is cleared only after CopyPackToRegistry has run, so the next price lookup
            // is not served from entries cached before the copy.
            ContractDocuments.PriceSource.ClearCache();
            // When no cost pack exists for the country, only a log line records the price
            // provenance; the user sees nothing.
            if (ContractDocuments.PriceSource.UsandoFallbackPeru)
                this._logger.Info("Sin pack de costos del país: " + ContractDocuments.PriceSource.ProcedenciaPrecios);
            // The model change subscription is set up before the first extraction, so edits made
            // while that extraction runs are caught through _cambiosPendientes.
            this.ConfigurarTiempoReal();
            this._logger.Info("EVVILIN Costos iniciado");
            this.InitializeUI();
        }
        /// <summary>
        /// The dashboard is snapshotted before any panel swap can clear it. The first extraction is
        /// interactive, so its errors open a dialog. The price workbook is resumed last. If the
        /// extraction was only queued, _presupuesto may still be null here; the first
        /// AplicarDesdeExcel then does nothing, and prices arrive through later clock ticks.
        /// </summary>
        private void InitializeUI()
        {
            var (nombre, codigo) = this._interactionService.GetDocumentInfo();
            this.TxtNombreProyecto.Text = nombre;
            // The timestamp is written once when the window opens and is not updated afterwards.
            this.TxtFechaHora.Text = System.DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            this.GuardarDashboard();
            this.ExtraerMetrados(interactivo: true);
            this.ReanudarLibroPrecios();
        }
        private void GuardarDashboard()
        {
            // Later calls do nothing, so the first capture is kept. An empty panel is not
            // captured, which leaves the snapshot free to be taken on a later call.
            if (this._dashboardContent != null || this.ContentPanel.Children.Count == 0) return;
            this._dashboardContent = new System.Windows.UIElement[this.ContentPanel.Children.Count];
            this.ContentPanel.Children.CopyTo(this._dashboardContent, 0);
        }
        /// <summary>
        /// Shows one panel in place of the dashboard. The dashboard is snapshotted first because
        /// the next line removes its children.
        /// </summary>
        private void MostrarEnPanel(System.Windows.UIElement control)
        {
            this.GuardarDashboard();
            this.ContentPanel.Children.Clear();
            System.Windows.Controls.Grid.SetRow(control, 0);
            // Math.Max keeps the span at least 1. For example, a panel grid with no RowDefinitions
            // still gets a span of 1 rather than 0.
            System.Windows.Controls.Grid.SetRowSpan(control, System.Math.Max(1, this.ContentPanel.RowDefinitions.Count));
            this.ContentPanel.Children.Add(control);
        }
        /// <summary>
        /// Needs an active budget. With no link, or when the linked file has disappeared, it builds
        /// the path from the budget name and the region's country code. It writes a workbook there
        /// only if none exists yet, so an existing, already edited file is linked as it is. It
        /// remembers the path in config and then opens the file.
        /// </summary>
        private void BtnExcelPrecios_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this._presupuesto == null) { this.MostrarSinPresupuesto(); return; }
            try
            {
                if (this._enlacePrecios == null || !this._enlacePrecios.Existe)
                {
                    var perfil = MelmeBex.Models.Metrados.Regional.RegionProfileContext.Current;
                    string ruta = Budgeting.BudgetFile.BuildFilePath(this._presupuesto.Nombre, perfil.CountryCode);
                    var enlace = new Budgeting.BudgetFile(ruta);
                    if (!enlace.Existe)
                        enlace.SaveBudget(this._presupuesto, new Budgeting.SupplyCatalog().CloneSupplies(), perfil.CountryCode, Finishes.CurrencyService.Codigo);
                    this.EnlazarPrecios(enlace);
                    this.RecordarLibroPrecios(ruta);
                }
                // The null-forgiving operator holds because the branch above either found an
                // existing linked file or just called EnlazarPrecios. UseShellExecute opens the
                // file with whatever application is associated with its extension.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(this._enlacePrecios!.Ruta) { UseShellExecute = true });
                Diagnostics2.Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("Costos_BtnExcelPrecios"),
                    string.Format(MelmeBex.Localization.Lang.Get("Costos_ExcelPreciosLinked"), this._enlacePrecios.Ruta),
                    Diagnostics2.Dialogs.MessageIcon.Info);
            }
            catch (System.Exception ex)
            {
                this._logger.LogException("", ex);
                Diagnostics2.Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("Common_Error"),
                    string.Format(MelmeBex.Localization.Lang.Get("Costos_ExcelPreciosError"), ex.Message),
                    Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }
        // El enlace vive mientras la ventana de Costos exista.
        private void ReanudarLibroPrecios()
        {
            try
            {
                string ruta = Config().RutaLibroPrecios;
                if (string.IsNullOrWhiteSpace(ruta) || !System.IO.File.Exists(ruta)) return;
                this.EnlazarPrecios(new Budgeting.BudgetFile(ruta));
            }
            catch (System.Exception ex) { this._logger.LogException("", ex); }
        }
        /// <summary>
        /// Writes the path to the user config so ReanudarLibroPrecios can relink it next time. The
        /// save is skipped when the stored path is already the same.
        /// </summary>
        private void RecordarLibroPrecios(string ruta)
        {
            try
            {
                var config = new Budgeting.ConfigManager();
                var actual = config.ReadConfig();
                if (actual.RutaLibroPrecios == ruta) return;
                actual.RutaLibroPrecios = ruta;
                config.SaveConfig(actual);
            }
            catch (System.Exception ex) { this._logger.LogException("", ex); }
        }
        /// <summary>Activa el reloj de sincronización bidireccional con el Excel de precios.</summary>
        private void EnlazarPrecios(Budgeting.BudgetFile enlace)
        {
            this._enlacePrecios = enlace;
            this.AplicarDesdeExcel(enlace.LoadPrices());
            if (this._relojPrecios == null)
            {
                this._relojPrecios = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(2) };
                this._relojPrecios.Tick += this.RelojPrecios_Tick;
                this.Closed += (s, e) => { this._relojPrecios?.Stop(); this._relojPrecios = null; this._enlacePrecios = null; };
            }
            this._relojPrecios.Start();
            // The tooltip shows the linked path, using the same message text as the confirmation
            // dialog.
            if (this.BtnExcelPrecios != null)
                this.BtnExcelPrecios.ToolTip = string.Format(MelmeBex.Localization.Lang.Get("Costos_ExcelPreciosLinked"), enlace.Ruta);
        }
        /// <summary>
        /// Skips the tick when there is no link or no budget, while an extraction is running, and
        /// while the previous sync is still going. Excel changes are read first and the budget is
        /// written back afterwards, so the write-back starts from a budget that already contains
        /// the workbook's edits.
        /// </summary>
        private void RelojPrecios_Tick(object? sender, System.EventArgs e)
        {
            if (this._enlacePrecios == null || this._presupuesto == null || this._refrescando || this._sincronizandoPrecios) return;
            this._sincronizandoPrecios = true;
            try
            {
                // If the linked file was deleted, the tick only skips; the link is kept, and sync
                // resumes if the file reappears at the same path.
                if (!this._enlacePrecios.Existe) return;
                this.AplicarDesdeExcel(this._enlacePrecios.LoadLatestPrices());    // Excel → presupuesto (directo y APU)
                // The outcome flag from TrySyncBudget is discarded; errors surface only as
                // exceptions, which the catch below logs.
                this._enlacePrecios.TrySyncBudget(this._presupuesto, new Budgeting.SupplyCatalog().CloneSupplies(), out _); // presupuesto → Excel
            }
            catch (System.Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "CostosWindow.RelojPrecios_Tick", ex); }
            finally { this._sincronizandoPrecios = false; }
        }
        /// <summary>Aplica al presupuesto los precios editados en Excel.</summary>
        private void AplicarDesdeExcel(Budgeting.PriceSnapshot cambios)
        {
            if (this._presupuesto == null || !cambios.HayCambios) return;
            var catalogo = new Budgeting.SupplyCatalog();
            int insumosActualizados = 0;
            foreach (var par in cambios.Insumos)
            {
                var insumo = catalogo.FindSupplyByCode(par.Key);
                // Unknown codes and unchanged prices are skipped, so rows the user did not touch
                // keep their FechaActualizacion and do not count as updates.
                if (insumo == null || insumo.PrecioUnitario == par.Value) continue;
                insumo.PrecioUnitario = par.Value;
                insumo.FechaActualizacion = System.DateTime.Now;
                insumosActualizados++;
            }
            if (insumosActualizados > 0) catalogo.SaveSupplies();
            int partidas = ContractDocuments.PriceImporter.ApplyPrices(this._presupuesto, cambios.Partidas);
            int analisis = ContractDocuments.PriceImporter.ApplyResourcePrices(this._presupuesto, cambios.Insumos);
            if (partidas + analisis + insumosActualizados == 0) return;
            var perfil = MelmeBex.Models.Metrados.Regional.RegionProfileContext.Current;
            // The regional cost pack is exported with the updated budget and a clone of the
            // catalog just changed.
            Budgeting.BudgetFile.ExportCostPack(perfil.CountryCode, Finishes.CurrencyService.Codigo, this._presupuesto, catalogo.CloneSupplies());
            // Automatic budgets are not saved here because the next extraction rebuilds them. A
            // budget the user has taken over is saved so the new prices survive.
            if (!this._presupuestoEsAutomatico)
            {
                try { this._storageService.Save(this._presupuesto, null); } catch (System.Exception ex) { this._logger.LogException("", ex); }
            }
            this.RefrescarTablero();
            // The partidas panel is reloaded because it holds the same budget whose prices just
            // changed.
            this._partidasControl?.CargarPresupuesto(this._presupuesto);
            this._logger.Info($"Excel de precios: {partidas} partidas, {insumosActualizados} insumos, {analisis} recursos de análisis actualizados");
            this.MostrarEstadoTiempoReal(
                string.Format(MelmeBex.Localization.Lang.Get("Costos_ExcelPreciosUpdated"), partidas + insumosActualizados, System.DateTime.Now.ToString("HH:mm:ss")),
                "MacOSGreen");
        }
        // ==================== TIEMPO REAL ====================
        private void ConfigurarTiempoReal()
        {
            try
            {
                this._realtimeDebounce = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = System.TimeSpan.FromMilliseconds(700)
                };
                this._realtimeDebounce.Tick += this.RealtimeDebounce_Tick;
                // La API de Revit exige que el modelo se lea en su propio contexto,
                // por eso este evento solo marca "sucio" y dispara un refresco diferido.
                this._uiApp.Application.DocumentChanged += this.OnRevitDocumentChanged;
                this._documentChangedHooked = true;
                // Unsubscribing on close matters because the application-level event would
                // otherwise keep calling this window's handler after the window is gone.
                this.Closed += (s, e) => this.DesengancharTiempoReal();
            }
            catch (System.Exception ex) { this._logger.LogException("", ex); }
        }
        /// <summary>
        /// Safe to call more than once: the hooked flag and the null check make a second call do
        /// nothing.
        /// </summary>
        private void DesengancharTiempoReal()
        {
            try
            {
                if (this._documentChangedHooked)
                {
                    this._uiApp.Application.DocumentChanged -= this.OnRevitDocumentChanged;
                    this._documentChangedHooked = false;
                }
                if (this._realtimeDebounce != null)
                {
                    this._realtimeDebounce.Stop();
                    this._realtimeDebounce.Tick -= this.RealtimeDebounce_Tick;
                    this._realtimeDebounce = null;
                }
            }
            catch (System.Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "CostosWindow.DesengancharTiempoReal", ex); }
        }
        /// <summary>
        /// Ignores changes from other open documents and changes that cannot alter quantities.
        /// Stopping and then starting the timer restarts its 700 ms interval, so only the last
        /// change in a burst leads to an extraction. The orange dot tells the user that a refresh
        /// is pending.
        /// </summary>
        private void OnRevitDocumentChanged(object? sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
        {
            if (!this._realtimeEnabled) return;
            try
            {
                var doc = e.GetDocument();
                // Equals compares against the document this window was opened for; events from any
                // other document are dropped.
                if (doc == null || !doc.Equals(this._doc)) return;
                // Filtrar: un comentario, vista o posición de anotación no altera el metrado.
                if (!AfectaAlMetrado(doc, e)) return;
                this._realtimeDebounce?.Stop();
                this._realtimeDebounce?.Start();
                if (this.DotTiempoReal != null)
                    ContractDocuments.BrushHelper.SetBrush(this.DotTiempoReal, "Fill", "MacOSOrange");
                if (this.DotTiempoReal != null)
                    this.DotTiempoReal.ToolTip = MelmeBex.Localization.Lang.Get("Costos_RealTimeDetected");
            }
            catch (System.Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "CostosWindow.OnRevitDocumentChanged", ex); }
        }
        /// <summary>
        /// Decides whether a change can affect quantities. Any deletion counts, since deleted
        /// elements can no longer be inspected. Added or modified element types and materials
        /// count, because they can change the quantities or costs of their instances. View-specific
        /// elements are skipped. Any other element counts only when its category is a model
        /// category. For example, moving a text note returns false, while editing a wall's type
        /// returns true. Ids that no longer resolve are skipped.
        /// </summary>
        private static bool AfectaAlMetrado(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
        {
            if (e.GetDeletedElementIds().Count > 0) return true; // siempre incide
            foreach (var id in e.GetAddedElementIds().Concat(e.GetModifiedElementIds()))
            {
                var el = doc.GetElement(id);
                if (el == null) continue;
                if (el is Autodesk.Revit.DB.ElementType || el is Autodesk.Revit.DB.Material) return true;
                if (el.ViewSpecific) continue;
                var cat = el.Category;
                if (cat != null && cat.CategoryType == Autodesk.Revit.DB.CategoryType.Model) return true;
            }
            // Solo anotación/vista: nada que recalcular.
            return false;
        }
        /// <summary>
        /// Stopping first makes the timer act as a one-shot.
        /// </summary>
        private void RealtimeDebounce_Tick(object? sender, System.EventArgs e)
        {
            this._realtimeDebounce?.Stop();
            if (!this._realtimeEnabled) return;
            // The pending flag is picked up by ExtraerMetradosCore's finally block, which restarts
            // the debounce once the current extraction ends.
            if (this._refrescando)
            {
                // Cae un cambio mientras se extrae: no perderlo, reprogramar al terminar.
                this._cambiosPendientes = true;
                return;
            }
            // A closed or otherwise invalid document turns the dot grey with the paused message
            // instead of attempting an extraction.
            if (this._doc == null || !this._doc.IsValidObject)
            {
                this.MostrarEstadoTiempoReal(MelmeBex.Localization.Lang.Get("Costos_RealTimePaused"), "MacOSGray2");
                return;
            }
            this.ExtraerMetrados(interactivo: false);
        }
        /// <summary>
        /// Comparing with == true treats a missing control and an indeterminate check state as off.
        /// Turning real-time back on does not extract by itself; the next qualifying model change
        /// does.
        /// </summary>
        private void ChkTiempoReal_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            this._realtimeEnabled = this.ChkTiempoReal?.IsChecked == true;
            if (this._realtimeEnabled)
            {
                this.MostrarEstadoTiempoReal(MelmeBex.Localization.Lang.Get("Costos_RealTimeOn"), "MacOSGreen");
            }
            else
            {
                // Stopping the timer drops any refresh that was already waiting.
                this._realtimeDebounce?.Stop();
                this.MostrarEstadoTiempoReal(MelmeBex.Localization.Lang.Get("Costos_RealTimeOff"), "MacOSGray2");
            }
        }
        /// <summary>
        /// The tooltip text is set outside the try block; only setting the brush is guarded, and
        /// brush failures are logged without reaching the caller.
        /// </summary>
        private void MostrarEstadoTiempoReal(string mensaje, string brushKey)
        {
            if (this.DotTiempoReal != null) this.DotTiempoReal.ToolTip = mensaje;
            try
            {
                if (this.DotTiempoReal != null)
                    ContractDocuments.BrushHelper.SetBrush(this.DotTiempoReal, "Fill", brushKey);
            }
            catch (System.Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "CostosWindow.MostrarEstadoTiempoReal", ex); }
        }
        /// <summary>
        /// Returns false only when the runner refuses the action. Without a runner the action runs
        /// at once and true is returned. When the action is queued it may run later, so callers
        /// cannot assume its effects are visible when this method returns.
        /// </summary>
        private bool EnContextoRevit(System.Action accion)
        {
            if (this._eventHandler != null)
                return this._eventHandler.Enqueue(accion);
            accion();
            return true;
        }
        /// <summary>
        /// Entry point for every extraction. A request that arrives during a run only marks a
        /// pending change. The busy flag is set before queuing, so a second request arriving before
        /// the queued work starts is coalesced.
        /// </summary>
        private void ExtraerMetrados(bool interactivo = true)
        {
            if (this._refrescando)
            {
                this._cambiosPendientes = true;
                return;
            }
            this._refrescando = true;
            // Clearing the pending flag here means only changes arriving after this point schedule
            // another run.
            this._cambiosPendientes = false;
            if (!this.EnContextoRevit(() => this.ExtraerMetradosCore(interactivo)))
            {
                // The core's finally block will never run for a refused action, so the flag is
                // released here.
                this._refrescando = false;
                this.MostrarEstadoTiempoReal(MelmeBex.Localization.Lang.Get("Costos_RealTimePaused"), "MacOSGray2");
            }
        }
        /// <summary>
        /// Runs in the context chosen by EnContextoRevit. It extracts elements, then either
        /// rebuilds an automatic budget or reconciles quantities in a manual one, applies template
        /// prices, and refreshes the dashboard and panels. In every case the finally block releases
        /// the busy flag and schedules one more run if changes arrived meanwhile.
        /// </summary>
        private void ExtraerMetradosCore(bool interactivo)
        {
            using (ContractDocuments.BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    if (this._doc == null || !this._doc.IsValidObject)
                    {
                        this.MostrarEstadoTiempoReal(MelmeBex.Localization.Lang.Get("Costos_RealTimePaused"), "MacOSGray2");
                        return;
                    }
                    // The elements are replaced before the budget is built or reconciled, so both
                    // use the same extraction.
                    this._elementos = this._extraccion.ExtractElements();
                    // Un presupuesto automático se regenera con el modelo; uno del usuario
                    // se conserva y solo se sincronizan sus metrados.
                    if (this._presupuestoEsAutomatico || this._presupuesto == null)
                    {
                        // The previous budget, which is null on the first run, is passed to
                        // CopyBudgetHeader before being replaced by the new one.
                        var (nombre, codigo) = this._interactionService.GetDocumentInfo();
                        var nuevo = this._presupuestoService.BuildBudget(this._elementos, nombre, codigo);
                        ContractDocuments.BudgetBuilder.CopyBudgetHeader(nuevo, this._presupuesto);
                        this._presupuesto = nuevo;
                        this._presupuestoEsAutomatico = true;
                    }
                    else
                    {
                        // Quantities of the user's budget are reconciled against the new
                        // extraction; the number applied is only logged.
                        var auto = new Budgeting.QuantityUpdater();
                        var recon = auto.ComputeChanges(this._presupuesto, this._elementos);
                        int actualizadas = auto.ApplyChanges(this._presupuesto, recon);
                        if (actualizadas > 0)
                            this._logger.Info($"Tiempo real: {actualizadas} metrados actualizados en presupuesto del usuario");
                    }
                    // Template prices are applied on both paths, after rebuilding or reconciling.
                    int porPlantilla = ContractDocuments.BudgetPriceUpdater.ApplyPrices(this._presupuesto);
                    if (porPlantilla > 0)
                        this._logger.Info($"Precios de la plantilla Excel aplicados a {porPlantilla} partida(s) del presupuesto");
                    this.RefrescarTablero();
                    // Las pestañas abiertas pasan al presupuesto regenerado, no al descartado.
                    this._partidasControl?.CargarPresupuesto(this._presupuesto);
                    this._presupuestoControl?.CargarPresupuesto(this._presupuesto);
                    this._reportesControl?.SetPresupuesto(this._presupuesto);
                    // Interactive runs leave the status dot alone; background runs stamp it with
                    // the time of the update.
                    if (!interactivo)
                        this.MostrarEstadoTiempoReal(
                            string.Format(MelmeBex.Localization.Lang.Get("Costos_RealTimeUpdated"),
                                System.DateTime.Now.ToString("HH:mm:ss")),
                            "MacOSGreen");
                }
                catch (System.Exception ex)
                {
                    // Every failure shows a toast and is logged. Interactive runs also show a
                    // dialog, while background runs turn the dot red.
                    Diagnostics2.Dialogs.ShowErrorToast(
                        MelmeBex.Localization.Lang.Get("Common_Error") + ": " + ex.Message,
                        this.Title, null);
                    this._logger.LogException("", ex);
                    if (interactivo)
                        Diagnostics2.Dialogs.Show(
                            MelmeBex.Localization.Lang.Get("Common_Error"),
                            string.Format(MelmeBex.Localization.Lang.Get("Costos_ExtractError"), ex.Message),
                            Diagnostics2.Dialogs.MessageIcon.Error);
                    else
                        this.MostrarEstadoTiempoReal(MelmeBex.Localization.Lang.Get("Common_Error"), "MacOSRed");
                }
                finally
                {
                    this._refrescando = false;
                    // A change that arrived during this run, with real-time still on, gives
                    // exactly one more pass 700 ms later rather than an immediate nested
                    // extraction.
                    if (this._cambiosPendientes && this._realtimeEnabled)
                    {
                        this._cambiosPendientes = false;
                        this._realtimeDebounce?.Stop();
                        this._realtimeDebounce?.Start();
                    }
                }
            }
        }
        /// <summary>
        /// Order matters: element costs are updated from the budget first, then summaries are built
        /// from those costs, then the KPIs read the summaries. Element count, level grid, distinct
        /// materials, tree and total all come from the same extraction, so they stay consistent
        /// with one another.
        /// </summary>
        private void RefrescarTablero()
        {
            ContractDocuments.BudgetBuilder.UpdateElementCosts(this._elementos, this._presupuesto);
            this._resumen = ContractDocuments.CostSummary.BuildElementSummaries(this._elementos, this._presupuesto);
            this.TxtElementos.Text = this._elementos.Count.ToString();
            this.TxtConteoElementos.Text = string.Format(MelmeBex.Localization.Lang.Get("Costos_ItemsCount"), this._elementos.Count);
            // Assigning the same list instance again would not change the property, so the grid
            // would not refresh; clearing it first forces it to rebind.
            this.DataGridElementos.ItemsSource = null;
            this.DataGridElementos.ItemsSource = this._elementos;
            var porNivel = ContractDocuments.CostSummary.BuildLevelSummaries(this._elementos);
            this.DataGridResumenNivel.ItemsSource = porNivel;
            this.TxtCantNiveles.Text = porNivel.Count.ToString();
            // Counts distinct non-empty materials. For example, elements with materials "C1",
            // "C1", "" and "A" give 2.
            this.TxtCantMateriales.Text = this._elementos
                .Where(e => !string.IsNullOrEmpty(e.Material))
                .Select(e => e.Material)
                .Distinct()
                .Count()
                .ToString();
            this.ActualizarKPIs();
            this.ActualizarTreeViewPresupuesto();
            // Shows zero when there is no budget.
            this.TxtCostoTotal.Text = Finishes.CurrencyService.FormatAmount(this._presupuesto?.CostoDirecto ?? 0);
        }
        /// <summary>
        /// Every KPI reads a category summary by its literal name, so a missing category shows 0.
        /// Steel weight uses no decimals, and the other quantities use two. Carpentry adds doors
        /// and windows: 12 doors and 8 windows show 20 units, and the cost is the sum of both
        /// categories.
        /// </summary>
        private void ActualizarKPIs()
        {
            this.TxtVolConcreto.Text = $"{this.MetradoDe("Concreto"):N2} m³";
            this.TxtCostoConcreto.Text = Finishes.CurrencyService.FormatAmount(this.CostoDe("Concreto"));
            this.TxtPesoAcero.Text = $"{this.MetradoDe("Acero"):N0} kg";
            this.TxtCostoAcero.Text = Finishes.CurrencyService.FormatAmount(this.CostoDe("Acero"));
            this.TxtAreaMuros.Text = $"{this.MetradoDe("Albanileria"):N2} m²";
            this.TxtCostoMuros.Text = Finishes.CurrencyService.FormatAmount(this.CostoDe("Albanileria"));
            this.TxtAreaEncofrado.Text = $"{this.MetradoDe("Encofrado"):N2} m²";
            this.TxtCostoEncofrado.Text = Finishes.CurrencyService.FormatAmount(this.CostoDe("Encofrado"));
            this.TxtAreaPisos.Text = $"{this.MetradoDe("Pisos"):N2} m²";
            this.TxtCostoPisos.Text = Finishes.CurrencyService.FormatAmount(this.CostoDe("Pisos"));
            var puertas = this.ResumenDe("Puertas");
            var ventanas = this.ResumenDe("Ventanas");
            int cantCarp = (puertas?.CantidadElementos ?? 0) + (ventanas?.CantidadElementos ?? 0);
            this.TxtCantCarpinteria.Text = string.Format(MelmeBex.Localization.Lang.Get("Costos_UnitsSuffix"), cantCarp);
            this.TxtCostoCarpinteria.Text = Finishes.CurrencyService.FormatAmount(this.CostoDe("Puertas") + this.CostoDe("Ventanas"));
        }
        /// <summary>
        /// Returns the first summary for the category, or null.
        /// </summary>
        private MelmeBex.Models.Costos.ResumenElementos? ResumenDe(string categoria)
            => this._resumen.FirstOrDefault(r => r.Categoria == categoria);
        private decimal MetradoDe(string categoria) => this.ResumenDe(categoria)?.MetradoTotal ?? 0;
        private decimal CostoDe(string categoria) => this.ResumenDe(categoria)?.CostoEstimado ?? 0;
        /// <summary>
        /// Clears the tree first so a refresh does not duplicate nodes. Top-level titles are sorted
        /// by Orden and shown only when they have a positive subtotal or some partida with quantity
        /// anywhere below them.
        /// </summary>
        private void ActualizarTreeViewPresupuesto()
        {
            this.TreePresupuesto.Items.Clear();
            if (this._presupuesto == null) return;
            foreach (var titulo in this._presupuesto.Titulos.OrderBy(t => t.Orden))
            {
                if (titulo.Subtotal > 0 || TieneMetrado(titulo))
                    this.TreePresupuesto.Items.Add(this.CrearTreeViewItemTitulo(titulo));
            }
        }
        /// <summary>
        /// Builds a title node recursively. The Titulo is stored in Tag so that selecting the node
        /// can filter the element grid. Subtitles are sorted by Orden and filtered like top-level
        /// titles. Partidas keep their stored order and appear only when their quantity is
        /// positive.
        /// </summary>
        private System.Windows.Controls.TreeViewItem CrearTreeViewItemTitulo(MelmeBex.Models.Costos.Titulo titulo)
        {
            var item = new System.Windows.Controls.TreeViewItem
            {
                IsExpanded = true,
                Tag = titulo
            };
            var stack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = titulo.Codigo + " " + titulo.Descripcion,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new System.Windows.Thickness(0, 0, 12, 0)
            });
            stack.Children.Add(ContractDocuments.BrushHelper.SetBrush(new System.Windows.Controls.TextBlock
            {
                Text = Finishes.CurrencyService.FormatAmount(titulo.Subtotal),
                FontWeight = System.Windows.FontWeights.SemiBold
            }, "Foreground", "MacOSGreen"));
            item.Header = stack;
            foreach (var sub in titulo.SubTitulos.OrderBy(s => s.Orden))
            {
                if (sub.Subtotal > 0 || TieneMetrado(sub))
                    item.Items.Add(this.CrearTreeViewItemTitulo(sub));
            }
            foreach (var p in titulo.Partidas)
            {
                if (p.Metrado > 0)
                    item.Items.Add(this.CrearTreeViewItemPartida(p));
            }
            return item;
        }
        /// <summary>
        /// True if the title or any nested subtitle, at any depth, has a partida with positive
        /// quantity.
        /// </summary>
        private static bool TieneMetrado(MelmeBex.Models.Costos.Titulo titulo)
            => titulo.Partidas.Any(p => p.Metrado > 0) || titulo.SubTitulos.Any(TieneMetrado);
        /// <summary>
        /// Builds a partida node showing code and description, quantity with unit, and total. The
        /// Partida is stored in Tag so selection can filter the grid by its element ids. An orange
        /// short marker with a tooltip is added when the quantity is flagged as estimated.
        /// </summary>
        private System.Windows.Controls.TreeViewItem CrearTreeViewItemPartida(MelmeBex.Models.Costos.Partida partida)
        {
            var item = new System.Windows.Controls.TreeViewItem
            {
                Tag = partida
            };
            var stack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = partida.Codigo + " " + partida.Descripcion,
                Margin = new System.Windows.Thickness(0, 0, 8, 0)
            });
            stack.Children.Add(ContractDocuments.BrushHelper.SetBrush(new System.Windows.Controls.TextBlock
            {
                Text = string.Format("{0:N2} {1}", partida.Metrado, partida.Unidad),
                Margin = new System.Windows.Thickness(0, 0, 8, 0)
            }, "Foreground", "MacOSTextSecondary"));
            stack.Children.Add(ContractDocuments.BrushHelper.SetBrush(new System.Windows.Controls.TextBlock
            {
                Text = Finishes.CurrencyService.FormatAmount(partida.Total)
            }, "Foreground", "MacOSGreen"));
            if (partida.MetradoEstimado)
            {
                stack.Children.Add(ContractDocuments.BrushHelper.SetBrush(new System.Windows.Controls.TextBlock
                {
                    Text = MelmeBex.Localization.Lang.Get("Costos_EstShort"),
                    FontSize = 10,
                    ToolTip = MelmeBex.Localization.Lang.Get("Costos_MetradoEstimadoTip")
                }, "Foreground", "MacOSOrange"));
            }
            item.Header = stack;
            return item;
        }
        /// <summary>Todos los ElementId de un título y sus subtítulos (para seleccionar en Revit).</summary>
        private static System.Collections.Generic.IEnumerable<int> RecolectarElementIds(
            MelmeBex.Models.Costos.Titulo titulo)
        {
            foreach (var p in titulo.Partidas)
                foreach (var id in p.RevitElementIds)
                    yield return id;
            foreach (var sub in titulo.SubTitulos)
                foreach (var id in RecolectarElementIds(sub))
                    yield return id;
        }
        /// <summary>Aplica a un presupuesto editado por el usuario: lo marca como manual,
        /// persiste y refresca.</summary>
        private void PresupuestoEditado()
        {
            if (this._presupuesto == null) return;
            this._presupuestoEsAutomatico = false;
            this._presupuesto.FechaModificacion = System.DateTime.Now;
            try { this._storageService.Save(this._presupuesto, null); }
            catch (System.Exception ex) { this._logger.LogException("", ex); }
            this.RefrescarTablero();
        }
        /// <summary>Abre el editor de APU sobre una partida y aplica el resultado al presupuesto.</summary>
        private void EditarAPU(MelmeBex.Models.Costos.Partida partida)
        {
            if (!CostosAPUWindow.Editar(this, partida)) return;
            this._logger.Info($"APU {partida.Codigo}: {partida.APU?.Recursos.Count ?? 0} recursos, P.U. {partida.PrecioUnitarioEfectivo:N2}");
            this.PresupuestoEditado();
            if (this._presupuesto != null) this._partidasControl?.CargarPresupuesto(this._presupuesto);
        }
        /// <summary>
        /// The extract and sync buttons both start the same interactive extraction.
        /// </summary>
        private void BtnExtraer_Click(object sender, System.Windows.RoutedEventArgs e) => this.ExtraerMetrados();
        private void BtnSync_Click(object sender, System.Windows.RoutedEventArgs e) => this.ExtraerMetrados();
        /// <summary>
        /// Needs a selected grid row. Selecting and showing the element are queued together through
        /// the model context. The window then collapses after 300 ms whether or not the queued
        /// action has run yet.
        /// </summary>
        private void BtnVerEnRevit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(this.DataGridElementos.SelectedItem is MelmeBex.Models.Costos.ElementoRevit sel))
            {
                Diagnostics2.Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("Costos_Info"),
                    MelmeBex.Localization.Lang.Get("Costos_SelectTableElement"),
                    Diagnostics2.Dialogs.MessageIcon.Info);
                return;
            }
            this.EnContextoRevit(() =>
            {
                this._interactionService.SelectElement(sel.ElementId);
                this._interactionService.ShowElement(sel.ElementId);
            });
            this.AutoCollapseAfterView();
        }
        /// <summary>
        /// Does nothing if already collapsed. Saves position and size, then animates both
        /// dimensions down over 250 ms. When the height animation completes, the content is hidden,
        /// the corners are rounded and the strip is docked 20 px from the top and right of the work
        /// area. For example, with a work area whose right edge is at 1920, Left becomes 1920 - 400
        /// - 20 = 1500.
        /// </summary>
        private void CollapseWindow()
        {
            if (this._isCollapsed) return;
            this._lastPosition = new System.Windows.Point(this.Left, this.Top);
            this._expandedHeight = this.Height;
            this._expandedWidth = this.Width;
            var animH = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = this.Height,
                To = CollapsedHeight,
                Duration = System.TimeSpan.FromMilliseconds(250),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };
            var animW = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = this.Width,
                To = CollapsedWidth,
                Duration = System.TimeSpan.FromMilliseconds(250),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };
            animH.Completed += (s, args) =>
            {
                this._isCollapsed = true;
                if (this.MainContent != null) this.MainContent.Visibility = System.Windows.Visibility.Collapsed;
                if (this.StatusBarRow != null) this.StatusBarRow.Visibility = System.Windows.Visibility.Collapsed;
                if (this.TitleBarBorder != null) this.TitleBarBorder.CornerRadius = new System.Windows.CornerRadius(10);
                if (this.MainWindowBorder != null) this.MainWindowBorder.CornerRadius = new System.Windows.CornerRadius(10);
                this.Left = System.Windows.SystemParameters.WorkArea.Right - CollapsedWidth - 20;
                this.Top = 20;
            };
            this.BeginAnimation(System.Windows.FrameworkElement.HeightProperty, animH);
            this.BeginAnimation(System.Windows.FrameworkElement.WidthProperty, animW);
        }
        /// <summary>
        /// Does nothing unless collapsed. Content is made visible before the animation so it grows
        /// into view. Without a saved size, the targets are 900 by 1300. The collapsed flag is
        /// cleared and the position restored only when the height animation completes.
        /// </summary>
        private void ExpandWindow()
        {
            if (!this._isCollapsed) return;
            if (this.MainContent != null) this.MainContent.Visibility = System.Windows.Visibility.Visible;
            if (this.StatusBarRow != null) this.StatusBarRow.Visibility = System.Windows.Visibility.Visible;
            if (this.TitleBarBorder != null) this.TitleBarBorder.CornerRadius = new System.Windows.CornerRadius(10, 10, 0, 0);
            if (this.MainWindowBorder != null) this.MainWindowBorder.CornerRadius = new System.Windows.CornerRadius(10);
            var animH = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = CollapsedHeight,
                To = this._expandedHeight > 0 ? this._expandedHeight : 900,
                Duration = System.TimeSpan.FromMilliseconds(300),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };
            var animW = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = CollapsedWidth,
                To = this._expandedWidth > 0 ? this._expandedWidth : 1300,
                Duration = System.TimeSpan.FromMilliseconds(300),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };
            animH.Completed += (s, args) =>
            {
                this._isCollapsed = false;
                if (this._lastPosition.X > 0 && this._lastPosition.Y > 0)
                {
                    this.Left = this._lastPosition.X;
                    this.Top = this._lastPosition.Y;
                }
                else
                {
                    // Centring uses the window's Width and Height at the moment the height
                    // animation completes.
                    this.Left = (System.Windows.SystemParameters.WorkArea.Width - this.Width) / 2;
                    this.Top = (System.Windows.SystemParameters.WorkArea.Height - this.Height) / 2;
                }
            };
            this.BeginAnimation(System.Windows.FrameworkElement.HeightProperty, animH);
            this.BeginAnimation(System.Windows.FrameworkElement.WidthProperty, animW);
        }
        /// <summary>
        /// A one-shot 300 ms timer delays the collapse until after the selection click has been
        /// handled; the closure stops the timer on its first tick.
        /// </summary>
        private void AutoCollapseAfterView()
        {
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = System.TimeSpan.FromMilliseconds(300)
            };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                this.CollapseWindow();
            };
            timer.Start();
        }
        /// <summary>
        /// The ids are copied into a list before queuing, so the action works on a snapshot even if
        /// _elementos is replaced before it runs.
        /// </summary>
        private void BtnSeleccionarTodos_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var elementIds = this._elementos.Select(x => x.ElementId).ToList();
            this.EnContextoRevit(() => this._interactionService.SelectElements(elementIds));
        }
        /// <summary>
        /// Isolates every extracted element, using the same snapshot of ids as the select-all
        /// button.
        /// </summary>
        private void BtnAislar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var elementIds = this._elementos.Select(x => x.ElementId).ToList();
            this.EnContextoRevit(() => this._interactionService.IsolateElements(elementIds));
        }
        // ==================== NAVEGACIÓN ====================
        private void NavButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Button btn)) return;
            try
            {
                // Resaltar pestaña seleccionada
                foreach (var b in new[] { this.BtnDashboard, this.BtnPresupuesto, this.BtnPartidas, this.BtnInsumos, this.BtnReportes, this.BtnConfiguracion })
                    b.Tag = null;
                btn.Tag = "Selected";
                this.GuardarDashboard();
                this.ContentPanel.Children.Clear();
                if (btn == this.BtnDashboard) this.MostrarDashboard();
                else if (btn == this.BtnPresupuesto) this.MostrarPresupuesto();
                else if (btn == this.BtnPartidas) this.MostrarPartidas();
                else if (btn == this.BtnInsumos) this.MostrarInsumos();
                else if (btn == this.BtnReportes) this.MostrarReportes();
                else if (btn == this.BtnConfiguracion) this.MostrarConfiguracion();
            }
            catch (System.Exception ex)
            {
                this._logger.LogException("", ex);
                Diagnostics2.Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("Common_Error"),
                    string.Format(MelmeBex.Localization.Lang.Get("Costos_NavError"), ex.Message),
                    Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }
        /// <summary>
        /// Event handlers are attached only when the panel is first created. A changed budget from
        /// this panel replaces _presupuesto, marks it manual and refreshes the dashboard; unlike
        /// PresupuestoEditado, it does not save or stamp the modification time.
        /// </summary>
        private void MostrarPresupuesto()
        {
            this.TxtTituloSeccion.Text = MelmeBex.Localization.Lang.Get("Costos_SectionBudget");
            if (this._presupuestoControl == null)
            {
                this._presupuestoControl = new CostosPresupuestoControl();
                this._presupuestoControl.PresupuestoCambiado += (s, p) => { this._presupuesto = p; this._presupuestoEsAutomatico = false; this.RefrescarTablero(); };
                this._presupuestoControl.PartidaEditarSolicitada += (s, partida) => this.EditarAPU(partida);
            }
            if (this._presupuesto != null) this._presupuestoControl.CargarPresupuesto(this._presupuesto);
            this.MostrarEnPanel(this._presupuestoControl);
        }
        /// <summary>
        /// Edits from this panel go through PresupuestoEditado, so they are saved and the budget
        /// becomes manual. APU requests open the same editor as the budget panel.
        /// </summary>
        private void MostrarPartidas()
        {
            this.TxtTituloSeccion.Text = MelmeBex.Localization.Lang.Get("Costos_SectionPartidas");
            if (this._partidasControl == null)
            {
                this._partidasControl = new CostosPartidasControl();
                this._partidasControl.APUEditarSolicitado += (s, partida) => this.EditarAPU(partida);
                this._partidasControl.PresupuestoCambiado += (s, e) => this.PresupuestoEditado();
            }
            if (this._presupuesto != null) this._partidasControl.CargarPresupuesto(this._presupuesto);
            this.MostrarEnPanel(this._partidasControl);
        }
        /// <summary>
        /// The supplies panel receives no budget from this window.
        /// </summary>
        private void MostrarInsumos()
        {
            this.TxtTituloSeccion.Text = MelmeBex.Localization.Lang.Get("Costos_SectionInsumos");
            if (this._insumosControl == null)
                this._insumosControl = new CostosInsumosControl();
            this.MostrarEnPanel(this._insumosControl);
        }
        /// <summary>
        /// The reports panel is given the current budget each time it is shown, when there is one.
        /// </summary>
        private void MostrarReportes()
        {
            this.TxtTituloSeccion.Text = MelmeBex.Localization.Lang.Get("Costos_SectionReportes");
            if (this._reportesControl == null)
                this._reportesControl = new CostosReportesControl();
            if (this._presupuesto != null)
                this._reportesControl.SetPresupuesto(this._presupuesto);
            this.MostrarEnPanel(this._reportesControl);
        }
        private void MostrarConfiguracion()
        {
            this.TxtTituloSeccion.Text = MelmeBex.Localization.Lang.Get("Costos_SectionConfig");
            if (this._configuracionControl == null)
                this._configuracionControl = new CostosConfiguracionControl();
            this.MostrarEnPanel(this._configuracionControl);
        }
        /// <summary>
        /// Puts back the same element instances captured by GuardarDashboard, then refreshes the
        /// dashboard so it reflects any budget that was swapped in while another panel was showing.
        /// </summary>
        private void MostrarDashboard()
        {
            this.TxtTituloSeccion.Text = MelmeBex.Localization.Lang.Get("Costos_SectionDashboard");
            // Restaurar el contenido original del Dashboard
            if (this._dashboardContent != null && this._dashboardContent.Length > 0)
            {
                this.ContentPanel.Children.Clear();
                foreach (var c in this._dashboardContent)
                    this.ContentPanel.Children.Add(c);
            }
            this.RefrescarTablero();
        }
        /// <summary>
        /// Reads the config again on each call, so settings changed in the configuration panel take
        /// effect without reopening the window.
        /// </summary>
        private static Budgeting.AppConfig Config() => new Budgeting.ConfigManager().ReadConfig();
        /// <summary>Pregunta por el archivo de destino con el nombre sugerido (y la
        /// fecha si la preferencia lo pide) y lo limpia de caracteres inválidos.</summary>
        private string? ElegirDestino(string filtro, string titulo, string nombreBase)
        {
            var cfg = Config();
            string nombre = cfg.IncluirFechaEnNombre
                ? $"{nombreBase}_{System.DateTime.Now:yyyyMMdd}"
                : nombreBase;
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                nombre = nombre.Replace(c, '_');
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = filtro,
                Title = titulo,
                FileName = nombre
            };
            if (!string.IsNullOrWhiteSpace(cfg.CarpetaExportacion) &&
                System.IO.Directory.Exists(cfg.CarpetaExportacion))
                dlg.InitialDirectory = cfg.CarpetaExportacion;
            return dlg.ShowDialog(this) == true ? dlg.FileName : null;
        }
        /// <summary>
        /// Shared flow for every file export. Cancelling the file choice does nothing. The busy
        /// indicator wraps only the export action itself. After a successful write, the file is
        /// either opened or a success dialog is shown, depending on config. A failure to open the
        /// file is logged on its own, so the export is not reported as failed.
        /// </summary>
        private void Exportar(string filtro, string titulo, string nombreBase,
            System.Action<string> exportar, string estado)
        {
            string? ruta = this.ElegirDestino(filtro, titulo, nombreBase);
            if (ruta == null) return;
            try
            {
                using (ContractDocuments.BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), System.IO.Path.GetFileName(ruta)))
                    exportar(ruta);
                Diagnostics2.Dialogs.Show(
                    estado, this.Title,
                    (double?)null);
                if (Config().AbrirDespuesExportar)
                {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true }); }
                    catch (System.Exception aex) { Diagnostics2.ErrorLogger.LogException("Costos", "CostosWindow.Exportar", aex); }
                }
                else
                {
                    Diagnostics2.Dialogs.Show(
                        MelmeBex.Localization.Lang.Get("Common_Success"),
                        string.Format(MelmeBex.Localization.Lang.Get("Costos_ArchivoExportado"), ruta),
                        Diagnostics2.Dialogs.MessageIcon.Success);
                }
            }
            catch (System.Exception ex)
            {
                // The log entry includes the target path; the user sees only the exception
                // message.
                this._logger.LogException("Exportación fallida: " + ruta, ex);
                Diagnostics2.Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("Common_Error"),
                    string.Format(MelmeBex.Localization.Lang.Get("Common_ExportError"), ex.Message),
                    Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }
        /// <summary>
        /// Validation runs first and can block the export or ask for confirmation; the budget
        /// reference is captured in a local before the export runs.
        /// </summary>
        private void BtnExportExcel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!this.ValidarAntesDeExportar() || this._presupuesto == null) return;
            var p = this._presupuesto;
            this.Exportar("Excel|*.xlsx", MelmeBex.Localization.Lang.Get("Costos_ExportExcelTitle"), "Presupuesto_" + p.Nombre,
                ruta => this._exportService.SaveBudgetWorkbook(p, ruta), MelmeBex.Localization.Lang.Get("Costos_ExportedExcel"));
        }
        private void BtnExportPdf_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!this.ValidarAntesDeExportar() || this._presupuesto == null) return;
            var p = this._presupuesto;
            this.Exportar("PDF|*.pdf", MelmeBex.Localization.Lang.Get("Costos_ExportPDFTitle"), "Presupuesto_" + p.Nombre,
                ruta => this._pdfService.GenerateBudgetPdf(p, ruta), MelmeBex.Localization.Lang.Get("Costos_ExportedPDF"));
        }
        private void BtnExportS10_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!this.ValidarAntesDeExportar() || this._presupuesto == null) return;
            var p = this._presupuesto;
            this.Exportar("S10|*.s10|Excel|*.xlsx", MelmeBex.Localization.Lang.Get("Costos_ExportS10Title"), "S10_" + p.Nombre,
                ruta => this._exportService.ExportBudgetToFile(p, ruta), MelmeBex.Localization.Lang.Get("Costos_ExportedS10"));
        }
        /// <summary>
        /// Unlike the three budget exports, the schedule and cash-flow exports need only an active
        /// budget and skip validation.
        /// </summary>
        private void BtnCronograma_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this._presupuesto == null) { this.MostrarSinPresupuesto(); return; }
            var p = this._presupuesto;
            this.Exportar(MelmeBex.Localization.Lang.Get("Filtro_Excel"), MelmeBex.Localization.Lang.Get("Costos_BtnCronograma"),
                "Cronograma_" + p.Nombre,
                ruta => { var s = new Budgeting.BudgetReportExporter(); s.ExportProgressWorkbook(p, s.CreateSchedule(p), ruta); },
                MelmeBex.Localization.Lang.Get("Costos_CronogramaExportado"));
        }
        /// <summary>
        /// Builds a schedule, turns it into monthly progress, then computes cash flow using the
        /// budget's advance payment percentage and its collection delay in days.
        /// </summary>
        private void BtnFlujoCaja_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this._presupuesto == null) { this.MostrarSinPresupuesto(); return; }
            var p = this._presupuesto;
            this.Exportar(MelmeBex.Localization.Lang.Get("Filtro_Excel"), MelmeBex.Localization.Lang.Get("Costos_BtnFlujoCaja"),
                "FlujoCaja_" + p.Nombre,
                ruta =>
                {
                    var s = new Budgeting.BudgetReportExporter();
                    var avances = s.BuildMonthlyProgress(p, s.CreateSchedule(p));
                    var flujo = new Budgeting.CashFlowCalculator().BuildCashFlow(
                        avances,
                        p.AdelantoDirectoPct,
                        p.DiasCobroValorizacion);
                    s.ExportCashFlow(p, flujo, ruta);
                },
                MelmeBex.Localization.Lang.Get("Costos_FlujoExportado"));
        }
        /// <summary>
        /// Saves the active budget behind a busy indicator, then shows a status message followed by
        /// a success dialog. A save error is shown with its message.
        /// </summary>
        private void BtnGuardar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this._presupuesto == null)
            {
                Diagnostics2.Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("Costos_Info"),
                    MelmeBex.Localization.Lang.Get("Costos_NoBudgetToSave"),
                    Diagnostics2.Dialogs.MessageIcon.Info);
                return;
            }
            try
            {
                using (ContractDocuments.BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
                {
                    this._storageService.Save(this._presupuesto);
                }
                Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Costos_BudgetSavedStatus"), this.Title, (double?)null);
                Diagnostics2.Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("Common_Success"),
                    MelmeBex.Localization.Lang.Get("Costos_BudgetSaved"),
                    Diagnostics2.Dialogs.MessageIcon.Success);
            }
            catch (System.Exception ex)
            {
                Diagnostics2.Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("Common_Error"),
                    string.Format(MelmeBex.Localization.Lang.Get("Common_SaveError"), ex.Message),
                    Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }
        /// <summary>
        /// Opening the list panel can fail while loading saved budgets; that failure is shown as a
        /// warning.
        /// </summary>
        private void BtnCargar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try { this.MostrarListaPresupuestos(); }
            catch (System.Exception ex)
            {
                Diagnostics2.Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("Common_Error"),
                    string.Format(MelmeBex.Localization.Lang.Get("Costos_OpenListError"), ex.Message),
                    Diagnostics2.Dialogs.MessageIcon.Warning);
            }
        }
        /// <summary>
        /// After the panel has been created once, each later opening calls CargarPresupuestos to
        /// reload it. Picking a budget makes it the active, manual budget and returns to the
        /// dashboard; a request for a new budget goes to CrearNuevoPresupuesto.
        /// </summary>
        private void MostrarListaPresupuestos()
        {
            this.TxtTituloSeccion.Text = MelmeBex.Localization.Lang.Get("Costos_SectionBudgets");
            if (this._listaPresupuestosControl == null)
            {
                this._listaPresupuestosControl = new CostosListaPresupuestosControl();
                this._listaPresupuestosControl.PresupuestoSeleccionado += (s, presupuesto) =>
                {
                    this._presupuesto = presupuesto;
                    this._presupuestoEsAutomatico = false;
                    this.MostrarDashboard();
                };
                this._listaPresupuestosControl.NuevoPresupuestoSolicitado += (s, e) => this.CrearNuevoPresupuesto();
            }
            else
            {
                this._listaPresupuestosControl.CargarPresupuestos();
            }
            this.MostrarEnPanel(this._listaPresupuestosControl);
        }
        /// <summary>
        /// Clearing the budget and marking it automatic makes the next extraction build a fresh
        /// one. The confirmation appears only if that extraction ran inline and produced a budget;
        /// if it was queued, _presupuesto is still null at the check and no message is shown.
        /// </summary>
        private void CrearNuevoPresupuesto()
        {
            this._presupuesto = null;
            this._presupuestoEsAutomatico = true;
            this.MostrarDashboard();
            this.ExtraerMetrados(interactivo: true);
            if (this._presupuesto != null)
                Diagnostics2.Dialogs.Show(
                    string.Format(MelmeBex.Localization.Lang.Get("Costos_NewBudgetCreated"), this._presupuesto.Codigo),
                    this.Title, (double?)null);
        }
        /// <summary>
        /// Shows a record-count status, then a summary with at most the first 8 errors. The icon is
        /// a success icon only when records were imported and there were no errors; for example, 10
        /// records with 3 errors gives a warning that lists those 3 lines. The active budget is
        /// replaced only when records were imported and a budget came with them.
        /// </summary>
        private void BtnImportar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Excel|*.xlsx;*.xls|CSV|*.csv",
                Title = MelmeBex.Localization.Lang.Get("Costos_ImportDataTitle")
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                var resultado = this._importService.ImportExcel(dlg.FileName);
                Diagnostics2.Dialogs.Show(
                    string.Format(MelmeBex.Localization.Lang.Get("Costos_ImportedRecords"), resultado.RegistrosImportados),
                    this.Title, (double?)null);
                string mensaje = string.Format(
                    MelmeBex.Localization.Lang.Get("Costos_ImportComplete"),
                    resultado.RegistrosImportados, resultado.Errores.Count);
                if (resultado.Errores.Count > 0)
                    mensaje += "\n\n" + string.Join("\n", resultado.Errores.Take(8));
                Diagnostics2.Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("Costos_Result"), mensaje,
                    resultado.RegistrosImportados != 0 && resultado.Errores.Count <= 0
                        ? Diagnostics2.Dialogs.MessageIcon.Success
                        : Diagnostics2.Dialogs.MessageIcon.Warning);
                // The imported budget becomes manual, and every open panel is handed the new
                // instance.
                if (resultado.RegistrosImportados > 0 && resultado.PresupuestoImportado != null)
                {
                    this._presupuesto = resultado.PresupuestoImportado;
                    this._presupuestoEsAutomatico = false;
                    this.RefrescarTablero();
                    this._partidasControl?.CargarPresupuesto(this._presupuesto);
                    this._presupuestoControl?.CargarPresupuesto(this._presupuesto);
                    this._reportesControl?.SetPresupuesto(this._presupuesto);
                }
            }
            catch (System.Exception ex)
            {
                Diagnostics2.Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("Common_Error"),
                    string.Format(MelmeBex.Localization.Lang.Get("Costos_ImportError"), ex.Message),
                    Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }
        // ==================== S10 ====================
        private void BtnImportarS10_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = MelmeBex.Localization.Lang.Get("Filtro_S10"),
                Title = MelmeBex.Localization.Lang.Get("Costos_BtnImportS10")
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                var presupuesto = this._importService.ReadBudget(dlg.FileName);
                if (presupuesto == null)
                {
                    Diagnostics2.Dialogs.Show(
                        MelmeBex.Localization.Lang.Get("Common_Error"),
                        MelmeBex.Localization.Lang.Get("Costos_S10Ilegible"),
                        Diagnostics2.Dialogs.MessageIcon.Error);
                    return;
                }
                this._presupuesto = presupuesto;
                this._presupuestoEsAutomatico = false;
                this.MostrarDashboard();
                Diagnostics2.Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("Costos_Result"),
                    string.Format(
                        MelmeBex.Localization.Lang.Get("Costos_S10Importado"),
                        presupuesto.Nombre, presupuesto.Titulos.Count,
                        ContractDocuments.BudgetBuilder.EnumeratePartidas(presupuesto.Titulos).Count(),
                        Finishes.CurrencyService.FormatAmount(presupuesto.CostoDirecto), Finishes.CurrencyService.FormatAmount(presupuesto.Total)),
                    Diagnostics2.Dialogs.MessageIcon.Success);
            }
            catch (System.Exception ex)
            {
                Diagnostics2.Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("Common_Error"),
                    string.Format(MelmeBex.Localization.Lang.Get("Costos_ImportError"), ex.Message),
                    Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }
        /// <summary>
        /// Needs an active budget; extraction and comparison are queued through the model context.
        /// </summary>
        private void BtnSyncRevit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this._presupuesto == null) { this.MostrarSinPresupuesto(); return; }
            this.EnContextoRevit(this.SyncRevitCore);
        }
        /// <summary>Cruza el modelo vigente contra el presupuesto y aplica los
        /// metrados actualizados solo tras la confirmación del usuario.</summary>
        private void SyncRevitCore()
        {
            if (this._presupuesto == null) return;
            try
            {
                System.Collections.Generic.List<MelmeBex.Models.Costos.ElementoRevit> nuevos;
                using (ContractDocuments.BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
                {
                    nuevos = this._extraccion.ExtractElements();
                }
                var auto = new Budgeting.QuantityUpdater();
                var diferencias = auto.ComputeChanges(this._presupuesto, nuevos);
                int actualizar = diferencias.Count(d => d.Tipo == Budgeting.QuantityUpdater.ChangeKind.Actualizada);
                int nuevosEl = diferencias.Count(d => d.Tipo == Budgeting.QuantityUpdater.ChangeKind.Nueva);
                int noEnconctrados = diferencias.Count(d => d.Tipo == Budgeting.QuantityUpdater.ChangeKind.NoEncontrada);
                if (actualizar == 0)
                {
                    Diagnostics2.Dialogs.Show(
                        MelmeBex.Localization.Lang.Get("Costos_BtnSyncRevit"),
                        string.Format(MelmeBex.Localization.Lang.Get("Costos_SyncSinCambios"), nuevosEl, noEnconctrados),
                        Diagnostics2.Dialogs.MessageIcon.Info);
                    return;
                }
                int opcion = OpcionesWindow.Preguntar(this,
                    MelmeBex.Localization.Lang.Get("Costos_BtnSyncRevit"),
                    string.Format(MelmeBex.Localization.Lang.Get("Costos_SyncPregunta"), actualizar, nuevosEl, noEnconctrados),
                    new[] { (MelmeBex.Localization.Lang.Get("Costos_SyncAplicar"), MelmeBex.Localization.Lang.Get("Costos_SyncAplicarDetalle")) });
                if (opcion != 0) return;
                // _elementos is replaced only after confirmation, so a cancelled sync leaves the
                // dashboard on the previous extraction.
                this._elementos = nuevos; // los metrados nuevos por ElementId
                int aplicadas = auto.ApplyChanges(this._presupuesto, diferencias);
                // The save and refresh in PresupuestoEditado happen after the differences are
                // applied, so the dashboard shows the new quantities.
                this.PresupuestoEditado(); // persiste, marca manual y refresca el tablero
                Diagnostics2.Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("Costos_Result"),
                    string.Format(MelmeBex.Localization.Lang.Get("Costos_SyncAplicados"), aplicadas),
                    Diagnostics2.Dialogs.MessageIcon.Success);
            }
            catch (System.Exception ex)
            {
                this._logger.LogException("", ex);
                Diagnostics2.Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("Common_Error"),
                    string.Format(MelmeBex.Localization.Lang.Get("Costos_SyncError"), ex.Message),
                    Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }
        /// <summary>
        /// Builds an adjustment formula from the budget and reports whether it came from the APUs
        /// or from a typical fallback. It lists each term as symbol, description, coefficient,
        /// index code and current-over-base index, then the coefficient sum, K, and the direct cost
        /// adjusted as of today. The report is fixed-width text, so the alignment widths must stay
        /// in step.
        /// </summary>
        private void BtnFormulaPolinomica_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this._presupuesto == null) { this.MostrarSinPresupuesto(); return; }
            try
            {
                var svc = new Budgeting.PriceEscalator();
                var formula = svc.BuildFormulaFromBudget(this._presupuesto, out bool desdeApus);
                decimal k = svc.SumCoefficients(formula);
                var variacion = svc.CreateMonthlyAdjustment(formula, this._presupuesto.CostoDirecto,
                    System.DateTime.Today);
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(MelmeBex.Localization.Lang.Get("Costos_FormulaTitulo"));
                sb.AppendLine(MelmeBex.Localization.Lang.Get(
                    desdeApus ? "Costos_FormulaDesdeApu" : "Costos_FormulaTipica"));
                sb.AppendLine(new string('─', 60));
                foreach (var m in formula.Monomios)
                    sb.AppendLine($"  {m.Simbolo}  {m.Descripcion,-22} {m.Coeficiente,7:F3}   IU {m.IndiceCodigo,-3} {m.IndiceActual}/{m.IndiceBase}");
                sb.AppendLine(new string('─', 60));
                sb.AppendLine($"  Σ              {formula.SumaCoeficientes,7:F3}");
                sb.AppendLine($"  K              {k,7:F4}");
                sb.AppendLine();
                sb.AppendLine($"  {MelmeBex.Localization.Lang.Get("Costos_DirectCostLabel"),-22} {Finishes.CurrencyService.FormatAmount(variacion.MontoBase)}");
                sb.AppendLine($"  {MelmeBex.Localization.Lang.Get("Costos_Reajustado"),-22} {Finishes.CurrencyService.FormatAmount(variacion.MontoReajustado)}");
                sb.AppendLine($"  {MelmeBex.Localization.Lang.Get("Costos_Variacion"),-22} {Finishes.CurrencyService.FormatAmount(variacion.Diferencia)} ({variacion.VariacionPct:F2} %)");
                sb.AppendLine();
                sb.AppendLine(MelmeBex.Localization.Lang.Get("Costos_FormulaIndices"));
                CostosInformeWindow.Mostrar(this, MelmeBex.Localization.Lang.Get("Costos_BtnFormula"), sb.ToString());
            }
            catch (System.Exception ex)
            {
                this._logger.LogException("", ex);
                Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), ex.Message, Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }
        /// <summary>
        /// Builds the scenarios from the active budget and prints one fixed-width row per scenario
        /// with its total, absolute difference and percentage difference.
        /// </summary>
        private void BtnSensibilidad_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this._presupuesto == null) { this.MostrarSinPresupuesto(); return; }
            try
            {
                var svc = new Budgeting.BudgetScenarios();
                var escenarios = svc.BuildScenarios(this._presupuesto);
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(MelmeBex.Localization.Lang.Get("Costos_SensTitulo"));
                sb.AppendLine(new string('─', 72));
                sb.AppendLine($"{MelmeBex.Localization.Lang.Get("Costos_SensEscenario"),-26}{MelmeBex.Localization.Lang.Get("Costos_TotalUpperLabel").TrimEnd(':'),18}{"Δ " + Finishes.CurrencyService.Codigo,16}{"Δ %",10}");
                foreach (var esc in escenarios)
                    sb.AppendLine($"{NombreEscenario(esc.VariacionPct),-26}{esc.Total,18:N2}{esc.DiferenciaTotal,16:N2}{esc.DiferenciaPct,9:F2}%");
                CostosInformeWindow.Mostrar(this, MelmeBex.Localization.Lang.Get("Costos_BtnSensibilidad"), sb.ToString());
            }
            catch (System.Exception ex)
            {
                this._logger.LogException("", ex);
                Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), ex.Message, Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }
        /// <summary>
        /// Chooses a label by the sign and size of the variation and appends it with an explicit
        /// sign. For example, -5 gives the optimistic label with "(-5 %)", 0 the base label with
        /// "(0 %)", 5 the conservative label, 10 the pessimistic label, and 15 the critical label
        /// with "(+15 %)".
        /// </summary>
        private static string NombreEscenario(decimal variacion) => variacion switch
        {
            < 0 => $"{MelmeBex.Localization.Lang.Get("Costos_EscOptimista")} ({variacion:+0;-0;0} %)",
            0 => $"{MelmeBex.Localization.Lang.Get("Costos_EscBase")} ({variacion:+0;-0;0} %)",
            <= 5 => $"{MelmeBex.Localization.Lang.Get("Costos_EscConservador")} ({variacion:+0;-0;0} %)",
            <= 10 => $"{MelmeBex.Localization.Lang.Get("Costos_EscPesimista")} ({variacion:+0;-0;0} %)",
            _ => $"{MelmeBex.Localization.Lang.Get("Costos_EscCritico")} ({variacion:+0;-0;0} %)"
        };
        /// <summary>
        /// Shows at most the last 200 audit entries, newest first. With 250 entries, 50 are skipped
        /// and the remaining 200 are reversed, and the header reports both 200 and 250.
        /// </summary>
        private void BtnAuditoria_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this._presupuesto == null) { this.MostrarSinPresupuesto(); return; }
            try
            {
                var entradas = new Budgeting.BudgetAuditLog().ReadEntries(this._presupuesto.Id);
                if (entradas.Count == 0)
                {
                    Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Costos_BtnAuditoria"),
                        MelmeBex.Localization.Lang.Get("Costos_AudSinEntradas"), Diagnostics2.Dialogs.MessageIcon.Info);
                    return;
                }
                var recientes = entradas.Skip(System.Math.Max(0, entradas.Count - 200)).Reverse().ToList();
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(string.Format(MelmeBex.Localization.Lang.Get("Costos_AudTitulo"), recientes.Count, entradas.Count));
                sb.AppendLine(new string('─', 96));
                foreach (var en in recientes)
                    sb.AppendLine($"{en.Timestamp:yyyy-MM-dd HH:mm}  {en.Usuario,-12} {en.EntidadDescripcion}  ·  {en.Campo}: {en.ValorAnterior} → {en.ValorNuevo}");
                CostosInformeWindow.Mostrar(this, MelmeBex.Localization.Lang.Get("Costos_BtnAuditoria"), sb.ToString());
            }
            catch (System.Exception ex)
            {
                this._logger.LogException("", ex);
                Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), ex.Message, Diagnostics2.Dialogs.MessageIcon.Error);
            }
        }
        private void MostrarSinPresupuesto() => Diagnostics2.Dialogs.Show(
            MelmeBex.Localization.Lang.Get("Common_Warning"),
            MelmeBex.Localization.Lang.Get("Costos_SinPresupuestoActivo"),
            Diagnostics2.Dialogs.MessageIcon.Warning);
        /// <summary>
        /// Returns true when the export may go ahead. With no budget it informs and returns false.
        /// When extracted elements exist, the model checks are merged into the budget checks and
        /// EsValido is recomputed from the merged errors. Errors block the export, listing the
        /// first 10. Warnings ask the user, and only option 0 continues.
        /// </summary>
        private bool ValidarAntesDeExportar()
        {
            if (this._presupuesto == null)
            {
                Diagnostics2.Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("Costos_Info"),
                    MelmeBex.Localization.Lang.Get("Costos_NoBudgetToExport"),
                    Diagnostics2.Dialogs.MessageIcon.Info);
                return false;
            }
            var val = this._validacionService.Validate(this._presupuesto);
            // Si hay datos de Revit, validar también contra el modelo actual
            if (this._elementos.Count > 0)
            {
                var valRevit = this._validacionService.ValidateRevitElements(this._presupuesto, this._elementos);
                // Combinar resultados
                val.Advertencias.AddRange(valRevit.Advertencias);
                val.Errores.AddRange(valRevit.Errores);
                val.EsValido = !val.Errores.Any();
            }
            if (val.TieneErrores)
            {
                Diagnostics2.Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("Costos_ValidacionTitulo"),
                    string.Format(MelmeBex.Localization.Lang.Get("Costos_ValidacionBloquea"), val.Errores.Count) + "\n\n" +
                        string.Join("\n", val.Errores.Take(10)),
                    Diagnostics2.Dialogs.MessageIcon.Error);
                return false;
            }
            if (val.TieneAdvertencias)
            {
                string detalle = string.Join("\n", val.Advertencias.Take(10));
                int opcion = OpcionesWindow.Preguntar(this,
                    MelmeBex.Localization.Lang.Get("Costos_ValidacionTitulo"),
                    string.Format(MelmeBex.Localization.Lang.Get("Costos_ValidacionAdvierte"), val.Advertencias.Count) + "\n\n" + detalle,
                    new[] { (MelmeBex.Localization.Lang.Get("Costos_ExportarIgual"), MelmeBex.Localization.Lang.Get("Costos_ValidacionContinuar")) });
                return opcion == 0;
            }
            return true;
        }
        /// <summary>
        /// A double-click expands a collapsed window, or else toggles maximize. A single click
        /// starts dragging the window.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                // Doble click: si esta colapsado, restaurar; si no, maximizar/restaurar
                if (this._isCollapsed)
                    this.ExpandWindow();
                else
                    this.BtnMaximize_Click(sender, e);
                e.Handled = true;
            }
            else if (e.ClickCount == 1)
            {
                // Click simple: permitir arrastrar ventana
                try
                {
                    // DragMove throws InvalidOperationException when the left mouse button is no
                    // longer pressed, so that case is swallowed.
                    this.DragMove();
                }
                catch (System.InvalidOperationException)
                {
                    // DragMove puede lanzar si se llama en un estado inválido
                }
            }
        }
        private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e) => this.Close();
        private void BtnMinimize_Click(object sender, System.Windows.RoutedEventArgs e) => this.WindowState = System.Windows.WindowState.Minimized;
        private void BtnMaximize_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Maximizing is ignored while collapsed.
            if (this._isCollapsed) return;
            this.WindowState = this.WindowState == System.Windows.WindowState.Maximized
                ? System.Windows.WindowState.Normal
                : System.Windows.WindowState.Maximized;
        }
        /// <summary>
        /// Filters the element grid to the selected node. A partida uses its own element ids; a
        /// title uses the ids of all its nested partidas.
        /// </summary>
        private void TreePresupuesto_SelectedItemChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            System.Collections.Generic.HashSet<int>? ids = null;
            if (e.NewValue is System.Windows.Controls.TreeViewItem tvi
                && tvi.Tag is MelmeBex.Models.Costos.Partida partida)
            {
                ids = new System.Collections.Generic.HashSet<int>(partida.RevitElementIds);
            }
            else if (e.NewValue is System.Windows.Controls.TreeViewItem tviT
                && tviT.Tag is MelmeBex.Models.Costos.Titulo titulo)
            {
                ids = new System.Collections.Generic.HashSet<int>(RecolectarElementIds(titulo));
            }
            // No selection, another kind of node, or a node without ids shows every extracted
            // element, and the count label follows the list shown.
            var lista = ids != null && ids.Count > 0
                ? this._elementos.Where(el => ids.Contains(el.ElementId)).ToList()
                : this._elementos;
            this.DataGridElementos.ItemsSource = lista;
            this.TxtConteoElementos.Text = string.Format(MelmeBex.Localization.Lang.Get("Costos_ItemsCount"), lista.Count);
        }
        private void BtnAyuda_Click(object sender, System.Windows.RoutedEventArgs e) =>
            Diagnostics2.Dialogs.Show(
                MelmeBex.Localization.Lang.Get("Costos_AcercaDe"),
                MelmeBex.Localization.Lang.Get("Costos_AboutText"),
                Diagnostics2.Dialogs.MessageIcon.Info);

        private void BtnExpandirTodo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ExpandirContraerTreeView(this.TreePresupuesto, true);
        }

        private void BtnContraerTodo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ExpandirContraerTreeView(this.TreePresupuesto, false);
        }

        /// <summary>
        /// Walks the tree recursively and sets IsExpanded on every node that has a generated
        /// container. Items with no container yet are skipped.
        /// </summary>
        private static void ExpandirContraerTreeView(System.Windows.Controls.ItemsControl items, bool expandir)
        {
            foreach (var item in items.Items)
            {
                if (items.ItemContainerGenerator.ContainerFromItem(item) is System.Windows.Controls.TreeViewItem tvi)
                {
                    tvi.IsExpanded = expandir;
                    if (tvi.HasItems)
                        ExpandirContraerTreeView(tvi, expandir);
                }
            }
        }
    }
}
