/*
 * Carries a quantity takeoff through a '|'-delimited text file in the shared payload folder. The
 * takeoff holds a project header, ordered rows and, for partial updates, a delta flag plus ids to
 * remove. Save writes Serialize's output to a new, uniquely named file with a caller-chosen prefix
 * and returns its path. Load reads the file back through ReadText, which falls back to Latin-1
 * when the bytes are not valid UTF-8, and Deserialize rebuilds the rows in file order. Each row's
 * Kind decides which fields are written, so the other fields of that row are lost on a round trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Evvilin.Bridge
{
    /// <summary>
    /// Un renglón del metrado según Kind: "T", "R" (varilla), "P" o "D" (partida).
    /// </summary>
    public sealed class MetradoRow
    {
        /// <summary>
        /// Kind picks the record layout; T, R and P have their own layouts and every other value is
        /// written as a D record.
        /// </summary>
        public string Kind = "D";
        /// <summary>
        /// Id is written for R, P and D rows; T rows carry only Item and Descripcion.
        /// </summary>
        public string Id = string.Empty;
        /// <summary>
        /// Item is written for T, R and P rows but not for D rows.
        /// </summary>
        public string Item = string.Empty;          // código de partida, "01.02.03"
        public string Descripcion = string.Empty;
        public string Unidad = string.Empty;
        public string Diametro = string.Empty;      // "3/8""
        /// <summary>
        /// Cantidad is written for R and D rows, Veces only for R, Total only for P, and Ancho and
        /// Alto only for D; all other fields are dropped.
        /// </summary>
        public double Cantidad;
        public double Largo;
        public double Ancho;
        public double Alto;
        public double Total;
        public double Veces;
    }

    /// <summary>
    /// Intercambio por archivo del metrado: se guarda el cálculo en la carpeta
    /// compartida y se vuelve a leer desde ella.
    /// El formato del archivo es texto plano con delimitador "|".
    /// </summary>
    public sealed class MetradoPayload
    {
        /// <summary>
        /// Written as the first line "V|1"; Deserialize skips the V line, so the version is not
        /// checked on read.
        /// </summary>
        public const int ProtocolVersion = 1;

        // Con EsDelta se escribe "M|delta"; los Id quitados van como "X|Id".
        public bool EsDelta;

        /// <summary>
        /// The header fields travel together in one H line; an H line with fewer than eight fields
        /// leaves all of them empty.
        /// </summary>
        public string Proyecto = string.Empty;
        public string Propietario = string.Empty;
        public string Ubicacion = string.Empty;
        public string Especialidad = string.Empty;
        public string Fecha = string.Empty;
        public string HechoPor = string.Empty;
        public string RevisadoPor = string.Empty;
        public List<MetradoRow> Rows { get; } = new List<MetradoRow>();
        /// <summary>
        /// Written as X lines whether or not EsDelta is set; empty ids are dropped on read.
        /// </summary>
        public List<string> RemovedIds { get; } = new List<string>();

        /// <summary>
        /// Lines are written with CRLF; Deserialize accepts either CRLF or LF.
        /// </summary>
        private const string NL = "\r\n";

        public static string PayloadFolder => Path.Combine(BridgeChannel.RootFolder, "payload");

        /// <summary>
        /// Persiste el metrado; devuelve la ruta del archivo o vacío si falló.
        /// </summary>
        public static string Save(MetradoPayload payload, string prefix = "metrado")
        {
            try
            {
                // A null payload returns an empty path, the same as any other failure.
                if (payload == null) return string.Empty;
                Directory.CreateDirectory(PayloadFolder);
                // Cleanup only matches names that start with "metrado", so files saved under any
                // other prefix are never removed by it.
                var path = Path.Combine(PayloadFolder, prefix + "_" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(path, Serialize(payload), Utf8);
                return path;
            }
            catch { return string.Empty; }
        }

        public static MetradoPayload? Load(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                // Read errors and a missing file both return null.
                return Deserialize(ReadText(path));
            }
            catch { return null; }
        }

        public static void Cleanup()
        {
            try
            {
                if (!Directory.Exists(PayloadFolder)) return;
                // Files last written more than ten minutes ago are deleted, and an error on a
                // single file does not stop the loop.
                var limite = DateTime.UtcNow.AddMinutes(-10);
                foreach (var f in Directory.GetFiles(PayloadFolder, "metrado*_*.txt"))
                {
                    try { if (File.GetLastWriteTimeUtc(f) < limite) File.Delete(f); } catch { }
                }
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // Serialización.
        // La primera línea es la versión del formato:
        //   V|1
        // Delta y Id quitados (opcionales):
        //   M|delta
        //   X|Id
        // Proyecto y obra:
        //   H|Proyecto|Propietario|Ubicacion|Especialidad|Fecha|HechoPor|RevisadoPor
        // Título:
        //   T|Item|Descripcion
        // Varilla:
        //   R|Id|Item|Descripcion|Diametro|Cantidad|Veces|Largo
        // Partida con medidas:
        //   D|Id|Descripcion|Cantidad|Largo|Ancho|Alto
        // Partida con total:
        //   P|Id|Item|Descripcion|Unidad|Total
        // Los campos numéricos se escriben con "0.######" e InvariantCulture.
        // ---------------------------------------------------------------
        public static string Serialize(MetradoPayload p)
        {
            var sb = new StringBuilder();
            sb.Append("V|").Append(ProtocolVersion).Append(NL);
            // The delta marker and the removed ids are written before the header.
            if (p.EsDelta) sb.Append("M|delta").Append(NL);
            foreach (var id in p.RemovedIds) sb.Append("X|").Append(S(id)).Append(NL);
            sb.Append("H|").Append(S(p.Proyecto)).Append('|')
              .Append(S(p.Propietario)).Append('|')
              .Append(S(p.Ubicacion)).Append('|')
              .Append(S(p.Especialidad)).Append('|')
              .Append(S(p.Fecha)).Append('|')
              .Append(S(p.HechoPor)).Append('|')
              .Append(S(p.RevisadoPor)).Append(NL);
            // Rows are written in list order, and Deserialize appends them in that same order.
            foreach (var r in p.Rows)
            {
                switch (r.Kind)
                {
                    case "T":
                        sb.Append("T|").Append(S(r.Item)).Append('|')
                          .Append(S(r.Descripcion)).Append(NL);
                        break;
                    case "R":
                        sb.Append("R|").Append(S(r.Id)).Append('|')
                          .Append(S(r.Item)).Append('|')
                          .Append(S(r.Descripcion)).Append('|')
                          .Append(S(r.Diametro)).Append('|')
                          .Append(D(r.Cantidad)).Append('|')
                          .Append(D(r.Veces)).Append('|')
                          .Append(D(r.Largo)).Append(NL);
                        break;
                    case "P":
                        sb.Append("P|").Append(S(r.Id)).Append('|')
                          .Append(S(r.Item)).Append('|')
                          .Append(S(r.Descripcion)).Append('|')
                          .Append(S(r.Unidad)).Append('|')
                          .Append(D(r.Total)).Append(NL);
                        break;
                    // An empty or unknown Kind is written as a D record and reads back as Kind
                    // "D".
                    default:
                        sb.Append("D|").Append(S(r.Id)).Append('|')
                          .Append(S(r.Descripcion)).Append('|')
                          .Append(D(r.Cantidad)).Append('|')
                          .Append(D(r.Largo)).Append('|')
                          .Append(D(r.Ancho)).Append('|')
                          .Append(D(r.Alto)).Append(NL);
                        break;
                }
            }
            return sb.ToString();
        }

        public static MetradoPayload Deserialize(string text)
        {
            var p = new MetradoPayload();
            if (string.IsNullOrEmpty(text)) return p;
            // Trimming '\r', spaces and tabs from each line accepts CRLF or LF files; the
            // individual fields are not trimmed.
            foreach (var line in text.Split('\n'))
            {
                var t = line.Trim('\r', ' ', '\t');
                if (t.Length == 0) continue;
                var f = t.Split('|');
                // Unknown tags, including the V version line, are ignored. Each tag checks its own
                // minimum field count, and shorter lines are dropped.
                switch (f[0])
                {
                    case "M":
                        // Any value other than "delta", compared case-insensitively, sets EsDelta
                        // to false.
                        if (f.Length >= 2) p.EsDelta = string.Equals(f[1], "delta", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "X":
                        if (f.Length >= 2 && f[1].Length > 0) p.RemovedIds.Add(f[1]);
                        break;
                    case "H":
                        // A later H line overwrites an earlier one.
                        if (f.Length >= 8)
                        {
                            p.Proyecto = f[1];
                            p.Propietario = f[2];
                            p.Ubicacion = f[3];
                            p.Especialidad = f[4];
                            p.Fecha = f[5];
                            p.HechoPor = f[6];
                            p.RevisadoPor = f[7];
                        }
                        break;
                    case "T":
                        if (f.Length >= 3)
                            p.Rows.Add(new MetradoRow
                            {
                                Kind = "T",
                                Item = f[1],
                                Descripcion = f[2],
                            });
                        break;
                    case "P":
                        if (f.Length >= 6)
                            p.Rows.Add(new MetradoRow
                            {
                                Kind = "P",
                                Id = f[1],
                                Item = f[2],
                                Descripcion = f[3],
                                Unidad = f[4],
                                Total = N(f[5]),
                            });
                        break;
                    case "D":
                        if (f.Length >= 7)
                            p.Rows.Add(new MetradoRow
                            {
                                Kind = "D",
                                Id = f[1],
                                Descripcion = f[2],
                                Cantidad = N(f[3]),
                                Largo = N(f[4]),
                                Ancho = N(f[5]),
                                Alto = N(f[6]),
                            });
                        break;
                    case "R":
                        if (f.Length >= 8)
                            p.Rows.Add(new MetradoRow
                            {
                                Kind = "R",
                                Id = f[1],
                                Item = f[2],
                                Descripcion = f[3],
                                Diametro = f[4],
                                Cantidad = N(f[5]),
                                Veces = N(f[6]),
                                Largo = N(f[7]),
                            });
                        break;
                }
            }
            return p;
        }

        /// <summary>
        /// Creates a new instance on each use; false leaves out the byte-order mark.
        /// </summary>
        private static Encoding Utf8 => new UTF8Encoding(false);

        private static string ReadText(string path)
        {
            // Los bytes no válidos en UTF-8 aparecen como U+FFFD; en ese caso
            // se relee el archivo en Latin-1, que acepta cualquier byte.
            var text = File.ReadAllText(path, new UTF8Encoding(false, throwOnInvalidBytes: false));
            // A file that holds U+FFFD as valid UTF-8 is also reread as Latin-1.
            if (text.IndexOf('\uFFFD') >= 0)
                text = File.ReadAllText(path, Encoding.GetEncoding(28591));
            return text;
        }

        /// <summary>
        /// Replaces '|' with '/' and line breaks with spaces, then trims, so a value cannot add
        /// fields or lines; "A|B" becomes "A/B".
        /// </summary>
        private static string S(string? s) =>
            string.IsNullOrEmpty(s) ? string.Empty
                : s!.Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ').Trim();

        /// <summary>
        /// NaN and infinities are written as 0. The format keeps at most six decimals and drops
        /// trailing zeros, so 2.5 gives "2.5" and 1.23456789 gives "1.234568", losing the digits
        /// past the sixth.
        /// </summary>
        private static string D(double v) =>
            (double.IsNaN(v) || double.IsInfinity(v) ? 0 : v).ToString("0.######", CultureInfo.InvariantCulture);

        /// <summary>
        /// Unparsable text reads as 0.
        /// </summary>
        private static double N(string s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }
}
