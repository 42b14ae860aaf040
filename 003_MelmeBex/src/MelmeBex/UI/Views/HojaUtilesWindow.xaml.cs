/*
 * Lists every ViewSheet of the document captured at construction, keeps the rows in _allSheets
 * sorted by NaturalCompare, and shows a subset that ApplyFilter matches on the typed text. Open,
 * renumber, duplicate and delete all act on the current list selection. The three editing actions
 * each wrap their changes in one Transaction, log and skip per-sheet failures instead of aborting,
 * and then call LoadSheets so that _allSheets and the list match the document again. The renumber
 * clash check and the free copy numbers are both taken from _allSheets, so that snapshot has to be
 * reloaded after every edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.UI;
using ContractDocuments;
using Diagnostics2;

namespace MelmeBex.UI.Views
{
    public partial class HojaUtilesWindow : Window
    {
        /// <summary>
        /// Kept so BtnOpen_Click can change the active view, while _doc is fixed at construction
        /// and every action works on that one document.
        /// </summary>
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        /// <summary>
        /// Sorted snapshot of all sheets. Only LoadSheets replaces it and ApplyFilter only reads
        /// it; Number holds the value from the last load, which the clash check and the renumber
        /// restore rely on.
        /// </summary>
        private List<SheetItem> _allSheets = new List<SheetItem>();

        public HojaUtilesWindow(UIApplication uiApp)
        {
            // Must run before LoadSheets, which goes through ApplyFilter and touches TxtFilter,
            // LstSheets and TxtTotal.
            InitializeComponent();
            _uiApp = uiApp;
            _doc = uiApp.ActiveUIDocument?.Document;
            LoadSheets();
        }

        //  CARGA 

        private void LoadSheets()
        {
            using (BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
                var sheets = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .ToList();

                // Each sheet becomes a display row: ViewCount is the count of placed views as
                // text, and Revision falls back to an empty string when the parameter is missing
                // or holds no value. Sorting uses NaturalCompare, so "A-2" lands before "A-10".
                _allSheets = sheets
                    .Select(s => new SheetItem
                    {
                        Id = s.Id,
                        Number = s.SheetNumber,
                        Name = s.Name,
                        ViewCount = s.GetAllPlacedViews().Count.ToString(),
                        Revision = s.get_Parameter(
                            BuiltInParameter.SHEET_CURRENT_REVISION)?.AsString() ?? ""
                    })
                    .OrderBy(s => s.Number, Comparer<string>.Create(NaturalCompare))
                    .ToList();

                // Runs at the end so a reload keeps the filter text already typed and recounts the
                // total.
                ApplyFilter();
            }
        }

        private void ApplyFilter()
        {
            string txt = TxtFilter.Text?.Trim() ?? "";
            // Empty or blank text shows the whole snapshot. Otherwise the match is a
            // case-insensitive substring test on name or number, so "10" matches both "A-101" and
            // "a-010".
            var filtered = string.IsNullOrEmpty(txt)
                ? _allSheets
                : _allSheets.Where(s =>
                    s.Name.IndexOf(txt, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    s.Number.IndexOf(txt, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            LstSheets.ItemsSource = filtered;
            // The total counts only the visible rows, not every sheet.
            TxtTotal.Text = string.Format(MelmeBex.Localization.Lang.Get("HU_TotalFmt"), filtered.Count);
        }

        //  EVENTOS 

        private void TxtFilter_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
            => ApplyFilter();

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => LoadSheets();

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
            => LstSheets.SelectAll();

        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            // In extended selection SelectedItem is only the first selected row, so with several
            // rows selected just that sheet is opened.
            if (!(LstSheets.SelectedItem is SheetItem item))
            {
                Dialogs.Show(MelmeBex.Localization.Lang.Get("HojaUtiles_SinHojas"), Title);
                return;
            }
            try
            {
                // The element is fetched again by Id because the row may be stale. If the element
                // is no longer a sheet, or there is no active UI document, nothing happens.
                if (_doc.GetElement(item.Id) is ViewSheet sheet && _uiApp.ActiveUIDocument != null)
                {
                    _uiApp.ActiveUIDocument.ActiveView = sheet;
                }
            }
            catch (Exception ex)
            {
                Dialogs.ShowError(string.Format(MelmeBex.Localization.Lang.Get("Util_CL_Error"), ex.Message), Title);
            }
        }

        private void BtnRenumber_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
            // Sorting the selection naturally makes the new numbers follow the sheets' current
            // order rather than the order in which they were clicked.
            var selectedItems = LstSheets.SelectedItems.Cast<SheetItem>()
                .OrderBy(s => s.Number, Comparer<string>.Create(NaturalCompare)).ToList();
            if (selectedItems.Count == 0)
            {
                Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("HojaUtiles_SinHojasRenumerar"), Title);
                return;
            }

            // The prompt starts with the first sheet's current number, so accepting it unchanged
            // renumbers the batch onward from that number.
            var dlg = new SolicitarTextoWindow(MelmeBex.Localization.Lang.Get("HU_RenumberTitle"),
                MelmeBex.Localization.Lang.Get("HU_RenumberPrompt"), selectedItems.First().Number) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            // Example: answer "A-101" with three sheets gives prefix "A-", start 101 and pad 3,
            // which produces.
            var (prefix, startNum, pad) = ParseSheetNumber(dlg.Respuesta);
            if (startNum < 0)
            {
                Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("HojaUtiles_NumeroInvalido"), Title);
                return;
            }

            // The width keeps leading zeros: "V08" gives D2, so the numbers are V08, V09, V10.
            // Past the width the digits just grow, so V99 is followed by V100. Math.Max keeps the
            // format at D1 or wider.
            string fmt = "D" + Math.Max(1, pad);
            var nuevos = selectedItems.Select((_, i) => prefix + (startNum + i).ToString(fmt)).ToList();

            // Los que se renumeran no cuentan como ocupados.
            var ids = new HashSet<ElementId>(selectedItems.Select(s => s.Id));
            // Numbers are compared case-insensitively, so "a-102" on an unselected sheet blocks a
            // new "A-102". Only the first clash found is reported, and nothing is written.
            var ocupados = new HashSet<string>(
                _allSheets.Where(s => !ids.Contains(s.Id)).Select(s => s.Number),
                StringComparer.OrdinalIgnoreCase);

            var colision = nuevos.FirstOrDefault(n => ocupados.Contains(n));
            if (colision != null)
            {
                Dialogs.Show(string.Format(MelmeBex.Localization.Lang.Get("HU_RenumberConflict"), colision), Title);
                return;
            }

            // Counts only the sheets whose final number was accepted; the message reports this
            // count next to the first target number.
            int cambiadas = 0;
            try
            {
                using (var tx = new Transaction(_doc, MelmeBex.Localization.Lang.Get("HU_TxRenumber")))
                {
                    tx.Start();
                    // Paso 1: número provisional único por hoja, para no chocar con los
                    // nuevos destinos mientras van cambiando (p.ej. 01,02 → 03,04).
                    for (int i = 0; i < selectedItems.Count; i++)
                    {
                        // Pairing the index with a fresh Guid makes the temporary numbers of one
                        // batch differ from one another.
                        if (_doc.GetElement(selectedItems[i].Id) is ViewSheet s)
                            s.SheetNumber = $"_TELVIVIO_{i}_{Guid.NewGuid():N}";
                    }
                    // Paso 2: asigna los definitivos. Si Revit rechaza alguno, se intenta
                    // devolverle su número original y se sigue con el resto.
                    for (int i = 0; i < selectedItems.Count; i++)
                    {
                        if (!(_doc.GetElement(selectedItems[i].Id) is ViewSheet s)) continue;
                        try
                        {
                            s.SheetNumber = nuevos[i];
                            cambiadas++;
                        }
                        catch (Exception exNum)
                        {
                            // The restore uses the number from the last load, not one read from
                            // the element.
                            try { s.SheetNumber = selectedItems[i].Number; }
                            catch (Exception exRestore) { ErrorLogger.LogException("Views", "HojaUtilesWindow.BtnRenumber_Click", exRestore); }
                            ErrorLogger.LogException("MelmeBex", "HojaUtilesWindow.BtnRenumber_Click",
                                "[HojaUtiles] No se pudo renumerar: " + exNum.Message, exNum);
                        }
                    }
                    // Commits even when some sheets failed, so the successful renumbers are kept.
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                // Reached when something fails outside the per-sheet handling. Disposing a started
                // Transaction that was not committed rolls it back, so nothing from this batch
                // stays.
                Dialogs.ShowError(string.Format(MelmeBex.Localization.Lang.Get("Util_CL_Error"), ex.Message), Title);
                return;
            }
            // Reloads before the message so the list already shows the new numbers.
            LoadSheets();
            Dialogs.ShowInfo(
                string.Format(MelmeBex.Localization.Lang.Get("HU_Renumbered"), cambiadas, nuevos.First()), Title);
            }
        }

        private void BtnDuplicate_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
            var selected = LstSheets.SelectedItems.Cast<SheetItem>().ToList();
            if (selected.Count == 0)
            {
                Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("HojaUtiles_SinHojas"), Title);
                return;
            }
            // Read once, so every sheet in the batch gets the same choice.
            bool conVistas = ChkWithViews.IsChecked == true;

            // Números de hoja ya usados, para que la copia nunca colisione (SheetNumber
            // debe ser único y asignarlo a ciegas puede fallar o duplicar).
            var usados = new HashSet<string>(_allSheets.Select(s => s.Number), StringComparer.OrdinalIgnoreCase);
            // Counts the copies whose SubTransaction committed.
            int duplicadas = 0;
            try
            {
                using (var tx = new Transaction(_doc, MelmeBex.Localization.Lang.Get("HU_TxDuplicate")))
                {
                    tx.Start();
                    foreach (var item in selected)
                    {
                        if (!(_doc.GetElement(item.Id) is ViewSheet original)) continue;
                        // A SubTransaction per sheet lets a failed copy roll back its own new
                        // sheet while the outer transaction keeps the earlier copies.
                        using (var sub = new SubTransaction(_doc))
                        {
                            sub.Start();
                            try
                            {
                                // Bloque de letreros: el primero que encontremos sirve, sea
                                // el tipo que sea (ANSI/A1/A0...).
                                ElementId titleblockId =
                                    new FilteredElementCollector(_doc, original.Id)
                                        .OfCategory(BuiltInCategory.OST_TitleBlocks)
                                        .WhereElementIsNotElementType()
                                        .FirstOrDefault()?.GetTypeId()
                                    ?? ElementId.InvalidElementId;
                                // When the original carries no title block the collector is empty
                                // and InvalidElementId is passed on.
                                var nueva = ViewSheet.Create(_doc, titleblockId);
                                nueva.Name = original.Name + MelmeBex.Localization.Lang.Get("HU_CopySuffix");
                                // "A-101" becomes "A-101-C", or "A-101-C2", "A-101-C3" and so on
                                // when taken. NumeroLibre adds the chosen number to usados, so two
                                // copies in one batch cannot receive the same number.
                                nueva.SheetNumber = NumeroLibre(original.SheetNumber + "-C", usados);
                                // DuplicarVistas catches its own errors one view at a time, so a
                                // failed view leaves the new sheet without it instead of rolling
                                // the sheet back.
                                if (conVistas) DuplicarVistas(original, nueva);
                                sub.Commit();
                                duplicadas++;
                            }
                            catch (Exception exSub)
                            {
                                // Wrapped separately so a failing rollback is logged and the loop
                                // still goes on to the next sheet.
                                try { sub.RollBack(); }
                                catch (Exception exRb) { ErrorLogger.LogException("Views", "HojaUtilesWindow.BtnDuplicate_Click", exRb); }
                                ErrorLogger.LogException("MelmeBex", "HojaUtilesWindow.BtnDuplicate_Click",
                                    $"[HojaUtiles] No se pudo duplicar la hoja {item.Number}: {exSub.Message}", exSub);
                            }
                        }
                    }
                    // Keeps every copy that succeeded, even if others were rolled back.
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                Dialogs.ShowError(string.Format(MelmeBex.Localization.Lang.Get("Util_CL_Error"), ex.Message), Title);
                return;
            }
            LoadSheets();
            // Reports how many copies were made, not how many sheets were selected.
            Dialogs.ShowInfo(string.Format(MelmeBex.Localization.Lang.Get("HU_Duplicated"), duplicadas), Title);
            }
        }

        /// <summary>
        /// Copia las vistas colocadas y las tablas de planificación de una hoja a otra.
        /// Cada cosa va protegida por separado: un fallo en una vista no aborta el resto.
        /// </summary>
        private void DuplicarVistas(ViewSheet origen, ViewSheet destino)
        {
            // Each viewport is handled on its own, so one failure only loses that view on the new
            // sheet.
            foreach (ElementId vpId in origen.GetAllViewports().ToList())
            {
                try
                {
                    if (!(_doc.GetElement(vpId) is Viewport vp)) continue;
                    if (!(_doc.GetElement(vp.ViewId) is View view)) continue;

                    // Las leyendas pueden colocarse en varias hojas: se reutiliza la misma vista.
                    ElementId nuevaVistaId = view.Id;
                    // A non-legend view can sit on just one sheet, so it is duplicated with its
                    // detailing; a view that cannot be duplicated is skipped and left off the
                    // copy.
                    if (view.ViewType != ViewType.Legend)
                    {
                        if (!view.CanViewBeDuplicated(ViewDuplicateOption.WithDetailing)) continue;
                        nuevaVistaId = view.Duplicate(ViewDuplicateOption.WithDetailing);
                    }
                    // The new viewport is centred where the original was, and its type is switched
                    // only when it differs, so the copy keeps the same viewport type.
                    Viewport nuevaVp = Viewport.Create(_doc, destino.Id, nuevaVistaId, vp.GetBoxCenter());
                    if (nuevaVp.GetTypeId() != vp.GetTypeId())
                        nuevaVp.ChangeTypeId(vp.GetTypeId());
                }
                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "HojaUtilesWindow.DuplicarVistas", $"[HojaUtiles] {ex.Message}", ex); }
            }
            // Planificaciones colocadas en la hoja (las del cajetín de revisiones no se copian).
            var tablas = new FilteredElementCollector(_doc, origen.Id)
                .OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().ToList();
            foreach (var tabla in tablas)
            {
                try
                {
                    // Skipped so the title block's own revision table is not placed a second time.
                    if (tabla.IsTitleblockRevisionSchedule) continue;
                    if (!(_doc.GetElement(tabla.ScheduleId) is ViewSchedule plan)) continue;
                    // When the schedule cannot be duplicated, the original schedule itself is
                    // placed on the new sheet at the same point.
                    ElementId nuevaPlanId = plan.CanViewBeDuplicated(ViewDuplicateOption.Duplicate)
                        ? plan.Duplicate(ViewDuplicateOption.Duplicate) : plan.Id;
                    ScheduleSheetInstance.Create(_doc, destino.Id, nuevaPlanId, tabla.Point);
                }
                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "HojaUtilesWindow.DuplicarTablas", $"[HojaUtiles] {ex.Message}", ex); }
            }
        }

        /// <summary>
        /// Returns the base number if it is free, otherwise the base followed by 2, 3 and so on.
        /// The check is case-insensitive because it uses the comparer of usados. The result is
        /// added to usados, so later calls in the same batch skip it.
        /// </summary>
        private static string NumeroLibre(string basico, HashSet<string> usados)
        {
            string n = basico;
            int sufijo = 2;
            while (usados.Contains(n)) n = $"{basico}{sufijo++}";
            usados.Add(n);
            return n;
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
            var selected = LstSheets.SelectedItems.Cast<SheetItem>().ToList();
            if (selected.Count == 0)
            {
                Dialogs.Show(
                    MelmeBex.Localization.Lang.Get("HojaUtiles_SinHojas"), Title);
                return;
            }

            // No is the default button, so confirming by reflex does not delete anything.
            var confirm = new TaskDialog(MelmeBex.Localization.Lang.Get("Common_Confirm"))
            {
                MainInstruction = string.Format(MelmeBex.Localization.Lang.Get("HU_ConfirmDeleteFmt"), selected.Count),
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };
            if (confirm.Show() != TaskDialogResult.Yes) return;

            // Counts successful Delete calls, one for each selected sheet, not the elements
            // removed along with them.
            int eliminadas = 0;
            try
            {
                using (var tx = new Transaction(_doc, MelmeBex.Localization.Lang.Get("HU_TxDelete")))
                {
                    tx.Start();
                    foreach (var item in selected)
                    {
                        // Por hoja protegida: una que no se pueda borrar se omite en lugar
                        // de abortar todo el lote.
                        try { _doc.Delete(item.Id); eliminadas++; }
                        catch (Exception exS) { ErrorLogger.LogException("MelmeBex", "HojaUtilesWindow.BtnDelete_Click", $"[HojaUtiles] No se pudo eliminar un elemento; se omite: {exS.Message}", exS); }
                    }
                    // Commits the sheets that were deleted, even when some were skipped.
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                Dialogs.ShowError(string.Format(MelmeBex.Localization.Lang.Get("Util_CL_Error"), ex.Message), Title);
                return;
            }

            // Reloads before the message so the deleted rows disappear from the list.
            LoadSheets();
            Dialogs.ShowInfo(
                string.Format(MelmeBex.Localization.Lang.Get("HU_Deleted"), eliminadas), Title);
            }
        }

        /// <summary>
        /// Separa el número de hoja en su prefijo y el número que toca incrementar.
        /// "A-101" → ("A-", 101, 3) · "NP-1.02" → ("NP-1.", 2, 2) · "V02" → ("V", 2, 2)
        /// </summary>
        private static (string prefix, int start, int pad) ParseSheetNumber(string s)
        {
            // Null or blank input becomes "", which has neither prefix nor digits and returns -1,
            // so it is rejected.
            s = (s ?? "").Trim();
            int end = s.Length;
            while (end > 0 && char.IsDigit(s[end - 1])) end--;
            string prefix = s.Substring(0, end);
            string nums = s.Substring(end);
            // No trailing digits but a prefix, as in "A-", starts at 1 with width 1, which gives
            // and so on.
            if (nums.Length == 0) return (prefix, prefix.Length > 0 ? 1 : -1, 1);
            // A run too long for int, such as eleven nines, fails TryParse and gives -1, so the
            // answer is rejected.
            return int.TryParse(nums, out int n) ? (prefix, n, nums.Length) : (prefix, -1, 1);
        }

        /// <summary>Orden natural: "A-2" antes que "A-10", y "A-9" antes que "A-10".
        /// Una comparación ordinal deja "A-10" por delante de "A-9" y rompe la
        /// renumeración secuencial en colecciones pasadas de 9.</summary>
        private static int NaturalCompare(string x, string y)
        {
            // Null is treated as an empty string, so a null sorts before any non-empty number.
            x = x ?? ""; y = y ?? "";
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                // Digit runs are compared by value: leading zeros are trimmed, a longer run is
                // larger, and runs of equal length are compared ordinally. "A-9" against "A-10"
                // compares "9" with "10" and returns a negative number from the lengths.
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int a = i, b = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    string da = x.Substring(a, i - a).TrimStart('0');
                    string db = y.Substring(b, j - b).TrimStart('0');
                    // Runs such as "010" and "10" trim to the same text and compare equal, so the
                    // comparison goes on to the following characters.
                    if (da.Length != db.Length) return da.Length - db.Length;
                    int cn = string.CompareOrdinal(da, db);
                    if (cn != 0) return cn;
                }
                else
                {
                    // Other characters are compared without regard to case through
                    // ToUpperInvariant, so "a-2" and "A-2" tie.
                    int c = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // When one string is a prefix of the other the shorter one sorts first, so "A" comes
            // before "A-1".
            return (x.Length - i) - (y.Length - j);
        }

        // --- Controles de ventana ---
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click toggles maximize. DragMove throws when the left button is no longer
            // down, so that failure is logged and not raised.
            if (e.ClickCount == 2) MaximizeButton_Click(sender, e);
            else {
                try { DragMove(); } catch (Exception exM) { ErrorLogger.LogException("Views", "HojaUtilesWindow.TitleBar_MouseLeftButtonDown", exM); }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        //  CLASE AUXILIAR 

        private class SheetItem
        {
            /// <summary>
            /// Id is used to fetch the element again for every action; the text properties are
            /// display values from the last load.
            /// </summary>
            public ElementId Id { get; set; } = ElementId.InvalidElementId;
            public string Number { get; set; } = "";
            public string Name { get; set; } = "";
            public string ViewCount { get; set; } = "";
            public string Revision { get; set; } = "";
        }
    }
}
