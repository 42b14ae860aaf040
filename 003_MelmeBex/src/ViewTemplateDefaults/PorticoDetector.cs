/*
 * Pairs selected columns into frames and returns one BeamLayout per pair, each with a base line, a
 * width and a height. Each straight selected beam is flattened to plan. Columns close to its axis
 * that span a level just under it are sorted along the beam, and each neighbouring two form a
 * pair. Only when no beam is selected are all column pairs tested instead, on spacing, shared
 * height, alignment and no column in between. AddPair drops repeats in either order, so both paths
 * feed one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ViewTemplateDefaults
{
    /// <summary>
    /// Algoritmo geométrico de emparejamiento de columnas en un
    /// "pórtico": dos columnas consecutivas a lo largo de una viga seleccionada
    /// o, si no hay vigas, dos columnas enfrentadas cara a cara.
    /// </summary>
    public static class PorticoDetector
    {
        public static List<BeamLayout> DetectPorticos(Document doc, PorticoParameters opt)
        {
            // Tolerance is in metres, so the default 0.05 becomes about 0.164 feet.
            double tol = opt.Tolerance * PIE;

            List<ColumnInfo> cols = opt.SelectedColumnIds
                .Select(id => ToColumnInfo(doc.GetElement(id)))
                .Where(s => s != null).Cast<ColumnInfo>().ToList();

            var pairs = new List<BeamLayout>();

            // If no beam id resolves to an element, the face-to-face search below runs instead.
            List<Element> beams = opt.SelectedBeamIds
                .Select(doc.GetElement)
                .Where(el => el != null).ToList();

            foreach (Element beam in beams)
            {
                LocationCurve lc = beam.Location as LocationCurve;
                Line line = lc?.Curve as Line;
                // Curved or unlocated beams are skipped, since only a straight axis gives a single
                // direction.
                if (line == null) continue;

                BoundingBoxXYZ bb = beam.get_BoundingBox(null);
                if (bb == null) continue;

                XYZ start = Flatten(line.GetEndPoint(0));
                XYZ dir = Flatten(line.GetEndPoint(1)) - start;
                double len = dir.GetLength();
                // Length is measured in plan, and runs shorter than LUZ_MIN are skipped.
                if (len < LUZ_MIN) continue;
                dir = dir.Normalize();

                var hits = new List<(ColumnInfo Col, double T)>();
                foreach (ColumnInfo col in cols)
                {
                    // t is the column centre's position along the axis, and the rest of v is its
                    // sideways offset. With reach 0.5 and len 20, a column passes if its offset is
                    // at most 0.5 and t lies between -0.5 and 20.5.
                    XYZ v = col.Centro - start;
                    double t = v.DotProduct(dir);
                    double reach = tol + col.Medio;
                    if ((v - dir * t).GetLength() > reach || t < -reach || t > len + reach) continue;
                    // Keeps only columns whose box spans the height BAJO_VIGA below the beam's
                    // underside.
                    if (col.Caja.Max.Z < bb.Min.Z - BAJO_VIGA || col.Caja.Min.Z > bb.Min.Z - BAJO_VIGA) continue;
                    hits.Add((col, t));
                }

                // Only neighbours along the beam pair up, so columns A, B, C give A-B and B-C but
                // not A-C.
                List<ColumnInfo> ordered = hits.OrderBy(h => h.T).Select(h => h.Col).ToList();
                for (int i = 0; i + 1 < ordered.Count; i++)
                    AddPair(pairs, ordered[i], ordered[i + 1], beam.Id);
            }

            // The test is on resolved beams, so beams that were all skipped above still prevent
            // this search.
            if (beams.Count == 0)
            {
                for (int i = 0; i < cols.Count; i++)
                {
                    for (int j = i + 1; j < cols.Count; j++)
                    {
                        ColumnInfo a = cols[i];
                        ColumnInfo b = cols[j];
                        XYZ delta = b.Centro - a.Centro;
                        double dist = delta.GetLength();
                        if (dist < LUZ_MIN || dist > LUZ_MAX) continue;
                        if (!ShareHeight(a, b)) continue;
                        XYZ dir = delta / dist;
                        // For at least one of the two columns, the line between them must run
                        // along its Mano or across it.
                        if (!IsAligned(dir, a) && !IsAligned(dir, b)) continue;
                        // A third column on the line means a longer span, and the closer pairs
                        // cover it instead.
                        if (HasColumnBetween(cols, a, b, dir, dist, tol)) continue;
                        AddPair(pairs, a, b, null);
                    }
                }
            }

            return pairs;
        }

        private static ColumnInfo ToColumnInfo(Element el)
        {
            ElementFootprint s = ElementFootprint.FromElement(el);
            return s == null ? null : new ColumnInfo {
                Elemento = s.Elemento, Caja = s.Caja,
                Centro   = s.Centro,    Mano = s.Mano, Medio = s.Medio };
        }

        private static void AddPair(List<BeamLayout> pairs, ColumnInfo c1, ColumnInfo c2, ElementId beamId)
        {
            // Pairs are unordered, and on a repeat the first beam id found is kept.
            if (pairs.Any(p => (p.Column1Id == c1.Elemento.Id && p.Column2Id == c2.Elemento.Id)
                || (p.Column1Id == c2.Elemento.Id && p.Column2Id == c1.Elemento.Id))) return;
            if (c1.Centro.DistanceTo(c2.Centro) < LUZ_MIN) return;

            // Base is the lower bottom and Height reaches the lower top. Bottoms 0 and 1 with tops
            // 10 and 12 give base 0 and height 10.
            double baseZ = Math.Min(c1.Caja.Min.Z, c2.Caja.Min.Z);
            XYZ p1 = new XYZ(c1.Centro.X, c1.Centro.Y, baseZ);
            XYZ p2 = new XYZ(c2.Centro.X, c2.Centro.Y, baseZ);

            pairs.Add(new BeamLayout
            {
                Column1Id = c1.Elemento.Id,
                Column2Id = c2.Elemento.Id,
                BeamId = beamId,
                StartPoint = p1,
                EndPoint = p2,
                BaseLine = Line.CreateBound(p1, p2),
                Width = Math.Max(c1.Medio, c2.Medio) * 2.0,
                Height = Math.Min(c1.Caja.Max.Z, c2.Caja.Max.Z) - baseZ
            });
        }

        /// <summary>
        /// Heights 10 and 12 need a vertical overlap of at least 5.
        /// </summary>
        private static bool ShareHeight(ColumnInfo a, ColumnInfo b)
        {
            double minH = Math.Min(a.Caja.Max.Z - a.Caja.Min.Z, b.Caja.Max.Z - b.Caja.Min.Z);
            return SlopedWallBuilder.VerticalOverlap(a.Caja, b.Caja.Min.Z, b.Caja.Max.Z) >= 0.5 * minH;
        }

        private static bool IsAligned(XYZ dir, ColumnInfo col)
        {
            // perp is Mano turned a quarter turn in plan, so either axis of the column counts.
            XYZ perp = new XYZ(-col.Mano.Y, col.Mano.X, 0);
            return Math.Abs(dir.DotProduct(col.Mano)) >= PARALELO
                || Math.Abs(dir.DotProduct(perp)) >= PARALELO;
        }

        private static bool HasColumnBetween(List<ColumnInfo> cols, ColumnInfo a, ColumnInfo b,
            XYZ dir, double dist, double tol)
        {
            foreach (ColumnInfo h in cols)
            {
                if (h == a || h == b || !ShareHeight(h, a)) continue;
                XYZ v = h.Centro - a.Centro;
                double t = v.DotProduct(dir);
                // Columns within MARGEN of either end are ignored, so they don't block their own
                // pair.
                if (t <= MARGEN || t >= dist - MARGEN) continue;
                if ((v - dir * t).GetLength() <= tol + h.Medio) return true;
            }
            return false;
        }

        /// <summary>
        /// Drops Z so that beam axes and column centres compare in plan.
        /// </summary>
        private static XYZ Flatten(XYZ p) => new XYZ(p.X, p.Y, 0);

        private sealed class ColumnInfo
        {
            public Element     Elemento = null;
            public BoundingBoxXYZ Caja = null;
            public XYZ            Centro = XYZ.Zero;
            public XYZ            Mano = XYZ.BasisX;
            public double         Medio;
        }

        /// <summary>
        /// Spacing limits in feet for face-to-face pairs. LUZ_MIN also bounds beam runs and every
        /// pair in AddPair.
        /// </summary>
        private const double LUZ_MAX  = 49.212598425196845;
        // metro→pie
        private const double PIE      = 3.280839895013123;
        private const double LUZ_MIN  = 1.6404199475065615;
        /// <summary>
        /// Minimum absolute dot product that IsAligned accepts as parallel.
        /// </summary>
        private const double PARALELO = 0.9994;
        // 0,30 m bajo la cara inferior de la viga
        private const double BAJO_VIGA = 0.9842519685039368;
        // 0,05 m
        private const double MARGEN = 0.16404199475065617;
    }
}
