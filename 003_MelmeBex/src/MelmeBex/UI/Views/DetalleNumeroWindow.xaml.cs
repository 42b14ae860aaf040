/*
 * Lists the sheet-printable views of the active document, collects elements of the chosen category
 * in the chosen view, sorts them by column, row or name, and writes prefix plus a running number
 * into a text parameter. Both buttons go through the same path: TryLeerInicio checks the start
 * number, CalcularVistaPrevia sorts via GetSortedElements and fills _previewItems, and
 * BtnNumber_Click then writes exactly those items inside one Revit transaction. _previewItems is
 * the only state shared between preview and write, and it is rebuilt on every click. The
 * constructor must run LoadViews, which also fills the parameter list, before any button can work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using ContractDocuments;

namespace MelmeBex.UI.Views
{
    public partial class DetalleNumeroWindow
    {
        // Ordena y reparte por filas/columnas con esta tolerancia
        private const double Tolerancia = 0.05;

        /// <summary>
        /// Null when no document is open; every collector and transaction below uses it.
        /// </summary>
        private readonly UIApplication _uiApp;
        private readonly Document _doc;
        /// <summary>
        /// Rebuilt by each preview or write; NumberItem.Id lets the write step fetch each element
        /// again.
        /// </summary>
        private List<NumberItem> _previewItems = new();

        public DetalleNumeroWindow(UIApplication uiApp)
        {
            InitializeComponent();
            ControlStatePersistence.AttachPersistence(this, new[] { "CmbView" });
            _uiApp = uiApp;
            _doc   = uiApp.ActiveUIDocument?.Document;
            LoadViews();
        }

        private void LoadViews()
        {
            using var _cursor = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");

            // Templates, views that cannot be printed and schedules are excluded, and names are
            // sorted without regard to case.
            var views = new FilteredElementCollector(_doc).OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate && v.CanBePrinted && !(v is ViewSchedule))
                .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            CmbView.Items.Clear();
            foreach (var v in views)
                CmbView.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = v.Name, Tag = v.Id });

            // Preselecciona la vista activa
            var activeView = _uiApp.ActiveUIDocument?.ActiveView;
            if (activeView != null)
            {
                for (int i = 0; i < CmbView.Items.Count; i++)
                {
                    // Items carry the view's ElementId in Tag, so the match is by id and not by
                    // display name.
                    if ((CmbView.Items[i] is System.Windows.Controls.ComboBoxItem item)
                        && item.Tag is ElementId vid && vid == activeView.Id)
                    {
                        CmbView.SelectedIndex = i;
                        break;
                    }
                }
            }
            // If the active view was filtered out, for example a schedule, the first view in the
            // list is used.
            if (CmbView.SelectedIndex < 0 && CmbView.Items.Count > 0) CmbView.SelectedIndex = 0;

            LoadParameters();
        }

        private void LoadParameters()
        {
            CmbParameter.Items.Clear();
            // Parámetros de instancia de texto fáciles de escribir
            CmbParameter.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = Lang.Get("DN_ParamMark"),
                Tag     = BuiltInParameter.ALL_MODEL_MARK,
                IsSelected = true
            });
            // The order of these two items does not matter, because the chosen BuiltInParameter is
            // read back from Tag.
            CmbParameter.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = Lang.Get("DN_ParamComments"),
                Tag     = BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS
            });
        }

        /// <summary>
        /// Any index other than 1 or 2, including -1 for no selection, falls back to detail
        /// components.
        /// </summary>
        private BuiltInCategory GetSelectedCategory() => CmbCategory.SelectedIndex switch
        {
            1 => BuiltInCategory.OST_GenericAnnotation,
            2 => BuiltInCategory.OST_TextNotes,
            _ => BuiltInCategory.OST_DetailComponents
        };

        /// <summary>
        /// Falls back to the active view and then to InvalidElementId when nothing is selected.
        /// </summary>
        private ElementId GetSelectedViewId()
            => (CmbView.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as ElementId
               ?? _uiApp.ActiveUIDocument?.ActiveView?.Id
               ?? ElementId.InvalidElementId;

        // Punto de inserción del elemento: Location.Point o punto medio de su curva
        private static XYZ PuntoDe(Element e) => e.Location switch
        {
            LocationPoint lp => lp.Point,
            LocationCurve lc => lc.Curve.Evaluate(0.5, true),
            _ => null
        };

        // Celda de orden coherente (según Tolerancia) para reparto por filas o columnas
        private static long Celda(double v) => (long)Math.Round(v / Tolerancia);

        /// <summary>
        /// Ordena los elementos de la categoría en la vista según el criterio elegido.
        /// Orden: 0 columnas de izquierda a derecha (Y desc dentro de la columna) /
        /// 1 filas de arriba a abajo (X asc dentro de la fila) / 2 nombre A→Z.
        /// Los elementos sin posición quedan al final.
        /// </summary>
        private List<Element> GetSortedElements()
        {
            // Category, view and order are read from the combo boxes on every call, so the preview
            // always reflects the current choices.
            var viewId = GetSelectedViewId();
            var cat    = GetSelectedCategory();

            var elements = new FilteredElementCollector(_doc, viewId)
                .OfCategory(cat).WhereElementIsNotElementType().ToElements().ToList();

            int orderIndex = CmbOrder.SelectedIndex;

            if (orderIndex == 2) // Nombre alfabético
                return elements.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();

            // OrderBy on a bool puts false first, so elements with a point come before those
            // without. Elements without a point all get the key 0 and keep their collector order.
            // With Tolerancia 0.05 and order 0, X values 1.01 and 1.02 give cells 20.2→20 and
            // 20.4→20, so both share a column and the higher Y comes first. Exact halves go to the
            // even cell, since Math.Round uses banker's rounding by default: 0.025/0.05 = 0.5 → 0.
            // Order 1 negates Y, so higher rows get lower cells and come first.
            return elements
                .Select(e => (el: e, pt: PuntoDe(e)))
                .OrderBy(t => t.pt == null)
                .ThenBy(t => t.pt == null ? 0L : Celda(orderIndex == 0 ? t.pt.X : -t.pt.Y))
                .ThenBy(t => t.pt == null ? 0d : (orderIndex == 0 ? -t.pt.Y : t.pt.X))
                .Select(t => t.el)
                .ToList();
        }

        private bool TryLeerInicio(out int inicio)
        {
            // A blank, non-numeric or negative entry is rejected with a warning, and the caller
            // then stops.
            if (int.TryParse(TxtStartNum.Text?.Trim(), out inicio) && inicio >= 0)
                return true;
            Diagnostics2.Dialogs.Warn(Lang.Get("DN_BadStart"), Title);
            return false;
        }

        private void CalcularVistaPrevia(string prefix, int startNum)
        {
            // Numbers follow the sorted order with no padding: prefix "D-" and start 1 give D-1,
            // D-2, … D-10.
            _previewItems = GetSortedElements().Select((el, i) => new NumberItem
            {
                Id       = el.Id,
                Number   = $"{prefix}{startNum + i}",
                Name     = el.Name,
                Position = GetPosition(el)
            }).ToList();

            // Setting ItemsSource to null first forces the list to rebuild its rows, because a
            // plain List gives no change notification.
            LstPreview.ItemsSource = null;
            LstPreview.ItemsSource = _previewItems;
        }

        private void BtnPreview_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using var _cursor = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            if (!TryLeerInicio(out int inicio)) return;
            CalcularVistaPrevia(TxtPrefix.Text ?? "", inicio);
        }

        private string GetPosition(Element el)
        {
            var pt = PuntoDe(el);
            // One decimal in model units, for example (12.3, -4.0); "-" marks an element without a
            // point, which sorts last.
            return pt == null ? "-" : $"({pt.X:F1}, {pt.Y:F1})";
        }

        private void BtnNumber_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            using var _cursor = BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            if (!TryLeerInicio(out int inicio)) return;

            // The preview is recomputed here so the write always uses the current prefix, start,
            // view and order and never an older preview.
            CalcularVistaPrevia(TxtPrefix.Text ?? "", inicio);
            if (_previewItems.Count == 0)
            {
                Diagnostics2.Dialogs.Warn(Lang.Get("DetalleNumero_SinElementos"), Title);
                return;
            }

            var paramItem = (CmbParameter.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag;
            // Falls back to Mark if no parameter item is selected.
            BuiltInParameter bip = paramItem is BuiltInParameter bp
                ? bp
                : BuiltInParameter.ALL_MODEL_MARK;

            int applied = 0, skipped = 0;
            try
            {
                // All writes share one transaction; if an exception escapes before Commit,
                // disposing the uncommitted transaction rolls the changes back.
                using var tx = new Transaction(_doc, Lang.Get("DN_Tx"));
                tx.Start();
                foreach (var item in _previewItems)
                {
                    // An element that no longer exists, a missing or read-only parameter, or a Set
                    // that returns false, as for a parameter that does not store text, each count
                    // as skipped without stopping the loop.
                    var el     = _doc.GetElement(item.Id);
                    var param  = el?.get_Parameter(bip);
                    if (param != null && !param.IsReadOnly && param.Set(item.Number))
                        applied++;
                    else
                        skipped++;
                }
                tx.Commit();
            }
            catch (Exception ex)
            {
                Diagnostics2.Dialogs.Error(string.Format(Lang.Get("Util_CL_Error"), ex.Message), Title);
                return;
            }

            // A full success shows the applied count; otherwise the warning shows both the applied
            // and the skipped counts.
            if (skipped == 0)
                Diagnostics2.Dialogs.ShowInfo(string.Format(Lang.Get("DN_Done"), applied), Title);
            else
                Diagnostics2.Dialogs.Warn(string.Format(Lang.Get("DN_DonePartial"), applied, skipped), Title);
        }

        // --- ventana: barra titulo / minimizar / maximizar / cerrar ---
        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double click toggles maximise. DragMove throws in WPF if the left button is no
            // longer down, so the error is logged instead of being raised.
            if (e.ClickCount == 2) MaximizeButton_Click(sender, e);
            else { try { DragMove(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "DetalleNumeroWindow.TitleBar_MouseLeftButtonDown", ex); } }
        }
        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, System.Windows.RoutedEventArgs e) => WindowState = System.Windows.WindowState.Minimized;
        private void MaximizeButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            WindowState = WindowState == System.Windows.WindowState.Maximized
                ? System.Windows.WindowState.Normal
                : System.Windows.WindowState.Maximized;
        }

        /// <summary>
        /// Row model for the preview list; the XAML columns bind to Number, Name and Position by
        /// property name.
        /// </summary>
        private class NumberItem
        {
            public ElementId Id       { get; set; } = ElementId.InvalidElementId;
            public string    Number   { get; set; } = "";
            public string    Name     { get; set; } = "";
            public string    Position { get; set; } = "";
        }
    }
}
