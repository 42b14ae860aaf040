/*
 * Supplies sort keys for takeoff rows: a rank for the plumbing system, a diameter in millimetres
 * read from a size label, and a builder that chains such keys into one comparison, which can serve
 * as Agrupacion.Orden.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MelmeBex.Models.Metrados;

namespace MelmeBex.UI.Views.Metrados
{
  public static class OrdenMetrado
  {
    // Orden fijo del trabajo de metrado: AF, AC, Desagüe, Ventilación,
    // Pluvial, Contra Incendio y, al final, Hidrónico.
    private static readonly string[] Sistemas = {
      "Agua Fría", "Agua Caliente", "Desagüe", "Ventilación",
      "Pluvial", "Contra Incendio", "Hidrónico" };

    public static int Sistema(string sistema)
    {
      // An empty system ranks after every listed and unlisted one.
      if (string.IsNullOrEmpty(sistema)) return int.MaxValue;
      // A combined system ranks by its first part, so "Desagüe + Ventilación" gives 2. Names
      // missing from the list give 7.
      var primero = sistema.Split(new[] { " + " }, StringSplitOptions.None)[0];
      int i = Array.IndexOf(Sistemas, primero);
      return i >= 0 ? i : Sistemas.Length;
    }

    // Diámetro en mm de una etiqueta («da 4" x 75 mm», «135 x 135 mm»):
    // primero una medida en mm, luego una en pulgadas y, si no hay
    // ninguna, el primer número de la etiqueta.
    public static double DiametroMm(string etiqueta)
    {
      if (string.IsNullOrWhiteSpace(etiqueta)) return double.MaxValue;
      var t = etiqueta.Replace(',', '.');
      // A millimetre reading wins even when an inch size comes first. "da 4" x 75 mm" gives 75,
      // and "135 x 135 mm" gives 135 from its first side.
      var medida = Regex.Match(t, @"(\d+(?:\.\d+)?)\s*(?:x\s*\d+(?:\.\d+)?\s*)?mm",
        RegexOptions.IgnoreCase);
      if (medida.Success)
        return double.Parse(medida.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
      // Matches a whole number plus a fraction, or a decimal, before a double quote. For example,
      // 1 1/2" gives (1 + 0.5) × 25.4 = 38.1.
      var pulgada = Regex.Match(t, @"(?:(\d+)\s+)?(?:(\d+)/(\d+)|(\d+(?:\.\d+)?))\s*""");
      if (pulgada.Success)
      {
        double entero = pulgada.Groups[1].Success
          ? double.Parse(pulgada.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        double parcial = pulgada.Groups[2].Success
          ? double.Parse(pulgada.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)
            / double.Parse(pulgada.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture)
          : double.Parse(pulgada.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture);
        return (entero + parcial) * 25.4;
      }
      // This fallback number is returned without any unit conversion. A label with no digits gives
      // double.MaxValue and sorts last.
      var numero = Regex.Match(t, @"\d+(?:\.\d+)?");
      return numero.Success
        ? double.Parse(numero.Value, System.Globalization.CultureInfo.InvariantCulture)
        : double.MaxValue;
    }

    // Comparador compuesto: compara por cada clave en orden hasta que una
    // difiere; dos cadenas se comparan en orden natural.
    public static Comparison<T> Por<T>(params Func<T, IComparable>[] claves) => (a, b) =>
    {
      foreach (var clave in claves)
      {
        var va = clave(a);
        var vb = clave(b);
        // Non-string keys use the default comparer, where a null value sorts before any non-null
        // one. An empty key list makes every pair equal.
        int c = va is string sa && vb is string sb
          ? ComparadorNatural.Instancia.Compare(sa, sb)
          : Comparer<IComparable>.Default.Compare(va, vb);
        if (c != 0) return c;
      }
      return 0;
    };
  }
}
