/*
 * Reads the curves of a linked CAD import grouped by layer, lets the user pick a layer, a lighting
 * fixture type and a level, and on confirmation turns that layer's curves into fixture positions
 * and places one instance at each. LoadData fills the three combo boxes when the window opens.
 * BtnOk_Click parses the metric inputs, converts them to feet and calls DetectarLuminarias, which
 * relies on CentroideDe and GiroDominante. It can also gather existing fixture positions, then
 * places every instance through Colocar inside one transaction. _capas and _curvasPorCapa must
 * stay in step, since the layer combo's index picks a layer name that is then used to look up its
 * curves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using System.Windows;

namespace RalnoVan.UI.Views
{
    public partial class LightingCADWindow : Window
    {
        private readonly Document _doc;
        private readonly ImportInstance _import;
        /// <summary>
        /// Curves of the import keyed by layer name, filled once in LoadData and read again in
        /// BtnOk_Click.
        /// </summary>
        private Dictionary<string, List<Curve>> _curvasPorCapa = new Dictionary<string, List<Curve>>();
        /// <summary>
        /// Layer names sorted alphabetically, in the same order as CmbLayer's items, so a selected
        /// index maps straight to a key of _curvasPorCapa.
        /// </summary>
        private List<string> _capas = new List<string>();
        /// <summary>
        /// Fixture types in the same order as CmbFamily's items, sorted by family name and then
        /// type name.
        /// </summary>
        private List<FamilySymbol> _luminarias = new List<FamilySymbol>();
        /// <summary>
        /// Levels in the order shown in CmbLevel, so its SelectedIndex indexes this list.
        /// </summary>
        private List<Level> _levels = new List<Level>();

        public LightingCADWindow(Autodesk.Revit.UI.UIDocument uidoc, ImportInstance import)
        {
            _doc = uidoc.Document;
            _import = import;
            InitializeComponent();
            WindowConfigService.Attach(this);
            // LoadData must run after InitializeComponent because it fills the named combo boxes.
            LoadData();
        }

        private void LoadData()
        {
            // The overlay is disposed at the end of the using block, so it stays up while all
            // three lists load.
            using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
            {
            _curvasPorCapa = CadGeometryService.CurvasPorCapa(_doc, _import);
            _capas = _curvasPorCapa.Keys.OrderBy(k => k).ToList();
            // Each entry shows the layer name followed by its curve count, such as "(42)". The
            // text is never parsed back; only the index is used.
            CmbLayer.ItemsSource = _capas.Select(c => $"{c}   ({_curvasPorCapa[c].Count})").ToList();
            CmbLayer.SelectedIndex = LayerNames.FindIndex(_capas, LayerNames.Luminarias);

            _luminarias = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_LightingFixtures)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .OrderBy(fs => fs.FamilyName + " " + fs.Name)
                .ToList();
            CmbFamily.ItemsSource = _luminarias.Select(f => f.FamilyName + ": " + f.Name).ToList();
            // With no fixture types the combo stays unselected, and BtnOk_Click then reports that
            // no families exist.
            if (_luminarias.Count > 0) CmbFamily.SelectedIndex = 0;

            _levels = CadGeometryService.GetLevelsSorted(_doc);
            CmbLevel.ItemsSource = _levels.Select(l => l.Name).ToList();
            CmbLevel.SelectedIndex = CadGeometryService.DefaultLevelIndex(_doc, _levels);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) { Close(); }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The upper bound on the layer index guards the _capas lookup below.
                if (CmbLayer.SelectedIndex < 0 || CmbLayer.SelectedIndex >= _capas.Count || CmbLevel.SelectedIndex < 0)
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_FillAll")); return;
                }
                if (_luminarias.Count == 0 || CmbFamily.SelectedIndex < 0)
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("Light_NoFamilies")); return;
                }

                // A layer with no entry falls back to an empty list, which the next check reports
                // like a layer with no curves.
                var curvas = _curvasPorCapa.TryGetValue(_capas[CmbLayer.SelectedIndex], out var lista) ? lista : new List<Curve>();
                if (curvas.Count == 0)
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NoCurves")); return;
                }

                double gapM = 0.3;
                // TryParse sets the variable to 0 when it fails, so the default has to be assigned
                // again here. Zero or negative gaps also fall back to 0.3 m. Parsing uses the
                // current culture's decimal separator.
                if (!double.TryParse(TxtSymbolGap.Text, out gapM) || gapM <= 0) gapM = 0.3;
                double minSepM = 0.2;
                if (!double.TryParse(TxtMinSpacing.Text, out minSepM) || minSepM <= 0) minSepM = 0.2;
                double offsetM = 0;
                // Mounting height accepts zero and negative values; only unparseable text resets
                // it to 0.
                if (!double.TryParse(TxtMountHeight.Text, out offsetM)) offsetM = 0;

                // Converts metres to feet, the unit of Revit's internal coordinates: 0.3 m becomes
                // about 0.984 ft.
                double gapFt = gapM / 0.3048;
                double minSepFt = minSepM / 0.3048;
                double offsetFt = offsetM / 0.3048;

                // With both detection modes unchecked nothing is detected, and the user gets the
                // none-detected message.
                var detectadas = DetectarLuminarias(curvas, gapFt, ChkCirculos.IsChecked == true, ChkBloques.IsChecked == true);
                if (detectadas.Count == 0)
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("Light_NoneDetected")); return;
                }

                Level nivel = _levels[CmbLevel.SelectedIndex];
                FamilySymbol tipo = _luminarias[CmbFamily.SelectedIndex];
                bool orientar = ChkOrientar.IsChecked == true;

                // No duplicar luminarias que ya hay colocadas cerca de cada posición detectada.
                var yaHay = new List<XYZ>();
                // Existing fixtures are read before the transaction starts. Each fixture placed in
                // the loop is added to the same list, so later positions are checked against it
                // too.
                if (ChkSkipExisting.IsChecked == true) yaHay.AddRange(PosicionesExistentes());

                int creadas = 0, saltadas = 0, falladas = 0;
                // One transaction wraps the type activation and every placement.
                using (var tx = new Transaction(_doc, "Luminarias desde CAD"))
                {
                    tx.Start();
                    using (BusyOverlay.Show(Lang.Get("Busy_Working"), ""))
                    {
                    // A family symbol must be active before instances of it are created, and
                    // activating it needs the open transaction.
                    if (!tipo.IsActive) tipo.Activate();
                    // Positions are handled in X then Y order. When two detections are closer than
                    // the minimum spacing, the one with the smaller X is placed and the other is
                    // skipped.
                    foreach (var (centro, giroSimbolo) in detectadas.OrderBy(p => p.centro.X).ThenBy(p => p.centro.Y))
                    {
                        // A position is skipped when any existing or already placed fixture lies
                        // closer than minSepFt. With the default of 0.2 m, that is anything within
                        // about 0.656 ft.
                        if (yaHay.Any(p => CadGeometryService.Distancia(p, centro) < minSepFt)) { saltadas++; continue; }
                        // The symbol's angle is passed only when orientation is on; 0 makes
                        // Colocar skip rotation.
                        if (Colocar(centro, tipo, nivel, offsetFt, orientar ? giroSimbolo : 0)) { creadas++; yaHay.Add(centro); }
                        else falladas++;
                    }
                    // If CierreDeTransaccion.Cerrar returns false, the window closes and a
                    // not-saved message is shown in place of the totals.
                    if (!CierreDeTransaccion.Cerrar(tx, "LightingCAD")) { Close(); EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NotSaved")); return; }
                    // The window closes before the summary is built, and the summary is logged
                    // and shown.
                    Close();

                    string msg = $"{creadas} {Lang.Get("Light_Created")}";
                    if (saltadas > 0) msg += $"\n{saltadas} {Lang.Get("Light_Skipped")}";
                    if (falladas > 0) msg += $"\n{falladas} {Lang.Get("Light_Failed")}";
                    // Line breaks become separators so that the log entry stays on one line.
                    Log.Info("LightingCAD: " + msg.Replace("\n", " | "));
                    EvvilinDialog.Show("Evvilin", msg);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from parsing, detection or the transaction land here and are shown to
                // the user with their message.
                Log.Error("LightingCAD failed", ex);
                EvvilinDialog.Show(Lang.Get("Common_Error"), ex.Message);
            }
        }

        private bool Colocar(XYZ centro, FamilySymbol tipo, Level nivel, double alturaFt, double giro)
        {
            try
            {
                // Z is the level elevation plus the mounting height; the same height is written
                // again to an offset parameter below.
                var punto = new XYZ(centro.X, centro.Y, nivel.Elevation + alturaFt);
                var fi = _doc.Create.NewFamilyInstance(punto, tipo, nivel, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                if (fi == null) return false;

                // Angles under 1e-4 rad count as no rotation, which covers circles, points and
                // orientation turned off.
                if (Math.Abs(giro) > 1e-4)
                {
                    // A failed rotation is only logged; the fixture stays unrotated and still
                    // counts as created.
                    try
                    {
                        // The rotation axis is a vertical line through the insertion point, so the
                        // fixture turns in plan about its own position.
                        var eje = Line.CreateBound(punto, punto + XYZ.BasisZ);
                        ElementTransformUtils.RotateElement(_doc, fi.Id, eje, giro);
                    }
                    catch (Exception ex) { Log.Warn("LightingCAD: giro no aplicado — " + ex.Message); }
                }

                // Altura de montaje sobre el nivel.
                var hp = fi.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM)
                         ?? fi.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM)
                         ?? fi.LookupParameter("Desfase de altura desde nivel")
                         ?? fi.LookupParameter("Height Offset From Level");
                // Built-in offset parameters are tried first, then the two named ones. If none
                // exists or it is read-only, the height comes only from the insertion point's Z.
                if (hp != null && !hp.IsReadOnly) hp.Set(alturaFt);
                return true;
            }
            catch (Exception ex)
            {
                // The plan position is logged to two decimals, and the caller counts this position
                // as failed.
                Log.Warn($"LightingCAD: no se pudo colocar en ({centro.X:F2},{centro.Y:F2}) — {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Devuelve (centro, giroEnRadianes) por cada luminaria detectada.  Para símbolos en bloque el
        /// giro sale del lado largo del contorno; los puntos y los círculos no llevan giro.
        /// </summary>
        private static List<(XYZ centro, double giro)> DetectarLuminarias(List<Curve> curvas, double gapFt, bool usarCirculos, bool usarBloques)
        {
            var salida = new List<(XYZ centro, double giro)>();
            // Works on a copy so that removing arcs leaves the caller's list untouched.
            var resto = new List<Curve>(curvas);

            if (usarCirculos)
            {
                // The tolerances are the centimetre values 1, 0.5 and 10, converted to feet by
                // dividing by 30.48.
                var circulosYPuntos = CadGeometryService.AgruparCirculos(curvas, 1.0 / 30.48, 0.5 / 30.48, 10.0 / 30.48);
                foreach (var p in circulosYPuntos) salida.Add((p.origen, 0));
                // Once any circle or point is found, every arc is kept out of block grouping,
                // including arcs that were not matched as circles.
                if (circulosYPuntos.Count > 0)
                    resto = resto.Where(c => !(c is Arc)).ToList();
            }

            if (usarBloques && resto.Count > 0)
            {
                // The remaining curves are grouped using the gap distance, and each group is taken
                // as one block symbol.
                foreach (var grupo in CadGeometryService.AgruparPorProximidad(resto, gapFt))
                {
                    if (grupo.Count == 0) continue;
                    var centro = CentroideDe(grupo);
                    if (centro == null)  // sin ningún extremo válido → el grupo no aporta posición
                    {
                        continue;
                    }
                    // A block centre within gapFt of an earlier detection is dropped, so a circle
                    // drawn inside a block yields one fixture.
                    if (salida.Any(r => CadGeometryService.Distancia(r.centro, centro) < gapFt)) continue; // ya cubierto por otra detección
                    salida.Add((centro, GiroDominante(grupo)));
                }
            }
            return salida;
        }

        /// <summary>
        /// Centroide de los extremos de un grupo de curvas, o <c>null</c> si ninguna
        /// se pudo evaluar.
        /// </summary>
        private static XYZ CentroideDe(List<Curve> grupo)
        {
            // Each curve adds both of its end points, so n counts points rather than curves.
            double sx = 0, sy = 0, sz = 0; int n = 0;
            foreach (var c in grupo)
            {
                try
                {
                    var a = c.GetEndPoint(0); var b = c.GetEndPoint(1);
                    sx += a.X + b.X; sy += a.Y + b.Y; sz += a.Z + b.Z; n += 2;
                }
                catch (Exception ex) { Log.Debug("LightingCADWindow.CentroideDe: " + ex.GetType().Name + ": " + ex.Message); }
            }
            // A single line from (0,0) to (2,0) gives (1,0,0). A group where every curve threw
            // returns null.
            return n == 0 ? null : new XYZ(sx / n, sy / n, sz / n);
        }

        /// <summary>Ángulo de la línea más larga del grupo (−π/2..π/2), o 0 si no hay líneas.</summary>
        private static double GiroDominante(List<Curve> grupo)
        {
            Line mejor = null; double mejorL = 0;
            foreach (var c in grupo)
            {
                if (!(c is Line ln)) continue;
                // The strict comparison keeps the first of several equally long lines.
                if (ln.Length <= mejorL) continue;
                mejorL = ln.Length; mejor = ln;
            }
            if (mejor == null) return 0;
            var d = mejor.Direction;
            // A line with no horizontal component has no plan direction, so it gives no rotation.
            if (Math.Abs(d.X) < 1e-9 && Math.Abs(d.Y) < 1e-9) return 0;
            // The angle is folded by steps of π, since a line at 170° lies on the same axis as one
            // at −10°; 170° becomes −10°.
            double ang = Math.Atan2(d.Y, d.X);
            while (ang > Math.PI / 2) ang -= Math.PI;
            while (ang < -Math.PI / 2) ang += Math.PI;
            return ang;
        }

        private List<XYZ> PosicionesExistentes()
        {
            var lista = new List<XYZ>();
            try
            {
                // Only instances whose Location is a LocationPoint contribute a position; others
                // are left out.
                var fis = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_LightingFixtures)
                    .WhereElementIsNotElementType().OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>();
                foreach (var fi in fis)
                    if (fi.Location is LocationPoint lp) lista.Add(lp.Point);
            }
            catch (Exception ex)
            {
                // On a read failure the points gathered so far are returned, so placement goes
                // ahead with fewer or no positions to avoid.
                Log.Warn("LightingCAD: no se pudieron leer las luminarias existentes — " + ex.Message);
            }
            return lista;
        }
    }
}
