/*
 * Turns the lines of one layer of an imported CAD drawing into Revit grids. LoadData fills the
 * layer and grid-type lists when the window opens. CrearTipoParaCapa can clone a per-layer grid
 * type and pass it to AplicarTamanoBurbuja, which sizes its bubble from a mark measured in the
 * drawing. DeduplicateGridLines merges parallel lines on the same column, IsDuplicateGrid screens
 * out lines an existing grid already covers, and CreateGrid places each grid. The _gridTypes list
 * is shared state: LoadData fills it and CrearTipoParaCapa appends to it.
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
    /// <summary>
    /// GridModeling — modelado de ejes a partir de las lineas de una capa de
    /// un CAD importado.
    ///
    ///   - Los ejes se extienden a la envolvente de todos los muros, como en
    ///     una plantilla.
    /// </summary>
    public partial class GridModelingWindow : Window
    {
        private readonly Document _doc;
        private readonly ImportInstance _import;
        /// <summary>
        /// Indexes line up with the items of CmbGridType as LoadData built them; CrearTipoParaCapa
        /// appends new types here, so a later call for the same layer finds and reuses the type.
        /// </summary>
        private List<GridType> _gridTypes = new List<GridType>();

        public GridModelingWindow(UIDocument uidoc, ImportInstance import)
        {
            _doc    = uidoc.Document;
            _import = import;
            // InitializeComponent must run before LoadData, because LoadData sets ItemsSource on
            // the named combo boxes that it connects.
            InitializeComponent();
            WindowConfigService.Attach(this);
            LoadData();
        }

        private void LoadData()
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
                var layers = CadGeometryService.GetLayerNames(_doc, _import);
                CmbLayer.ItemsSource     = layers;
                // The layer combo starts on whatever index LayerNames.FindIndex returns for
                // LayerNames.Ejes among the drawing's layers.
                CmbLayer.SelectedIndex   = LayerNames.FindIndex(layers, LayerNames.Ejes);

                _gridTypes = CadGridService.GetGridTypes(_doc);
                CmbGridType.ItemsSource = _gridTypes.Select(gt => gt.Name).ToList();
                // With no grid types in the document, nothing is selected and CrearTipoParaCapa
                // has no base type to clone.
                if (_gridTypes.Count > 0) CmbGridType.SelectedIndex = 0;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Reads the layer's lines (at least the minimum length), merges those on one column, splits
        /// them into the two families (mostly along X, the rest), extends both to the common
        /// envelope, skips lines an existing grid already covers and creates the rest, named 1, 2, 3…
        /// across the first family and A, B, C… across the second when auto-naming is on.
        /// </summary>
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CmbLayer.SelectedIndex < 0 || (ChkCrearTipo.IsChecked != true && CmbGridType.SelectedIndex < 0))
                {
                    EvvilinDialog.Show("Evvilin", Lang.Get("CAD_FillAll"));
                    return;
                }
                string layer = CmbLayer.SelectedItem!.ToString()!;
                // Millimetres; unparsable text keeps 1 m and 100 mm.
                if (!double.TryParse(TxtMinLength.Text, out double minMm) || minMm <= 0) minMm = 1000;
                if (!double.TryParse(TxtTolerance.Text, out double tolMm) || tolMm <= 0) tolMm = 100;
                double tolFt = tolMm / 304.8;
                var lineas = CadGeometryService.GetCurvesFromLayer(_doc, _import, layer).OfType<Line>()
                    .Where(l => l.Length >= minMm / 304.8).ToList();
                if (lineas.Count == 0) { EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NoCurves")); return; }

                var ejes = DeduplicateGridLines(lineas, tolFt);
                var verticales = ejes.Where(l => Math.Abs(l.Direction.Y) > Math.Abs(l.Direction.X)).OrderBy(l => GetPerpPosition(l, false)).ToList();
                var horizontales = ejes.Where(l => Math.Abs(l.Direction.Y) <= Math.Abs(l.Direction.X)).OrderBy(l => GetPerpPosition(l, true)).ToList();
                ExtenderALaEnvolvente(verticales, horizontales);

                var existentes = new FilteredElementCollector(_doc).OfClass(typeof(Grid)).Cast<Grid>().ToList();
                int creados = 0, omitidos = 0, fallidos = 0;
                using var t = new Transaction(_doc, "Ejes desde CAD");
                t.Start();
                using (BusyOverlay.Show(Lang.Get("Busy_Working")))
                {
                    GridType? tipo = ChkCrearTipo.IsChecked == true ? CrearTipoParaCapa(layer) : _gridTypes[CmbGridType.SelectedIndex];
                    var nombrados = verticales.Select((l, i) => (l, (i + 1).ToString()))
                        .Concat(horizontales.Select((l, i) => (l, GetLetterName(i))));
                    foreach (var (linea, nombre) in nombrados)
                    {
                        if (IsDuplicateGrid(linea, existentes, tolFt)) { omitidos++; continue; }
                        var grid = CreateGrid(linea, tipo);
                        if (grid == null) { fallidos++; continue; }
                        if (ChkAutoName.IsChecked == true)
                        {
                            // A name another grid already holds is left to Revit's own numbering.
                            try { grid.Name = nombre; }
                            catch (Exception ex) { Log.Debug("GridModeling: nombre " + nombre + " — " + ex.Message); }
                        }
                        existentes.Add(grid);
                        creados++;
                    }
                    if (!CierreDeTransaccion.Cerrar(t, "GridModeling")) { Close(); EvvilinDialog.Show("Evvilin", Lang.Get("CAD_NotSaved")); return; }
                }
                Close();
                string msg = $"{creados} {Lang.Get("GridMod_Created")}";
                if (omitidos > 0) msg += $" | {omitidos} {Lang.Get("GridMod_Skipped")}";
                if (fallidos > 0) msg += $" | {fallidos} {Lang.Get("CAD_Failed")}";
                Log.Info("GridModeling: " + msg);
                EvvilinDialog.Show("Evvilin", msg);
            }
            catch (Exception ex)
            {
                Log.Error("GridModeling", ex);
                EvvilinDialog.Show(Lang.Get("Common_Error"), ex.Message);
            }
        }

        /// <summary>
        /// The null checks let this handler run harmlessly if it fires before the named controls
        /// are connected.
        /// </summary>
        private void ChkCrearTipo_Changed(object sender, RoutedEventArgs e)
        {
            // Si se crea uno propio, el tipo seleccionado no importa.
            if (CmbGridType != null)
                CmbGridType.IsEnabled = !(ChkCrearTipo?.IsChecked ?? false);
        }

        /// <summary>
        /// Crea un tipo de eje exclusivo de esta capa, llamado "CAD - " mas el
        /// nombre de la capa, y le aplica la burbuja medida en el CAD.
        /// Devuelve null si no se puede.
        /// </summary>
        private GridType? CrearTipoParaCapa(string layerName)
        {
            try
            {
                // The first grid type in the list serves as the template for the clone.
                var baseType = _gridTypes?.FirstOrDefault();
                if (baseType == null) return null;

                string nombre = "CAD - " + layerName;
                // The match ignores case, so "CAD - Ejes" and "cad - ejes" count as the same type
                // and no second one is duplicated.
                var previa = _gridTypes.FirstOrDefault(t => string.Equals(t.Name, nombre,
                    StringComparison.OrdinalIgnoreCase));
                if (previa != null) return previa;

                // A Duplicate result that is not a GridType yields null rather than an exception.
                if (!(baseType.Duplicate(nombre) is GridType tipo)) return null;
                _gridTypes.Add(tipo);
                AplicarTamanoBurbuja(tipo, layerName);
                return tipo;
            }
            catch (Exception ex)
            {
                // Any failure, such as Duplicate rejecting the name, is logged and turned into
                // null, so the caller must handle a missing type.
                Log.Warn($"GridModeling: no se pudo crear el tipo para {layerName} — {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Lleva a cada eje a la envolvente de *todos* los muros, no a la de
        /// su propio grupo.
        /// </summary>
        private static void ExtenderALaEnvolvente(List<Line> group1, List<Line> group2)
        {
            var todos = new List<Line>(group1.Count + group2.Count);
            todos.AddRange(group1);
            todos.AddRange(group2);
            // With no lines in either group there is no box to measure, so nothing is extended.
            if (todos.Count == 0) return;

            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            foreach (var line in todos)
            {
                foreach (var p in new[] { line.GetEndPoint(0), line.GetEndPoint(1) })
                {
                    if (p.X < minX) minX = p.X;
                    if (p.X > maxX) maxX = p.X;
                    if (p.Y < minY) minY = p.Y;
                    if (p.Y > maxY) maxY = p.Y;
                }
            }

            // The margin is 6% of the longer side of the endpoints' box, but at least 1.0. For
            // example, a 50 by 30 box gets 3.0, while a 10 by 5 box gets 0.6, which is raised to
            // 1.0.
            double margen = Math.Max(maxX - minX, maxY - minY) * 0.06;
            if (margen < 1.0) margen = 1.0;

            // The corners sit at Z = 0 whatever the lines' elevation; both groups receive the same
            // corners and margin, so they share one envelope.
            var esquinas = new[]
            {
                new XYZ(minX, minY, 0), new XYZ(maxX, minY, 0),
                new XYZ(maxX, maxY, 0), new XYZ(minX, maxY, 0),
            };

            ExtenderGrupo(group1, esquinas, margen);
            ExtenderGrupo(group2, esquinas, margen);
        }

        /// <summary>
        /// Replaces each line of the group by the same axis running over the whole envelope: from the
        /// lowest to the highest projection of the envelope's corners on the line, plus the margin at
        /// both ends, at the line's own height.
        /// </summary>
        private static void ExtenderGrupo(List<Line> grupo, XYZ[] esquinas, double margen)
        {
            for (int i = 0; i < grupo.Count; i++)
            {
                var a = grupo[i].GetEndPoint(0);
                var dir = new XYZ(grupo[i].Direction.X, grupo[i].Direction.Y, 0).Normalize();
                var plano = new XYZ(a.X, a.Y, 0);
                double t0 = esquinas.Min(c => (c - plano).DotProduct(dir)) - margen;
                double t1 = esquinas.Max(c => (c - plano).DotProduct(dir)) + margen;
                var p0 = plano + dir * t0; var p1 = plano + dir * t1;
                grupo[i] = Line.CreateBound(new XYZ(p0.X, p0.Y, a.Z), new XYZ(p1.X, p1.Y, a.Z));
            }
        }

        /// <summary>
        /// Ajusta la burbuja del tipo de eje al tamanio de la marca medida en
        /// la capa del CAD.
        /// </summary>
        private void AplicarTamanoBurbuja(GridType tipo, string layerName)
        {
            using (BusyOverlay.Show(Lang.Get("Busy_Working")))
            {
                try
                {
                    double paper = CadGridService.GetMarkSizeMeters(_doc, _import, layerName);
                    // A zero or negative measurement means no usable mark was found, so the type
                    // keeps its current bubble size.
                    if (paper <= 0) return;

                    // The built-in parameter is tried first, then lookups by the English and the
                    // Spanish name.
                    var p = tipo.get_Parameter(BuiltInParameter.GRID_BUBBLE_SIZE)
                         ?? tipo.LookupParameter("Bubble Size")
                         ?? tipo.LookupParameter("Tamaño de burbuja");

                    // Only a writable parameter stored as a double can take the measured value.
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double)
                    {
                        Log.Warn($"GridModeling: burbuja de {paper:F3} ft leída del CAD, " +
                                 "pero este tipo de rejilla no expone un parámetro de tamaño editable.");
                        return;
                    }

                    p.Set(paper);
                    Log.Info($"GridModeling: burbuja ajustada a {paper:F3} ft desde la capa {layerName}.");
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and never rethrown; the using block still closes the
                    // busy overlay on every return path.
                    Log.Warn("AplicarTamanoBurbuja: " + ex.Message);
                }
            }
        }

        // =====================================================================
        // GRID CREATION
        // =====================================================================
        private Grid? CreateGrid(Line line, GridType? gridType)
        {
            // Un fallo en una rejilla no aborta el resto.
            try
            {
                // With a null gridType, the grid keeps the type Grid.Create gave it.
                var grid = Grid.Create(_doc, line);
                if (grid != null && gridType != null)
                    grid.ChangeTypeId(gridType.Id);
                return grid;
            }
            catch { return null; }
        }

        // =====================================================================
        // GRID LINE DEDUPLICATION
        // =====================================================================
        private static List<Line> DeduplicateGridLines(List<Line> lines, double tolFt)
        {
            // An empty input gives a new empty list, never the input list itself.
            if (lines.Count == 0) return new List<Line>();

            var dirGroups = new List<(XYZ dir, List<Line> lines)>();
            foreach (var line in lines)
            {
                var dir = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
                // Puts each direction into a canonical sign: X not negative, or Y not negative
                // when the line is nearly vertical. Lines drawn in opposite directions then get
                // the same direction.
                if (dir.X < -0.05 || (Math.Abs(dir.X) < 0.05 && dir.Y < 0)) dir = dir.Negate();

                bool added = false;
                for (int i = 0; i < dirGroups.Count; i++)
                {
                    // A dot product above 0.95 in absolute value means the lines are within about
                    // 18 degrees of the group's first direction, so they count as parallel.
                    if (Math.Abs(dir.DotProduct(dirGroups[i].dir)) > 0.95)
                    {
                        dirGroups[i].lines.Add(line);
                        added = true;
                        break;
                    }
                }
                if (!added) dirGroups.Add((dir, new List<Line> { line }));
            }

            var result = new List<Line>();
            foreach (var (dir, group) in dirGroups)
            {
                // Axis perpendicular to the line direction (for cluster grouping)
                var perp = new XYZ(-dir.Y, dir.X, 0).Normalize();

                // Cluster lines that lie on the same column (within tolFt)
                var sorted = group.OrderBy(l => ((l.GetEndPoint(0) + l.GetEndPoint(1)) / 2).DotProduct(perp)).ToList();
                // clusters and clusterPos run in step: clusterPos[i] is the mean perpendicular
                // position of clusters[i].
                var clusters = new List<List<Line>>();
                var clusterPos = new List<double>();

                foreach (var l in sorted)
                {
                    var mid  = (l.GetEndPoint(0) + l.GetEndPoint(1)) / 2;
                    double pos = mid.DotProduct(perp);

                    bool added = false;
                    for (int i = 0; i < clusters.Count; i++)
                    {
                        if (Math.Abs(pos - clusterPos[i]) < tolFt)
                        {
                            clusters[i].Add(l);
                            // The cluster position is a running mean, so each new member shifts
                            // the point the next lines are compared against.
                            clusterPos[i] = clusters[i].Average(x =>
                                ((x.GetEndPoint(0) + x.GetEndPoint(1)) / 2).DotProduct(perp));
                            added = true;
                            break;
                        }
                    }
                    if (!added) { clusters.Add(new List<Line> { l }); clusterPos.Add(pos); }
                }

                // For each column cluster, create a single merged line spanning all of its lines
                foreach (var clusterLines in clusters)
                {
                    // Use the longest line as Z reference
                    var z0 = clusterLines.OrderByDescending(l => l.Length).First();

                    // minD and maxD are the extreme projections of all endpoints on dir, so the
                    // merged line spans the union of the cluster's lines.
                    double minD = double.MaxValue, maxD = double.MinValue;
                    foreach (var l in clusterLines)
                    {
                        double d0 = l.GetEndPoint(0).DotProduct(dir);
                        double d1 = l.GetEndPoint(1).DotProduct(dir);
                        minD = Math.Min(minD, Math.Min(d0, d1));
                        maxD = Math.Max(maxD, Math.Max(d0, d1));
                    }

                    // Example with tolFt 0.3: lines at y=0 (x 0 to 5) and y=0.1 (x 4 to 10) give
                    // dir (1,0,0) and perp (0,1,0). They land in one cluster and merge into one
                    // line from (0, 0.05) to (10, 0.05).
                    double perpPos = clusterLines.Average(l =>
                        ((l.GetEndPoint(0) + l.GetEndPoint(1)) / 2).DotProduct(perp));

                    double zRef = z0.GetEndPoint(0).Z;
                    var pS = dir * minD + perp * perpPos;
                    var pE = dir * maxD + perp * perpPos;
                    // Both ends take the Z of the cluster's longest line, which discards any slope
                    // along Z.
                    pS = new XYZ(pS.X, pS.Y, zRef);
                    pE = new XYZ(pE.X, pE.Y, zRef);

                    // A merged line of 0.1 or less is dropped, so no degenerate grid is created.
                    if (pS.DistanceTo(pE) > 0.1)
                        result.Add(Line.CreateBound(pS, pE));
                }
            }
            return result;
        }

        // =====================================================================
        // GRID NAMING HELPERS
        // =====================================================================

        /// <summary>Perpendicular position of a grid line (Y for horizontal lines, X otherwise), used to sort grids for naming.</summary>
        private static double GetPerpPosition(Line line, bool isHorizontal)
        {
            var mid = (line.GetEndPoint(0) + line.GetEndPoint(1)) / 2;
            return isHorizontal ? mid.Y : mid.X;
        }

        /// <summary>
        /// Returns true when an existing straight grid is roughly parallel to newLine and its
        /// midpoint is within tolFt of newLine's axis; overlap along the line is not checked.
        /// </summary>
        private static bool IsDuplicateGrid(Line newLine, List<Grid> existingGrids, double tolFt)
        {
            var newMid = (newLine.GetEndPoint(0) + newLine.GetEndPoint(1)) / 2;
            var newDir = (newLine.GetEndPoint(1) - newLine.GetEndPoint(0)).Normalize();

            foreach (var existing in existingGrids)
            {
                try
                {
                    var curve = existing.Curve;
                    // Grids whose curve is not a Line, such as arcs, are never treated as
                    // duplicates.
                    if (!(curve is Line line)) continue;
                    var existMid = (line.GetEndPoint(0) + line.GetEndPoint(1)) / 2;
                    var existDir = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();

                    // Check if parallel (same or opposite direction)
                    if (Math.Abs(newDir.DotProduct(existDir)) < 0.95) continue;

                    // Check perpendicular distance
                    var perp = new XYZ(-newDir.Y, newDir.X, 0).Normalize();
                    double perpDiff = Math.Abs((existMid - newMid).DotProduct(perp));
                    if (perpDiff < tolFt) return true;
                }
                catch (Exception ex) { Log.Debug("GridModelingWindow.IsDuplicateGrid: " + ex.GetType().Name + ": " + ex.Message); }
            }
            return false;
        }

        /// <summary>
        /// Produces spreadsheet-style column letters from a zero-based index: 0 gives A, 25 gives
        /// Z, and 26 gives AA.
        /// </summary>
        private static string GetLetterName(int index)
        {
            string s = "";
            do
            {
                s = (char)('A' + index % 26) + s;
                // Subtracting 1 keeps the numbering bijective. For 27: 27 % 26 = 1 gives "B", then
                // index becomes 0, which gives "A", so the result is "AB".
                index = index / 26 - 1;
            } while (index >= 0);
            return s;
        }
    }
}
