/*
 * Builds walls that close the gap between two selected columns in a Revit document.
 * WallCreationEventHandler stores a WallRequest. When Revit runs the external event, the handler
 * creates a ColumnWallBuilder for the active document and hands the WallResult to the stored
 * callback. CreateWalls checks the request, works out a shared vertical range and lays a WallStrip
 * between the two footprints. It then collects other columns lying along the strip and orders all
 * of them by their offset on it. Each gap between neighbouring footprints becomes one or more
 * walls inside a single transaction, which is rolled back when no wall is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ViewTemplateDefaults
{
    /// <summary>
    /// Motor de muros entre pilares (Closure-Wall).
    /// Invocado desde ExternalEvent (hilo de API).
    /// </summary>
    public class ColumnWallBuilder
    {
        private readonly Document _doc;
        /// <summary>
        /// Multiplier from metres to Revit's internal feet, applied to every metre value taken from
        /// the request.
        /// </summary>
        private const double PIE = 3.280839895013123;
        /// <summary>
        /// Serves three purposes: the minimum distance between the two column centres, the minimum
        /// usable height span, and the sideways margin of the intermediate-column search box.
        /// </summary>
        private const double LATERAL_TOL = 0.9842519685039368; // 30cm
        /// <summary>
        /// Gaps between neighbouring footprints shorter than this along the strip get no wall and
        /// are counted as skipped.
        /// </summary>
        private const double MIN_LARGO = 0.32808398950131235;  // 10cm

        public ColumnWallBuilder(Document doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Returns a WallResult instead of throwing, with a localized message, and only the commit
        /// path sets Success true. Early returns happen before any transaction starts, so the
        /// document is untouched for a null request, missing columns or wall type, footprints that
        /// cannot be built, or centres closer than LATERAL_TOL.
        /// </summary>
        public WallResult CreateWalls(WallRequest p)
        {
            WallResult r = new WallResult();
            try
            {
                if (p == null)
                {
                    r.Message = MelmeBex.Localization.Lang.Get("ERR");
                    return r;
                }

                FamilyInstance c1 = _doc.GetElement(p.Column1Id) as FamilyInstance;
                FamilyInstance c2 = _doc.GetElement(p.Column2Id) as FamilyInstance;
                if (c1 == null || c2 == null)
                {
                    r.Message = MelmeBex.Localization.Lang.Get("P_NULL");
                    return r;
                }

                ElementFootprint f1 = ElementFootprint.FromElement(c1);
                ElementFootprint f2 = ElementFootprint.FromElement(c2);
                if (f1 == null || f2 == null)
                {
                    r.Message = MelmeBex.Localization.Lang.Get("ERR");
                    return r;
                }

                if (f1.Centro.DistanceTo(f2.Centro) < LATERAL_TOL)
                {
                    r.Message = MelmeBex.Localization.Lang.Get("MISMO_PILAR");
                    return r;
                }

                WallType wt = _doc.GetElement(p.WallTypeId) as WallType;
                if (wt == null)
                {
                    r.Message = MelmeBex.Localization.Lang.Get("NO_WALLTYPE");
                    return r;
                }

                // Refinar zona Z con intersección
                double zMin = Math.Max(f1.Caja.Min.Z, f2.Caja.Min.Z);
                // The range is the overlap of both bounding boxes, and the union is used when that
                // overlap is shorter than LATERAL_TOL. For example, boxes spanning 0–10 and 2–12
                // give 2–10, while 0–3 and 3.5–7 have a negative overlap and give 0–7.
                double zMax = Math.Min(f1.Caja.Max.Z, f2.Caja.Max.Z);
                if (zMax - zMin < LATERAL_TOL)
                {
                    zMin = Math.Min(f1.Caja.Min.Z, f2.Caja.Min.Z);
                    zMax = Math.Max(f1.Caja.Max.Z, f2.Caja.Max.Z);
                }

                double width = wt.Width;
                // The strip is built at the mid height of that range, using the wall type width
                // and the requested side; a null strip ends the call.
                WallStrip linea = WallStrip.Create(f1, f2, width, p.Side, (zMin + zMax) / 2.0);
                if (linea == null)
                {
                    r.Message = MelmeBex.Localization.Lang.Get("ERR");
                    return r;
                }

                List<ElementFootprint> intermedias = BuscarIntermedias(linea, f1, f2, zMin, zMax);
                List<ElementFootprint> lista = new List<ElementFootprint> { f1, f2 };
                lista.AddRange(intermedias);
                // Sorting by each centre's offset along the strip interleaves the end columns and
                // the intermediates, so consecutive entries are neighbours and each pair in the
                // loop below bounds one gap.
                lista = lista.OrderBy(delegate (ElementFootprint q) { return linea.ProjectOffset(q.Centro); }).ToList();

                // Levels are looked up only in advanced mode; a missing or non-level id leaves
                // null, and AplicarAlturaObjetivo then falls back to detected heights.
                Level baseLvl = p.UseAdvanced ? _doc.GetElement(p.LevelId) as Level : null;
                Level topeLvl = p.UseAdvanced ? _doc.GetElement(p.TopLevelId) as Level : null;

                using (Transaction t = new Transaction(_doc, MelmeBex.Localization.Lang.Get("Wall_from_column")))
                {
                    // Attached before Start so it can see warnings raised inside the transaction;
                    // its Avisos count is logged after commit.
                    WarningDeleter rz = WarningDeleter.Attach(t);
                    t.Start();

                    int creados = 0;
                    int omitidos = 0;
                    int unidos = 0;
                    int segExistentes = 0;
                    List<string> errores = new List<string>();

                    for (int i = 0; i < lista.Count - 1; i++)
                    {
                        ElementFootprint a = lista[i];
                        ElementFootprint b = lista[i + 1];

                        BoundingBoxXYZ cajaA = a.Caja;
                        BoundingBoxXYZ cajaB = b.Caja;

                        // The wall runs between two offsets the strip derives from footprints a
                        // and b, rather than from centre to centre.
                        double tA = linea.FarthestOffset(a);
                        double tB = linea.NearestOffset(b);
                        if (tB - tA < MIN_LARGO)
                        {
                            omitidos++;
                            continue;
                        }

                        XYZ pA = linea.PointAt(tA);
                        XYZ pB = linea.PointAt(tB);

                        // Same overlap-or-union rule as the overall range, applied only to this
                        // pair's boxes.
                        double zMinL = Math.Max(cajaA.Min.Z, cajaB.Min.Z);
                        double zMaxL = Math.Min(cajaA.Max.Z, cajaB.Max.Z);
                        if (zMaxL - zMinL < LATERAL_TOL)
                        {
                            zMinL = Math.Min(cajaA.Min.Z, cajaB.Min.Z);
                            zMaxL = Math.Max(cajaA.Max.Z, cajaB.Max.Z);
                        }

                        // Detected height segments for this gap are then kept, or replaced by a
                        // single flat range, according to the request's height mode.
                        List<HeightRange> segs = SlopedWallBuilder.BuildProfiles(_doc, pA, pB, zMinL, zMaxL);
                        segs = AplicarAlturaObjetivo(segs, p, baseLvl, topeLvl, zMinL, zMaxL);

                        if (segs.Count == 0)
                        {
                            omitidos++;
                            errores.Add(string.Format(MelmeBex.Localization.Lang.Get("No_height_found_between"), a.Elemento.Id, b.Elemento.Id));
                            continue;
                        }

                        foreach (HeightRange seg in segs)
                        {
                            // A segment for which HasWallBetween reports a wall of this width is
                            // counted as existing and no wall is created for it.
                            if (SlopedWallBuilder.HasWallBetween(_doc, pA, pB, seg.BaseMin, seg.TopeMax, width))
                            {
                                segExistentes++;
                                continue;
                            }

                            Wall m;
                            // A failure on one segment is recorded in errores and the loop moves
                            // on, so other gaps still get walls.
                            try
                            {
                                m = SlopedWallBuilder.CreateWall(_doc, pA, pB, seg, wt.Id);
                            }
                            catch (Exception ex)
                            {
                                errores.Add(string.Format(MelmeBex.Localization.Lang.Get("Error_creating_wall"), a.Elemento.Id, b.Elemento.Id, ex.Message));
                                continue;
                            }
                            if (m == null) continue;
                            creados++;
                            // Joins made for each new wall are summed into the count reported in
                            // the success message.
                            unidos += SlopedWallBuilder.JoinWallElements(_doc, m);
                            r.CreatedWallIds.Add(m.Id);
                        }
                    }

                    // With nothing created the transaction is rolled back. The message then
                    // prefers the existing-segment count, then the first recorded error, then the
                    // plain no-walls text.
                    if (creados == 0)
                    {
                        t.RollBack();
                        r.Message = segExistentes > 0
                            ? string.Format(MelmeBex.Localization.Lang.Get("All_walls_existed"), segExistentes)
                            : (errores.Count > 0 ? string.Format(MelmeBex.Localization.Lang.Get("No_walls_created_with_reason"), errores[0]) : MelmeBex.Localization.Lang.Get("No_walls_created"));
                        return r;
                    }
                    // The intermediate count and collected errors are reported whenever at least
                    // one wall was created, even if other gaps failed.
                    r.IntermediateColumnsCut = intermedias.Count;
                    r.Errors.AddRange(errores);

                    t.Commit();
                    r.Success = true;
                    r.Message = string.Format(MelmeBex.Localization.Lang.Get("Closure_created"), creados, omitidos, unidos) +
                        (segExistentes > 0 ? " • " + string.Format(MelmeBex.Localization.Lang.Get("All_walls_existed"), segExistentes) : "");
                    if (rz.Avisos > 0)
                        Logger.Info(string.Format(MelmeBex.Localization.Lang.Get("Columns_lost_join"), rz.Avisos));
                }
            }
            catch (Exception ex)
            {
                // Any exception not caught inside the loop ends here, including one thrown while
                // the transaction is open, and is logged.
                r.Success = false;
                r.Message = string.Format(MelmeBex.Localization.Lang.Get("Closure_error"), ex.Message);
                Logger.Error(ex, "Creating_closure_wall");
            }
            return r;
        }

        /// <summary>
        /// Aplica la altura objetivo definida por el usuario (base + topes nivel/custom).
        /// </summary>
        private static List<HeightRange> AplicarAlturaObjetivo(List<HeightRange> segs, WallRequest p, Level baseLvl, Level topeLvl,
            double zMinLocal, double zMaxLocal)
        {
            // Advanced mode replaces all detected segments with one flat range. The base is the
            // base level elevation, or else the lowest detected base, or else zMinLocal, lowered
            // by DepthMeters. The top is the top level elevation, or else the highest detected
            // top, or else zMaxLocal, raised by ExtraHeightMeters. For example, levels at 0 and 10
            // ft with a depth of 0.5 m give about −1.64 to 10 ft. A span under LATERAL_TOL returns
            // an empty list, which the caller counts as skipped.
            if (p.UseAdvanced)
            {
                double baseRef = baseLvl?.Elevation
                    ?? (segs.Count > 0 ? segs.Min(s => s.BaseMin) : zMinLocal);
                double topeRef = topeLvl?.Elevation
                    ?? (segs.Count > 0 ? segs.Max(s => s.TopeMax) : zMaxLocal);
                double baseFinal = baseRef - p.DepthMeters * PIE;
                double topeFinal = topeRef + p.ExtraHeightMeters * PIE;
                return topeFinal - baseFinal < LATERAL_TOL
                    ? new List<HeightRange>()
                    : new List<HeightRange> { HeightRange.FromBaseAndTope(baseFinal, topeFinal) };
            }

            // Custom mode starts one flat range at the higher end of the lowest detected segment's
            // base, or at zMinLocal when nothing was detected. It adds CustomHeightMeters in feet,
            // or a fixed fallback height when that value is 0.05 or less.
            if (p.UseCustomHeight)
            {
                HeightRange bajo = segs.OrderBy(delegate (HeightRange s) { return s.BaseMin; }).FirstOrDefault();
                double baseRef = bajo != null ? Math.Max(bajo.BaseIni, bajo.BaseFin) : zMinLocal;
                double altura = p.CustomHeightMeters > 0.05 ? p.CustomHeightMeters * PIE : 3.9370078740157473;
                double topeCust = baseRef + altura;
                // nunca superar el tope del tramo más bajo
                if (bajo != null) topeCust = Math.Min(topeCust, Math.Min(bajo.TopeIni, bajo.TopeFin));
                // A range thinner than this fixed minimum returns an empty list; this can happen
                // when the clamp above pulls the top down close to the base.
                return topeCust - baseRef < 0.16404199475065617
                    ? new List<HeightRange>()
                    : new List<HeightRange> { HeightRange.FromBaseAndTope(baseRef, topeCust) };
            }

            return segs; // modo "Detectar" → mantener geometría real
        }

        /// <summary>
        /// Finds columns standing between the two end columns along the strip. An exception is
        /// logged as a warning and the columns found up to that point are returned.
        /// </summary>
        private List<ElementFootprint> BuscarIntermedias(WallStrip linea, ElementFootprint c1, ElementFootprint c2, double zMin, double zMax)
        {
            List<ElementFootprint> intermedias = new List<ElementFootprint>();
            try
            {
                double t1 = linea.ProjectOffset(c1.Centro);
                double t2 = linea.ProjectOffset(c2.Centro);

                XYZ p1 = c1.Centro;
                XYZ p2 = c2.Centro;
                double z0 = zMin;
                double z1 = zMax;
                // The search box spans both centres in plan, widened by LATERAL_TOL on every side,
                // and covers the chosen vertical range.
                Outline outline = new Outline(
                    new XYZ(Math.Min(p1.X, p2.X) - LATERAL_TOL, Math.Min(p1.Y, p2.Y) - LATERAL_TOL, z0),
                    new XYZ(Math.Max(p1.X, p2.X) + LATERAL_TOL, Math.Max(p1.Y, p2.Y) + LATERAL_TOL, z1));
                ElementMulticategoryFilter catFilter = new ElementMulticategoryFilter(
                    new List<BuiltInCategory> { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns });
                BoundingBoxIntersectsFilter bbFilter = new BoundingBoxIntersectsFilter(outline);

                foreach (Element el in new FilteredElementCollector(_doc)
                    .WherePasses(catFilter)
                    .WhereElementIsNotElementType()
                    .WherePasses(bbFilter))
                {
                    // Saltar los pilares de los extremos
                    if (el.Id == c1.Elemento.Id || el.Id == c2.Elemento.Id) continue;
                    if (!SlopedWallBuilder.IsEligibleForJoin(el)) continue;

                    ElementFootprint f = ElementFootprint.FromElement(el);
                    if (f == null) continue;

                    // Filtrar por zona vertical solapada
                    if (SlopedWallBuilder.VerticalOverlap(f.Caja, z0, z1) < 0.5 * (z1 - z0)) continue;

                    double tT = linea.ProjectOffset(f.Centro);
                    // A candidate's offset must exceed t1 by more than a small fixed margin and
                    // stay below t2 by that margin, so columns at the ends are not taken as
                    // intermediates; it must also overlap the strip.
                    if (tT <= t1 + 0.16404199475065617 || tT >= t2 - 0.16404199475065617) continue;
                    if (!linea.Overlaps(f)) continue;

                    intermedias.Add(f);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Búsqueda de pilares intermedios: " + ex.Message);
            }
            return intermedias;
        }
    }

    /// <summary>IExternalEventHandler para ejecutar el cierre desde la ventana.</summary>
    public class WallCreationEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Guards the request and callback pair, which SetRequest writes and Execute reads and
        /// clears.
        /// </summary>
        private readonly object _lock = new object();

        private WallRequest _params;
        private Action<WallResult> _callback;

        /// <summary>
        /// A later call made before Execute runs replaces the pending request and callback; a null
        /// request throws and leaves the previous pair in place.
        /// </summary>
        public void SetRequest(WallRequest p, Action<WallResult> cb)
        {
            lock (_lock)
            {
                _params = p ?? throw new ArgumentNullException("Params_null");
                _callback = cb;
            }
        }

        public void Execute(UIApplication app)
        {
            WallRequest p;
            Action<WallResult> cb;
            // Taking and clearing both fields under the lock makes each stored request run at most
            // once; an Execute with nothing pending stops at the null check.
            lock (_lock)
            {
                p = _params;
                cb = _callback;
                _params = null;
                _callback = null;
            }

            if (p == null) return;

            WallResult resultado;
            try
            {
                // Without an active document the callback still receives a failed result with a
                // message.
                Document doc = app.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    resultado = new WallResult { Success = false, Message = MelmeBex.Localization.Lang.Get("No_active_document") };
                }
                else
                {
                    ColumnWallBuilder motor = new ColumnWallBuilder(doc);
                    resultado = motor.CreateWalls(p);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Ejecutando cierre");
                resultado = new WallResult { Success = false, Message = string.Format(MelmeBex.Localization.Lang.Get("Internal_error"), ex.Message) };
            }

            // Callback exceptions are logged here so they do not propagate out of Execute.
            try
            {
                cb?.Invoke(resultado);
            }
            catch (Exception cbEx)
            {
                Logger.Error(cbEx, "Callback cierre");
            }
        }

        public string GetName() => "Create_closure_walls";
    }
}
