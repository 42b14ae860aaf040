/*
 * Merges straight detail lines in one view that lie on the same infinite line, share a line style,
 * and overlap or touch. Lines are grouped by a canonical direction and by the line's point closest
 * to the world origin. Each line becomes an interval of distances along its group axis, and sorted
 * intervals are joined within Tolerancia. Every joined run built from two or more lines is redrawn
 * as one detail line and its sources are deleted, all in one transaction whose warnings are
 * discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Resources;
using Diagnostics2;

namespace App.BrickEdges
{
    public sealed class CleanupResult
    {
        public int LineasRevisadas { get; set; }
        public int Eliminadas { get; set; }
        public int Fusionadas { get; set; }
        public int Grupos { get; set; }
        public int NoSePudo { get; set; }
    }

    public static class LineMerger
    {
        /// <summary>
        /// Join and match distance in Revit's internal length units (feet). Gaps up to this size
        /// still merge, and merged lines shorter than it are not drawn.
        /// </summary>
        public const double Tolerancia = 0.003;

        /// <summary>
        /// Collecting, grouping and joining run before the transaction starts, so the document is
        /// modified only when some run has two or more source lines.
        /// </summary>
        public static CleanupResult MergeDetailLines(Document doc, View vistaActiva)
        {
            var inf = new CleanupResult();
            if (doc == null || vistaActiva == null) return inf;

            // The view-scoped collector keeps only detail lines whose geometry is a straight Line,
            // so arcs and other curves are never touched.
            List<CurveElement> seleccionadas = new FilteredElementCollector(doc, vistaActiva.Id)
                .OfClass(typeof(CurveElement))
                .Cast<CurveElement>()
                .Where(c => c is DetailLine && c.GeometryCurve is Line)
                .ToList();

            inf.LineasRevisadas = seleccionadas.Count;
            // With fewer than two lines nothing can merge, so only LineasRevisadas is set.
            if (seleccionadas.Count < 2) return inf;

            List<LineGroup> grupos = AgruparCanonico(seleccionadas);
            inf.Grupos = grupos.Count;

            var idsEliminar = new List<ElementId>();
            var nuevasGeo = new List<Tuple<XYZ, XYZ, ElementId, List<ElementId>>>();

            foreach (LineGroup cl in grupos)
            {
                List<MergedSegment> consolidados = UnirSegmentos(cl.Segmentos, Tolerancia);
                foreach (MergedSegment seg in consolidados)
                {
                    // A run made of one line would be redrawn unchanged, so that line is left in
                    // place and not deleted.
                    if (seg.Origen.Count <= 1) continue;

                    foreach (Segment seg2 in seg.Origen)
                        idsEliminar.Add(seg2.Elemento.Id);

                    // Interval ends are distances along the group direction from the group origin,
                    // so this rebuilds real endpoints. For example, origin (0,5,0), direction X
                    // and run 0 to 4 give (0,5,0) and (4,5,0).
                    XYZ p1 = cl.Origen + cl.Direccion.Multiply(seg.Desde);
                    XYZ p2 = cl.Origen + cl.Direccion.Multiply(seg.Hasta);
                    nuevasGeo.Add(Tuple.Create(p1, p2, cl.Estilo, seg.Origen.Select(o => o.Elemento.Id).ToList()));
                    inf.Fusionadas++;
                }
            }

            if (idsEliminar.Count == 0) return inf;

            using (Transaction t = new Transaction(doc, StringTable.GetString569()))
            {
                var opt = t.GetFailureHandlingOptions();
                // Warnings raised while creating and deleting are removed by FailureSuppressor, so
                // no dialog interrupts the batch.
                opt.SetFailuresPreprocessor(new FailureSuppressor());
                opt.SetClearAfterRollback(true);
                opt.SetForcedModalHandling(false);
                t.SetFailureHandlingOptions(opt);

                t.Start();

                foreach (var geo in nuevasGeo)
                {
                    XYZ p1 = geo.Item1;
                    XYZ p2 = geo.Item2;
                    ElementId idEstilo = geo.Item3;

                    try
                    {
                        // A run shorter than Tolerancia is skipped instead of being drawn.
                        if (p1.DistanceTo(p2) < Tolerancia) continue;
                        DetailCurve dc = doc.Create.NewDetailCurve(vistaActiva, Line.CreateBound(p1, p2));
                        if (idEstilo != null && idEstilo != ElementId.InvalidElementId)
                        {
                            GraphicsStyle gs = doc.GetElement(idEstilo) as GraphicsStyle;
                            if (gs != null) dc.LineStyle = gs;
                        }
                    }
                    catch (Exception ex)
                    {
                        inf.NoSePudo++;
                        foreach (ElementId id in geo.Item4) idsEliminar.Remove(id);
                        ErrorLogger.LogException(StringTable.GetString552(),
                                                StringTable.GetString570(),
                                                string.Concat(StringTable.GetString571(), ex.Message),
                                                ex);
                    }
                }

                try
                {
                    // Eliminadas takes the count of ids Revit reports as deleted, which can
                    // include dependent elements. It falls back to the requested count when the
                    // result is null.
                    ICollection<ElementId> eliminados = idsEliminar.Count > 0 ? doc.Delete(idsEliminar) : new List<ElementId>();
                    inf.Eliminadas = eliminados != null ? eliminados.Count : idsEliminar.Count;
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(StringTable.GetString552(),
                                            StringTable.GetString570(),
                                            string.Concat(StringTable.GetString572(), ex.Message),
                                            ex);
                    // If the bulk delete throws, each id is retried alone so one element cannot
                    // block the rest. Each failure adds to NoSePudo.
                    foreach (ElementId id in idsEliminar)
                    {
                        try { doc.Delete(id); inf.Eliminadas++; }
                        catch (Exception ex2) { inf.NoSePudo++; ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString570(), ex2); }
                    }
                }

                t.Commit(opt);
                return inf;
            }
        }

        /// <summary>
        /// Groups keep first-seen order, and each line is compared against every existing group.
        /// </summary>
        private static List<LineGroup> AgruparCanonico(List<CurveElement> lineas)
        {
            var grupos = new List<LineGroup>();
            foreach (CurveElement dl in lineas)
            {
                Line l = dl.GeometryCurve as Line;
                if (l == null) continue;

                // Canonizing the direction lets a line drawn right to left match one drawn left to
                // right.
                XYZ d = Canonizar(l.Direction);
                // Removing the part of the start point along d leaves the point of the infinite
                // line closest to the world origin. That point is the same for every line on that
                // infinite line, so it identifies the line.
                XYZ p = l.GetEndPoint(0) - d.Multiply(l.GetEndPoint(0).DotProduct(d));
                ElementId estilo = ElementId.InvalidElementId;
                // A style that cannot be read becomes InvalidElementId, so such lines group only
                // with others lacking a readable style.
                try { estilo = dl.LineStyle?.Id ?? ElementId.InvalidElementId; }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString573(), ex); }

                // Style ids must be equal. Directions count as parallel when the cross product of
                // the unit vectors, the sine of their angle, is under 0.0001. Origins must lie
                // within Tolerancia.
                LineGroup cl = grupos.FirstOrDefault(g =>
                    g.Estilo == estilo &&
                    g.Direccion.CrossProduct(d).GetLength() < 0.0001 &&
                    g.Origen.DistanceTo(p) < Tolerancia);

                if (cl == null)
                {
                    cl = new LineGroup { Direccion = d, Origen = p, Estilo = estilo };
                    grupos.Add(cl);
                }

                // Projecting both endpoints on the group axis gives an interval stored low to
                // high. For example, (3,5,0) to (1,5,0) on an X axis through (0,5,0) gives 1 to 3.
                double t0 = (l.GetEndPoint(0) - cl.Origen).DotProduct(cl.Direccion);
                double t1 = (l.GetEndPoint(1) - cl.Origen).DotProduct(cl.Direccion);
                cl.Segmentos.Add(new Segment { Elemento = dl, Desde = Math.Min(t0, t1), Hasta = Math.Max(t0, t1) });
            }
            return grupos;
        }

        /// <summary>
        /// Sweeps intervals sorted by start and extends the last run while the next start is at
        /// most tol past its end. With tol 0.003, [0,2], [1,3], [3.002,4] and [5,6] give [0,4] from
        /// three lines and [5,6] from one.
        /// </summary>
        private static List<MergedSegment> UnirSegmentos(List<Segment> segs, double tol)
        {
            var consolidados = new List<MergedSegment>();
            if (segs.Count == 0) return consolidados;

            foreach (Segment s in segs.OrderBy(s => s.Desde).ThenBy(s => s.Hasta))
            {
                MergedSegment ult = consolidados.Count > 0 ? consolidados[consolidados.Count - 1] : null;
                if (ult != null && s.Desde <= ult.Hasta + tol)
                {
                    ult.Hasta = Math.Max(ult.Hasta, s.Hasta);
                    ult.Origen.Add(s);
                }
                else
                {
                    consolidados.Add(new MergedSegment { Desde = s.Desde, Hasta = s.Hasta, Origen = { s } });
                }
            }
            return consolidados;
        }

        /// <summary>
        /// Normalizes the vector and flips it so its first component that is not near zero is
        /// positive, giving one direction per line. The 1e-9 margin keeps near-axis vectors from
        /// flipping on rounding noise.
        /// </summary>
        private static XYZ Canonizar(XYZ v)
        {
            XYZ n = v.Normalize();
            if (n.X < -1e-9) return n.Negate();
            if (Math.Abs(n.X) <= 1e-9 && n.Y < -1e-9) return n.Negate();
            if (Math.Abs(n.X) <= 1e-9 && Math.Abs(n.Y) <= 1e-9 && n.Z < -1e-9) return n.Negate();
            return n;
        }

        private sealed class Segment
        {
            public double Desde;
            public double Hasta;
            public CurveElement Elemento = null;
        }

        private sealed class LineGroup
        {
            public XYZ Direccion = XYZ.BasisX;
            public XYZ Origen = XYZ.Zero;
            public ElementId Estilo = ElementId.InvalidElementId;
            public List<Segment> Segmentos = new List<Segment>();
        }

        private sealed class MergedSegment
        {
            public double Desde;
            public double Hasta;
            public List<Segment> Origen = new List<Segment>();
        }

        /// <summary>
        /// Deletes every warning and lets the transaction continue. Errors are not touched here.
        /// </summary>
        private sealed class FailureSuppressor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                try
                {
                    failuresAccessor.DeleteAllWarnings();
                }
                catch (Exception ex)
                {
                    // If deleting the warnings throws, the exception is logged and processing
                    // still continues.
                    ErrorLogger.LogException(StringTable.GetString552(), StringTable.CachedText7986(), ex);
                }
                return FailureProcessingResult.Continue;
            }
        }
    }
}
