/*
 * Plans and places the reinforcement for the joists of a ribbed brick slab. PlanJoistRebar drives
 * the run: it makes sure bar types exist, makes the slab structural and sets its cover, then
 * clears the per-run collections and gathers obstacles, neighbour slabs and existing rebar. For
 * each joist offset from the lightening grid it slices the slab contours into spans and resolves
 * each span's supports and neighbours. It then asks AceroAligerado for a bar plan and places the
 * bars, counting them in a PlacementCounts. GetJoistSupports turns the collected obstacles into
 * metre-based supports along one joist and caches them by lateral offset in _crucesPorVigueta, so
 * that cache is only valid for the current _apoyos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Annotations;
using App.BrickEdges;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Models.Ladrillo;

namespace Addin.BrickPlacement
{
    public partial class BrickLayout
    {
        private const double SONDA_APOYO = 0.05;
        private const double TOQUE_APOYO = 0.01;
        private const string MarcaPositivo = "AS+";
        private const string MarcaBaston = "BASTON";
        private const string MarcaBalancin = "BALANCIN";
        private const string MarcaVolado = "VOLADO";
        private const string MarcaTemperatura = "TEMPERATURA";
        /// <summary>
        /// Search margin, in metres, that PlanJoistRebar passes to CollectObstacles, which converts
        /// it to feet before widening the slab bounds.
        /// </summary>
        private const double MARGEN_VECINAS = 15;
        private const double AJUSTE_FASE = 0.03280839895013123;
        private const double HOLGURA_LATERAL = 0.04;
        private const int MAXIMO_DE_VECINAS = 12;
        private int _cruzadasAjenas;
        private bool _recortadas;

        private const double METERS_TO_FEET = 3.280839895013123;
        private const double FEET_TO_METERS = 0.3048;
        private const double TOLERANCE = 0.001;
        /// <summary>
        /// Smallest brick size in feet. It doubles as the minimum vertical clearance for columns
        /// and support solids, and as the extra length added in ObstacleWidthWithMargin.
        /// </summary>
        private const double MIN_BRICK_SIZE_FT = 0.16404199475065617;
        private const int PROGRESS_REPORT_INTERVAL = 100;
        private const double PASO_CONTORNO = 0.005;
        private const double NORMAL_PLANA = 0.9999;
        private const double HOLGURA_BORDE = 0.003280839895013123;
        private const double RETIRO_CORTE = 0.006561679790026246;

        private readonly Document _doc;
        private readonly Element _slab;
        private readonly BoundingBoxXYZ _bounds;
        private readonly BoundingBoxXYZ _worldBounds;
        private readonly SlabRebarSettings _params;
        private readonly TipoLadrillo _tipo;
        private BrickElementWriter _writer;
        private FamilySymbol _simbolo;
        private readonly FailureHandler _warningSwallower;
        private readonly CancellationToken _cancellationToken;
        private Level _level;
        private double _slabTopElevation;
        private double _slabBottomElevation;
        private double _slabThickness;
        private RebarShape _straightBarShape;
        private XYZ _planoSupOrigen;
        private XYZ _planoSupNormal;
        private MallaAligerante _malla;
        private string _avisoMedidaFija;
        private int _carasSuperiores;
        private FamilySymbol _simboloAU;
        private FamilyPlacer _colocadorAU;
        private int _totalBricksEstimate;
        private bool _obstacleCacheLista;
        private const double APOYO_BAJO_LADRILLO = 0.09842519685039369;
        public const string ELEMENTO_DADO = "DADO";
        private FamilySymbol _simboloDado;
        private FamilySymbol _simboloDadoTemperatura;
        private double _altoDadoTemperatura;
        private const string SUFIJO_INCLINABLE = " (inclinable)";
        private BrickVariant _nominal;
        private bool _anfitrion;
        private bool _cortaVacioFamilia;
        private string _parLargo;
        private string _parAncho;
        private bool _medidaEnEjemplar;
        private bool _avisoMedida;
        private bool _familiaNoSeCorta;

        /// <summary>
        /// Creates one RebarBarType for each distinct positive diameter requested, in metres. The
        /// temperature diameter counts only when temperature bars are placed. A failure for one
        /// diameter is logged and the loop moves on. Returns how many types were fully configured.
        /// </summary>
        private int CreateRebarBarTypes()
        {
            List<double> diametros = new[]
                {
                    _params.PositiveDiameter,
                    _params.BastonDiameter,
                    _params.BalancinDiameter,
                    _params.PlaceTemperature ? _params.TemperatureDiameter : 0d
                }
                .Where(db => db > 0d)
                .Distinct()
                .ToList();

            int creados = 0;
            foreach (double diametro in diametros)
            {
                (double, string) comercial = BarrasComerciales
                    .OrderBy(barra => Math.Abs(barra.Item1 - diametro))
                    .First();
                // Uses the commercial name only for a near-exact match. For example, a request of
                // 0.0127 against an entry of 0.0127 takes that entry's name, while 0.013 against
                // 0.0127 differs by 0.0003, fails the strict test, and gets a formatted name built
                // from 13 (diameter × 1000).
                string nombre = Math.Abs(comercial.Item1 - diametro) < 0.0003
                    ? comercial.Item2
                    : string.Format(StringTable.GetString5210(), diametro * 1000d);
                try
                {
                    RebarBarType tipo = RebarBarType.Create(_doc);
                    tipo.Name = nombre;
                    // Revit stores lengths in feet, so the metre diameter is converted first. Bend
                    // diameters are set to six bar diameters and stirrup bends to four.
                    double dbPies = diametro * METERS_TO_FEET;
                    ModelExtensions.SetBarDiameter(tipo, dbPies);
                    tipo.StandardBendDiameter = 6d * dbPies;
                    tipo.StandardHookBendDiameter = 6d * dbPies;
                    tipo.StirrupTieBendDiameter = 4d * dbPies;
                    creados++;
                }
                catch (Exception ex)
                {
                    Logger2.LogWarning(StringTable.GetString5211() + nombre + StringTable.DecodedString180() + ex.Message, null);
                }
            }

            // Regenerates and reloads the cache only when something was created, so
            // PlanJoistRebar's second empty-cache check sees the new types.
            if (creados > 0)
            {
                _doc.Regenerate();
                LoadRebarTypes();
                Logger2.LogInfo(string.Format(StringTable.GetString5212(), creados,
                    string.Join(StringTable.GetCachedString1145(), _rebarTypeCache.Values.Select(tipo => tipo.Name))));
            }
            return creados;
        }

        /// <summary>
        /// Runs the whole joist reinforcement pass and returns counts per bar kind, total pieces,
        /// and how many spans went continuous or were handed to a neighbour.
        /// </summary>
        private PlacementCounts PlanJoistRebar()
        {
            var conteo = new PlacementCounts();
            // Types are created only when none are cached; if creation also yields none, nothing
            // is planned and the empty counts are returned.
            if (_rebarTypeCache.Count == 0) conteo.TiposCreados = CreateRebarBarTypes();
            if (_rebarTypeCache.Count == 0)
            {
                Logger2.LogWarning(StringTable.GetString5213(), null);
                return conteo;
            }

            // The slab is made structural and given its cover before any bar is placed, so the
            // bars are created against that state.
            EnableSlabParameter();
            EnsureCoverType();
            // These collections persist on the instance, so they are cleared to keep a repeated
            // run from reusing spans, replacements or neighbour data from an earlier one.
            _barrasPedidas.Clear();
            _tramosConDados.Clear();
            _temperaturasConDados.Clear();
            _aReemplazar.Clear();
            _vecinasDesfasadas.Clear();
            _sentidoDe.Clear();
            _continuoAjenoEn.Clear();
            // GetJoistSupports reads _apoyos and caches per joist in _crucesPorVigueta, so that
            // cache is cleared right after the obstacles are refreshed.
            _apoyos = CollectObstacles(MARGEN_VECINAS);
            _crucesPorVigueta.Clear();
            _rasantes.Clear();
            _quiebres.Clear();
            _vecinas = CollectNeighborSlabs();
            _compartidasExistentes = CollectExistingRebarSegments();
            List<double> viguetas = GetJoistSpacings();

            var criterio = new CriterioAceroAligerado
            {
                DivisorExtremo = _params.DivisorBaston,
                DivisorInterior = _params.DivisorBalancin,
                Recubrimiento = _params.Cover,
                DbPositivo = _params.PositiveDiameter,
                DbBaston = _params.BastonDiameter,
                DbBalancin = _params.BalancinDiameter,
                NegativoContinuo = _params.NegativoContinuo
            };

            Logger2.LogInfo(
                string.Format(StringTable.GetString5214(), viguetas.Count, _apoyos.Count)
                + string.Format(StringTable.GetString5215(), _apoyos.Count(NeedsClipping), _apoyos.Count(IsBlockingObstacle))
                + string.Format(StringTable.GetString5216(), _apoyos.Count(apoyo => apoyo.Solidos.Count > 0))
                + string.Format(StringTable.GetString5217(), _vecinas.Count, criterio.DivisorExtremo)
                + string.Format(StringTable.GetString5218(), criterio.DivisorInterior,
                    criterio.NegativoContinuo ? StringTable.GetString5220() : StringTable.GetString5219())
                + string.Format(StringTable.GetString5221(), _params.Cover * 100d));

            (double desde, double hasta) = MallaAligerante.Extension(_contornos, (_direccion.X, _direccion.Y));

            // Each value is a joist's lateral offset along _transversal, in feet.
            foreach (double vigueta in viguetas)
            {
                // Cancellation is checked once per joist, not once per span.
                _cancellationToken.ThrowIfCancellationRequested();
                // Yields the along-joist intervals, in feet, where the joist line at this offset
                // lies inside the slab contours.
                foreach ((double ini, double fin) in SliceContoursForPlane(_direccion, _transversal, vigueta, desde, hasta))
                {
                    // Skips spans shorter than 0.3 m; for example, 0.9 ft is 0.274 m and is
                    // skipped.
                    if ((fin - ini) * FEET_TO_METERS < 0.3) continue;

                    // The span and its supports are handed to the planner in metres.
                    var tramo = new ViguetaEnLosa
                    {
                        Ini = ini * FEET_TO_METERS,
                        Fin = fin * FEET_TO_METERS,
                        Apoyos = FindJoistSupports(vigueta, ini, fin)
                    };
                    ResolveNeighborSpans(tramo, vigueta);
                    PlanVigueta plan = AceroAligerado.Planificar(tramo, criterio);
                    List<BarraAligerado> barras = plan.Barras.ToList();

                    // Positive bars are replaced only when the plan contains at least one and
                    // positive placement is enabled.
                    if (_params.PlacePositive && barras.Any(barra => barra.Tipo == TipoBarraAligerado.Positivo))
                    {
                        (double, double, double)? libre = TryGetFreeJoistSpan(vigueta, tramo.Ini, tramo.Fin);
                        // When a free span on a neighbouring joist is found, this span's positive
                        // bars are dropped and the span is recorded in _tramosConDados against the
                        // neighbour joist instead.
                        if (libre.HasValue)
                        {
                            (double vecina, double desdeVecina, double hastaVecina) = libre.Value;
                            barras.RemoveAll(barra => barra.Tipo == TipoBarraAligerado.Positivo);
                            _tramosConDados.Add((vecina, plan.Luces.ToList(), desdeVecina, hastaVecina));
                            conteo.DelVecino++;
                        }
                        else if (_params.PositivoContinuo)
                        {
                            // In continuous mode a single bar from PlanBarForJoist replaces all
                            // planned positive bars and goes first in the list. If it returns
                            // null, the planned bars are kept.
                            BarraAligerado continuo = PlanBarForJoist(vigueta, tramo, criterio);
                            if (continuo != null)
                            {
                                barras.RemoveAll(barra => barra.Tipo == TipoBarraAligerado.Positivo);
                                barras.Insert(0, continuo);
                                conteo.Continuos++;
                            }
                        }
                    }

                    foreach (BarraAligerado barra in barras)
                    {
                        // Only positive bars follow PlacePositive; bastón, balancín and cantilever
                        // bars all follow PlaceNegative.
                        bool coloca = barra.Tipo == TipoBarraAligerado.Positivo ? _params.PlacePositive : _params.PlaceNegative;
                        if (!coloca) continue;
                        // Bars that reference a shared support are skipped whenever
                        // CrossesSharedSupport reports a crossing.
                        if (barra.ApoyoCompartido != null && CrossesSharedSupport(vigueta, barra)) continue;

                        // A result of zero means nothing was placed, so the bar is neither counted
                        // nor recorded.
                        int piezas = PlaceAeratedBar(vigueta, barra);
                        if (piezas == 0) continue;

                        // Records the positive bar clipped to its span. For example, a bar from
                        // 0.1 to 5.2 on a span from 0.0 to 5.0 is stored as (0.1, 5.0).
                        if (barra.Tipo == TipoBarraAligerado.Positivo)
                            _tramosConDados.Add((vigueta, plan.Luces.ToList(), Math.Max(barra.Ini, tramo.Ini), Math.Min(barra.Fin, tramo.Fin)));
                        conteo.Piezas += piezas;
                        // Every placed bar adds to Piezas, but a kind outside these four cases
                        // gets no counter of its own.
                        switch (barra.Tipo)
                        {
                            case TipoBarraAligerado.Positivo:
                                conteo.Positivos++;
                                break;
                            case TipoBarraAligerado.Baston:
                                conteo.Bastones++;
                                break;
                            case TipoBarraAligerado.Balancin:
                                conteo.Balancines++;
                                break;
                            case TipoBarraAligerado.Volado:
                                conteo.Volados++;
                                break;
                        }
                    }
                }
            }

            // Replaced elements are deleted before temperature bars are placed and existing rebar
            // is moved.
            DeleteReplacedElements();
            // Temperature bars add their pieces straight into conteo.Piezas through the ref
            // argument.
            if (_params.PlaceTemperature) conteo.Temperatura = PlaceTemperatureBars(ref conteo.Piezas);
            MoveExistingRebars();

            Logger2.LogInfo(
                string.Format(StringTable.GetString5222(), conteo.Positivos, conteo.Bastones)
                + string.Format(StringTable.GetString5223(), conteo.Balancines, conteo.Volados, conteo.Temperatura)
                + string.Format(StringTable.GetString5224(), conteo.Piezas)
                + (conteo.Continuos > 0 ? string.Format(StringTable.GetString5225(), conteo.Continuos) : StringTable.DecodedString195())
                + (conteo.DelVecino > 0 ? string.Format(StringTable.GetString5226(), conteo.DelVecino) : StringTable.DecodedString195()));
            return conteo;
        }

        /// <summary>
        /// Turns on the structural flag only for a Floor whose flag is currently 0 and writable. It
        /// regenerates afterwards so later steps see the change, and a failure is logged, not
        /// thrown.
        /// </summary>
        private void EnableSlabParameter()
        {
            if (!(_slab is Floor losa)) return;
            Parameter estructural = losa.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
            if (estructural == null || estructural.AsInteger() != 0 || estructural.IsReadOnly) return;
            try
            {
                estructural.Set(1);
                _doc.Regenerate();
                Logger2.LogInfo(StringTable.GetString5227());
            }
            catch (Exception ex)
            {
                Logger2.LogError(ex, StringTable.GetString5228());
            }
        }

        /// <summary>
        /// Sets the slab's top and bottom clear cover to the requested cover, reusing an existing
        /// cover type within the tolerance (in feet) or creating one. Nothing happens when the
        /// cover is zero or negative.
        /// </summary>
        private void EnsureCoverType()
        {
            double objetivo = _params.Cover * METERS_TO_FEET;
            if (objetivo <= 0d) return;
            double tolerancia = 0.0016404199475065614;

            List<RebarCoverType> tipos = new FilteredElementCollector(_doc)
                .OfClass(typeof(RebarCoverType))
                .Cast<RebarCoverType>()
                .ToList();
            // The search runs over all cover types in the document, so any type at the right
            // distance is reused whatever its name.
            RebarCoverType recubrimiento = tipos.FirstOrDefault(tipo => Math.Abs(tipo.CoverDistance - objetivo) < tolerancia);
            string anterior = StringTable.DecodedString195();
            try
            {
                // Each cover parameter is handled on its own; a missing or read-only one is
                // skipped.
                foreach (BuiltInParameter idParametro in new[] { BuiltInParameter.CLEAR_COVER_TOP, BuiltInParameter.CLEAR_COVER_BOTTOM })
                {
                    Parameter parametro = _slab.get_Parameter(idParametro);
                    if (parametro == null || parametro.IsReadOnly) continue;

                    RebarCoverType actual = _doc.GetElement(parametro.AsElementId()) as RebarCoverType;
                    // A parameter that already points to a type at the target distance is left
                    // untouched.
                    if (actual != null && Math.Abs(actual.CoverDistance - objetivo) < tolerancia) continue;

                    // At most one new type is created, and it is shared by both parameters.
                    if (recubrimiento == null)
                    {
                        string nombre = string.Format(StringTable.GetString5229(), _params.Cover * 1000d);
                        // If the name is taken, a counter starting at 2 is added until the name is
                        // unique among the types collected at the start.
                        for (int n = 2; tipos.Any(tipo => tipo.Name == nombre); n++)
                            nombre = string.Format(StringTable.GetString5230(), _params.Cover * 1000d, n);
                        recubrimiento = RebarCoverType.Create(_doc, nombre, objetivo);
                    }

                    // Keeps a description of the first cover replaced, or the alternative text
                    // when the parameter had no cover type. It is written only while anterior is
                    // empty.
                    if (anterior.Length == 0)
                        anterior = actual != null
                            ? string.Format(StringTable.GetString5232(), actual.Name, actual.CoverDistance * FEET_TO_METERS * 1000d)
                            : StringTable.GetString5231();
                    parametro.Set(recubrimiento.Id);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the method returns without regenerating or logging the
                // change.
                Logger2.LogError(ex, StringTable.GetString5233());
                return;
            }

            // When anterior is still empty, the method skips the regeneration and the summary log.
            if (anterior.Length == 0) return;
            _doc.Regenerate();
            Logger2.LogInfo(string.Concat(StringTable.GetString5234(), anterior, StringTable.GetString5235(), recubrimiento.Name, StringTable.GetString5236()));
        }

        /// <summary>
        /// Returns an empty list when no lightening grid has been built.
        /// </summary>
        private List<double> GetJoistSpacings()
        {
            return _malla?.Viguetas.ToList() ?? new List<double>();
        }

        /// <summary>
        /// Builds a plan point from an along-joist distance and a lateral offset, both in feet; Z
        /// stays zero.
        /// </summary>
        private XYZ PointAlongJoist(double largo, double lateral) => _direccion.Multiply(largo) + _transversal.Multiply(lateral);

        /// <summary>
        /// Both projections use only X and Y, so elevation never affects along- or across-joist
        /// positions.
        /// </summary>
        private double ProjectOnDirection(XYZ punto) => punto.X * _direccion.X + punto.Y * _direccion.Y;

        private double ProjectOnTransversal(XYZ punto) => punto.X * _transversal.X + punto.Y * _transversal.Y;

        /// <summary>
        /// Collects beams, structural walls and columns whose boxes touch the slab box widened by
        /// margin metres sideways. The vertical band reaches much further below the slab than above
        /// it, to catch supports hanging under it.
        /// </summary>
        private List<SupportPoint> CollectObstacles(double margen = 1d)
        {
            var apoyos = new List<SupportPoint>();
            double holgura = margen * METERS_TO_FEET;
            var zona = new Outline(
                new XYZ(_worldBounds.Min.X - holgura, _worldBounds.Min.Y - holgura, _worldBounds.Min.Z - 13.123359580052492),
                new XYZ(_worldBounds.Max.X + holgura, _worldBounds.Max.Y + holgura, _worldBounds.Max.Z + 0.9842519685039368));
            var filtro = new BoundingBoxIntersectsFilter(zona);

            foreach (BuiltInCategory categoria in new[] { BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Walls })
            {
                FilteredElementCollector elementos = new FilteredElementCollector(_doc)
                    .OfCategory(categoria)
                    .WhereElementIsNotElementType()
                    .WherePasses(filtro);
                foreach (Element elemento in elementos)
                {
                    // Skips the slab itself, elements with no bound location curve, braces, and
                    // walls not flagged as structural.
                    if (elemento.Id == _slab.Id) continue;
                    if (!(elemento.Location is LocationCurve ubicacion) || ubicacion.Curve == null || !ubicacion.Curve.IsBound) continue;
                    if (elemento is FamilyInstance instancia && instancia.StructuralType == StructuralType.Brace) continue;
                    if (elemento is Wall muro)
                    {
                        Parameter estructural = muro.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT);
                        if (estructural == null || estructural.AsInteger() != 1) continue;
                    }

                    BoundingBoxXYZ caja = elemento.get_BoundingBox(null);
                    if (caja == null) continue;

                    List<Solid> solidos = EnumerateSolids(elemento).ToList();
                    Arc arco = ubicacion.Curve as Arc;
                    bool arcoPlano = arco != null && Math.Abs(arco.Normal.Z) > 0.99;
                    // A support counts as free when its axis is neither a line nor a horizontal
                    // arc. Such supports are kept only if they have solids to intersect.
                    bool libre = !(ubicacion.Curve is Line) && !arcoPlano;
                    if (libre && solidos.Count == 0) continue;

                    // Walls use their own width; framing width comes from GetJoistWidth. A support
                    // with no width and no solids is dropped.
                    double ancho = elemento is Wall pared ? pared.Width : GetJoistWidth(elemento, ubicacion.Curve, caja);
                    if (ancho <= 0d && solidos.Count == 0) continue;

                    XYZ inicio = ubicacion.Curve.GetEndPoint(0);
                    XYZ fin = ubicacion.Curve.GetEndPoint(1);
                    // Endpoints are flattened to Z = 0 because crossings are computed in plan.
                    var apoyo = new SupportPoint
                    {
                        StartPoint = new XYZ(inicio.X, inicio.Y, 0d),
                        EndPoint = new XYZ(fin.X, fin.Y, 0d),
                        MedioAncho = Math.Max(0d, ancho) / 2d,
                        FondoZ = caja.Min.Z,
                        TopeZ = caja.Max.Z,
                        Libre = libre,
                        Solidos = solidos,
                        Caja = caja
                    };
                    // Horizontal arcs also store their centre, midpoint and radius in plan.
                    if (arcoPlano)
                    {
                        XYZ medio = arco.Evaluate(0.5, true);
                        apoyo.Centro = new XYZ(arco.Center.X, arco.Center.Y, 0d);
                        apoyo.Medio = new XYZ(medio.X, medio.Y, 0d);
                        apoyo.Radio = arco.Radius;
                    }
                    apoyos.Add(apoyo);
                }
            }

            // Columns are kept only if they reach near the slab bottom and start at least
            // MIN_BRICK_SIZE_FT below the slab top.
            FilteredElementCollector columnas = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .WherePasses(filtro);
            foreach (Element columna in columnas)
            {
                BoundingBoxXYZ caja = columna.get_BoundingBox(null);
                if (caja == null
                    || caja.Max.Z < _slabBottomElevation - 0.4921259842519684
                    || caja.Min.Z > _slabTopElevation - MIN_BRICK_SIZE_FT) continue;

                List<Solid> solidos = EnumerateSolids(columna).ToList();
                // A plan outline is read only for point-located columns; a column with neither an
                // outline nor solids is dropped.
                IReadOnlyList<(double, double)> planta = columna.Location is LocationPoint ? GetFaceOutlinePoints(columna) : null;
                if (planta == null && solidos.Count == 0) continue;

                // The centre is the average of the outline points, or the box centre when there is
                // no outline.
                XYZ centro = planta != null
                    ? new XYZ(planta.Average(punto => punto.Item1), planta.Average(punto => punto.Item2), 0d)
                    : new XYZ((caja.Min.X + caja.Max.X) / 2d, (caja.Min.Y + caja.Max.Y) / 2d, 0d);
                // Columns become point supports with the same start and end. They are free only
                // when no outline was found.
                apoyos.Add(new SupportPoint
                {
                    StartPoint = centro,
                    EndPoint = centro,
                    Planta = planta,
                    Libre = planta == null,
                    FondoZ = caja.Min.Z,
                    TopeZ = caja.Max.Z,
                    Solidos = solidos,
                    Caja = caja
                });
            }
            return apoyos;
        }

        /// <summary>
        /// Doubles the width (2 × half-width ÷ 0.5) and adds the brick size, with a fixed value
        /// when the width is unknown. For example, a half-width of 0.5 ft gives 2.0 + 0.164 = 2.164
        /// ft.
        /// </summary>
        private static double ObstacleWidthWithMargin(SupportPoint apoyo) =>
            (apoyo.MedioAncho > 0d ? 2d * apoyo.MedioAncho / 0.5 : 3.9370078740157473) + MIN_BRICK_SIZE_FT;

        /// <summary>
        /// Columns with an outline, and free supports without a width, count as blocking.
        /// </summary>
        private bool IsBlockingObstacle(SupportPoint apoyo) => apoyo.Planta != null || apoyo.Libre && apoyo.MedioAncho <= 0d;

        /// <summary>
        /// Returns the supports crossing the joist at a given lateral offset, in metres along the
        /// joist, cached by that offset. The struct is passed by ref to ProjectToSlabTop, so Cost
        /// and toque must be set before the axis is built.
        /// </summary>
        private List<ApoyoEnVigueta> GetJoistSupports(double vigueta)
        {
            SupportFinder buscador = default;
            buscador.owner = this;
            buscador.Cost = vigueta;
            if (_crucesPorVigueta.TryGetValue(buscador.Cost, out List<ApoyoEnVigueta> guardados)) return guardados;

            var apoyos = new List<ApoyoEnVigueta>();
            (double desde, double hasta) = MallaAligerante.Extension(_contornos, (_direccion.X, _direccion.Y));
            double extension = 49.212598425196845;
            double unionMaxima = AJUSTE_FASE;
            double minimo = MIN_BRICK_SIZE_FT;
            buscador.toque = AJUSTE_FASE;
            // The joist axis is laid on the slab top and extended past both ends of the slab
            // extent, so supports beyond the edges are also hit.
            Line eje = Line.CreateBound(ProjectToSlabTop(desde - extension, ref buscador), ProjectToSlabTop(hasta + extension, ref buscador));
            var opciones = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };

            foreach (SupportPoint apoyo in _apoyos)
            {
                BoundingBoxXYZ caja = apoyo.Caja;
                // Supports whose box does not contain the slab level at this joist are skipped.
                if (caja != null && !IsLevelWithinBox(caja, buscador.Cost)) continue;

                var cruces = new List<(double, double)>();
                if (apoyo.Solidos.Count > 0)
                {
                    foreach (Solid solido in apoyo.Solidos)
                    {
                        SolidCurveIntersection corte;
                        try
                        {
                            // A solid that fails to intersect is logged at debug level and
                            // skipped; the others still count.
                            corte = solido.IntersectWithCurve(eje, opciones);
                        }
                        catch (Exception ex)
                        {
                            Logger2.LogDebug(StringTable.GetString5237() + ex.Message);
                            continue;
                        }
                        for (int i = 0; i < corte.SegmentCount; i++)
                        {
                            Curve segmento = corte.GetCurveSegment(i);
                            // Segment ends are projected onto the joist direction and ordered, so
                            // reversed segments give valid intervals.
                            double a = ProjectOnDirection(segmento.GetEndPoint(0));
                            double b = ProjectOnDirection(segmento.GetEndPoint(1));
                            cruces.Add((Math.Min(a, b), Math.Max(a, b)));
                        }
                    }
                }
                else
                {
                    // Without solids, analytic crossings are kept only when the support spans the
                    // slab bottom at the crossing's midpoint.
                    foreach ((double ini, double fin) in GetCurveCrossings(apoyo, buscador.Cost, desde - extension, hasta + extension))
                    {
                        XYZ medio = PointAlongJoist((ini + fin) / 2d, buscador.Cost);
                        if (SpansCoverLevel(apoyo, SlabTopAt(medio.X, medio.Y) - _slabThickness)) cruces.Add((ini, fin));
                    }
                }

                // Crossings closer together than AJUSTE_FASE are merged into one support.
                foreach ((double ini, double fin) in MergeRanges(cruces, unionMaxima))
                {
                    // A non-blocking support is flagged as running along the joist when its
                    // crossing is longer than its enlarged width. For example, 3 ft against 2.164
                    // ft is flagged.
                    bool rasante = !IsBlockingObstacle(apoyo) && fin - ini > ObstacleWidthWithMargin(apoyo);
                    XYZ centro = PointAlongJoist((ini + fin) / 2d, buscador.Cost);
                    double tope = SlabTopAt(centro.X, centro.Y);
                    double fondo = apoyo.FondoZ;
                    if (apoyo.Solidos.Count > 0)
                    {
                        // With solids, the support bottom is the lowest solid point below the slab
                        // underside. The support is dropped if there is no such point or it sits
                        // less than MIN_BRICK_SIZE_FT below the underside.
                        double? bajo = FindLowestSolidZ(apoyo, centro, tope - _slabThickness - buscador.toque);
                        if (!bajo.HasValue) continue;
                        if (bajo.Value > tope - _slabThickness - minimo) continue;
                        fondo = bajo.Value;
                    }

                    // Depth is the height from slab top to support bottom in metres minus twice
                    // the cover, floored at zero. Seno is the support's true width over its
                    // crossing length, capped at 1; for example, 1.0 ft over 1.414 ft gives 0.707.
                    // Blocking or widthless supports get 1.
                    var apoyoEnVigueta = new ApoyoEnVigueta
                    {
                        Ini = ini * FEET_TO_METERS,
                        Fin = fin * FEET_TO_METERS,
                        Profundidad = Math.Max(0d, (tope - fondo) * FEET_TO_METERS - 2d * _params.Cover),
                        Seno = apoyo.MedioAncho > 0d && !IsBlockingObstacle(apoyo)
                            ? Math.Min(1d, 2d * apoyo.MedioAncho / (fin - ini))
                            : 1d
                    };
                    apoyos.Add(apoyoEnVigueta);
                    // Flagged supports are also gathered in _rasantes, as the same object held in
                    // the returned list.
                    if (rasante) _rasantes.Add(apoyoEnVigueta);
                }
            }

            // The result is cached even when empty, so later calls for this offset skip the
            // geometry work.
            _crucesPorVigueta[buscador.Cost] = apoyos;
            return apoyos;
        }
    }
}
