/*
 * Turns a joint finishing profile, a joint width and a requested depth into geometry: the
 * effective depth, the depth at any point across the joint, the recessed cross-section area and
 * the face outline as straight or arched segments. Every method passes through Efectiva first, so
 * a flush profile, zero width or a depth under the minimum gives no recess anywhere. The
 * JuntaMortero overloads cap the depth by the joint's thickness and exposed faces through
 * Profundidad. They then either build a closed section in the (u, t) plane or subtract the
 * recessed prism from the box volume.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Models.SmartBrick;

/// <summary>
/// Perfiles de acabado de las juntas de mortero: profundidad, área rehundida, sección transversal y volumen.
///
/// Convención: <c>u</c> = posición a lo ancho de la junta (0 a <c>ancho</c>) y <c>p</c> = profundidad
/// bajo la cara del muro.
/// </summary>
public static class PerfilesJunta
{
    /// <summary>
    /// Profundidad mínima que merece modelarse como perfil. Por debajo la junta queda enrasada.
    /// </summary>
    public const double ProfundidadMinima = 0.0003; // 0,3 mm

    /// <summary>
    /// Any value not listed, Enrasada included, falls back to the flush label.
    /// </summary>
    public static string Nombre(PerfilJunta perfil) => perfil switch
    {
        PerfilJunta.Concava => "Cóncava (bruñida)",
        PerfilJunta.EnV => "En V",
        PerfilJunta.Rehundida => "Rehundida",
        PerfilJunta.Inclinada => "Inclinada (matada)",
        _ => "Enrasada",
    };

    /// <summary>Profundidad típica del perfil (m).</summary>
    public static double ProfundidadTipica(PerfilJunta perfil) => perfil switch
    {
        PerfilJunta.Concava => 0.004,    // 4 mm
        PerfilJunta.EnV => 0.005,        // 5 mm
        PerfilJunta.Rehundida => 0.008,  // 8 mm
        PerfilJunta.Inclinada => 0.006,  // 6 mm
        _ => 0,
    };

    /// <summary>
    /// Profundidad efectiva: cero si la junta es enrasada, no tiene ancho o la profundidad no llega al
    /// mínimo. La cóncava no pasa de medio ancho y la V no pasa del ancho.
    /// </summary>
    public static double Efectiva(PerfilJunta perfil, double ancho, double profundidad)
    {
        // A depth of exactly 0.0003 passes. Example for a concave joint 0.01 wide asked for 0.008:
        // the result is min(0.008, 0.005) = 0.005. Rehundida and Inclinada are not capped by width
        // here.
        if (perfil == PerfilJunta.Enrasada || ancho <= 0 || profundidad < ProfundidadMinima) return 0;
        return perfil switch
        {
            PerfilJunta.Concava => Math.Min(profundidad, ancho / 2),
            PerfilJunta.EnV => Math.Min(profundidad, ancho),
            _ => profundidad,
        };
    }

    /// <summary>
    /// Radio del arco que pasa por los dos bordes de la junta en la cara y por el fondo a profundidad <c>d</c>.
    /// </summary>
    public static double Radio(double ancho, double d) => (ancho * ancho / 4 + d * d) / (2 * d);

    /// <summary>
    /// Profundidad del perfil a la posición <paramref name="u"/>, sin pasar de los bordes de la junta.
    /// </summary>
    public static double DepthAt(PerfilJunta perfil, double u, double ancho, double profundidad)
    {
        double d = Efectiva(perfil, ancho, profundidad);
        if (d <= 0) return 0;
        // Clamping u means a position outside the joint gets the edge depth instead of an
        // extrapolated value.
        u = Math.Max(0, Math.Min(ancho, u));
        switch (perfil)
        {
            case PerfilJunta.Concava:
            {
                // Circunferencia por los bordes, coherente con AreaHueco y con el arco de la cara.
                double r = Radio(ancho, d);
                // The circle's radius comes from Radio. Because Efectiva keeps d at or below half
                // the width, the depth here is exactly 0 at both edges and d at the centre.
                // Example with width 0.01 and d 0.004: r = (0.000025 + 0.000016) / 0.008 =
                // 0.005125, and at u = 0 the depth is 0.004 − 0.005125 + 0.001125 = 0.
                double dx = u - ancho / 2;
                return Math.Max(0, d - r + Math.Sqrt(Math.Max(0, r * r - dx * dx)));
            }
            case PerfilJunta.EnV:
                // Linear from 0 at u = 0 up to d at mid-width and back to 0. With d 0.005 and
                // width 0.01, u = 0.0025 gives 0.0025.
                return d * (1 - Math.Abs(2 * u / ancho - 1));
            case PerfilJunta.Rehundida:
                return d;
            case PerfilJunta.Inclinada:
                // Flush at u = 0, full depth at u = ancho.
                return d * u / ancho;
            default:
                return 0;
        }
    }

    /// <summary>Área de la sección que el perfil quita a la junta.</summary>
    public static double AreaHueco(PerfilJunta perfil, double ancho, double profundidad)
    {
        double d = Efectiva(perfil, ancho, profundidad);
        if (d <= 0) return 0;
        switch (perfil)
        {
            case PerfilJunta.Concava:
            {
                // Segmento circular de flecha d.
                double r = Radio(ancho, d);
                // Circular segment area r²·acos((r−d)/r) − (r−d)·√(2rd−d²); the clamps only absorb
                // rounding. At d = half-width it becomes a semicircle: width 0.01 and d 0.005 give
                // π·0.000025/2 ≈ 3.93e-5 m².
                return r * r * Math.Acos(Math.Max(-1, Math.Min(1, (r - d) / r)))
                    - (r - d) * Math.Sqrt(Math.Max(0, 2 * r * d - d * d));
            }
            case PerfilJunta.EnV:
            case PerfilJunta.Inclinada:
                // Triangle: width 0.01 and d 0.005 give 2.5e-5 m².
                return ancho * d / 2;
            case PerfilJunta.Rehundida:
                return ancho * d;
            default:
                return 0;
        }
    }

    /// <summary>Contorno de la cara de la junta, de u = 0 a u = ancho, en profundidades bajo la cara.</summary>
    public static List<Tramo> Cara(PerfilJunta perfil, double ancho, double profundidad)
    {
        double d = Efectiva(perfil, ancho, profundidad);
        // A flush face is a single segment at depth 0 across the whole width.
        if (d <= 0) return new List<Tramo> { new Tramo(0, 0, ancho, 0) };
        switch (perfil)
        {
            case PerfilJunta.Concava:
                // The arc stores its lowest point (ancho/2, d) as the midpoint, matching the
                // centre depth of DepthAt.
                return new List<Tramo> { new Tramo(0, 0, ancho, 0, ancho / 2, d) };
            case PerfilJunta.EnV:
                return new List<Tramo> { new Tramo(0, 0, ancho / 2, d), new Tramo(ancho / 2, d, ancho, 0) };
            case PerfilJunta.Rehundida:
                // Only the recessed floor at depth d is returned. Seccion draws the steps from the
                // wall face down to d as part of its edge segments.
                return new List<Tramo> { new Tramo(0, d, ancho, d) };
            case PerfilJunta.Inclinada:
                return new List<Tramo> { new Tramo(0, 0, ancho, d) };
            default:
                return new List<Tramo> { new Tramo(0, 0, ancho, 0) };
        }
    }

    /// <summary>
    /// Profundidad efectiva de una junta vista. Las interiores y las que no dan a ninguna cara no llevan
    /// perfil; el rehundido no pasa de la mitad del espesor si la junta tiene dos caras, ni del espesor si tiene una.
    /// </summary>
    public static double Profundidad(JuntaMortero j, PerfilJunta perfil, double profundidad)
    {
        if (j.Tipo == TipoJunta.Interior || j.Caras == 0) return 0;
        double grosor = j.Caja.MaxT - j.Caja.MinT;
        // Two exposed faces leave at least 1 mm between the two recesses, and one face leaves 1 mm
        // behind it. Example: thickness 0.1 gives 0.0495 with two faces and 0.099 with one.
        double maxima = j.Caras == 2 ? grosor / 2 - 0.0005 : grosor - 0.001;
        // Max(0, …) covers joints thinner than the margin; the depth then drops below the minimum
        // and Efectiva returns 0.
        return Efectiva(perfil, j.Ancho, Math.Min(profundidad, Math.Max(0, maxima)));
    }

    /// <summary>
    /// Sección transversal cerrada de la junta en el plano (u, t): borde u = 0, cara del lado T1, borde
    /// u = ancho y cara del lado T0 recorrida al revés. Los tramos curvos llevan su punto medio.
    /// </summary>
    public static List<Tramo> Seccion(JuntaMortero j, PerfilJunta perfil, double profundidad)
    {
        // Interior joints use the box's own extent along S as width. Profundidad gives them no
        // recess, so both faces come out flush.
        double ancho = j.Tipo == TipoJunta.Interior ? j.Caja.MaxS - j.Caja.MinS : j.Ancho;
        double t0 = j.Caja.MinT, t1 = j.Caja.MaxT;
        double d = Profundidad(j, perfil, profundidad);
        // A face takes the profile only when the joint is exposed on that side; otherwise it is
        // drawn flush.
        var cara0 = j.CaraT0 && d > 0 ? Cara(perfil, ancho, d) : Cara(PerfilJunta.Enrasada, ancho, 0);
        var cara1 = j.CaraT1 && d > 0 ? Cara(perfil, ancho, d) : Cara(PerfilJunta.Enrasada, ancho, 0);
        var seccion = new List<Tramo>();
        // The first and last depths of each face decide where the edge segments at u = 0 and u =
        // ancho start and end.
        double inicio0 = cara0[0].StartP, inicio1 = cara1[0].StartP;
        double fin0 = cara0[cara0.Count - 1].EndP, fin1 = cara1[cara1.Count - 1].EndP;

        // Edge at u = 0 from the T0 face to the T1 face. For a recessed joint this segment spans
        // the recess step too.
        seccion.Add(new Tramo(0, t0 + inicio0, 0, t1 - inicio1));
        // Depth is measured inward from t1, so t = t1 − p.
        foreach (var q in cara1)
            seccion.Add(q.EsArco
                ? new Tramo(q.StartU, t1 - q.StartP, q.EndU, t1 - q.EndP, q.UMedio, t1 - q.PMedio.Value)
                : new Tramo(q.StartU, t1 - q.StartP, q.EndU, t1 - q.EndP));
        // Edge at u = ancho going back from the T1 face to the T0 face.
        seccion.Add(new Tramo(ancho, t1 - fin1, ancho, t0 + fin0));
        // The T0 face is walked backwards, with each segment's ends swapped, so the contour closes
        // at its starting point. Depth here is measured inward from t0.
        for (int r = cara0.Count - 1; r >= 0; r--)
        {
            var s = cara0[r];
            seccion.Add(s.EsArco
                ? new Tramo(s.EndU, t0 + s.EndP, s.StartU, t0 + s.StartP, s.UMedio, t0 + s.PMedio.Value)
                : new Tramo(s.EndU, t0 + s.EndP, s.StartU, t0 + s.StartP));
        }
        return seccion;
    }

    /// <summary>Volumen de mortero de la junta descontando el rehundido del perfil en sus caras vistas.</summary>
    public static double Volumen(JuntaMortero j, PerfilJunta perfil, double profundidad)
    {
        double area = j.Caja.Volumen;
        double d = Profundidad(j, perfil, profundidad);
        if (d <= 0) return area;
        // Removes one recessed prism per exposed face, clamped at 0. Example: length 0.2, two
        // faces, recessed width 0.01 and d 0.008 give 0.2 × 2 × 0.00008 = 3.2e-5 m³.
        return Math.Max(0, area - j.Largo * j.Caras * AreaHueco(perfil, j.Ancho, d));
    }

    /// <summary>Un tramo del contorno: recto (segmento) o curvo (arco, con punto medio).</summary>
    public readonly struct Tramo(double u0, double p0, double u1, double p1, double? uMedio = null, double? pMedio = null)
    {
        public double StartU { get; } = u0;
        public double StartP { get; } = p0;
        public double EndU { get; } = u1;
        public double EndP { get; } = p1;
        public double? UMedio { get; } = uMedio;
        public double? PMedio { get; } = pMedio;

        /// <summary>
        /// Only a segment with both midpoint values counts as an arc; Seccion reads PMedio.Value
        /// only in that case.
        /// </summary>
        public bool EsArco => UMedio.HasValue && PMedio.HasValue;
    }
}
