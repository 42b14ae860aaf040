/*
 * Computes where grid lines fall and how long each one is drawn. Posiciones turns a start point
 * and spacings into cumulative coordinates. Trazar makes every vertical line span the full extent
 * of the horizontal lines plus the extension, and the reverse for horizontal lines. When the other
 * family is empty, a range passed in or PorDefecto supplies the span instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Helpers.NivelesRejillas;

/// <summary>El largo de un sentido del trazado. Mínimo ≤ Máximo, medidos en metros.</summary>
public readonly struct RangoEje
{
    /// <summary>
    /// The constructor orders the two ends, so ends passed in reverse still give Min ≤ Max.
    /// </summary>
    public RangoEje(double min, double max) { Min = Math.Min(min, max); Max = Math.Max(min, max); }
    public double Min { get; }
    public double Max { get; }
}

/// <summary>Un eje ya resuelto, en las coordenadas del proyecto.</summary>
public readonly struct EjeTrazado
{
    public EjeTrazado(string etiqueta, double x0, double y0, double x1, double y1)
    { Etiqueta = etiqueta; X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
    public string Etiqueta { get; }
    public double X0 { get; }
    public double Y0 { get; }
    public double X1 { get; }
    public double Y1 { get; }
}

/// <summary>
/// El esqueleto de una grilla armada: las posiciones a las que caen los ejes y el largo con el que
/// se traza cada uno. Dónde para un eje lo decide este cálculo, no el que teclea.
/// </summary>
public static class TrazadoRejillas
{
    /// <summary>
    /// The minimum span in metres that PorDefecto uses when a family has fewer than two lines or
    /// its lines sit closer together than this.
    /// </summary>
    public const double LargoMinimoM = 5;

    /// <summary>
    /// Dónde cae cada eje: el punto de salida más la suma acumulada de los espaciados. El primero es
    /// el punto de salida.
    /// </summary>
    public static List<double> Posiciones(double inicio, IReadOnlyList<double> espaciados)
    {
        var posiciones = new List<double>(espaciados.Count + 1) { inicio };
        // Example: inicio 0 with spacings [6, 4.5] gives [0, 6, 10.5]. Spacings are not checked,
        // so a negative one steps backwards.
        foreach (double e in espaciados) posiciones.Add(posiciones[posiciones.Count - 1] + e);
        return posiciones;
    }

    /// <summary>
    /// Dónde para cada eje. Si la otra familia tiene ejes, el trazado los cubre de lado a lado más la
    /// prolongación; si no los tiene, se usa el largo dado o se mide respecto de la propia familia.
    /// </summary>
    public static (List<EjeTrazado> Verticales, List<EjeTrazado> Horizontales)
        Trazar(IReadOnlyList<(string Etiqueta, double X)> verticales, IReadOnlyList<(string Etiqueta, double Y)> horizontales,
               double prolongacion, RangoEje? largoVerticalesSinCruces = null, RangoEje? largoHorizontalesSinCruces = null)
    {
        // Example: horizontal lines at Y 0 and 12 with prolongacion 2 make every vertical line run
        // from Y -2 to 14.
        RangoEje enV = horizontales.Count > 0
            ? new RangoEje(horizontales.Min(h => h.Y) - prolongacion, horizontales.Max(h => h.Y) + prolongacion)
            : (largoVerticalesSinCruces ?? PorDefecto(verticales.Select(x => x.X), prolongacion));
        RangoEje enU = verticales.Count > 0
            ? new RangoEje(verticales.Min(x => x.X) - prolongacion, verticales.Max(x => x.X) + prolongacion)
            : (largoHorizontalesSinCruces ?? PorDefecto(horizontales.Select(h => h.Y), prolongacion));

        var v = verticales.Select(x => new EjeTrazado(x.Etiqueta, x.X, enV.Min, x.X, enV.Max)).ToList();
        // Horizontal lines are drawn from Max to Min, so their start point is the high-X end.
        var h = horizontales.Select(y => new EjeTrazado(y.Etiqueta, enU.Max, y.Y, enU.Min, y.Y)).ToList();
        return (v, h);
    }

    /// <summary>Sin nada que cruzar: de inicio a fin, más la prolongación a cada lado.</summary>
    private static RangoEje PorDefecto(IEnumerable<double> posicionesDeLaOtraFamilia, double prolongacion)
    {
        var pos = posicionesDeLaOtraFamilia.ToList();
        // Example: positions 0 and 3 give a span of max(3, 5) = 5, and with prolongacion 1 the
        // range is -1 to 6. A single position or none also gives 5.
        double largo = pos.Count > 1 ? Math.Max(pos.Max() - pos.Min(), LargoMinimoM) : LargoMinimoM;
        return new RangoEje(-prolongacion, largo + prolongacion);
    }
}
