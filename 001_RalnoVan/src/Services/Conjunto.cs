/*
 * The ids of the bars a tie holds, written as the last '|' field of the tie's data record
 * ("12,34") and read back from a whole record; a suffix after ';' is ignored.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalnoVan.Services
{
    public static class Conjunto
    {
        public static string Escribir(IEnumerable<long> ids) =>
            string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));

        public static IEnumerable<long> Leer(string registro)
        {
            if (string.IsNullOrEmpty(registro)) yield break;
            string campo = registro.Substring(registro.LastIndexOf('|') + 1);
            int fin = campo.IndexOf(';');
            if (fin >= 0) campo = campo.Substring(0, fin);
            foreach (string t in campo.Split(','))
                if (long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
                    yield return id;
        }
    }
}
