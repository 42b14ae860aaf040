/*
 * Lists the legend views of a chosen open project and copies the ticked ones into the target
 * project given at construction. Picking a donor in the combo box reloads the legend list. The
 * search box and the All/None buttons work on that list through the LegendItem check flags. Copy
 * runs every ticked legend through CopyOneLegend inside one transaction. CopyOneLegend tries a
 * direct copy first and otherwise rebuilds the legend on a duplicate of a seed legend taken from
 * the target. The counts of copied and failed legends then decide which dialog closes the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using MelmeBex.Localization;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Lee los planos "Leyenda" de un proyecto abierto y los copia al proyecto
    /// activo. Primero se intenta la copia directa del plano; si no deja una
    /// leyenda en el destino, se duplica un plano semilla de leyenda
    /// preexistente del destino, se vacia y se le copian las anotaciones del
    /// plano origen (vista a vista), conservando la escala de la leyenda.
    /// Sin semilla en el destino la leyenda no se puede reconstruir.
    /// </summary>
    public partial class CopyLegendsWindow : Window
    {
        /// <summary>
        /// Target project, fixed for the window's lifetime; every copy, rename and delete happens
        /// here.
        /// </summary>
        private readonly Document _dest;
        /// <summary>
        /// Built once in the constructor and used as the combo box source.
        /// </summary>
        private readonly List<DonorItem> _donors = new List<DonorItem>();
        /// <summary>
        /// Full, unfiltered legend list of the current donor, replaced on every reload; the search
        /// only ever narrows the ItemsSource, never this list.
        /// </summary>
        private List<LegendItem> _legends = new List<LegendItem>();

        public CopyLegendsWindow(Document dest, IList<Document> donors)
        {
            InitializeComponent();
            _dest = dest;

            TxtDest.Text = string.Format(Lang.Get("Util_CL_To"), SafeTitle(dest));
            foreach (Document d in donors)
                _donors.Add(new DonorItem { Name = SafeTitle(d), Doc = d });

            // Setting SelectedIndex raises SelectionChanged, so the first donor's legends load
            // before the window shows; with no donors the list stays empty.
            CmbDonor.ItemsSource = _donors;
            if (_donors.Count > 0)
                CmbDonor.SelectedIndex = 0;
        }

        // ================================================================
        //  Inicializacion
        // ================================================================
        private static string SafeTitle(Document d)
        {
            // Reading Title can throw, so both a blank title and a failed read fall back to a
            // localized label.
            try { return string.IsNullOrWhiteSpace(d.Title) ? Lang.Get("Util_CL_Untitled") : d.Title; }
            catch { return Lang.Get("Util_CL_Doc"); }
        }

        private void CmbDonor_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // LoadLegends opens its own busy scope, so this one nests around it.
            using (ContractDocuments.BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
                LoadLegends();
            }
        }

        private void LoadLegends()
        {
            using (ContractDocuments.BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
                _legends = new List<LegendItem>();
                // Null when nothing is selected, which leaves an empty list.
                Document donor = (CmbDonor.SelectedItem as DonorItem)?.Doc;
                if (donor != null)
                {
                    try
                    {
                        // Only non-template views of type Legend, sorted case-insensitively by
                        // name.
                        List<View> leyendas = new FilteredElementCollector(donor)
                            .OfClass(typeof(View)).Cast<View>()
                            .Where(v => v != null && !v.IsTemplate && v.ViewType == ViewType.Legend)
                            .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                            .ToList();
                        foreach (View v in leyendas)
                            _legends.Add(new LegendItem { Name = v.Name, Id = v.Id });
                    }
                    catch (Exception ex)
                    {
                        // Logged only; the list then holds whatever was gathered before the
                        // failure.
                        Diagnostics2.ErrorLogger.Log("MelmeBex", "CopyLegendsWindow.LoadLegends", "[CopyLegends] " + ex.Message, ex);
                    }
                }

                // The search text is cleared after the source is set; if the text changes,
                // TxtSearch_TextChanged fires and sets the full list again, so any old filter is
                // dropped.
                LstLegends.ItemsSource = _legends;
                TxtSearch.Text = string.Empty;
            }
        }

        private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Whitespace-only input trims to empty and shows the full list; for example "pla"
            // matches "Plano A" regardless of case.
            string q = TxtSearch.Text?.Trim() ?? "";
            LstLegends.ItemsSource = string.IsNullOrEmpty(q)
                ? (IEnumerable<LegendItem>)_legends
                : _legends.Where(l => l.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        /// <summary>
        /// ItemsSource is either _legends or a filtered copy of it, and both are LegendItem
        /// sequences; the fallback covers a null source.
        /// </summary>
        private IEnumerable<LegendItem> Visibles() =>
            LstLegends.ItemsSource as IEnumerable<LegendItem> ?? _legends;

        private void BtnAll_Click(object sender, RoutedEventArgs e)
        {
            // Only items shown by the current filter are ticked; hidden items keep their state.
            foreach (LegendItem l in Visibles()) l.IsChecked = true;
        }

        private void BtnNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (LegendItem l in Visibles()) l.IsChecked = false;
        }

        // ================================================================
        //  Copiar (por leyenda)
        // ================================================================
        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            using (ContractDocuments.BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
                Document donor = (CmbDonor.SelectedItem as DonorItem)?.Doc;
                if (donor == null) { Diagnostics2.Dialogs.ShowWarning(Lang.Get("Util_CL_PickDonor"), Title); return; }

                // Reads the full list, not the filtered view, so items ticked earlier and now
                // hidden by the search are still copied.
                List<LegendItem> marcadas = _legends.Where(l => l.IsChecked).ToList();
                if (marcadas.Count == 0) { Diagnostics2.Dialogs.ShowWarning(Lang.Get("Util_CL_PickLegends"), Title); return; }

                CopyPasteOptions opts = new CopyPasteOptions();
                // When copied elements carry type names that already exist in the target, the
                // target's types are used.
                opts.SetDuplicateTypeNamesHandler(new UseDestinationTypesHandler());

                // Found before the loop, and looked up again after each legend while still null,
                // so a legend copied directly in this run can serve as the seed for later legends.
                View seed = FirstLegend(_dest);
                int copiados = 0, fallidos = 0;
                bool necesitaSemilla = false;

                try
                {
                    // All legends share one transaction; a failure inside one legend is counted
                    // and logged, and the transaction is still committed.
                    using (Transaction t = new Transaction(_dest, Lang.Get("Util_CL_Tx")))
                    {
                        t.Start();
                        foreach (LegendItem li in marcadas)
                        {
                            try
                            {
                                View src = donor.GetElement(li.Id) as View;
                                // The id no longer resolves to a view in the donor, so the legend
                                // counts as failed.
                                if (src == null) { fallidos++; continue; }

                                CopyResult rc = CopyOneLegend(donor, src, seed, opts);
                                if (rc == CopyResult.Ok) copiados++;
                                else if (rc == CopyResult.NeedSeed) { necesitaSemilla = true; fallidos++; }
                                else fallidos++;

                                if (seed == null) seed = FirstLegend(_dest);
                            }
                            catch (Exception ex)
                            {
                                fallidos++;
                                Diagnostics2.ErrorLogger.Log("MelmeBex", "CopyLegendsWindow.BtnCopy_Click", "[CopyLegends] " + ex.Message, ex);
                            }
                        }
                        t.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // Reached only if starting or committing the transaction throws; no summary is
                    // shown.
                    Diagnostics2.Dialogs.ShowError(
                        string.Format(Lang.Get("Util_CL_Error"), ex.Message),
                        Title);
                    return;
                }

                // Nothing copied and at least one legend lacked a seed: two notices explain that
                // the target has no legend to rebuild on, and the summary is skipped.
                if (copiados == 0 && necesitaSemilla)
                {
                    Diagnostics2.Dialogs.ShowPretty(Lang.Get("Util_CopyLegends"), Lang.Get("Util_CL_NoSeed"), (Diagnostics2.Dialogs.MessageIcon?)null);
                    Diagnostics2.Dialogs.ShowWarning(Lang.Get("Util_CL_NoLegendsDest"), Title);
                    return;
                }

                // Any failure, including NeedSeed with some successes, gives the partial message
                // with both counts.
                if (fallidos > 0)
                    Diagnostics2.Dialogs.ShowWarning(string.Format(Lang.Get("Util_CL_DonePartial"), copiados, fallidos), Title);
                else
                    Diagnostics2.Dialogs.Show(string.Format(Lang.Get("Util_CL_Done"), copiados), Title, (double?)null);
            }
        }

        /// <summary>
        /// NeedSeed means the direct copy left no legend and the target had no seed to rebuild on.
        /// </summary>
        private enum CopyResult { Ok, Failed, NeedSeed }

        /// <summary>
        /// Estrategia por leyenda:
        ///   1) Copia directa del plano con sus graficos (CopyElements).
        ///   2) Si no queda una leyenda en el destino: duplica el plano semilla
        ///      del destino, le da nombre y escala del origen, lo vacia y le
        ///      copia las anotaciones del plano origen (vista a vista).
        ///   3) Si la copia en lote falla, se copia elemento a elemento.
        /// </summary>
        private CopyResult CopyOneLegend(Document donor, View src, View seed, CopyPasteOptions opts)
        {
            // Copia directa del plano con sus graficos.
            try
            {
                // Copies the whole view element between documents; the result is the first legend
                // view among the returned ids.
                ICollection<ElementId> sin = ElementTransformUtils.CopyElements(
                    donor, new List<ElementId> { src.Id }, _dest, Transform.Identity, opts);
                View v = sin?
                    .Select(id => _dest.GetElement(id))
                    .OfType<View>()
                    .FirstOrDefault(vv => vv.ViewType == ViewType.Legend);
                if (v != null)
                {
                    // The copy's own id is excluded, so its current name does not block reuse of
                    // the donor name.
                    try { v.Name = UniqueViewName(_dest, src.Name, v.Id); }
                    catch (Exception evn) { Diagnostics2.ErrorLogger.LogException("Views", "CopyLegendsWindow.CopyOneLegend", evn); }
                    return CopyResult.Ok;
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.Log("MelmeBex", "CopyLegendsWindow.CopyOneLegend", "[CopyLegends] copia directa: " + ex.Message, ex); }

            // Sin semilla preexistente no hay plano de leyenda que duplicar.
            if (seed == null) return CopyResult.NeedSeed;

            // Reconstruccion sobre el semilla.
            try
            {
                // The duplicate becomes the new legend; a duplicate that does not resolve to a
                // view counts as failed.
                ElementId dupId = seed.Duplicate(ViewDuplicateOption.Duplicate);
                Element dupE = _dest.GetElement(dupId);
                View dup = dupE as View;
                if (dup == null) return CopyResult.Failed;

                try { dup.Name = UniqueViewName(_dest, src.Name, dup.Id); }
                catch (Exception evn) { Diagnostics2.ErrorLogger.LogException("Views", "CopyLegendsWindow.CopyOneLegend", evn); }

                // A failed scale change is only logged, and the rebuild goes on at the seed's
                // scale.
                try { dup.Scale = src.Scale; }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "CopyLegendsWindow.CopyOneLegend", ex); }

                // El duplicado puede conservar elementos del semilla: se eliminan.
                try
                {
                    // Every non-type element the duplicate view holds except the view itself is
                    // removed, leaving it empty for the donor annotations.
                    List<ElementId> ajenos = new FilteredElementCollector(_dest, dup.Id)
                        .WhereElementIsNotElementType().ToElementIds()
                        .Where(id => id != dup.Id).ToList();
                    if (ajenos.Count > 0) _dest.Delete(ajenos);
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.Log("MelmeBex", "CopyLegendsWindow.CopyOneLegend", "[CopyLegends] limpiar: " + ex.Message, ex); }

                // Anotaciones del plano origen.
                List<ElementId> anot = new FilteredElementCollector(donor, src.Id)
                    .WhereElementIsNotElementType().ToElementIds()
                    .Where(id => id != src.Id).ToList();
                // A donor legend with no annotations still counts as copied, as an empty renamed
                // view.
                if (anot.Count == 0) return CopyResult.Ok;

                // Copia vista a vista; si el lote falla, se reintenta de uno en uno.
                try
                {
                    // View-to-view copy with the identity transform keeps each annotation at its
                    // donor position.
                    ElementTransformUtils.CopyElements(src, anot, dup, Transform.Identity, opts);
                }
                catch
                {
                    // One list is reused and its only slot is overwritten, so each element is
                    // copied by itself and failed ones are skipped after logging.
                    List<ElementId> uno = new List<ElementId> { ElementId.InvalidElementId };
                    bool algunaCopia = false;
                    foreach (ElementId id in anot)
                    {
                        uno[0] = id;
                        try { ElementTransformUtils.CopyElements(src, uno, dup, Transform.Identity, opts); algunaCopia = true; }
                        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "CopyLegendsWindow.CopyOneLegend", ex); }
                    }
                    if (!algunaCopia) return CopyResult.Failed;
                }
                // Returns Ok even when some single copies failed.
                return CopyResult.Ok;
            }
            catch (Exception ex)
            {
                // Covers a failed duplicate or collector; the legend counts as failed.
                Diagnostics2.ErrorLogger.Log("MelmeBex", "CopyLegendsWindow.CopyOneLegend", "[CopyLegends] respaldo: " + ex.Message, ex);
                return CopyResult.Failed;
            }
        }

        /// <summary>
        /// The first matching legend in collector order, with no sorting; null when the project has
        /// none.
        /// </summary>
        private static View FirstLegend(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(v => v != null && !v.IsTemplate && v.ViewType == ViewType.Legend);

        /// <summary>
        /// Free name for a view, ignoring the view whose id is propia so it does not clash with
        /// itself.
        /// </summary>
        private static string UniqueViewName(Document doc, string baseName, ElementId propia)
        {
            // A blank base name is replaced by a localized default.
            if (string.IsNullOrWhiteSpace(baseName)) baseName = Lang.Get("Util_CL_DefaultName");
            // Names are compared case-insensitively, so "muros" blocks "Muros".
            HashSet<string> usados = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => v.Id != propia).Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);
            if (!usados.Contains(baseName)) return baseName;
            // Numbered candidates from 2 up to 4999; for example, with "Muros" and "Muros (2)"
            // taken, the result is "Muros (3)".
            for (int i = 2; i < 5000; i++)
            {
                string cand = baseName + " (" + i + ")";
                if (!usados.Contains(cand)) return cand;
            }
            // A GUID suffix ends the search once all numbered candidates are taken.
            return baseName + " " + Guid.NewGuid().ToString("N");
        }

        // ================================================================
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no system frame, so this bar drags it; DragMove throws unless the
            // left button is down, and that case is only logged.
            try { DragMove(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "CopyLegendsWindow.TitleBar_MouseLeftButtonDown", ex); }
        }
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        // ================================================================
        //  Modelos auxiliares
        // ================================================================
        public sealed class DonorItem { public string Name { get; set; } = ""; public Document Doc { get; set; } = null; public override string ToString() => Name; }
        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged, so checkboxes
        /// bound two-way redraw after All/None.
        /// </summary>
        public sealed class LegendItem : System.ComponentModel.INotifyPropertyChanged
        {
            private bool _checked;
            public bool IsChecked
            {
                get => _checked;
                set { _checked = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChecked))); }
            }
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            public string Name { get; set; } = "";
            public ElementId Id { get; set; } = ElementId.InvalidElementId;
        }

        private sealed class UseDestinationTypesHandler : IDuplicateTypeNamesHandler
        {
            /// <summary>
            /// Chosen for every duplicate type name in every copy made with these options.
            /// </summary>
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
                => DuplicateTypeAction.UseDestinationTypes;
        }
    }
}
