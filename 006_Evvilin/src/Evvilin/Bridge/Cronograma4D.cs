/*
 * Saves lists of 4D tasks to a UTF-8 text file in the bridge's payload folder and reads them back.
 * Each task is one line of pipe-separated fields. Guardar serializes the tasks and returns the new
 * file's path, or an empty string on any error. Cargar returns null when the file is missing or
 * cannot be read. Deserializar skips lines it cannot use instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Evvilin.Bridge
{
    /// <summary>4D / cronograma: contrato y payloads planos para Navisworks y Revit.</summary>
    public static class Cronograma4D
    {
        public const string SincronizacionPrefijo = "CJ4D:";

        public static string Guardar(IEnumerable<Tarea4D> tareas)
        {
            try
            {
                var carpeta = Path.Combine(BridgeChannel.RootFolder, "payload");
                Directory.CreateDirectory(carpeta);
                // A fresh GUID name means each save creates a new file and never overwrites an
                // earlier schedule.
                var ruta = Path.Combine(carpeta, "cronograma_" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(ruta, Serializar(tareas), new UTF8Encoding(false));
                return ruta;
            }
            catch { return string.Empty; }
        }

        public static List<Tarea4D> Cargar(string ruta)
        {
            try
            {
                // Null marks a missing or unreadable file, while a readable file with no valid
                // lines gives an empty list.
                if (string.IsNullOrEmpty(ruta) || !File.Exists(ruta)) return null;
                return Deserializar(File.ReadAllText(ruta, Encoding.UTF8));
            }
            catch { return null; }
        }

        public static string Serializar(IEnumerable<Tarea4D> tareas)
        {
            var ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            foreach (var t in tareas)
            {
                // Record layout is T|code|name|start|end|type|cost|ids, with ids joined by ';'.
                // Text fields pass through S so they cannot break the record, and ids of zero or
                // less are dropped. The cost format "0.##" writes 1234.567 as "1234.57" and 10 as
                // "10".
                sb.Append("T|").Append(S(t.Codigo)).Append('|')
                  .Append(S(t.Nombre)).Append('|')
                  .Append(t.Inicio.ToString("yyyy-MM-dd", ci)).Append('|')
                  .Append(t.Fin.ToString("yyyy-MM-dd", ci)).Append('|')
                  .Append(S(t.Tipo)).Append('|')
                  .Append(t.CostoTotal.ToString("0.##", ci)).Append('|')
                  .Append(string.Join(";", t.Elementos.Where(id => id > 0).Select(id => id.ToString(ci)))).Append("\r\n");
            }
            return sb.ToString();
        }

        public static List<Tarea4D> Deserializar(string texto)
        {
            var ci = CultureInfo.InvariantCulture;
            var resultado = new List<Tarea4D>();
            // Splitting on '\n' and trimming '\r' accepts both CRLF and LF files.
            foreach (var linea in (texto ?? string.Empty).Split('\n'))
            {
                var c = linea.TrimEnd('\r').Split('|');
                // Fewer than eight fields or a tag other than "T" skips the line; extra fields are
                // ignored.
                if (c.Length < 8 || c[0] != "T") continue;
                if (!DateTime.TryParseExact(c[3], "yyyy-MM-dd", ci, DateTimeStyles.None, out var inicio)) continue;
                // An unparsable end date is left at default and becomes the start date, and an end
                // before the start is clamped to the start below.
                DateTime.TryParseExact(c[4], "yyyy-MM-dd", ci, DateTimeStyles.None, out var fin);
                if (fin == default(DateTime)) fin = inicio;
                resultado.Add(new Tarea4D
                {
                    Codigo = c[1],
                    Nombre = c[2],
                    Inicio = inicio,
                    Fin = fin < inicio ? inicio : fin,
                    Tipo = c[5],
                    CostoTotal = double.TryParse(c[6], NumberStyles.Float, ci, out var cost) ? cost : 0,
                    Elementos = c[7].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => { return long.TryParse(x, NumberStyles.Integer, ci, out var n) ? n : 0L; })
                        .Where(id => id > 0).ToList()
                });
            }
            return resultado;
        }

        /// <summary>
        /// Pipes become '/' and line breaks become spaces, so one task always stays on one line
        /// with eight fields.
        /// </summary>
        private static string S(string s) { return (s ?? string.Empty).Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ').Trim(); }
    }
}
