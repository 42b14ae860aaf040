/*
 * Reads a chosen spreadsheet or delimited text file through the shared table reader, previews up
 * to 100 rows, and writes each row's cells into the same-named parameters of the element that the
 * row identifies. Load fills _headers and _csvData and guesses the key column and key type from
 * the headers. Import only reads those fields, so it does nothing until a load has succeeded.
 * FindElement resolves each row by parsing an id, by unique id lookup, or through a Mark index
 * built on first use. All writes share one transaction, and the window then reports matched and
 * unmatched counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace MelmeBex.UI.Views
{
    public partial class ImportarDesdeExcelWindow : Window
    {
        private readonly Document _doc;
        /// <summary>
        /// Data rows only, without the header row; each array is indexed by column position, so
        /// row[c] belongs to the parameter named by _headers[c].
        /// </summary>
        private List<string[]> _csvData = new();
        private string[] _headers = Array.Empty<string>();
        /// <summary>
        /// Stays null until the first Mark lookup builds it, and is then reused for every later
        /// Mark lookup made by this window.
        /// </summary>
        private Dictionary<string, Element>? _porMarca;
        // Aviso del importador (p. ej. conjunto truncado por un limite) que se
        // muestra junto a la tabla.
        private string _aviso = "";

        public ImportarDesdeExcelWindow(UIApplication uiApp)
        {
            InitializeComponent();
            ContractDocuments.ControlStatePersistence.AttachPersistence(this, Array.Empty<string>());
            // _doc is null when no document is open in the application.
            _doc = uiApp.ActiveUIDocument?.Document;
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = Localization.Lang.Get("Filtro_ExcelCsv") + "Texto tabulado (*.tsv;*.txt)|*.tsv;*.txt|Todos|*.*"
            };
            // Cancelling keeps the previous path; the file is read only when Load is pressed.
            if (dlg.ShowDialog() != true) return;
            TxtFilePath.Text = dlg.FileName;
        }

        private void BtnLoad_Click(object sender, RoutedEventArgs e)
        {
            string path = TxtFilePath.Text;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                Diagnostics2.Dialogs.ShowWarning(Localization.Lang.Get("IE_PickFile"), Title);
                return;
            }

            try
            {
                // Excel / CSV via el importador comun.
                var imp = Budgeting.TableReader.Read(path);
                // A file with no headers or no data rows is rejected before any field is changed,
                // so the previously loaded data stays in place.
                if (imp.Cabeceras.Length == 0 || imp.Filas.Count == 0)
                {
                    Diagnostics2.Dialogs.ShowWarning(Localization.Lang.Get("IE_EmptyFile"), Title);
                    return;
                }
                _headers = imp.Cabeceras;
                _csvData.Clear();
                _csvData.AddRange(imp.Filas);
                _aviso = imp.Aviso;

                CmbKeyColumn.Items.Clear();
                foreach (var header in _headers)
                    CmbKeyColumn.Items.Add(new ComboBoxItem { Content = header });

                // DetectKeyColumn returns -1 when no header is recognized; the first column is
                // then preselected and the key type combo keeps its current choice.
                int keyIdx = DetectKeyColumn(_headers, out string? keyType);
                if (CmbKeyColumn.Items.Count > 0)
                    CmbKeyColumn.SelectedIndex = keyIdx >= 0 ? keyIdx : 0;
                if (keyType != null) SelectKeyType(keyType);

                // Columns are rebuilt on each load, and each one binds through the array indexer
                // to its own position, so the binding [2] shows row[2] of every row.
                GridPreview.Columns.Clear();
                for (int c = 0; c < _headers.Length; c++)
                {
                    GridPreview.Columns.Add(new GridViewColumn
                    {
                        Header = _headers[c],
                        DisplayMemberBinding = new System.Windows.Data.Binding($"[{c}]")
                    });
                }

                // Only the first 100 rows are previewed, but Import writes every loaded row.
                LstPreview.ItemsSource = _csvData.Take(100).ToList();

                // Aviso del importador (conjunto truncado, etc.) visible junto a la tabla.
                if (!string.IsNullOrEmpty(_aviso))
                    Diagnostics2.Dialogs.ShowWarning(_aviso, Title);
            }
            catch (Exception ex)
            {
                Diagnostics2.Dialogs.ShowError(string.Format(Localization.Lang.Get("IE_ReadFailed"), ex.Message), Title);
                Diagnostics2.ErrorLogger.Error("ImportarDesdeExcel", "ImportarDesdeExcelWindow.BtnLoad_Click", ex.Message, ex);
            }
        }

        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            // The busy indicator is disposed when the handler returns, including on the early
            // returns below.
            using var busy = ContractDocuments.BusyIndicator.Begin2(Localization.Lang.Get("Busy_Working"), "");
            if (_csvData.Count == 0 || _headers.Length == 0)
            {
                Diagnostics2.Dialogs.ShowWarning(Localization.Lang.Get("IE_LoadFirst"), Title);
                return;
            }

            // The selected index can be used as a column position in the rows because the combo
            // items were added in header order.
            int keyColIdx = CmbKeyColumn.SelectedIndex;
            if (keyColIdx < 0)
            {
                Diagnostics2.Dialogs.ShowWarning(Localization.Lang.Get("IE_PickKey"), Title);
                return;
            }

            // Falls back to ElementId when no key type is selected.
            string keyType = (CmbKeyType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "ElementId";

            // Declining the confirmation returns before the transaction opens, so the model is
            // untouched.
            if (!ContractDocuments.ConfirmDialog.Ask(Localization.Lang.Get("Excel_ConfirmImportTitle"), string.Format(Localization.Lang.Get("Excel_ConfirmImportFmt"), _csvData.Count), true)) return;

            // Every row is written inside this one transaction, which is committed once after the
            // loop.
            using var tx = new Transaction(_doc, "Importar desde CSV");
            tx.Start();
            int updated = 0, notFound = 0;

            foreach (var row in _csvData)
            {
                // Rows too short to hold the key, or with a blank key, are skipped and count as
                // neither updated nor not found.
                if (row.Length <= keyColIdx) continue;
                string keyValue = row[keyColIdx].Trim();
                if (string.IsNullOrWhiteSpace(keyValue)) continue;

                Element? elem = FindElement(keyType, keyValue);
                if (elem == null) { notFound++; continue; }

                // Only positions present in both the row and the headers are used: with 5 headers
                // and a 3-cell row, only columns 0 to 2 are considered.
                for (int c = 0; c < Math.Min(row.Length, _headers.Length); c++)
                {
                    if (c == keyColIdx) continue;
                    // Each header is taken as a parameter name; headers that match no parameter,
                    // or match a read-only one, are skipped without notice.
                    string paramName = _headers[c].Trim();
                    string value = row[c];

                    Parameter? param = elem.LookupParameter(paramName);
                    if (param == null || param.IsReadOnly) continue;

                    try
                    {
                        switch (param.StorageType)
                        {
                            case StorageType.String:
                                param.Set(value);
                                break;
                            case StorageType.Integer:
                                // Integer cells that do not parse leave the parameter unchanged.
                                if (int.TryParse(value, out int intVal)) param.Set(intVal);
                                break;
                            case StorageType.Double:
                                // SetValueString resuelve la magnitud correcta del
                                // dato/tipo; si no la acepta se usa el valor numerico.
                                if (!param.SetValueString(value) && double.TryParse(value, out double dbl))
                                    param.Set(dbl);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed parameter write is logged, and the remaining columns and rows
                        // still go ahead.
                        Diagnostics2.ErrorLogger.LogException("Views", "ImportarDesdeExcelWindow.BtnImport_Click", ex);
                    }
                }
                // A row counts as updated once its element is found, however many of its
                // parameters were actually written.
                updated++;
            }

            tx.Commit();
            // The IE_Done message receives the updated count first and the not-found count second.
            Diagnostics2.Dialogs.ShowSuccess(string.Format(Localization.Lang.Get("IE_Done"), updated, notFound), Title);
        }

        /// <summary>
        /// Identifica la columna llave y su tipo a partir de los encabezados del CSV.
        /// Reconoce "ElementId" / "Element Id", "UniqueId" / "Unique Id", "Mark" / "Marca"
        /// e "Id" como ElementId. Devuelve el indice de columna y, en <paramref name="keyType"/>,
        /// el tipo de llave a buscar (ElementId | UniqueId | Mark). Devuelve -1 si no la reconoce.
        /// </summary>
        private static int DetectKeyColumn(string[] headers, out string? keyType)
        {
            (string[] aliases, string type)[] mapping =
            {
                (new[] { "elementid", "element id" }, "ElementId"),
                (new[] { "uniqueid", "unique id" }, "UniqueId"),
                (new[] { "mark", "marca" }, "Mark"),
                (new[] { "id" }, "ElementId")
            };
            // The order of the mapping sets precedence, because each alias group is tried against
            // all headers before the next group. For headers [Mark, Id, Unique Id], the ElementId
            // group finds nothing and the UniqueId group matches index 2, so the method returns 2
            // with UniqueId. A bare Id is used only when none of the other aliases appear.
            foreach (var (aliases, type) in mapping)
            {
                // Headers are trimmed and compared without regard to case.
                for (int i = 0; i < headers.Length; i++)
                    if (aliases.Any(a => string.Equals(headers[i].Trim(), a, StringComparison.OrdinalIgnoreCase)))
                    {
                        keyType = type;
                        return i;
                    }
            }
            keyType = null;
            return -1;
        }

        /// <summary>Selecciona en el combo de tipo de llave el item cuyo contenido coincida con <paramref name="keyType"/>.</summary>
        private void SelectKeyType(string keyType)
        {
            // When no item matches, the current selection is left as it is.
            foreach (var item in CmbKeyType.Items)
            {
                if (item is ComboBoxItem ci &&
                    string.Equals(ci.Content?.ToString(), keyType, StringComparison.OrdinalIgnoreCase))
                {
                    CmbKeyType.SelectedItem = ci;
                    return;
                }
            }
        }

        private Element? FindElement(string keyType, string keyValue)
        {
            switch (keyType)
            {
                case "ElementId":
                    // A non-numeric id returns null, so the row counts as not found; a parsed
                    // value is converted with ElementIdConverter before the lookup.
                    if (long.TryParse(keyValue, out long id))
                        return _doc.GetElement(global::App.BrickEdges.ElementIdConverter.ToElementId(id));
                    return null;
                case "UniqueId":
                    // The trimmed key text is passed directly to the document's unique id lookup.
                    return _doc.GetElement(keyValue);
                case "Mark":
                    break;
                // Any key type text other than the three known ones finds nothing.
                default:
                    return null;
            }

            // Mark: indexa lazily el Mark de los elementos UNA sola vez.
            // Se itera el documento activo y se excluyen los tipos de elemento,
            // los elementos de opciones de diseno no principales y los
            // elementos que no pasan EsElementoReal.
            _porMarca ??= IndexarPorMarca();
            // Mark matching is exact and case-sensitive because the index uses ordinal comparison.
            return _porMarca.TryGetValue(keyValue, out var elem) ? elem : null;
        }

        private Dictionary<string, Element> IndexarPorMarca()
        {
            var dict = new Dictionary<string, Element>(StringComparer.Ordinal);
            foreach (Element e in new FilteredElementCollector(_doc).WhereElementIsNotElementType())
            {
                if (!EsElementoReal(e)) continue;
                // Elements that lack the Mark parameter, or whose Mark is blank, are left out of
                // the index.
                string? mark = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                if (string.IsNullOrWhiteSpace(mark)) continue;
                // When several elements share a Mark, the first one the collector returns is kept,
                // so only that element receives the row's values.
                if (!dict.ContainsKey(mark)) dict[mark] = e;
            }
            return dict;
        }

        /// <summary>
        /// True si el elemento es un elemento real del documento activo: valido,
        /// del diseno principal y no es contenido de una familia editable.
        /// </summary>
        private static bool EsElementoReal(Element e)
        {
            if (e is null || !e.IsValidObject) return false;
            var designOption = e.DesignOption;
            // Elements in a non-primary design option are excluded; elements with no design option
            // pass this check.
            if (designOption is not null && !designOption.IsPrimary) return false;
            // A built-in parameter is read by its numeric value; if it exists and holds a valid
            // element id, the element is excluded.
            var owner = e.get_Parameter((BuiltInParameter)(-1012101));
            if (owner is not null && owner.HasValue && owner.AsElementId() != ElementId.InvalidElementId)
                return false;
            return true;
        }

        // ── Title bar (custom chrome) ────────────────────────────
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click toggles the maximized state, and a single press starts dragging the
            // window, because this custom title bar replaces the system one.
            if (e.ClickCount == 2)
                MaximizeButton_Click(sender, e);
            else
            {
                // DragMove throws if the left button is no longer pressed; the exception is logged
                // rather than shown to the user.
                try { DragMove(); }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "ImportarDesdeExcelWindow.TitleBar_MouseLeftButtonDown", ex); }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}
