/*
 * Edits an in-memory copy of a Revit keynote table. Rows are read from the table at startup,
 * filtered into the list, edited through the key, text and parent fields, and written to the
 * table's file only on save. _rows is the one list every handler reads and changes, and _dirty
 * records unsaved edits to it. Refresh re-sorts _rows and rebuilds both the list and the parent
 * choices, so every change calls it afterwards. Saving backs the file up, writes it, reloads the
 * table in the document, then rereads the rows from the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.UI;
using MelmeBex.Commands.Utilidades;
using MelmeBex.Localization;
using ContractDocuments;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Valores Clave: editor del archivo de notas clave. La tabla categoría→código→texto se
    /// maneja en memoria y se escribe al archivo (después se recarga la tabla).
    /// </summary>
    public partial class KeynotesWindow : Window
    {
        private readonly UIDocument _uiDoc;
        private readonly Autodesk.Revit.DB.Document _doc;
        private readonly Autodesk.Revit.DB.KeynoteTable _table;
        /// <summary>
        /// Null or empty when the table has no file; opening the folder and saving then stop with a
        /// warning.
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// Refresh reassigns this to the result of KeynoteStore.Sort, and a successful save
        /// replaces it with a fresh Read of the table.
        /// </summary>
        private List<KeynoteRow> _rows = new List<KeynoteRow>();
        /// <summary>
        /// Set by apply and delete, cleared only after a successful write and reload; saving
        /// refuses to run while it is false, and counting usage never sets it.
        /// </summary>
        private bool _dirty;

        /// <summary>
        /// Display wrapper the list template binds to; it reads straight through to the KeynoteRow,
        /// so model edits appear once Refresh builds new wrappers.
        /// </summary>
        public sealed class Row
        {
            public KeynoteRow Model { get; set; }
            public string Key => Model.Key;
            public string Text => Model.Text;
            /// <summary>
            /// Categories sit flush left and entries are indented 22 px, with 2 px above and below.
            /// </summary>
            public Thickness Indent => new Thickness(Model.IsCategory ? 0 : 22, 2, 0, 2);
            public FontWeight Weight => Model.IsCategory ? FontWeights.SemiBold : FontWeights.Normal;
            /// <summary>
            /// A negative Usage shows an empty label, so rows that were never counted stay blank
            /// instead of showing a number.
            /// </summary>
            public string UsageLabel => Model.Usage < 0 ? "" : Model.Usage.ToString();
        }

        public KeynotesWindow(UIDocument uiDoc, Autodesk.Revit.DB.KeynoteTable table)
        {
            InitializeComponent();
            _uiDoc = uiDoc;
            _doc = uiDoc.Document;
            _table = table;
            _path = KeynoteStore.FilePath(_doc, table);
            // The header shows the resolved path, or a no-file message when there is none.
            TxtPath.Text = string.IsNullOrEmpty(_path) ? Lang.Get("Util_KN_NoFile") : _path;
            _rows = KeynoteStore.Read(table);
            Refresh();
        }

        private void Refresh()
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // Sorting first keeps both the list and the parent choices ordered after an add.
                _rows = KeynoteStore.Sort(_rows);
                string q = TxtSearch.Text?.Trim() ?? "";
                // The term matches key or text as a case-insensitive substring, so "ven" matches
                // key "VEN-01"; an empty term shows every row.
                var shown = string.IsNullOrEmpty(q)
                    ? _rows
                    : _rows.Where(r => r.Key.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                        || r.Text.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                LstKeynotes.ItemsSource = shown.Select(r => new Row { Model = r }).ToList();
                // The leading empty entry stands for no parent; only category rows are offered as
                // parents.
                var cats = new List<string> { "" };
                cats.AddRange(_rows.Where(r => r.IsCategory).Select(r => r.Key));
                // Replacing ItemsSource drops the selection, so the chosen parent is kept first
                // and restored only if it is still a category.
                string keepParent = CmbParent.SelectedItem as string;
                CmbParent.ItemsSource = cats;
                if (keepParent != null && cats.Contains(keepParent)) CmbParent.SelectedItem = keepParent;
            }
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e) => Refresh();

        private void LstKeynotes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selecting a row only loads its values into the fields; nothing changes until Apply.
            // A null ParentKey selects the empty no-parent entry.
            if (!(LstKeynotes.SelectedItem is Row row)) return;
            TxtKey.Text = row.Model.Key;
            TxtText.Text = row.Model.Text;
            CmbParent.SelectedItem = row.Model.ParentKey ?? "";
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            // The parent choice is left as it is, so several entries can be added under the same
            // category in a row.
            LstKeynotes.SelectedItem = null;
            TxtKey.Text = "";
            TxtText.Text = "";
            TxtKey.Focus();
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                string key = TxtKey.Text?.Trim() ?? "";
                if (string.IsNullOrEmpty(key)) { Diagnostics2.Dialogs.Warning(Lang.Get("Util_KN_NeedKey"), Title); return; }
                string parent = CmbParent.SelectedItem as string ?? "";
                string text = TxtText.Text?.Trim() ?? "";
                // A row may not be its own parent; the check ignores case like the key lookup
                // below.
                if (string.Equals(parent, key, StringComparison.OrdinalIgnoreCase)) { Diagnostics2.Dialogs.Warning(Lang.Get("Util_KN_SelfParent"), Title); return; }
                // Keys match case-insensitively, so applying "a1" when "A1" exists updates that
                // row, keeping its stored casing, instead of adding a duplicate.
                var existing = _rows.FirstOrDefault(r => string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    existing.Text = text;
                    existing.ParentKey = parent;
                    Diagnostics2.Dialogs.ShowInfo(string.Format(Lang.Get("Util_KN_Updated"), key), Title);
                }
                else
                {
                    _rows.Add(new KeynoteRow { Key = key, Text = text, ParentKey = parent });
                    Diagnostics2.Dialogs.ShowInfo(string.Format(Lang.Get("Util_KN_Added"), key), Title);
                }
                _dirty = true;
                Refresh();
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                string key = TxtKey.Text?.Trim() ?? "";
                // Deletion uses the key typed in the field, not the list selection.
                var row = _rows.FirstOrDefault(r => string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase));
                if (row == null) { Diagnostics2.Dialogs.Warning(Lang.Get("Util_KN_NotFound"), Title); return; }
                // Rows whose ParentKey names this key would lose their parent, so deletion is
                // refused while any exist and their number is shown.
                int children = _rows.Count(r => string.Equals(r.ParentKey, key, StringComparison.OrdinalIgnoreCase));
                if (children > 0) { Diagnostics2.Dialogs.Warning(string.Format(Lang.Get("Util_KN_HasChildren"), children), Title); return; }
                _rows.Remove(row);
                _dirty = true;
                TxtKey.Text = ""; TxtText.Text = "";
                Refresh();
                Diagnostics2.Dialogs.ShowInfo(string.Format(Lang.Get("Util_KN_Deleted"), key), Title);
            }
        }

        private void BtnUsage_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    var counts = KeynoteStore.UsageCounts(_doc);
                    // Every listed row is overwritten, with 0 when its key is missing from the
                    // counts; the reported total sums all returned counts, including keys not in
                    // the list.
                    foreach (var r in _rows) r.Usage = counts.TryGetValue(r.Key, out int c) ? c : 0;
                    Refresh();
                    Diagnostics2.Dialogs.ShowInfo(string.Format(Lang.Get("Util_KN_UsageDone"), counts.Values.Sum()), Title);
                }
                catch (Exception ex) { Diagnostics2.Dialogs.Error(string.Format(Lang.Get("Util_CL_Error"), ex.Message), Title); }
            }
        }

        private void BtnAssign_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                string key = TxtKey.Text?.Trim() ?? "";
                if (string.IsNullOrEmpty(key)) { Diagnostics2.Dialogs.Warning(Lang.Get("Util_KN_NeedKey"), Title); return; }
                // Assignment acts on the elements selected in the document at click time, and the
                // key is not checked against _rows, so any typed key is passed on.
                var ids = _uiDoc.Selection.GetElementIds();
                if (ids.Count == 0) { Diagnostics2.Dialogs.Warning(Lang.Get("Util_KN_NoSelection"), Title); return; }
                try
                {
                    // Returns how many elements took the key and reports the rest through skipped;
                    // both go into the message.
                    int ok = KeynoteStore.AssignTo(_doc, ids, key, out int skipped);
                    Diagnostics2.Dialogs.ShowInfo(string.Format(Lang.Get("Util_KN_Assigned"), ok, skipped), Title);
                }
                catch (Exception ex) { Diagnostics2.Dialogs.Error(string.Format(Lang.Get("Util_CL_Error"), ex.Message), Title); }
            }
        }

        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_path)) { Diagnostics2.Dialogs.Warning(Lang.Get("Util_KN_NoFile"), Title); return; }
            try
            {
                // Opens the containing folder in the shell rather than the file; a missing folder
                // gives a warning.
                string dir = System.IO.Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = dir, UseShellExecute = true });
                else Diagnostics2.Dialogs.Warning(Lang.Get("Util_KN_FileMissing"), Title);
            }
            catch (Exception ex) { Diagnostics2.Dialogs.Error(string.Format(Lang.Get("Util_CL_Error"), ex.Message), Title); }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // Checks run in order of no path, missing file and no changes, each stopping
                // before the confirmation is asked.
                if (string.IsNullOrEmpty(_path)) { Diagnostics2.Dialogs.Warning(Lang.Get("Util_KN_NoFile"), Title); return; }
                if (!System.IO.File.Exists(_path)) { Diagnostics2.Dialogs.Warning(Lang.Get("Util_KN_FileMissing"), Title); return; }
                if (!_dirty) { Diagnostics2.Dialogs.Warning(Lang.Get("Util_KN_NoChanges"), Title); return; }
                var confirm = TaskDialog.Show(Lang.Get("Util_KN"),
                    string.Format(Lang.Get("Util_KN_ConfirmWrite"), _path),
                    TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No);
                if (confirm != TaskDialogResult.Yes) return;
                try
                {
                    // A failed backup is only logged and the write goes ahead; the .bak copy
                    // replaces any earlier one.
                    try { System.IO.File.Copy(_path, _path + ".bak", true); }
                    catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "KeynotesWindow.BtnSave_Click", ex); }
                    KeynoteStore.Write(_path, KeynoteStore.Sort(_rows));
                    // On a failed reload the file is already written, but _dirty stays true and
                    // _rows keeps the edits, so saving again retries.
                    if (!KeynoteStore.Reload(_doc, _table, out string err))
                    {
                        Diagnostics2.Dialogs.Error(string.Format(Lang.Get("Util_KN_ReloadFailed"), err), Title);
                        return;
                    }
                    _dirty = false;
                    // Rereading from the reloaded table makes the list show what the table now
                    // holds.
                    _rows = KeynoteStore.Read(_table);
                    Refresh();
                    // The saved count leaves out category rows.
                    int count = _rows.Count(r => !r.IsCategory);
                    Diagnostics2.Dialogs.ShowInfo(string.Format(Lang.Get("Util_KN_Saved"), count), Title);
                }
                catch (System.UnauthorizedAccessException) { Diagnostics2.Dialogs.Error(Lang.Get("Util_KN_ReadOnly"), Title); }
                catch (Exception ex) { Diagnostics2.Dialogs.Error(string.Format(Lang.Get("Util_CL_Error"), ex.Message), Title); }
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "KeynotesWindow.TitleBar_MouseLeftButtonDown", ex); }
        }
        /// <summary>
        /// Closing never prompts, so edits still marked by _dirty are not written.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
