/*
 * Holds a route as it is drawn: its origin, its segments, and the heading, vertical mode, last key
 * and slope used for the next piece.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using App.Layout;

namespace DrainVent
{
    public sealed class Route
    {
        public Point3 Origen { get; set; }

        public List<Segment> Tramos { get; set; } = new List<Segment>();

        public Point3? Rumbo { get; set; }

        public bool EsVertical { get; set; }

        public MoveKey? UltimaTecla { get; set; }

        public double PendientePct { get; set; }

        public Point3 Punta => Tramos.Count == 0 ? Origen : Tramos[Tramos.Count - 1].End;

        public double LargoTotalM => Tramos.Sum(t => t.LargoM);

        /// <summary>
        /// A route with no heading is free, so SnapPoint picks the plan axis nearest the cursor.
        /// </summary>
        public bool Libre => !Rumbo.HasValue;

        public int Codos
        {
            get
            {
                // Counts an elbow wherever two consecutive headings differ. Headings X, X, Y give
                // one.
                int codos = 0;
                for (int i = 1; i < Tramos.Count; i++)
                    if (!RouteMath.IsSameDirection(Tramos[i - 1].Rumbo, Tramos[i].Rumbo)) codos++;
                return codos;
            }
        }
    }
}
