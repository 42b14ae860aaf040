/*
 * Reads named values from a tool call's argument element without throwing. Every reader first
 * checks that the element is an object and that the property exists. Numbers are accepted both as
 * JSON numbers and as numeric strings. Anything else falls back to null, a default or an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace MelmeBex.Mcp
{
    /// <summary>Lectura tolerante de los argumentos de una llamada a tool.</summary>
    internal static class Args
    {
        /// <summary>
        /// Only a JSON string counts here: a number 5, true or null all give null, not text.
        /// </summary>
        public static string Texto(JsonElement a, string nombre)
        {
            JsonElement v;
            return a.ValueKind == JsonValueKind.Object && a.TryGetProperty(nombre, out v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
        }

        /// <summary>Entero dentro de un rango, con valor por defecto si falta o no es válido.</summary>
        public static int Entero(JsonElement a, string nombre, int predeterminado, int min, int max)
        {
            // The value starts at the default and is always clamped, the default included. With a
            // default of 20 and a range of 1 to 100, "500" gives 100, 3.5 and a missing key give
            // 20, and -3 gives 1.
            int valor = predeterminado;
            JsonElement v;
            if (a.ValueKind == JsonValueKind.Object && a.TryGetProperty(nombre, out v))
            {
                int n;
                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out n)) valor = n;
                else { int p; if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out p)) valor = p; }
            }
            return Math.Max(min, Math.Min(max, valor));
        }

        /// <summary>
        /// Returns null rather than 0 when the value is absent or unreadable, so callers can tell
        /// "not given" apart from zero.
        /// </summary>
        public static long? Largo(JsonElement a, string nombre)
        {
            JsonElement v;
            if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(nombre, out v)) return null;
            long n;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out n)) return n;
            long p;
            if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out p)) return p;
            return null;
        }

        /// <summary>A number, or a numeric string read with the invariant culture; null when absent.</summary>
        public static double? Numero(JsonElement a, string nombre)
        {
            JsonElement v;
            if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(nombre, out v)) return null;
            if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
            double p;
            if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out p)) return p;
            return null;
        }

        /// <summary>
        /// Elements that are not whole numbers or numeric strings are dropped without notice, while
        /// order and duplicates are kept. For example [1,"2","x",3.5,1] gives [1,2,1]. A missing
        /// key or a non-array value gives an empty list.
        /// </summary>
        public static List<long> ListaDeLargos(JsonElement a, string nombre)
        {
            var lista = new List<long>();
            JsonElement v;
            if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(nombre, out v) || v.ValueKind != JsonValueKind.Array) return lista;
            foreach (var e in v.EnumerateArray())
            {
                long n;
                if (e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out n)) lista.Add(n);
                else { long p; if (e.ValueKind == JsonValueKind.String && long.TryParse(e.GetString(), out p)) lista.Add(p); }
            }
            return lista;
        }
    }
}
