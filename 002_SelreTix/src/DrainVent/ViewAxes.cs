/*
 * Gives a view's right, forward and up directions, which default to world X, Y and Z.
 */
namespace DrainVent
{
    public sealed class ViewAxes
    {
        public Point3 Derecha { get; set; } = new Point3(1d, 0d, 0d);

        public Point3 Adelante { get; set; } = new Point3(0d, 1d, 0d);

        public Point3 Arriba { get; set; } = new Point3(0d, 0d, 1d);
    }
}
