/*
 * Shows a borderless window that lists every level except the source one, lets the user tick
 * target levels, and copies the given element ids to each ticked level inside one Revit
 * transaction. Each copy is a pure vertical translation by the target elevation minus the source
 * elevation, both in Revit's internal feet. LoadLevels builds the LevelItem list once in the
 * constructor, the checkboxes bind two-way to it, and BtnReplicate_Click reads the ticked items
 * back from that same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ContractDocuments;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Replicar a Niveles — copia la selección a otros niveles, desplazada la diferencia
    /// de elevación entre cada nivel elegido y el origen.
    /// </summary>
    public partial class ReplicateWindow : Window
    {
        private readonly Document _doc;
        /// <summary>
        /// The ids are copied into a list owned by this window, so later changes to the caller's
        /// list don't reach it.
        /// </summary>
        private readonly List<ElementId> _selIds;
        private readonly double _sourceElev; // elevación del origen en pies

        /// <summary>
        /// Raises PropertyChanged for IsChecked so that changes made by BtnAll_Click show in the
        /// bound checkboxes.
        /// </summary>
        public sealed class LevelItem : System.ComponentModel.INotifyPropertyChanged
        {
            public string Name { get; set; } = "";
            public double Elevation { get; set; }
            private bool _checked;
            public bool IsChecked { get => _checked; set { _checked = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChecked))); } }
            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        }

        private readonly List<LevelItem> _levels = new();

        public ReplicateWindow(UIApplication uiApp, IList<ElementId> selIds, double sourceElev)
        {
            InitializeComponent();
            _doc     = uiApp.ActiveUIDocument?.Document!;
            _selIds  = selIds.ToList();
            _sourceElev = sourceElev;
            LoadLevels();
        }

        private void LoadLevels()
        {
            // The busy indicator stays up until the method returns, through the using declaration.
            using var _ = BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), "");
            // Levels are sorted by elevation, so the list reads from lowest to highest.
            var levels = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();

            foreach (var lvl in levels)
            {
                // Levels within 0.0001 ft of the source elevation count as the source level and
                // are left out, so a copy never lands on its own level.
                if (Math.Abs(lvl.Elevation - _sourceElev) < 0.0001) continue; // excluye el mismo nivel
                // The label shows metres: for example, 10 ft × 0.3048 gives 3.05 m.
                _levels.Add(new LevelItem { Name = $"{lvl.Name}  ({lvl.Elevation * 0.3048:F2} m)", Elevation = lvl.Elevation });
            }
            LstLevels.ItemsSource = _levels;
        }

        private void BtnAll_Click(object sender, RoutedEventArgs e)
        {
            // Works as a toggle. If any level is unchecked, all of them get checked, and if all
            // are checked, all get unchecked. With an empty list, Any returns false and nothing
            // changes.
            bool allChecked = _levels.Any(l => !l.IsChecked);
            foreach (var lvl in _levels) lvl.IsChecked = allChecked;
        }

        private void BtnReplicate_Click(object sender, RoutedEventArgs e)
        {
            using var _ = BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), "");
            var targets = _levels.Where(l => l.IsChecked).ToList();
            // The target levels are checked before the selection, so with neither present only the
            // level warning appears.
            if (targets.Count == 0)
            {
                Diagnostics2.Dialogs.ShowWarning(MelmeBex.Localization.Lang.Get("Util_PickLevels"), Title);
                return;
            }
            if (_selIds.Count == 0)
            {
                Diagnostics2.Dialogs.ShowWarning(MelmeBex.Localization.Lang.Get("Util_NoSelection"), Title);
                return;
            }

            int copied = 0;
            // All levels share one transaction, so the whole replication is a single undo step.
            using (var t = new Transaction(_doc, "Replicar a Niveles · Evvilin"))
            {
                t.Start();
                foreach (var target in targets)
                {
                    // For example, a source at 0 ft and a target at 12 ft give a +12 ft move in Z,
                    // and a target below the source gives a negative offset.
                    double offsetFt = target.Elevation - _sourceElev;
                    try
                    {
                        // A failure on one level is logged and the loop moves on. The transaction
                        // still commits, so copies made for the other levels are kept.
                        var ids = ElementTransformUtils.CopyElements(_doc, _selIds, _doc,
                            Transform.CreateTranslation(new XYZ(0, 0, offsetFt)),
                            new CopyPasteOptions());
                        // Sums the ids returned for each level, and a failed level adds nothing.
                        copied += ids?.Count ?? 0;
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.ErrorLogger.LogException("MelmeBex", "ReplicateWindow.BtnReplicate_Click", $"[Replicate] {ex.Message}", ex);
                    }
                }
                t.Commit();
            }
            // Reports that sum together with the number of ticked levels, including any levels
            // whose copy failed.
            Diagnostics2.Dialogs.ShowInfo(string.Format(MelmeBex.Localization.Lang.Get("Util_ReplicateDone"), copied, targets.Count), Title);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Any exception from DragMove is logged instead of escaping the event handler.
            try
            {
                DragMove();
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Views", "ReplicateWindow.TitleBar_MouseLeftButtonDown", ex);
            }
        }
        private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
    }
}
