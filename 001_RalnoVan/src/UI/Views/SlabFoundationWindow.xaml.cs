/*
 * Turns each closed outline on one layer of an imported drawing into a separate floor, using the
 * chosen floor type and level. LoadData fills the three combo boxes once, at construction.
 * _slabTypes and _levels stay index-aligned with their combos because the names are projected in
 * list order. BtnOk_Click maps the selected indices straight back into those lists. All floors are
 * made inside one transaction, and the window closes whether or not it is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    public partial class SlabFoundationWindow
    {
        private readonly Document _doc;
        private readonly ImportInstance _import;
        /// <summary>
        /// Index i here is item i of CmbSlabType. The list must not be reordered or filtered apart
        /// from the combo.
        /// </summary>
        private List<FloorType> _slabTypes = new List<FloorType>();
        private List<Level> _levels = new List<Level>();

        public SlabFoundationWindow(UIDocument uidoc, ImportInstance import)
        {
            _doc = uidoc.Document;
            _import = import;
            InitializeComponent();
            WindowConfigService.Attach(this);
            LoadData();
        }

        private void LoadData()
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
                var layers = CadGeometryService.GetLayerNames(_doc, _import);
                CmbLayer.ItemsSource = layers;
                CmbLayer.SelectedIndex = LayerNames.FindIndex(layers, LayerNames.Plateas);

                _slabTypes = CadGeometryService.GetFloorTypes(_doc).Where(f => f.IsFoundationSlab).ToList();
                // When the first query returns no types, the wider query fills the list so the
                // combo can still offer a choice.
                if (_slabTypes.Count == 0) _slabTypes = CadGeometryService.GetFloorTypes(_doc);
                CmbSlabType.ItemsSource = _slabTypes.Select(f => f.Name).ToList();
                // With no types at all, the index stays -1 and BtnOk_Click stops at the fill-all
                // check.
                if (_slabTypes.Count > 0) CmbSlabType.SelectedIndex = 0;

                _levels = CadGeometryService.GetLevelsSorted(_doc);
                CmbLevel.ItemsSource = _levels.Select(l => l.Name).ToList();
                CmbLevel.SelectedIndex = CadGeometryService.DefaultLevelIndex(_doc, _levels);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // All three indices must be valid, since they index _slabTypes and _levels
                // directly further down.
                if (CmbLayer.SelectedIndex < 0 || CmbSlabType.SelectedIndex < 0 || CmbLevel.SelectedIndex < 0)
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_FillAll")); return;
                }
                string selectedLayer = CmbLayer.SelectedItem?.ToString() ?? "";
                var curves = CadGeometryService.GetCurvesFromLayer(_doc, _import, selectedLayer);
                if (curves.Count == 0) { EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NoCurves")); return; }
                // Curves that form no closed loop are dropped here. Each loop that is found
                // becomes its own floor.
                var loops = CadGeometryService.ChainCurvesIntoLoops(curves);
                if (loops.Count == 0) { EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NoLoops")); return; }
                var selectedType = _slabTypes[CmbSlabType.SelectedIndex];
                var selectedLevel = _levels[CmbLevel.SelectedIndex];

                using (Transaction tx = new Transaction(_doc, "Create Slab Foundations from CAD"))
                {
                    tx.Start();
                    using (BusyOverlay.Show(Lang.Get("Busy_Working")))
                    {
                        int count = 0;
                        foreach (var loop in loops)
                        {
                            // A failure on one outline is logged and skipped, so the remaining
                            // loops are still tried. count only grows for non-null floors.
                            try
                            {
                                Floor floor = Floor.Create(_doc, new List<CurveLoop> { loop }, selectedType.Id, selectedLevel.Id);
                                if (floor != null) count++;
                            }
                            catch (Exception ex) { Log.Debug($"SlabFoundationWindow.BtnOk_Click: {ex.GetType().Name}: {ex.Message}"); }
                        }
                        // When Cerrar reports false, the window closes and the user is told
                        // nothing was saved.
                        if (!CierreDeTransaccion.Cerrar(tx, "SlabFoundation"))
                        {
                            Close();
                            EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NotSaved"));
                            return;
                        }
                        // The number of floors created goes only to the log; no dialog reports it.
                        Close();
                        Log.Info(string.Format("SlabFoundation: {0} ", count) + Lang.Get("SlabFdn_Created"));
                    }
                }
            }
            catch (Exception ex) { Log.Error("SlabFoundation failed", ex); EvvilinDialog.Show(Lang.Get("Common_Error"), ex.Message); }
        }
    }
}
