/*
 * Holds one exchange of structural data (frame members, area members, deleted ids, levels and
 * loads) and turns it into a line-per-record text file in the shared payload folder, then back
 * into objects. Save serializes the whole model to a new, uniquely named file and returns its
 * path, and Load reads a model back from such a path. Cleanup deletes model files more than ten
 * minutes old. Serialize and Deserialize share private helpers: D and P handle invariant
 * round-trip numbers, Clean strips delimiters, and Mat and LeerMat handle the six material fields.
 * ResistenciaDesdeNombre stands apart and pulls a strength in kPa out of a material name.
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
    /// A plain container whose lists are get-only but mutable, so callers fill the lists directly
    /// before calling Save.
    /// </summary>
    public sealed class BridgeModel
    {
        public List<BridgeFrame> Frames { get; } = new List<BridgeFrame>();
        public List<BridgeArea> Areas { get; } = new List<BridgeArea>();
        /// <summary>
        /// Ids of removed objects, written as D records; Deserialize keeps only positive ids from
        /// them.
        /// </summary>
        public List<long> Deleted { get; } = new List<long>();
        /// <summary>
        /// Pairs of level name and elevation; an empty name is written as "Nivel".
        /// </summary>
        public List<(string, double)> Niveles { get; } = new List<(string, double)>();
        public List<CargaPuente> Cargas { get; } = new List<CargaPuente>();

        /// <summary>
        /// Counts only frames, areas and deletions, so a model holding just levels or loads reports
        /// 0.
        /// </summary>
        public int Count => Frames.Count + Areas.Count + Deleted.Count;

        /// <summary>
        /// Writes "R" followed by the invariant id, so 42 gives "R42"; IdFromName reverses this.
        /// </summary>
        public static string ObjectName(long id) => "R" + id.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns 0 unless the name is "R" or "r" followed only by digits. NumberStyles.None
        /// rejects signs, spaces and decimals, so "R42" gives 42 while "R-4", "R 4" and "R" give 0.
        /// A value too large for a long also gives 0.
        /// </summary>
        public static long IdFromName(string? name)
        {
            if (string.IsNullOrEmpty(name) || name!.Length < 2) return 0;
            if (name[0] != 'R' && name[0] != 'r') return 0;
            return long.TryParse(name.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture,
                out long id) ? id : 0;
        }

        /// <summary>
        /// The folder shared with the other payload writers; only names starting with model_ are
        /// swept by this class's Cleanup.
        /// </summary>
        public static string PayloadFolder => Path.Combine(BridgeChannel.RootFolder, "payload");

        /// <summary>Persiste el modelo; devuelve la ruta del archivo o vacío si falló.</summary>
        public static string Save(BridgeModel model)
        {
            try
            {
                Directory.CreateDirectory(PayloadFolder);
                // A fresh Guid on each call means saves never overwrite each other; every save
                // leaves a new file for Cleanup to remove.
                var path = Path.Combine(PayloadFolder, "model_" + Guid.NewGuid().ToString("N") + ".txt");
                // UTF-8 with no byte-order mark.
                File.WriteAllText(path, Serialize(model), new UTF8Encoding(false));
                return path;
            }
            catch { return string.Empty; }
        }

        public static BridgeModel? Load(string? path)
        {
            try
            {
                // A missing path, a missing file or any read error returns null rather than an
                // empty model; an empty file returns an empty model.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                return Deserialize(File.ReadAllText(path));
            }
            catch { return null; }
        }

        public static void Cleanup()
        {
            try
            {
                if (!Directory.Exists(PayloadFolder)) return;
                // Files last written more than ten minutes ago count as stale. An error on one
                // file, such as the file still being open, is ignored so the sweep goes on to the
                // rest.
                var limite = DateTime.UtcNow.AddMinutes(-10);
                foreach (var f in Directory.GetFiles(PayloadFolder, "model_*.txt"))
                {
                    try { if (File.GetLastWriteTimeUtc(f) < limite) File.Delete(f); } catch { }
                }
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // Serialización — línea por registro, campos separados por '|'
        // F|X1|Y1|Z1|X2|Y2|Z2|Depth|Width|Section|Id|Angle|PerfilAcero|
        //    Material(Nombre|Tipo|Resistencia|Elasticidad|Peso|Poisson)
        // A|X|Y|Z|Id|Section|Thickness|IsWall|Material(mismos campos)
        //    — X,Y,Z son listas separadas por coma (soportan polígonos
        //      de cualquier número de vértices).
        // D|Id                  (objeto borrado)
        // N|Nombre|Z            (nivel)
        // Q|Id|Patron|Valor|Desde|Hasta|EsLineal|Origen     (carga)
        // Al leer, los campos finales que falten quedan en 0 o vacíos.
        // ---------------------------------------------------------------
        public static string Serialize(BridgeModel m)
        {
            // Records are written in a fixed order (all F, then A, D, N and Q), each ending in
            // '\n'; Deserialize does not rely on that order.
            var sb = new StringBuilder();
            foreach (var f in m.Frames)
            {
                // An empty section is written as "RC30x30". The round-trip number format lets each
                // coordinate read back as the same double.
                sb.Append("F|").Append(D(f.X1)).Append('|').Append(D(f.Y1)).Append('|').Append(D(f.Z1))
                  .Append('|').Append(D(f.X2)).Append('|').Append(D(f.Y2)).Append('|').Append(D(f.Z2))
                  .Append('|').Append(D(f.Depth)).Append('|').Append(D(f.Width))
                  .Append('|').Append(Clean(f.Section, "RC30x30"))
                  .Append('|').Append(f.Id.ToString(CultureInfo.InvariantCulture))
                  .Append('|').Append(D(f.Angle))
                  .Append('|').Append(f.PerfilAcero ? '1' : '0')
                  .Append('|').Append(Mat(f.Material)).Append('\n');
            }
            foreach (var a in m.Areas)
            {
                // Each polygon goes out as three comma-separated coordinate lists; their lengths
                // are not checked against each other.
                sb.Append("A|").Append(Join(a.X)).Append('|').Append(Join(a.Y)).Append('|').Append(Join(a.Z))
                  .Append('|').Append(a.Id.ToString(CultureInfo.InvariantCulture))
                  .Append('|').Append(Clean(a.Section, string.Empty))
                  .Append('|').Append(D(a.Thickness))
                  .Append('|').Append(a.IsWall ? '1' : '0')
                  .Append('|').Append(Mat(a.Material)).Append('\n');
            }
            foreach (var id in m.Deleted)
                sb.Append("D|").Append(id.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (var n in m.Niveles)
                sb.Append("N|").Append(Clean(n.Item1, "Nivel")).Append('|').Append(D(n.Item2)).Append('\n');
            foreach (var q in m.Cargas)
                sb.Append("Q|").Append(q.Id.ToString(CultureInfo.InvariantCulture))
                  .Append('|').Append(Clean(q.Patron, "CM"))
                  .Append('|').Append(D(q.Valor))
                  .Append('|').Append(D(q.Desde)).Append('|').Append(D(q.Hasta))
                  .Append('|').Append(q.EsLineal ? '1' : '0')
                  .Append('|').Append(Clean(q.Origen, string.Empty)).Append('\n');
            return sb.ToString();
        }

        public static BridgeModel Deserialize(string text)
        {
            var m = new BridgeModel();
            if (string.IsNullOrEmpty(text)) return m;
            // Splitting on '\n' and then trimming each line accepts both LF and CRLF endings.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                var p = line.Split('|');
                // Each tag has a minimum field count, and shorter lines or unknown tags are
                // skipped silently. Fields after that minimum get defaults: an F line with exactly
                // 10 fields gets Id 0, Angle 0, no steel flag and an empty material.
                if (p[0] == "F" && p.Length >= 10)
                {
                    m.Frames.Add(new BridgeFrame
                    {
                        X1 = P(p[1]), Y1 = P(p[2]), Z1 = P(p[3]),
                        X2 = P(p[4]), Y2 = P(p[5]), Z2 = P(p[6]),
                        Depth = P(p[7]), Width = P(p[8]),
                        Section = p[9],
                        Id = p.Length >= 11 ? L(p[10]) : 0,
                        Angle = p.Length >= 12 ? P(p[11]) : 0,
                        PerfilAcero = p.Length >= 13 && p[12] == "1",
                        Material = LeerMat(p, 13),
                    });
                }
                else if (p[0] == "A" && p.Length >= 4)
                {
                    // Only the three coordinate lists are required. Id, section, thickness, wall
                    // flag and material are each optional in turn.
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
                {
                    // Unlike F and A records, Q records need all eight fields, and a shorter line
                    // is dropped.
                    m.Cargas.Add(new CargaPuente
                    {
                        Id = L(p[1]),
                        Patron = p[2],
                        Valor = P(p[3]),
                        Desde = P(p[4]),
                        Hasta = P(p[5]),
                        EsLineal = p[6] == "1",
                        Origen = p[7],
                    });
                }
                else if (p[0] == "N" && p.Length >= 3)
                {
                    m.Niveles.Add((p[1], P(p[2])));
                }
                else if (p[0] == "D" && p.Length >= 2)
                {
                    // Zero, negative or unparsable ids are dropped.
                    var id = L(p[1]);
                    if (id > 0) m.Deleted.Add(id);
                }
            }
            return m;
        }

        // Material como 6 campos "|": Nombre|Tipo|Resistencia|Elasticidad|Peso|Poisson.
        private static string Mat(MaterialPuente m) =>
            Clean(m.Nombre, string.Empty) + "|" + Clean(m.Tipo, string.Empty) + "|" +
            D(m.ResistenciaKPa) + "|" + D(m.ElasticidadKPa) + "|" + D(m.PesoKNm3) + "|"
            + D(m.Poisson);

        private static MaterialPuente LeerMat(string[] p, int i)
        {
            // The material starts at field i (13 for frames, 8 for areas) and needs all six
            // fields. If any field is missing, the whole material stays at its defaults rather
            // than being partly filled.
            return p.Length >= i + 6
                ? new MaterialPuente
                {
                    Nombre = p[i], Tipo = p[i + 1],
                    ResistenciaKPa = P(p[i + 2]), ElasticidadKPa = P(p[i + 3]),
                    PesoKNm3 = P(p[i + 4]), Poisson = P(p[i + 5]),
                }
                : new MaterialPuente();
        }

        // ---------------------------------------------------------------
        // Resistencia en kPa desde el nombre técnico, p. ej.
        // "CONCR. F'C=350(kg/cm2)", "210 MPa" o "4 ksi".
        // Si no se puede leer un valor plausible, devuelve 0.
        // ---------------------------------------------------------------
        public static double ResistenciaDesdeNombre(string? nombre, bool acero)
        {
            if (string.IsNullOrWhiteSpace(nombre)) return 0;
            // Lower-casing makes the unit and grade checks case-insensitive, and turning commas
            // into dots lets "4,5 ksi" parse as 4.5.
            var n = nombre!.ToLowerInvariant().Replace(',', '.');
            // Named steel grades are checked before any number is read. Grade 60 is taken as 4200
            // kg/cm2, that is 4200 × 98.0665 ≈ 411879 kPa.
            if (acero && (n.Contains("grado 60") || n.Contains("gr 60") || n.Contains("gr.60") || n.Contains("grade 60")))
                return 4200.0 * 98.0665;
            // Any steel name containing a36 or a-36 returns a fixed 250000 kPa.
            if (acero && (n.Contains("a36") || n.Contains("a-36")))
                return 250000.0;
            // Primer número plausible, con o sin unidad junto a él.
            for (var m = Regex.Match(n, @"(\d+(?:\.\d+)?)\s*(mpa|kg|ksi)?"); m.Success; m = m.NextMatch())
            {
                // Each number is tried in turn until one fits a range. The unit group only matches
                // text right after the number, so in "350(kg/cm2)" the '(' leaves 350 with no
                // unit, and the trailing "2" is tried next and rejected.
                if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture,
                        out double x)) continue;
                var unidad = m.Groups[2].Value;
                // MPa between 10 and 100 for concrete, or 10 and 700 for steel, becomes kPa by ×
                // 1000; "28 mpa" gives 28000. A unit-tagged value outside its own range still
                // falls through to the kg/cm2 tests below, so concrete "210 mpa" gives 210 ×
                // 98.0665.
                if (unidad == "mpa" && x >= 10 && x <= (acero ? 700 : 100)) return x * 1000.0;
                // ksi between 2 and 15 for concrete, or 2 and 100 for steel, is multiplied by
                // 6894.76; "4 ksi" gives 27579.04 kPa.
                if (unidad == "ksi" && x >= 2 && x <= (acero ? 100 : 15)) return x * 6894.76;
                // Any number in this range, with or without a unit, is read as kg/cm2. "f'c=350"
                // gives 350 × 98.0665 = 34323.275 kPa.
                if (!acero && x >= 140 && x <= 700) return x * 98.0665; // kg/cm2
                // For steel the kg/cm2 range is 2400 to 7000.
                if (acero && x >= 2400 && x <= 7000) return x * 98.0665; // kg/cm2
            }
            return 0;
        }

        private static string Clean(string? s, string fallback) =>
            string.IsNullOrEmpty(s) ? fallback : s!.Replace('|', '_').Replace('\n', ' ').Replace('\r', ' ');

        /// <summary>
        /// The round-trip "R" format with the invariant culture keeps the exact double and a '.'
        /// decimal point whatever the machine's locale.
        /// </summary>
        private static string D(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        private static double P(string s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

        private static long L(string s) =>
            long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

        private static string Join(double[]? a)
        {
            // A null or empty array writes an empty field, which Arr reads back as an empty array.
            if (a == null || a.Length == 0) return string.Empty;
            var sb = new StringBuilder();
            for (int i = 0; i < a.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(D(a[i]));
            }
            return sb.ToString();
        }

        private static double[] Arr(string s)
        {
            if (string.IsNullOrEmpty(s)) return Array.Empty<double>();
            var parts = s.Split(',');
            var d = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++) d[i] = P(parts[i]);
            return d;
        }
    }
}
