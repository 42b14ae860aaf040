/*
 * Turns text lines of survey points into 3D points, keeping the file's coordinate system.
 * ParseLines picks a separator for each line, parses every field as an invariant-culture number
 * and passes the numbers to TryReadPoint. TryReadPoint decides whether a leading point-number
 * column is present and which coordinate comes first, taking this from the requested PointFormat
 * or guessing it under Auto. Unreadable lines only raise the ignored count, and the column label
 * produced most often becomes the layout report.
 */
using System.Collections.Generic;
using System.Linq;
using Addin.BrickPlacement;
using App.Resources;

namespace Finishes
{
    /// <summary>Lo que se leyó de un archivo de puntos, y lo que se saltó.</summary>
    public sealed class PointParseResult
    {
        /// <summary>Los puntos, en el mismo sistema de referencia que el archivo.</summary>
        public List<Vertex3D> Puntos { get; } = new List<Vertex3D>();

        /// <summary>Renglones que no se tomaron como punto — líneas vacías, comentarios o renglones que no se pudieron leer.</summary>
        public int Ignoradas { get; set; }

        /// <summary>Para mostrar qué orden de columnas se asumió (el más frecuente).</summary>
        public string Columnas { get; set; } = StringTable.DecodedString195();
    }

    /// <summary>
    /// Parsea archivos de puntos (CSV/TXT de coordenadas): una línea por punto separando las columnas por punto y coma,
    /// coma, tabuladores o espacios. El sistema de referencia <b>no</b> se convierte — queda el del archivo.
    /// </summary>
    public static class PointFileReader
    {
        /// <summary>Lee los renglones de puntos, con el orden de columnas elegido (las líneas en blanco y los comentarios cuentan como ignoradas).</summary>
        public static PointParseResult ParseLines(System.Collections.Generic.IEnumerable<string> lineas, PointFormat orden)
        {
            var salida = new PointParseResult();
            var usa = System.Globalization.CultureInfo.InvariantCulture;
            var frecuencias = new Dictionary<string, int>();
            foreach (var cruda in lineas)
            {
                var linea = cruda?.Trim() ?? StringTable.DecodedString195();
                // Blank lines and lines starting with either of the two table prefixes only add to
                // Ignoradas.
                if (linea.Length == 0 || linea.StartsWith(StringTable.ResourceString2341(), System.StringComparison.Ordinal) || linea.StartsWith(StringTable.GetCachedString924(), System.StringComparison.Ordinal))
                {
                    salida.Ignoradas++;
                    continue;
                }

                string[] partes;
                // Separators are tried in order: semicolon, then comma, then whitespace. With
                // semicolons, commas inside a field become decimal points, so "12,5;3,1" reads as
                // 12.5 and 3.1. With commas, decimals must use a point. Splitting on ; or , keeps
                // empty fields, while runs of whitespace collapse.
                if (linea.IndexOf(';') >= 0)
                {
                    partes = linea.Split(';').Select(s => s.Trim().Replace(',', '.')).ToArray();
                }
                else if (linea.IndexOf(',') >= 0)
                {
                    partes = linea.Split(',').Select(s => s.Trim()).ToArray();
                }
                else
                {
                    partes = linea.Split(new[] { '\t', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                }

                var numeros = new double?[partes.Length];
                for (var i = 0; i < partes.Length; i++)
                {
                    // Fields that fail to parse, or that parse to NaN or infinity, stay null. Text
                    // columns therefore leave gaps that TryReadPoint checks by position.
                    if (double.TryParse(partes[i], System.Globalization.NumberStyles.Float, usa, out var v) && !double.IsNaN(v) && !double.IsInfinity(v))
                    {
                        numeros[i] = v;
                    }
                }

                if (!TryReadPoint(numeros, orden, out var a, out var b, out var z, out var columnas))
                {
                    salida.Ignoradas++;
                    continue;
                }

                salida.Puntos.Add(new Vertex3D(a, b, z));
                frecuencias[columnas] = frecuencias.TryGetValue(columnas, out var n) ? n + 1 : 1;
            }

            if (frecuencias.Count > 0)
            {
                salida.Columnas = frecuencias.OrderByDescending(kv => kv.Value).First().Key;
            }

            return salida;
        }

        /// <summary>De un renglón de números en el orden del texto a (A, B, Z) con el orden lógico que se pidió.</summary>
        private static bool TryReadPoint(double?[] valores, PointFormat orden, out double a, out double b, out double z, out string columnas)
        {
            z = a = b = 0;
            columnas = StringTable.DecodedString195();
            // Under Auto, a non-numeric first field marks an identifier. Otherwise the first field
            // counts as an identifier only when at least four leading fields are numbers and the
            // first is a whole number below 100000 in magnitude. So "12 500000 4100000 35" has an
            // identifier, while "500000 4100000 35" does not.
            var conNumero = orden == PointFormat.PNEZD || orden == PointFormat.PENZD;
            if (orden == PointFormat.Auto)
            {
                if (valores.Length > 0 && !valores[0].HasValue)
                {
                    conNumero = true; // primera columna sin número: se toma como identificador del punto
                }
                else if (valores.Length >= 4 && valores[0].HasValue && valores[1].HasValue && valores[2].HasValue && valores[3].HasValue)
                {
                    conNumero = System.Math.Abs(valores[0].Value - System.Math.Round(valores[0].Value)) < 1e-9 && System.Math.Abs(valores[0].Value) < 100000;
                }
            }

            var i = conNumero ? 1 : 0;
            // Three numbers must follow the optional identifier; any further columns are ignored.
            if (valores.Length < i + 3 || !valores[i].HasValue || !valores[i + 1].HasValue || !valores[i + 2].HasValue)
            {
                return false;
            }

            var u = valores[i].Value;
            var v = valores[i + 1].Value;
            z = valores[i + 2].Value;
            bool esEn;
            switch (orden)
            {
                case PointFormat.PNEZD:
                case PointFormat.NEZ:
                    esEn = true;
                    break;
                case PointFormat.PENZD:
                case PointFormat.ENZ:
                    esEn = false;
                    break;
                default:
                    // The first value counts as the northing only when it is at least 1e6 and the
                    // second is below 1e6. For example, 4100000 then 500000 gives a = 500000 and b
                    // = 4100000.
                    esEn = System.Math.Abs(u) >= 1e6 && System.Math.Abs(v) < 1e6;
                    break;
            }

            // For the N-first layouts the pair swaps, so A always receives the E column and B the
            // N column.
            if (esEn)
            {
                b = u;
                a = v;
            }
            else
            {
                a = u;
                b = v;
            }

            columnas = (conNumero ? StringTable.GetCachedString5975() : StringTable.DecodedString195()) + (esEn ? StringTable.GetCachedString5977() : StringTable.GetCachedString5976());
            return true;
        }
    }
}
