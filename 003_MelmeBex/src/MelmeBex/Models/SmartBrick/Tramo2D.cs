/*
 * Defines the immutable segment that brick outlines are built from: either a straight piece, or an
 * arc given by its start, its end and one point it passes through.
 */
namespace MelmeBex.Models.SmartBrick;

/// <summary>
/// Tramo de un contorno plano: recto, o arco definido por un punto de paso.
/// </summary>
public readonly struct Tramo2D
{
    public double X0 { get; }
    public double Y0 { get; }
    public double X1 { get; }
    public double Y1 { get; }

    /// <summary>El punto por el que pasa el arco; null en un tramo recto.</summary>
    public double? Xm { get; }
    public double? Ym { get; }

    private Tramo2D(double x0, double y0, double x1, double y1, double? xm, double? ym)
    {
        X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; Xm = xm; Ym = ym;
    }

    /// <summary>
    /// Only the factories set Xm, and Arco always sets both Xm and Ym, so checking one is enough;
    /// default(Tramo2D) reads as a straight segment at the origin.
    /// </summary>
    public bool EsArco => Xm.HasValue;

    public static Tramo2D Recta(double x0, double y0, double x1, double y1)
        => new(x0, y0, x1, y1, null, null);

    /// <summary>
    /// Arco de (x0,y0) a (x1,y1) que pasa por (xm,ym).
    /// </summary>
    public static Tramo2D Arco(double x0, double y0, double x1, double y1, double xm, double ym)
        => new(x0, y0, x1, y1, xm, ym);
}
