/*
 * Keeps a single Project4D in _project and fills it from the Revit model, a CSV file, an XML
 * schedule or a saved .4d file. Every change then runs the same chain: CPM rescheduling
 * (RecalcularCpm), cost and crew estimation, and RefreshAllGrids, which rebinds the grids and
 * redraws the summary, the cost dashboard and the Gantt. Work on the model is never done inside a
 * click; requests are queued on SimulationViewHandler and run when Revit executes _externalEvent.
 * The replay is a SimulationPlayer that AsegurarSimulacion builds on demand, and
 * InvalidarSimulacion discards it whenever the schedule changes. Its frame callbacks copy progress
 * into the project and move the Gantt's simulation line. FijarFechas keeps the date pickers and
 * project dates in step, and its _cambiandoFechas flag stops the pickers' change handlers from
 * reacting to values set by code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Models.Planning4D;
using ContractDocuments;
using Excavation;
using Finishes;

namespace MelmeBex.UI.Views
{
    public partial class Planning4DWindow : Window
    {
        /// <summary>
        /// Taken once from the active document when the window is built; every model read and link
        /// extraction in this window uses this same document.
        /// </summary>
        private readonly UIDocument _uiDoc;
        private readonly Document _doc;
        /// <summary>
        /// The one schedule model shared by every tab; loading a .4d file replaces the reference,
        /// so every grid must be rebound afterwards because each still points at the old
        /// collections.
        /// </summary>
        private Project4D _project = new Project4D();
        /// <summary>
        /// Null until AsegurarSimulacion builds a player; disposing it and setting it to null is
        /// how the code marks the frames as stale after a schedule change.
        /// </summary>
        private SimulationPlayer? _simulation;
        /// <summary>
        /// True only around the SeekToIndex call in SliderTimeline_Changed; OnFrameChanged reads it
        /// so the frame produced by a user drag does not write the slider value back.
        /// </summary>
        private bool _sliderDragging;
        /// <summary>
        /// False until the constructor finishes, so the currency and date handlers, RenderGantt and
        /// DibujarCurvaS all do nothing while the controls are first filled in.
        /// </summary>
        private bool _uiReady = false;
        /// <summary>
        /// Holds the queued model requests; _externalEvent is bound to it, and each Raise() asks
        /// Revit to run the handler later on its own API context.
        /// </summary>
        private readonly SimulationViewHandler _eventHandler;
        private readonly ExternalEvent _externalEvent;
        /// <summary>
        /// Frames counted since the cost dashboard was last redrawn during playback; reset to 0
        /// after each redraw and whenever the boards are frozen.
        /// </summary>
        private int _framesDesdeUltimoTablero = 0;
        /// <summary>
        /// Simulated cut-off date taken from the latest frame; null means no simulated cut-off, and
        /// it is cleared when playback restarts from the beginning or the schedule is invalidated.
        /// </summary>
        private DateTime? _fechaDeCorte = null;
        /// <summary>
        /// With a value of 5, the cost dashboard is redrawn on every fifth frame, and only while
        /// the Costs tab is selected.
        /// </summary>
        private const int FramesEntreRefrescos = 5;
        /// <summary>
        /// Horizontal Gantt scale in pixels per day; zooming keeps it between 1.5 and 30, and fit
        /// mode recomputes it from the viewer width.
        /// </summary>
        private double _pxPerDay = 6.0;
        /// <summary>
        /// When true, RenderGantt fits the whole span into the viewer and resizing refits it;
        /// manual zoom turns it off, while loading, importing or the Fit button turn it back on.
        /// </summary>
        private bool _ganttAjustaSolo = true;
        /// <summary>
        /// Date at x = 0 on the Gantt canvases, set by RenderGantt to three days before the
        /// earliest start; XDe and the simulation line both measure from it, so they only line up
        /// after a render.
        /// </summary>
        private DateTime _ganttT0 = DateTime.Today;
        /// <summary>
        /// Guard that is true while code sets the pickers or reschedules, so DpStart_Changed and
        /// DpEnd_Changed ignore the SelectedDateChanged events that code causes.
        /// </summary>
        private bool _cambiandoFechas;

        // Re-ajuste del Gantt al cambiar el ancho.
        private bool _redibujandoGantt;
        /// <summary>
        /// Viewer width at the last size-driven refit; any new width within 24 px of it does not
        /// trigger a redraw.
        /// </summary>
        private double _anchoGanttDibujado;
        /// <summary>
        /// Width of the names column, matching the 260-wide first column of the Gantt grid; the
        /// maximum width of each name is derived from it.
        /// </summary>
        private const double AnchoNombresGantt = 260;
        /// <summary>
        /// Row height in pixels: row i spans i × 26 to i × 26 + 26, and bars, diamonds and summary
        /// bars are centred on top + 13.
        /// </summary>
        private const double FilaGantt = 26;

        /// <summary>Línea vertical de la fecha de simulación (se mueve; no se repinta el Gantt).</summary>
        private System.Windows.Shapes.Rectangle? _ganttSimLine;

        /// <summary>
        /// The order of steps matters: owner window, then the external event, then currencies, then
        /// InitializeProject, which fills the pickers while _uiReady is still false so their
        /// handlers stay inert; only after localization and binding does _uiReady turn on.
        /// </summary>
        public Planning4DWindow(UIApplication uiApp)
        {
            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());

            _uiDoc = uiApp.ActiveUIDocument;
            _doc = _uiDoc.Document;

            try
            {
                // Parents this modeless window to Revit's main window when the handle is known;
                // any failure here is only logged and the window still opens without an owner.
                IntPtr hwnd = uiApp.MainWindowHandle;
                if (hwnd != IntPtr.Zero)
                {
                    System.Windows.Interop.WindowInteropHelper wih = new System.Windows.Interop.WindowInteropHelper(this);
                    wih.Owner = hwnd;
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Planning4D", "Planning4DWindow.Owner", ex); }

            _eventHandler = new SimulationViewHandler();
            _externalEvent = ExternalEvent.Create(_eventHandler);

            // Only handler messages that start with "Error" reach the user, and they are shown
            // through this window's dispatcher; all other messages are dropped.
            _eventHandler.LogMessage += msg =>
            {
                if (msg.StartsWith("Error"))
                    Dispatcher.Invoke(() => Diagnostics2.Dialogs.ShowErrorToast(msg, this.Title));
            };
            // The handler raises this after writing the 4D parameters to the model; the
            // confirmation toast goes through the dispatcher like the error toasts.
            _eventHandler.ParamsWritten += () => Dispatcher.Invoke(() =>
                Diagnostics2.Dialogs.ShowToast("Parametros 4D escritos exitosamente", this.Title));

            PopulateCurrencies();
            InitializeProject();
            ApplyLocalization();
            BindData();
            _uiReady = true;
        }

        /// <summary>
        /// Fills the combo before InitializeProject runs, so the first selection comes from the new
        /// project's CurrencyCode; the SelectionChanged this causes returns early because _uiReady
        /// is still false.
        /// </summary>
        private void PopulateCurrencies()
        {
            CbCurrency.ItemsSource = Currency2.All().ToList();
            SelectCurrency(_project.CurrencyCode);
        }

        /// <summary>
        /// Picks the item whose Code equals code, ignoring case. While scanning, the first "PEN"
        /// item is kept as a fallback, and if neither is found the first item is used, or null on
        /// an empty list. For example, "usd" with items PEN and USD selects USD, and "XYZ" selects
        /// PEN.
        /// </summary>
        private void SelectCurrency(string code)
        {
            // Does nothing unless ItemsSource is a Currency2 sequence, which is the case only
            // after PopulateCurrencies has run.
            if (CbCurrency.ItemsSource is not System.Collections.Generic.IEnumerable<Currency2> items) return;
            Currency2? chosen = null;
            foreach (var c in items)
            {
                if (string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase)) { chosen = c; break; }
                if (c.Code == "PEN" && chosen == null) chosen = c;
            }
            CbCurrency.SelectedItem = chosen ?? (CbCurrency.Items.Count > 0 ? CbCurrency.Items[0] : null);
        }

        private void CbCurrency_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            using var _busy = BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), "");
            // Ignored during construction. Afterwards it copies the symbol and code into the
            // project and redraws the KPIs in the new symbol.
            if (!_uiReady) return;
            if (CbCurrency.SelectedItem is Currency2 co)
            {
                _project.CurrencySymbol = co.Symbol;
                _project.CurrencyCode = co.Code;
                UpdateCostDashboard();
            }
        }

        /// <summary>
        /// Starts from a default plan running from today to six months ahead. If the model has
        /// element links, it generates activities from them starting today and moves the end to the
        /// latest planned end. Any model error becomes an error toast and leaves the empty default
        /// project.
        /// </summary>
        private void InitializeProject()
        {
            using var _busy = BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), "");
            _project.ProjectName = _doc.Title;
            _project.ProjectStart = DateTime.Today;
            _project.ProjectEnd = DateTime.Today.AddMonths(6);
            FijarFechas(_project.ProjectStart, _project.ProjectEnd);
            TbProjectName.Text = _project.ProjectName;

            try
            {
                var links = QuantityTakeoff2.ExtractElementLinks(_doc);
                if (links.Count > 0)
                {
                    var baseDate = _project.ProjectStart;
                    // No CPM pass runs here, unlike the Revit import button; the activities keep
                    // the dates BuildActivitiesFromLinks gives them from today.
                    var activities = QuantityTakeoff2.BuildActivitiesFromLinks(links, baseDate, 2);
                    _project.Activities = activities;
                    _project.SourceFormat = "Revit";
                    TrasCargarActividades();

                    // Calcular ProjectEnd
                    if (activities.Count > 0)
                    {
                        var maxEnd = activities.Max(a => a.PlannedEnd);
                        _project.ProjectEnd = maxEnd;
                        // Passing null leaves the start picker at today; only the end picker moves
                        // to the latest activity end.
                        FijarFechas(null, maxEnd);
                    }
                }
                else
                {
                    Diagnostics2.Dialogs.ShowWarningToast("No se encontraron elementos estructurales. Importe un cronograma.", Title);
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.Dialogs.ShowErrorToast($"Error al cargar: {ex.Message}", Title);
            }
        }

        /// <summary>Tras cargar/generar actividades: colores, costos y estimación de cuadrillas.</summary>
        private void TrasCargarActividades()
        {
            // Shared tail of every load: colours, then costs, then crew estimates. The budget box
            // is read from TotalBudget only after ApplyCosts, and any player built earlier is
            // dropped because its frames describe the old activities.
            QuantityTakeoff2.AssignActivityColors(_project);
            CostCalculator.ApplyCosts(_project);
            CrewEstimator.ApplyEstimates(_project);
            TbBudget.Text = _project.TotalBudget.ToString("N2");
            // El Gantt se ajusta a la ventana SOLO al importar; después el zoom queda a elección
            // del usuario.
            _ganttAjustaSolo = true;
            InvalidarSimulacion();
        }

        private void BindData()
        {
            // Binds the four grids to the current collections once at start-up; later changes go
            // through RefreshAllGrids, which clears ItemsSource first.
            DgSchedule.ItemsSource = _project.Activities;
            DgWorkers.ItemsSource = _project.Workers;
            DgEquipment.ItemsSource = _project.Equipment;
            DgMaterials.ItemsSource = _project.Materials;
            UpdateSummary();
        }

        private void RefreshAllGrids()
        {
            // Setting ItemsSource to null before reassigning it makes each grid rebuild its rows
            // even when the collection reference is unchanged. UpdateCostDashboard also copies the
            // name, dates, budget and currency from the form into the project, so every full
            // refresh includes that sync.
            using var _busy = BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), "");
            DgSchedule.ItemsSource = null; DgSchedule.ItemsSource = _project.Activities;
            DgWorkers.ItemsSource = null; DgWorkers.ItemsSource = _project.Workers;
            DgEquipment.ItemsSource = null; DgEquipment.ItemsSource = _project.Equipment;
            DgMaterials.ItemsSource = null; DgMaterials.ItemsSource = _project.Materials;
            UpdateSummary();
            UpdateCostDashboard();
            RenderGantt();
        }

        // ==================== IMPORT ====================

        private void BtnImportCSV_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = MelmeBex.Localization.Lang.Get("P4D_ImportCSV"),
                Filter = MelmeBex.Localization.Lang.Get("Filtro_CsvTsvTodos")
            };
            // A cancelled dialog returns before anything changes. A loader exception is caught
            // before the activity list is replaced, so the current project stays as it was.
            if (dlg.ShowDialog() != true) return;
            try
            {
                var act = QuantityTakeoff2.LoadActivitiesFromCsv(dlg.FileName);
                // An empty result is rejected with a warning before the project is touched.
                if (act.Count == 0) { Diagnostics2.Dialogs.ShowMessage("4D BIM", MelmeBex.Localization.Lang.Get("P4D_SinActividadesCsv"), Diagnostics2.Dialogs.MessageIcon.Warning); return; }
                _project.Activities = act;
                _project.SourceFile = dlg.FileName;
                _project.SourceFormat = "CSV";
                TrasCargarActividades();
                // The project span becomes the earliest start and the latest end of the imported
                // rows; both pickers are set through FijarFechas so their change handlers do not
                // reschedule.
                if (act.Count > 0)
                {
                    _project.ProjectStart = act.Min(a => a.PlannedStart);
                    _project.ProjectEnd = act.Max(a => a.PlannedEnd);
                    FijarFechas(_project.ProjectStart, _project.ProjectEnd);
                }
                RefreshAllGrids();
                Diagnostics2.Dialogs.ShowToast($"Importado CSV: {act.Count} actividades desde {Path.GetFileName(dlg.FileName)}", Title);
            }
            catch (Exception ex) { Diagnostics2.Dialogs.ShowMessage("Error", $"Error importando CSV:\n{ex.Message}", Diagnostics2.Dialogs.MessageIcon.Error); }
        }

        /// <summary>
        /// Same flow as the CSV import, but it reads an XML schedule and records the source format
        /// as "MSProject".
        /// </summary>
        private void BtnImportXML_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = MelmeBex.Localization.Lang.Get("P4D_ImportXML"),
                Filter = MelmeBex.Localization.Lang.Get("Filtro_MsProjectTodos")
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var act = QuantityTakeoff2.LoadActivitiesFromXml(dlg.FileName);
                if (act.Count == 0) { Diagnostics2.Dialogs.ShowMessage("4D BIM", MelmeBex.Localization.Lang.Get("P4D_SinTareasXml"), Diagnostics2.Dialogs.MessageIcon.Warning); return; }
                _project.Activities = act;
                _project.SourceFile = dlg.FileName;
                _project.SourceFormat = "MSProject";
                TrasCargarActividades();
                if (act.Count > 0)
                {
                    _project.ProjectStart = act.Min(a => a.PlannedStart);
                    _project.ProjectEnd = act.Max(a => a.PlannedEnd);
                    FijarFechas(_project.ProjectStart, _project.ProjectEnd);
                }
                RefreshAllGrids();
                Diagnostics2.Dialogs.ShowToast($"Importado XML: {act.Count} actividades desde {Path.GetFileName(dlg.FileName)}", Title);
            }
            catch (Exception ex) { Diagnostics2.Dialogs.ShowMessage("Error", $"Error importando XML:\n{ex.Message}", Diagnostics2.Dialogs.MessageIcon.Error); }
        }

        // ==================== BIM EXTRACT ====================

        private void BtnImportRevit_Click(object sender, RoutedEventArgs e)
        {
            using var _busy = BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), "");
            try
            {
                var links = QuantityTakeoff2.ExtractElementLinks(_doc);
                if (links.Count == 0) { Diagnostics2.Dialogs.ShowMessage("4D BIM", MelmeBex.Localization.Lang.Get("P4D_NoElements"), Diagnostics2.Dialogs.MessageIcon.Warning); return; }

                // Generated activities start on the date in the start picker, or today if none is
                // set.
                DateTime baseDate = DpStart.SelectedDate ?? DateTime.Today;
                var activities = QuantityTakeoff2.BuildActivitiesFromLinks(links, baseDate, 2);
                _project.Activities = activities;
                _project.SourceFormat = "Revit";
                // CPM runs before TrasCargarActividades here, so costs and crew estimates are
                // computed on the rescheduled dates; mostrarInfo also fills the CPM label.
                RecalcularCpm(mostrarInfo: true);
                TrasCargarActividades();

                if (activities.Count > 0)
                {
                    var maxEnd = activities.Max(a => a.PlannedEnd);
                    _project.ProjectEnd = maxEnd;
                    // default for DateTime? is null, so only the end picker moves to the latest
                    // planned end.
                    FijarFechas(default, maxEnd);
                }

                RefreshAllGrids();
                Diagnostics2.Dialogs.ShowToast($"{activities.Count} actividades generadas ({links.Count} elementos Revit)", Title);
            }
            catch (Exception ex) { Diagnostics2.Dialogs.ShowMessage("Error", $"Error extrayendo elementos:\n{ex.Message}", Diagnostics2.Dialogs.MessageIcon.Error); }
        }

        private void BtnExportMsp_Click(object sender, RoutedEventArgs e)
        {
            using var _busy = BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), "");
            // Refuses an empty schedule, then syncs the form so the export carries the typed name,
            // dates, budget and currency. The suggested file name passes the project name through
            // Limpio, so a name like "Torre/1" becomes "Torre_1".
            if (_project.Activities.Count == 0) { Diagnostics2.Dialogs.ShowMessage("4D BIM", MelmeBex.Localization.Lang.Get("P4D_NoActivities"), Diagnostics2.Dialogs.MessageIcon.Warning); return; }
            SyncProjectFromUI();

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = MelmeBex.Localization.Lang.Get("P4D_ExportMsp"),
                Filter = MelmeBex.Localization.Lang.Get("Filtro_MsProject"),
                FileName = $"4D_{Limpio(_project.ProjectName)}_{DateTime.Now:yyyyMMdd}.xml"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                QuantityTakeoff2.ExportProjectXml(_project, dlg.FileName);
                Diagnostics2.Dialogs.ShowToast($"{MelmeBex.Localization.Lang.Get("P4D_ExportMsp")}: {Path.GetFileName(dlg.FileName)}", Title);
            }
            catch (Exception ex) { Diagnostics2.Dialogs.ShowMessage("Error", $"Error exportando a MS Project:\n{ex.Message}", Diagnostics2.Dialogs.MessageIcon.Error); }
        }

        /// <summary>Atajo del Gantt: importa un MSPDI igual que el botón de XML.</summary>
        private void BtnImportMsp_Click(object sender, RoutedEventArgs e) => BtnImportXML_Click(sender, e);

        /// <summary>
        /// Envía el programa a Navisworks (TimeLiner) por el canal del puente: guarda las
        /// tareas con sus elementos vinculados y pide a Navisworks que las importe.
        /// </summary>
        private void BtnNavis4D_Click(object sender, RoutedEventArgs e)
        {
            // Needs activities and a live bridge state for the receiving application; a null state
            // means that application is not running, and nothing is written.
            if (_project.Activities.Count == 0) { Diagnostics2.Dialogs.ShowMessage("4D BIM", MelmeBex.Localization.Lang.Get("P4D_NoActivities"), Diagnostics2.Dialogs.MessageIcon.Warning); return; }
            if (Evvilin.Bridge.BridgeChannel.ReadLiveState(Evvilin.Bridge.BridgeApp.Navisworks) == null)
            {
                Diagnostics2.Dialogs.ShowMessage("4D BIM", MelmeBex.Localization.Lang.Get("P4D_NavisCerrado"), Diagnostics2.Dialogs.MessageIcon.Warning);
                return;
            }

            SyncProjectFromUI();   // nombre, fechas y moneda a la vista

            // Summary and milestone rows are left out. Each remaining activity is sent with its
            // code (or its Id when the code is blank), its dates and total cost, a type of
            // Demolish, Temporary or Construct, and the distinct positive element ids of its
            // links. For example, links 12, 12 and 0 give Elementos = [12].
            var tareas = _project.Activities
                .Where(a => a.Type != ActivityType.Summary && a.Type != ActivityType.Milestone)
                .Select(a => new Evvilin.Bridge.Tarea4D
                {
                    Codigo = string.IsNullOrWhiteSpace(a.Code) ? a.Id.ToString() : a.Code,
                    Nombre = a.Name,
                    Inicio = a.PlannedStart,
                    Fin = a.PlannedEnd,
                    Tipo = a.Type == ActivityType.Demolition ? "Demolish"
                         : a.Type == ActivityType.TemporaryWork ? "Temporary" : "Construct",
                    CostoTotal = a.TotalCost,
                    Elementos = a.LinkedElements.Where(l => l.ElementId > 0).Select(l => (long)l.ElementId).Distinct().ToList(),
                })
                .ToList();

            // Guardar returns the path of the written file; null or empty stops here, before any
            // command is sent.
            string? ruta = Evvilin.Bridge.Cronograma4D.Guardar(tareas);
            if (string.IsNullOrEmpty(ruta))
            {
                Diagnostics2.Dialogs.ShowMessage("4D BIM", MelmeBex.Localization.Lang.Get("P4D_NavisFallo"), Diagnostics2.Dialogs.MessageIcon.Error);
                return;
            }

            // The command carries only the file path and the kind "timeliner"; the task data
            // travels in the saved file.
            var cmd = new Evvilin.Bridge.BridgeCommand
            {
                Target = Evvilin.Bridge.BridgeApp.Navisworks,
                Source = Evvilin.Bridge.BridgeApp.Revit,
                Verb = Evvilin.Bridge.BridgeVerb.ImportResults
            };
            cmd.Payload["resultsPath"] = ruta;
            cmd.Payload["kind"] = "timeliner";
            Evvilin.Bridge.BridgeChannel.Send(cmd);

            // The toast reports how many tasks were sent and the total number of element ids
            // across them.
            Diagnostics2.Dialogs.ShowToast(
                string.Format(MelmeBex.Localization.Lang.Get("P4D_NavisEnviado"), tareas.Count, tareas.Sum(t => t.Elementos.Count)),
                Title);
        }

        /// <summary>
        /// Replaces every character that is not allowed in a file name with '_', one invalid
        /// character at a time; everything else is kept unchanged.
        /// </summary>
        private static string Limpio(string nombre)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) nombre = nombre.Replace(c, '_');
            return nombre;
        }

        private void BtnLoadProject_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = MelmeBex.Localization.Lang.Get("P4D_LoadProject"), Filter = MelmeBex.Localization.Lang.Get("Filtro_Proy4dTodos") };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // Replacing _project drops the old object, so everything bound to it is set again
                // below. Colours are assigned only when some activity has none, so saved colours
                // survive.
                _project = QuantityTakeoff2.LoadProject(dlg.FileName);
                TbProjectName.Text = _project.ProjectName;
                FijarFechas(_project.ProjectStart, _project.ProjectEnd);
                TbBudget.Text = _project.TotalBudget.ToString("N2");
                SelectCurrency(_project.CurrencyCode);
                if (_project.Activities.Any(a => string.IsNullOrWhiteSpace(a.Color)))
                    QuantityTakeoff2.AssignActivityColors(_project);
                _ganttAjustaSolo = true;
                InvalidarSimulacion();
                // CPM runs after the player is discarded and before the grids are rebuilt, so the
                // grids and the Gantt show the recomputed dates.
                RecalcularCpm(mostrarInfo: true);
                RefreshAllGrids();
                Diagnostics2.Dialogs.ShowToast($"Proyecto cargado: {Path.GetFileName(dlg.FileName)}", Title);
            }
            catch (Exception ex) { Diagnostics2.Dialogs.ShowMessage("Error", $"Error cargando proyecto:\n{ex.Message}", Diagnostics2.Dialogs.MessageIcon.Error); }
        }

        // ==================== TASK CRUD ====================

        private void BtnAddTask_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new AddEditTaskDialog(null);
            dlg.Owner = this;
            if (dlg.ShowDialog() == true && dlg.Result != null)
            {
                var newTask = dlg.Result;
                // The new Id is one more than the largest existing Id, or 1 for an empty list, so
                // Ids below the current maximum are never reused. The code is that Id padded to
                // two digits: Id 7 gives "07" and Id 123 gives "123".
                newTask.Id = _project.Activities.Count > 0 ? _project.Activities.Max(a => a.Id) + 1 : 1;
                newTask.Code = $"{newTask.Id:D2}";
                newTask.WBSLevel = 2;
                _project.Activities.Add(newTask);
                RecalcularCpm();
                RefreshAllGrids();
            }
        }

        private void BtnEditTask_Click(object sender, RoutedEventArgs e)
        {
            if (DgSchedule.SelectedItem is not Activity4D task) return;
            // The selected activity object itself is passed to the dialog and no result is copied
            // back here; a confirmed dialog triggers CPM and a full redraw.
            var dlg = new AddEditTaskDialog(task);
            dlg.Owner = this;
            if (dlg.ShowDialog() == true) { RecalcularCpm(); RefreshAllGrids(); }
        }

        private void BtnDeleteTask_Click(object sender, RoutedEventArgs e)
        {
            // Removes the selected activity only after confirmation, then reschedules; the links
            // of other activities are not touched.
            if (DgSchedule.SelectedItem is not Activity4D task) return;
            if (!ConfirmDialog.Ask(MelmeBex.Localization.Lang.Get("Common_Confirm"), string.Format(MelmeBex.Localization.Lang.Get("P4D_ConfirmDeleteTaskFmt"), task.Name), false)) return;
            _project.Activities.Remove(task);
            RecalcularCpm();
            RefreshAllGrids();
        }

        // ==================== VIEW IN REVIT ====================

        private void BtnViewInRevit_Click(object sender, RoutedEventArgs e)
        {
            if (DgSchedule.SelectedItem is not Activity4D task) { Diagnostics2.Dialogs.ShowMessage("4D BIM", MelmeBex.Localization.Lang.Get("P4D_SinPartida"), Diagnostics2.Dialogs.MessageIcon.Information); return; }
            // Only positive element ids are sent. The highlight happens later, when Revit runs the
            // external event, not during this click.
            var ids = task.LinkedElements.Where(el => el.ElementId > 0).Select(el => el.ElementId).ToList();
            if (ids.Count == 0) { Diagnostics2.Dialogs.ShowMessage("4D BIM", $"La partida '{task.Name}' no tiene elementos Revit vinculados.", Diagnostics2.Dialogs.MessageIcon.Warning); return; }
            _eventHandler.QueueHighlightElements(ids);
            _externalEvent.Raise();
        }

        private void BtnWrite4DParams_Click(object sender, RoutedEventArgs e)
        {
            // Collects every non-summary activity that has at least one link and queues the list
            // on the handler; the model work happens only when the external event runs.
            var tasks = _project.Activities.Where(a => a.Type != ActivityType.Summary && a.LinkedElements.Count > 0).ToList();
            if (tasks.Count == 0) { Diagnostics2.Dialogs.ShowMessage("4D BIM", MelmeBex.Localization.Lang.Get("P4D_SinVinculos"), Diagnostics2.Dialogs.MessageIcon.Warning); return; }
            _eventHandler.QueueHighlightElements(tasks);
            _externalEvent.Raise();
        }

        // ==================== RESOURCES ====================

        private void BtnRecalcRecursos_Click(object sender, RoutedEventArgs e)
        {
            using var _busy = BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), "");
            // Terminar de editar antes de aplicar: si no, el último valor escrito se pierde.
            DgWorkers.CommitEdit(DataGridEditingUnit.Row, true);
            if (_project.Activities.Count == 0)
            {
                Diagnostics2.Dialogs.ShowMessage("4D BIM", MelmeBex.Localization.Lang.Get("P4D_NoActivities"), Diagnostics2.Dialogs.MessageIcon.Warning);
                return;
            }

            // CountDurationChanges decides whether anything is applied; 0 means the crews give the
            // same durations, and the schedule is left as it is.
            int cambiadas = CrewEstimator.CountDurationChanges(_project);
            if (cambiadas == 0)
            {
                Diagnostics2.Dialogs.ShowInfoToast(MelmeBex.Localization.Lang.Get("P4D_ResourcesNoChange"), Title);
                return;
            }

            // Rescheduling runs before the costs are recalculated, so costs are taken from the new
            // durations and dates. The project end becomes the latest end of the non-summary
            // activities.
            RecalcularCpm(mostrarInfo: true);
            CostCalculator.ApplyCosts(_project);
            TbBudget.Text = _project.TotalBudget.ToString("N2");
            var fin = _project.Activities.Where(a => a.Type != ActivityType.Summary).Max(a => a.PlannedEnd);
            _project.ProjectEnd = fin;
            FijarFechas(default, fin);
            // The player is disposed here directly rather than through InvalidarSimulacion, so the
            // slider position and the cut-off date keep their values.
            _simulation?.Dispose();
            _simulation = null;
            RefreshAllGrids();
            Diagnostics2.Dialogs.ShowToast(
                $"{MelmeBex.Localization.Lang.Get("P4D_ResourcesApplied")}: {cambiadas} · {fin:dd/MM/yyyy}", Title);
        }

        private void BtnAddWorker_Click(object sender, RoutedEventArgs e)
        {
            // Id and name suffix are Count + 1, so the fourth worker gets Id 4 and the name
            // "Trabajador 4"; the category, specialty and rates start at fixed default values.
            _project.Workers.Add(new WorkerResource
            {
                Id = _project.Workers.Count + 1,
                Name = "Trabajador " + (_project.Workers.Count + 1).ToString(),
                Category = "Operario", Specialty = "Albanil",
                HourlyRate = 12.5, DailyRate = 100
            });
            // Rebinding makes the grid show the newly added row.
            DgWorkers.ItemsSource = null; DgWorkers.ItemsSource = _project.Workers;
        }

        private void BtnRemoveWorker_Click(object sender, RoutedEventArgs e)
        {
            if (DgWorkers.SelectedItem is WorkerResource w) { _project.Workers.Remove(w); DgWorkers.ItemsSource = null; DgWorkers.ItemsSource = _project.Workers; }
        }

        private void BtnAddEquipment_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as workers: Count + 1 for Id and name, with fixed default type, rates
            // and unit.
            _project.Equipment.Add(new EquipmentResource
            {
                Id = _project.Equipment.Count + 1,
                Name = "Equipo " + (_project.Equipment.Count + 1).ToString(),
                Type = "Mezcladora", HourlyRate = 50, DailyRate = 400, Unit = "hm"
            });
            DgEquipment.ItemsSource = null; DgEquipment.ItemsSource = _project.Equipment;
        }

        private void BtnRemoveEquipment_Click(object sender, RoutedEventArgs e)
        {
            if (DgEquipment.SelectedItem is EquipmentResource q) { _project.Equipment.Remove(q); DgEquipment.ItemsSource = null; DgEquipment.ItemsSource = _project.Equipment; }
        }

        private void BtnAddMaterial_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern again; a new material starts with unit "und" and a unit price of 0.
            _project.Materials.Add(new MaterialResource
            {
                Id = _project.Materials.Count + 1,
                Name = "Material " + (_project.Materials.Count + 1).ToString(),
                Unit = "und", UnitPrice = 0
            });
            DgMaterials.ItemsSource = null; DgMaterials.ItemsSource = _project.Materials;
        }

        private void BtnRemoveMaterial_Click(object sender, RoutedEventArgs e)
        {
            // Removes the selected material, if any, and rebinds; nothing is recalculated.
            if (DgMaterials.SelectedItem is MaterialResource m) { _project.Materials.Remove(m); DgMaterials.ItemsSource = null; DgMaterials.ItemsSource = _project.Materials; }
        }

        // ==================== COSTS ====================

        private void UpdateCostDashboard()
        {
            // Syncs the form first, so the KPIs use the typed budget and the chosen currency, then
            // fills the boxes from ComputeEarnedValue.
            SyncProjectFromUI();

            var s = QuantityTakeoff2.ComputeEarnedValue(_project);
            string cur = _project.CurrencySymbol;
            TxtKpiBudget.Text = $"{cur} {s.TotalBudget:N2}";
            TxtKpiActualCost.Text = $"{cur} {s.TotalActualCost:N2}";
            TxtKpiEV.Text = $"{cur} {s.EarnedValue:N2}";
            TxtKpiCPI.Text = s.CPI.ToString("F3");
            TxtKpiSPI.Text = s.SPI.ToString("F3");
            TxtKpiEAC.Text = $"{cur} {s.EstimateAtCompletion:N2}";
            // CPI and SPI turn green at 1 or above and red below, so a CPI of 0.980 shows red. The
            // ?? fallback applies only when the resource found is not a Brush.
            TxtKpiCPI.Foreground = s.CPI >= 1 ? FindResource("MacOSGreen") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Green : FindResource("MacOSRed") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Red;
            TxtKpiSPI.Foreground = s.SPI >= 1 ? FindResource("MacOSGreen") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Green : FindResource("MacOSRed") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Red;
            PbPlanned.Value = s.OverallPlannedProgress;
            PbActual.Value = s.OverallActualProgress;
            TxtPlannedPct.Text = $"{s.OverallPlannedProgress:F1}%";
            TxtActualPct.Text = $"{s.OverallActualProgress:F1}%";

            TxtPriceSource.Text = CostCalculator.Procedencia;

            // The detail grid and the S-curve use only non-summary rows; DibujarCurvaS also
            // rewrites the PV/EV/AC labels.
            var tasks = _project.Activities.Where(a => a.Type != ActivityType.Summary).ToList();
            DgCostDetail.ItemsSource = null; DgCostDetail.ItemsSource = tasks;
            DibujarCurvaS();
        }

        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // Syncs the form, asks for a path and writes the spreadsheet; errors become a message
            // instead of propagating.
            SyncProjectFromUI();
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = MelmeBex.Localization.Lang.Get("P4D_ExportExcel"), Filter = MelmeBex.Localization.Lang.Get("Filtro_Excel"),
                FileName = $"4D_{_project.ProjectName}_{DateTime.Now:yyyyMMdd}.xlsx"
            };
            if (dlg.ShowDialog() != true) return;
            try { QuantityTakeoff2.ExportProjectExcel(_project, dlg.FileName); Diagnostics2.Dialogs.ShowToast($"Exportado a Excel: {dlg.FileName}", Title); }
            catch (Exception ex) { Diagnostics2.Dialogs.ShowMessage("Error", $"Error exportando Excel:\n{ex.Message}", Diagnostics2.Dialogs.MessageIcon.Error); }
        }

        private void BtnSaveProject_Click(object sender, RoutedEventArgs e)
        {
            // Syncs the form so the saved file holds the typed name, dates, budget and currency;
            // the suggested name is the project name with the .4d extension.
            SyncProjectFromUI();
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = MelmeBex.Localization.Lang.Get("P4D_SaveProject"), Filter = MelmeBex.Localization.Lang.Get("Filtro_Proy4d"),
                FileName = $"{_project.ProjectName}.4d"
            };
            if (dlg.ShowDialog() != true) return;
            try { QuantityTakeoff2.SaveProject(_project, dlg.FileName); Diagnostics2.Dialogs.ShowToast($"Proyecto guardado: {dlg.FileName}", Title); }
            catch (Exception ex) { Diagnostics2.Dialogs.ShowMessage("Error", $"Error guardando proyecto:\n{ex.Message}", Diagnostics2.Dialogs.MessageIcon.Error); }
        }

        // ==================== SIMULATION ====================

        private void BtnPlay_Click(object sender, RoutedEventArgs e)
        {
            using var _busy = BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), "");
            if (_project.Activities.Count == 0)
            { Diagnostics2.Dialogs.ShowMessage("4D BIM", MelmeBex.Localization.Lang.Get("P4D_NoActivities"), Diagnostics2.Dialogs.MessageIcon.Warning); return; }

            // Three cases. A playing player is left as it is; a paused player resumes with its
            // existing frames; otherwise any old player is disposed and AsegurarSimulacion
            // prepares a new one, which can fail and end the click.
            if (_simulation == null || !_simulation.IsPlaying)
            {
                // En pausa se reanuda con los fotogramas existentes; si no, se preparan de nuevo.
                if (_simulation == null || !_simulation.IsPaused)
                {
                    _simulation?.Dispose(); _simulation = null;
                    if (!AsegurarSimulacion()) return;
                }
            }

            // Only a fresh start resets the project's progress and the cut-off; resuming keeps the
            // progress already applied by earlier frames.
            if (!_simulation!.IsPaused)
            {
                // Reproducción desde el inicio: se borra el avance aplicado antes.
                QuantityTakeoff2.ResetProgress(_project);
                _fechaDeCorte = null;
            }

            _simulation.Play();
            // The button returns to the Play label, replacing the Resume label that Pause sets,
            // and stays disabled until Pause, Stop or completion enable it again.
            BtnPlay.Content = MelmeBex.Localization.Lang.Get("P4D_Play");
            BtnPlay.IsEnabled = false;
            BtnPause.IsEnabled = true;
            BtnStop.IsEnabled = true;
        }

        private void BtnPause_Click(object sender, RoutedEventArgs e)
        {
            // Pauses the player if there is one, turns Play into Resume and redraws the boards
            // with the progress applied so far; the Pause button itself stays enabled.
            _simulation?.Pause();
            BtnPlay.IsEnabled = true;
            BtnPlay.Content = MelmeBex.Localization.Lang.Get("P4D_Resume");
            CongelarTablero("Simulación en pausa");
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            // Stops the player without disposing it, resets the buttons to the idle state and
            // redraws the boards from the current project.
            _simulation?.Stop2();
            BtnPlay.IsEnabled = true; BtnPlay.Content = MelmeBex.Localization.Lang.Get("P4D_Play");
            BtnPause.IsEnabled = false; BtnStop.IsEnabled = false;
            CongelarTablero("Simulación detenida");
        }

        private void OnFrameChanged(SimulationFrame frame)
        {
            // All work runs inside Dispatcher.Invoke on this window's thread, because the grids,
            // the canvas and the project are touched here.
            Dispatcher.Invoke(() =>
            {
                if (!_sliderDragging)
                {
                    // Dispara ValueChanged → el arrastre del slider pasa por SliderTimeline_Changed
                    SliderTimeline.Value = _simulation!.CurrentFrameIndex;
                }
                // Aplica al proyecto el estado mostrado AHORA (congelable en cualquier momento)
                QuantityTakeoff2.ApplyProgressSnapshot(_project, frame);

                // Durante la simulación el corte es la fecha simulada, no la de hoy
                _fechaDeCorte = frame.SimulationDate;
                // The date, the frame counter (1-based, e.g. "3 / 120") and the Gantt line all
                // follow the frame's date.
                TxtSimDate.Text = frame.SimulationDate.ToString("dd/MM/yyyy");
                TxtSimFrame.Text = $"{_simulation!.CurrentFrameIndex + 1} / {_simulation.TotalFrames}";
                ActualizarLineaSimulacion(frame.SimulationDate);

                // The overall progress and the counts come straight from the frame; the cost uses
                // the project's currency symbol.
                PbSimulation.Value = frame.TotalProgress;
                TxtSimProgress.Text = string.Format(MelmeBex.Localization.Lang.Get("P4D_SimProgress"), frame.TotalProgress);
                TxtSimDetails.Text = string.Format(MelmeBex.Localization.Lang.Get("P4D_SimActivities"), frame.ActiveActivities, frame.CompletedActivities);
                TxtSimCost.Text = string.Format(MelmeBex.Localization.Lang.Get("P4D_SimCost"), _project.CurrencySymbol, frame.TotalCostToDate);

                // The dashboard is never redrawn from here unless the Costs tab is selected, and
                // the counter advances only while it is.
                if (MainTabs.SelectedItem != TabCosts) return;

                // El tablero de costos se repinta cada pocos fotogramas, no en cada uno
                if (++_framesDesdeUltimoTablero % FramesEntreRefrescos != 0) return;
                // Resetting after each redraw keeps the count small: with FramesEntreRefrescos =
                // 5, frames 1 to 4 are skipped and frame 5 redraws.
                _framesDesdeUltimoTablero = 0;
                UpdateCostDashboard();
            });
        }

        /// <summary>Refresca los tableros con el estado actual (pausa, parada o fin del corte).</summary>
        private void CongelarTablero(string motivo)
        {
            // Resetting the counter starts a new cycle of skipped redraws, then everything is
            // rebuilt from the project as the last frame left it.
            _framesDesdeUltimoTablero = 0;
            RefreshAllGrids();   // repinta barras de color, resumen y curva PV/EV/AC
        }

        private void OnSimulationCompleted()
        {
            Dispatcher.Invoke(() =>
            {
                // Runs on the UI thread. Play is enabled again, Pause is disabled, Stop stays
                // enabled, and the boards show the final progress.
                BtnPlay.IsEnabled = true; BtnPlay.Content = MelmeBex.Localization.Lang.Get("P4D_Play");
                BtnPause.IsEnabled = false; BtnStop.IsEnabled = true;
                CongelarTablero("Simulación 4D completada");
            });
        }

        // ==================== SIM CONTROLS ====================

        private void BtnSpeed1_Click(object sender, RoutedEventArgs e) => _simulation?.SetSpeed(1);
        /// <summary>
        /// The speed buttons do nothing until a player exists, and the player keeps the chosen
        /// speed.
        /// </summary>
        private void BtnSpeed2_Click(object sender, RoutedEventArgs e) => _simulation?.SetSpeed(2);
        private void BtnSpeed5_Click(object sender, RoutedEventArgs e) => _simulation?.SetSpeed(5);
        private void BtnSpeed10_Click(object sender, RoutedEventArgs e) => _simulation?.SetSpeed(10);

        private void SliderTimeline_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Acts only when a player exists, it is not actively playing, and the left mouse
            // button is down; this ignores the ValueChanged raised when OnFrameChanged or
            // InvalidarSimulacion set the value in code.
            if (_simulation == null) return;
            if (_simulation.IsPlaying && !_simulation.IsPaused) return;
            if (System.Windows.Input.Mouse.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;

            _sliderDragging = true;
            // The slider value is truncated to a frame index, so 12.7 seeks to frame 12; the flag
            // is raised only around the seek.
            _simulation.SeekToIndex((int)e.NewValue);
            _sliderDragging = false;
        }

        // ==================== UTILITY ====================

        private void UpdateSummary()
        {
            // The total counts every row, summaries included, while completed, in-progress and
            // delayed counts use only the leaves. Completed means progress of at least 100; in
            // progress means strictly between 0 and 100. Linked elements count only positive ids.
            var all = _project.Activities;
            var leaves = all.Where(a => a.Type != ActivityType.Summary).ToList();
            TxtTotalActivities.Text = all.Count.ToString();
            TxtCompletedActivities.Text = leaves.Count(a => a.ActualProgress >= 100).ToString();
            TxtInProgressActivities.Text = leaves.Count(a => a.ActualProgress > 0 && a.ActualProgress < 100).ToString();
            TxtDelayedActivities.Text = leaves.Count(a => a.IsDelayed).ToString();
            TxtLinkedElements.Text = all.Sum(a => a.LinkedElements.Count(l => l.ElementId > 0)).ToString();
            ActualizarDuracion();
        }

        /// <summary>Pone las fechas del programa en sus selectores sin disparar recálculos.</summary>
        private void FijarFechas(DateTime? inicio, DateTime? fin)
        {
            // A null argument leaves that picker untouched. The flag is cleared in finally even if
            // setting a date throws, and the duration label is refreshed afterwards.
            _cambiandoFechas = true;
            try
            {
                if (inicio.HasValue) DpStart.SelectedDate = inicio;
                if (fin.HasValue) DpEnd.SelectedDate = fin;
            }
            finally { _cambiandoFechas = false; }
            ActualizarDuracion();
        }

        private void DpStart_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_uiReady || _cambiandoFechas) return;
            if (DpStart.SelectedDate is not DateTime inicio) return;
            // With no activities, only the duration label is updated.
            if (_project.Activities.Count == 0) { ActualizarDuracion(); return; }

            // Reposiciona TODO el programa manteniendo la duración de cada partida.
            _cambiandoFechas = true;
            try
            {
                _project.ProjectStart = inicio;
                // Every activity, summaries included, is placed on the new start date; the CPM
                // pass then moves them from there.
                foreach (var a in _project.Activities) a.PlannedStart = inicio;
                RecalcularCpm(mostrarInfo: true);   // CPM completo: mueve el resto de partidas
                FijarFechas(null, _project.Activities.Max(a => a.PlannedEnd));
                InvalidarSimulacion();
                RefreshAllGrids();
            }
            finally { _cambiandoFechas = false; }
        }

        private void DpEnd_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_uiReady || _cambiandoFechas) return;
            DateTime fechaFin;
            if (DpEnd.SelectedDate is DateTime parsed) fechaFin = parsed; else return;
            // With no activities, the picked end only updates the duration label.
            if (_project.Activities.Count == 0) { ActualizarDuracion(); return; }

            _cambiandoFechas = true;
            try
            {
                // An end date fits the schedule to a deadline instead of shifting it.
                // FitScheduleToDeadline returns whether it fitted and two day figures that the
                // toasts show; costs and crews are estimated again because the durations changed.
                _project.ProjectStart = DpStart.SelectedDate ?? _project.ProjectStart;
                // Fecha fin FIJA para TODO el cronograma: se contraen o estiran los días
                // útiles de cada partida.
                var (aplicado, aguantadas, finReal) = QuantityTakeoff2.FitScheduleToDeadline(_project, fechaFin);
                CostCalculator.ApplyCosts(_project);
                CrewEstimator.ApplyEstimates(_project);
                InvalidarSimulacion();

                // The project end comes from the activities after fitting, so it may differ from
                // the picked date when the deadline is too short; the picker is set to that end.
                var maxFin = _project.Activities.Max(a => a.PlannedEnd);
                _project.ProjectEnd = maxFin;
                FijarFechas(null, maxFin);
                RefreshAllGrids();

                if (aplicado)
                    Diagnostics2.Dialogs.ShowInfoToast(
                        $"{MelmeBex.Localization.Lang.Get("P4D_FitsDeadline")}: {aguantadas} / {finReal} d · {maxFin:dd/MM/yyyy}", Title);
                else
                    Diagnostics2.Dialogs.ShowWarningToast(
                        $"{MelmeBex.Localization.Lang.Get("P4D_ShortDeadline")}: {aguantadas} d > {finReal} d · {maxFin:dd/MM/yyyy}", Title);
            }
            finally { _cambiandoFechas = false; }
        }

        /// <summary>El cronograma cambió: el recorrido 4D guardado ya no es válido.</summary>
        private void InvalidarSimulacion()
        {
            // The player is set to null before the slider is rewound, so the ValueChanged from
            // setting 0 finds no player and SliderTimeline_Changed returns at once.
            _simulation?.Dispose();
            _simulation = null;
            _fechaDeCorte = null;
            SliderTimeline.Value = 0;
        }

        private void ActualizarDuracion()
        {
            if (TxtDuracion is null) return;   // el TextBlock puede no existir todavía
            // Both counts include the end day. The calendar count is max(0, whole days) + 1, so
            // equal dates give 1, and a 13-day difference gives 14, shown as 2.0 sem. An end
            // before the start shows a dash.
            var inicio = DpStart.SelectedDate ?? _project.ProjectStart;
            var fin = DpEnd.SelectedDate ?? _project.ProjectEnd;
            int calendario = Math.Max(0, (int)(fin - inicio).TotalDays) + 1;
            int laborables = ProjectScheduler.CountWorkingDays(inicio, fin, _project.Calendar) + 1;
            TxtDuracion.Text = fin < inicio ? "—" : $"{laborables} día(s) útiles · {calendario / 7.0:N1} sem";
        }

        /// <summary>Celdas editadas a mano del cronograma que reprograman el plan.</summary>
        private static readonly string[] ColumnasQueReprograman =
            { "Inicio", "Fin", "Días", "Start", "Finish", "Days" };

        /// <summary>
        /// Una celda de las partidas cambió de valor (solo al confirmar el cambio).
        ///
        /// Cambiar Inicio, Fin o Días reprograma el plan por CPM y ajusta la fecha fin;
        /// cualquier cambio vuelve a calcular costos y cuadrillas.
        /// </summary>
        private void DgSchedule_CeldaEditada(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelar con Esc no cambia el valor: no hay nada que reprogramar.
            if (e.EditAction != DataGridEditAction.Commit) return;

            // Header matching is exact and case-sensitive; a null column or header becomes an
            // empty string, which matches none.
            bool reprograma = ColumnasQueReprograman.Contains(e.Column?.Header?.ToString() ?? "");

            // La celda todavía está confirmándose al llegar aquí: se difiere al ciclo del
            // despachador para trabajar con el valor ya escrito en la partida.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (reprograma)
                {
                    // Ninguna partida con duración menor a un día.
                    foreach (var a in _project.Activities.Where(a =>
                        a.Type != ActivityType.Summary))
                    {
                        // A duration typed as 0 or -3 becomes 1 before CPM runs; summary rows are
                        // left as they are.
                        a.PlannedDurationDays = Math.Max(1, a.PlannedDurationDays);
                    }
                    RecalcularCpm(mostrarInfo: true);      // CPM completo: rehace las fechas de todas
                    // The end picker moves to the latest new end, and the player is discarded
                    // because its frames used the old dates.
                    FijarFechas(null, _project.Activities.Max(a => a.PlannedEnd));
                    InvalidarSimulacion();
                }

                // Costs and crews are recalculated after every committed edit, even a name or
                // progress edit, and the budget box is refreshed from the new total.
                CostCalculator.ApplyCosts(_project);
                CrewEstimator.ApplyEstimates(_project);
                TbBudget.Text = _project.TotalBudget.ToString("N2");
                RefreshAllGrids();   // repinta el Gantt y refresca con el plan ya reprogramado
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Celda editada en las tablas de recursos: se vuelven a enlazar las tablas para
        /// mostrar los importes recalculados.
        /// </summary>
        private void DgRecursos_CeldaEditada(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits are ignored. After a commit, the three resource grids are rebound
            // once the edit has settled, so the recalculated amounts appear; no project totals are
            // recomputed here.
            if (e.EditAction != DataGridEditAction.Commit) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                DgWorkers.ItemsSource = null; DgWorkers.ItemsSource = _project.Workers;
                DgEquipment.ItemsSource = null; DgEquipment.ItemsSource = _project.Equipment;
                DgMaterials.ItemsSource = null; DgMaterials.ItemsSource = _project.Materials;
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>Coste de la base de recursos (mano de obra, equipos y materiales del proyecto).</summary>
        private double ImporteRecursos() =>
            _project.Workers.Sum(w => w.CostoDiario)
            + _project.Equipment.Sum(q => q.Importe)
            + _project.Materials.Sum(m => m.Importe);

        private void SyncProjectFromUI()
        {
            _project.ProjectName = TbProjectName.Text;
            // Empty pickers fall back to today and to today plus six months, so calling this
            // overwrites the project dates even when nothing was picked.
            _project.ProjectStart = DpStart.SelectedDate ?? DateTime.Today;
            _project.ProjectEnd = DpEnd.SelectedDate ?? DateTime.Today.AddMonths(6);
            // The budget parse tries the current culture first, then the invariant culture with
            // commas removed; if both fail, for example with "abc", the previous TotalBudget is
            // kept.
            if (double.TryParse(TbBudget.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out double b)
                || double.TryParse(TbBudget.Text.Replace(",", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out b))
                _project.TotalBudget = b;
            // The currency fields are overwritten only when an item is selected.
            if (CbCurrency.SelectedItem is Currency2 co)
            {
                _project.CurrencySymbol = co.Symbol;
                _project.CurrencyCode = co.Code;
            }
        }

        // ==================== CLICK HANDLERS ====================

        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The window has no system chrome, so the title bar handles it: a left double click
            // toggles maximized, and a single left press starts a drag.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                if (e.ClickCount == 2)
                    WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                else
                    DragMove();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) { 
            // Stops and disposes the player and clears the field before closing the window.
            _simulation?.Stop2(); 
            _simulation?.Dispose();
            _simulation = null;
            Close(); 
        }

        // Los tabs y botones de Planning4DWindow llevan el texto en XAML,
        // así que la localización se aplica aquí al abrir la ventana.
        private void ApplyLocalization()
        {
            TxtWindowTitle.Text = MelmeBex.Localization.Lang.Get("P4D_Title");
            TxtTab1.Text = MelmeBex.Localization.Lang.Get("P4D_TabSchedule");
            TxtTab2.Text = MelmeBex.Localization.Lang.Get("P4D_TabResources");
            TxtTab3.Text = MelmeBex.Localization.Lang.Get("P4D_TabCosts");
            TxtImportHeader.Text = MelmeBex.Localization.Lang.Get("P4D_ProjectConfig");
            TxtSummaryHeader.Text = MelmeBex.Localization.Lang.Get("P4D_ScheduleSummary");
            TxtWorkersHeader.Text = MelmeBex.Localization.Lang.Get("P4D_Workers");
            TxtEquipmentHeader.Text = MelmeBex.Localization.Lang.Get("P4D_Equipment");
            TxtMaterialsHeader.Text = MelmeBex.Localization.Lang.Get("P4D_Materials");
            TxtCostTitle.Text = MelmeBex.Localization.Lang.Get("P4D_CostDashboard");
            TxtLblProjectName.Text = MelmeBex.Localization.Lang.Get("P4D_ProjectName");
            TxtLblCurrency.Text = MelmeBex.Localization.Lang.Get("P4D_Currency");
            TxtLblStart.Text = MelmeBex.Localization.Lang.Get("P4D_StartDate");
            TxtLblEnd.Text = MelmeBex.Localization.Lang.Get("P4D_EndDate");
            TxtLblBudget.Text = MelmeBex.Localization.Lang.Get("P4D_Budget");
            // Play starts with the Execute label; later states switch it between the Play and
            // Resume labels.
            BtnPlay.Content = MelmeBex.Localization.Lang.Get("P4D_BtnExecute");
            BtnImportCSV.Content = MelmeBex.Localization.Lang.Get("P4D_ImportCSV");
            BtnImportXML.Content = MelmeBex.Localization.Lang.Get("P4D_ImportXML");
            BtnImportRevit.Content = MelmeBex.Localization.Lang.Get("P4D_ImportRevit");
            BtnLoadProject.Content = MelmeBex.Localization.Lang.Get("P4D_LoadProject4D");
            BtnAddTask.Content = "+ " + MelmeBex.Localization.Lang.Get("P4D_AddTask");
            BtnEditTask.Content = MelmeBex.Localization.Lang.Get("P4D_EditTask");
            BtnDeleteTask.Content = MelmeBex.Localization.Lang.Get("P4D_DeleteTask");
            BtnViewInRevit.Content = MelmeBex.Localization.Lang.Get("P4D_ViewInRevit");
            BtnWrite4DParams.Content = MelmeBex.Localization.Lang.Get("P4D_Write4DParams");
            BtnRecalcRecursos.Content = MelmeBex.Localization.Lang.Get("P4D_ApplyResources");
            BtnImportMsp.Content = MelmeBex.Localization.Lang.Get("P4D_ImportMsp");
            BtnExportMsp.Content = MelmeBex.Localization.Lang.Get("P4D_ExportMsp");
            BtnGanttFit.Content = MelmeBex.Localization.Lang.Get("P4D_GanttFit");
            BtnExportExcel.Content = MelmeBex.Localization.Lang.Get("P4D_ExportExcel");
            BtnSaveProject.Content = MelmeBex.Localization.Lang.Get("P4D_SaveProject");
        }

        /// <summary>Recalcula fechas, holgura y ruta crítica y vuelca el CPM a la tabla/DataGrid y al Gantt.</summary>
        private void RecalcularCpm(bool mostrarInfo = false)
        {
            // Does nothing on an empty schedule. ProjectScheduler.Schedule rewrites the activity
            // dates and critical flags and returns the counts used for the label; ProjectEnd is
            // compared only after it runs.
            if (_project.Activities.Count == 0) return;
            var cpm = ProjectScheduler.Schedule(_project);
            // Si el plan termina después de la fecha fin mostrada, se amplía para que el Gantt,
            // la línea de fecha y la simulación cubran TODO el cronograma.
            if (DpEnd != null && _project.ProjectEnd > (DpEnd.SelectedDate ?? DateTime.MinValue))
                FijarFechas(null, _project.ProjectEnd);
            // The label is set only when asked for, and the rescheduled suffix appears only for a
            // positive count; the null checks let this run before the controls exist.
            if (mostrarInfo && TxtCpmInfo != null)
                TxtCpmInfo.Text =
                    string.Format(MelmeBex.Localization.Lang.Get("P4D_CpmInfo"), cpm.ActividadesCriticas, cpm.FinDeProyecto) +
                    (cpm.ActividadesReprogramadas > 0 ? string.Format(MelmeBex.Localization.Lang.Get("P4D_CpmRescheduled"), cpm.ActividadesReprogramadas) : "");
        }

        private void BtnRecalcCpm_Click(object sender, RoutedEventArgs e)
        {
            // Syncs the form first, so the project's name, dates, budget and currency match the
            // form before scheduling.
            SyncProjectFromUI();
            RecalcularCpm(mostrarInfo: true);
            RefreshAllGrids();
            Diagnostics2.Dialogs.ShowToast("Cronograma recalculado por CPM", Title);
        }

        /// <summary>
        /// Builds a new brush on each call, opaque by default; the parameters are ordered r, g, b,
        /// a, while Color.FromArgb takes alpha first.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Pincel(byte r, byte g, byte b, byte a = 255)
            => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(a, r, g, b));

        // Cabecera y nombres siguen al visor; el visor solo scrollea.
        private void SvGantt_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The horizontal offset drives the header and the vertical offset drives the names
            // column; both of those viewers have their own scrollbars hidden in the layout.
            SvGanttHeader?.ScrollToHorizontalOffset(e.HorizontalOffset);
            SvGanttNames?.ScrollToVerticalOffset(e.VerticalOffset);
        }

        /// <summary>
        /// Each step multiplies the scale by 1.4, up to 30 px/day (6 → 8.4 → 11.76), and zooming
        /// out divides down to 1.5; either step turns fit mode off.
        /// </summary>
        private void BtnGanttZoomIn_Click(object sender, RoutedEventArgs e)
        { _ganttAjustaSolo = false; _pxPerDay = Math.Min(30, _pxPerDay * 1.4); RenderGantt(); }

        private void BtnGanttZoomOut_Click(object sender, RoutedEventArgs e)
        { _ganttAjustaSolo = false; _pxPerDay = Math.Max(1.5, _pxPerDay / 1.4); RenderGantt(); }

        /// <summary>
        /// Turns fit mode back on and redraws at once, so the whole span fills the current viewer
        /// width.
        /// </summary>
        private void BtnGanttFit_Click(object sender, RoutedEventArgs e)
        { _ganttAjustaSolo = true; RenderGantt(); }

        /// <summary>Al cambiar el ancho, el modo ajustado vuelve a ajustar (con tolerancia: la repintada es pesada).</summary>
        private void SvGantt_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only fit mode reacts. If the last refit was at 900 px, a width of 915 is ignored and
            // 930 redraws; the flag blocks re-entry while RenderGantt runs.
            if (!_ganttAjustaSolo || _redibujandoGantt) return;
            if (Math.Abs(e.NewSize.Width - _anchoGanttDibujado) < 24) return;   // tolerancia
            _anchoGanttDibujado = e.NewSize.Width;
            _redibujandoGantt = true;
            try { RenderGantt(); }
            finally { _redibujandoGantt = false; }
        }

        private System.Windows.Media.SolidColorBrush PincelDePartida(Activity4D act)
        {
            // Uses the activity's own colour string when it converts to a Color; otherwise the
            // conversion error is logged and the brush falls back to the colour for today's
            // status.
            try
            {
                if (System.Windows.Media.ColorConverter.ConvertFromString(act.Color)
                    is System.Windows.Media.Color c) return new System.Windows.Media.SolidColorBrush(c);
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Planning4D", "Planning4DWindow.PincelDePartida", ex); }
            return PincelEstado(EstadoHoy(act));
        }

        private static ActivityStatus EstadoHoy(Activity4D a)
        {
            // Today's planned percent is linear between start and end, over a span of at least one
            // day. Checks run in this order: completed, then delayed if actual trails plan by more
            // than 0.5 points, then not started, then critical or in progress. Example: 4 days
            // into a 10-day task the plan is 40 %, so 39.4 % is Delayed and 39.6 % is InProgress,
            // or Critical if on the critical path.
            var hoy = DateTime.Today;
            double dias = Math.Max(1, (a.PlannedEnd - a.PlannedStart).TotalDays);
            double planeado = hoy < a.PlannedStart ? 0 : hoy >= a.PlannedEnd ? 100
                : ((hoy - a.PlannedStart).TotalDays / dias) * 100.0;
            if (a.ActualProgress >= 100) return ActivityStatus.Completed;
            if (a.ActualProgress < planeado - 0.5) return ActivityStatus.Delayed;
            if (planeado <= 0) return ActivityStatus.NotStarted;
            return a.IsCriticalPath ? ActivityStatus.Critical : ActivityStatus.InProgress;
        }

        private System.Windows.Media.SolidColorBrush PincelEstado(ActivityStatus s)
        {
            // One fixed colour per status; any other value, including NotStarted, gets the default
            // colour.
            return s switch
            {
                ActivityStatus.Completed => Pincel(0x32, 0xD7, 0x4B),
                ActivityStatus.Delayed => Pincel(0xFF, 0x45, 0x3A),
                ActivityStatus.Critical => Pincel(0xFF, 0x9F, 0x0A),
                ActivityStatus.InProgress => Pincel(0x0A, 0x84, 0xFF),
                _ => Pincel(0xB2, 0xB2, 0xB8)
            };
        }

        /// <summary>
        /// Converts a date into x pixels from _ganttT0; 10 days after T0 at 6 px/day gives x = 60,
        /// and dates before T0 give negative values.
        /// </summary>
        private double XDe(DateTime d) => (d - _ganttT0).TotalDays * _pxPerDay;

        private void RenderGantt()
        {
            // Full repaint: the header, names and bar canvases share one row height and day scale,
            // so all three are cleared and redrawn together to stay aligned.
            if (GanttCanvas == null || !_uiReady) return;
            GanttCanvas.Children.Clear();
            GanttNamesCanvas.Children.Clear();
            GanttHeaderCanvas.Children.Clear();
            // The old simulation line goes away with the canvas; a new hidden one is added at the
            // end, and ActualizarLineaSimulacion does nothing while this field is null.
            _ganttSimLine = null;

            var list = _project.Activities;
            // An empty schedule shows a hint and returns, leaving the canvas sizes as they were.
            if (list.Count == 0)
            {
                GanttCanvas.Children.Add(new TextBlock
                {
                    Text = "Importe o genere el cronograma para ver la planificación.",
                    FontSize = 12, Margin = new System.Windows.Thickness(20)
                });
                return;
            }

            var first = list.Min(a => a.PlannedStart);
            var last = list.Max(a => a.PlannedEnd);
            // A zero or negative span is widened to 30 days so the scale stays finite.
            if (last <= first) last = first.AddDays(30);
            // Three days of margin before the first start and six after the last end: a plan from
            // day 0 to day 60 gives a 69-day span.
            _ganttT0 = first.AddDays(-3);
            var end = last.AddDays(6);
            double spanDays = Math.Max(1, (end - _ganttT0).TotalDays);

            // Ajuste al ancho del visor.
            if (_ganttAjustaSolo && SvGantt.ActualWidth > 60)
                _pxPerDay = Math.Max(1.5, Math.Min(30.0, (SvGantt.ActualWidth - 18) / spanDays));

            // Fit mode keeps about 18 px for the vertical scrollbar: a 1000 px viewer with a
            // 69-day span gives (1000 − 18) / 69 ≈ 14.2 px/day, clamped to 1.5–30, and a viewer 60
            // px or narrower keeps the last scale. Width is span × scale and height is rows × 26.
            double width = spanDays * _pxPerDay;
            double height = list.Count * FilaGantt;
            GanttCanvas.Width = width; GanttCanvas.Height = height;
            GanttHeaderCanvas.Width = width;
            GanttNamesCanvas.Width = AnchoNombresGantt;
            GanttNamesCanvas.Height = height;

            var gridBrush = Pincel(0, 0, 0, 18);
            var mesBrush = Pincel(0x6E, 0x6E, 0x73);

            // Cabecera: meses + marca de cada lunes.
            var mes = new DateTime(_ganttT0.Year, _ganttT0.Month, 1);
            // The month loop starts on the first of T0's month, so its label is clamped to at
            // least 2 px from the left. Each month adds a header label and separator plus a
            // full-height line on the bar canvas.
            while (mes < end)
            {
                var siguiente = mes.AddMonths(1);
                GanttHeaderCanvas.Children.Add(new TextBlock
                {
                    Text = mes.ToString("MMM yyyy"), FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = mesBrush
                });
                // The label just added is fetched back as the last child so it can be positioned.
                var etMes = GanttHeaderCanvas.Children[^1] as TextBlock;
                Canvas.SetLeft(etMes!, Math.Max(2, XDe(mes)) + 4); Canvas.SetTop(etMes!, 2);
                var sep = new System.Windows.Shapes.Rectangle { Width = 1, Height = 42, Fill = Pincel(0, 0, 0, 35) };
                Canvas.SetLeft(sep, XDe(mes)); GanttHeaderCanvas.Children.Add(sep);
                var linea = new System.Windows.Shapes.Rectangle { Width = 1, Height = height, Fill = Pincel(0, 0, 0, 25) };
                Canvas.SetLeft(linea, XDe(mes)); GanttCanvas.Children.Add(linea);
                mes = siguiente;
            }
            // Every Monday gets a header tick and a faint full-height column; day numbers are
            // added only at 3.5 px/day or more.
            for (var d = _ganttT0; d < end; d = d.AddDays(1))
            {
                if (d.DayOfWeek != DayOfWeek.Monday) continue;
                var marca = new System.Windows.Shapes.Rectangle { Width = 1, Height = 14, Fill = Pincel(0, 0, 0, 45) };
                Canvas.SetLeft(marca, XDe(d)); Canvas.SetTop(marca, 28);
                GanttHeaderCanvas.Children.Add(marca);
                if (_pxPerDay >= 3.5)
                {
                    var dia = new TextBlock { Text = d.Day.ToString(), FontSize = 9, Foreground = mesBrush };
                    Canvas.SetLeft(dia, XDe(d) + 2); Canvas.SetTop(dia, 26);
                    GanttHeaderCanvas.Children.Add(dia);
                }
                var col = new System.Windows.Shapes.Rectangle { Width = 1, Height = height, Fill = gridBrush };
                Canvas.SetLeft(col, XDe(d)); GanttCanvas.Children.Add(col);
            }

            // Rows follow the order of the activity list, not the dates, and odd rows get a light
            // stripe across the full width.
            int fila = 0;
            foreach (var act in list)
            {
                double top = fila * FilaGantt;
                if (fila % 2 == 1)
                {
                    var stripe = new System.Windows.Shapes.Rectangle
                    {
                        Width = width, Height = FilaGantt, Fill = Pincel(0, 0, 0, 8)
                    };
                    Canvas.SetTop(stripe, top); GanttCanvas.Children.Add(stripe);
                }

                var esResumen = act.Type == ActivityType.Summary;
                // Names are indented 12 px per WBS level and cut with an ellipsis, and the full
                // name is in the tooltip. At level 2 the name starts at x = 44 with a maximum
                // width of 260 − 24 − 24 = 212.
                var nombre = new TextBlock
                {
                    Text = act.Name, FontSize = 11, FontWeight = esResumen ? FontWeights.Bold : FontWeights.Normal,
                    MaxWidth = AnchoNombresGantt - 24 - (act.WBSLevel * 12),
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
                };
                ToolTipService.SetToolTip(nombre, act.Name);
                Canvas.SetLeft(nombre, 20 + act.WBSLevel * 12);
                Canvas.SetTop(nombre, top + 5);
                GanttNamesCanvas.Children.Add(nombre);
                if (!esResumen)   // swatch del color de la partida
                {
                    var swatch = new System.Windows.Shapes.Rectangle
                    {
                        Width = 9, Height = 9, RadiusX = 2, RadiusY = 2,
                        Fill = PincelDePartida(act)
                    };
                    // The swatch sits 12 px left of the name at the same indent, so x = 32 at
                    // level 2.
                    Canvas.SetLeft(swatch, 8 + act.WBSLevel * 12);
                    Canvas.SetTop(swatch, top + 8);
                    GanttNamesCanvas.Children.Add(swatch);
                }
                var sep = new System.Windows.Shapes.Rectangle { Width = AnchoNombresGantt, Height = 1, Fill = gridBrush };
                Canvas.SetTop(sep, top + FilaGantt - 1); GanttNamesCanvas.Children.Add(sep);

                // Bars include the end day: the width is (days + 1) × scale with a 4 px minimum,
                // so equal start and end at 6 px/day give 6 px.
                double x = XDe(act.PlannedStart);
                double w = Math.Max(4, ((act.PlannedEnd - act.PlannedStart).TotalDays + 1) * _pxPerDay);
                var estado = EstadoHoy(act);

                // Milestones draw a 14 px diamond centred on the start date, summaries a thin 7 px
                // bar, and other activities a clickable 16 px bar.
                if (act.Type == ActivityType.Milestone)
                {
                    double cx = x, cy = top + 13;   // hito en morado
                    var milestone = new System.Windows.Shapes.Polygon
                    {
                        Points = new System.Windows.Media.PointCollection { new(cx, cy - 7), new(cx + 7, cy), new(cx, cy + 7), new(cx - 7, cy) },
                        Fill = Pincel(0xBF, 0x5A, 0xF2),
                        ToolTip = $"{act.Name}\nHito: {act.PlannedStart:dd/MM/yyyy}"
                    };
                    GanttCanvas.Children.Add(milestone);
                }
                else if (esResumen)
                {
                    var resumen = new System.Windows.Shapes.Rectangle
                    {
                        Width = w, Height = 7, RadiusX = 2, RadiusY = 2,
                        Fill = Pincel(0x48, 0x48, 0x4E)
                    };
                    Canvas.SetLeft(resumen, x); Canvas.SetTop(resumen, top + 13 - 3.5);
                    GanttCanvas.Children.Add(resumen);
                }
                else
                {
                    // The fill is the activity colour. The outline is thicker on the critical path
                    // and otherwise takes the status colour, so a custom-coloured bar still shows
                    // whether it is late; Tag carries the activity for GanttBar_Click.
                    var barra = new System.Windows.Shapes.Rectangle
                    {
                        Width = w, Height = 16, RadiusX = 4, RadiusY = 4,
                        Fill = PincelDePartida(act), Opacity = 0.95,
                        Stroke = act.IsCriticalPath ? Pincel(0xFF, 0x9F, 0x0A) : PincelEstado(estado),
                        StrokeThickness = act.IsCriticalPath ? 2.5 : 1.5,
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Tag = act,
                        ToolTip = $"{act.Code}  {act.Name}\n{act.PlannedStart:dd/MM/yyyy} → {act.PlannedEnd:dd/MM/yyyy}  ({act.PlannedDurationDays} días)\nAvance real: {act.ActualProgress:F1}%"
                              + (act.IsCriticalPath ? "\nRUTA CRÍTICA" : "")
                    };
                    barra.MouseLeftButtonDown += GanttBar_Click;   // selecciona la partida en la tabla
                    Canvas.SetLeft(barra, x); Canvas.SetTop(barra, top + 13 - 8);
                    GanttCanvas.Children.Add(barra);

                    // barrita del avance real bajo la barra
                    if (act.ActualProgress > 0)
                    {
                        // The progress strip is the bar width times actual progress capped at 100
                        // %, so a 120 px bar at 25 % gives 30 px; it ignores hits so clicks reach
                        // the bar.
                        double wReal = w * Math.Min(100, act.ActualProgress) / 100.0;
                        var real = new System.Windows.Shapes.Rectangle
                        {
                            Width = wReal, Height = 5, RadiusX = 2, RadiusY = 2,
                            Fill = Pincel(0, 0, 0, 110), IsHitTestVisible = false
                        };
                        Canvas.SetLeft(real, x); Canvas.SetTop(real, top + 13 + 4);
                        GanttCanvas.Children.Add(real);
                    }
                }
                fila++;
            }

            // "Hoy": solo si cae dentro del programa (la simulación pinta su propia línea).
            var hoy = DateTime.Today;
            // Drawn only when today falls inside the padded range; its label goes in the header.
            if (hoy >= _ganttT0 && hoy <= end)
            {
                var linea = new System.Windows.Shapes.Rectangle
                {
                    Width = 2, Height = height, Fill = Pincel(0xFF, 0x45, 0x3A, 190)
                };
                Canvas.SetLeft(linea, XDe(hoy));
                GanttCanvas.Children.Add(linea);
                var hoyTexto = new TextBlock
                {
                    Text = "HOY", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Pincel(0xFF, 0x45, 0x3A)
                };
                Canvas.SetLeft(hoyTexto, XDe(hoy) + 3); Canvas.SetTop(hoyTexto, 30);
                GanttHeaderCanvas.Children.Add(hoyTexto);
            }

            // Línea de la fecha de simulación (se actualiza por fotograma sin repintar todo)
            _ganttSimLine = new System.Windows.Shapes.Rectangle
            {
                Width = 2, Height = height, Fill = Pincel(0x0A, 0x84, 0xFF, 200),
                Visibility = System.Windows.Visibility.Collapsed
            };
            // Added last so it paints over the bars; it stays collapsed until the first frame
            // moves it.
            GanttCanvas.Children.Add(_ganttSimLine);
        }

        // Al pulsar una barra del Gantt, selecciona su fila y navega a ella en la tabla de
        // partidas; con doble clic abre la edición.
        private void GanttBar_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only elements tagged with an Activity4D react. A double click also opens the editor
            // and, if it is confirmed, reschedules and redraws, which replaces the bar that was
            // clicked.
            if ((sender as System.Windows.FrameworkElement)?.Tag is not Activity4D act) return;
            DgSchedule.SelectedItem = act;
            DgSchedule.ScrollIntoView(act);
            if (e.ClickCount == 2 && new AddEditTaskDialog(act) { Owner = this }.ShowDialog() == true)
            { RecalcularCpm(); RefreshAllGrids(); }
        }

        private void ActualizarLineaSimulacion(DateTime fecha)
        {
            // Uses the same formula as XDe; if no Gantt has been rendered since the canvas was
            // cleared, there is no line and nothing happens.
            if (_ganttSimLine == null) return;
            _ganttSimLine.Visibility = System.Windows.Visibility.Visible;
            Canvas.SetLeft(_ganttSimLine, (fecha - _ganttT0).TotalDays * _pxPerDay);
        }

        /// <summary>
        /// Garantiza que hay un motor de simulación listo (fotogramas generados y escuchas
        /// conectados). No reproduce: prepara para poder reproducir o saltar a una fecha.
        /// </summary>
        private bool AsegurarSimulacion()
        {
            // Warns and returns false when there are no activities. It syncs the form and runs CPM
            // on every call, but builds a new player only when there is none or it has no frames;
            // otherwise the existing one is reused as it is.
            if (_project.Activities.Count == 0)
            { Diagnostics2.Dialogs.ShowMessage("4D BIM", MelmeBex.Localization.Lang.Get("P4D_NoActivities"), Diagnostics2.Dialogs.MessageIcon.Warning); return false; }

            SyncProjectFromUI();
            RecalcularCpm();

            if (_simulation == null || _simulation.TotalFrames == 0)
            {
                _simulation?.Dispose();
                // The new player gets the project's simulation settings and shares the window's
                // handler and external event.
                _simulation = new SimulationPlayer(_eventHandler, _externalEvent) { Settings = _project.Simulation };
                var frames = QuantityTakeoff2.BuildSimulationFrames(_project);
                // No frames means there is nothing to replay, so the method warns and returns
                // false before loading anything.
                if (frames.Count == 0) { Diagnostics2.Dialogs.ShowMessage("4D BIM", MelmeBex.Localization.Lang.Get("P4D_NoFrames"), Diagnostics2.Dialogs.MessageIcon.Warning); return false; }
                _simulation.LoadFrames(frames);
                // Slider positions are frame indices from 0 to Count − 1; 120 frames give a
                // maximum of 119.
                SliderTimeline.Maximum = frames.Count - 1;
                SliderTimeline.IsEnabled = true;

                // Handlers are attached only to a newly built player, so a reused player is never
                // subscribed twice.
                _simulation.FrameChanged += OnFrameChanged;
                _simulation.SimulationCompleted += OnSimulationCompleted;
            }
            return true;
        }

        // ==================== HOY / SIMULACIÓN EN REVIT ====================

        private void BtnToday_Click(object sender, RoutedEventArgs e)
        {
            using var _busy = BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), "");
            // Prepares the player if needed and seeks to today without starting playback; Stop is
            // enabled so the state can be cleared, and the boards are redrawn.
            if (!AsegurarSimulacion()) return;
            // El estado de AHORA, no el final: nada de reproducir desde el día 1.
            _simulation!.SeekToDate(DateTime.Today);
            BtnStop.IsEnabled = true;
            CongelarTablero("Estado de la obra a HOY aplicado al modelo");
        }

        private void BtnSyncModel_Click(object sender, RoutedEventArgs e)
        {
            using var _busy = BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), "");
            try
            {
                // Reads the model's current links once; everything below is matched by ElementId.
                var enModelo = QuantityTakeoff2.ExtractElementLinks(_doc);

                // 1) Retirar del 4D los elementos que ya no existen en el modelo.
                var idsEnModelo = new HashSet<int>(enModelo.Select(l => l.ElementId));
                // Captured before any removal, so it holds every id linked anywhere in the
                // schedule, including those about to be dropped.
                var vinculados = new HashSet<int>(_project.Activities.SelectMany(a => a.LinkedElements).Select(l => l.ElementId));
                int retirados = 0;
                // RemoveAll returns how many links each activity lost; their sum is the removed
                // count reported at the end.
                foreach (var act in _project.Activities)
                    retirados += act.LinkedElements.RemoveAll(l => !idsEnModelo.Contains(l.ElementId));

                // 2) Los elementos nuevos se agrupan por fase y nivel: cada grupo va a la partida
                //    que ya tiene elementos de esa fase y nivel o, si no hay, a una partida nueva.
                var nuevos = enModelo.Where(x => !vinculados.Contains(x.ElementId)).ToList();
                int asignados = 0, creadas = 0;
                // Groups are keyed by (ConstructionPhase, LevelName), so three new walls with the
                // same phase and level form one group.
                foreach (var grupo in nuevos.GroupBy(x => (x.ConstructionPhase, x.LevelName)))
                {
                    // The target is the first non-summary activity that holds any link with that
                    // phase and level; links appended by earlier groups in this loop count too.
                    var partida = _project.Activities.FirstOrDefault(a => a.Type != ActivityType.Summary
                        && a.LinkedElements.Any(l => l.ConstructionPhase == grupo.Key.Item1 && l.LevelName == grupo.Key.Item2));
                    if (partida == null)
                    {
                        // A new activity takes the group's summed quantity and a default unit cost
                        // from the first element's category, and derives a duration from them. It
                        // starts on the next working day after today and ends dias − 1 working
                        // days later.
                        var lote = grupo.ToList();
                        double cantidad = lote.Sum(x => x.Quantity);
                        double costoUnitario = QuantityTakeoff2.GetDefaultUnitCost(lote[0].CategoryName);
                        int dias = QuantityTakeoff2.CalculateDurationDays(cantidad, costoUnitario, 1);
                        DateTime inicio = ProjectScheduler.NextWorkingDay(DateTime.Today, _project.Calendar);
                        partida = new Activity4D
                        {
                            Id = _project.Activities.Count > 0 ? _project.Activities.Max(a => a.Id) + 1 : 1,
                            Name = $"{grupo.Key.Item1} — {grupo.Key.Item2}",
                            Type = ActivityType.Construction,
                            WBSLevel = 2,
                            PlannedStart = inicio,
                            PlannedDurationDays = dias,
                            PlannedEnd = ProjectScheduler.AddWorkingDays(inicio, dias - 1, _project.Calendar)
                        };
                        partida.Code = $"{partida.Id:D2}";
                        _project.Activities.Add(partida);
                        creadas++;
                    }
                    // The group's elements are appended to the chosen activity and counted as
                    // assigned.
                    partida.LinkedElements.AddRange(grupo);
                    asignados += grupo.Count();
                }

                // Reschedules, then disposes the player directly, leaving the slider and cut-off
                // as they are, before the full redraw.
                RecalcularCpm();
                _simulation?.Dispose();
                _simulation = null;
                RefreshAllGrids();

                Diagnostics2.Dialogs.ShowMessage("4D BIM — Sincronizar Modelo",
                    "Sincronización con el modelo completada.\n\n" +
                    $"Elementos nuevos asignados: {asignados}\n" +
                    $"Partidas nuevas creadas: {creadas}\n" +
                    $"Vínculos eliminados (ya no existen): {retirados}",
                    Diagnostics2.Dialogs.MessageIcon.Information);
                Diagnostics2.Dialogs.ShowToast($"Modelo sincronizado: +{asignados} elementos, {creadas} partidas nuevas, -{retirados} vínculos", Title);
            }
            catch (Exception ex) { Diagnostics2.Dialogs.ShowMessage("Error", $"Error al sincronizar el modelo:\n{ex.Message}", Diagnostics2.Dialogs.MessageIcon.Error); }
        }

        /// <summary>
        /// The curve depends on the canvas width, so every resize redraws it.
        /// </summary>
        private void CurvaSCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DibujarCurvaS();

        /// <summary>
        /// Curva S: PV (ejecución prevista) y EV (valor ganado), ponderadas por el coste de
        /// ejecución de cada partida o, si no hay costes, por su duración.
        /// </summary>
        private void DibujarCurvaS()
        {
            // Weighting uses total cost when the leaves' costs sum above zero, otherwise duration
            // with a floor of one day; two tasks costing 300 and 700 weigh 30 % and 70 %.
            if (CurvaSCanvas == null || !_uiReady) return;
            CurvaSCanvas.Children.Clear();

            var leaves = _project.Activities.Where(a => a.Type != ActivityType.Summary).ToList();
            if (leaves.Count == 0) return;

            double costoEjecucion = leaves.Sum(a => a.TotalCost);
            Func<Activity4D, double> peso = costoEjecucion > 0 ? a => a.TotalCost : a => Math.Max(1, a.PlannedDurationDays);
            double pesoTotal = leaves.Sum(peso);
            // A non-positive total weight leaves the canvas empty and the PV/EV labels unchanged.
            if (pesoTotal <= 0) return;

            DateTime ini = leaves.Min(a => a.PlannedStart);
            DateTime fin = leaves.Max(a => a.PlannedEnd);
            // A zero-length range is widened to 30 days so that X never divides by zero.
            if (fin <= ini) fin = ini.AddDays(30);
            double dias = (fin - ini).TotalDays;

            // Before layout, ActualWidth may be 0, so 640 × 220 is used instead; the margins leave
            // 38 px on the left for labels and 22 px below.
            double w = CurvaSCanvas.ActualWidth > 50 ? CurvaSCanvas.ActualWidth : 640;
            double h = CurvaSCanvas.Height > 0 ? CurvaSCanvas.Height : 220;
            const double izq = 38, der = 10, arr = 10, aba = 22;
            double gw = w - izq - der, gh = h - arr - aba;

            // X maps ini..fin onto izq..izq + gw, and Y maps 0..100 % from the bottom to the top
            // of the plot. With w = 640 and h = 220, gw = 592 and gh = 188, so 50 % sits at y = 10
            // + 94 = 104.
            double X(DateTime d) => izq + (d - ini).TotalDays / dias * gw;
            double Y(double pct) => arr + gh - (pct / 100.0 * gh);

            // --- Ejes y rejilla
            for (int pct = 0; pct <= 100; pct += 25)
            {
                // A horizontal gridline and label are drawn every 25 %.
                var linea = new System.Windows.Shapes.Rectangle { Width = gw, Height = 1, Fill = Pincel(0, 0, 0, 20) };
                Canvas.SetLeft(linea, izq); Canvas.SetTop(linea, Y(pct));
                CurvaSCanvas.Children.Add(linea);
                var txt = new TextBlock { Text = $"{pct}%", FontSize = 9, Foreground = Pincel(0x6E, 0x6E, 0x73) };
                Canvas.SetLeft(txt, 6); Canvas.SetTop(txt, Y(pct) - 7);
                CurvaSCanvas.Children.Add(txt);
            }

            // --- PV: acumulado PLANIFICADO
            var curvaPV = new System.Windows.Shapes.Polyline { Stroke = Pincel(0x0A, 0x84, 0xFF), StrokeThickness = 2.5 };
            // Sums each leaf's weight times its planned fraction at d: linear inside its span,
            // zero before it, full at or after its end. A task weighing 300 over 10 days
            // contributes 120 four days in.
            double PV(DateTime d) => leaves.Sum(a =>
            {
                if (d < a.PlannedStart) return 0;
                if (d >= a.PlannedEnd) return peso(a);
                double dur = Math.Max(1, (a.PlannedEnd - a.PlannedStart).TotalDays);
                return peso(a) * ((d - a.PlannedStart).TotalDays / dur);
            });
            // Samples about 160 points over the range, at least one day apart, so a 400-day plan
            // samples every 2 days; the final point at (fin, 100 %) closes the curve.
            int paso = Math.Max(1, (int)(dias / 160));
            for (var d = ini; d <= fin; d = d.AddDays(paso))
                curvaPV.Points.Add(new System.Windows.Point(X(d), Y(PV(d) / pesoTotal * 100)));
            curvaPV.Points.Add(new System.Windows.Point(X(fin), Y(100)));
            CurvaSCanvas.Children.Add(curvaPV);

            // --- EV: cada actividad vale lo que lleva REALIZADO.
            double porcEV = leaves.Sum(a => peso(a) * Math.Min(100, a.ActualProgress) / 100.0) / pesoTotal * 100;

            // Fecha de corte: la simulada si la hay, si no hoy, limitada al rango del programa.
            DateTime corte = _fechaDeCorte ?? DateTime.Today;
            DateTime hoy = corte < ini ? ini : corte > fin ? fin : corte;

            // EV is one dashed segment from 0 at the start to the current EV percent at the
            // cut-off, not a history. Weights 300 and 700 at 100 % and 10 % give (300 + 70) / 1000
            // = 37 %.
            var curvaEV = new System.Windows.Shapes.Polyline
            {
                Stroke = Pincel(0x32, 0xD7, 0x4B), StrokeThickness = 2.5,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 }
            };
            curvaEV.Points.Add(new System.Windows.Point(X(ini), Y(0)));
            curvaEV.Points.Add(new System.Windows.Point(X(hoy), Y(porcEV)));
            CurvaSCanvas.Children.Add(curvaEV);

            // The dot and its label mark the current EV value at the cut-off date.
            var puntoEV = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8, Fill = Pincel(0x32, 0xD7, 0x4B) };
            Canvas.SetLeft(puntoEV, X(hoy) - 4); Canvas.SetTop(puntoEV, Y(porcEV) - 4);
            CurvaSCanvas.Children.Add(puntoEV);
            var etEV = new TextBlock
            {
                Text = $"{porcEV:F1}%", FontSize = 10,
                FontWeight = FontWeights.Bold, Foreground = Pincel(0x32, 0xD7, 0x4B)
            };
            // The label is kept at least 44 px from the right edge so it stays inside the canvas.
            Canvas.SetLeft(etEV, Math.Min(X(hoy) + 6, w - 44)); Canvas.SetTop(etEV, Y(porcEV) - 16);
            CurvaSCanvas.Children.Add(etEV);

            // Cursor de "hoy"
            var cursor = new System.Windows.Shapes.Rectangle { Width = 1.5, Height = gh, Fill = Pincel(0xFF, 0x45, 0x3A, 150) };
            // The cut-off line spans the plot height and starts at the top margin.
            Canvas.SetLeft(cursor, X(hoy)); Canvas.SetTop(cursor, arr);
            CurvaSCanvas.Children.Add(cursor);

            // --- Métricas: PV/EV/AC a la fecha de corte + SPI y CPI.
            double porcPV = PV(hoy) / pesoTotal * 100;
            // The money base is the leaves' total cost, or the typed budget when costs are zero;
            // PV and EV are that base times their percentages. A base of 1,000 with PV 40 % and EV
            // 37 % gives PV 400, EV 370 and SPI 0.93.
            double costoBase = costoEjecucion > 0 ? costoEjecucion : _project.TotalBudget;
            double pv = costoBase * porcPV / 100.0;
            double ev = costoBase * porcEV / 100.0;     // mismo corte que la curva
            // AC is the sum of the leaves' actual costs, independent of the weighting.
            double ac = leaves.Sum(a => a.ActualCost);
            string moneda = _project.CurrencySymbol;

            TxtEvmPV.Text = $"{moneda} {pv:N0}";
            TxtEvmEV.Text = $"{moneda} {ev:N0}";
            TxtEvmAC.Text = $"{moneda} {ac:N0}";
            // A zero denominator shows a dash. SPI is green at 1 or above; CPI is green at 1 or
            // above, or when there is no actual cost yet.
            TxtEvmSPI.Text = pv > 0 ? (ev / pv).ToString("F2") : "—";
            TxtEvmCPI.Text = ac > 0 ? (ev / ac).ToString("F2") : "—";
            TxtEvmSPI.Foreground = pv > 0 && ev / pv >= 1 ? Pincel(0x32, 0xB4, 0x4B) : Pincel(0xFF, 0x45, 0x3A);
            TxtEvmCPI.Foreground = ac <= 0 || ev / ac >= 1 ? Pincel(0x32, 0xB4, 0x4B) : Pincel(0xFF, 0x45, 0x3A);
        }
    }
}
