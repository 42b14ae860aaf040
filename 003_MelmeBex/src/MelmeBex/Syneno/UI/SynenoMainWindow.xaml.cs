/*
 * Reads the rooms of the open Revit document into table rows and computes furniture layout
 * candidates for them on a background task. Each result is posted back through the Dispatcher, so
 * rows, counters and the grid are only touched on the UI thread. Loading the window runs the first
 * analysis, which fills the rows and the level list and then starts a batch for all rows.
 * Selecting a row wires its change callback and redraws the floor-plan preview. Apply and clear
 * both act on the rows whose checkbox is ticked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.UI;
using MelmeBex.Syneno.Motor;
using Floorplan;
using ConfirmDialog = ContractDocuments.ConfirmDialog;
using Dialogs = Diagnostics2.Dialogs;
using ErrorLogger = Diagnostics2.ErrorLogger;

namespace MelmeBex.Syneno.UI
{
    public partial class SynenoMainWindow : Window
    {
        /// <summary>
        /// The Revit document that rooms are read from and furniture is placed into; it is read
        /// again on every analysis.
        /// </summary>
        private readonly UIDocument _uiDoc;
        private readonly SynenoViewModel _vm = new SynenoViewModel();
        /// <summary>
        /// The grid binds to this default view rather than to the list itself, so the level filter
        /// hides rows without copying them.
        /// </summary>
        private readonly System.ComponentModel.ICollectionView _vista;

        /// <summary>
        /// Token source of the current multi-row batch; it is replaced for each new batch and
        /// cancelled when the window closes.
        /// </summary>
        private CancellationTokenSource? _calculo;
        /// <summary>
        /// Rows still awaiting a result; it rises in Calcular, falls in each dispatched callback,
        /// never drops below zero and is reset for a new batch.
        /// </summary>
        private int _pendientes;
        /// <summary>
        /// Batch counter; a callback tagged with an older number is discarded.
        /// </summary>
        private int _lote;

        public SynenoMainWindow(UIDocument uiDoc)
        {
            InitializeComponent();
            _uiDoc = uiDoc;
            DataContext = _vm;

            // La vista se filtra por el nivel elegido.
            _vista = System.Windows.Data.CollectionViewSource.GetDefaultView(_vm.Filas);
            // Index 0 is the all-levels entry, and -1 means nothing is chosen, so both let every
            // row through; otherwise the level name must match exactly. The combo is read when the
            // filter runs, which is why a level change has to call Refresh.
            _vista.Filter = o => o is FilaAmbiente f
                && (CmbNivel.SelectedIndex <= 0 || f.Nivel == CmbNivel.SelectedItem as string);
            GridRooms.ItemsSource = _vista;

            // Fuente del mobiliario: el catálogo o las familias propias.
            CmbMobiliario.ItemsSource = new[] { Localization.Lang.Get("SynenoMain_Catalogo"), Localization.Lang.Get("SynenoMain_MisFamilias") };
            // Index 0 is the catalogue and index 1 is the user's own families; Apply passes
            // SelectedIndex == 1 as its flag.
            CmbMobiliario.SelectedIndex = 0;

            // The table fills as soon as the window opens; closing cancels the batch, so the
            // background loop stops at its next row check.
            Loaded += (_, _) => Analizar();
            Closed += (_, _) => _calculo?.Cancel();
        }

        // --- Entrada ---

        /// <summary>Cuántas distribuciones se proponen por ambiente (de 1 a 6; 3 por defecto).</summary>
        private int Variantes
            => int.TryParse(TxtVariants.Text, out var n) ? Math.Max(1, Math.Min(6, n)) : 3;

        /// <summary>
        /// Rebuilds every row from the model, which opens a new batch so results still arriving
        /// from the old one are dropped.
        /// </summary>
        private void BtnAnalyze_Click(object sender, RoutedEventArgs e) => Analizar();

        /// <summary>
        /// Lee cada estancia que ya existe en el modelo. Es rápido, y así la tabla
        /// aparece en seguida; las distribuciones de mobiliario se calculan después,
        /// en segundo plano.
        /// </summary>
        private void Analizar()
        {
            try
            {
                var ambientes = RoomExtractor.ExtractRooms(_uiDoc.Document);
                // A type change recomputes only that row, as a single-row request that leaves any
                // running batch untouched.
                var filas = ambientes.Select(a => new FilaAmbiente(a)
                {
                    TipoCambiado = f => Calcular(new[] { f })
                }).ToList();
                _vm.Cargar(filas);

                // The placeholder sits at index 0 to match the filter's index-0 rule; Distinct
                // keeps levels in first-seen order.
                var niveles = new List<string> { Localization.Lang.Get("SynenoMain_TodosNiveles") };
                niveles.AddRange(ambientes.Select(a => a.Nivel).Distinct());
                CmbNivel.ItemsSource = niveles;
                CmbNivel.SelectedIndex = 0;

                // The rows and level list are reset before this early return, so an empty model
                // leaves no stale rows behind.
                if (filas.Count == 0)
                {
                    Dialogs.Show("ARK-ING", Localization.Lang.Get("Syneno_SinHabitaciones"), Dialogs.MessageIcon.Info);
                    return;
                }

                Calcular(filas);
            }
            catch (Exception ex)
            {
                Dialogs.ShowErrorToast(Localization.Lang.Get("Syneno_ErrorAnalisis"), Title);
                ErrorLogger.Log("Syneno", "SynenoMainWindow.Analizar", ex.Message, ex);
                Dialogs.Show("ARK-ING", ex.Message, Dialogs.MessageIcon.Error);
            }
        }

        // --- Cálculo ---

        /// <summary>
        /// Calcula en segundo plano las distribuciones de las filas dadas. Con más
        /// de una fila se abre un lote nuevo y se anula el anterior.
        /// </summary>
        private void Calcular(IReadOnlyList<FilaAmbiente> filas)
        {
            // A single-row request has no token and batch -1, so it neither cancels nor is
            // cancelled by a batch, and its result always passes the stale check.
            var token = CancellationToken.None;
            var lote = -1;
            if (filas.Count > 1)
            {
                // Una orden nueva anula la anterior y lo que ya hubiera pendiente.
                _calculo?.Cancel();
                _calculo = new CancellationTokenSource();
                token = _calculo.Token;
                // For example, if the last batch was 2 this one is 3, and callbacks from batch 2
                // compare 2 != 3 and are dropped.
                lote = ++_lote;
                _pendientes = 0;
            }

            var variantes = Variantes;
            // Each row's type is captured on the UI thread before the task starts, so a type
            // change made during the computation can be detected later.
            var trabajo = filas.Select(f => (fila: f, tipo: f.Tipo)).ToList();
            foreach (var f in filas) f.Calculando = true;
            _pendientes += trabajo.Count;

            // Rows are computed one after another, and each result is posted on its own, so the
            // table updates row by row.
            Task.Run(() =>
            {
                foreach (var (fila, tipo) in trabajo)
                {
                    // Cancellation is only checked between rows; a row already in progress still
                    // finishes, but its result fails the batch check.
                    if (token.IsCancellationRequested) return;
                    List<LayoutCandidate> lista;
                    try
                    {
                        // An unknown type, or an outline with fewer than three points, gives an
                        // empty list without calling the planner.
                        lista = tipo == TipoAmbiente.SinClasificar || fila.Ambiente.Planta.Contorno.Count < 3
                            ? new List<LayoutCandidate>()
                            : CabinetPlanner.GenerateLayouts(fila.Ambiente.Planta,
                                RoomPlanner.CreateRoomPlan(tipo, fila.Ambiente.Planta.Area), variantes);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one row is logged and becomes an empty list, so the rest of
                        // the batch still runs.
                        ErrorLogger.Log("Syneno", "SynenoMainWindow.Calcular",
                            $"[ARK-ING] {fila.Nombre}: {ex.Message}", ex);
                        lista = new List<LayoutCandidate>();
                    }

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Si en el ínterin se pidió uno nuevo, lo que viene de aquí
                        // llega tarde y no corresponde.
                        if (lote >= 0 && lote != _lote) return;
                        // If the row's type changed after capture, this result belongs to the old
                        // type and is not stored.
                        if (fila.Tipo == tipo) fila.PonerVariantes(lista);
                        _pendientes = Math.Max(0, _pendientes - 1);
                        _vm.Avisar();
                        // The preview is redrawn only when the finished row is the one being
                        // shown.
                        if (GridRooms.SelectedItem == fila) Dibujar();
                    }));
                }
            });
        }

        // --- Marcar y generar ---

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // A row qualifies only if it is ticked, not computing, and its chosen layout has at
            // least one piece; a null layout fails the pattern.
            var marcadas = _vm.Filas
                .Where(f => f.Aplicar && !f.Calculando
                    && f.Seleccionada is { Muebles: > 0 }).ToList();
            if (marcadas.Count == 0)
            {
                Dialogs.Show("ARK-ING", Localization.Lang.Get("Syneno_NadaMarcado"), Dialogs.MessageIcon.Info);
                return;
            }

            try
            {
                // Placement runs synchronously on the UI thread; the finally block restores the
                // cursor even when placement throws.
                Mouse.OverrideCursor = Cursors.Wait;
                var resultado = FurniturePlacer.PlaceRooms(_uiDoc.Application.Application, _uiDoc.Document,
                    marcadas.Select(f => (f.Ambiente, f.Seleccionada!)).ToList(),
                    CmbMobiliario.SelectedIndex == 1);

                // Rows are marked furnished only once placement returns without throwing.
                foreach (var f in marcadas) f.Estado = Localization.Lang.Get("Syneno_EstadoAmoblado");

                var mensaje = string.Format(Localization.Lang.Get("Syneno_Aplicado"), resultado.Ambientes, resultado.Colocados);
                if (resultado.DeMisFamilias > 0)
                    mensaje += "\n" + string.Format(Localization.Lang.Get("Syneno_DeMisFamilias"), resultado.DeMisFamilias);
                // Warnings are deduplicated and capped at ten lines.
                if (resultado.Avisos.Count > 0)
                    mensaje += "\n\n" + string.Join("\n", resultado.Avisos.Distinct().Take(10));
                Dialogs.Show("ARK-ING", mensaje,
                    resultado.Avisos.Count > 0 ? Dialogs.MessageIcon.Warning : Dialogs.MessageIcon.Info);
            }
            catch (Exception ex)
            {
                ErrorLogger.Log("Syneno", "SynenoMainWindow.Aplicar", ex.Message, ex);
                Dialogs.Show("ARK-ING", ex.Message, Dialogs.MessageIcon.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
        {
            // Clearing uses every ticked row, whether it is still computing or has a layout or
            // not.
            var marcadas = _vm.Filas.Where(f => f.Aplicar).ToList();
            if (marcadas.Count == 0)
            {
                Dialogs.Show("ARK-ING", Localization.Lang.Get("Syneno_NadaMarcado"), Dialogs.MessageIcon.Info);
                return;
            }
            // Nothing is deleted unless the user confirms.
            if (!ConfirmDialog.Confirm("ARK-ING", Localization.Lang.Get("Syneno_ConfirmClear"), false)) return;

            try
            {
                var n = FurniturePlacer.DeleteRoomFurniture(_uiDoc.Document, marcadas.Select(f => f.Ambiente).ToList());
                // The status of all ticked rows is cleared, even when the count is zero.
                foreach (var f in marcadas) f.Estado = "";
                if (n > 0)
                    Dialogs.Show(string.Format(Localization.Lang.Get("Syneno_Limpiado"), n), Title);
                else
                    Dialogs.ShowToast(Localization.Lang.Get("Syneno_NadaQueLimpiar"), Title);
            }
            catch (Exception ex)
            {
                Dialogs.Show("ARK-ING", ex.Message, Dialogs.MessageIcon.Error);
            }
        }

        // --- Lista y vista previa ---

        private void CmbNivel_SelectionChanged(object sender, SelectionChangedEventArgs e) => _vista.Refresh();

        private void GridRooms_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Al elegir una distribución del desplegable hay que volver a dibujar.
            if (GridRooms.SelectedItem is FilaAmbiente f) f.Cambiado = () => { _vm.Avisar(); Dibujar(); };
            Dibujar();
        }

        /// <summary>
        /// Redraws the preview whenever the canvas changes size.
        /// </summary>
        private void Lienzo_SizeChanged(object sender, SizeChangedEventArgs e) => Dibujar();

        /// <summary>El recurso del tema, o un color de respaldo si no existiera por algún motivo.</summary>
        private Brush Pincel(string clave, Color respaldo)
            => TryFindResource(clave) as Brush ?? new SolidColorBrush(respaldo);

        private void Dibujar()
        {
            var fila = GridRooms.SelectedItem as FilaAmbiente;
            // The preview title is the chosen layout's name, then the room's name, and empty when
            // no row is selected.
            TxtVista.Text = fila?.Seleccionada?.Nombre ?? fila?.Nombre ?? "";
            // With no selection, the plan and layout passed here are null; Pincel lets the drawing
            // look up theme brushes, falling back to fixed colours.
            VistaPlanta.Dibujar(Lienzo, fila?.Ambiente.Planta, fila?.Seleccionada, Pincel);
        }

        // --- Ventana ---

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // WPF's DragMove throws when the left button is no longer down, so the error is logged
            // instead of propagated.
            try { DragMove(); } catch (Exception ex) { ErrorLogger.LogException("Syneno", "SynenoMainWindow.Header_MouseLeftButtonDown", ex); }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }

    /// <summary>
    /// Pairs a room type with a label looked up under "Syneno_Tipo_" plus the enum member's name.
    /// </summary>
    public sealed class OpcionTipo
    {
        public OpcionTipo(TipoAmbiente tipo)
        {
            Tipo = tipo;
            Nombre = Localization.Lang.Get("Syneno_Tipo_" + tipo);
        }
        public TipoAmbiente Tipo { get; }
        public string Nombre { get; }
    }
}
