/*
 * Saves and reloads per-model analysis force envelopes as pipe-delimited text files under the
 * user's application-data folder. Ruta turns a model name into a path, Guardar serializes a
 * ResultadosModelo and writes it, and Cargar reads it back through Deserializar. Cargar keeps a
 * process-wide cache keyed by path and checked against the file's last-write time, so reloading an
 * unchanged file skips parsing. Serializar and Deserializar share one layout: an O header line,
 * then one E line of fourteen fields per element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Evvilin.Bridge
{
    public static class ResultadosEtabs
    {
        public static string Carpeta
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVVILIN", "Resultados");
            }
        }

        /// <summary>
        /// Replaces characters that are invalid in file names with '_', trims, drops a trailing
        /// .rvt and falls back to "Modelo" when nothing is left; for example "Torre A/B.rvt"
        /// becomes Torre A_B.txt in Carpeta. The empty check runs after the extension is removed,
        /// so a name of only ".rvt" also falls back.
        /// </summary>
        public static string Ruta(string modelo)
        {
            string text = new string((from c in modelo ?? string.Empty
                                      select (!Path.GetInvalidFileNameChars().Contains(c)) ? c : '_').ToArray()).Trim();
            if (text.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(0, text.Length - 4);
            }
            if (text.Length == 0)
            {
                text = "Modelo";
            }
            return Path.Combine(ResultadosEtabs.Carpeta, text + ".txt");
        }

        /// <summary>
        /// Creates the folder if needed and overwrites any earlier file for the model, using UTF-8
        /// without a byte-order mark. The cache is left alone; Cargar sees the new last-write time.
        /// </summary>
        public static string Guardar(string modelo, ResultadosModelo r)
        {
            string text = Ruta(modelo);
            Directory.CreateDirectory(ResultadosEtabs.Carpeta);
            File.WriteAllText(text, Serializar(r), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            return text;
        }

        /// <summary>
        /// Returns null both for a missing file and when any step throws.
        /// </summary>
        public static ResultadosModelo Cargar(string modelo)
        {
            try
            {
                string text = Ruta(modelo);
                if (!File.Exists(text))
                {
                    return null;
                }
                DateTime lastWriteTimeUtc = File.GetLastWriteTimeUtc(text);
                lock (ResultadosEtabs._cache)
                {
                    // A hit needs the stored timestamp to equal the file's current one; every hit
                    // returns the same instance, so changes a caller makes to it are seen by later
                    // callers.
                    if (ResultadosEtabs._cache.TryGetValue(text, out (DateTime _t, ResultadosModelo _m) tuple) && tuple._t == lastWriteTimeUtc)
                    {
                        return tuple._m;
                    }
                }
                string text2;
                // Sharing read, write and delete lets the read go ahead while another handle has
                // the file open.
                using (FileStream fileStream = new FileStream(text, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    using (StreamReader streamReader = new StreamReader(fileStream, Encoding.UTF8))
                    {
                        text2 = streamReader.ReadToEnd();
                    }
                }
                ResultadosModelo result = ResultadosEtabs.Deserializar(text2);
                // The lock is not held while reading, so two threads may both parse the file; the
                // last one here stores its result.
                lock (ResultadosEtabs._cache)
                {
                    ResultadosEtabs._cache[text] = (lastWriteTimeUtc, result);
                }
                return result;
            }
            catch
            {
                return null;
            }
        }

        public static string Serializar(ResultadosModelo r)
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            StringBuilder stringBuilder = new StringBuilder();
            // Header: O|program|analysis file|UTC time ending in Z|combination count.
            // ToUniversalTime treats an Unspecified time as local before converting.
            stringBuilder.Append("O|").Append(ResultadosEtabs.S(r.Programa)).Append('|')
                .Append(ResultadosEtabs.S(r.ArchivoAnalisis))
                .Append('|')
                .Append(r.FechaUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", invariant))
                .Append('|')
                .Append(r.Combinaciones)
                .Append("\r\n");
            // Ascending Id order makes the same model always produce the same text.
            foreach (EnvolventeElemento item in r.Elementos.Values.OrderBy((EnvolventeElemento x) => x.Id))
            {
                stringBuilder.Append("E|").Append(item.Id.ToString(invariant)).Append('|')
                    .Append(ResultadosEtabs.S(item.Etiqueta));
                double[] array = new double[8]
                {
                    item.PuCompresionKN,
                    item.PuTraccionKN,
                    item.Vu2KN,
                    item.Vu3KN,
                    item.MuPositivoKNm,
                    item.MuNegativoKNm,
                    item.Mu2KNm,
                    item.TuKNm
                };
                foreach (double value in array)
                {
                    // At most three decimals with a dot, e.g. 123.45678 is written as 123.457, so
                    // reloaded values can differ slightly.
                    stringBuilder.Append('|').Append(value.ToString("0.###", invariant));
                }
                stringBuilder.Append('|').Append(ResultadosEtabs.S(item.ComboMomento)).Append('|')
                    .Append(ResultadosEtabs.S(item.ComboCortante))
                    .Append('|')
                    .Append(ResultadosEtabs.S(item.ComboAxial))
                    .Append("\r\n");
            }
            return stringBuilder.ToString();
        }

        public static ResultadosModelo Deserializar(string texto)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            ResultadosModelo resultadosModelo = new ResultadosModelo();
            // Splitting on '\n' and trimming '\r' accepts CRLF and LF endings; lines that match
            // neither record type are skipped.
            string[] array = (texto ?? string.Empty).Split('\n');
            foreach (string text in array)
            {
                string[] a = text.TrimEnd('\r').Split('|');
                if (a.Length >= 5 && a[0] == "O")
                {
                    resultadosModelo.Programa = a[1];
                    resultadosModelo.ArchivoAnalisis = a[2];
                    if (DateTime.TryParse(a[3], ci, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var result))
                    {
                        resultadosModelo.FechaUtc = result;
                    }
                    // int.TryParse sets the field to 0 on failure, so a bad count replaces any
                    // earlier value.
                    int.TryParse(a[4], NumberStyles.Integer, ci, out resultadosModelo.Combinaciones);
                }
                else
                {
                    // A later E line with the same id replaces the earlier element.
                    if (a.Length < 14 || a[0] != "E" || !long.TryParse(a[1], NumberStyles.Integer, ci, out var id))
                    {
                        continue;
                    }
                    double Num(int i)
                    {
                        double result2 = 0.0;
                        double.TryParse(a[i], NumberStyles.Float, ci, out result2);
                        return result2;
                    }
                    resultadosModelo.Elementos[id] = new EnvolventeElemento
                    {
                        Id = id,
                        Etiqueta = a[2],
                        PuCompresionKN = Num(3),
                        PuTraccionKN = Num(4),
                        Vu2KN = Num(5),
                        Vu3KN = Num(6),
                        MuPositivoKNm = Num(7),
                        MuNegativoKNm = Num(8),
                        Mu2KNm = Num(9),
                        TuKNm = Num(10),
                        ComboMomento = a[11],
                        ComboCortante = a[12],
                        ComboAxial = a[13]
                    };
                }
            }
            return resultadosModelo;
        }

        /// <summary>
        /// Keeps free text within one field and one line: '|' becomes '/', CR and LF become spaces,
        /// so "A|B" is written as "A/B".
        /// </summary>
        private static string S(string s)
        {
            return (s ?? string.Empty).Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ')
                .Trim();
        }

        /// <summary>
        /// Maps a path, compared without regard to case, to the last-write time seen when it was
        /// parsed and the parsed model; every access takes its lock.
        /// </summary>
        private static readonly Dictionary<string, (DateTime, ResultadosModelo)> _cache = new Dictionary<string, (DateTime, ResultadosModelo)>(StringComparer.OrdinalIgnoreCase);
    }
}
