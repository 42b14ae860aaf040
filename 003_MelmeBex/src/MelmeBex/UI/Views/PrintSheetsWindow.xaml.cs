/*
 * Fills an order selector with "by number" plus every non-template sheet-list schedule, then loads
 * the project's non-placeholder sheets as checkable rows in the chosen order. Saved options are
 * applied at construction. Changing the order rebuilds the rows but carries the ticks over by
 * sheet number. The search box only narrows what is shown, and All/None act on the shown rows.
 * Export takes every ticked row, resolves it back to a sheet and runs SheetExporter.Export; the
 * options are saved only when no error text comes back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelmeBex.Commands.Utilidades;
using MelmeBex.Localization;
using ContractDocuments;
using Addin.BrickPlacement;
using Autodesk.Revit.DB;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Exporta láminas a PDF: orden (por número o por lista de planos), selección y
    /// opciones (PDF combinado, color, ajuste y elementos ocultos).
    /// </summary>
    public partial class PrintSheetsWindow : Window
    {
        /// <summary>Entrada del selector de orden.</summary>
        public sealed class OrderItem
        {
            public string Name { get; set; } = "";
            /// <summary>Lista de planos; null = orden por número.</summary>
            public ViewSchedule? Schedule { get; set; }
            /// <summary>
            /// The combo box shows the localized label through ToString.
            /// </summary>
            public override string ToString() => Name;
        }

        /// <summary>Fila de lámina con casilla.</summary>
        public sealed class SheetItem : INotifyPropertyChanged
        {
            public string Name { get; set; } = "";
            public string Number { get; set; } = "";
            public ElementId Id { get; set; } = ElementId.InvalidElementId;
            /// <summary>
            /// Every row starts ticked, so a freshly loaded list exports all sheets unless the user
            /// clears some.
            /// </summary>
            private bool _checked = true;
            /// <summary>
            /// Raising PropertyChanged lets bound checkboxes follow changes made in code by
            /// All/None or by an order change; assigning the same value raises nothing.
            /// </summary>
            public bool IsChecked { get => _checked; set { if (_checked == value) return; _checked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); } }
            public event PropertyChangedEventHandler? PropertyChanged;
        }

        private readonly Document _doc;
        private readonly List<OrderItem> _orders = new List<OrderItem>();
        private List<SheetItem> _sheets = new List<SheetItem>();

        public PrintSheetsWindow(Autodesk.Revit.UI.UIApplication uiApp, Document doc)
        {
            InitializeComponent();
            _doc = doc;
            // The model's folder or the desktop is only the starting value; a saved folder applied
            // just below can replace it.
            TxtFolder.Text = DefaultFolder(doc);
            TxtName.Text = SheetExporter.SanitizeFileName(string.IsNullOrWhiteSpace(doc.Title) ? Lang.Get("Util_PRN_DefaultName") : doc.Title);
            AplicarAjustes(ExportSettings.Load());
            // LoadOrders must run before LoadSheets, because OrderedSheets reads CmbOrder's
            // selected item to decide the sort.
            LoadOrders();
            LoadSheets();
        }

        /// <summary>Aplica las opciones persistentes.</summary>
        private void AplicarAjustes(ExportSettings s)
        {
            // A saved folder is used only if it still exists; otherwise the default from
            // DefaultFolder stays.
            if (!string.IsNullOrWhiteSpace(s.Folder) && System.IO.Directory.Exists(s.Folder)) TxtFolder.Text = s.Folder;
            ChkCombine.IsChecked = s.Combine;
            ChkColor.IsChecked = s.ColorOutput;
            ChkFit.IsChecked = s.FitToPage;
            ChkCrop.IsChecked = s.HideCropBoundaries;
            ChkScope.IsChecked = s.HideScopeBoxes;
            ChkRefPlanes.IsChecked = s.HideReferencePlanes;
            ChkTags.IsChecked = s.HideUnreferencedTags;
        }

        private static string DefaultFolder(Document doc)
        {
            try
            {
                if (!string.IsNullOrEmpty(doc.PathName))
                {
                    var dir = System.IO.Path.GetDirectoryName(doc.PathName);
                    // When PathName is empty, its directory is missing, or reading it throws, the
                    // desktop is returned instead.
                    if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir)) return dir;
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "PrintSheetsWindow.DefaultFolder", ex); }
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        private void LoadOrders()
        {
            using var busy = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            // This entry has a null Schedule, so selecting it means sort by sheet number; it sits
            // at index 0 and is the initial choice.
            _orders.Add(new OrderItem { Name = Lang.Get("Util_PRN_OrderByNumber"), Schedule = null });
            try
            {
                // Only schedules whose definition category is Sheets count, sorted by name
                // ignoring case.
                var scheds = new FilteredElementCollector(_doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                    .Where(v => v != null && !v.IsTemplate && IsSheetList(v))
                    .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase);
                foreach (var v in scheds) _orders.Add(new OrderItem { Name = string.Format(Lang.Get("Util_PRN_OrderBySchedule"), v.Name), Schedule = v });
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "PrintSheetsWindow.LoadOrders", "[PrintSheets] " + ex.Message, ex); }
            CmbOrder.ItemsSource = _orders;
            CmbOrder.SelectedIndex = 0;
        }

        private static bool IsSheetList(ViewSchedule v)
        {
            // Any exception while reading the definition makes the schedule count as not a sheet
            // list.
            try { return v.Definition != null && v.Definition.CategoryId == new ElementId(BuiltInCategory.OST_Sheets); }
            catch { return false; }
        }

        private void LoadSheets()
        {
            using var busy = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            var sheets = new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => s != null && !s.IsTemplate && !s.IsPlaceholder).ToList();
            var ordered = OrderedSheets(sheets);
            // A row for number "A101" named "Plan" shows "A101 — Plan"; rows are new objects on
            // every load, so earlier ticks are lost unless restored by the caller.
            _sheets = ordered.Select(s => new SheetItem { Name = s.SheetNumber + " — " + s.Name, Number = s.SheetNumber, Id = s.Id }).ToList();
            LstSheets.ItemsSource = _sheets;
        }

        /// <summary>Orden por número o, si se eligió, por lista de planos.</summary>
        private List<ViewSheet> OrderedSheets(IList<ViewSheet> sheets)
        {
            var o = CmbOrder.SelectedItem as OrderItem;
            // With a sheet-list entry selected, ordering is left entirely to
            // SheetExporter.OrderBySchedule.
            if (o?.Schedule != null) return SheetExporter.OrderBySchedule(o.Schedule, sheets);
            // The comparison is by characters, not numeric, so "A10" comes before "A2" because '1'
            // sorts before '2'.
            return sheets.OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private void CmbOrder_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            using var busy = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            // Setting SelectedIndex in LoadOrders fires this handler during construction, before
            // the window loads and while no rows exist yet; this guard skips that call.
            if (!IsLoaded && _sheets.Count == 0) return;
            // Ticks are remembered by sheet number because LoadSheets replaces every row. If
            // nothing was ticked, the set is empty and the new rows keep their default tick.
            var keep = new HashSet<string>(_sheets.Where(s => s.IsChecked).Select(s => s.Number), StringComparer.OrdinalIgnoreCase);
            LoadSheets();
            if (keep.Count > 0)
            {
                foreach (var s in _sheets) s.IsChecked = keep.Contains(s.Number);
            }
            // LoadSheets resets ItemsSource to the full list, so the current search is applied
            // again; the event arguments are not read by the handler.
            TxtSearch_TextChanged(sender, null!);
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            var q = TxtSearch.Text?.Trim() ?? "";
            // Matching uses the display name, which contains the number, so typing "A10" finds
            // "A101 — Plan". The filtered list holds the same row objects, so ticking there
            // changes _sheets.
            LstSheets.ItemsSource = string.IsNullOrEmpty(q) ? _sheets : _sheets.Where(s => s.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        private IEnumerable<SheetItem> Visible() => LstSheets.ItemsSource as IEnumerable<SheetItem> ?? _sheets;

        private void BtnAll_Click(object sender, RoutedEventArgs e) { foreach (var s in Visible()) s.IsChecked = true; }
        private void BtnNone_Click(object sender, RoutedEventArgs e) { foreach (var s in Visible()) s.IsChecked = false; }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (System.IO.Directory.Exists(TxtFolder.Text)) dlg.SelectedPath = TxtFolder.Text;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) TxtFolder.Text = dlg.SelectedPath;
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // All ticked rows are taken from _sheets in the current order, including rows hidden
            // by the search filter.
            var checked_ = _sheets.Where(s => s.IsChecked).ToList();
            if (checked_.Count == 0) { Diagnostics2.Dialogs.Info(Lang.Get("Util_REV_PickSheets"), Title); return; }
            var folder = TxtFolder.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder)) { Diagnostics2.Dialogs.Info(Lang.Get("Util_PRN_BadFolder"), Title); return; }
            // Ids that no longer resolve to a sheet are dropped without notice.
            var sheets = checked_.Select(item => _doc.GetElement(item.Id) as ViewSheet).Where(s => s != null).Select(s => s!).ToList();
            var opt = new SheetExportSettings
            {
                Folder = folder,
                BaseName = string.IsNullOrWhiteSpace(TxtName.Text) ? Lang.Get("Util_PRN_DefaultName") : TxtName.Text.Trim(),
                Combine = ChkCombine.IsChecked == true,
                ColorOutput = ChkColor.IsChecked == true,
                FitToPage = ChkFit.IsChecked == true,
                HideCropBoundaries = ChkCrop.IsChecked == true,
                HideScopeBoxes = ChkScope.IsChecked == true,
                HideReferencePlanes = ChkRefPlanes.IsChecked == true,
                HideUnreferencedTags = ChkTags.IsChecked == true,
            };
            // The button stays disabled and the busy indicator stays shown during the export; the
            // finally block restores both even if Export throws.
            BtnExport.IsEnabled = false;
            var busy = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            try
            {
                var count = SheetExporter.Export(_doc, sheets, opt, out string? err);
                // A non-empty error text shows the error dialog and skips saving. Otherwise the
                // returned count and the folder are reported.
                if (!string.IsNullOrEmpty(err))
                {
                    Diagnostics2.Dialogs.Error(string.Format(Lang.Get("Util_CL_Error"), err), Title);
                }
                else
                {
                    Diagnostics2.Dialogs.ShowInfo(string.Format(Lang.Get("Util_PRN_Done"), count, folder), Title);
                    // Only the folder and the flags are kept; the file name is rebuilt from the
                    // document title each time the window opens.
                    new ExportSettings { Folder = folder, Combine = opt.Combine, ColorOutput = opt.ColorOutput, FitToPage = opt.FitToPage,
                        HideCropBoundaries = opt.HideCropBoundaries, HideScopeBoxes = opt.HideScopeBoxes, HideReferencePlanes = opt.HideReferencePlanes, HideUnreferencedTags = opt.HideUnreferencedTags }
                        .Save();
                }
            }
            finally { busy.Dispose(); BtnExport.IsEnabled = true; }
        }

        /// <summary>
        /// A failure from DragMove is logged instead of being raised.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { try { DragMove(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "PrintSheetsWindow.TitleBar_MouseLeftButtonDown", ex); } }
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
