/*
 * Sets out a joist slab's filler pieces and then its reinforcement, working from the slab's top
 * face, contours and chosen parameters. ComputeJoistDirection fills _direccion and _transversal,
 * and PrepareGridLayout then builds _malla from them, from the first contour vertex and from
 * _slabThickness, so both must be set before the grid is built. BuildSlab runs the stages in order
 * inside one TransactionGroup: family symbols, clearing old pieces, trimming, placing pieces,
 * rebar, dowels and the optional slab void. PlaceBrick and BrickVolume read _malla, _corteDe and
 * _cortes for each piece. Every outcome, including cancellation and failure, is returned as a
 * PlacementReport rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Annotations;
using App.BrickEdges;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelmeBex.Models.Ladrillo;

namespace Addin.BrickPlacement
{
    public partial class BrickLayout
    {
        /// <summary>
        /// Nullable joist phase passed unchanged, null included, to MallaAligerante.Armar next to
        /// AJUSTE_FASE.
        /// </summary>
        private double? _faseVigueta;

        #region Análisis de geometría planar

        // Grosor de la losa: distancia de la cara superior a la cara inferior paralela más
        // extensa; si no la hay, el grosor del Floor y, como respaldo, el alto de la caja.
        private double MeasureSlabThickness(PlanarFace cara)
        {
            XYZ normal = cara.FaceNormal.Normalize();
            // The normal is flipped to point upward, so the projection below gives a positive
            // distance from the bottom face up to the top face.
            if (normal.Z < 0) normal = normal.Negate();

            PlanarFace? caraInferior = null;
            try
            {
                // Bottom faces are only looked up for HostObject slabs; any other element goes
                // straight to the fallbacks.
                if (_slab is HostObject hospedero)
                {
                    foreach (Reference refInferior in HostObjectUtils.GetBottomFaces(hospedero))
                    {
                        // Only planar bottom faces whose normal is within |dot| > 0.9999 of the
                        // top normal (about 0.8 degrees) qualify, and a larger area replaces an
                        // earlier match.
                        if (_slab.GetGeometryObjectFromReference(refInferior) is PlanarFace inferior && System.Math.Abs(inferior.FaceNormal.Normalize().DotProduct(normal)) > 0.9999 &&
                            (caraInferior == null || inferior.Area > caraInferior.Area))
                            caraInferior = inferior; // la más extensa
                    }
                }
            }
            catch (Exception ex)
            { Logger2.LogDebug(StringTable.GetString5315() + ex.Message); }
            // If reading the bottom faces threw, the error was only logged at debug level and
            // caraInferior is still null, so the Floor or box fallback is used.
            if (caraInferior != null)
            {
                // The vector between the two face origins is projected onto the upward normal,
                // which gives the perpendicular gap whatever their plan offset. Example: origins
                // at Z 10.0 and 9.5 with a vertical normal give 0.5 ft.
                double inferiorAlSup = (cara.Origin - caraInferior.Origin).DotProduct(normal);
                // A gap of 0.001 ft or less means the faces coincide or the chosen face lies
                // above, so that result is discarded.
                if (inferiorAlSup > 0.001)
                    return inferiorAlSup;
            }
            if (_slab is Floor)
            {
                var thicknessParam = _slab.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM); // grosor del Floor
                if (thicknessParam != null && thicknessParam.AsDouble() > 0.001)
                    return thicknessParam.AsDouble();
                // A second Floor source: the total width of the floor type's compound structure,
                // or 0 when the type or structure is null.
                double grosorFuncional = _slab is Floor floorSlab ? floorSlab.FloorType?.GetCompoundStructure()?.GetWidth() ?? 0 : 0;
                if (grosorFuncional > 0.001)
                    return grosorFuncional;
            }
            // Bounding-box height scaled by the normal's Z. Example: a box 1.0 ft high with
            // normal.Z 0.98 gives 0.98 ft; a flat slab gives the full height.
            return (_worldBounds.Max.Z - _worldBounds.Min.Z) * normal.Z; // respaldo: alto de la caja sobre la normal
        }

        // Dirección de las viguetas: fija por eje, o decidida por los apoyos sobre el contorno.
        private void ComputeJoistDirection()
        {
            if (_params.DireccionViguetas == DirectionSettings.EjeX || _params.DireccionViguetas == DirectionSettings.EjeY)
            {
                // Fixed axis: the direction is the chosen world axis, and only the label text
                // needs the footprint extent.
                _direccion = _params.DireccionViguetas == DirectionSettings.EjeX ? XYZ.BasisX : XYZ.BasisY;
                // The two values returned for this axis are subtracted and converted to meters to
                // give the span shown in the label.
                var (txEje, tyEje) = MallaAligerante.Extension(_contornos, ((double, double))(_direccion.X, _direccion.Y));
                _direccionTexto = string.Format(StringTable.GetString5316(),
                    _params.DireccionViguetas == DirectionSettings.EjeX ? StringTable.GetString5318() : StringTable.GetString5317(),
                    (tyEje - txEje) * FEET_TO_METERS); // luz = extensión de la huella
            }
            else
            {
                // Automatic choice: only straight obstacles collected with argument 1.0 whose
                // centre lies under the slab are offered to PorApoyos as pairs of 2D end points.
                EleccionDireccion decidida = ContinuidadPositivo.PorApoyos(_contornos,
                    CollectObstacles(1.0)
                        .Where(DelegateCache.Instance.IsRectangular)
                        .Where(IsCenterAboveSlab)
                        .Select(DelegateCache.Instance.GetEndpointsTuple));
                // The chosen 2D direction is lifted to a horizontal XYZ.
                _direccion = new XYZ(decidida.Direccion.Item1, decidida.Direccion.Item2, 0);
                // Axis-aligned directions reuse the axis labels; any other direction is labelled
                // by its angle, e.g. (0.6, 0.8) gives atan2 = 53.13 degrees.
                string etiqueta = System.Math.Abs(_direccion.Y) < 1e-9 ? StringTable.GetString5318() : System.Math.Abs(_direccion.X) < 1e-9 ? StringTable.GetString5317()
                    : string.Format(StringTable.GetString5319(), System.Math.Atan2(_direccion.Y, _direccion.X) * 180.0 / System.Math.PI);
                _direccionTexto = string.Format(StringTable.GetString5320(), etiqueta, decidida.Luz * FEET_TO_METERS,
                    decidida.Motivo);
            }
            // The transverse axis is the joist direction turned 90 degrees counterclockwise, (-y,
            // x), and then passed through MallaAligerante.Canonica. Example: direction (1, 0)
            // gives (0, 1) before Canonica.
            var (tx, ty) = MallaAligerante.Canonica(((double, double))(-_direccion.Y, _direccion.X));
            _transversal = new XYZ(tx, ty, 0);
        }

        #endregion
        #region Armado de la malla

        // El elemento sube hasta 15 cm bajo la cara superior y baja al menos el mínimo de pieza bajo ella.
        private static bool SpansCoverLevel(SupportPoint d, double slabTopZ) => d.TopeZ >= slabTopZ - 0.4921259842519684 && d.FondoZ <= slabTopZ - MIN_BRICK_SIZE_FT;

        // Arma la malla de piezas desde la cara inferior de la losa.
        private void PrepareGridLayout()
        {
            // The grid origin is the first vertex of the first contour, so at least one non-empty
            // contour must exist or this indexing throws.
            var (x0, y0) = _contornos[0][0];
            // The origin elevation is the slab top at that vertex minus the measured thickness,
            // which anchors the grid at the bottom face.
            double superior0 = SlabTopAt(x0, y0) - _slabThickness;
            // Minimum piece sizes are derived from the brick type only when no custom symbol is
            // used; with a symbol, the current _minLargo and _minAncho are kept.
            if (_simbolo == null)
            {
                // The type's minimum section width in meters is converted to feet (3.2808...) and
                // never drops below MIN_BRICK_SIZE_FT. Example: 0.05 m gives 0.164 ft.
                _minAncho = System.Math.Max(MIN_BRICK_SIZE_FT, SeccionAligerante.AnchoMinimo(_tipo, _params.BrickHeight) * METERS_TO_FEET);
                // For non-cuttable types both minimums become the nominal size less TOLERANCE, so
                // a slot shorter or narrower than a whole piece receives no piece.
                if (!_tipo.Cortable) { _minLargo = (_params.BrickLength - TOLERANCE) * METERS_TO_FEET; _minAncho = (_params.BrickWidth - TOLERANCE) * METERS_TO_FEET; } // no cortables: se encajan enteros
            }

            // Every brick and spacing parameter is held in meters and converted to feet here.
            // AJUSTE_FASE is passed twice, once beside RETIRO_CORTE and once beside _faseVigueta.
            _malla = MallaAligerante.Armar
            (
                _contornos, new Vec3(x0, y0, superior0), ToVector3D(_slabNormal),
                ((double, double))(_direccion.X, _direccion.Y),
                _params.BrickLength * METERS_TO_FEET, _params.BrickWidth * METERS_TO_FEET, _params.BrickHeight * METERS_TO_FEET, _params.JoistSpacing * METERS_TO_FEET,
                HOLGURA_BORDE, _minLargo, _minAncho,
                AJUSTE_FASE, RETIRO_CORTE,
                _faseVigueta, AJUSTE_FASE
            );
        }

        /// <summary>
        /// Copies coordinates between Revit's XYZ and the grid's Vec3 without any change of units.
        /// </summary>
        private static Vec3 ToVector3D(XYZ p) => new(p.X, p.Y, p.Z);
        private static XYZ ToXyz(Vec3 p) => new(p.X, p.Y, p.Z);
        #endregion

        #region Geometría de huella y corte de ladrillos

        // Sin contornos, todo punto cuenta como dentro.
        private bool IsInsideContour(double x, double y) =>
            _contornos.Count == 0 || MallaAligerante.Dentro(_contornos, x, y);

        /// <summary>
        /// Even-odd ray casting in plan: each edge that straddles the horizontal line through y,
        /// with its crossing to the right of x, toggles the result. Edges with yi == yj never pass
        /// the straddle test, so the division cannot be by zero. Example: for the unit square and
        /// (0.5, 0.5), only the right edge counts, giving inside.
        /// </summary>
        private bool PointInPolygon(double x, double y, List<XYZ> verts)
        {
            int n = verts.Count;
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = verts[i].X, yi = verts[i].Y;
                double xj = verts[j].X, yj = verts[j].Y;
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// The plane's Z at (x, y) is found by solving n·(p − punto) = 0 for Z. Example: normal
        /// (0.1, 0, 0.995) and x one foot past punto gives Z lower by about 0.1005.
        /// </summary>
        private static double? PlaneElevationAt(XYZ? punto, XYZ? normal, double x, double y)
        {
            if (punto == null || normal == null)
                return null;
            double nz = normal.Z;
            // A near-vertical plane (|nz| < 1e-6) has no single Z for a plan point.
            if (System.Math.Abs(nz) < 1e-6)
                return null; // Vertical — no se puede interpolar Z
            return punto.Z - (normal.X * (x - punto.X) + normal.Y * (y - punto.Y)) / nz;
        }

        // Cara superior de la losa en (x, y) sobre su plano; a falta de plano, la elevación superior.
        private double SlabTopAt(double x, double y)
        {
            // The result is null when no top-face plane is stored or the plane is vertical, and
            // the ?? then falls back to the single top elevation.
            var z = PlaneElevationAt(_planoSupOrigen, _planoSupNormal, x, y);
            return z ?? _slabTopElevation;
        }

        private List<(double A, double B)> SliceContoursForPlane(XYZ ejeA, XYZ ejeB, double fijo, double ini, double fin) =>
            SliceContours(_contornos, ejeA, ejeB, fijo, ini, fin);

        // Tramos de la recta B = fijo, entre ini y fin, que quedan dentro de los contornos.
        private static List<(double A, double B)> SliceContours(IReadOnlyList<IReadOnlyList<(double, double)>> contornos, XYZ ejeA, XYZ ejeB, double fijo, double ini, double fin)
        {
            // With no contours, the whole interval from ini to fin counts as one piece.
            if (contornos.Count == 0)
                return new List<(double A, double B)> { (ini, fin) };
            var cortes = new List<double>();
            foreach (var c in contornos)
            {
                int n = c.Count;
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    // Each vertex is projected onto both axes, giving A as the position along the
                    // line and B as the offset that is compared with fijo.
                    double aj = c[j].Item1 * ejeA.X + c[j].Item2 * ejeA.Y, ai = c[i].Item1 * ejeA.X + c[i].Item2 * ejeA.Y;
                    double bj = c[j].Item1 * ejeB.X + c[j].Item2 * ejeB.Y, bi = c[i].Item1 * ejeB.X + c[i].Item2 * ejeB.Y;
                    // The strict > puts a vertex lying exactly on the line on one side only, so it
                    // is not counted twice. Edges that do not change side, or have almost no
                    // extent in B, add no crossing.
                    if ((bj > fijo) == (bi > fijo) || System.Math.Abs(bi - bj) < 1e-12)
                        continue;
                    // Linear interpolation of A where the edge meets B = fijo.
                    cortes.Add(aj + (fijo - bj) / (bi - bj) * (ai - aj));
                }
            }
            var bordes = new List<double> { ini };
            // Only crossings more than 0.01 ft inside the interval are kept and sorted, so
            // crossings right at its ends do not create slivers.
            bordes.AddRange(cortes.Where(a => a > ini + 0.01 && a < fin - 0.01).OrderBy(a => a));
            bordes.Add(fin);
            var tramos = new List<(double A, double B)>();
            for (int i = 0; i < bordes.Count - 1; i++)
            {
                double a = bordes[i], b = bordes[i + 1];
                // Pieces shorter than TOLERANCE are dropped, including the zero-length ones left
                // by duplicate crossings. A piece is kept only if its midpoint lies inside the
                // contours.
                if (b - a < TOLERANCE || !IsInsideContours((a + b) / 2.0))
                    continue;
                // A piece that starts where the previous kept piece ended is merged into it.
                // Example: interval 0–10 with crossings at 3 and 7 around a hole gives midpoints
                // 1.5 in, 5 out and 8.5 in, so the result is (0,3) and (7,10).
                if (tramos.Count > 0 && System.Math.Abs(tramos[tramos.Count - 1].Item2 - a) < TOLERANCE) tramos[tramos.Count - 1] = (tramos[tramos.Count - 1].Item1, b); else tramos.Add((a, b));
            }
            return tramos;

            // Maps a position s on the line back to plan XY as s·ejeA + fijo·ejeB, for the
            // containment test.
            bool IsInsideContours(double s) => MallaAligerante.Dentro(contornos, ejeA.X * s + ejeB.X * fijo, ejeA.Y * s + ejeB.Y * fijo);
        }

        #endregion

        #region Método principal de colocación

        /// <summary>
        /// Ejecuta la colocación de ladrillos con registro de tiempos en log.
        /// </summary>
        public PlacementReport BuildSlab()
        {
            // The report takes _direccionTexto as it stands, so ComputeJoistDirection must have
            // run first.
            var resultado = new PlacementReport { Direccion = _direccionTexto };
            var crono = Stopwatch.StartNew();
            // Every exit path below closes this section, with true on success and false on
            // cancellation or error.
            Logger2.StartOperation(StringTable.GetString5321(), new Dictionary<string, object> // ABRE sección
            {
                { StringTable.GetString5322(), ModelExtensions.ElementIdToLong(_slab.Id) },
                { StringTable.GetString5323(), _direccionTexto },
                { StringTable.GetString5324(), _params.PlacePositive },
                { StringTable.GetString5325(), _params.PlaceNegative },
                { StringTable.GetString5326(), _params.PlaceTemperature }
            });
            try
            {
                // Cancellation is checked at the start of each stage, and the handlers at the end
                // turn it into a failed report.
                _cancellationToken.ThrowIfCancellationRequested();

                // The tracking collections are emptied so that a repeated run does not count or
                // reuse earlier pieces.
                _placedBricks.Clear();
                _piezaDe.Clear();
                _placedRebars.Clear();

                // Límite por cantidad estimada de piezas
                if (_totalBricksEstimate > 50000)
                {
                    // More than 50,000 estimated pieces aborts the run, and more than 10,000 only
                    // logs a warning.
                    throw new InvalidOperationException(string.Format(StringTable.GetString5327(), _totalBricksEstimate, 50000));
                }
                else if (_totalBricksEstimate > 10000)
                {
                    Logger2.LogWarning(string.Format(StringTable.GetString5328(), _totalBricksEstimate), null);
                }

                if (_avisoMedidaFija != null)
                    resultado.Avisos.Add(_avisoMedidaFija);
                if (_carasSuperiores > 1)
                    resultado.Avisos.Add(string.Format(StringTable.GetString5329(), _carasSuperiores) + StringTable.GetString5330());
                // The UI application is required for shared parameters and family loading, so the
                // run fails here without it.
                if (UIApplication == null)
                    throw new InvalidOperationException(StringTable.GetString5331());

                SharedParameterInitializer.EnsureParameters(_doc, UIApplication);

                // All transactions below belong to this group. Assimilate merges them into one
                // undo step, and an exception before it leaves the group unassimilated, so Revit
                // rolls it back when it is disposed.
                using (TransactionGroup group = new TransactionGroup(_doc, StringTable.GetString5332()))
                {
                    group.Start();

                    // A custom symbol takes the inclinable-family path; otherwise a family is
                    // found or loaded for the type and height, and failure aborts the run.
                    if (_simbolo != null)
                        EnsureInclinableFamily(resultado);
                    else
                    {
                        _simboloAU = BrickFamilyBuilder.FindOrLoadFamilySymbol(UIApplication.Application, _doc, _tipo, _params.BrickHeight, out string? error);
                        if (_simboloAU == null)
                            throw new InvalidOperationException(StringTable.GetString5333() + error);
                        Logger2.LogInfo(StringTable.GetString5334() + _simboloAU.FamilyName + StringTable.GetString781() + _simboloAU.Name);
                    }

                    // Familias de dados: refuerzo del positivo y temperatura.
                    if (_params.PlaceDados && _params.PlacePositive)
                    {
                        // A missing dowel family is only a warning: _simboloDado stays null, so
                        // dowel placement is skipped later.
                        _simboloDado = CladdingDadoFamily.GetOrCreateFamilySymbol(UIApplication.Application, _doc, _params.DadoLado, _params.Cover, _params.PositiveDiameter, _params.DadoAlambre, out var errorDado);
                        if (_simboloDado == null)
                        {
                            Logger2.LogWarning(StringTable.GetString5335() + errorDado, null);
                            resultado.Avisos.Add(StringTable.GetString5336() + errorDado);
                        }
                        else
                            Logger2.LogInfo(StringTable.GetString5337() + _simboloDado.FamilyName + StringTable.GetString781() + _simboloDado.Name);
                    }
                    if (_params.PlaceDadosTemperatura && _params.PlaceTemperature)
                    {
                        // Temperature dowels use a computed height; a value below 0.005 is
                        // reported in millimetres as too low, and no family is created for it.
                        _altoDadoTemperatura = ComputeTemperatureDowelHeight();
                        if (_altoDadoTemperatura < 0.005) // demasiado bajo para un dado
                            resultado.Avisos.Add(string.Format(StringTable.GetString5338(), Math.Max(0, _altoDadoTemperatura) * 1000.0) + StringTable.GetString5339());
                        else{
                            _simboloDadoTemperatura = CladdingDadoFamily.GetOrCreateFamilySymbol(UIApplication.Application, _doc, _params.DadoLado, _altoDadoTemperatura, _params.TemperatureDiameter, _params.DadoAlambre, out var errorDado);
                            if (_simboloDadoTemperatura == null)
                            {
                                Logger2.LogWarning(StringTable.GetString5340() + errorDado, null);
                                resultado.Avisos.Add(StringTable.GetString5341() + errorDado);
                            }
                            else
                                Logger2.LogInfo(StringTable.GetString5342() + _simboloDadoTemperatura.FamilyName);
                        }
                    }

                    using (Transaction t = new Transaction(_doc, StringTable.GetString5343()))
                    {
                        // Each transaction uses the same failure preprocessor, which removes
                        // warnings and counts them for the report, and clears failures after
                        // rollback.
                        var options = t.GetFailureHandlingOptions();
                        options.SetFailuresPreprocessor(_warningSwallower);
                        options.SetClearAfterRollback(true);
                        t.SetFailureHandlingOptions(options);
                        t.Start();
                        // Removing the previous pieces returns three counts, which together
                        // produce a single warning when any is non-zero.
                        var (vetos, huerfanas, holguraAlta) = ClearBrickElements();
                        t.Commit();
                        if (vetos + huerfanas + holguraAlta > 0)
                        {
                            resultado.Avisos.Add(StringTable.GetString5344() + string.Format(StringTable.GetString5345(),
                                vetos, huerfanas, holguraAlta));
                        }
                    }

                    // Trimming runs between the clearing and placing transactions and can add to
                    // the report.
                    TrimBricks(resultado);

                    _cancellationToken.ThrowIfCancellationRequested();
                    Logger2.LogInfo(StringTable.GetString5346());
                    ReportProgress(0, _totalBricksEstimate, StringTable.GetString5347());
                    using (Transaction t = new Transaction(_doc, StringTable.GetString5348()))
                    {
                        var options = t.GetFailureHandlingOptions();
                        options.SetFailuresPreprocessor(_warningSwallower);
                        options.SetClearAfterRollback(true);
                        t.SetFailureHandlingOptions(options);
                        t.Start();
                        // The material is resolved inside the placement transaction, before the
                        // symbol is prepared.
                        _writer.ResolveMaterial();

                        if (_simbolo != null)
                            LoadSymbolMeasures(resultado);
                        else
                            PrepareBrickPlacer();

                        // The tuple holds the placed, cut and skipped counts, in that order.
                        var c = PlaceBricks(resultado);
                        resultado.BricksPlaced = c.Item1;
                        resultado.BricksCut = c.Item2;
                        resultado.BricksSkipped = c.Item3;
                        t.Commit();
                    }

                    // ═══════ ARMADO DE ACERO ═══════
                    if (_params.PlacePositive || _params.PlaceNegative || _params.PlaceTemperature)
                    {
                        // Any steel-stage error other than cancellation is logged and added as a
                        // warning, so the pieces already committed stay in the group and the run still succeeds.
                        try
                        {
                            _cancellationToken.ThrowIfCancellationRequested();

                            Logger2.LogInfo(StringTable.GetString5349());
                            ReportProgress(resultado.BricksPlaced, _totalBricksEstimate, StringTable.GetString5350());

                            using (Transaction tAcero = new Transaction(_doc, StringTable.GetString5351()))
                            {
                                var optAc = tAcero.GetFailureHandlingOptions();
                                optAc.SetFailuresPreprocessor(_warningSwallower);
                                optAc.SetClearAfterRollback(true);
                                tAcero.SetFailureHandlingOptions(optAc);
                                tAcero.Start();

                                // Rebar is planned and created in its own transaction, and every
                                // rebar counter in the report comes from its result.
                                var barras = PlanJoistRebar();
                                resultado.RebarsPlaced = barras.Total;
                                resultado.RebarSegments = barras.Piezas;
                                resultado.PositivesPlaced = barras.Positivos;
                                resultado.BastonsPlaced = barras.Bastones;
                                resultado.BalancinsPlaced = barras.Balancines;
                                resultado.VoladosPlaced = barras.Volados;
                                resultado.TemperaturePlaced = barras.Temperatura;
                                resultado.PositivosContinuos = barras.Continuos;
                                resultado.PositivosDelVecino = barras.DelVecino;
                                resultado.BarTypesCreated = barras.TiposCreados;

                                tAcero.Commit();
                            }

                            // Dados, una vez colocado el acero.
                            bool conDados = _simboloDado != null && _tramosConDados.Count > 0;
                            bool conDadosTemperatura = _simboloDadoTemperatura != null && _temperaturasConDados.Count > 0;
                            if (conDados | conDadosTemperatura)
                            {
                                Logger2.LogInfo(StringTable.GetString5352());
                                using Transaction tEntorno = new Transaction(_doc, StringTable.GetString5353());
                                var optE = tEntorno.GetFailureHandlingOptions();
                                optE.SetFailuresPreprocessor(_warningSwallower);
                                optE.SetClearAfterRollback(true);
                                tEntorno.SetFailureHandlingOptions(optE);
                                tEntorno.Start();

                                if (conDados)
                                    resultado.DadosPlaced = PlaceCoveredDowels();
                                if (conDadosTemperatura)
                                    resultado.DadosTemperaturaPlaced = PlaceTemperatureDowels();

                                tEntorno.Commit();
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { throw; }
                        catch (Exception exAcero)
                        {
                            Logger2.LogError(exAcero, StringTable.GetString5354());
                            resultado.Avisos.Add(StringTable.GetString5354() + exAcero.Message);
                        }
                    }

                    // ═══════ VACIADO (Void en losa) ═══════
                    if (_params.VaciarLosa && _placedBricks.Count > 0)
                    {
                        try
                        {
                            _cancellationToken.ThrowIfCancellationRequested();
                            Logger2.LogInfo(StringTable.GetString5355());
                            ReportProgress(resultado.BricksPlaced, _totalBricksEstimate, StringTable.GetString5356());

                            resultado.VaciadoPedido = true;
                            resultado.SlabCuts = CutSlabWithBricks(resultado);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { throw; }
                        catch (Exception exVacio)
                        {
                            Logger2.LogWarning(StringTable.GetString5357() + exVacio.Message, null);
                            resultado.Avisos.Add(StringTable.GetString5357() + exVacio.Message);
                        }
                    }

                    // Steel warnings gathered during the rebar stage are appended last, after all
                    // earlier warnings.
                    resultado.Avisos.AddRange(_avisosAcero);
                    group.Assimilate();
                    resultado.Success = true;
                    // The number of warnings removed by the preprocessor across all transactions
                    // in the run.
                    resultado.WarningsSuppressed = _warningSwallower.WarningsDeleted;
                }

                crono.Stop();
                resultado.Duration = crono.Elapsed;

                Logger2.LogInfo(resultado.BuildReport());
                Logger2.LogInfo(_warningSwallower.GetSummary());
                Logger2.FlushLog();
                Logger2.EndOperation(StringTable.GetString5321(), true, new Dictionary<string, object> // CIERRA sección
                {
                    { StringTable.GetString5358(), resultado.BricksPlaced },
                    { StringTable.GetString5359(), resultado.RebarsPlaced },
                    { StringTable.GetString5360(), resultado.BastonsPlaced },
                    { StringTable.GetString5361(), resultado.BalancinsPlaced },
                    { StringTable.GetCachedString930(), string.Format(StringTable.GetString5198(), resultado.Duration.TotalSeconds) }
                });
            }
            catch (OperationCanceledException)
            {
                // Both .NET and Revit cancellation produce the same failed report and message, and
                // only the logged text differs.
                crono.Stop();
                resultado.Success = false;
                resultado.ErrorMessage = StringTable.GetString5013();
                resultado.Duration = crono.Elapsed;
                Logger2.LogWarning(StringTable.GetString5013(), null);
                Logger2.EndOperation(StringTable.GetString5321(), false, null);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                crono.Stop();
                resultado.Success = false;
                resultado.ErrorMessage = StringTable.GetString5013();
                resultado.Duration = crono.Elapsed;
                Logger2.LogWarning(StringTable.GetString5362(), null);
                Logger2.EndOperation(StringTable.GetString5321(), false, null);
            }
            catch (Exception ex)
            {
                // Any other exception also rolls back the group through disposal and is reported
                // with its message.
                crono.Stop();
                resultado.Success = false;
                resultado.ErrorMessage = ex.Message;
                resultado.Duration = crono.Elapsed;
                Logger2.LogError(ex, StringTable.GetString5363());
                Logger2.EndOperation(StringTable.GetString5321(), false, null);
            }

            // The method never throws; success or failure is read from resultado.Success.
            return resultado;
        }
        // Invocación aislada del callback de avance: un fallo del callback no interrumpe la colocación.
        private void ReportProgress(int currentBrick, int totalBricks, string status)
        {
            // A null callback is skipped.
            try { _progressCallback?.Invoke(currentBrick, totalBricks, status); }
            catch (Exception ex)
            { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString258(), StringTable.GetString5364(), ex); }
        }

        /// <summary>
        /// Axis-aligned box test with every side widened by TOQUE_APOYO, so boxes that touch or are
        /// closer than that count as overlapping. Example: with TOQUE_APOYO 0.01, a.Max.X 5.000 and
        /// b.Min.X 5.005 still overlap.
        /// </summary>
        private static bool BoxesOverlap(BoundingBoxXYZ a, BoundingBoxXYZ b)
        {
            if (a.Max.X < b.Min.X - TOQUE_APOYO || b.Max.X < a.Min.X - TOQUE_APOYO)
                return false;
            if (a.Max.Y < b.Min.Y - TOQUE_APOYO || b.Max.Y < a.Min.Y - TOQUE_APOYO)
                return false;
            if (a.Max.Z < b.Min.Z - TOQUE_APOYO || b.Max.Z < a.Min.Z - TOQUE_APOYO)
                return false;
            return true;
        }

        // Activa el símbolo del ladrillo, le asigna el material y prepara el colocador de la familia.
        private void PrepareBrickPlacer()
        {
            // Requires _simboloAU, which BuildSlab loads only when no custom symbol is used.
            var simbolo = _simboloAU!;
            if (!simbolo.IsActive)
            {
                // Regeneration after activation happens before the symbol's parameters are read or
                // instances are placed.
                simbolo.Activate();
                _doc.Regenerate();
            }

            // Sin material propio, se toma el primer material de ladrillo del documento.
            ElementId materialId = !_writer.MaterialPropio
                ? ((Autodesk.Revit.DB.Material?)new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.Material)).Cast<Autodesk.Revit.DB.Material>().FirstOrDefault(IsBrickMaterial))?.Id ?? ElementId.InvalidElementId
                : _writer.Material;
            if (materialId != ElementId.InvalidElementId)
            {
                var materialParam = simbolo.LookupParameter(StringTable.GetString5284());
                // The material is written only when the parameter exists, is writable and differs,
                // so an unchanged material causes no edit.
                if (materialParam != null && !materialParam.IsReadOnly && materialParam.AsElementId() != materialId)
                    materialParam.Set(materialId);
            }

            // A single placer for whole pieces is built at the origin with the grid's width,
            // length and height.
            _colocadorAU = FamilyPlacer.CreateAt(_doc, simbolo, _level, XYZ.Zero, new XYZ(_malla.Ancho, _malla.Largo, _malla.Alto));
            if (_colocadorAU == null)
                throw new InvalidOperationException(StringTable.GetString5365() + simbolo.FamilyName + StringTable.GetString5366());

            // A slab whose normal is more than about 0.8 degrees off vertical needs a family
            // placer that can tilt; otherwise the run stops.
            if (_slabNormal.Z <= 0.9999 && !_colocadorAU.PuedeInclinar)
                throw new InvalidOperationException(StringTable.GetString5367() + simbolo.FamilyName + StringTable.GetString5368());
        }

        private ElementId? PlaceBrick(PiezaAligerante r)
        {
            // The piece centre is the grid point at the piece's start S0 along the joist and its
            // mid position TMedio across it.
            var centro = ToXyz(_malla.Punto(r.S0, r.TMedio));
            // Cut pieces use a placer tied to their cut key, and all other pieces share the
            // whole-piece placer.
            bool esCorte = _corteDe.TryGetValue(r, out var claveCorte);
            var colocador = esCorte ? GetCutPlacer(claveCorte!) : _colocadorAU;
            // A missing placer or a failed placement returns null, so the caller gets no id for
            // that piece.
            var instancia = colocador?.PlaceInstance(centro, EjeXFamilia, _slabNormal);
            if (instancia == null) return null;

            instancia.LookupParameter(StringTable.GetString5369())?.Set(r.Largo);
            if (!esCorte) instancia.LookupParameter(StringTable.GetString5105())?.Set(r.Ancho); // el ancho cortado ya lo trae la copia
            // Written parameters include the volume from BrickVolume and the grid's common height.
            _writer.WriteParameters(instancia, r.Largo, r.Ancho, _malla.Alto, BrickVolume(r), null, null, null);

            return instancia.Id;
        }

        // Volumen neto de la pieza en pies cúbicos.
        private double BrickVolume(PiezaAligerante r)
        {
            // Piece dimensions are converted from feet to meters for the section functions, and
            // every result is converted back by 35.3147 cubic feet per cubic meter.
            var refV = new { alto = _malla.Alto * FEET_TO_METERS };
            double anchoCorte = r.Ancho * FEET_TO_METERS, largoCorte = r.Largo * FEET_TO_METERS;
            // Non-cuttable types use the recoverable volume for the height, whatever the piece
            // length.
            if (!_tipo.Cortable) return SeccionAligerante.VolumenRecuperable(_tipo, refV.alto) * 35.31466672148858;
            // Cut pieces use the stored net area for their cut key, times the piece length.
            if (_corteDe.TryGetValue(r, out var claveCorte)) return _cortes[claveCorte].Item2 * largoCorte * 35.31466672148858;
            // The full section is used when the width is within 0.3% of nominal (0.0009 m for a
            // 0.30 m piece) and a listed height matches; otherwise a cut section is used for the
            // actual width.
            var seccion = Math.Abs(anchoCorte - _tipo.AnchoM) <= _tipo.AnchoM * 0.003
                && (_tipo.AlturasM ?? new List<double>()).Any(h => Math.Abs(h - refV.alto) <= MIN_BRICK_SIZE_FT)
                ? SeccionAligerante.De(_tipo, refV.alto)
                : SeccionAligerante.Cortada(_tipo, refV.alto, anchoCorte);
            return seccion.AreaNeta * largoCorte * 35.31466672148858;
        }

        #endregion
    }
}
