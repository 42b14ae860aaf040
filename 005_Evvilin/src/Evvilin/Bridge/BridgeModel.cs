/*
 * Keeps the bridge's frames, areas, deleted IDs, levels and loads in memory and moves them through
 * a line-based text file with one record per line. Save writes a uniquely named file under the
 * payload folder and returns its path. Load reads that file back through Deserialize, and Cleanup
 * removes files older than ten minutes. Each record is a letter tag (F, A, D, N or Q) followed by
 * '|'-separated fields, with numbers written in invariant, round-trip form. Deserialize accepts
 * shorter records by defaulting the missing trailing fields, and ObjectName and IdFromName map IDs
 * to and from "R"+ID object names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Evvilin.Bridge
{
    /// <summary>
    /// Modelo del puente persistido en texto: frames, areas, elementos borrados, niveles y cargas
    /// que se envian a ETABS para su modelado y analisis.
    /// </summary>
    public sealed class BridgeModel
    {
        public List<BridgeFrame> Frames { get; } = new List<BridgeFrame>();
        public List<BridgeArea> Areas { get; } = new List<BridgeArea>();
        public List<long> Deleted { get; } = new List<long>();

        /// <summary>Niveles CSI (terreno natural, excavado, subrasante, rellenado): (nombre, cota Civil 3D m). Se crean como
        /// Stories del modelo ETABS.</summary>
        public List<(string Nombre, double Cota)> Niveles { get; } = new List<(string, double)>();

        /// <summary>Cargas del puente (patron CM/CV): uniformes sobre las losas y lineales sobre frames.</summary>
        public List<CargaPuente> Cargas { get; } = new List<CargaPuente>();

        /// <summary>Cantidad total de elementos del modelo: frames, areas y borrados.</summary>
        public int Count => Frames.Count + Areas.Count + Deleted.Count;

        /// <summary>Nombre del objeto en ETABS y clave de identidad: "R" seguido del ID.</summary>
        public static string ObjectName(long id)
            => "R" + id.ToString(CultureInfo.InvariantCulture);

        /// <summary>Recupera el ID a partir del nombre de un objeto de Analysis Model.</summary>
        public static long IdFromName(string? name)
        {
            // Anything shorter than two characters, or not starting with R or r, yields 0, which
            // the rest of the code treats as no ID; Deserialize likewise drops deleted IDs that
            // are not positive.
            if (string.IsNullOrEmpty(name) || name!.Length < 2
                || (name[0] != 'R' && name[0] != 'r')) return 0;
            // NumberStyles.None rejects signs, spaces and separators, so "R123" gives 123 and
            // "r45" gives 45, while "R-5", "R 7" or "R12a" give 0.
            return long.TryParse(name.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : 0;
        }

        // ---------------- persistencia del paquete ----------------

        /// <summary>Carpeta donde viaja el paquete del modelo.</summary>
        public static string PayloadFolder =>
            System.IO.Path.Combine(BridgeChannel.RootFolder, "payload");

        /// <summary>Escribe el modelo en un archivo propio; devuelve su ruta.</summary>
        public static string Save(BridgeModel model)
        {
            try
            {
                Directory.CreateDirectory(PayloadFolder);
                // A fresh GUID per file lets several packages sit in the folder without
                // overwriting each other, and the returned path is the only way to find this one
                // again.
                string path = System.IO.Path.Combine(PayloadFolder, "model_" + Guid.NewGuid().ToString("N") + ".txt");
                // The file is written as UTF-8 without a byte-order mark. Any failure while
                // creating the folder or writing makes Save return an empty string instead of
                // throwing.
                File.WriteAllText(path, Serialize(model), new UTF8Encoding(false));
                return path;
            }
            catch { return string.Empty; }
        }

        /// <summary>Lee un modelo desde un archivo. Devuelve <c>null</c> si no se puede.</summary>
        public static BridgeModel? Load(string? path)
        {
            try
            {
                // A missing path or file gives null, and so does any read error. Malformed
                // contents do not, since Deserialize turns unreadable numbers into 0.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                return Deserialize(File.ReadAllText(path));
            }
            catch { return null; }
        }

        /// <summary>Borra los paquetes con mas de 10 minutos de antiguedad.</summary>
        public static void Cleanup()
        {
            try
            {
                if (!Directory.Exists(PayloadFolder)) return;
                // Age is judged by last write time in UTC, so a package written less than ten
                // minutes ago survives even if it was already read.
                DateTime corte = DateTime.UtcNow.AddMinutes(-10);
                foreach (string archivo in Directory.GetFiles(PayloadFolder, "model_*.txt"))
                {
                    // Each file is deleted inside its own try, so one locked file does not stop
                    // the rest from being removed.
                    try { if (File.GetLastWriteTimeUtc(archivo) < corte) File.Delete(archivo); }
                    catch { /* si sigue en uso se queda para la proxima vez */ }
                }
            }
            catch { /* la limpieza nunca debe estorbar */ }
        }

        public static string Serialize(BridgeModel m)
        {
            var sb = new StringBuilder();
            // Frame record: F, both end points, depth, width, section (RC30x30 when empty), ID,
            // angle, the steel-profile flag as 1/0, then the six material cells. Deserialize reads
            // the same positions back.
            foreach (BridgeFrame f in m.Frames)
                sb.Append("F|").Append(D(f.X1)).Append('|').Append(D(f.Y1)).Append('|').Append(D(f.Z1)).Append('|')
                  .Append(D(f.X2)).Append('|').Append(D(f.Y2)).Append('|').Append(D(f.Z2)).Append('|')
                  .Append(D(f.Depth)).Append('|').Append(D(f.Width)).Append('|').Append(Clean(f.Section, "RC30x30"))
                    .Append('|').Append(f.Id.ToString(CultureInfo.InvariantCulture))
                    .Append('|').Append(D(f.Angle)).Append('|').Append(f.PerfilAcero ? '1' : '0')
                    .Append('|').Append(Mat(f.Material)).Append('\n');
            // Area record: comma-separated X, Y and Z lists, then ID, section, thickness, wall
            // flag and material. The three lists are written independently, so their lengths stay
            // exactly as given.
            foreach (BridgeArea a in m.Areas)
                sb.Append("A|").Append(Join(a.X)).Append('|').Append(Join(a.Y)).Append('|').Append(Join(a.Z))
                  .Append('|').Append(a.Id.ToString(CultureInfo.InvariantCulture))
                  .Append('|').Append(Clean(a.Section, string.Empty)).Append('|').Append(D(a.Thickness))
                  .Append('|').Append(a.IsWall ? '1' : '0')
                  .Append('|').Append(Mat(a.Material)).Append('\n');
            // Deleted IDs are written bare. The F, A, D, N, Q order does not matter on reading,
            // because each line is dispatched by its tag.
            foreach (long id in m.Deleted)
                sb.Append("D|").Append(id.ToString(CultureInfo.InvariantCulture)).Append('\n');
            // Cada nivel se escribe como "N|nombre|cota" en una sola linea.
            foreach (var (Nombre, Cota) in m.Niveles)
                sb.Append("N|").Append(Clean(Nombre, "Nivel")).Append('|').Append(D(Cota)).Append('\n');
            // Load record: ID, pattern (CM when empty), value, start and end fractions, linear
            // flag and origin text.
            foreach (CargaPuente c in m.Cargas)
                sb.Append("Q|").Append(c.Id.ToString(CultureInfo.InvariantCulture)).Append('|')
                  .Append(Clean(c.Patron, "CM")).Append('|').Append(D(c.Valor)).Append('|')
                  .Append(D(c.Desde)).Append('|').Append(D(c.Hasta)).Append('|')
                  .Append(c.EsLineal ? '1' : '0').Append('|').Append(Clean(c.Origen, string.Empty)).Append('\n');
            return sb.ToString();
        }

        public static BridgeModel Deserialize(string text)
        {
            var m = new BridgeModel();
            // Null or empty text gives an empty model rather than null.
            if (string.IsNullOrEmpty(text)) return m;
            foreach (string raw in text.Split('\n'))
            {
                // Trimming also strips a trailing carriage return, so files with CRLF line ends
                // split the same way; lines with unknown tags or too few fields are skipped
                // silently.
                string line = raw.Trim();
                if (line.Length == 0) continue;
                string[] p = line.Split('|');
                // Only the first ten fields are required. ID, angle, steel flag and material are
                // optional trailing fields that fall back to 0, false and a default material. The
                // section is taken as written, without the fallback Serialize applies.
                if (p[0] == "F" && p.Length >= 10)
                {
                    m.Frames.Add(new BridgeFrame
                    {
                        X1 = P(p[1]), Y1 = P(p[2]), Z1 = P(p[3]),
                        X2 = P(p[4]), Y2 = P(p[5]), Z2 = P(p[6]),
                        Depth = P(p[7]), Width = P(p[8]), Section = p[9],
                        Id = p.Length >= 11 ? L(p[10]) : 0,
                        Angle = p.Length >= 12 ? P(p[11]) : 0,
                        PerfilAcero = p.Length >= 13 && p[12] == "1",
                        Material = LeerMat(p, 13),
                    });
                }
                else if (p[0] == "A" && p.Length >= 4)
                {
                    // An area needs only its three coordinate lists, and the rest defaults when
                    // absent. Its material starts at field 8, against 13 for frames.
                    m.Areas.Add(new BridgeArea
                    {
                        X = Arr(p[1]), Y = Arr(p[2]), Z = Arr(p[3]),
                        Id = p.Length >= 5 ? L(p[4]) : 0,
                        Section = p.Length >= 6 ? p[5] : string.Empty,
                        Thickness = p.Length >= 7 ? P(p[6]) : 0,
                        IsWall = p.Length >= 8 && p[7] == "1",
                        Material = LeerMat(p, 8),
                    });
                }
                else if (p[0] == "Q" && p.Length >= 8)
                    m.Cargas.Add(new CargaPuente
                    {
                        Id = L(p[1]), Patron = p[2], Valor = P(p[3]), Desde = P(p[4]), Hasta = P(p[5]),
                        EsLineal = p[6] == "1", Origen = p[7],
                    });
                else if (p[0] == "N" && p.Length >= 3) m.Niveles.Add((p[1], P(p[2])));
                else if (p[0] == "D" && p.Length >= 2)
                {
                    // Unparseable or non-positive IDs are skipped, so a D line never adds 0 to the
                    // list.
                    long did = L(p[1]);
                    if (did > 0) m.Deleted.Add(did);
                }
            }
            return m;
        }

        // ---------------- materiales del puente ----------------

        /// <summary>Serializa un material en 6 celdas: nombre, tipo, f'c, E, gamma, nu.</summary>
        private static string Mat(MaterialPuente m)
            => Clean(m.Nombre, string.Empty) + "|" + Clean(m.Tipo, string.Empty) + "|" + D(m.ResistenciaKPa)
             + "|" + D(m.ElasticidadKPa) + "|" + D(m.PesoKNm3) + "|" + D(m.Poisson);

        /// <summary>
        /// The material is read only when all six cells from index i exist. With even one cell
        /// missing, the whole material is a fresh default, never a partial one.
        /// </summary>
        private static MaterialPuente LeerMat(string[] p, int i)
            => p.Length >= i + 6
                ? new MaterialPuente
                  {
                      Nombre = p[i], Tipo = p[i + 1], ResistenciaKPa = P(p[i + 2]),
                      ElasticidadKPa = P(p[i + 3]), PesoKNm3 = P(p[i + 4]), Poisson = P(p[i + 5]),
                  }
                : new MaterialPuente();

        /// <summary>Resistencia en kPa deducida del nombre del material, o 0 si no trae clase
        /// reconocible. Acero: "grado 60" (4200 kgf/cm2), "A36" (250 MPa) o fy en kgf/cm2.
        /// Concreto: f'c en kgf/cm2. Ambos aceptan valores con unidad MPa o ksi.</summary>
        public static double ResistenciaDesdeNombre(string? nombre, bool acero)
        {
            // The result is in kPa. The name is lowercased and decimal commas become points, so
            // "F'c 24,5 MPa" reads as 24.5 MPa and gives 24500.
            if (string.IsNullOrWhiteSpace(nombre)) return 0;
            string t = nombre!.ToLowerInvariant().Replace(',', '.');
            // Named steel grades win over any number in the text. Grade 60 is 4200 × 98.0665 ≈
            // 411879 kPa, and A36 is 250000 kPa.
            if (acero && (t.Contains("grado 60") || t.Contains("gr 60") || t.Contains("gr.60") || t.Contains("grade 60")))
                return 4200.0 * 98.0665;
            if (acero && (t.Contains("a36") || t.Contains("a-36")))
                return 250000;
            // Each number with an optional unit is tried in order, and the first that fits a range
            // is returned; a number with no unit or with "kg" is read as kgf/cm2. Example:
            // concrete "f'c 210 kg/cm2" gives 210 × 98.0665 = 20593.965 kPa, and "28 MPa" gives
            // 28000.
            foreach (Match m in Regex.Matches(t, @"(\d+(?:\.\d+)?)\s*(mpa|kg|ksi)?"))
            {
                if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) continue;
                string u = m.Groups[2].Value;
                // A value that has a unit but falls outside that unit's range is still checked
                // against the kgf/cm2 ranges below before the next number is tried.
                if (u == "mpa" && v >= 10 && v <= (acero ? 700 : 100)) return v * 1000; // MPa ahora en kPa
                if (u == "ksi" && v >= 2 && v <= (acero ? 100 : 15)) return v * 6894.76;
                // f'c en kgf/cm2 (140 a 700)
                if (!acero && v >= 140 && v <= 700) return v * 98.0665;
                // fy en kgf/cm2 (2400 a 7000)
                if (acero && v >= 2400 && v <= 7000) return v * 98.0665;
            }
            return 0;
        }

        /// <summary>
        /// Keeps a free-text field from breaking the record layout: '|' becomes '_' and line breaks
        /// become spaces. Null or empty text becomes the fallback.
        /// </summary>
        private static string Clean(string? s, string fallback)
            => string.IsNullOrEmpty(s) ? fallback : s!.Replace('|', '_').Replace('\n', ' ').Replace('\r', ' ');
        /// <summary>
        /// The round-trip "R" format with the invariant culture lets P parse back the same double
        /// whatever the machine's decimal separator.
        /// </summary>
        private static string D(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// Unparseable text becomes 0 rather than an exception; L does the same for IDs.
        /// </summary>
        private static double P(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
        private static long L(string s) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0;

        /// <summary>
        /// Example: {1.5, 2, 3.25} becomes "1.5,2,3.25". Commas are safe as separators because
        /// invariant numbers use '.', and null or empty gives an empty field.
        /// </summary>
        private static string Join(double[] a)
        {
            if (a == null || a.Length == 0) return string.Empty;
            var sb = new StringBuilder();
            for (int i = 0; i < a.Length; i++) { if (i > 0) sb.Append(','); sb.Append(D(a[i])); }
            return sb.ToString();
        }

        /// <summary>
        /// Inverse of Join: an empty field gives an empty array, and each bad entry becomes 0 while
        /// keeping its position.
        /// </summary>
        private static double[] Arr(string s)
        {
            if (string.IsNullOrEmpty(s)) return Array.Empty<double>();
            string[] p = s.Split(',');
            var r = new double[p.Length];
            for (int i = 0; i < p.Length; i++) r[i] = P(p[i]);
            return r;
        }
    }
}
