/*
 * Builds a window that lists the parts a captured view state can give and the other views of the
 * same view type, then applies the chosen parts to the checked views. The constructor fills both
 * lists from the snapshot and the document. Search and the All/None buttons act only on the list
 * currently shown. Apply joins the checked parts into one flag set, writes them to every checked
 * view inside a single transaction, applies zoom once that transaction is done, and reports
 * counts. PartItem and ViewItem carry the check state that the checkboxes bind to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Commands.Utilidades;
using MelmeBex.Localization;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Formulario «Pegar Estado Gráfico» — aplica partes de una vista capturadas previamente a varias
    /// vistas del MISMO tipo. Solo se pueden marcar las partes disponibles en la captura.
    /// </summary>
    public partial class PasteStateWindow : Window
    {
        private readonly UIDocument _uiDoc;
        private readonly Document _doc;
        private readonly ViewStateSnapshot _snap;
        private readonly List<PartItem> _parts = new List<PartItem>();
        private readonly List<ViewItem> _views = new List<ViewItem>();

        public PasteStateWindow(UIDocument uiDoc, ViewStateSnapshot snap)
        {
            InitializeComponent();
            _uiDoc = uiDoc; _doc = uiDoc.Document; _snap = snap;
            TxtSource.Text = string.Format(Lang.Get("Util_PS_Source"), snap.SourceName);
            BuildParts(); BuildViews();
        }

        private void BuildParts()
        {
            Add(ViewStateParts.ViewProps, "Util_ST_ViewProps");
            Add(ViewStateParts.Crop, "Util_ST_Crop");
            Add(ViewStateParts.ViewRange, "Util_ST_ViewRange");
            Add(ViewStateParts.SectionBox, "Util_ST_SectionBox");
            Add(ViewStateParts.Categories, "Util_ST_Categories");
            Add(ViewStateParts.Filters, "Util_ST_Filters");
            // Zoom va al final y desmarcado.
            Add(ViewStateParts.Zoom, "Util_ST_Zoom", defaultOn: false);
            LstParts.ItemsSource = _parts;
        }

        private void Add(ViewStateParts p, string key, bool defaultOn = true)
        {
            // A part is available only if its bit is set in the snapshot's Available mask. For
            // example, with Available = Crop | Filters, Zoom is unavailable, so its checkbox
            // starts unchecked and disabled.
            bool avail = (_snap.Available & p) != 0;
            _parts.Add(new PartItem { Name = Lang.Get(key), Part = p, IsAvailable = avail, IsChecked = avail && defaultOn });
        }

        private void BuildViews()
        {
            using (ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                try
                {
                    // Templates, views of another ViewType and any view whose name equals the
                    // source name are left out, so the source view never shows up as a target.
                    var list = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                        .Where(v => v != null && !v.IsTemplate && v.ViewType == _snap.SourceViewType
                                              && v.Name != _snap.SourceName)
                        .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
                    foreach (var v in list) _views.Add(new ViewItem { Name = v.Name, Id = v.Id });
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException("MelmeBex", "PasteStateWindow.BuildViews", "[PasteState] " + ex.Message, ex);
                }
                // This is set after the catch, so when collection fails the list binds to whatever
                // views were added, possibly none.
                LstViews.ItemsSource = _views;
            }
        }

        private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            string q = TxtSearch.Text?.Trim() ?? "";
            // The filtered list is new, but it holds the same ViewItem objects. Checks therefore
            // carry over when the search changes, and Apply, which reads _views, still counts a
            // checked view the search has hidden.
            LstViews.ItemsSource = string.IsNullOrEmpty(q) ? (IEnumerable<ViewItem>)_views
                : _views.Where(v => v.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        /// <summary>
        /// Falls back to _views when ItemsSource is null or of another type.
        /// </summary>
        private IEnumerable<ViewItem> Visible() => LstViews.ItemsSource as IEnumerable<ViewItem> ?? _views;

        /// <summary>
        /// All and None change only the views the search currently shows.
        /// </summary>
        private void BtnAll_Click(object sender, RoutedEventArgs e) { foreach (var v in Visible()) v.IsChecked = true; }
        private void BtnNone_Click(object sender, RoutedEventArgs e) { foreach (var v in Visible()) v.IsChecked = false; }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            using (ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                var targets = _views.Where(v => v.IsChecked).ToList();
                if (targets.Count == 0) { Diagnostics2.Dialogs.ShowWarning(Lang.Get("Util_PS_PickViews"), Title); return; }

                ViewStateParts flags = ViewStateParts.None;
                // Unavailable parts are masked out here even though their checkboxes cannot be
                // ticked.
                foreach (var p in _parts.Where(p => p.IsChecked && p.IsAvailable)) flags |= p.Part;
                if (flags == ViewStateParts.None) { Diagnostics2.Dialogs.ShowWarning(Lang.Get("Util_PS_PickParts"), Title); return; }

                int ok = 0, fail = 0;
                try
                {
                    // Every target shares one transaction. A view that is missing or throws only
                    // adds to fail, and the commit keeps the views that succeeded.
                    using (var t = new Transaction(_doc, "Pegar Estado de Vista · Evvilin"))
                    {
                        t.Start();
                        foreach (var vi in targets)
                        {
                            View v = _doc.GetElement(vi.Id) as View;
                            if (v == null) { fail++; continue; }
                            try { ViewStateApplier.Apply(_doc, v, _snap, flags); ok++; }
                            catch (Exception ex) { fail++; Diagnostics2.ErrorLogger.LogException("MelmeBex", "PasteStateWindow.BtnApply_Click", "[PasteState] " + ex.Message, ex); }
                        }
                        t.Commit();
                    }
                }
                catch (Exception ex) { Diagnostics2.Dialogs.ShowError(string.Format(Lang.Get("Util_CL_Error"), ex.Message), Title); return; }

                // El zoom se aplica DESPUÉS de la transacción.
                int zAll = 0;
                if ((flags & ViewStateParts.Zoom) != 0)
                    foreach (var vi in targets)
                        if (_doc.GetElement(vi.Id) is View v && ViewStateApplier.ApplyZoom(_uiDoc, v, _snap)) zAll++;

                // With 5 targets and 1 failure, the partial message gets ok = 4 and fail = 1. The
                // zoom count appears only in the full-success message.
                if (fail > 0) Diagnostics2.Dialogs.ShowWarning(string.Format(Lang.Get("Util_PS_DonePartial"), ok, fail), Title);
                else Diagnostics2.Dialogs.ShowInfo(string.Format(Lang.Get("Util_PS_Done"), ok, zAll), Title);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the left button is no longer down, so the error is logged instead
            // of escaping the handler.
            try { DragMove(); }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "PasteStateWindow.TitleBar_MouseLeftButtonDown", ex); }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>Checkbox de parte con disponibilidad.</summary>
        public sealed class PartItem : INotifyPropertyChanged
        {
            private bool _checked;
            public string Name { get; set; } = "";
            public ViewStateParts Part { get; set; }
            public bool IsAvailable { get; set; } = true;
            public bool IsChecked
            {
                get => _checked;
                // The event is raised on every set, even when the value is unchanged, so
                // checkboxes follow changes made by All and None.
                set { _checked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); }
            }
            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>Vista destino (seleccionable).</summary>
        public sealed class ViewItem : INotifyPropertyChanged
        {
            private bool _checked;
            public string Name { get; set; } = "";
            /// <summary>
            /// Defaults to InvalidElementId until BuildViews assigns the Id of a real view.
            /// </summary>
            public ElementId Id { get; set; } = ElementId.InvalidElementId;
            public bool IsChecked
            {
                get => _checked;
                set { _checked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); }
            }
            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
