/*
 * Drives a window that gathers unused model items, shows their counts and list, and lets the user
 * highlight or delete the chosen ones. Analysis turns the four checkboxes into options, fills
 * _todos, writes the per-kind counts, rebuilds the discipline choices and then derives _visibles
 * for the grid. The discipline box and the grid both read from _todos, so any change to it must be
 * followed by PoblarDisciplinas and then AplicarFiltro. The _listo flag stops selection events
 * from running the filter while the box is being refilled. Purging deletes the selected ids,
 * reports the result and queues a fresh analysis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.BrickEdges;
using ContractDocuments;
using Diagnostics2;
using Excavation;
using ElementKind2 = Excavation.UnusedKinds.ItemKind;

namespace MelmeBex.UI.Views
{
    public partial class PurgaModeloWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        /// <summary>
        /// Set only at the end of the constructor and cleared around the combo refill, so Analyze
        /// clicks and SelectionChanged events raised before then return early.
        /// </summary>
        private bool _listo;
        /// <summary>
        /// Holds every item from the last analysis; _visibles is the subset bound to the grid and
        /// is replaced, never edited, on each filter.
        /// </summary>
        private List<PurgeItem> _todos = new List<PurgeItem>();
        private List<PurgeItem> _visibles = new List<PurgeItem>();

        public PurgaModeloWindow(UIApplication uiApp)
        {
            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
            _uiApp = uiApp;
            // Stays null when no document is active.
            _doc = uiApp.ActiveUIDocument?.Document;
            _listo = true;
        }

        private void BtnAnalyze_Click(object sender, RoutedEventArgs e)
        {
            if (!_listo) return;
            using (BusyIndicator.Begin2(Localization.Lang.Get("Busy_Working"), ""))
            {
                var op = new PurgeOptions
                {
                    Familias = ChkIncludeFamilies.IsChecked == true,
                    Vistas = ChkIncludeViews.IsChecked == true,
                    Plantillas = ChkIncludeTemplates.IsChecked == true,
                    Filtros = ChkIncludeFilters.IsChecked == true
                };

                // If the search throws, the list is reset to empty so the counts and grid below
                // show zeros instead of items from an earlier run.
                try { _todos = UnusedElementFinder.CollectUnused(_doc, _uiApp.ActiveUIDocument, op, Localization.Lang.Get); }
                catch (Exception ex)
                {
                    _todos = new List<PurgeItem>();
                    Dialogs.ShowError(Localization.Lang.Get("PM_AnalyzeFailed") + ": " + ex.Message, Title);
                    ErrorLogger.LogException("PurgaModelo", "PurgaModeloWindow.BtnAnalyze_Click", "No se pudo analizar el modelo: " + ex.Message, ex);
                }

                // Views and view templates share one counter; items of any other kind appear only
                // in the total and the grid.
                TxtFamilies.Text = _todos.Count(i => i.Tipo == ElementKind2.Familia).ToString();
                TxtTypes.Text = _todos.Count(i => i.Tipo == ElementKind2.Tipo).ToString();
                TxtViews.Text = _todos.Count(i => i.Tipo == ElementKind2.Vista
                    || i.Tipo == ElementKind2.PlantillaVista).ToString();

                // Disciplines are rebuilt first because AplicarFiltro reads the combo selection
                // that PoblarDisciplinas sets.
                PoblarDisciplinas();
                AplicarFiltro();
            }
        }

        // SS3: rellena el selector de disciplina (opción "todas" + las vistas presentes)
        private void PoblarDisciplinas()
        {
            string todas = Localization.Lang.Get("PM_DiscAll");
            // A discipline picked before is kept only if some unused view still has it; otherwise
            // the selection falls back to the all option.
            string prev = CmbDiscipline.SelectedItem as string ?? todas;
            // Only views with a non-empty discipline feed the choices, deduplicated and sorted;
            // templates never contribute.
            var vistas = _todos.Where(i => i.Tipo == ElementKind2.Vista && !string.IsNullOrEmpty(i.Disciplina))
                               .Select(i => i.Disciplina).Distinct().OrderBy(d => d).ToList();
            var lista = new List<string> { todas };
            lista.AddRange(vistas);
            // Cleared so the SelectionChanged raised by the two assignments below does not filter
            // mid-refill; the caller filters once afterwards.
            _listo = false;
            CmbDiscipline.ItemsSource = lista;
            CmbDiscipline.SelectedItem = lista.Contains(prev) ? prev : todas;
            _listo = true;
        }

        // SS3: al cambiar la disciplina, la lista y el conteo se acotan a ella
        private void CmbDiscipline_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_listo) return;
            AplicarFiltro();
        }

        private void AplicarFiltro()
        {
            string todas = Localization.Lang.Get("PM_DiscAll");
            string disciplina = CmbDiscipline.SelectedItem as string ?? todas;
            // A specific discipline keeps only views of it, dropping templates, families, types
            // and filters; the all option copies the list so _visibles never aliases _todos.
            _visibles = disciplina == todas
                ? new List<PurgeItem>(_todos)
                : _todos.Where(i => i.Tipo == ElementKind2.Vista && i.Disciplina == disciplina).ToList();
            LstPurgable.ItemsSource = null;
            LstPurgable.ItemsSource = _visibles;
            TxtTotalPurgable.Text = _visibles.Count.ToString();
        }

        private static string Origen() => Localization.Lang.Get(UnusedElementFinder.UsaMotorDeRevit
            ? "PM_EngineRevit" : "PM_EngineReferences");

        /// <summary>
        /// Casts each selected grid row back to PurgeItem; an empty list means nothing is selected.
        /// </summary>
        private List<PurgeItem> Seleccionados()
            => LstPurgable.SelectedItems.Cast<PurgeItem>().ToList();

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
            => LstPurgable.SelectAll();

        // Resalta en Revit los elementos seleccionados (señalar y seleccionar, sin borrar)
        private void BtnShowInRevit_Click(object sender, RoutedEventArgs e)
        {
            var sel = Seleccionados();
            if (sel.Count == 0)
            {
                Dialogs.ShowWarning(Localization.Lang.Get("PM_SelectToPurge"), Title);
                return;
            }
            var uidoc = _uiApp.ActiveUIDocument;
            if (uidoc == null) return;
            // Only non-view items whose element still exists in the document are highlighted, so a
            // selection of only views or templates ends with the nothing-to-show warning.
            var ids = sel.Where(i => i.Tipo != ElementKind2.Vista && i.Tipo != ElementKind2.PlantillaVista)
                         .Select(i => i.Id)
                         .Where(id => _doc.GetElement(id) != null)
                         .ToList();
            if (ids.Count == 0)
            {
                Dialogs.ShowWarning(Localization.Lang.Get("PM_NothingToShow"), Title);
                return;
            }
            try
            {
                // Selection is set first, then the view is shown for the same ids; either call
                // failing gives the same warning as an empty list and is logged.
                uidoc.Selection.SetElementIds(ids);
                uidoc.ShowElements(ids);
            }
            catch (Exception ex)
            {
                Dialogs.ShowWarning(Localization.Lang.Get("PM_NothingToShow"), Title);
                ErrorLogger.LogException("PurgaModelo", "PurgaModeloWindow.BtnShowInRevit_Click", "No se pudo resaltar la selección: " + ex.Message, ex);
            }
        }

        private void BtnPurge_Click(object sender, RoutedEventArgs e)
        {
            var sel = Seleccionados();
            if (sel.Count == 0) { Dialogs.ShowWarning(Localization.Lang.Get("PM_SelectToPurge"), Title); return; }

            // Views and templates are counted apart so the confirmation gains a second sentence; 5
            // selected with 2 views gives the base message for 5 plus the views message for 2.
            int nVistas = sel.Count(i => i.Tipo == ElementKind2.Vista
                || i.Tipo == ElementKind2.PlantillaVista);
            string msg = string.Format(Localization.Lang.Get("PM_ConfirmPurge"), sel.Count);
            if (nVistas > 0) msg += " " + string.Format(Localization.Lang.Get("PM_ConfirmViews"), nVistas);
            if (!ConfirmDialog.Confirm(Localization.Lang.Get("PM_ConfirmTitle"), msg, false)) return;

            using (BusyIndicator.Begin2(Localization.Lang.Get("Busy_Working"), ""))
            {
                // The returned pair gives how many ids were removed and how many remain, both
                // shown in the result message.
                var (borrados, quedan) = UnusedElementFinder.DeleteElements(_doc, sel.Select(i => i.Id).ToList());
                Dialogs.ShowInfo(string.Format(Localization.Lang.Get("PM_PurgeResult"), borrados, quedan), Title);
                // The new analysis is queued at Background priority instead of called directly, so
                // it runs after this handler and its busy scope have finished; it rereads the
                // current checkboxes.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { BtnAnalyze_Click(sender, e); }
                    catch (Exception ex) { ErrorLogger.LogException("Views", "PurgaModeloWindow.BtnPurge_Click", ex); }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        #region Chrome
        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double click toggles maximize instead of starting a drag; DragMove throws when the
            // left button is no longer pressed, so that case is logged.
            if (e.ClickCount == 2) MaximizeButton_Click(sender, e);
            else { try { DragMove(); } catch (Exception ex) { ErrorLogger.LogException("Views", "PurgaModeloWindow.TitleBar_MouseLeftButtonDown", ex); } }
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) => WindowState = (WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized;
        #endregion
    }
}
