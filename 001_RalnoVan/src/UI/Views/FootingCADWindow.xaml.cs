/*
 * Turns the curves on one layer of an imported CAD instance into footing placements. Each detected
 * shape gives a center, width, length and angle, and one footing instance is placed per shape at
 * the chosen level and offset. With auto-size on, each shape gets a type from CatalogBuilder whose
 * two user-picked parameters are set to that shape's width and length; otherwise the selected type
 * is used as is. Choosing a footing type refills both parameter combos. All placements share one
 * transaction, and a failing shape is counted instead of stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Services;

namespace RalnoVan.UI.Views
{
    public partial class FootingCADWindow : Window
    {
        private readonly Document _doc;
        private readonly ImportInstance _import;
        /// <summary>
        /// _foots and _levels are index-aligned with CmbFooting and CmbLevel.
        /// </summary>
        private List<FamilySymbol> _foots = new();
        private List<Level> _levels = new();

        public FootingCADWindow(UIDocument uidoc, ImportInstance import)
        {
            _doc = uidoc.Document;
            _import = import;
            InitializeComponent();
            // CargarDatos sets CmbFooting's index, which raises SelectionChanged, so the width and
            // length combos are already filled when Attach receives their names.
            CargarDatos();
            WindowConfigService.Attach(this, "CmbWidthParam", "CmbLengthParam");
        }

        private void CargarDatos()
        {
            var layers = CadGeometryService.GetLayerNames(_doc, _import);
            CmbLayer.ItemsSource = layers;
            CmbLayer.SelectedIndex = LayerNames.FindIndex(layers, LayerNames.Zapatas);

            _foots = CadGeometryService.GetSymbols(_doc, BuiltInCategory.OST_StructuralFoundation);
            // Showing "FamilyName: TypeName" keeps types with the same name in different families
            // apart.
            CmbFooting.ItemsSource = _foots.Select(f => $"{f.FamilyName}: {f.Name}").ToList();
            if (_foots.Count > 0) CmbFooting.SelectedIndex = 0;

            _levels = CadGeometryService.GetLevelsSorted(_doc);
            CmbLevel.ItemsSource = _levels.Select(l => l.Name).ToList();
            CmbLevel.SelectedIndex = CadGeometryService.DefaultLevelIndex(_doc, _levels);
        }

        private void CmbFooting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            using var _ = BusyOverlay.Show(Lang.Get("Busy_Working"));
            // Also guards against -1 when the selection is cleared; the earlier parameter lists
            // then stay in place.
            if (CmbFooting.SelectedIndex < 0 || CmbFooting.SelectedIndex >= _foots.Count) return;
            var parametros = CadGeometryService.GetSymbolParameterNames(_foots[CmbFooting.SelectedIndex]);
            CmbWidthParam.ItemsSource = parametros;
            CmbLengthParam.ItemsSource = parametros;
            if (parametros.Count > 0)
            {
                CmbWidthParam.SelectedIndex = 0;
                // Both combos share one list. Width takes the first name and length the second,
                // e.g. [A, B, C] gives A and B; with a single name, both point at it.
                CmbLengthParam.SelectedIndex = Math.Min(1, parametros.Count - 1);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CmbLayer.SelectedIndex < 0 || CmbFooting.SelectedIndex < 0 || CmbLevel.SelectedIndex < 0)
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_FillAll"));
                    return;
                }

                // The null-forgiving operators rest on the SelectedIndex check above.
                string layer = CmbLayer.SelectedItem!.ToString()!;
                var curves = CadGeometryService.GetCurvesFromLayer(_doc, _import, layer);
                if (curves.Count == 0) { EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NoCurves")); return; }

                // Each entry is deconstructed below as center point, width and length in feet, and
                // an angle that RotateElement takes in radians.
                var pts = CadGeometryService.CurvesToFootingDimensions(curves);
                if (pts.Count == 0) { EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NoLoops")); return; }

                var foot = _foots[CmbFooting.SelectedIndex];
                var level = _levels[CmbLevel.SelectedIndex];
                if (!double.TryParse(TxtOffset.Text, out double offsetMm)) offsetMm = 0;
                double offsetF = offsetMm / 304.8;
                // Either name is null when the type exposes no parameters and is passed on as is.
                string? widthParam = CmbWidthParam.SelectedItem?.ToString();
                string? lengthParam = CmbLengthParam.SelectedItem?.ToString();
                bool autoAjustar = ChkAutoSize.IsChecked == true;

                // One creator serves the whole run, so its Creados count and Avisos list
                // accumulate over every footing and feed the summary.
                var creador = new CatalogBuilder(_doc, CatalogDimensions.Both);

                using var t = new Transaction(_doc, "Zapatas desde CAD");
                t.Start();
                using var __ = BusyOverlay.Show(Lang.Get("Busy_Working"));

                // A symbol must be active before NewFamilyInstance can place it. Activating it
                // changes the document, so it happens after t.Start().
                if (!foot.IsActive) foot.Activate();
                int count = 0, fallidas = 0;
                foreach (var (center, anchoFt, largoFt, angulo) in pts)
                {
                    // Any exception for this shape, including type creation, increments fallidas.
                    // A null instance counts as neither created nor failed.
                    try
                    {
                        var typeUsado = autoAjustar
                            ? creador.FindOrCreateOverride(foot, new[] { (widthParam, anchoFt), (lengthParam, largoFt) },
                                $"{creador.LadoCm(anchoFt)}x{creador.LadoCm(largoFt)}")
                            : foot;
                        var instance = _doc.Create.NewFamilyInstance(center, typeUsado, level, StructuralType.Footing);
                        if (instance != null)
                        {
                            // Angles within 1e-4 rad of zero skip rotation. A failed rotation is
                            // only logged; the footing stays and is still counted.
                            if (Math.Abs(angulo) > 1e-4)
                            {
                                try
                                {
                                    // A vertical axis through the placement point makes the
                                    // footing turn in plan about its own insertion point.
                                    var axis = Line.CreateBound(center, center + XYZ.BasisZ);
                                    ElementTransformUtils.RotateElement(_doc, instance.Id, axis, angulo);
                                }
                                catch (Exception ex) { Log.Debug($"FootingCADWindow.BtnOk_Click: {ex.GetType().Name}: {ex.Message}"); }
                            }
                            // Tries the built-in offset parameters first, then looks up English
                            // and Spanish names; if none exists, the offset is not applied.
                            var offsetParam = instance.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM)
                                           ?? instance.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM)
                                           ?? instance.LookupParameter("Height Offset From Level")
                                           ?? instance.LookupParameter("Desfase de altura desde nivel");
                            offsetParam?.Set(offsetF);
                            count++;
                        }
                    }
                    catch (Exception ex) { fallidas++; Log.Debug($"FootingCADWindow.BtnOk_Click: {ex.GetType().Name}: {ex.Message}"); }
                }

                // On a failed close the window closes with the not-saved message and no summary.
                if (!CierreDeTransaccion.Cerrar(t, "FootingCAD")) { Close(); EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NotSaved")); return; }

                Close();
                // The summary lists created, failed and new-type counts plus each creator warning,
                // and is logged and shown.
                string msg = $"{count} {Lang.Get("FootingCAD_Created")}";
                if (fallidas > 0) msg += $"\n{fallidas} {Lang.Get("CAD_Failed")}";
                if (creador.Creados > 0) msg += $"\n{creador.Creados} {Lang.Get("FootingCAD_TypesCreated")}";
                foreach (var av in creador.Avisos) msg += $"\n{av}";
                Log.Info($"FootingCAD: {msg.Replace("\n", " | ")}");
                EvvilinDialog.Show("Evvilin", msg);
            }
            catch (Exception ex) { Log.Error("FootingCAD", ex); EvvilinDialog.Show(Lang.Get("Common_Error"), ex.Message); }
        }
    }
}
