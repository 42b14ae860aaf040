/*
 * Compares strings by cutting them into alternating runs of digits and non-digits and comparing
 * run by run: numbers by value, text case-insensitively in the current culture.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Orden de partida natural: "1.10.1" va después de "1.9.2". La comparación de cadenas de siempre
    /// coloca el "10" antes que el "9" porque mira carácter a carácter.
    /// </summary>
    public sealed class ComparadorNatural : IComparer<string>
    {
        /// <summary>
        /// One shared instance is enough because the comparer keeps no state. OrdenPartidas uses it
        /// for every text key.
        /// </summary>
        public static readonly ComparadorNatural Instancia = new ComparadorNatural();

        private static readonly Regex Trozos = new Regex(@"\d+|\D+", RegexOptions.Compiled);

        public int Compare(string x, string y)
        {
            if (ReferenceEquals(x, y)) return 0;
            // Null sorts before any string.
            if (x == null) return -1;
            if (y == null) return 1;
            var a = Trozos.Matches(x);
            var b = Trozos.Matches(y);
            for (int i = 0; i < System.Math.Min(a.Count, b.Count); i++)
            {
                var ta = a[i].Value;
                var tb = b[i].Value;
                // A digit run too long for a long fails TryParse and is compared as text instead.
                int c;
                // Los tramos numéricos se comparan por valor ("9" < "10") y el resto sin distinguir
                // mayúsculas.
                if (char.IsDigit(ta[0]) && char.IsDigit(tb[0]) && long.TryParse(ta, out var na) && long.TryParse(tb, out var nb))
                    c = na.CompareTo(nb);
                else
                    c = string.Compare(ta, tb, System.StringComparison.CurrentCultureIgnoreCase);
                if (c != 0) return c;
            }
            // When all shared runs are equal, fewer runs comes first: "1.9" has three runs and
            // "1.9.2" has five, so "1.9" sorts first.
            return a.Count.CompareTo(b.Count);
        }
    }
}
