/*
 * Splits one placed viewport into several cropped duplicates of its view along chosen cut
 * positions, then puts them back on the same sheet. TryPrepareSplit checks the viewport, chooses
 * how to duplicate, and measures the crop extents in the crop box's own coordinates; its result is
 * the only input SplitViewport needs. SplitViewport runs everything in one transaction: it
 * duplicates and crops one view per interval, trims grids and levels, and hides new markers. It
 * then replaces the original viewport and shifts each new one so its content lines up with the
 * original, with spacing applied. BuildViewFrame supplies the crop-to-sheet mapping used both to
 * measure extents and to compute the shifts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using ViewTemplateDefaults;

namespace App.BrickEdges
{
    public static class ViewportSplitter
    {
        /// <summary>
        /// View types accepted for splitting; any other type, and any view template, makes
        /// TryPrepareSplit return the error message.
        /// </summary>
        private static readonly HashSet<ViewType> Admitidas = new HashSet<ViewType>
        {
            ViewType.FloorPlan,
            ViewType.CeilingPlan,
            ViewType.AreaPlan,
            ViewType.EngineeringPlan,
            ViewType.Section,
            ViewType.Detail,
            ViewType.Elevation
        };

        public const string NombreTransaccion = "Dividir Vista · Evvilin";

        /// <summary>
        /// Returns null on success with datos filled, or a message string with datos left null, so
        /// callers must test the return value before using datos.
        /// </summary>
        public static string TryPrepareSplit(Document doc, Viewport ventana, out ViewportPlacement datos)
        {
            datos = null;
            var fuente = doc.GetElement(ventana.ViewId) as View;
            ViewSheet plano;
            if (fuente == null || (plano = doc.GetElement(ventana.SheetId) as ViewSheet) == null)
                return StringTable.GetString548();
            if (fuente.IsTemplate || !Admitidas.Contains(fuente.ViewType))
                return StringTable.GetString548();

            // If the view is dependent, its primary view is tested for dependent duplication; if
            // that is not allowed, the code falls back to the view itself, which must then allow
            // duplication with detailing.
            View ed = fuente;
            ElementId primario = fuente.GetPrimaryViewId();
            View pv;
            if (primario != ElementId.InvalidElementId &&
                (pv = doc.GetElement(primario) as View) != null)
                ed = pv;
            bool dependiente = ed.CanViewBeDuplicated(ViewDuplicateOption.AsDependent);
            if (!dependiente)
            {
                ed = fuente;
                if (!fuente.CanViewBeDuplicated(ViewDuplicateOption.WithDetailing))
                    return StringTable.GetString548();
            }

            var recorte = fuente.CropBox;
            if (recorte == null) return StringTable.GetString548();
            // The frame maps crop-box coordinates to sheet coordinates; an invalid frame means no
            // usable mapping, so the view is rejected.
            var m = BuildViewFrame(ventana, fuente, recorte.Transform);
            if (!m.EsValido) return StringTable.GetString548();

            double minU, maxU, minV, maxV;
            // With an active crop the crop box gives the extents directly; otherwise the
            // viewport's sheet outline is mapped back into crop coordinates.
            if (fuente.CropBoxActive)
            {
                minU = recorte.Min.X; maxU = recorte.Max.X;
                minV = recorte.Min.Y; maxV = recorte.Max.Y;
            }
            else
            {
                var o = ventana.GetBoxOutline();
                // All four outline corners are inverted because a rotated viewport can swap or
                // flip the axes; taking the min and max of the four gives the extents in any
                // orientation.
                var es = new[]
                {
                    m.Inverse(o.MinimumPoint.X, o.MinimumPoint.Y),
                    m.Inverse(o.MaximumPoint.X, o.MinimumPoint.Y),
                    m.Inverse(o.MinimumPoint.X, o.MaximumPoint.Y),
                    m.Inverse(o.MaximumPoint.X, o.MaximumPoint.Y)
                };
                minU = es.Min(e => e.Item1); maxU = es.Max(e => e.Item1);
                minV = es.Min(e => e.Item2); maxV = es.Max(e => e.Item2);
            }
            // Written as negated greater-than so that NaN extents are rejected as well as empty or
            // inverted ones.
            if (!(maxU > minU) || !(maxV > minV)) return StringTable.GetString548();

            datos = new ViewportPlacement(ventana, fuente, ed, dependiente, plano, recorte, m, minU, maxU, minV, maxV);
            return null;
        }

        public static ViewportElementIds SplitViewport(Document doc, ViewportPlacement datos, IList<double> cortes, SplitOrientation orientacion, string etiquetaParte)
        {
            // k selects the crop-box axis the cuts run across, 0 for X (U) and 1 for Y (V); 1 - k
            // is the axis each piece keeps in full.
            int k = AxisMath.DominantAxis(datos.Mapa, orientacion);
            // Minimum interval size: 2 mm in Revit's internal feet (304.8 mm per foot), divided by
            // the frame's length along axis k.
            double precision = 2.0 / 304.800 / datos.Mapa.AxisLength(k);
            var piezas = AxisMath.OrientIntervals(
                AxisMath.BuildIntervals(datos.GetMinCoordinate(k), datos.GetMaxCoordinate(k), cortes, precision), datos.Mapa, k, orientacion);
            double desde = datos.GetMinCoordinate(1 - k);
            double hasta = datos.GetMaxCoordinate(1 - k);

            // Center, type, rotation and detail number are read now because the original viewport
            // is deleted before the new ones are placed.
            var ventana = datos.Ventana;
            var plano = datos.Plano;
            var centro = ventana.GetBoxCenter();
            var tipo = ventana.GetTypeId();
            ViewportRotation giro = ventana.Rotation;
            string numero = ventana.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString();
            var recorteTransform = datos.Recorte.Transform;

            var res = new ViewportElementIds();
            using (var tr = new Transaction(doc, StringTable.GetString549()))
            {
                // Warning handling is attached before Start so it also covers warnings raised
                // while the transaction runs.
                WarningDismisser.ApplyWarningHandling(tr);
                tr.Start();

                try
                {
                    var creadas = new List<View>();
                    // Dependent duplicates are not renamed, so the set of existing names is only
                    // collected when duplicating with detailing.
                    var nombresUsados = datos.ComoDependiente ? null : CollectViewNames(doc);
                    for (int i = 0; i < piezas.Count; i++)
                    {
                        var fila = doc.GetElement(datos.Fuente.Duplicate(
                            datos.ComoDependiente ? ViewDuplicateOption.AsDependent
                                              : ViewDuplicateOption.WithDetailing)) as View;
                        if (nombresUsados != null)
                            fila.Name = MakeUniqueName(nombresUsados,
                                string.Format(StringTable.GetString550(), datos.Vista.Name, etiquetaParte, creadas.Count + 1));
                        ApplyCropRange(fila, datos, k, piezas[i]);
                        creadas.Add(fila);
                    }
                    TrimDatums(doc, datos, k, piezas, creadas);
                    HideNewViewers(doc, datos.Vista, creadas);

                    // The original viewport is deleted before any new one is placed; on a sheet,
                    // detail numbers must be unique, so this frees its number for the first piece.
                    doc.Delete(ventana.Id);
                    doc.Regenerate();

                    var nuevas = new List<Viewport>();
                    foreach (var v in creadas)
                    {
                        // Every piece is first placed at the original center; the real offsets are
                        // computed only after regeneration, once outlines are up to date.
                        var ins = Viewport.Create(doc, plano.Id, v.Id, centro);
                        if (tipo != ElementId.InvalidElementId && ins.GetTypeId() != tipo)
                            ins.ChangeTypeId(tipo);
                        if (ins.Rotation != giro) ins.Rotation = giro;
                        nuevas.Add(ins);
                    }
                    // Only the first piece receives the original detail number.
                    SetDetailNumber(nuevas[0], numero);
                    doc.Regenerate();

                    var delta = new List<(double dx, double dy)>();
                    var huecos = new List<Bounds>();
                    var limites = new List<double>();
                    for (int i = 0; i < nuevas.Count; i++)
                    {
                        // delta is the sheet shift that moves the new viewport's crop-frame origin
                        // onto the original's, so its model content sits exactly where it was
                        // shown before.
                        var cm = BuildViewFrame(nuevas[i], creadas[i], recorteTransform);
                        double dx = datos.Mapa.OriginX - cm.OriginX, dy = datos.Mapa.OriginY - cm.OriginY;
                        delta.Add((dx, dy));
                        // Bounds are measured after that shift so the spacing calculation sees
                        // where each piece will actually end up.
                        huecos.Add(GetViewportBounds(nuevas[i]).Translate(dx, dy));
                        limites.Add(AxisMath.EdgeCoordinate(AxisMath.ProjectIntervalBounds(datos.Mapa, k, piezas[i], desde, hasta), orientacion));
                    }
                    // ComputeOffsets receives the shifted bounds, each piece's sheet edge
                    // coordinate and a spacing constant, and returns extra per-piece offsets that
                    // pull the pieces apart.
                    var ajustes = AxisMath.ComputeOffsets(huecos, limites, orientacion, 4.0 / 203.2);

                    for (int i = 0; i < nuevas.Count; i++)
                    {
                        var fin = new XYZ(delta[i].dx + ajustes[i].Item1,
                                          delta[i].dy + ajustes[i].Item2, 0);
                        // Each viewport is moved once, by the aligning shift plus the spacing
                        // offset, and is left alone when the total is zero.
                        if (!fin.IsZeroLength())
                            nuevas[i].SetBoxCenter(nuevas[i].GetBoxCenter() + fin);
                        res.Vistas.Add(creadas[i].Id);
                        res.Ventanas.Add(nuevas[i].Id);
                    }
                    tr.Commit();
                }
                catch (Exception ex)
                {
                    // Rolls back only a transaction that is still open, then rethrows so the
                    // caller sees the failure and nothing partial remains.
                    if (tr.HasStarted() && !tr.HasEnded()) tr.RollBack();
                    throw;
                }
            }
            return res;
        }

        /// <summary>
        /// Names are compared without regard to case, so names that differ only in case count as
        /// taken.
        /// </summary>
        private static HashSet<string> CollectViewNames(Document doc) =>
            new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Select(v => v.Name), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Tries the base name first, then formats it with 2, 3 and so on until a free name is
        /// found. For example, if the base is taken, the name built with 2 is used if free. The
        /// chosen name is added to the set so later pieces in the same run cannot reuse it.
        /// </summary>
        private static string MakeUniqueName(HashSet<string> usados, string nombreBase)
        {
            string q = nombreBase;
            for (int i = 2; usados.Contains(q); i++) q = string.Format(StringTable.GetString551(), nombreBase, i);
            usados.Add(q);
            return q;
        }

        private static void ApplyCropRange(View vista, ViewportPlacement datos, int eje, Interval pieza)
        {
            var csm = vista.GetCropRegionShapeManager();
            // A non-rectangular crop shape is removed first so the rectangular crop box below
            // takes effect.
            if (csm != null && csm.ShapeSet) csm.RemoveCropRegionShape();

            // Only axis eje takes the piece's range; the other axis keeps the full extent. For
            // example, with eje = 0 and a piece from 2 to 5, X spans 2..5 and Y spans MinV..MaxV.
            double i0 = eje == 0 ? pieza.Desde : datos.MinU, i1 = eje == 0 ? pieza.Hasta : datos.MaxU;
            double j0 = eje == 1 ? pieza.Desde : datos.MinV, j1 = eje == 1 ? pieza.Hasta : datos.MaxV;

            vista.CropBoxActive = true;
            // The original transform and Z range are kept, so the piece looks into the same space
            // as the original, only narrower.
            vista.CropBox = new BoundingBoxXYZ
            {
                Transform = datos.Recorte.Transform,
                Min = new XYZ(i0, j0, datos.Recorte.Min.Z),
                Max = new XYZ(i1, j1, datos.Recorte.Max.Z)
            };
        }

        private static void TrimDatums(Document doc, ViewportPlacement datos, int eje, IReadOnlyList<Interval> piezas, IReadOnlyList<View> vistas)
        {
            var marco = datos.Recorte.Transform;
            Transform inverso = marco.Inverse;
            var columnas = new ElementMulticlassFilter(new List<Type>
                { typeof(Grid), typeof(Level) });

            foreach (DatumPlane datum in new FilteredElementCollector(
                         doc, datos.Vista.Id).WherePasses(columnas).Cast<DatumPlane>().ToList())
            {
                try
                {
                    // Datums with neither end view-specific in the original view are skipped; only
                    // view-specific extents are copied and trimmed.
                    if (datum.GetDatumExtentTypeInView(DatumEnds.End0, datos.Vista) !=
                            DatumExtentType.ViewSpecific &&
                        datum.GetDatumExtentTypeInView(DatumEnds.End1, datos.Vista) !=
                            DatumExtentType.ViewSpecific)
                        continue;
                    var tramos = datum.GetCurvesInView(DatumExtentType.ViewSpecific, datos.Vista);
                    // Only a datum shown as exactly one straight line is handled.
                    if (tramos.Count != 1 || !(tramos[0] is Line recta)) continue;

                    var p0 = inverso.OfPoint(recta.GetEndPoint(0));
                    var p1 = inverso.OfPoint(recta.GetEndPoint(1));
                    double e0 = eje == 0 ? p0.X : p0.Y, e1 = eje == 0 ? p1.X : p1.Y;
                    double altura0 = eje == 0 ? p0.Y : p0.X, altura1 = eje == 0 ? p1.Y : p1.X;
                    // Datums that run more across the other axis than along the split axis are
                    // left as duplicated, since the cuts do not shorten them. This test also
                    // guarantees e1 differs from e0 for the division below.
                    if (Math.Abs(e1 - e0) <= Math.Abs(altura1 - altura0)) continue;

                    // Interpolates along the line by split-axis coordinate and maps the point back
                    // to model space.
                    XYZ EnPunto(double v) => marco.OfPoint(p0 + (p1 - p0) * ((v - e0) / (e1 - e0)));

                    for (int i = 0; i < vistas.Count; i++)
                    {
                        var fila = vistas[i];
                        try
                        {
                            var parte = AxisMath.ClipToInterval(e0, e1, datos.GetMinCoordinate(eje), datos.GetMaxCoordinate(eje), piezas[i]);
                            // A datum with no overlap with this piece is hidden in that piece's
                            // view, where possible.
                            if (parte == null)
                            {
                                if (datum.CanBeHidden(fila))
                                    fila.HideElements(new List<ElementId> { datum.Id });
                                continue;
                            }
                            double q0 = parte.Value.Item1, q1 = parte.Value.Item2;
                            // A datum whose clipped range still matches both original ends (within
                            // 1E-6) is left unchanged.
                            if (Math.Abs(q0 - e0) < 1E-6 && Math.Abs(q1 - e1) < 1E-6) continue;
                            datum.SetDatumExtentType(DatumEnds.End0, fila, DatumExtentType.ViewSpecific);
                            datum.SetDatumExtentType(DatumEnds.End1, fila, DatumExtentType.ViewSpecific);
                            datum.SetCurveInView(DatumExtentType.ViewSpecific, fila,
                                Line.CreateBound(EnPunto(q0), EnPunto(q1)));
                        }
                        catch (Exception ex)
                        {
                            // Failures are logged per view so one piece's error does not stop the
                            // others.
                            Diagnostics2.ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString553(), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString553(), ex);
                }
            }
        }

        private static void HideNewViewers(
            Document doc, View vistaOriginal, IEnumerable<View> vistasNuevas)
        {
            // Viewer markers that belong to the original view, and those belonging to any new
            // view; when either list is empty there is nothing to mirror.
            var propios = GetViewerIds(vistaOriginal)
                .Select(doc.GetElement).Where(e => e != null).ToList();
            var heredados = vistasNuevas
                .SelectMany(v => GetViewerIds(v))
                .ToList();
            if (propios.Count == 0 || heredados.Count == 0) return;

            foreach (View otra in new FilteredElementCollector(doc).OfClass(typeof(View))
                         .Cast<View>())
            {
                // A view is treated as one that hides the original's markers when at least one of
                // them is hidden there; all new markers that can be hidden in it are then hidden.
                if (otra.IsTemplate ||
                    !propios.Any(e => e.IsHidden(otra))) continue;
                try
                {
                    var ocultar = heredados
                        .Where(id => doc.GetElement(id)?.CanBeHidden(otra) == true)
                        .ToList();
                    if (ocultar.Count > 0) otra.HideElements(ocultar);
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString554(), ex);
                }
            }
        }

        private static IList<ElementId> GetViewerIds(View vista) =>
            vista.GetDependentElements(new ElementCategoryFilter(BuiltInCategory.OST_Viewers));

        private static void SetDetailNumber(Viewport ventana, string numero)
        {
            // Null or empty numbers leave the viewport's own number in place; an unwritable
            // parameter is skipped, and a failure is logged rather than thrown.
            if (string.IsNullOrEmpty(numero)) return;
            try
            {
                var p = ventana.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER);
                if (p != null && !p.IsReadOnly) p.Set(numero);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString555(), ex);
            }
        }

        private static Bounds GetViewportBounds(Viewport ventana)
        {
            var o = ventana.GetBoxOutline();
            var caja = new Bounds(o.MinimumPoint.X, o.MinimumPoint.Y,
                               o.MaximumPoint.X, o.MaximumPoint.Y);
            try
            {
                // The title label outline is merged in so spacing accounts for the label as well
                // as the box; if it cannot be read, the box alone is used.
                var rotulo = ventana.GetLabelOutline();
                if (rotulo != null && !rotulo.IsEmpty)
                    caja = caja.Union(new Bounds(rotulo.MinimumPoint.X, rotulo.MinimumPoint.Y,
                                            rotulo.MaximumPoint.X, rotulo.MaximumPoint.Y));
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString556(), ex);
            }
            return caja;
        }

        /// <summary>
        /// Cómo se reencuadra una vista dentro de su viewport.</summary>
        internal static AffineFrame BuildViewFrame(Viewport ventanaOrigen, View fuente, Transform marcoRecorte)
        {
            var o = fuente.Origin;
            var derecha = fuente.RightDirection;
            var arriba = fuente.UpDirection;
            double escala = fuente.Scale;
            var br = fuente.Outline;
            // The center of the view's outline is the point that lands on the viewport's box
            // center.
            double cu = (br.Min.U + br.Max.U) / 2.0, cv = (br.Min.V + br.Max.V) / 2.0;
            XYZ centro = ventanaOrigen.GetBoxCenter();
            ViewportRotation giro = ventanaOrigen.Rotation;
            var marco = marcoRecorte;

            (double x, double z) Recortado(double i, double j)
            {
                // Maps a crop-frame point to model space, then projects it onto the view's right
                // and up directions. Dividing by the scale gives paper distance relative to the
                // outline center.
                var p = marco.OfPoint(new XYZ(i, j, 0)) - o;
                double dx = p.DotProduct(derecha) / escala - cu;
                double dz = p.DotProduct(arriba) / escala - cv;
                // Clockwise turns (dx, dz) into (dz, -dx), so a point to the right moves downward;
                // counterclockwise gives (-dz, dx).
                if (giro == ViewportRotation.Clockwise) { var t = dz; dz = -dx; dx = t; }
                else if (giro == ViewportRotation.Counterclockwise) { var t = -dz; dz = dx; dx = t; }
                return (centro.X + dx, centro.Y + dz);
            }

            // Because the mapping is affine, the images of (0,0), (1,0) and (0,1) give its origin
            // and two axis vectors.
            var c00 = Recortado(0, 0);
            var c10 = Recortado(1, 0);
            var c01 = Recortado(0, 1);
            return new AffineFrame(c00.x, c00.z,
                           c10.x - c00.x, c10.z - c00.z,
                           c01.x - c00.x, c01.z - c00.z);
        }
    }
}
