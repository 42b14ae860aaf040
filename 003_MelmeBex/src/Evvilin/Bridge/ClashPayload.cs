/*
 * Moves clash-test results as a '|'-delimited text file in the shared payload folder. Save writes
 * a version line and one K record per clash to a new file named with the choques prefix, and
 * returns its path. Load opens the file with full sharing, and Deserialize returns the clashes in
 * file order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Evvilin.Bridge
{
    /// <summary>Un choque de un ensayo de detección de interferencias.</summary>
    public sealed class ChoqueNavis
    {
        public string Prueba = string.Empty;
        public string Nombre = string.Empty;
        public string Estado = string.Empty;
        /// <summary>
        /// Written with at most six decimals, so finer distances are rounded.
        /// </summary>
        public double DistanciaM;
        public long IdA;
        public long IdB;
        public string Guid = string.Empty;
    }

    /// <summary>
    /// Intercambio por archivo para el coordinador de choques: el resultado de
    /// cada ensayo se escribe en un archivo de la carpeta compartida y se lee
    /// desde ella. El archivo tiene una línea por choque, campos separados por "|".
    /// </summary>
    public static class ClashPayload
    {
        /// <summary>
        /// Written as the first line; Deserialize skips it without checking it.
        /// </summary>
        public const int ProtocolVersion = 1;
        public const string Prefijo = "choques";

        /// <summary>Persiste los choques; devuelve la ruta o vacío si falló.</summary>
        public static string Save(IEnumerable<ChoqueNavis> choques)
        {
            // A null sequence throws inside Serialize; here that failure becomes an empty path.
            try
            {
                var folder = Path.Combine(BridgeChannel.RootFolder, "payload");
                Directory.CreateDirectory(folder);
                // A fresh Guid on each call keeps saves from overwriting each other.
                var path = Path.Combine(folder, Prefijo + "_" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(path, Serialize(choques), new UTF8Encoding(false));
                return path;
            }
            catch { return string.Empty; }
        }

        /// <summary>null si el archivo no existe o no se pudo leer.</summary>
        public static List<ChoqueNavis>? Load(string ruta)
        {
            try
            {
                if (string.IsNullOrEmpty(ruta) || !File.Exists(ruta)) return null;
                // FileShare completo: quien escribió el archivo puede seguir
                // teniéndolo abierto.
                string text;
                using (var stream = new FileStream(ruta, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    text = reader.ReadToEnd();
                return Deserialize(text);
            }
            catch { return null; }
        }

        public static string Serialize(IEnumerable<ChoqueNavis> choques)
        {
            var sb = new StringBuilder();
            sb.Append("V|").Append(ProtocolVersion).Append("\r\n");
            foreach (var c in choques)
            {
                sb.Append("K|").Append(S(c.Prueba)).Append('|').Append(S(c.Nombre)).Append('|')
                  .Append(S(c.Estado)).Append('|')
                  .Append(c.DistanciaM.ToString("0.######", CultureInfo.InvariantCulture)).Append('|')
                  .Append(c.IdA.ToString(CultureInfo.InvariantCulture)).Append('|')
                  .Append(c.IdB.ToString(CultureInfo.InvariantCulture)).Append('|')
                  .Append(S(c.Guid)).Append("\r\n");
            }
            return sb.ToString();
        }

        public static List<ChoqueNavis> Deserialize(string texto)
        {
            var lista = new List<ChoqueNavis>();
            // Null text gives an empty list.
            foreach (var crudo in (texto ?? string.Empty).Split('\n'))
            {
                var linea = crudo.TrimEnd('\r');
                // Only K lines count. Lines with fewer than eight fields are dropped, extra fields
                // are ignored, and unparsable numbers read as 0.
                if (!linea.StartsWith("K|", StringComparison.Ordinal)) continue;
                var p = linea.Split('|');
                if (p.Length < 8) continue;
                lista.Add(new ChoqueNavis
                {
                    Prueba = p[1],
                    Nombre = p[2],
                    Estado = p[3],
                    DistanciaM = double.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0,
                    IdA = long.TryParse(p[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var a) ? a : 0,
                    IdB = long.TryParse(p[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out var b) ? b : 0,
                    Guid = p[7],
                });
            }
            return lista;
        }

        /// <summary>
        /// Null becomes empty; '|' and line breaks are replaced so a value cannot shift fields or
        /// split a record.
        /// </summary>
        private static string S(string? s) =>
            (s ?? string.Empty).Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ').Trim();
    }
}
