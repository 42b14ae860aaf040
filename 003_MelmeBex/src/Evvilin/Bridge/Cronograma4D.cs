/*
 * Saves and loads construction schedule tasks as pipe-delimited text, one T line per task. Guardar
 * writes a new uniquely named file under the payload subfolder of BridgeChannel.RootFolder and
 * returns its path, and Cargar reads a file back through Deserializar. Both swallow errors,
 * reporting them only as an empty path or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Evvilin.Bridge
{
    public static class Cronograma4D
    {
        public const string SincronizacionPrefijo = "CJ4D:";

        public static string Guardar(IEnumerable<Tarea4D> tareas)
        {
            try
            {
                string text = Path.Combine(BridgeChannel.RootFolder, "payload");
                Directory.CreateDirectory(text);
                // A GUID in N format gives 32 hex digits without hyphens, so each call creates a
                // new file instead of overwriting one.
                string text2 = Path.Combine(text, "cronograma_" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(text2, Serializar(tareas), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                return text2;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static List<Tarea4D> Cargar(string ruta)
        {
            try
            {
                if (string.IsNullOrEmpty(ruta) || !File.Exists(ruta))
                {
                    return null;
                }
                return Deserializar(File.ReadAllText(ruta, System.Text.Encoding.UTF8));
            }
            catch
            {
                return null;
            }
        }

        public static string Serializar(IEnumerable<Tarea4D> tareas)
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            foreach (Tarea4D tarea in tareas)
            {
                // Line layout: T|code|name|start|end|type|cost|ids, the eight fields Deserializar
                // expects. Dates keep only the day, cost keeps two decimals, and zero or negative
                // ids are left out.
                stringBuilder.Append("T|").Append(S(tarea.Codigo)).Append('|')
                    .Append(S(tarea.Nombre))
                    .Append('|')
                    .Append(tarea.Inicio.ToString("yyyy-MM-dd", invariant))
                    .Append('|')
                    .Append(tarea.Fin.ToString("yyyy-MM-dd", invariant))
                    .Append('|')
                    .Append(S(tarea.Tipo))
                    .Append('|')
                    .Append(tarea.CostoTotal.ToString("0.##", invariant))
                    .Append('|')
                    .Append(string.Join(";", from id in tarea.Elementos
                                             where id > 0
                                             select id.ToString(invariant)))
                    .Append("\r\n");
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Lines with fewer than eight fields, another tag or an unreadable start date are skipped.
        /// A bad end date takes the start date, and an end before the start is raised to the start.
        /// </summary>
        public static List<Tarea4D> Deserializar(string texto)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            List<Tarea4D> list = new List<Tarea4D>();
            string[] array = (texto ?? string.Empty).Split('\n');
            foreach (string text in array)
            {
                string[] array2 = text.TrimEnd('\r').Split('|');
                if (array2.Length < 8 || array2[0] != "T")
                {
                    continue;
                }
                if (!DateTime.TryParseExact(array2[3], "yyyy-MM-dd", ci, DateTimeStyles.None, out var result))
                {
                    continue;
                }
                if (!DateTime.TryParseExact(array2[4], "yyyy-MM-dd", ci, DateTimeStyles.None, out var result2))
                {
                    result2 = result;
                }
                List<Tarea4D> obj = list;
                Tarea4D obj2 = new Tarea4D
                {
                    Codigo = array2[1],
                    Nombre = array2[2],
                    Inicio = result,
                    Fin = ((!(result2 < result)) ? result2 : result)
                };
                double result3;
                obj2.Tipo = array2[5];
                // An unreadable cost becomes 0.
                obj2.CostoTotal = (double.TryParse(array2[6], NumberStyles.Float, ci, out result3) ? result3 : 0.0);
                // Ids that fail to parse become 0 and are dropped with the non-positive ones, so
                // "12;0;x;34" gives 12 and 34.
                obj2.Elementos = (from x in array2[7].Split(new char[1] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                  select long.TryParse(x, NumberStyles.Integer, ci, out var result4) ? result4 : 0L into id
                                  where id > 0
                                  select id).ToList();
                obj.Add(obj2);
            }
            return list;
        }

        /// <summary>
        /// Same cleanup as on writing: '|' becomes '/' and line breaks become spaces, so a text
        /// cannot add fields or lines.
        /// </summary>
        private static string S(string s)
        {
            return (s ?? string.Empty).Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ')
                .Trim();
        }
    }
}
