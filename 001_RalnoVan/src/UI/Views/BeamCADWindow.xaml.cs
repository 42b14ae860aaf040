/*
 * Builds structural beams from the curves on one layer of an imported drawing. The constructor
 * fills the combos from the import's layers, the document's beam family types and its sorted
 * levels. Picking a type loads its parameter names as the width and height choices. Accept reads
 * the chosen layer's curves and pairs each with a width, taken from CadGeometryService.FitAll when
 * auto-size is on or left at zero otherwise. Inside one transaction it creates a beam per pair,
 * choosing the type through GetBeamType and a shared CatalogBuilder, then can join the new beams
 * before closing the transaction and logging a summary.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Crea vigas a partir de las curvas de una capa de un CAD importado. La ventana abre y
    /// cierra su propia transacción; el resumen del resultado se registra en el log.
    /// </summary>
    public partial class BeamCADWindow : Window
    {
        private readonly Document _doc;
        private readonly ImportInstance _import;

        /// <summary>
        /// Kept in the same order as CmbBeam's display strings, so CmbBeam.SelectedIndex indexes
        /// this list directly.
        /// </summary>
        private List<FamilySymbol> _beams = new List<FamilySymbol>();
        /// <summary>
        /// Parallel to CmbLevel's items in the same way; CmbLevel.SelectedIndex is used as an index
        /// here.
        /// </summary>
        private List<Level> _levels = new List<Level>();

        public BeamCADWindow(UIDocument uidoc, ImportInstance import)
        {
            _doc = uidoc.Document;
            _import = import;

            // InitializeComponent must run first because CargarDatos writes to the named controls.
            InitializeComponent();
            CargarDatos();
            WindowConfigService.Attach(this, new[] { "CmbWidthParam", "CmbHeightParam" }); // Recordar posición y tamaño
        }

        private void CargarDatos()
        {
            var layers = CadGeometryService.GetLayerNames(_doc, _import);
            CmbLayer.ItemsSource = layers;
            CmbLayer.SelectedIndex = LayerNames.FindIndex(layers, LayerNames.Vigas);

            _beams = CadGeometryService.GetSymbols(_doc, BuiltInCategory.OST_StructuralFraming);
            CmbBeam.ItemsSource = _beams
                .Select(f => f.FamilyName + ": " + f.Name)
                .ToList();
            // Setting index 0 raises CmbBeam_SelectionChanged, which fills the width and height
            // parameter combos; with no types the index stays -1 and Accept refuses to run.
            if (_beams.Count > 0) CmbBeam.SelectedIndex = 0;

            _levels = CadGeometryService.GetLevelsSorted(_doc);
            CmbLevel.ItemsSource = _levels.Select(l => l.Name).ToList();

            CmbLevel.SelectedIndex = CadGeometryService.DefaultLevelIndex(_doc, _levels);
        }

        // Al cambiar de viga, cargar los parámetros de ese tipo para elegir ancho y alto.
        private void CmbBeam_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
                // Guards against a cleared selection (-1) or an index outside _beams while the
                // items are being replaced.
                if (CmbBeam.SelectedIndex < 0 || CmbBeam.SelectedIndex >= _beams.Count) return;

                var paramNames = CadGeometryService.GetSymbolParameterNames(_beams[CmbBeam.SelectedIndex]);
                CmbWidthParam.ItemsSource = paramNames;
                CmbHeightParam.ItemsSource = paramNames;

                if (paramNames.Count > 0)
                {
                    CmbWidthParam.SelectedIndex = 0;
                    // Width takes the first parameter and height the second; with only one
                    // parameter both point at index 0.
                    CmbHeightParam.SelectedIndex = Math.Min(1, paramNames.Count - 1);
                }
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any unselected combo (-1) stops here, before the lists are indexed.
                if (CmbLayer.SelectedIndex < 0 || CmbBeam.SelectedIndex < 0 || CmbLevel.SelectedIndex < 0)
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_FillAll"));
                    return;
                }

                string layer = CmbLayer.SelectedItem.ToString();
                List<Curve> curves = CadGeometryService.GetCurvesFromLayer(_doc, _import, layer);

                if (curves.Count == 0)
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NoCurves"));
                    return;
                }

                var baseSymbol = _beams[CmbBeam.SelectedIndex];
                Level level = _levels[CmbLevel.SelectedIndex];

                // An unparsable entry falls back to 0 mm of offset and 500 mm of depth instead of
                // raising an error.
                if (!double.TryParse(TxtZOffset.Text, out double zOffsetMm)) zOffsetMm = 0;
                if (!double.TryParse(TxtDepth.Text, out double depthMm)) depthMm = 500;
                // Revit stores lengths in feet and 304.8 mm make one foot, so the 500 mm default
                // becomes about 1.64 ft.
                double zOffsetFt = zOffsetMm / 304.8;
                double depthFt = depthMm / 304.8;

                string wParam = CmbWidthParam.SelectedItem?.ToString();
                string hParam = CmbHeightParam.SelectedItem?.ToString();
                bool autoSize = ChkAutoSize.IsChecked == true;

                // The using declaration disposes the transaction when the method's scope ends,
                // after the commit path below.
                using var t = new Transaction(_doc, "Vigas desde CAD");
                t.Start();

                using (BusyOverlay.Show(Lang.Get("Busy_Working")))
                {
                    // Revit needs a family symbol to be active before instances of it can be
                    // placed.
                    if (!baseSymbol.IsActive) baseSymbol.Activate();

                    // Con auto-tamaño cada eje ajustado trae su ancho; si no, las curvas se crean tal cual.
                    var beamsData = new List<(Curve Curve, double WidthFt)>();

                    // Auto-size needs both parameter names; without them every curve keeps width
                    // 0, and GetBeamType then returns the base type.
                    if (autoSize && !string.IsNullOrEmpty(wParam) && !string.IsNullOrEmpty(hParam))
                    {
                        // Fitted pairs are added as returned, with no minimum-length filter.
                        var items = CadGeometryService.FitAll(curves, 3.0);
                        foreach (var (line, width) in items)
                        {
                            beamsData.Add((line, width));
                        }

                        // Sin ejes ajustados: crear las curvas tal cual.
                        if (beamsData.Count == 0)
                        {
                            // Curves under 0.5 ft (about 152 mm) are dropped here and in the
                            // branch below.
                            foreach (var c in curves) if (c.Length >= 0.5) beamsData.Add((c, 0));
                        }
                    }
                    else
                    {
                        foreach (var c in curves) if (c.Length >= 0.5) beamsData.Add((c, 0));
                    }

                    int creados = 0, fallados = 0;

                    // One builder serves the whole batch; its Creados count and Avisos messages
                    // feed the summary.
                    var catalog = new CatalogBuilder(_doc, CatalogDimensions.Both);

                    var createdIds = new List<ElementId>();

                    foreach (var item in beamsData)
                    {
                        Curve c = item.Curve;
                        double width = item.WidthFt;
                        // Each beam has its own try, so one failure adds to fallados and the loop
                        // moves on to the next curve.
                        try
                        {
                            FamilySymbol sym = GetBeamType(baseSymbol, autoSize, wParam, hParam, catalog, width, depthMm, depthFt);

                            var fi = _doc.Create.NewFamilyInstance(c, sym, level, Autodesk.Revit.DB.Structure.StructuralType.Beam);
                            if (fi != null)
                            {
                                // Both ends get the same offset, so the beam keeps the slope of
                                // its source curve and is raised or lowered as a whole.
                                fi.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION)?.Set(zOffsetFt);
                                fi.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION)?.Set(zOffsetFt);
                                createdIds.Add(fi.Id);
                                creados++;
                            }
                        }
                        catch (Exception exB)
                        {
                            fallados++;
                            RalnoVan.Helpers.Log.Debug($"{nameof(BeamCADWindow)}.{nameof(GetBeamType)}: {exB.GetType().Name}: {exB.Message}");
                        }
                    }

                    // Joining needs at least two beams; the ids are resolved again and any that no
                    // longer return an element are dropped.
                    if (ChkAutoJoin.IsChecked == true && createdIds.Count > 1)
                    {
                        List<Element> toJoin = createdIds.Select(id => _doc.GetElement(id)).Where(o => o != null).ToList();
                        var joinResult = new JoinResult();
                        JoinBatchService.JoinFamiliesMatrixGpt(_doc, toJoin, joinGeometry: true, JoinRules.Auto(), joinResult, null, true);
                        if (joinResult.Fallidos > 0)
                            Log.Debug($"BeamCADWindow: {joinResult.Fallidos} uniones omitidas por Revit");
                    }

                    // If Cerrar reports failure, the window closes and the user is told nothing
                    // was saved; no summary is logged.
                    if (!CierreDeTransaccion.Cerrar(t, "BeamCAD"))
                    {
                        Close();
                        EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NotSaved"));
                        return;
                    }

                    // The window closes before the summary is built, and the summary is logged
                    // and shown.
                    Close();

                    // For example, 3 created and 1 failed gives two lines, logged as "3 … | 1 …"
                    // once the newlines are replaced.
                    string resumen = $"{creados} {Lang.Get("BeamCAD_Created")}";
                    if (fallados > 0) resumen += $"\n{fallados} {Lang.Get("CAD_Failed")}";
                    if (catalog.Creados > 0) resumen += $"\n{catalog.Creados} {Lang.Get("FootingCAD_TypesCreated")}";
                    foreach (string avisoSeccion in catalog.Avisos) resumen += "\n" + avisoSeccion;
                    RalnoVan.Helpers.Log.Info($"BeamCAD: {resumen.Replace("\n", " | ")}");
                    EvvilinDialog.Show("Evvilin", resumen);
                }
            }
            catch (Exception ex)
            {
                // Anything thrown outside the per-beam loop lands here, including errors from
                // reading the layer's curves.
                Log.Error("BeamCAD", ex);
                EvvilinDialog.Show(Lang.Get("Common_Error"), ex.Message);
            }
        }

        /// <summary>
        /// Si auto-tamaño está activado, busca o crea un subtipo de la viga con el ancho detectado
        /// y el peralte indicado. Caso contrario (o si el ancho es ~0) devuelve la viga original.
        /// </summary>
        private FamilySymbol GetBeamType(FamilySymbol baseSymbol, bool autoSize, string wParam, string hParam,
            CatalogBuilder catalog, double widthFt, double depthMm, double depthFt)
        {
            // Widths under 0.05 ft (about 15 mm) count as undetected, so a width of 0 keeps the
            // base type; with depth 500 the new type's name ends in "x500".
            if (!autoSize || widthFt < 0.05) return baseSymbol;
            return catalog.FindOrCreateOverride(baseSymbol, new[] { (wParam, widthFt), (hParam, depthFt) },
                $"{catalog.LadoCm(widthFt)}x{depthMm}");
        }
    }
}
