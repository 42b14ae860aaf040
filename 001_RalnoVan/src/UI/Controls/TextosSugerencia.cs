/*
 * Builds the localized help texts shown beside reinforcement suggestions. Each public method picks
 * a format string from Lang by key and fills its placeholders with numbers from a suggestion
 * object. Every number goes through N, so it is rounded and printed with a point as decimal
 * separator whatever the user's culture. The steel texts switch between a force-based format and a
 * minimum-based format, depending on whether the suggestion carries a source.
 */
using System.Globalization;
using RalnoVan.Localization;

namespace RalnoVan.UI.Controls;

/// <summary>
/// Textos de ayuda de las sugerencias de dimensionado REBAR, armados con los formatos
/// "Sug_..." de <see cref="Lang"/>.
/// </summary>
internal static class TextosSugerencia
{
    /// <summary>
    /// Rounds first, then formats with exactly that many decimals in the invariant culture, so
    /// N(3.14159, 2) gives "3.14" and N(20, 2) gives "20.00". Math.Round uses banker's rounding, so
    /// N(2.5) gives "2".
    /// </summary>
    private static string N(double valor, int decimales = 0) =>
        Math.Round(valor, decimales).ToString(decimales == 0 ? "0" : "0." + new string('0', decimales),
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Takes the minimum cover for the element type from ReglasBase and the modelled cover from the
    /// data, then hands both to the numeric overload, which shows them as whole millimetres.
    /// </summary>
    public static string Recubrimiento(TipoElemento tipo, DatosBase datos) =>
        Recubrimiento(ReglasBase.Recubrimiento(tipo), datos.RecubrimientoMm);

    public static string Recubrimiento(double minimoMm, double modeloMm) =>
        string.Format(Lang.Get("Sug_Recubrimiento"), N(minimoMm), N(modeloMm));

    public static string AceroViga(SugerenciaAcero s)
    {
        // A non-empty Fuente means the areas come from forces. The text then lists required and
        // placed area for top and bottom plus the minimum, all in cm² with two decimals, and
        // appends any warning after a single space.
        if (s.Fuente.Length > 0)
            return string.Format(Lang.Get("Sug_AceroVigaFuerzas"), s.Fuente, N(s.AsRequeridaSupCm2, 2),
                       N(s.AsColocadaCm2, 2), N(s.AsRequeridaInfCm2, 2), N(s.AsColocadaInfCm2, 2),
                       N(s.AsMinimaCm2, 2)) + (s.Advertencia.Length > 0 ? " " + s.Advertencia : "");

        // Without a source, a narrow section reports only the minimum area; otherwise ratios are
        // shown as percentages, so a Cuantia of 0.0125 prints as "1.25".
        return s.SeccionEstrecha
            ? string.Format(Lang.Get("Sug_AceroVigaEstrecha"), N(s.AsMinimaCm2, 2))
            : string.Format(Lang.Get("Sug_AceroViga"), N(s.AsColocadaCm2, 2), N(s.AsMinimaCm2, 2),
                N(s.Cuantia * 100, 2), N(s.CuantiaMaxima * 100, 2));
    }

    /// <summary>
    /// Same split as AceroViga: the force-based text adds the source, the required area and an
    /// optional warning, while the other shows only placed area, minimum and ratio.
    /// </summary>
    public static string AceroColumna(SugerenciaAceroColumna s) => s.Fuente.Length > 0
        ? string.Format(Lang.Get("Sug_AceroColumnaFuerzas"), s.Fuente, N(s.AsRequeridaCm2, 2),
              N(s.AsColocadaCm2, 2), N(s.AsMinimaCm2, 2), N(s.Cuantia * 100, 2))
            + (s.Advertencia.Length > 0 ? " " + s.Advertencia : "")
        : string.Format(Lang.Get("Sug_AceroColumna"), N(s.AsColocadaCm2, 2), N(s.AsMinimaCm2, 2),
              N(s.Cuantia * 100, 2));

    /// <summary>
    /// With no longitudinal bar the label is empty and 15.9 is passed to ReglasBase.AMm in its
    /// place; the result is shown with one decimal. The stirrup suggestion e is not read.
    /// </summary>
    public static string DiametroEstribo(BarraRebar? longitudinal, SugerenciaEstribos e) =>
        string.Format(Lang.Get("Sug_EstriboDiametro"), longitudinal?.Etiqueta ?? "",
            N(ReglasBase.AMm(longitudinal?.DiametroMm ?? 15.9), 1));

    public static string EstribosViga(SugerenciaEstribos e) =>
        string.Format(Lang.Get("Sug_EstribosViga"), N(e.ConfinadoMm), N(e.ZonaMm), N(e.CentralMm));

    public static string EstribosColumna(SugerenciaEstribos e) =>
        string.Format(Lang.Get("Sug_EstribosColumna"), N(e.ConfinadoMm), N(e.ZonaMm), N(e.CentralMm));

    public static string EstribosPlaca(SugerenciaEstribos e) =>
        string.Format(Lang.Get("Sug_EstribosPlaca"), N(e.ConfinadoMm), N(e.ZonaMm), N(e.CentralMm));

    public static string Pata(double mm) => string.Format(Lang.Get("Sug_Pata"), N(mm));

    public static string Desarrollo(double mm) => string.Format(Lang.Get("Sug_Desarrollo"), N(mm));

    /// <summary>
    /// Areas per metre keep two decimals, while the maximum spacing is shown as whole millimetres.
    /// </summary>
    public static string Malla(SugerenciaMalla m) => string.Format(Lang.Get("Sug_Malla"),
        N(m.AsColocadaCm2PorM, 2), N(m.AsMinimaCm2PorM, 2), N(m.SeparacionMaximaMm));

    public static string MallaMuro(SugerenciaMalla m, double cuantiaMinima) =>
        string.Format(Lang.Get("Sug_MallaMuro"), N(m.Cuantia * 100, 2), N(cuantiaMinima * 100, 2),
            N(m.SeparacionMaximaMm));

    public static string MallaPlaca(SugerenciaMalla m) =>
        string.Format(Lang.Get("Sug_MallaPlaca"), N(m.Cuantia * 100, 2), N(m.SeparacionMaximaMm));

    /// <summary>
    /// The layer count is itself a localized phrase, chosen by dos and inserted after the
    /// thickness.
    /// </summary>
    public static string Capas(double espesorMm, bool dos) =>
        string.Format(Lang.Get("Sug_Capas"), N(espesorMm), Lang.Get(dos ? "Sug_DosCapas" : "Sug_UnaCapa"));

    /// <summary>Distancia como mm enteros.</summary>
    public static string Mm(double valor) => N(valor);
}
