/*
 * Turns the lines on one layer of an imported CAD instance into Revit pipes or ducts placed at a
 * chosen level plus an offset. LoadData fills the layer, level and mode combos; the mode combo
 * drives RefreshTypes, which swaps the type and system lists for the chosen discipline, and
 * BtnOk_Click then reads the selections by index into those same lists. All runs are created in
 * one transaction, optionally skipping ones that match existing runs and optionally joining the
 * new runs through ConectarTramos before the transaction is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using RalnoVan.Helpers;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RalnoVan.UI.Views
{
    public partial class MEPCADWindow : Window
    {
        private readonly Autodesk.Revit.DB.Document _doc;
        private readonly Autodesk.Revit.DB.ImportInstance _import;
        /// <summary>
        /// _types and _systems are rebuilt by RefreshTypes and must stay in the same order as the
        /// names shown in CmbType and CmbSystem, because BtnOk_Click indexes them by SelectedIndex;
        /// _levels plays the same role for CmbLevel.
        /// </summary>
        private List<Autodesk.Revit.DB.Element> _types = new List<Autodesk.Revit.DB.Element>();
        private List<Autodesk.Revit.DB.Element> _systems = new List<Autodesk.Revit.DB.Element>();
        private List<Autodesk.Revit.DB.Level> _levels = new List<Autodesk.Revit.DB.Level>();

        /// <summary>
        /// Endpoint tolerance in feet, Revit's internal length unit, applied by MismoTramo to both
        /// endpoints of a run.
        /// </summary>
        private const double TolUnionFt = 0.03280839895013123;

        public MEPCADWindow(Autodesk.Revit.UI.UIDocument uidoc, Autodesk.Revit.DB.ImportInstance import)
        {
            _doc = uidoc.Document;
            _import = import;
            InitializeComponent();
            WindowConfigService.Attach(this);
            // LoadData runs after InitializeComponent because it writes into the combos created
            // there, and after _doc and _import are set because it queries them.
            LoadData();
        }

        private void LoadData()
        {
            using (BusyOverlay.Show(RalnoVan.Localization.Lang.Get("Busy_Working")))
            {
                List<string> layers = CadGeometryService.GetLayerNames(_doc, _import);
                CmbLayer.ItemsSource = layers;
                // If the returned index selects no layer, BtnOk_Click later rejects the empty
                // choice.
                CmbLayer.SelectedIndex = LayerNames.FindIndex(layers, LayerNames.Tuberias);

                _levels = CadGeometryService.GetLevelsSorted(_doc);
                CmbLevel.ItemsSource = _levels.Select(l => l.Name).ToList();
                CmbLevel.SelectedIndex = CadGeometryService.DefaultLevelIndex(_doc, _levels);

                // Setting the mode to pipes can raise SelectionChanged and refresh the lists
                // itself; the explicit call below fills them even when no change event fires.
                CmbMode.SelectedIndex = 0;
                RefreshTypes();
            }
        }

        /// <summary>
        /// Index 0 is the Tuberías item; any other value, including -1 with nothing selected,
        /// counts as duct mode.
        /// </summary>
        private bool IsPipeMode
        {
            get { return CmbMode.SelectedIndex == 0; }
        }

        private void CmbMode_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            RefreshTypes();
        }

        private void RefreshTypes()
        {
            // CmbMode's handler can run while the markup is still loading, before CmbType and
            // CmbSystem exist, so the refresh waits until both are created.
            if (CmbType == null || CmbSystem == null) return;
            _types = IsPipeMode ? MEPHelper.GetPipeTypes(_doc) : MEPHelper.GetDuctTypes(_doc);
            _systems = IsPipeMode ? MEPHelper.GetPipingSystemTypes(_doc) : MEPHelper.GetDuctSystemTypes(_doc);
            CmbType.ItemsSource = _types.Select(t => t.Name).ToList();
            CmbSystem.ItemsSource = _systems.Select(s => s.Name).ToList();
            // With no types or systems the combos are left unselected, which BtnOk_Click reports
            // as missing types.
            if (_types.Count > 0) CmbType.SelectedIndex = 0;
            if (_systems.Count > 0) CmbSystem.SelectedIndex = 0;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) { Close(); }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CmbLayer.SelectedIndex < 0 || CmbLevel.SelectedIndex < 0)
                {
                    EvvilinDialog.Show("Evvilin", RalnoVan.Localization.Lang.Get("CAD_FillAll"));
                    return;
                }
                if (_types.Count == 0 || _systems.Count == 0 || CmbType.SelectedIndex < 0 || CmbSystem.SelectedIndex < 0)
                {
                    EvvilinDialog.Show("Evvilin", RalnoVan.Localization.Lang.Get("Mep_NoTypes"));
                    return;
                }

                string layer = CmbLayer.SelectedItem.ToString();
                List<Autodesk.Revit.DB.Curve> allCurves = CadGeometryService.GetCurvesFromLayer(_doc, _import, layer);
                if (allCurves.Count == 0)
                {
                    EvvilinDialog.Show("Evvilin", RalnoVan.Localization.Lang.Get("CAD_NoCurves"));
                    return;
                }

                // Un tramo MEP solo admite una recta. Los arcos/elipses se omiten.
                List<Autodesk.Revit.DB.Line> lines = CadGeometryService.GetLines(allCurves, 0.05)
                    .Where(l => l.Length > 0.1).ToList();
                // Lines of 0.1 ft or less were dropped above, so a layer holding only tiny
                // segments also ends here.
                if (lines.Count == 0)
                {
                    EvvilinDialog.Show("Evvilin", RalnoVan.Localization.Lang.Get("Mep_NoRuns"));
                    return;
                }

                // The indices map straight into the lists the combos were built from; the checks
                // above ensure they are non-negative.
                Autodesk.Revit.DB.ElementId typeId = _types[CmbType.SelectedIndex].Id;
                Autodesk.Revit.DB.ElementId systemId = _systems[CmbSystem.SelectedIndex].Id;
                Autodesk.Revit.DB.Level level = _levels[CmbLevel.SelectedIndex];

                double sizeMm;
                // Both fields parse with the current culture; an invalid or non-positive diameter
                // falls back to 50 mm, an invalid height to 0 m, and a negative height is kept and
                // places runs below the level.
                if (!double.TryParse(TxtDiameter.Text, out sizeMm) || sizeMm <= 0) sizeMm = 50;
                double altura;
                if (!double.TryParse(TxtHeight.Text, out altura)) altura = 0;

                // Millimetres and metres become feet: 50 mm / 304.8 ≈ 0.164 ft, and with a level
                // at 10 ft a 2.5 m offset gives 10 + 2.5 / 0.3048 ≈ 18.20 ft.
                double sizeFt = sizeMm / 304.8;
                double elevationFt = level.Elevation + altura / 0.3048;

                // Con la casilla marcada se leen los tramos ya presentes para omitir los que
                // coinciden con la misma geometría.
                List<Line> existentes = ChkSkipExisting.IsChecked == true
                    ? TramosExistentes()
                    : new List<Line>();

                // The existing runs were read before the transaction starts, so that list reflects
                // the model as it was before this command.
                using (Transaction t = new Transaction(_doc, "MEP desde CAD"))
                {
                    t.Start();
                    using (BusyOverlay.Show(RalnoVan.Localization.Lang.Get("Busy_Working")))
                    {
                        int created = 0;
                        int skipped = 0;
                        int failed = 0;
                        List<MEPCurve> mepCurves = new List<MEPCurve>();

                        foreach (Autodesk.Revit.DB.Line line in lines)
                        {
                            // Only X and Y come from the CAD line; every run is set to
                            // elevationFt, so sloped CAD lines become horizontal runs.
                            Autodesk.Revit.DB.XYZ p0 = new Autodesk.Revit.DB.XYZ(line.GetEndPoint(0).X, line.GetEndPoint(0).Y, elevationFt);
                            Autodesk.Revit.DB.XYZ p1 = new Autodesk.Revit.DB.XYZ(line.GetEndPoint(1).X, line.GetEndPoint(1).Y, elevationFt);

                            // Each run is compared in both directions against existing runs and
                            // against those already created earlier in this loop.
                            if (existentes.Any(x => MismoTramo(x, p0, p1)))
                            {
                                skipped++;
                                continue;
                            }

                            try
                            {
                                Autodesk.Revit.DB.MEPCurve mep;
                                // Both factories take the system type before the element type,
                                // then the level and the two endpoints.
                                if (!IsPipeMode)
                                    mep = Autodesk.Revit.DB.Mechanical.Duct.Create(_doc, systemId, typeId, level.Id, p0, p1);
                                else
                                    mep = Autodesk.Revit.DB.Plumbing.Pipe.Create(_doc, systemId, typeId, level.Id, p0, p1);

                                if (mep == null) { failed++; continue; }

                                // El parámetro de tamaño difiere por disciplina (diámetro de tubería / de ducto).
                                BuiltInParameter bip = IsPipeMode ? BuiltInParameter.RBS_PIPE_DIAMETER_PARAM : BuiltInParameter.RBS_CURVE_DIAMETER_PARAM;
                                Autodesk.Revit.DB.Parameter pSize = mep.get_Parameter(bip);
                                // If the size parameter is missing or read-only for this type, the
                                // run keeps its type's size and still counts as created.
                                if (pSize != null && !pSize.IsReadOnly) pSize.Set(sizeFt);

                                mepCurves.Add(mep);
                                // Adding the new run to existentes makes a later duplicate line on
                                // the same layer count as skipped, even when ChkSkipExisting is
                                // unchecked and the list started empty.
                                existentes.Add(Autodesk.Revit.DB.Line.CreateBound(p0, p1));
                                created++;
                            }
                            catch (Exception ex)
                            {
                                // A run that throws is logged and counted as failed; the remaining
                                // runs continue in the same transaction.
                                Log.Warn("MEPCAD: no se pudo crear el tramo - " + ex.Message);
                                failed++;
                            }
                        }

                        // Los fittings se generan dentro de la misma transacción.
                        int fittings = 0;
                        // Connecting needs at least two new runs; the returned count is used only
                        // for the summary.
                        if (ChkConectar.IsChecked == true && mepCurves.Count > 1)
                        {
                            fittings = ConectarTramos(mepCurves);
                        }
                        // If Cerrar reports failure the window still closes and a not-saved
                        // message is shown instead of the summary.
                        if (!CierreDeTransaccion.Cerrar(t, "MEPCAD"))
                        {
                            Close();
                            EvvilinDialog.Show("Evvilin", RalnoVan.Localization.Lang.Get("CAD_NotSaved"));
                            return;
                        }

                        Close();
                        // The summary always gives created runs and adds fittings, skipped and
                        // failed counts only when non-zero; newlines become ' | ' for the log.
                        string msg = created + " " + RalnoVan.Localization.Lang.Get("Mep_Created");
                        if (fittings > 0) msg += "\n" + fittings + " " + RalnoVan.Localization.Lang.Get("Mep_Fittings");
                        if (skipped > 0) msg += "\n" + skipped + " " + RalnoVan.Localization.Lang.Get("Mep_Skipped");
                        if (failed > 0) msg += "\n" + failed + " " + RalnoVan.Localization.Lang.Get("Mep_Failed");
                        Log.Info("MEPCAD: " + msg.Replace("\n", " | "));
                        EvvilinDialog.Show("Evvilin", msg);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from validation, geometry reading or creation all end here; one
                // thrown inside the transaction leaves it to the using block's Dispose without
                // passing through Cerrar.
                Log.Error("MEPCAD failed", ex);
                EvvilinDialog.Show(RalnoVan.Localization.Lang.Get("Common_Error"), ex.Message);
            }
        }

        /// <summary>Líneas de los tramos MEP ya existentes en el modelo (de la disciplina elegida).</summary>
        private List<Autodesk.Revit.DB.Line> TramosExistentes()
        {
            List<Autodesk.Revit.DB.Line> lines = new List<Autodesk.Revit.DB.Line>();
            try
            {
                // The category follows the mode at call time, so only runs of the discipline being
                // created are compared.
                BuiltInCategory bic = IsPipeMode ? BuiltInCategory.OST_PipeCurves : BuiltInCategory.OST_DuctCurves;
                IEnumerable<Element> existing = new FilteredElementCollector(_doc).OfCategory(bic).WhereElementIsNotElementType().Cast<Element>();
                foreach (Element el in existing)
                {
                    Autodesk.Revit.DB.LocationCurve loc = el.Location as Autodesk.Revit.DB.LocationCurve;
                    Autodesk.Revit.DB.Line l;
                    // Elements without a LocationCurve, or whose curve is not a straight Line, are
                    // ignored.
                    if (loc != null && (l = loc.Curve as Autodesk.Revit.DB.Line) != null)
                        lines.Add(l);
                }
            }
            catch (Exception ex)
            {
                // A read error is logged and the lines gathered so far are returned, so creation
                // goes on with a partial or empty list.
                Log.Warn("MEPCAD: no se pudieron leer los tramos existentes - " + ex.Message);
            }
            return lines;
        }

        /// <summary>
        /// Joins the new runs two by two: where an open end of one run meets an open end of another
        /// (within TolUnionFt) and they are not in line, an elbow is placed. Returns the fittings made.
        /// </summary>
        private int ConectarTramos(List<MEPCurve> tramos)
        {
            int fittings = 0;
            for (int i = 0; i < tramos.Count; i++)
                for (int j = i + 1; j < tramos.Count; j++)
                {
                    foreach (Connector a in tramos[i].ConnectorManager.Connectors)
                        foreach (Connector b in tramos[j].ConnectorManager.Connectors)
                        {
                            if (a.IsConnected || b.IsConnected || a.Origin.DistanceTo(b.Origin) > TolUnionFt) continue;
                            if (Math.Abs(Direccion(tramos[i]).DotProduct(Direccion(tramos[j]))) > 0.999) continue;
                            try
                            {
                                if (_doc.Create.NewElbowFitting(a, b) != null) fittings++;
                            }
                            catch (Exception ex) { Log.Debug("MEPCAD.ConectarTramos: " + ex.Message); }
                        }
                }
            return fittings;
        }

        private static XYZ Direccion(MEPCurve tramo) =>
            tramo.Location is LocationCurve lc && lc.Curve is Line l ? l.Direction : XYZ.Zero;

        private static bool MismoTramo(Autodesk.Revit.DB.Line existente, Autodesk.Revit.DB.XYZ a, Autodesk.Revit.DB.XYZ b)
        {
            Autodesk.Revit.DB.XYZ e0 = existente.GetEndPoint(0), e1 = existente.GetEndPoint(1);
            // Both endpoints must lie within TolUnionFt, in the same or reversed order: an
            // existing run from (0,0,z) to (10,0,z) matches a new one from (10,0,z) to (0,0,z).
            // Distances are 3D, so a run at another height does not match, and a run overlapping
            // only part of an existing one is not skipped.
            bool mismo = e0.DistanceTo(a) < TolUnionFt && e1.DistanceTo(b) < TolUnionFt;
            bool invertido = e0.DistanceTo(b) < TolUnionFt && e1.DistanceTo(a) < TolUnionFt;
            return mismo || invertido;
        }
    }
}
