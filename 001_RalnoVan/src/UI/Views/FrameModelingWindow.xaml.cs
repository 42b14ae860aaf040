/*
 * Builds structural beams from the curves on one layer of an imported CAD drawing, placing one
 * beam per detected axis on the chosen level inside a single transaction. LoadData fills the
 * combos at construction, and selecting a beam type fills the width and height parameter lists. On
 * accept, the metre inputs are converted to feet and axes come from DetectarEjes. Axes matching an
 * existing or just-created beam are skipped through MismoEje, and the new ids are joined by
 * UnirVigas before the transaction is closed. The counts are then written to the log.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Services;
using Evvilin.Core.Services;

namespace RalnoVan.UI.Views
{
    /// <summary>
    /// Modelado de marcos: crea vigas Revit a partir de las curvas de una capa
    /// de un DWG importado. Primero se detectan los ejes, después se crea una
    /// viga por eje y, como última etapa, se unen las vigas creadas.
    /// </summary>
    public partial class FrameModelingWindow : Window
    {
        private readonly Document _doc;
        /// <summary>
        /// These lists are index-aligned with the CmbBeamFamily and CmbLevel items, so a combo's
        /// SelectedIndex maps straight back to the Revit element.
        /// </summary>
        private List<FamilySymbol> _beamTypes = new List<FamilySymbol>();
        private List<Level> _levels = new List<Level>();
        private readonly ImportInstance _import;

        public FrameModelingWindow(UIDocument uidoc, ImportInstance import)
        {
            _doc = uidoc.Document;
            _import = import;
            InitializeComponent();
            // This runs after InitializeComponent because the named combos must already exist;
            // LoadData comes last so the first selection fills the parameter lists.
            WindowConfigService.Attach(this, nameof(CmbWidthParam), nameof(CmbHeightParam));
            LoadData();
        }

        // ──────────────────────────────── Carga ────────────────────────────────

        /// <summary>Carga capas, tipos de viga y niveles, preseleccionando los habituales.</summary>
        private void LoadData()
        {
            using (BusyOverlay.Show(Localization.Lang.Get("Busy_Working")))
            {
                var layers = CadGeometryService.GetLayerNames(_doc, _import);
                CmbLayer.ItemsSource = layers;
                CmbLayer.SelectedIndex = LayerNames.FindIndex(layers, LayerNames.Vigas);

                // _beamTypes is assigned before the combo is filled, because selecting index 0
                // fires CmbBeamFamily_SelectionChanged, whose bounds check reads this list.
                _beamTypes = CadGeometryService.GetSymbols(_doc, BuiltInCategory.OST_StructuralFraming);
                CmbBeamFamily.ItemsSource = _beamTypes.Select(f => $"{f.FamilyName}: {f.Name}").ToList();
                if (_beamTypes.Count > 0) CmbBeamFamily.SelectedIndex = 0;

                _levels = CadGeometryService.GetLevelsSorted(_doc);
                CmbLevel.ItemsSource = _levels.Select(l => l.Name).ToList();
                CmbLevel.SelectedIndex = CadGeometryService.DefaultLevelIndex(_doc, _levels);
            }
        }

        /// <summary>Al cambiar de familia, recarga los parámetros de ancho y alto.</summary>
        private void CmbBeamFamily_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            using (BusyOverlay.Show(Localization.Lang.Get("Busy_Working")))
            {
            // This guard also covers an empty type list or a cleared selection; returning inside
            // the using still disposes the overlay.
            if (CmbBeamFamily.SelectedIndex < 0 || CmbBeamFamily.SelectedIndex >= _beamTypes.Count) return;
            var type = _beamTypes[CmbBeamFamily.SelectedIndex];
            var numericas = CadGeometryService.GetSymbolParameterNames(type);
            CmbWidthParam.ItemsSource = numericas;
            CmbHeightParam.ItemsSource = numericas;
            if (numericas.Count > 0)
            {
                CmbWidthParam.SelectedIndex = 0;
                // The height defaults to the second numeric parameter, or shares the first when
                // only one exists: with three names width gets index 0 and height index 1, with
                // one name both get index 0.
                CmbHeightParam.SelectedIndex = System.Math.Min(1, numericas.Count - 1);
            }
            }
        }

        // ──────────────────────────────── Acciones ────────────────────────────────

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CmbLayer.SelectedIndex < 0 || CmbBeamFamily.SelectedIndex < 0 || CmbLevel.SelectedIndex < 0)
                {
                    EvvilinDialog.Show("Evvilin", Localization.Lang.Get("CAD_FillAll"));
                    return;
                }

                string layer = CmbLayer.SelectedItem?.ToString() ?? "";
                List<Curve> curvas = CadGeometryService.GetCurvesFromLayer(_doc, _import, layer);
                if (curvas.Count == 0)
                {
                    EvvilinDialog.Show("Evvilin", Localization.Lang.Get("CAD_NoCurves"));
                    return;
                }

                // A failed parse leaves 0, so an unreadable Z offset means no offset.
                double.TryParse(TxtZOffset.Text, out double zOffsetM);
                double.TryParse(TxtDepth.Text, out double profundidadM);
                // A zero or negative depth becomes 0, and that turns off automatic sizing further
                // down.
                if (profundidadM <= 0) profundidadM = 0.0;
                double.TryParse(TxtMinLength.Text, out double minLargoM);
                // An unreadable, zero or negative minimum length falls back to 0.30 m.
                if (minLargoM <= 0) minLargoM = 0.30;

                // Revit works in feet: 0.30 m / 0.3048 ≈ 0.984 ft.
                double zOffsetFt = zOffsetM / 0.3048;
                double profundidadFt = profundidadM / 0.3048;
                double minLargoFt = minLargoM / 0.3048;

                var ejes = DetectarEjes(curvas, ChkSingleLine.IsChecked == true, minLargoFt);
                if (ejes.Count == 0)
                {
                    EvvilinDialog.Show("Evvilin", Localization.Lang.Get("FrameMod_NoAxes"));
                    return;
                }

                var sym = _beamTypes[CmbBeamFamily.SelectedIndex];
                var level = _levels[CmbLevel.SelectedIndex];
                bool autoSize = ChkAutoSize.IsChecked == true;
                string widthParam = CmbWidthParam.SelectedItem?.ToString();
                string heightParam = CmbHeightParam.SelectedItem?.ToString();

                // Ejes ya presentes en el modelo, para poder re-importar sin duplicar.
                var existentes = ChkSkipExisting.IsChecked == true ? EjesExistentes() : new List<Line>();

                using (var trans = new Transaction(_doc, "Porticos desde CAD"))
                {
                    trans.Start();
                    using (BusyOverlay.Show(Localization.Lang.Get("Busy_Working")))
                    {
                    // An inactive symbol must be activated before instances are placed, and
                    // activation changes the document, so it happens inside the transaction.
                    if (!sym.IsActive) sym.Activate();

                    int vigasCreadas = 0, omitidas = 0, fallidas = 0;
                    // This resolver is shared across the loop, so its Creados count and Avisos
                    // messages gather over all beams for the summary.
                    var tipos = new CatalogBuilder(_doc, CatalogDimensions.Both);
                    var vigasCreadasIds = new List<ElementId>();
                    foreach (var (eje, seccion) in ejes)
                    {
                        // This check runs against the model's beams and against the axes added
                        // during this run, so duplicate axes within one drawing are also skipped.
                        bool yaExiste = existentes.Any(x => MismoEje(x, eje));
                        if (yaExiste) { omitidas++; continue; }

                        FamilySymbol usar = sym;
                        // Ancho = sección del eje, alto = profundidad indicada.
                        if (autoSize && seccion > 0.05 && profundidadM > 0 && !string.IsNullOrEmpty(widthParam) && !string.IsNullOrEmpty(heightParam))
                        {
                            // The type name joins tipos.LadoCm(seccion) with the depth in millimetres;
                            // a depth of 0.30 m gives "…x300".
                            usar = tipos.FindOrCreateOverride(sym, new[]
                            {
                                (widthParam, seccion),
                                (heightParam, profundidadFt)
                            }, string.Format("{0}x{1}", tipos.LadoCm(seccion), System.Math.Round(profundidadM * 1000.0)));
                        }

                        try
                        {
                            // A null instance counts as a failure without throwing.
                            var fi = _doc.Create.NewFamilyInstance(eje, usar, level, StructuralType.Beam);
                            if (fi == null) { fallidas++; continue; }
                            // Both end elevations get the same offset, so beams stay level; a
                            // missing parameter is skipped by the null-conditional call.
                            fi.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION)?.Set(zOffsetFt);
                            fi.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION)?.Set(zOffsetFt);
                            vigasCreadasIds.Add(fi.Id);
                            existentes.Add(eje);
                            vigasCreadas++;
                        }
                        catch (System.Exception ex)
                        {
                            // Catching each beam on its own lets one rejected axis leave the rest
                            // of the batch intact.
                            Log.Warn("FrameModeling: no se pudo crear la viga - " + ex.Message);
                            fallidas++;
                        }
                    }

                    // Unión de las vigas creadas.
                    if (ChkNoJoin.IsChecked != true && vigasCreadasIds.Count > 1)
                        UnirVigas(vigasCreadasIds);

                    if (!RalnoVan.Helpers.CierreDeTransaccion.Cerrar(trans, "FrameModeling"))
                    {
                        // On a failed close the window still closes and the user is told nothing
                        // was saved.
                        Close(); EvvilinDialog.Show("Evvilin", Localization.Lang.Get("CAD_NotSaved")); return;
                    }

                    Close();
                    string msg = $"{vigasCreadas} {Localization.Lang.Get("FrameMod_Created")}";
                    if (tipos.Creados > 0) msg += $"\n{tipos.Creados} {Localization.Lang.Get("ColMod_TypesCreated")}";
                    foreach (var a in tipos.Avisos) msg += "\n" + a;
                    if (omitidas > 0) msg += $"\n{omitidas} {Localization.Lang.Get("FrameMod_Skipped")}";
                    if (fallidas > 0) msg += $"\n{fallidas} {Localization.Lang.Get("FrameMod_Failed")}";
                    // Line breaks become " | " so the whole summary fits on one log line.
                    Log.Info("FrameModeling: " + msg.Replace("\n", " | "));
                    EvvilinDialog.Show("Evvilin", msg);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // An exception thrown inside the using blocks disposes the transaction without a
                // commit, and Revit rolls back the uncommitted changes.
                Log.Error("FrameModeling failed", ex);
                EvvilinDialog.Show(Localization.Lang.Get("Common_Error"), ex.Message);
            }
        }

        /// <summary>
        /// Detecta los ejes de una lista de curvas: primero agrupando las líneas
        /// y, si no sale ningún eje, a partir de las curvas sueltas.
        /// </summary>
        /// <returns>Cada eje junto con su sección.</returns>
        private static List<(Line eje, double seccionM)> DetectarEjes(
            List<Curve> curves, bool lineaUnica, double minLargoFt)
        {
            // Each entry pairs an axis with the second value returned by FitAll, or 0.0
            // for fallback axes.
            var resultado = new List<(Line, double)>();

            // Se intenta primero agrupar las líneas; si no sale ningún eje, se usan
            // las curvas sueltas.
            if (!lineaUnica)
            {
                // Grouping is skipped when single-line drawing is checked; only lines at least
                // minLargoFt long are kept, so with 0.984 ft a 0.9 ft line is dropped.
                foreach (var (ln, con) in CadGeometryService.FitAll(curves, 4.0))
                {
                    if (ln.Length >= minLargoFt) resultado.Add((ln, con));
                }
            }

            // The fallback runs when grouping was skipped or produced nothing after the length
            // filter.
            if (resultado.Count == 0)
            {
                foreach (var ln in CadGeometryService.GetLines(curves, 0.05))
                    if (ln.Length >= minLargoFt) resultado.Add((ln, 0.0));
            }

            return resultado;
        }

        /// <summary>Ejes de las vigas que ya existen en el documento.</summary>
        private List<Line> EjesExistentes()
        {
            var lista = new List<Line>();
            try
            {
                // Only placed framing instances are collected, leaving out types.
                var vigas = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_StructuralFraming)
                    .WhereElementIsNotElementType()
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>();

                foreach (var v in vigas)
                {
                    // Only beams located by a straight line are kept; curved beams and beams
                    // without a location curve are ignored.
                    if (v.Location is LocationCurve lc && lc.Curve is Line ln)
                        lista.Add(ln);
                }
            }
            catch (System.Exception ex)
            {
                // On failure the beams read so far are still returned, so the duplicate check may
                // be partial.
                Log.Warn("FrameModeling: no se pudieron leer las vigas existentes - " + ex.Message);
            }
            return lista;
        }

        /// <summary>True si dos ejes corresponden a la misma viga, en un sentido o en el otro.</summary>
        private static bool MismoEje(Line a, Line b)
        {
            // The tolerance is 0.05 m in feet, about 0.164 ft.
            const double tol = 0.05 / 0.3048;
            var a0 = a.GetEndPoint(0); var a1 = a.GetEndPoint(1);
            var b0 = b.GetEndPoint(0); var b1 = b.GetEndPoint(1);
            bool mismoSentido = CadGeometryService.Distancia(a0, b0) < tol && CadGeometryService.Distancia(a1, b1) < tol;
            bool sentidoInverso = CadGeometryService.Distancia(a0, b1) < tol && CadGeometryService.Distancia(a1, b0) < tol;
            // Both endpoints must match, in the same or reversed order; lines that overlap but end
            // elsewhere count as different axes.
            return mismoSentido || sentidoInverso;
        }

        /// <summary>
        /// Une las vigas recién creadas. Las uniones que Revit rechace se omiten
        /// y se deja constancia en el log.
        /// </summary>
        private void UnirVigas(List<ElementId> ids)
        {
            // Ids are resolved again and nulls are dropped, so elements missing from the document
            // are not passed to the join.
            var vigas = ids.Select(id => _doc.GetElement(id)).Where(e => e != null).ToList();
            var avisos = new JoinResult();
            JoinBatchService.JoinFamiliesMatrixGpt(_doc, vigas, true,
                JoinRules.Auto(), avisos, null, true);
            // Only the count of joins Revit rejected is logged; those rejections do not stop the
            // beam creation.
            if (avisos.Fallidos > 0)
                Log.Warn($"FrameModeling: {avisos.Fallidos} uniones omitidas por Revit");
        }
    }
}
