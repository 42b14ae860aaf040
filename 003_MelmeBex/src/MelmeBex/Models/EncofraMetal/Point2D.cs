/*
 * Immutable point in the face's local U/V axes, with component-wise addition and subtraction and
 * scaling by a number. The constructor stores u and v as X and Y.
 */
namespace MelmeBex.Models.EncofraMetal
{
    /// <summary>
    /// Punto en los ejes locales de la cara.
    /// </summary>
    public readonly struct Point2D
    {
        public double X { get; }
        public double Y { get; }
        public Point2D(double u, double v) { X = u; Y = v; }

        public static Point2D operator +(Point2D a, Point2D b) => new Point2D(a.X + b.X, a.Y + b.Y);
        public static Point2D operator -(Point2D a, Point2D b) => new Point2D(a.X - b.X, a.Y - b.Y);
        public static Point2D operator *(Point2D a, double k) => new Point2D(a.X * k, a.Y * k);
        public override string ToString() => $"({X:0.###}, {Y:0.###})";
    }
}
