/*
 * Suggested reinforcement for a sloped slab (stair flight or ramp) under the Peruvian concrete
 * code E.060: minimum cover for the element type (7.7.1), and for each of the three layers the
 * minimum steel ratio 0.0018 of the gross section (9.7.2) with the largest spacing the slab allows
 * (main and top steel: 3h and 400 mm, 10.5.4; distribution steel: 5h and 400 mm, 9.7.3). The
 * smallest available bar that reaches the minimum area at a spacing of at least 100 mm is taken,
 * with spacings rounded down to 25 mm.
 * For a column: the minimum steel ratio 0.01 of the gross section (10.9.1) met with the smallest
 * available bar that needs no more than the section's minimum bar count, else the largest bar
 * with as many bars as it takes; ties of the diameter 7.10.5.1 asks for, at 100 mm or less (8 bar
 * diameters, half the least dimension) over the confined length at each end (the larger of the
 * section height and 500 mm, 21.4.5.3) and at 16 bar diameters, 48 tie diameters, the least
 * dimension and 300 mm at most in the middle (7.10.5.2); 90° hooks of 12 bar diameters (7.1.2).
 * For a placa (structural wall): a web of ratio 0.0025 each way (11.10.7, 11.10.10), in two
 * curtains from 250 mm of thickness, spaced at most 3 times the thickness and 400 mm; its ends
 * confined as a column of the wall's thickness squared (the column rule above, at least 4 bars).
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

    private const double CuantiaMinimaColumna = 0.01;

    public static SugerenciaAceroColumna Columna(ElementoEstructural e)
    {
        var s = new SugerenciaAceroColumna
        {
            RecubrimientoMm = Math.Max(ReglasBase.Recubrimiento(TipoElemento.Columna), e.RecubrimientoMm),
            AsMinimaCm2 = CuantiaMinimaColumna * e.AreaBrutaMm2 / 100,
        };
        var barras = e.Barras.Where(b => b.DiametroMm > 0).OrderBy(b => b.DiametroMm).ToList();
        if (barras.Count == 0 || e.AreaBrutaMm2 <= 0) return s;

        int minimas = Math.Max(4, e.BarrasMinimas);
        BarraRebar barra = barras.FirstOrDefault(b => minimas * Area(b) >= s.AsMinimaCm2) ?? barras[barras.Count - 1];
        s.Longitudinal = barra;
        s.Cantidad = Math.Max(minimas, (int)Math.Ceiling(s.AsMinimaCm2 / Area(barra) - 1e-9));
        s.AsColocadaCm2 = s.Cantidad * Area(barra);
        s.Cuantia = s.AsColocadaCm2 * 100 / e.AreaBrutaMm2;
        s.PataMm = 12 * barra.DiametroMm;

        double dEstribo = ReglasBase.AMm(barra.DiametroMm);
        BarraRebar? estribo = barras.FirstOrDefault(b => b.DiametroMm >= dEstribo - 0.5);
        if (estribo == null) return s;
        double menor = e.AnchoMm > 0 ? e.AnchoMm : double.MaxValue;
        double confinado = Math.Floor(Math.Min(Math.Min(8 * barra.DiametroMm, menor / 2), 100) / PasoMm) * PasoMm;
        double central = Math.Floor(Math.Min(Math.Min(16 * barra.DiametroMm, 48 * estribo.DiametroMm), Math.Min(menor, 300)) / PasoMm) * PasoMm;
        if (confinado <= 0) confinado = PasoMm;
        if (central < confinado) central = confinado;
        double zona = Math.Max(e.AltoMm, 500);
        int enZona = (int)Math.Ceiling(zona / confinado);
        s.Estribos = new SugerenciaEstribos
        {
            Barra = estribo,
            ConfinadoMm = confinado,
            ZonaMm = zona,
            CentralMm = central,
            Distribucion = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "1@0.05, {0}@{1:0.###}, R@{2:0.###}", enZona, confinado / 1000, central / 1000),
        };
        return s;
    }

    /// <summary>Pata de un gancho de 90°: 12 diámetros (mm).</summary>
    public static double Pata(double diametroMm) => 12 * diametroMm;

    private const double CuantiaAlma = 0.0025;

    public static SugerenciaPlaca Placa(ElementoEstructural e)
    {
        double t = Math.Min(e.AnchoMm > 0 ? e.AnchoMm : double.MaxValue, e.AltoMm > 0 ? e.AltoMm : double.MaxValue);
        var s = new SugerenciaPlaca { RecubrimientoMm = Math.Max(ReglasBase.Recubrimiento(TipoElemento.Placa), e.RecubrimientoMm) };
        if (t == double.MaxValue) return s;
        s.DosCortinas = t >= 250;
        int cortinas = s.DosCortinas ? 2 : 1;
        var alma = new SugerenciaMalla
        {
            SeparacionMaximaMm = Math.Min(3 * t, 400),
            AsMinimaCm2PorM = CuantiaAlma * 1000 * t / 100,
        };
        foreach (BarraRebar b in e.Barras.Where(b => b.DiametroMm > 0).OrderBy(b => b.DiametroMm))
        {
            double sep = Math.Min(alma.SeparacionMaximaMm, cortinas * b.AreaCm2 / alma.AsMinimaCm2PorM * 1000);
            sep = Math.Floor(sep / PasoMm) * PasoMm;
            if (sep < SeparacionMinimaMm) continue;
            alma.Barra = b;
            alma.SeparacionMm = sep;
            alma.AsColocadaCm2PorM = cortinas * b.AreaCm2 * 1000 / sep;
            alma.Cuantia = alma.AsColocadaCm2PorM * 100 / (1000 * t);
            break;
        }
        s.Alma = alma;

        var nucleo = Columna(new ElementoEstructural
        {
            AnchoMm = t, AltoMm = t, AreaBrutaMm2 = t * t, BarrasMinimas = 4,
            RecubrimientoMm = e.RecubrimientoMm, Barras = e.Barras,
        });
        s.Borde = nucleo.Longitudinal;
        s.BarrasBorde = nucleo.Cantidad;
        s.Estribos = nucleo.Estribos;
        return s;
    }

    private static double Area(BarraRebar b) => Math.PI * b.DiametroMm * b.DiametroMm / 4 / 100;
}
