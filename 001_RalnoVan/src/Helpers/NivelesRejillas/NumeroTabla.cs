/*
 * Reads elevation text typed into the level table as doubles and formats metres back into text.
 * Reading accepts a comma or a dot as the decimal mark and ignores spaces. The overload with an
 * exact value lets an untouched cell return its original number instead of the rounded text it
 * displayed. Metros and Cota produce the display text, and Cota adds the sign used on level
 * labels.
 */
using System;
using System.Globalization;

namespace RalnoVan.Helpers.NivelesRejillas;

/// <summary>
/// Convierte lo que se escribe en la tabla de niveles a número, y de vuelta a texto.
/// </summary>
public static class NumeroTabla
{
    /// <summary>
    /// Una cota es un desplazamiento: entre "1.60", "1,60" y "+1.60" no hay ninguna diferencia real,
    /// y seguir la convención de entrada (punto, con signo) evita líos al revisar.
    /// </summary>
    public static bool TryLeer(string? texto, out double valor)
    {
        valor = 0;
        if (texto == null || string.IsNullOrWhiteSpace(texto)) return false;

        // All spaces are removed and the Unicode minus and the decimal comma are normalised, so "
        // 1,60 " and "−1.60" both parse. A thousands separator is not handled: "1,600.5" becomes
        // "1.600.5" and fails.
        string limpio = texto.Trim().Replace(" ", "").Replace('−', '-').Replace(',', '.');
        // A leading ± is dropped, so the "±0.00" that Cota writes reads back as 0.
        if (limpio.StartsWith("±", StringComparison.Ordinal)) limpio = limpio.Substring(1);

        // Float style with the invariant culture also accepts exponents such as "1e3". NaN and
        // infinities are refused even when the parse itself succeeds.
        return double.TryParse(limpio, NumberStyles.Float, CultureInfo.InvariantCulture, out valor)
            && !double.IsNaN(valor) && !double.IsInfinity(valor);
    }

    /// <summary>
    /// Como <see cref="TryLeer(string?, out double)"/>, pero si el texto es exactamente el que salió
    /// del valor no se lo vuelve a leer: devuelve ese valor. El control de precisión muestra "0.005"
    /// como "0.00" y, sin esto, al abrir y cerrar sin tocar nada la casilla escribía "0.00" encima
    /// del "0.005" del plano — se veía perfecto y no era: el dato se tocaba sin tocarlo.
    /// </summary>
    public static bool TryLeer(string? texto, string? textoExacto, double exacto, out double valor)
    {
        // Only the typed text is trimmed before comparing, so textoExacto has to arrive already
        // trimmed.
        if (textoExacto != null && texto != null && texto.Trim() == textoExacto)
        {
            valor = exacto;
            return true;
        }
        return TryLeer(texto, out valor);
    }

    /// <summary>
    /// Metros con los decimales que el dato evidencia, sin arrastrar ceros.
    /// "1.6" se queda en 1.60, y "1.6125" no se adorna de más: hasta 4 decimales, el dato tal cual.
    /// </summary>
    public static string Metros(double m)
    {
        // Two decimals always show. Up to two more appear only when the value differs from its
        // two-decimal rounding by more than 1e-7. For example, 1.6 gives "1.60", 1.6125 gives
        // "1.6125" and 1.61257 gives "1.6126".
        string formato = Math.Abs(Math.Round(m, 2) - m) > 0.0000001 ? "0.00##" : "0.00";
        string texto = m.ToString(formato, CultureInfo.InvariantCulture);
        // A negative value that rounds to zero never reaches callers with a signed zero.
        return texto == "-0.00" ? "0.00" : texto;
    }

    /// <summary>"+1.60" o "-0.15": la forma en que se rotula un nivel.</summary>
    public static string Cota(double m)
    {
        // El existente que arranca a la altura del piso terminado muestra su desfase en ±0.00,
        // no "-0.00", que no es un signo que el usuario quiera.
        string magnitud = Metros(Math.Abs(m));
        // Only the magnitude is formatted, so a value that prints as "0.00", such as 0 or
        // -0.00003, is labelled with ± instead of a sign. By contrast, -0.004 prints as "-0.004".
        if (magnitud == "0.00") return "±0.00";
        return (m > 0 ? "+" : "-") + magnitud;
    }
}
