/*
 * Reads a keynote table's entries into KeynoteRow lists with each category followed by its notes,
 * writes such lists back as a tab-separated UTF-8 file, and reloads the table in the model. It
 * also counts and sets KEYNOTE_PARAM values on elements and their types. KeynoteStore holds no
 * state, so every call works on the document as it is at that moment. Write only changes the file
 * on disk, so edits reach the model's table only once Reload runs. CmdOverkill2D merges the detail
 * lines of the active view through LineMerger and shows the returned counts in a result window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.BrickEdges;
using ContractDocuments;
using MelmeBex.Localization;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.Utilidades
{
    /// <summary>Lectura, orden, escritura, recarga y uso de la tabla de notas clave.</summary>
    internal static class KeynoteStore
    {
        /// <summary>
        /// Copies every entry into a KeynoteRow and turns null keys, parent keys and texts into
        /// empty strings, so Sort and Write never meet null. Entries that are not KeynoteEntry
        /// objects keep an empty text.
        /// </summary>
        internal static List<KeynoteRow> Read(KeynoteTable table)
        {
            var rows = new List<KeynoteRow>();
            try
            {
                KeyBasedTreeEntries entries = table.GetKeyBasedTreeEntries();
                if (entries == null) return rows;
                foreach (KeyBasedTreeEntry entry in entries)
                {
                    if (entry == null) continue;
                    string text = "";
                    if (entry is KeynoteEntry keynote)
                    {
                        // A failure reading one note's text is logged and leaves that row with
                        // empty text; the row is still kept and the read goes on.
                        try { text = keynote.KeynoteText ?? ""; }
                        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdManageKeynotes.Read", ex); }
                    }
                    rows.Add(new KeynoteRow { Key = entry.Key ?? "", ParentKey = entry.ParentKey ?? "", Text = text });
                }
            }
            catch (Exception ex)
            {
                // If enumeration fails partway, the rows gathered so far are still returned,
                // sorted, so the caller gets a partial table rather than an exception.
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "CmdManageKeynotes.Read", "[Keynotes] read: " + ex.Message, ex);
            }
            return Sort(rows);
        }

        /// <summary>Categorías por clave, cada una seguida de sus notas; lo que quede sin colocar va al final.</summary>
        internal static List<KeynoteRow> Sort(List<KeynoteRow> rows)
        {
            // Notes are grouped by parent key, ignoring case, and each group is ordered by key.
            // Example: categories B and A, notes A.2 and A.1 under A, and X.1 under Z give A, A.1,
            // A.2, B, X.1, because X.1 has no matching category and falls to the tail.
            var children = rows.Where(r => !r.IsCategory)
                               .GroupBy(r => r.ParentKey, StringComparer.OrdinalIgnoreCase)
                               .ToDictionary(g => g.Key,
                                             g => g.OrderBy(r => r.Key, StringComparer.OrdinalIgnoreCase).ToList(),
                                             StringComparer.OrdinalIgnoreCase);
            var sorted = new List<KeynoteRow>();
            foreach (KeynoteRow category in rows.Where(r => r.IsCategory).OrderBy(r => r.Key, StringComparer.OrdinalIgnoreCase))
            {
                sorted.Add(category);
                if (children.TryGetValue(category.Key, out List<KeynoteRow> list)) sorted.AddRange(list);
            }
            // The tail takes, in key order, every row whose key is not already in the sorted list,
            // comparing keys without regard to case.
            var placed = new HashSet<string>(sorted.Select(r => r.Key), StringComparer.OrdinalIgnoreCase);
            foreach (KeynoteRow row in rows.OrderBy(r => r.Key, StringComparer.OrdinalIgnoreCase))
                if (!placed.Contains(row.Key)) sorted.Add(row);
            return sorted;
        }

        /// <summary>
        /// Returns the user-visible path of the table's external file, or an empty string when the
        /// table has no external reference, has no absolute path, or the lookup throws.
        /// </summary>
        internal static string FilePath(Document doc, KeynoteTable table)
        {
            try
            {
                ExternalFileReference reference = table.GetExternalFileReference();
                if (reference == null) return "";
                ModelPath path = reference.GetAbsolutePath();
                if (path == null) return "";
                return ModelPathUtils.ConvertModelPathToUserVisiblePath(path) ?? "";
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("MelmeBex", "CmdManageKeynotes.FilePath", "[Keynotes] path: " + ex.Message, ex);
                return "";
            }
        }

        /// <summary>Escribe el archivo de notas clave (tabulado, UTF-8 sin BOM).</summary>
        internal static void Write(string path, IEnumerable<KeynoteRow> rows)
        {
            var sb = new StringBuilder();
            foreach (KeynoteRow row in rows)
            {
                // Rows with a blank key are skipped, so an empty row never reaches the file.
                if (string.IsNullOrWhiteSpace(row.Key)) continue;
                string key = Clean(row.Key);
                string text = Clean(row.Text);
                // Categories are written as key and text; notes add a third tab-separated field
                // with the parent key. Example: key A.1, a text holding a tab between Wall and
                // finish, and parent A give the three fields A.1, Wall finish, A.
                if (row.IsCategory) sb.Append(key).Append('\t').Append(text).AppendLine();
                else sb.Append(key).Append('\t').Append(text).Append('\t').Append(Clean(row.ParentKey)).AppendLine();
            }
            // The whole file is replaced on each call, and an IO failure is not caught here, so it
            // reaches the caller.
            System.IO.File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Tabs and line breaks become spaces so a value can never add a field or a line to the
        /// tab-separated file; null becomes empty.
        /// </summary>
        private static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace("\r", " ").Replace("\n", " ").Trim();

        internal static bool Reload(Document doc, KeynoteTable table, out string error)
        {
            error = "";
            try
            {
                using (var t = new Transaction(doc, "Recargar Notas Clave · Evvilin"))
                {
                    t.Start();
                    var results = new KeyBasedTreeEntriesLoadResults();
                    ExternalResourceLoadStatus status = table.Reload(results);
                    // The transaction is committed even when the load status is a failure; the
                    // status is checked only afterwards.
                    t.Commit();
                    // ResourceAlreadyCurrent counts as success, so reloading an unchanged file
                    // returns true; any other status is returned by name in error.
                    if (status != ExternalResourceLoadStatus.Success && status != ExternalResourceLoadStatus.ResourceAlreadyCurrent)
                    {
                        error = status.ToString();
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from starting the transaction or reloading become a false result with
                // the message in error.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Cuenta cuántos elementos y tipos usan cada nota clave.</summary>
        internal static Dictionary<string, int> UsageCounts(Document doc)
        {
            // Keys are tallied without regard to case, and instances and types are counted in two
            // separate passes. Example: one type plus two of its instances, all carrying A.1, give
            // A.1 a count of 3.
            var tally = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try { CountIn(new FilteredElementCollector(doc).WhereElementIsNotElementType()); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdManageKeynotes.UsageCounts", ex); }
            try { CountIn(new FilteredElementCollector(doc).WhereElementIsElementType()); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Utilidades", "CmdManageKeynotes.UsageCounts", ex); }
            return tally;

            void CountIn(FilteredElementCollector col)
            {
                foreach (Element element in col)
                {
                    Parameter p;
                    // Elements whose parameter cannot be read are skipped instead of ending the
                    // pass.
                    try { p = element.get_Parameter(BuiltInParameter.KEYNOTE_PARAM); }
                    catch { continue; }
                    if (p == null || !p.HasValue) continue;
                    string value;
                    try { value = p.AsString() ?? ""; }
                    catch { continue; }
                    if (string.IsNullOrWhiteSpace(value)) continue;
                    // TryGetValue leaves count at 0 for a new key, so the first hit stores 1.
                    tally.TryGetValue(value, out int count);
                    tally[value] = count + 1;
                }
            }
        }

        /// <summary>Asigna la nota clave a los elementos (o a su tipo si la instancia no la admite).</summary>
        internal static int AssignTo(Document doc, ICollection<ElementId> ids, string key, out int failed)
        {
            failed = 0;
            int done = 0;
            using (var t = new Transaction(doc, "Asignar Nota Clave · Evvilin"))
            {
                t.Start();
                foreach (ElementId id in ids)
                {
                    try
                    {
                        Element element = doc.GetElement(id);
                        if (element == null) { failed++; continue; }
                        Parameter p = element.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
                        // When the instance has no writable keynote parameter, the type's
                        // parameter is used instead, which changes the value for every instance of
                        // that type. Selecting several instances of one type sets the type once
                        // per instance and counts each as done.
                        if (p == null || p.IsReadOnly)
                        {
                            ElementId typeId = element.GetTypeId();
                            if (typeId != ElementId.InvalidElementId) p = doc.GetElement(typeId)?.get_Parameter(BuiltInParameter.KEYNOTE_PARAM);
                        }
                        // Missing elements, elements with no writable parameter on either instance
                        // or type, and a false return from Set all add to failed.
                        if (p == null || p.IsReadOnly) { failed++; continue; }
                        if (p.Set(key)) done++; else failed++;
                    }
                    catch { failed++; }
                }
                // The single transaction is committed even if every element failed; the return
                // value is only the number of successful sets.
                t.Commit();
                return done;
            }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class CmdOverkill2D : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            {
                // The service check runs inside the busy indicator; if the portal does not
                // activate the service, the command cancels without touching the document.
                if (!App.IsServiceActive) { App.ShowServicePortal(); if (!App.IsServiceActive) return Result.Cancelled; }
                try
                {
                    UIApplication uiapp = commandData.Application;
                    UIDocument uidoc = uiapp.ActiveUIDocument; Document doc = uidoc?.Document;
                    if (doc == null) { Diagnostics2.Dialogs.ShowInfo("Evvilin", MelmeBex.Localization.Lang.Get("Common_NoDocument")); return Result.Cancelled; }
                    View view = doc.ActiveView;
                    // The merge runs on whatever view is active, and its counters fill the result
                    // rows below.
                    CleanupResult r = LineMerger.MergeDetailLines(doc, view);
                    var rows = new System.Collections.Generic.List<MelmeBex.UI.Views.UtilResultWindow.Row> {
                        new MelmeBex.UI.Views.UtilResultWindow.Row {
                            Label = MelmeBex.Localization.Lang.Get("Util_OVK_Reviewed"), Value = r.LineasRevisadas.ToString("N0") },
                        new MelmeBex.UI.Views.UtilResultWindow.Row {
                            Label = MelmeBex.Localization.Lang.Get("Util_OVK_Merged"), Value = r.Fusionadas.ToString("N0") },
                        new MelmeBex.UI.Views.UtilResultWindow.Row {
                            Label = MelmeBex.Localization.Lang.Get("Util_OVK_Removed"), Value = r.Eliminadas.ToString("N0") } };
                    // The failed-count row appears only when at least one line could not be
                    // handled.
                    if (r.NoSePudo > 0) rows.Add(new MelmeBex.UI.Views.UtilResultWindow.Row {
                        Label = MelmeBex.Localization.Lang.Get("Util_OVK_Failed"), Value = r.NoSePudo.ToString("N0") });
                    // The headline figure is the number of removed lines, and the summary text is
                    // formatted with the number reviewed.
                    var win = new UtilResultWindow(MelmeBex.Localization.Lang.Get("Util_Overkill"), r.Eliminadas.ToString("N0"),
                        string.Format(MelmeBex.Localization.Lang.Get("Util_OverkillResult"), r.LineasRevisadas), rows);
                    var owner = uiapp.MainWindowHandle;
                    // Parenting the WPF window to the main window handle keeps the dialog in front
                    // of it; with no handle the window opens unowned.
                    if (owner != System.IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(win).Owner = owner;
                    win.ShowDialog();
                    return Result.Succeeded;
                }
                catch (Exception ex) { message = ex.Message; return Result.Failed; }
            }
        }
    }
}
