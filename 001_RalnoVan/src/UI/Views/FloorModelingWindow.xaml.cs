/*
 * Reads the curves on one layer of an imported CAD instance, chains them into closed loops, and
 * then, inside one transaction, either draws every loop as model lines on the chosen level or
 * builds one floor per loop of the chosen type. The combo boxes are filled once when the window is
 * built. BtnOk_Click uses their selected indices directly into _floorTypes and _levels, so each
 * list and its combo must stay in the same order. With openings on, loops are grouped into an
 * outer boundary plus inner loops before floors are made. The millimetre offset is written onto
 * each floor after it is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Services;

namespace RalnoVan.UI.Views
{
    public partial class FloorModelingWindow : Window
    {
        private readonly Document _doc;
        private readonly ImportInstance _import;
        /// <summary>
        /// Index-aligned with CmbFloorType's items, as _levels is with CmbLevel, so a selected
        /// index picks the matching element.
        /// </summary>
        private List<FloorType> _floorTypes = new();
        private List<Level> _levels = new();

        public FloorModelingWindow(UIDocument uidoc, ImportInstance import)
        {
            _doc = uidoc.Document;
            _import = import;
            // InitializeComponent must run before LoadData, because LoadData writes to the named
            // combo boxes it creates.
            InitializeComponent();
            WindowConfigService.Attach(this);
            LoadData();
        }

        private void LoadData()
        {
            using var _ = BusyOverlay.Show(Lang.Get("Busy_Working"));
            var layers = CadGeometryService.GetLayerNames(_doc, _import);
            CmbLayer.ItemsSource = layers;
            // Preselects the layer matched by LayerNames.Losas; a negative index leaves the combo
            // empty, which BtnOk_Click then rejects.
            CmbLayer.SelectedIndex = LayerNames.FindIndex(layers, LayerNames.Losas);

            _floorTypes = CadGeometryService.GetFloorTypes(_doc);
            CmbFloorType.ItemsSource = _floorTypes.Select(f => f.Name).ToList();
            // With no floor types the combo stays unselected and OK reports CAD_FillAll instead of
            // indexing an empty list.
            if (_floorTypes.Count > 0) CmbFloorType.SelectedIndex = 0;

            _levels = CadGeometryService.GetLevelsSorted(_doc);
            CmbLevel.ItemsSource = _levels.Select(l => l.Name).ToList();
            CmbLevel.SelectedIndex = CadGeometryService.DefaultLevelIndex(_doc, _levels);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every early return below shows a message before any transaction is opened, so
                // rejected input changes nothing in the document.
                if (CmbLayer.SelectedIndex < 0 || CmbFloorType.SelectedIndex < 0 || CmbLevel.SelectedIndex < 0)
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_FillAll"));
                    return;
                }

                // The fallback passes an empty layer name rather than null to the geometry
                // service.
                string layer = CmbLayer.SelectedItem?.ToString() ?? "";
                var curves = CadGeometryService.GetCurvesFromLayer(_doc, _import, layer);
                if (curves.Count == 0)
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NoCurves"));
                    return;
                }

                // An empty loop result is reported separately from an empty layer, so the user can
                // tell "no curves" from "curves that form no loops".
                var loops = CadGeometryService.ChainCurvesIntoLoops(curves);
                if (loops.Count == 0)
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NoLoops"));
                    return;
                }

                var ft = _floorTypes[CmbFloorType.SelectedIndex];
                var level = _levels[CmbLevel.SelectedIndex];
                // Unparsable offset text falls back to 0 instead of aborting; dividing by 304.8
                // turns millimetres into Revit's internal feet, e.g. 150 mm gives about 0.492 ft.
                if (!double.TryParse(TxtLevelOffset.Text, out double levelOffsetMm)) levelOffsetMm = 0;
                double la = levelOffsetMm / 304.8;

                using var t = new Transaction(_doc, "Create Floors from CAD");
                t.Start();
                using var __ = BusyOverlay.Show(Lang.Get("Busy_Working"));

                int count = 0;
                int huecosCount = 0;
                if (ChkBoundaryOnly.IsChecked == true)
                {
                    // One sketch plane on the level is shared by every model curve. A curve that
                    // fails is logged and skipped, so count here means curves drawn, not loops.
                    var sketchPlane = SketchPlane.Create(_doc, level.Id);
                    foreach (var loop in loops)
                    {
                        foreach (var curve in loop)
                        {
                            try
                            {
                                _doc.Create.NewModelCurve(curve, sketchPlane);
                                count++;
                            }
                            catch (Exception ex) { Log.Debug($"FloorModelingWindow.BtnOk_Click: {ex.GetType().Name}: {ex.Message}"); }
                        }
                    }
                }
                else
                {
                    // Without opening detection each loop becomes its own outer boundary with an
                    // empty inner list, so a loop inside another becomes a separate floor instead
                    // of a hole.
                    var pairs = ChkHuecos.IsChecked == true
                        ? CadGeometryService.GroupIntoLoopsWithHuecos(loops)
                        : loops.Select(l => (l, new List<CurveLoop>())).ToList();

                    foreach (var (outer, inner) in pairs)
                    {
                        try
                        {
                            var floor = FloorSlopeService.CreateFloorWithSlope(_doc, outer, inner, ft.Id, level.Id);
                            if (floor != null)
                            {
                                // The offset is applied after creation. The ?. skips it when the
                                // parameter is absent, and a null floor adds neither to count nor
                                // to the openings total.
                                floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(la);
                                count++;
                                huecosCount += inner.Count;
                            }
                        }
                        catch (Exception ex) { Log.Debug($"FloorModelingWindow.BtnOk_Click: {ex.GetType().Name}: {ex.Message}"); }
                    }
                }

                // If the transaction cannot be closed, the window still closes and the counts are
                // dropped; only the not-saved message is shown.
                if (!CierreDeTransaccion.Cerrar(t, "FloorModeling"))
                {
                    Close();
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NotSaved"));
                    return;
                }

                Close();
                // The success summary, e.g. "3 …" plus an openings line when any exist, is logged
                // and shown.
                string msg = $"{count} {Lang.Get("FloorMod_Created")}";
                if (huecosCount > 0) msg += $"\n{huecosCount} {Lang.Get("FloorMod_Openings")}";
                Log.Info($"FloorModeling: {msg.Replace("\n", " | ")}");
                EvvilinDialog.Show("Evvilin", msg);
            }
            catch (Exception ex)
            {
                // Catches anything not handled per item, including failures from the geometry
                // services or from starting the transaction.
                Log.Error("FloorModeling failed", ex);
                EvvilinDialog.Show(Lang.Get("Common_Error"), ex.Message);
            }
        }
    }
}
