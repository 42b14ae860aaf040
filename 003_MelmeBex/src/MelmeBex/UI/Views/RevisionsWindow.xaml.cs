/*
 * Lets the user attach or detach one project revision on many sheets. The constructor loads the
 * revisions into the combo box, then loads the sheets into the checklist, then computes each
 * sheet's state for the chosen revision. Search filters what is shown, and All/None act only on
 * the shown rows. Apply edits each checked sheet's additional revision ids inside one transaction
 * and then recomputes the states. The SheetItem objects are shared by the full list and every
 * filtered list, so check marks survive across searches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using MelmeBex.Localization;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Vista de REVISIONES de la Pestaña Documentación.
    /// Asigna/quita hojas a la plantilla de revisión (cada revisión del proyecto),
    /// con selectores All/None + buscador incremental.
    /// </summary>
    public partial class RevisionsWindow : Window
    {
        private readonly Document _doc;
        private readonly List<RevisionItem> _revisions = new List<RevisionItem>();
        private readonly List<SheetItem> _sheets = new List<SheetItem>();

        public RevisionsWindow(Document doc)
        {
            // InitializeComponent must run first because the loaders assign ItemsSource on named
            // controls. Revisions load before sheets because RefreshStates reads the combo box
            // selection.
            InitializeComponent();
            _doc = doc;
            LoadRevisions();
            LoadSheets();
        }

        private void LoadRevisions()
        {
            // The busy indicator stays active until the method returns.
            using var _spin = ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            try
            {
                // The collector returns revisions sorted by SequenceNumber, so list position
                // follows issue order.
                var revs = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Revision)).Cast<Revision>()
                    .OrderBy(r => r.SequenceNumber).ToList();
                foreach (var r in revs)
                {
                    // Empty parts are omitted from the label. For example, sequence 3 with no
                    // date, a description and the issued flag gives "3 — description · issued",
                    // using the localized word.
                    string date = string.IsNullOrWhiteSpace(r.RevisionDate) ? "" : $" · {r.RevisionDate}";
                    string desc = string.IsNullOrWhiteSpace(r.Description) ? "" : $" — {r.Description}";
                    string issued = r.Issued ? $" · {Lang.Get("Util_REV_Issued")}" : "";
                    _revisions.Add(new RevisionItem
                    {
                        Name = $"{r.SequenceNumber}{date}{desc}{issued}",
                        Id = r.Id,
                    });
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "RevisionsWindow.LoadRevisions", "[Revisions] " + ex.Message, ex); }
            CmbRevision.ItemsSource = _revisions;
            // Selecting the last item picks the highest sequence number. This fires
            // SelectionChanged, whose RefreshStates runs over a still-empty sheet list.
            if (_revisions.Count > 0) CmbRevision.SelectedIndex = _revisions.Count - 1; // última
        }

        private void LoadSheets()
        {
            using var _spin = ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            try
            {
                // Sheet numbers sort as text with ordinal, case-insensitive comparison, so "A-10"
                // comes before "A-2".
                var sheets = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                    .Where(s => s != null && !s.IsTemplate)
                    .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                foreach (var s in sheets)
                    _sheets.Add(new SheetItem
                    {
                        Name = s.SheetNumber + " — " + s.Name,
                        SortKey = s.SheetNumber,
                        Id = s.Id,
                    });
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "RevisionsWindow.LoadSheets", "[Revisions] " + ex.Message, ex); }
            LstSheets.ItemsSource = _sheets;
            // Needed here because the refresh triggered from LoadRevisions ran before any sheets
            // existed.
            RefreshStates();
        }

        /// <summary>Estado de cada hoja para la revisión seleccionada (⚡ / 🚩). Solo lectura.</summary>
        private void RefreshStates()
        {
            // Labels are cleared when no revision is selected. A sheet that can no longer be
            // resolved also gets an empty label.
            var selRevId = ((CmbRevision.SelectedItem as RevisionItem))?.Id;
            foreach (var si in _sheets)
            {
                var sh = selRevId == null ? null : _doc.GetElement(si.Id) as ViewSheet;
                if (sh == null) { si.StateLabel = ""; continue; }
                try
                {
                    var additional = sh.GetAdditionalRevisionIds();
                    var all = sh.GetAllRevisionIds();
                    // The additional (manual) ids are checked first, so a sheet holding the
                    // revision both manually and through a cloud shows the manual label. The cloud
                    // label appears only when the revision reaches the sheet through
                    // GetAllRevisionIds alone.
                    if (additional.Contains(selRevId)) si.StateLabel = Lang.Get("Util_REV_StateManual");
                    else if (all.Contains(selRevId)) si.StateLabel = Lang.Get("Util_REV_StateCloud");
                    else si.StateLabel = "";
                }
                catch { si.StateLabel = ""; }
            }
        }

        private void CmbRevision_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => RefreshStates();

        // ========== Buscador incremental ==========
        private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The match is a case-insensitive substring test on "number — name". Empty or
            // whitespace-only text restores the full list.
            string q = TxtSearch.Text?.Trim() ?? "";
            LstSheets.ItemsSource = string.IsNullOrEmpty(q)
                ? (System.Collections.IEnumerable)_sheets
                : _sheets.Where(s => s.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        /// <summary>
        /// Both the full list and a filtered List&lt;SheetItem&gt; cast to
        /// IEnumerable&lt;SheetItem&gt;. If ItemsSource is null, the full list is used.
        /// </summary>
        private IEnumerable<SheetItem> Visible()
            => LstSheets.ItemsSource as IEnumerable<SheetItem> ?? _sheets;

        private void BtnAll_Click(object sender, RoutedEventArgs e) { foreach (var s in Visible()) s.IsChecked = true; }
        private void BtnNone_Click(object sender, RoutedEventArgs e) { foreach (var s in Visible()) s.IsChecked = false; }

        private void BtnAssign_Click(object sender, RoutedEventArgs e) => Apply(assign: true);
        private void BtnRemove_Click(object sender, RoutedEventArgs e) => Apply(assign: false);

        private void Apply(bool assign)
        {
            using var _spin = ContractDocuments.BusyIndicator.Begin2(Lang.Get("Busy_Working"), "");
            var rev = (CmbRevision.SelectedItem as RevisionItem);
            if (rev?.Id == null)
            {
                Diagnostics2.Dialogs.ShowWarning(Lang.Get("Util_REV_PickRevision"), Title, null);
                return;
            }
            // Targets come from the full list, not the visible one, so sheets checked earlier and
            // hidden by the search are still included.
            var targets = _sheets.Where(s => s.IsChecked).ToList();
            if (targets.Count == 0)
            {
                Diagnostics2.Dialogs.ShowWarning(Lang.Get("Util_REV_PickSheets"), Title, null);
                return;
            }

            int done = 0, skipped = 0;
            try
            {
                using (var tx = new Transaction(_doc, Lang.Get("Util_REV_Tx")))
                {
                    tx.Start();
                    foreach (var si in targets)
                    {
                        var sheet = _doc.GetElement(si.Id) as ViewSheet;
                        if (sheet == null) { skipped++; continue; }
                        try
                        {
                            // Only the additional revision ids are edited. Revisions that reach a
                            // sheet through clouds are left unchanged.
                            var list = new HashSet<ElementId>(sheet.GetAdditionalRevisionIds());
                            // HashSet.Add returns false when the id is already present, and Remove
                            // returns false when it is absent. Either case counts as skipped. For
                            // example, with 5 checked sheets of which 2 already hold the revision,
                            // assigning reports 3 done and 2 skipped.
                            bool changed = assign ? list.Add(rev.Id) : list.Remove(rev.Id);
                            if (!changed) { skipped++; continue; }
                            sheet.SetAdditionalRevisionIds(list);
                            done++;
                        }
                        catch (Exception ex) { skipped++; Diagnostics2.ErrorLogger.LogException("MelmeBex", "RevisionsWindow.Apply", "[Revisions] " + ex.Message, ex); }
                    }
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                // Reached when starting or committing the transaction fails. The method returns
                // without refreshing states or showing the summary.
                Diagnostics2.Dialogs.ShowError(string.Format(Lang.Get("Util_CL_Error"), ex.Message), Title, null);
                return;
            }

            RefreshStates(); // refresca ⚡/🚩 tras el cambio
            Diagnostics2.Dialogs.ShowInfo(string.Format(Lang.Get(assign ? "Util_REV_Assigned" : "Util_REV_Removed"), done, skipped), Title, null);
        }

        // ========== Parte común ==========
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the left button is no longer pressed. The exception is logged
            // instead of propagating.
            try { DragMove(); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Views", "RevisionsWindow.TitleBar_MouseLeftButtonDown", ex); }
        }
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>Revisión del proyecto.</summary>
        public sealed class RevisionItem
        {
            public string Name { get; set; } = "";
            public ElementId Id { get; set; } = ElementId.InvalidElementId;
            /// <summary>
            /// The combo box has no DisplayMemberPath, so it displays this text.
            /// </summary>
            public override string ToString() => Name;
        }

        /// <summary>Hoja seleccionable con estado (⚡ en nube / 🚩 manual) para la revisión elegida.</summary>
        public sealed class SheetItem : INotifyPropertyChanged
        {
            private bool _checked;
            public string Name { get; set; } = "";
            public string SortKey { get; set; } = "";
            public ElementId Id { get; set; } = ElementId.InvalidElementId;
            /// <summary>
            /// The setter raises the change notification so that All/None updates the bound
            /// CheckBox. TwoWay binding writes user clicks back here.
            /// </summary>
            public bool IsChecked
            {
                get => _checked;
                set { _checked = value; Raise(nameof(IsChecked)); }
            }
            private string _state = "";
            /// <summary>
            /// Written by RefreshStates and shown in the TextBlock next to each sheet.
            /// </summary>
            public string StateLabel
            {
                get => _state;
                set { _state = value; Raise(nameof(StateLabel)); }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            private void Raise(string n) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }
        }
    }
}
