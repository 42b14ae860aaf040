/*
 * Describes one straight piece of a route from Start to End, with its heading and slope.
 */
namespace DrainVent
{
    public sealed class Segment
    {
        public Point3 Start { get; set; }

        public Point3 End { get; set; }

        public Point3 Rumbo { get; set; }

        public bool Vertical { get; set; }

        public double PendientePct { get; set; }

        public double LargoM => Start.DistanceTo(End);

        /// <summary>
        /// A segment flagged Vertical reports no plan advance, whatever its end points are.
        /// </summary>
        public double AvanceM => Vertical ? 0d : new Point3(End.X - Start.X, End.Y - Start.Y, 0d).Largo;

        /// <summary>
        /// The value is positive when End is lower. For example, Start Z 0.5 and End Z 0.46 give
        /// 0.04.
        /// </summary>
        public double CaidaM => Start.Z - End.Z;
    }
}
