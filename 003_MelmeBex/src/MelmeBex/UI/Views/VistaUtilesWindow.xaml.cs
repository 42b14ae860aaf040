/*
 * Lists the printable, non-template views of the document that was active when the window opened,
 * records which are placed on sheets, and lets the user filter, open, duplicate or delete them.
 * LoadViews builds the full list of rows in _allViews, and ApplyFilter narrows it into the
 * ListView and updates the totals. Every change to the document (duplicate, delete, refresh) ends
 * with LoadViews, so rows and counts match the model again. The window has no system chrome, so
 * the title-bar handlers at the end do the moving, minimizing and maximizing.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Localization;
using ContractDocuments;
using Diagnostics2;
using Clipboard = System.Windows.Clipboard;
using Button = System.Windows.Controls.Button;
using System;
using System.Collections.Generic;
using System.Linq;
using UiWindowState = System.Windows.WindowState;
using MessageBox = System.Windows.MessageBox;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelmeBex.UI.Views
{
    public partial class VistaUtilesWindow : Window
    {
        private readonly Autodesk.Revit.UI.UIApplication _uiApp;
        private readonly Document _doc;
        /// <summary>
        /// Holds the combo Tags other than "All" and "Other", written as View.ViewType.ToString()
        /// returns them; the "Other" filter keeps any row whose type is not in this set.
        /// </summary>
        private static readonly HashSet<string> TiposConocidos = new() { "FloorPlan", "Section", "Elevation", "ThreeD", "DrawingSheet", "Schedule", "Legend" };
        /// <summary>
        /// Holds every row, unfiltered and sorted by name. Only LoadViews replaces it; ApplyFilter
        /// only reads it.
        /// </summary>
        private List<ViewItem> _allViews = new();

        public VistaUtilesWindow(Autodesk.Revit.UI.UIApplication uiApp)
        {
            InitializeComponent();
            _uiApp = uiApp;
            // The document is read once here, so the window stays tied to the document that was
            // active when it opened.
            _doc = uiApp.ActiveUIDocument?.Document;
            LoadViews();
        }

        private void LoadViews()
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // Holds the ids of everything placed on a sheet. A HashSet keeps a view placed on
                // several sheets from being counted twice and makes the lookup per view cheap.
                var enPlanos = new HashSet<ElementId>();
                foreach (ViewSheet sheet in new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
                {
                    foreach (var vId in sheet.GetAllPlacedViews())
                        enPlanos.Add(vId);
                }
                // Schedules are placed through ScheduleSheetInstance elements, so their ids are
                // added from those instances as well.
                foreach (ScheduleSheetInstance schedInst in new FilteredElementCollector(_doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
                    enPlanos.Add(schedInst.ScheduleId);

                var views = new FilteredElementCollector(_doc)
                    .OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate && v.CanBePrinted).ToList();

                _allViews = views.Select(v =>
                {
                    // Sheets are rows too, but "placed on a sheet" has no meaning for them, so
                    // they show "-" and get Aplica false, which keeps them out of both sheet
                    // counts.
                    bool isSheet = v is ViewSheet;
                    bool isOnSheet = enPlanos.Contains(v.Id);
                    return new ViewItem
                    {
                        Id = v.Id,
                        Name = v.Name,
                        ViewType = v.ViewType.ToString(),
                        OnSheet = isSheet ? "-" : (isOnSheet ? Lang.Get("Common_Yes") : Lang.Get("Common_No")),
                        Aplica = !isSheet,
                        IsOnSheet = isOnSheet,
                        Template = v.ViewTemplateId != ElementId.InvalidElementId ? (_doc.GetElement(v.ViewTemplateId)?.Name ?? "") : ""
                    };
                }).OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();

                ApplyFilter();
            }
        }

        private void ApplyFilter()
        {
            var filtered = _allViews.AsEnumerable();
            var selectedType = CmbViewType.SelectedItem as ComboBoxItem;
            // Falls back to "All" when nothing is selected or the item has no Tag.
            string typeTag = selectedType?.Tag?.ToString() ?? "All";

            if (typeTag == "Other")
                filtered = filtered.Where(v => !TiposConocidos.Contains(v.ViewType));
            else if (typeTag != "All")
                filtered = filtered.Where(v => v.ViewType == typeTag);

            // The text is trimmed, so "  lev " matches "Level 1" as a case-insensitive substring;
            // a box that is empty or only spaces applies no name filter.
            string filter = TxtFilter.Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(filter))
                filtered = filtered.Where(v => v.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);

            var result = filtered.ToList();
            LstViews.ItemsSource = result;

            // All three totals count only the rows that are shown. Example: 10 rows with 2 sheets
            // and 5 placed views give total 10, on sheets 5, not on sheets 3.
            TxtTotal.Text = string.Format(Lang.Get("VU_TotalFmt"), result.Count);
            TxtOnSheets.Text = string.Format(Lang.Get("VU_OnSheetsFmt"), result.Count(v => v.Aplica && v.IsOnSheet));
            TxtNotOnSheets.Text = string.Format(Lang.Get("VU_NoSheetFmt"), result.Count(v => v.Aplica && !v.IsOnSheet));
        }

        /// <summary>
        /// SelectedIndex="0" in the markup raises this event during InitializeComponent, before
        /// LstViews exists, so the guard skips that first call; the constructor filters through
        /// LoadViews anyway.
        /// </summary>
        private void CmbViewType_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (LstViews == null) return; ApplyFilter(); }
        private void TxtFilter_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => LoadViews();
        private void BtnSelectAll_Click(object sender, RoutedEventArgs e) => LstViews.SelectAll();

        private void BtnSelectNotOnSheet_Click(object sender, RoutedEventArgs e)
        {
            LstViews.UnselectAll();
            // Picks only from the rows now shown, so hidden rows stay unselected; sheets are never
            // picked.
            foreach (var v in LstViews.Items.Cast<ViewItem>().Where(v => v.Aplica && !v.IsOnSheet))
                LstViews.SelectedItems.Add(v);
        }

        private void BtnOpenView_Click(object sender, RoutedEventArgs e)
        {
            // With extended selection, SelectedItem is the first selected row, so only one view is
            // opened.
            if (LstViews.SelectedItem is not ViewItem item)
            {
                Dialogs.ShowWarning(Lang.Get("VistaUtiles_SinVistas"), Title);
                return;
            }
            try
            {
                if (_doc.GetElement(item.Id) is View view && _uiApp.ActiveUIDocument != null)
                {
                    _uiApp.ActiveUIDocument.ActiveView = view;
                }
            }
            catch (Exception ex)
            {
                Dialogs.ShowError(string.Format(Lang.Get("Util_CL_Error"), ex.Message), Title);
            }
        }

        private void BtnDuplicate_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                // The selection is copied to a list before any change to the model, because
                // LoadViews later replaces the ItemsSource.
                var selected = LstViews.SelectedItems.Cast<ViewItem>().ToList();
                if (selected.Count == 0)
                {
                    Dialogs.ShowWarning(Lang.Get("VistaUtiles_SinVistas"), Title);
                    return;
                }

                int duplicated = 0;
                try
                {
                    // All duplicates go into one transaction. The inner catch lets one failing
                    // view be logged and skipped without rolling back the others.
                    using (var tx = new Transaction(_doc, Lang.Get("VU_TxDuplicate")))
                    {
                        tx.Start();
                        foreach (var item in selected)
                        {
                            try
                            {
                                // Views that cannot be duplicated are skipped without a log entry
                                // and are not counted.
                                if (_doc.GetElement(item.Id) is View view && view.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
                                {
                                    view.Duplicate(ViewDuplicateOption.Duplicate);
                                    duplicated++;
                                }
                            }
                            catch (Exception ex)
                            {
                                ErrorLogger.Log("MelmeBex", "VistaUtilesWindow.BtnDuplicate_Click",
                                    "[VistaUtiles] No se pudo duplicar una vista; se omite: " + ex.Message, ex);
                            }
                        }
                        tx.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // Reached when the transaction itself fails to start or commit. The list is
                    // not reloaded, and the using block still closes the busy indicator.
                    Dialogs.ShowError(string.Format(Lang.Get("Util_CL_Error"), ex.Message), Title);
                    return;
                }
                LoadViews();
                Dialogs.ShowInfo(string.Format(Lang.Get("VU_Duplicated"), duplicated), Title);
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            using (BusyIndicator.Begin2(Lang.Get("Busy_Working"), ""))
            {
                var selected = LstViews.SelectedItems.Cast<ViewItem>().ToList();
                if (selected.Count == 0)
                {
                    Dialogs.ShowWarning(Lang.Get("VistaUtiles_SinVistas"), Title);
                    return;
                }
                // The dialog defaults to No, so pressing Enter cancels the delete.
                var dlg = new TaskDialog(Lang.Get("Common_Confirm"))
                {
                    MainInstruction = string.Format(Lang.Get("VU_ConfirmDeleteFmt"), selected.Count),
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                    DefaultButton = TaskDialogResult.No
                };
                if (dlg.Show() != TaskDialogResult.Yes) return;

                int deleted = 0, errors = 0;
                try
                {
                    using (var tx = new Transaction(_doc, Lang.Get("VU_TxDelete")))
                    {
                        tx.Start();
                        foreach (var item in selected)
                        {
                            try
                            {
                                // Document.Delete can also remove elements that depend on this
                                // one. Only the ids that were selected are counted.
                                _doc.Delete(item.Id);
                                deleted++;
                            }
                            catch (Exception ex)
                            {
                                errors++;
                                ErrorLogger.Log("MelmeBex", "VistaUtilesWindow.BtnDelete_Click",
                                    "[VistaUtiles] No se pudo eliminar un elemento; se omite: " + ex.Message, ex);
                            }
                        }
                        tx.Commit();
                    }
                }
                catch (Exception ex)
                {
                    Dialogs.ShowError(string.Format(Lang.Get("Util_CL_Error"), ex.Message), Title);
                    return;
                }
                LoadViews();
                // The final message depends on whether any single delete failed, and it reports
                // both counts.
                if (errors == 0)
                    Dialogs.ShowInfo(string.Format(Lang.Get("VU_Deleted"), deleted), Title);
                else
                    Dialogs.ShowWarning(string.Format(Lang.Get("VU_DeletedPartial"), deleted, errors), Title);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click toggles maximize instead of starting a drag; the mouse event args
            // pass as RoutedEventArgs.
            if (e.ClickCount == 2) MaximizeButton_Click(sender, e);
            else
            {
                try
                {
                    DragMove();
                }
                catch (Exception ex)
                {
                    // DragMove() throws when the mouse button is released before the
                    // drag starts — benign; logged for diagnosability, never silent.
                    ErrorLogger.LogException("Views", "VistaUtilesWindow.TitleBar_MouseLeftButtonDown", ex);
                }
            }
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = UiWindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState == UiWindowState.Maximized ? UiWindowState.Normal : UiWindowState.Maximized;

        /// <summary>
        /// Row model for the ListView columns. OnSheet is the display text, while IsOnSheet and
        /// Aplica are the flags used for counting and for "Select not on sheet".
        /// </summary>
        private class ViewItem
        {
            public bool IsOnSheet { get; set; }
            public ElementId Id { get; set; } = ElementId.InvalidElementId;
            public string Name { get; set; } = "";
            public string ViewType { get; set; } = "";
            public string OnSheet { get; set; } = "";
            public bool Aplica { get; set; } = true;
            public string Template { get; set; } = "";
        }
    }
}
