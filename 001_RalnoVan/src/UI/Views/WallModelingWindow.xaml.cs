/*
 * Turns one layer of an imported CAD drawing into Revit walls. LoadData fills the layer, wall-type
 * and level combos from CadGeometryService and keeps the type and level lists in fields
 * whose order matches the combos, so a selected index maps straight back to its element. On
 * accept, the chosen layer's curves are collapsed into straight segments that carry a width. Each
 * segment becomes a wall inside one transaction, with a type matched to the drawn width and the
 * chosen levels and offsets applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    public partial class WallModelingWindow : Window
    {
        private readonly Document _doc;
        private readonly ImportInstance _import;
        /// <summary>
        /// Kept parallel to CmbWallType1's items; BtnOk_Click indexes it with that combo's
        /// SelectedIndex, as _levels is indexed by both level combos.
        /// </summary>
        private List<WallType> _wallTypes = new List<WallType>();
        private List<Level> _levels = new List<Level>();

        public WallModelingWindow(UIDocument uidoc, ImportInstance import)
        {
            _doc = uidoc.Document;
            _import = import;
            InitializeComponent();
            Helpers.WindowConfigService.Attach(this);
            LoadData();
        }

        private void LoadData()
        {
            using (Helpers.BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
            {
                var layers = Helpers.CadGeometryService.GetLayerNames(_doc, _import);
                CmbLayer.ItemsSource = layers;
                CmbLayer.SelectedIndex = Helpers.LayerNames.FindIndex(layers, Helpers.LayerNames.Muros);

                _wallTypes = Helpers.CadGeometryService.GetWallTypes(_doc);
                var typeNames = _wallTypes.Select(w => w.Name).ToList();
                CmbWallType1.ItemsSource = typeNames;
                if (_wallTypes.Count > 0) CmbWallType1.SelectedIndex = 0;

                _levels = Helpers.CadGeometryService.GetLevelsSorted(_doc);
                var levelNames = _levels.Select(l => l.Name).ToList();
                CmbBaseLevel.ItemsSource = levelNames;
                CmbTopLevel.ItemsSource = levelNames;
                if (_levels.Count > 0)
                {
                    int sug = Helpers.CadGeometryService.DefaultLevelIndex(_doc, _levels);
                    CmbBaseLevel.SelectedIndex = sug;
                    // The top level defaults to the one after the suggested base but stays inside
                    // the list: with three levels and a suggested base index of 2, both combos
                    // select index 2.
                    CmbTopLevel.SelectedIndex = Math.Min(sug + 1, _levels.Count - 1);
                }
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The top level is not required, because walls are still created without it and
                // keep their unconnected height.
                if (CmbLayer.SelectedIndex < 0 || CmbWallType1.SelectedIndex < 0 || CmbBaseLevel.SelectedIndex < 0)
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_FillAll"));
                    return;
                }

                string layer = CmbLayer.SelectedItem?.ToString() ?? "";
                var allCurves = Helpers.CadGeometryService.GetCurvesFromLayer(_doc, _import, layer);
                if (allCurves.Count == 0)
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NoCurves"));
                    return;
                }

                var wallType = _wallTypes[CmbWallType1.SelectedIndex];
                var baseLevel = _levels[CmbBaseLevel.SelectedIndex];
                bool isStructural = ChkStructural.IsChecked == true;
                // Offsets are typed in millimetres and parsed with the current culture, and text
                // that fails to parse leaves 0. Dividing by 304.8 gives feet, Revit's internal
                // length unit.
                double.TryParse(TxtBaseOffset.Text, out double baseOffset);
                double.TryParse(TxtTopOffset.Text, out double topOffset);

                double baseOffsetFt = baseOffset / 304.8;
                double topOffsetFt = topOffset / 304.8;

                // Segmentos planos colapsados por eje + grosor desde el ancho
                var segments = Helpers.CadGeometryService.CollapseWallSegments(allCurves, 2.0);
                if (segments.Count == 0)
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NoCurves"));
                    return;
                }

                // Created once for the whole run, so its count of created types and its warnings
                // cover every segment for the final summary.
                var typeResolver = new RalnoVan.Acciones.Edificacion.MuroTypeResolver(_doc, 1);

                using (Transaction t = new Transaction(_doc, "Create Walls from CAD"))
                {
                    t.Start();
                    using (Helpers.BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
                    {
                    // Each segment has its own try, so a failing wall is logged and skipped while
                    // the rest are still created; created counts only walls actually returned.
                    int created = 0;
                    foreach (var segment in segments)
                    {
                        var line = segment.Line;
                        double createdWidthMm = segment.WidthMm;
                        try
                        {
                            // Line length is in Revit internal units (feet).
                            if (line.Length < 0.5) continue; // descarta muñones de bordes / esquinas

                            // El grosor del muro lo manda el ANCHO de la línea dibujada:
                            // si difiere del tipo elegido, se usa (o crea) un tipo del mismo
                            // familia con ese grosor exacto.
                            var resolvedType = createdWidthMm > 0.05 ? typeResolver.Resolve(wallType, createdWidthMm) : wallType;
                            // The 10.0 unconnected height remains when no top level is selected
                            // or the chosen top would not lie above the base. Otherwise the
                            // height-type parameter below ties the wall top to that level.
                            Wall wall = Wall.Create(_doc, line, resolvedType.Id, baseLevel.Id, 10.0, 0.0, false, isStructural);
                            if (wall != null)
                            {
                                // Base offset
                                wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.Set(baseOffsetFt);

                                // Top constraint
                                if (CmbTopLevel.SelectedIndex >= 0
                                    && _levels[CmbTopLevel.SelectedIndex].Elevation + topOffsetFt > baseLevel.Elevation + baseOffsetFt)
                                {
                                    var topLevel = _levels[CmbTopLevel.SelectedIndex];
                                    // Setting the height-type parameter to a level id makes the
                                    // wall top follow that level, and the top offset then applies
                                    // relative to it.
                                    wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(topLevel.Id);
                                    wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.Set(topOffsetFt);
                                }

                                created++;
                            }
                        }
                        catch (Exception ex)
                        {
                            Helpers.Log.Debug("WallModelingWindow.BtnOk_Click: " + ex.GetType().Name + ": " + ex.Message);
                        }
                    }

                    // The window closes on both paths before any message is shown. If the closing
                    // helper returns false, only the not-saved message appears and no summary is
                    // logged.
                    if (!Helpers.CierreDeTransaccion.Cerrar(t, "WallModeling")) { Close(); EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NotSaved")); return; }
                    Close();
                    string msg = $"{created} {Lang.Get("WallMod_Created")}";
                    if (typeResolver.Creados > 0) msg += $"\n{typeResolver.Creados} {Lang.Get("WallMod_TypesCreated")}";
                    foreach (string aviso in typeResolver.Avisos) msg += "\n" + aviso;
                    // The summary lists walls created, then types created when there are any, then
                    // each warning. It is shown, and logged on one line with its line breaks turned
                    // into " | ".
                    Helpers.Log.Info("WallModeling: " + msg.Replace("\n", " | "));
                    EvvilinDialog.Show("Evvilin", msg);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-segment tries, such as reading curves or creating the
                // transaction, end up here and are shown with their message.
                Helpers.Log.Error("WallModeling failed", ex);
                EvvilinDialog.Show(Lang.Get("Common_Error"), ex.Message);
            }
        }
    }
}
