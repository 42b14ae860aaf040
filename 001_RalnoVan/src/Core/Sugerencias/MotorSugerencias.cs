/*
 * Suggested reinforcement for a sloped slab (stair flight or ramp) under the Peruvian concrete
 * code E.060: minimum cover for the element type (7.7.1), and for each of the three layers the
 * minimum steel ratio 0.0018 of the gross section (9.7.2) with the largest spacing the slab allows
 * (main and top steel: 3h and 400 mm, 10.5.4; distribution steel: 5h and 400 mm, 9.7.3). The
 * smallest available bar that reaches the minimum area at a spacing of at least 100 mm is taken,
 * with spacings rounded down to 25 mm.
 */
using System;
using System.Linq;
using Evvilin.Structural;

namespace RalnoVan;

public static class MotorSugerencias
{
    private const double CuantiaMinima = 0.0018;
    private const double SeparacionMinimaMm = 100;
    private const double PasoMm = 25;

    public static SugerenciaArmado Calcular(ElementoEstructural e)
    {
        double h = e.AltoMm;
        return new SugerenciaArmado
        {
            RecubrimientoMm = Math.Max(ReglasBase.Recubrimiento(e.Tipo), e.RecubrimientoMm),
            Longitudinal = Malla(e, h, Math.Min(3 * h, 400)),
            Reparto = Malla(e, h, Math.Min(5 * h, 400)),
            Superior = Malla(e, h, Math.Min(3 * h, 400)),
        };
    }

    /// <summary>Malla mínima por metro de ancho para un espesor h (mm).</summary>
    public static SugerenciaMalla Malla(ElementoEstructural e, double h, double separacionMaxima)
    {
        var malla = new SugerenciaMalla
        {
            SeparacionMaximaMm = separacionMaxima,
            AsMinimaCm2PorM = CuantiaMinima * 1000 * h / 100,
        };
        if (h <= 0) return malla;
        foreach (BarraRebar b in e.Barras.Where(b => b.DiametroMm > 0).OrderBy(b => b.DiametroMm))
        {
            double areaCm2 = Math.PI * b.DiametroMm * b.DiametroMm / 4 / 100;
            double s = Math.Min(separacionMaxima, areaCm2 / malla.AsMinimaCm2PorM * 1000);
            s = Math.Floor(s / PasoMm) * PasoMm;
            if (s < SeparacionMinimaMm) continue;
            malla.Barra = b;
            malla.SeparacionMm = s;
            malla.AsColocadaCm2PorM = areaCm2 * 1000 / s;
            malla.Cuantia = malla.AsColocadaCm2PorM * 100 / (1000 * h);
            break;
        }
        return malla;
    }
}
