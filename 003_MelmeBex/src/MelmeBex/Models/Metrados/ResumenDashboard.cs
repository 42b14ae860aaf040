/*
 * Builds dashboard quantities from a complete takeoff, both as one overall total and as rows per
 * level. Every sum leaves out rows whose quantity source is "Sin dato". Sanitary and electrical
 * counts take only the rows that EsPuntoSanitario and EsPuntoElectrico accept, so Totales and
 * PorNivel count the same things. PorNivel adds each element to the row matching its level name
 * and sends unmatched elements to a catch-all row that is listed last.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Metrados;

/// <summary>Totales del metrado (solo las filas con cantidad conocida).</summary>
public sealed class TotalesMetrado
{
    public double VolumenConcreto { get; set; }
    public double PesoAcero { get; set; }
    public double AreaEncofrado { get; set; }
    public double AreaAlbanileria { get; set; }
    public int    Ladrillos { get; set; }
    public double AreaAcabados { get; set; }
    public int    UnidadesCarpinteria { get; set; }
    public int    PuntosSanitarios { get; set; }
    public double LongitudTuberiaSanitaria { get; set; }
    public int    PuntosElectricos { get; set; }
    public double LongitudConduit { get; set; }
    /// <summary>Elementos únicos del modelo, por ElementId y vínculo.</summary>
    public int    ElementosDelModelo { get; set; }
}

/// <summary>
/// Una fila del resumen por nivel: totales de concreto/acero/encofrado/albañilería/acabados y cantidades
/// de aparatos sanitarios y eléctricos asignados a un nivel.
/// </summary>
public sealed class FilaNivelResumen
{
    public string Nombre { get; set; } = "";
    public double Elevacion { get; set; }
    public double VolumenConcreto { get; set; }
    public double PesoAcero { get; set; }
    public double AreaEncofrado { get; set; }
    public double AreaAlbanileria { get; set; }
    public double AreaAcabados { get; set; }
    /// <summary>Cantidad de aparatos sanitarios (no metros de tubería).</summary>
    public int    CantidadSanitarias { get; set; }
    /// <summary>Cantidad de puntos/aparatos eléctricos (mismo criterio que sanitarios: cantidad, no sub-partidas).</summary>
    public int    CantidadElectricas { get; set; }

    /// <summary>
    /// A row has data when any of its seven quantities is positive; a row whose sums are all zero
    /// or negative is dropped from the PorNivel result.
    /// </summary>
    public bool TieneDatos => VolumenConcreto > 0 || PesoAcero > 0 || AreaEncofrado > 0 || AreaAlbanileria > 0 || AreaAcabados > 0 || CantidadSanitarias > 0 || CantidadElectricas > 0;
}

public static class ResumenDashboard
{
    /// <summary>
    /// Only the exact text "Sin dato" excludes an element; any other source value, null or empty
    /// included, is summed.
    /// </summary>
    public static bool Suma(ElementoBase e) => e.FuenteCantidad != "Sin dato";

    /// <summary>
    /// Los elementos "Aparato" son los puntos sanitarios; los demás tipos ("Tubería", "Accesorio")
    /// se suman aparte como longitud/cantidad.
    /// </summary>
    public static bool EsPuntoSanitario(ElementoSanitario s) => s.TipoElemento == "Aparato";

    /// <summary>Todo tipo no vacío que no sea Tubería, Cable, Tablero, Accesorio ni Caja de paso es un punto eléctrico.</summary>
    public static bool EsPuntoElectrico(ElementoElectrico e) =>
        !string.IsNullOrEmpty(e.TipoElemento)
        && e.TipoElemento is not ("Tubería" or "Cable" or "Tablero" or "Accesorio" or "Caja de paso");

    /// <summary>
    /// Finishes area adds plaster, paint and floor areas, and carpentry units add door, window and
    /// furniture counts. Pipe and conduit lengths take only rows typed "Tubería", which never count
    /// as points. The model element count is the number of distinct (ElementId, link) pairs, with a
    /// null link taken as empty. Unlike the other totals, it is not filtered by quantity source.
    /// </summary>
    public static TotalesMetrado Totales(MetradosCompletoDto m) => new()
    {
        VolumenConcreto       = m.Concreto.Where(Suma).Sum(e => e.Volumen),
        PesoAcero             = m.Acero.Where(Suma).Sum(e => e.PesoTotal),
        AreaEncofrado         = m.Encofrado.Where(Suma).Sum(e => e.AreaEncofrado),
        AreaAlbanileria       = m.Albanileria.Where(Suma).Sum(e => e.Area),
        Ladrillos             = m.Albanileria.Where(Suma).Sum(e => e.CantidadLadrillos),
        AreaAcabados          = m.Tarrajeo.Where(Suma).Sum(e => e.Area) + m.Pintura.Where(Suma).Sum(e => e.Area) + m.Pisos.Where(Suma).Sum(e => e.Area),
        UnidadesCarpinteria   = m.Puertas.Concat(m.Ventanas).Concat(m.Muebles).Where(Suma).Sum(e => e.Cantidad),
        PuntosSanitarios      = m.Sanitarios.Where(s => Suma(s) && EsPuntoSanitario(s)).Sum(s => s.Cantidad),
        LongitudTuberiaSanitaria = m.Sanitarios.Where(s => Suma(s) && s.TipoElemento == "Tubería").Sum(s => s.Longitud),
        PuntosElectricos      = m.Electricos.Where(e => Suma(e) && EsPuntoElectrico(e)).Sum(e => e.Cantidad),
        LongitudConduit       = m.Electricos.Where(e => Suma(e) && e.TipoElemento == "Tubería").Sum(e => e.Longitud),
        ElementosDelModelo    = m.TodosLosElementos.Select(e => (e.ElementId, e.Vinculo ?? "")).Distinct().Count()
    };

    /// <summary>
    /// Totales agrupados por nivel. Cada elemento aporta su cantidad a la fila de su
    /// <see cref="ElementoBase.Nivel"/>; los que no tienen nivel o cuyo nivel no está en la lista caen en la
    /// fila <paramref name="etiquetaSinNivel"/>, y los marcados "Sin dato" se descartan. Solo se devuelven
    /// las filas con datos, ordenadas por elevación.
    /// </summary>
    /// <param name="niveles">Los niveles a destacar: nombre interno (p.ej. "N+3.20") y su elevación.</param>
    public static List<FilaNivelResumen> PorNivel(
        MetradosCompletoDto m,
        IEnumerable<(string Nombre, double Elevacion)> niveles,
        string etiquetaSinNivel)
    {
        // Level names match by ordinal comparison; if a name appears twice in the input, the first
        // elevation given is kept.
        var filas = new Dictionary<string, FilaNivelResumen>(StringComparer.Ordinal);
        foreach (var (nombre, elevacion) in niveles)
            if (!filas.ContainsKey(nombre))
                filas[nombre] = new FilaNivelResumen { Nombre = nombre, Elevacion = elevacion };
        // This row is kept out of the elevation sort and appended after the level rows, so its
        // maximal elevation never decides its position.
        FilaNivelResumen? sinNivel = new() { Nombre = etiquetaSinNivel, Elevacion = double.MaxValue };

        // An element whose level is null, empty or not an exact match for a listed name is added
        // to the catch-all row.
        FilaNivelResumen de(ElementoBase e) =>
            !string.IsNullOrEmpty(e.Nivel) && filas.TryGetValue(e.Nivel, out var f) ? f : sinNivel!;

        // Each category adds to its own column; plaster, paint and floor areas all add to the same
        // AreaAcabados.
        foreach (var e in m.Concreto.Where(Suma)) de(e).VolumenConcreto += e.Volumen;
        foreach (var e in m.Acero.Where(Suma)) de(e).PesoAcero += e.PesoTotal;
        foreach (var e in m.Encofrado.Where(Suma)) de(e).AreaEncofrado += e.AreaEncofrado;
        foreach (var e in m.Albanileria.Where(Suma)) de(e).AreaAlbanileria += e.Area;
        foreach (var e in m.Tarrajeo.Where(Suma)) de(e).AreaAcabados += e.Area;
        foreach (var e in m.Pintura.Where(Suma)) de(e).AreaAcabados += e.Area;
        foreach (var e in m.Pisos.Where(Suma)) de(e).AreaAcabados += e.Area;
        // These columns count fixtures and electrical points, not lengths, so pipes, cables and
        // fittings never reach the per-level rows.
        foreach (var e in m.Sanitarios.Where(s => Suma(s) && EsPuntoSanitario(s))) de(e).CantidadSanitarias += e.Cantidad;
        foreach (var e in m.Electricos.Where(x => Suma(x) && EsPuntoElectrico(x))) de(e).CantidadElectricas += e.Cantidad;

        // Listed levels with no data are dropped. For example, with levels at 0.00 and 3.20 and
        // concrete only on the second, one level row is returned, followed by the catch-all row
        // only if unmatched elements added something.
        var resultado = filas.Values.Where(f => f.TieneDatos).OrderBy(f => f.Elevacion).ToList();
        if (sinNivel.TieneDatos) resultado.Add(sinNivel);
        return resultado;
    }
}
