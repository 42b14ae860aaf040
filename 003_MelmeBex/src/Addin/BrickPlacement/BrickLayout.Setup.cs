/*
 * Prepares a slab for filler-block and bar placement, and fits the block grid to the slab. The
 * constructor checks its arguments and the slab's world-space size, then runs the setup steps in a
 * fixed order: level, top outline, joist direction, existing bars, grid, bar types. All of these
 * write the instance fields that later steps read. TrimBricks shrinks grid pieces against
 * obstacles. For cuttable types it also computes a cut window per piece and caches one family
 * symbol per distinct cut label. GetCutPlacer lazily builds a placer for each label,
 * ReleaseCutPlacers clears their reference planes, and DeleteReplacedElements removes queued
 * elements while recording notices.
 */
using Annotations;
using App.BrickEdges;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelmeBex.Models.Ladrillo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Addin.BrickPlacement
{
    public partial class BrickLayout
    {
        /// <summary>
        /// Deletes only the queued ids that still resolve to elements, so stale ids cannot break
        /// the batch. On success it records a notice with the deleted count. It separately reports
        /// how many neighbouring slabs were flagged as offset.
        /// </summary>
        private void DeleteReplacedElements()
        {
            if (_aReemplazar.Count > 0)
            {
                var validos = _aReemplazar.Where(ElementExists).ToList();
                // A failed delete is logged as a warning and not rethrown, so placement goes on
                // with the replaced elements still in the model.
                try { _doc.Delete(validos); _avisosAcero.Add(string.Format(StringTable.GetString5276(), validos.Count)); } catch (Exception ex) { Logger2.LogWarning(StringTable.GetString5277() + ex.Message, null); }
            }
            if (_vecinasDesfasadas.Count > 0) _avisosAcero.Add(string.Format(StringTable.GetString5278(), _vecinasDesfasadas.Count) + StringTable.GetString5279());
        }

        /// <summary>
        /// True only when no explicit family symbol was given, the type is cuttable, its shape is
        /// Bovedilla or Ladrillo, and the requested block width equals the type's width within 1e-4
        /// m. Only in that case does TrimBricks build cut-to-size symbols.
        /// </summary>
        private bool ConCorteReal => _simbolo == null && _tipo.Cortable && (_tipo.FormaReal == FormaAligerante.Bovedilla || _tipo.FormaReal == FormaAligerante.Bloque) && Math.Abs(_params.BrickWidth - _tipo.AnchoM) < 1e-4;
        /// <summary>
        /// Long grid axis crossed with the slab normal gives the in-plane direction perpendicular
        /// to the long axis. TrimBricks compares it with the width axis to decide whether cut
        /// offsets must be mirrored.
        /// </summary>
        private XYZ EjeXFamilia => ToXyz(_malla.EjeLargo).CrossProduct(_slabNormal).Normalize();

        private void TrimBricks(PlacementReport report)
        {
            // Without a grid there is nothing to trim, and the trimmed flag stays unset.
            if (_malla == null) return;
            _recortadas = true;
            foreach (var p in _malla.Piezas)
                if (!TrimAgainstObstacles(p)) _sinLugar.Add(p);
            if (!ConCorteReal) return;
            var hBase = _params.BrickHeight;
            // +1 when the family X axis points along the grid's width axis, -1 when it points
            // against it.
            double dref = EjeXFamilia.DotProduct(ToXyz(_malla.EjeAncho)) >= 0 ? 1.0 : -1.0;
            var avisos = new List<string>();
            foreach (var p in _malla.Piezas)
            {
                // Skips pieces with no place and cells whose far edge does not exceed their near
                // edge.
                if (_sinLugar.Contains(p) || p.CeldaT1 - p.CeldaT0 <= 0) continue;
                // A piece that already fills its cell to within a small tolerance keeps its full
                // symbol and gets no cut.
                if (p.Ancho >= (p.CeldaT1 - p.CeldaT0) - 0.0016404199475065614) continue;
                double ct = (p.CeldaT0 + p.CeldaT1) / 2.0;
                // Piece edges as offsets in meters from the cell centre. Example: a cell from 0 to
                // 2 ft with a piece from 0.3 to 1.7 ft gives ct = 1, b0 ≈ -0.213 m and b1 ≈ +0.213
                // m.
                double b0 = (p.T0 - ct) * FEET_TO_METERS, b1 = (p.T1 - ct) * FEET_TO_METERS;
                // When dref is negative the offsets are negated and swapped, (-b1, -b0), so the
                // window is asked for in the family's own side order with the lower bound first.
                var (k0, k1) = SeccionAligerante.VentanaDeCorte(_tipo, hBase, dref > 0 ? b0 : -b1, dref > 0 ? b1 : -b0);
                // A window narrower than the minimum block width leaves the piece without a place,
                // and no symbol is made for it.
                if ((k1 - k0) * METERS_TO_FEET < _minAncho - 1e-9) { _sinLugar.Add(p); continue; }
                // Undoes the mirroring from the call above, so the piece's T0 and T1 move to the
                // window's edges in grid coordinates.
                double a1 = dref > 0 ? k0 : -k1, a2 = dref > 0 ? k1 : -k0;
                p.T0 = ct + a1 * METERS_TO_FEET;
                p.T1 = ct + a2 * METERS_TO_FEET;
                // Pieces with the same type, height and window share one label, and therefore one
                // symbol.
                string clave = BrickFamilyBuilder.BuildPlacementLabel(_tipo, hBase, k0, k1);
                if (!_cortes.TryGetValue(clave, out var sImp))
                {
                    var fs = BrickFamilyBuilder.FindOrCreateBrickSymbol(UIApplication.Application, _doc, _tipo, hBase, k0, k1, out var bruto, out var motivo);
                    // A failed lookup or creation is cached as (null, 0), so the same label is not
                    // retried for other pieces, and its reason is kept for the report.
                    if (fs == null) { avisos.Add(motivo); _cortes[clave] = (null, 0); }
                    else _cortes[clave] = (fs, bruto);
                }
                // Only pieces whose label has a usable symbol are mapped to it; the rest keep the
                // plain symbol.
                if (_cortes[clave].Item1 != null) _corteDe[p] = clave;
            }
            int dist = _cortes.Values.Count(v => v.Item1 != null);
            if (_corteDe.Count > 0) Logger2.LogInfo(string.Format(StringTable.GetString5280(), _corteDe.Count, dist));
            // The log lists every distinct reason, while the report gets only the first one.
            if (avisos.Count > 0) { Logger2.LogWarning(StringTable.GetString5281() + string.Join(StringTable.GetString5282(), avisos.Distinct()), null); report.Avisos.Add(StringTable.GetString5283() + avisos.First()); }
        }

        /// <summary>
        /// Returns the cached placer for a label, or builds one. The label must be in _cortes with
        /// a non-null symbol, which holds for every label mapped in _corteDe.
        /// </summary>
        private FamilyPlacer GetCutPlacer(string clave)
        {
            if (_colocadoresCorte.TryGetValue(clave, out var eq)) return eq;
            var fs = _cortes[clave].Item1;
            // An inactive symbol is activated and the document regenerated before any placement
            // uses it.
            if (!fs.IsActive) { fs.Activate(); _doc.Regenerate(); }
            // Uses the writer's own material when it has one, else the first slab material found
            // in the document.
            var material = _writer.MaterialPropio ? _writer.Material : FindMaterialId();
            var pm = fs.LookupParameter(StringTable.GetString5284());
            // Writes the material parameter only when it exists, is writable and differs, which
            // avoids needless model changes.
            if (material != ElementId.InvalidElementId && pm != null && !pm.IsReadOnly && pm.AsElementId() != material) pm.Set(material);
            eq = FamilyPlacer.CreateAt(_doc, fs, _level, XYZ.Zero, new XYZ(_malla.Ancho, _malla.Largo, _malla.Alto));
            // A null placer is not cached, so a later call for the same label tries again.
            if (eq != null) _colocadoresCorte[clave] = eq;
            return eq;
        }

        /// <summary>
        /// Returns the first material in the document accepted by IsSlabMaterial, or
        /// InvalidElementId when none matches.
        /// </summary>
        private ElementId FindMaterialId() => new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>()
                    .FirstOrDefault(IsBrickMaterial)?.Id ?? ElementId.InvalidElementId;

        /// <summary>
        /// Clears reference planes on every cached cut placer; the cache itself keeps its entries.
        /// </summary>
        private void ReleaseCutPlacers() { foreach (var c in _colocadoresCorte.Values) c.ClearReferencePlanes(); }

        #region Properties
        /// <summary>
        /// TrimBricks reads the application from this property when it creates cut symbols, so it
        /// must be set before trimming.
        /// </summary>
        public UIApplication UIApplication { get { return _hiddenUiApplication; } set { _hiddenUiApplication = value; } }
        public Action<int, int, string> OnProgress { get { return _progressCallback; } set { _progressCallback = value; } }
        #endregion

        /// <summary>
        /// All collections are created before any argument check, so the fields are never null even
        /// when the constructor throws.
        /// </summary>
        public BrickLayout(Document doc, Element slab, BoundingBoxXYZ bounds, SlabRebarSettings settings, TipoLadrillo brickType, CancellationToken cancellationToken = default)
        {
            _apoyos=new();
            _vecinas=new();
            _compartidasExistentes=new();
            _barrasPedidas=new();
            _crucesPorVigueta=new();
            _rasantes=new();
            _quiebres=new();
            _positivosEnModelo=new();
            _positivosAjenos=new();
            _sentidoDe=new();
            _continuoAjenoEn=new();
            _aReemplazar=new();
            _vecinasDesfasadas=new();
            _avisosAcero=new();
            _cortes=new();
            _corteDe=new();
            _colocadoresCorte=new();
            _sinLugar=new();
            _placedBricks=new List<ElementId>();
            _piezaDe=new();
            _placedRebars=new List<ElementId>();
            _rebarTypeCache=new Dictionary<double, RebarBarType>();
            _contornos=new();
            _slabNormal=XYZ.BasisZ;
            _rebarFirstAttemptLogged=false;
            _direccion=XYZ.BasisX;
            _transversal=XYZ.BasisY;
            _direccionTexto=StringTable.DecodedString195();
            _minAncho=MIN_BRICK_SIZE_FT;
            _minLargo=MIN_BRICK_SIZE_FT;
            _progressCallback=null;
            _hiddenUiApplication=null;
            _obstacleSolidsCache=new List<Solid>();
            _obstacleBoundsCache=new List<BoundingBoxXYZ>();
            _obstacleEstructural=new();
            _tramosConDados=new List<(double, List<(double T0, double T1)> Huecos, double CuerpoSeguroTardoz0, double CuerpoSeguroTardoz1)>();
            _temperaturasConDados=new List<(double CentroT, double Z0, double Z1)>();
            _variantes=new Dictionary<string, BrickVariant>();
            _medidasFamilia=XYZ.Zero;
            _familiaEnX=true;
            // Each required argument throws ArgumentNullException when null; the cancellation
            // token is optional.
            _doc=doc?? throw new ArgumentNullException(StringTable.GetString454());
            _slab=slab?? throw new ArgumentNullException(StringTable.GetString5265());
            _bounds=bounds?? throw new ArgumentNullException(StringTable.GetString5266());
            _params=settings?? throw new ArgumentNullException(StringTable.GetString4827());
            _tipo=brickType?? throw new ArgumentNullException(StringTable.GetCachedString912());
            _cancellationToken=cancellationToken;
            _warningSwallower=new FailureHandler();

            // Pre-validación de parámetros
            if(!_params.Validate(out string error)) throw new ArgumentException(StringTable.GetString5285()+error);

            // World-space bounds are computed first because the size check and ResolveLevel both
            // read them.
            _worldBounds=TransformBoundingBox(_bounds);

            // Preflight de tamaño espacial: evita reventar el generador con áreas desproporcionadas.
            ValidateSlabSize();

            Logger2.StartOperation(StringTable.GetString5286(),null);
            try
            {
                _simbolo = _params.SimboloFamilia;
                // A non-cuttable type has a fixed size. When the requested size differs by more
                // than 1e-4 m, a notice is built and the settings object passed in is overwritten
                // with the type's length and width.
                if (_simbolo == null && !_tipo.Cortable && (Math.Abs(_params.BrickLength - _tipo.LargoM) > 1e-4 || Math.Abs(_params.BrickWidth - _tipo.AnchoM) > 1e-4))
                {
                    _avisoMedidaFija = string.Format(StringTable.GetString5287(), _tipo.Nombre, _tipo.LargoM * 100, _tipo.AnchoM * 100)
                                     + string.Format(StringTable.GetString5288(), _params.BrickLength * 100, _params.BrickWidth * 100);
                    _params.BrickLength = _tipo.LargoM; _params.BrickWidth = _tipo.AnchoM;
                }
                // ResolveLevel first sets thickness from the bounds; ComputeSlabOutline then
                // replaces it whenever a top face is found.
                ResolveLevel();
                ComputeSlabOutline();
                ComputeJoistDirection();
                ReadSlabRebars();
                PrepareGridLayout();
                LoadRebarTypes();
                _totalBricksEstimate = GetPieceCount();
                Logger2.LogInfo(StringTable.GetString5289());
                Logger2.LogInfo(string.Format(StringTable.GetString5290(), ModelExtensions.ElementIdToLong(_slab.Id)));
                Logger2.LogInfo(StringTable.GetString4993() + (_level?.Name ?? StringTable.GetCachedString3863()));
                Logger2.LogInfo(string.Format(StringTable.GetString5291(), _slabThickness * FEET_TO_METERS * 100));
                // Slope in degrees from the normal's Z; Min(1, …) keeps a rounded value above 1
                // from making Acos return NaN.
                Logger2.LogInfo(string.Format(StringTable.GetString5292(), Math.Acos(Math.Min(1, _slabNormal.Z)) * 180 / Math.PI));
                Logger2.LogInfo(string.Format(StringTable.GetString5293(), _contornos.Count, _contornos.Sum(r => r.Count)));
                Logger2.LogInfo(StringTable.GetString5294() + _direccionTexto);
                Logger2.LogInfo(string.Format(StringTable.GetString5295(), _rebarTypeCache?.Count ?? 0));
                Logger2.LogInfo(string.Format(StringTable.GetString5296(), _totalBricksEstimate, _malla?.Piezas.Count(p => p.Viable) ?? 0));
                // The writer is created only after the whole layout has been prepared.
                _writer=new(_doc, _tipo, GetSlabLabel(), _params.MaterialName);
                Logger2.LogInfo(_simbolo != null
                    ? string.Format(StringTable.GetString5299(), _simbolo.FamilyName, _simbolo.Name, _simbolo.Family?.FamilyPlacementType)
                    : StringTable.GetString5297() + _tipo.Nombre + StringTable.DecodedString398() + _tipo.Material + StringTable.GetString5298() + BrickFamilyBuilder.PrefixedFamilyName(_tipo));
                Logger2.EndOperation(StringTable.GetString5286(), true, null);
            }
            catch (Exception ex)
            {
                Logger2.EndOperation(StringTable.GetString5286(), false, null);
                // Any setup failure is logged as a failed step and rethrown as
                // InvalidOperationException, with the original exception kept as the inner
                // exception.
                throw new InvalidOperationException(StringTable.GetString5300() + ex.Message, ex);
            }
        }

        /// <summary>
        /// Checks the world bounding box in meters: each side must be at least 0.5 and at most 50,
        /// and the area at most 2500. Example: a 0.4 × 10 m slab fails the minimum-side check.
        /// </summary>
        private void ValidateSlabSize()
        {
            double width = (_worldBounds.Max.X - _worldBounds.Min.X) * FEET_TO_METERS;
            double depth = (_worldBounds.Max.Y - _worldBounds.Min.Y) * FEET_TO_METERS;
            double area = width * depth;

            if (width < 0.5 || depth < 0.5)
                throw new ArgumentException(string.Format(StringTable.GetString5301(), width, depth, 0.5));

            if (width > 50.0 || depth > 50.0)
                throw new ArgumentException(string.Format(StringTable.GetString5302(), width, depth, 50.0));

            if (area > 2500.0)
                throw new ArgumentException(string.Format(StringTable.GetString5303(), area, 2500.0));
        }

        /// <summary>
        /// Rebuilds the bar-type cache keyed by nominal diameter in millimetres rounded to one
        /// decimal. When two types share a key, the first one collected wins.
        /// </summary>
        private void LoadRebarTypes()
        {
            _rebarTypeCache = new Dictionary<double, RebarBarType>();
            var cands = new FilteredElementCollector(_doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>().ToList();
            foreach (var g in cands)
            {
                double key = Math.Round(ModelExtensions.GetBarNominalDiameter(g) * FEET_TO_METERS * 1000, 1); // mm, 1 decimal
                if (!_rebarTypeCache.ContainsKey(key)) _rebarTypeCache[key] = g;
            }

            var shapes = new FilteredElementCollector(_doc).OfClass(typeof(RebarShape)).Cast<RebarShape>().ToList();
            // The straight shape is chosen by falling back in turn: first a name match, then a
            // shape whose browser curves are a single curve, then any shape at all. It stays null
            // only when the document has no shapes.
            _straightBarShape = shapes.FirstOrDefault(rs => rs.Name.ToUpperInvariant().Contains(StringTable.GetString5303().ToUpperInvariant()));
            if (_straightBarShape == null)
            {
                _straightBarShape = shapes.FirstOrDefault(rs => rs.GetCurvesForBrowser().Count == 1);
            }
            if (_straightBarShape == null) _straightBarShape = shapes.FirstOrDefault();

            Logger2.LogInfo(string.Format(StringTable.GetString5304(), _rebarTypeCache.Count, _straightBarShape?.Name ?? StringTable.GetString5305()));
        }

        /// <summary>
        /// Top, bottom and thickness come from the world bounds. A Floor's own level is preferred.
        /// </summary>
        private void ResolveLevel()
        {
            _slabTopElevation = _worldBounds.Max.Z;
            _slabBottomElevation = _worldBounds.Min.Z;
            _slabThickness = _slabTopElevation - _slabBottomElevation;

            if (_slab is Floor floor && floor.LevelId != ElementId.InvalidElementId) _level = _doc.GetElement(floor.LevelId) as Level;

            if (_level == null)
            {
                // Levels are sorted by ascending elevation, so LastOrDefault picks the highest one
                // accepted by each predicate.
                var levels = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(p => p.Elevation).ToList();

                _level = levels.LastOrDefault(IsLevelAtBottom)
                      ?? levels.LastOrDefault(IsLevelBelowTop);

                // Throws when neither predicate matches any level, which also aborts the
                // constructor.
                if (_level == null) throw new InvalidOperationException(StringTable.GetString5306());
            }

            Logger2.LogInfo(string.Format(StringTable.GetString5307(), _level.Name, _level.Elevation * FEET_TO_METERS));
        }

        /// <summary>
        /// Builds 2D outline loops from the top faces coplanar with the largest one, and sets the
        /// top plane and slab normal from that face.
        /// </summary>
        private void ComputeSlabOutline()
        {
            var c = new CoplanarFaceFilter();
            _contornos.Clear();
            // FASE A — Todas las caras planas superiores
            var caras = CollectTopFaces();
            _carasSuperiores = caras.Count;
            // FASE B — Dominante mediante área
            c.cara = caras.OrderByDescending(p => p.Area).FirstOrDefault();
            if (c.cara == null)
            {
                Logger2.LogWarning(StringTable.GetString5308(), null);
                _contornos.Add(new List<(double X, double Y)>
                {
                    (_worldBounds.Min.X, _worldBounds.Min.Y), (_worldBounds.Max.X, _worldBounds.Min.Y),
                    (_worldBounds.Max.X, _worldBounds.Max.Y), (_worldBounds.Min.X, _worldBounds.Max.Y)
                });
                _planoSupOrigen = new XYZ(_worldBounds.Min.X, _worldBounds.Min.Y, _worldBounds.Max.Z);
                _planoSupNormal = XYZ.BasisZ;
            }
            else
            {
                c.normal = c.cara.FaceNormal.Normalize();
                // The normal is flipped to point upward, since top faces may report a downward
                // normal.
                if (c.normal.Z < 0) c.normal = c.normal.Negate();
                _planoSupOrigen = c.cara.Origin;
                _planoSupNormal = c.normal;
                _slabNormal = c.normal;

                var bordes = caras.Where(c.IsCoplanarWith).ToList();
                _carasSuperiores = caras.Count - bordes.Count + 1;

                foreach (var lazo in bordes.SelectMany(p => p.GetEdgesAsCurveLoops()))
                {
                    var track = new List<(double X, double Y)>();
                    foreach (var curva in lazo)
                    {
                        var pts = curva.Tessellate();
                        // Each curve's last tessellated point is dropped, and a point is skipped
                        // when it lies within PASO_CONTORNO of the previous kept point.
                        for (int idx = 0; idx < pts.Count - 1; idx++)
                        {
                            var v = (pts[idx].X, pts[idx].Y);
                            if (track.Count == 0 || Distance2D(track[track.Count - 1], v) > PASO_CONTORNO)
                                track.Add(v);
                        }
                    }
                    // Trailing points that close back onto the first are removed, so loops are
                    // stored open. Loops with fewer than three points are discarded.
                    while (track.Count > 2 && Distance2D(track[0], track[track.Count - 1]) <= PASO_CONTORNO)
                        track.RemoveAt(track.Count - 1);

                    if (track.Count >= 3) _contornos.Add(track);
                }

                double dsn = MeasureSlabThickness(c.cara);
                // Perpendicular thickness divided by the normal's Z gives vertical thickness.
                // Example: 0.2 m measured on a 30° slope with Z ≈ 0.866 gives about 0.231 m.
                _slabThickness = dsn / c.normal.Z;
                if (_carasSuperiores > 1)
                {
                    // Faces not coplanar with the dominant one only produce a warning when their
                    // total area exceeds SONDA_APOYO times the dominant face's area; otherwise the
                    // slab is treated as having one top.
                    double areaInf = caras.Except(bordes).Sum(p => p.Area);
                    if (areaInf > c.cara.Area * SONDA_APOYO) Logger2.LogWarning(string.Format(StringTable.GetString5309(), _carasSuperiores) + string.Format(StringTable.GetString5310(), bordes.Sum(p => p.Area) * FEET_TO_METERS * FEET_TO_METERS), null);
                    else _carasSuperiores = 1;
                }

                Logger2.LogInfo(string.Format(StringTable.GetString5311(), bordes.Sum(p => p.Area) * FEET_TO_METERS * FEET_TO_METERS, bordes.Count, _contornos.Count)
                       + string.Format(StringTable.GetString5312(), dsn * FEET_TO_METERS * 100, _slabThickness * FEET_TO_METERS * 100)
                       + string.Format(StringTable.GetString5313(), Math.Acos(Math.Min(1, c.normal.Z)) * 180 / Math.PI));
            }
        }

        private static double Distance2D((double, double) first, (double, double) second) =>
            Math.Sqrt((first.Item1 - second.Item1) * (first.Item1 - second.Item1) + (first.Item2 - second.Item2) * (first.Item2 - second.Item2));

        /// <summary>
        /// Prefers the host's reported top faces, keeping planar ones with area above 1e-6 and a
        /// normal that is not near-horizontal, whether it points up or down. If that yields nothing
        /// or throws, it scans the element's solids for planar faces with normal Z above 0.5.
        /// </summary>
        private List<PlanarFace> CollectTopFaces()
        {
            var caras = new List<PlanarFace>();
            if (_slab is HostObject host)
            {
                try
                {
                    foreach (var referencia in HostObjectUtils.GetTopFaces(host))
                    {
                        if (_slab.GetGeometryObjectFromReference(referencia) is PlanarFace cara && cara.Area > 1e-6 && Math.Abs(cara.FaceNormal.Z) > 0.1)
                            caras.Add(cara);
                    }
                }
                catch (Exception ex)
                {
                    Logger2.LogDebug(StringTable.GetString5314() + ex.Message);
                }
            }
            if (caras.Count > 0) return caras;

            foreach (var solido in EnumerateSolids(_slab))
            {
                foreach (Face face in solido.Faces)
                {
                    if (face is PlanarFace plana && plana.FaceNormal.Z > 0.5) caras.Add(plana);
                }
            }
            return caras;
        }
    }
}
