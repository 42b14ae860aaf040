/*
 * Turns steel takeoff rows into per-diameter rebar lines. DeElementos keeps only straight bars
 * whose count and length are known and turns them into bar sets. Calcular then groups those sets
 * by diameter label and adds the laps each bar needs, found with EmpalmesPorBarra and TraslapeM.
 * Last, it works out how many stock-length bars the total needs, waste included. The schedule
 * passed in gives both the stock length and the lap length as a multiple of the bar diameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelmeBex.Models.Metrados.Regional;

namespace MelmeBex.Models.Metrados;

/// <summary>Juego de barras ya agrupado: diámetro, longitud por barra y cantidad.</summary>
public sealed class JuegoBarras
{
    public string Diametro { get; set; } = "";
    public double DiametroMm { get; set; }
    public double LongitudPorBarraM { get; set; }
    public int Cantidad { get; set; } = 1;
    public double PesoKgPorMetro { get; set; }
}

/// <summary>Línea del consolidado de barras por diámetro, lista para mostrar.</summary>
public sealed class LineaBarras
{
    public string Diametro { get; set; } = "";
    public double DiametroMm { get; set; }
    public int Piezas { get; set; }
    public double LongitudM { get; set; }
    public double PesoKg { get; set; }
    public int EmpalmesNoModelados { get; set; }
    public double LongitudEmpalmesM { get; set; }
    public double PesoEmpalmesKg { get; set; }
    public int VarillasComerciales { get; set; }
}

/// <summary>
/// Desglose de barras rectas por diámetro a partir de los juegos de barras: empalmes estimados y
/// longitudes a varilla comercial. Es una estimación conservadora (los traslapes no están modelados).
/// </summary>
public static class ResumenBarras
{
    /// <summary>
    /// Tolerance so that a bar up to 1 cm longer than the stock length is still treated as a single
    /// piece with no lap.
    /// </summary>
    private const double HolguraM = .01;

    /// <summary>Empalmes que necesita una barra de longitud dada para fabricarse con varillas comerciales.</summary>
    public static int EmpalmesPorBarra(double longitudBarraM, double longitudComercialM, double traslapeM)
    {
        // No laps when the schedule has no stock length, or when the bar fits in one stock bar
        // plus the tolerance.
        if (longitudComercialM <= 0 || longitudBarraM <= longitudComercialM + HolguraM) return 0;
        double util = longitudComercialM - traslapeM;
        // A lap as long as the stock bar or longer leaves no usable length per extra bar, so 0 is
        // returned instead of dividing by zero or by a negative value.
        if (util <= 0) return 0;
        // Each extra stock bar adds its length minus one lap. For a 12 m bar, 9 m stock and 0.5 m
        // lap: (12 − 9 − 0.01) / 8.5 = 0.35, which rounds up to 1 lap.
        return (int)Math.Ceiling((longitudBarraM - longitudComercialM - HolguraM) / util);
    }

    /// <summary>
    /// Lap length in metres is the schedule's diameter multiple times the diameter in mm / 1000,
    /// e.g. 40 × 12 mm = 0.48 m; an unknown (zero) diameter gives no lap.
    /// </summary>
    public static double TraslapeM(double diametroMm, IRebarSchedule norma) =>
        diametroMm > 0 ? norma.TraslapeDiametros * diametroMm / 1000.0 : 0;

    /// <summary>Extrae los juegos de barras de las varillas con cantidad y longitud conocidas.</summary>
    public static IEnumerable<JuegoBarras> DeElementos(IEnumerable<ElementoAcero> elementos) =>
        (elementos ?? Enumerable.Empty<ElementoAcero>())
            .Where(e => e.TipoAcero == "Varilla" && e.FuenteCantidad != "Sin dato" && e.LongitudPorBarra > 0)
            .Select(e => new JuegoBarras
            {
                Diametro = e.Diametro,
                DiametroMm = e.DiametroMm,
                LongitudPorBarraM = e.LongitudPorBarra,
                Cantidad = Math.Max(1, e.Cantidad),
                PesoKgPorMetro = e.PesoUnitario
            });

    /// <summary>Agrupa por diámetro y calcula empalmes y varillas comerciales según la norma vigente.</summary>
    public static List<LineaBarras> Calcular(IEnumerable<JuegoBarras> juegos, IRebarSchedule norma, double desperdicio)
    {
        var dic = new Dictionary<string, LineaBarras>();
        foreach (var j in juegos ?? Enumerable.Empty<JuegoBarras>())
        {
            // Sets with no length or count are skipped before a line is created, so such a set
            // alone never adds an empty diameter line.
            if (j.LongitudPorBarraM <= 0 || j.Cantidad <= 0) continue;
            // Lines are keyed by the diameter label; the millimetre value comes from the first set
            // seen with that label.
            if (!dic.TryGetValue(j.Diametro, out var linea))
                dic[j.Diametro] = linea = new LineaBarras { Diametro = j.Diametro, DiametroMm = j.DiametroMm };
            double traslape = TraslapeM(j.DiametroMm, norma);
            // Laps per bar times the number of bars in the set; lap length and lap weight below
            // are derived from this total.
            int empalmes = EmpalmesPorBarra(j.LongitudPorBarraM, norma.LongitudComercialM, traslape) * j.Cantidad;
            linea.Piezas += j.Cantidad;
            linea.LongitudM += j.LongitudPorBarraM * j.Cantidad;
            linea.PesoKg += j.LongitudPorBarraM * j.Cantidad * j.PesoKgPorMetro;
            linea.EmpalmesNoModelados += empalmes;
            linea.LongitudEmpalmesM += empalmes * traslape;
            linea.PesoEmpalmesKg += empalmes * traslape * j.PesoKgPorMetro;
        }
        // Stock bars = ceiling((bar length + lap length) × (1 + waste) / stock length), with
        // negative waste treated as 0. The 1e-9 stops an exact multiple from rounding up through
        // floating error. E.g. 90 m, 5 % waste, 9 m stock gives 94.5 / 9 = 10.5, so 11 bars.
        foreach (var l in dic.Values)
            l.VarillasComerciales = norma.LongitudComercialM > 0
                ? (int)Math.Ceiling((l.LongitudM + l.LongitudEmpalmesM) * (1 + Math.Max(0, desperdicio)) / norma.LongitudComercialM - 1e-9)
                : 0;
        // Lines are sorted by millimetre diameter, with the label as an ordinal tie-break so the
        // order is stable.
        return dic.Values.OrderBy(l => l.DiametroMm).ThenBy(l => l.Diametro, StringComparer.Ordinal).ToList();
    }
}
