/*
 * Hosts the clash-detection dialog: it reads two category ids and a tolerance from its controls,
 * runs ClashDetectionService on the active document, and shows the returned clashes and set
 * counts. Analizar is the single entry point for every trigger: opening the window, changing
 * either combo, leaving or pressing Enter in the tolerance box, and the Detectar button. The flags
 * _iniciando and _analizando keep it from running while the combos are being filled or while a run
 * is still in progress. The list in _clashes is shared by the list view, by navigation (which
 * selects and shows both elements of a clash in Revit) and by the CSV export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using App.BrickEdges;
using MelmeBex.Localization;
using MelmeBex.Models.RevitNavisworks;
using MelmeBex.Services.RevitNavisworks;
using ContractDocuments;
using Finishes;
using Microsoft.Win32;
using CategoryFilter = Finishes.CategoryFilter;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Ventana de detección de choques dentro de Revit.
    /// Permite comparar dos categorías seleccionadas (ej. estructura vs. mecánica) y listar dónde se intersecan.
    /// </summary>
    public partial class DeteccionChoquesWindow : Window
    {
        /// <summary>
        /// Kept so navigation reads ActiveUIDocument at the moment of the click rather than at
        /// construction.
        /// </summary>
        private readonly Autodesk.Revit.UI.UIApplication _uiApp;
        /// <summary>
        /// Taken once at construction from the active document and null when none is open; every
        /// collector and service call below uses it.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Holds the last successful result and is replaced with an empty list when a run fails or
        /// is skipped by the automatic cap, which is what lets export report that there is nothing
        /// to export.
        /// </summary>
        private List<ClashItem> _clashes = new List<ClashItem>();
        /// <summary>
        /// Reentrancy guard: set for the whole detection run and cleared in finally, so a change
        /// event raised while the service runs cannot start a nested analysis.
        /// </summary>
        private bool _analizando;
        /// <summary>
        /// Stays true until LoadCategories has finished, so the SelectionChanged events raised by
        /// setting the default indices do not trigger analysis.
        /// </summary>
        private bool _iniciando = true;

        /// <summary>
        /// Tope de elementos de A para la re-detección automática al cambiar un criterio. El
        /// análisis puede tardar varios segundos con una categoría grande; al cambiar un combo o
        /// la tolerancia se dispara solo, así que por encima de aquí espera el botón “Detectar”.
        /// “Detectar” manual nunca queda bloqueado.
        /// </summary>
        private const int TopeAutomatico = 2000;

        public DeteccionChoquesWindow(Autodesk.Revit.UI.UIApplication uiApp)
        {
            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
            _uiApp = uiApp;
            _doc = uiApp.ActiveUIDocument?.Document;
            LoadCategories();
            // Cleared only after the combos hold their defaults; the first real analysis then
            // comes from the Loaded handler.
            _iniciando = false;
            // Analiza de entrada con el par de categorías elegido por defecto.
            Loaded += (_, __) => Analizar(automatico: true);
        }

        /// <summary>
        /// Llena los dos selectores de categoría con las categorías del modelo y elige un par
        /// por defecto.
        /// </summary>
        private void LoadCategories()
        {
            var cats = CategoryFilter.GetCategories(_doc);
            foreach (var c in cats)
            {
                CmbCatA.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c.Id });
                CmbCatB.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c.Id });
            }

            // A negative index means no default was found for that side, so that combo stays
            // unselected and Analizar will ask the user to pick one.
            var (ia, ib) = CategoryFilter.FindCategoryIndices(cats);
            if (ia >= 0) CmbCatA.SelectedIndex = ia;
            if (ib >= 0) CmbCatB.SelectedIndex = ib;
        }

        /// <summary>
        /// Botón "Detectar": re-corre el análisis a mano, por si se quiere forzar la detección sin
        /// esperar a que algún combo o la tolerancia se disparen y por si la detección automática
        /// fue descartada por superar el tope.
        /// </summary>
        private void BtnDetect_Click(object sender, RoutedEventArgs e) => Analizar(automatico: false);

        /// <summary>
        /// Cualquier cambio de los criterios (comboboxes) o de la tolerancia re-corre el análisis
        /// de una. Así el BASE cambia solo al elegir otra categoría u otra tolerancia. Ignora la
        /// pre-llamada de LoadCategories() (Loaded todavía no se disparó en ese punto).
        /// </summary>
        private void Criterio_Changed(object sender, SelectionChangedEventArgs e) => Analizar(automatico: true);

        /// <summary>
        /// Fires on every loss of focus, even when the text did not change, so leaving the box
        /// re-runs the automatic analysis.
        /// </summary>
        private void Tolerancia_Changed(object sender, RoutedEventArgs e) => Analizar(automatico: true);

        private void Tolerancia_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter counts as a manual run, so it bypasses the TopeAutomatico cap just like the
            // Detectar button.
            if (e.Key == Key.Return) Analizar(automatico: false);
        }

        /// <summary>Cuántos elementos reales tiene una categoría (para aplicar el tope automático).</summary>
        private int CuantosHay(ElementId categoria)
        {
            // Any collector failure counts as zero elements, which lets the automatic path go on
            // to the full analysis instead of blocking it.
            try
            {
                return new FilteredElementCollector(_doc)
                    .OfCategoryId(categoria)
                    .WhereElementIsNotElementType()
                    .GetElementCount();
            }
            catch { return 0; }
        }

        /// <summary>
        /// Corre la detección con las dos categorías seleccionadas y muestra resultados y
        /// conteos. Lo invocan el botón y los eventos de cambio de combo / tolerancia / apertura.
        /// Con <paramref name="automatico"/> = true hay un tope: si la categoría A tiene más de
        /// <see cref="TopeAutomatico"/> elementos, no corre sola (pide pulsar "Detectar") para no
        /// trabar la ventana recalculando con cada cambio. Manual (automatico = false) nunca se bloquea.
        /// </summary>
        private void Analizar(bool automatico)
        {
            // Evita recálculos por los SelectionChanged durante la inicialización o si ya corre.
            if (_iniciando || _analizando) return;

            // The category ElementId travels in each ComboBoxItem's Tag; with nothing selected the
            // chain yields null.
            ElementId catA = (CmbCatA.SelectedItem as ComboBoxItem)?.Tag as ElementId;
            ElementId catB = (CmbCatB.SelectedItem as ComboBoxItem)?.Tag as ElementId;

            if (catA == null || catB == null)
            {
                Diagnostics2.Dialogs.Show(Lang.Get("DC_SelectAndDetect"), Title);
                return;
            }

            // Text that does not parse, or a negative value, becomes zero tolerance. Dividing by
            // 304.8, the millimetres in one foot, gives Revit's internal feet: 10 becomes about
            // 0.0328 ft.
            if (!double.TryParse(TxtTolerance.Text, out double cm) || cm < 0) cm = 0;
            double tolFt = cm / 304.8;

            // Tope del recálculo automático (ver TopeAutomatico): si la detección se dispara sola
            // y la categoría base es enorme, no la corre hasta que se pulse "Detectar".
            if (automatico)
            {
                // Only A is counted before deciding; B is counted only to fill its label when the
                // run is skipped.
                int cuantosA = CuantosHay(catA);
                if (cuantosA > TopeAutomatico)
                {
                    // A skipped run clears the list and _clashes and shows a dash as the clash
                    // count, so results from a previous pair are neither left on screen nor
                    // exported.
                    TxtCountA.Text = cuantosA.ToString();
                    TxtCountB.Text = CuantosHay(catB).ToString();
                    TxtClashCount.Text = "—";
                    LstClashes.ItemsSource = null;
                    _clashes = new List<ClashItem>();
                    Diagnostics2.Dialogs.Show(string.Format(Lang.Get("DC_TooBigForAuto"), cuantosA), Title);
                    return;
                }
            }

            // Set before the busy indicator opens; the finally below clears it even when the
            // service throws.
            _analizando = true;
            using (BusyIndicator.Begin2(Lang.Get("DC_Analyzing"), ""))
            try
            {
                var svc = new ClashDetectionService(_doc);
                var res = svc.RunPorCategorias(catA, catB, tolFt, "Choques", 5000);
                _clashes = res.Clashes;

                TxtCountA.Text = res.SetACount.ToString();
                TxtCountB.Text = res.SetBCount.ToString();
                TxtClashCount.Text = _clashes.Count.ToString();
                LstClashes.ItemsSource = null; // forzar refresco
                LstClashes.ItemsSource = _clashes;

                // Results are still shown when one set is empty; the message only explains why the
                // clash count is zero.
                if (res.SetACount == 0 || res.SetBCount == 0)
                {
                    Diagnostics2.Dialogs.Show(Lang.Get("DC_EmptySet"), Title);
                }
            }
            catch (Exception ex)
            {
                // On failure the previous results are discarded, so navigation and export cannot
                // act on clashes from another pair.
                _clashes = new List<ClashItem>();
                LstClashes.ItemsSource = null;
                Diagnostics2.Dialogs.ShowError(string.Format(Lang.Get("DC_Failed"), ex.Message), Title);
                Diagnostics2.ErrorLogger.LogException("DeteccionChoques", "DeteccionChoquesWindow.Analizar", ex.Message, ex);
            }
            finally
            {
                _analizando = false;
            }
        }

        private void BtnNavigate_Click(object sender, RoutedEventArgs e)
        {
            // Navigation needs a selected row; without one it only shows a message.
            if (!(LstClashes.SelectedItem is ClashItem c))
            {
                Diagnostics2.Dialogs.Show(Lang.Get("DC_SelectClash"), Title);
                return;
            }
            NavigateToClash(c);
        }

        private void LstClashes_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with no row selected does nothing, unlike the button, which shows a
            // message.
            if ((LstClashes.SelectedItem is ClashItem c)) NavigateToClash(c);
        }

        private void NavigateToClash(ClashItem clash)
        {
            var uidoc = _uiApp.ActiveUIDocument;
            // Both stored ids are converted back to ElementId, so selection and zoom always cover
            // the pair together.
            var ids = new List<ElementId> { ElementIdConverter.ToElementId(clash.ElementIdA), ElementIdConverter.ToElementId(clash.ElementIdB) };
            // Selection is set first, then ShowElements brings both elements into view in the
            // active document.
            uidoc.Selection.SetElementIds(ids);
            uidoc.ShowElements(ids);
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // Checks the cached list rather than the view, so a failed or skipped run leaves
            // nothing to export.
            if (_clashes.Count == 0)
            {
                Diagnostics2.Dialogs.Show(Lang.Get("DC_NothingToExport"), Title);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Filter = Lang.Get("Filtro_Csv"),
                FileName = "ClashReport.csv"
            };
            if (dlg.ShowDialog() != true) return;

            // Opened with append set to false, so an existing file is overwritten; Encoding.UTF8
            // makes StreamWriter write a byte-order mark ahead of the header.
            using var sw = new StreamWriter(dlg.FileName, false, Encoding.UTF8);
            // Categories have no columns of their own: each element cell joins category, name and
            // id inside quotes, e.g. category Walls, name Muro 1 and id 123 give "Walls: Muro 1
            // [123]".
            sw.WriteLine("N,Tipo,Elemento A,Nivel A,Elemento B,Nivel B,Separacion");
            foreach (var c in _clashes)
                sw.WriteLine($"{c.Index},{c.Severity}," +
                             $"\"{c.CategoryA}: {c.NameA} [{c.ElementIdA}]\",\"{c.LevelA}\"," +
                             $"\"{c.CategoryB}: {c.NameB} [{c.ElementIdB}]\",\"{c.LevelB}\",{c.Distance}");
            Diagnostics2.Dialogs.ShowInfo(string.Format(Lang.Get("DC_Exported"), dlg.FileName), Title);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click on the bar toggles maximize through the same handler as the button.
            if (e.ClickCount == 2) MaximizeButton_Click(sender, e);
            else
            {
                // DragMove throws when the left button is no longer pressed; the exception is
                // logged instead of reaching the window.
                try { DragMove(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "DeteccionChoquesWindow.TitleBar_MouseLeftButtonDown", ex); }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void MinimizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState.Minimized;

        private void MaximizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}
