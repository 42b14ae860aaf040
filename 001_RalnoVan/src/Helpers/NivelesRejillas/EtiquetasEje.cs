/*
 * Builds the next grid label from the previous one, either by incrementing a trailing number or by
 * advancing trailing letters the way spreadsheet columns advance. Serie chains Siguiente to build
 * a run of labels. SiguienteLibre keeps stepping until it reaches a label not already used,
 * comparing without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Helpers.NivelesRejillas;

/// <summary>
/// Numerar y letrar las rejillas: cuando se añaden líneas, la etiqueta se calca de la anterior
/// (la 1 → 2 → 3 y la A → B → C).
/// </summary>
public static class EtiquetasEje
{
    /// <summary>
    /// La etiqueta que sigue a <paramref name="etiqueta"/>: suma el último número que lleve
    /// (conservando los ceros, "M-01" → "M-02") y, sin número, avanza la última letra
    /// ("B" → "C", "AA" → "AB", "Z" → "AA"). Si no hay ni una ni otra, añade "1".
    /// </summary>
    public static string Siguiente(string? etiqueta)
    {
        string e = (etiqueta ?? "").Trim();
        if (e.Length == 0) return "1";

        // Walks back over trailing digits. A label that ends in digits always takes the numeric
        // rule, so "A1" becomes "A2" rather than stepping a letter.
        int i = e.Length;
        while (i > 0 && char.IsDigit(e[i - 1])) i--;
        // When the digits overflow long, the parse fails and the label falls through. Since it
        // ends in a digit no letters are found either, so "1" is appended.
        if (i < e.Length && long.TryParse(e.Substring(i), System.Globalization.NumberStyles.None,
                                          System.Globalization.CultureInfo.InvariantCulture, out long numero))
        {
            string digitos = e.Substring(i);
            string sig = (numero + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Padding keeps only the width: "09" becomes "10", and "99" becomes "100", so the
            // label grows when the number overflows its width.
            if (sig.Length < digitos.Length) sig = sig.PadLeft(digitos.Length, '0');
            return e.Substring(0, i) + sig;
        }

        int j = e.Length;
        while (j > 0 && EsLetraAscii(e[j - 1])) j--;
        // Example: "B" gives "C", "Az" gives "Ba" and "ZZ" gives "AAA".
        if (j < e.Length) return e.Substring(0, j) + SumarLetra(e.Substring(j));

        // Labels that end in neither digits nor ASCII letters, such as "B-" or "Ñ", get "1"
        // appended, so "B-" gives "B-1".
        return e + "1";
    }

    /// <summary>La serie de <paramref name="cantidad"/> etiquetas empezando en <paramref name="desde"/>: la base siempre va delante, "1" a "2".</summary>
    public static List<string> Serie(string? desde, int cantidad)
    {
        // A zero or negative cantidad gives an empty list.
        var lista = new List<string>(Math.Max(0, cantidad));
        string e = (desde ?? "").Trim();
        for (int i = 0; i < cantidad; i++)
        {
            lista.Add(e);
            e = Siguiente(e);
        }
        return lista;
    }

    /// <summary>
    /// Siguiente tras <paramref name="ultima"/> sin repetir las ya puestas: si el salto cae sobre
    /// una etiqueta ya usada, sigue hasta dar con una libre.
    /// </summary>
    public static string SiguienteLibre(string? ultima, IEnumerable<string> usadas, string siNoHay)
    {
        var ocupadas = new HashSet<string>(usadas.Where(u => u != null).Select(u => u.Trim()), StringComparer.OrdinalIgnoreCase);
        // With no previous label the search starts from siNoHay itself, which is also stepped
        // forward if it is taken.
        string e = string.IsNullOrWhiteSpace(ultima) ? siNoHay : Siguiente(ultima!);
        // The search stops after 2000 steps and then returns the last candidate even if that one
        // is taken.
        for (int i = 0; i < 2000 && ocupadas.Contains(e); i++) e = Siguiente(e);
        return e;
    }

    private static bool EsLetraAscii(char c) => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');

    /// <summary>"A" → "B", "Z" → "AA", conservando minúsculas.</summary>
    private static string SumarLetra(string letras)
    {
        char[] a = letras.ToCharArray();
        for (int i = a.Length - 1; i >= 0; i--)
        {
            char baseMayus = char.IsUpper(a[i]) ? 'A' : 'a';
            // Each position carries over within its own case. After a full carry, the new leading
            // letter takes the case of the first original letter.
            if (a[i] - baseMayus < 25) { a[i]++; return new string(a); }
            a[i] = baseMayus;
        }
        return (char.IsUpper(letras[0]) ? "A" : "a") + new string(a);
    }
}
