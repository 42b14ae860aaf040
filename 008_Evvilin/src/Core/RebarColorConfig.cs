/*
 * Orders strings such as bar sizes so that embedded numbers compare by value, and writes rebar
 * colour settings as JSON to the user's roaming profile. Compare walks both strings in step and
 * hands each digit run to ReadNumber. ReadNumber reads a decimal with ReadDecimal and widens it to
 * a fraction or a mixed number when one follows. The colour types are plain serializable data, and
 * ConfigFileWriter turns a whole dictionary of them into one file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Text.Json;

namespace Core
{
    internal sealed class NaturalStringComparer : IComparer<string>
    {
        /// <summary>
        /// One shared instance; the comparer keeps no state, so every sort can reuse it.
        /// </summary>
        public static readonly NaturalStringComparer Instancia = new NaturalStringComparer();

        public int Compare(string? x, string? y)
        {
            // Null counts as an empty string, so null and "" compare equal and both sort before
            // any non-empty text.
            x ??= string.Empty;
            y ??= string.Empty;
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                // When both sides sit on a digit, the whole numeric runs are compared by value, so
                // "#9" sorts before "#10" because 9 < 10. Equal values fall through, and the loop
                // goes on after both numbers.
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int r = ReadNumber(x, ref i).CompareTo(ReadNumber(y, ref j));
                    if (r != 0) return r;
                }
                else
                {
                    // Other characters compare one at a time, ignoring case through their
                    // invariant upper-case form.
                    int r = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                    if (r != 0) return r;
                    i++; j++;
                }
            }
            // Everything compared so far matched, so the side with less text left sorts first:
            // "12mm" comes before "12mm (#4)".
            return (x.Length - i).CompareTo(y.Length - j);
        }

        /// <summary>
        /// Reads the number at i and leaves i just after it: "3/8" gives 0.375, "1 1/2" gives 1.5
        /// and a plain "16" gives 16.
        /// </summary>
        private static double ReadNumber(string s, ref int i)
        {
            double main = ReadDecimal(s, ref i);
            if (i + 1 < s.Length && s[i] == '/' && char.IsDigit(s[i + 1]))
            {
                i++;
                double denom = ReadDecimal(s, ref i);
                // A zero denominator keeps the whole part, and the index has already moved past
                // the "/0".
                return denom == 0 ? main : main / denom;
            }
            // A space followed by a digit counts as a mixed number only when a fraction follows;
            // otherwise i stays on the space, which is then compared as text.
            if (i + 1 < s.Length && s[i] == ' ' && char.IsDigit(s[i + 1]))
            {
                int n = i + 1;
                double num = ReadDecimal(s, ref n);
                if (n + 1 < s.Length && s[n] == '/' && char.IsDigit(s[n + 1]))
                {
                    n++;
                    double denom = ReadDecimal(s, ref n);
                    if (denom != 0) { i = n; return main + num / denom; }
                }
            }
            return main;
        }

        /// <summary>
        /// Reads digits with at most one decimal separator, point or comma, and only when a digit
        /// follows it: "12,5" gives 12.5, while the point in "12." is left unread.
        /// </summary>
        private static double ReadDecimal(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && char.IsDigit(s[i])) i++;
            if (i + 1 < s.Length && (s[i] == '.' || s[i] == ',') && char.IsDigit(s[i + 1]))
            {
                i++;
                while (i < s.Length && char.IsDigit(s[i])) i++;
            }
            // Commas become points so the invariant culture parses both forms; the run is never
            // empty, because every caller enters on a digit.
            double.TryParse(s.Substring(start, i - start).Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double val);
            return val;
        }
    }

    /// <summary>Configuración RebarColor en disco.</summary>
    public static class ConfigFileWriter
    {
        /// <summary>
        /// Fixed path under the roaming application-data folder; SaveConfigs creates any missing
        /// folders before it writes.
        /// </summary>
        private static readonly string ConfigFile = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData), "Evvilin", "Evvilin.Structural", "RebarColorConfig.json");

        /// <summary>
        /// Indented output with camelCase property names; dictionary keys are written as given,
        /// because this naming policy does not apply to them.
        /// </summary>
        private static readonly JsonSerializerOptions Opciones = new()
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Sin try/catch: un fallo de disco debe verse, no tragarse.
        /// </summary>
        /// <summary>
        /// The saved setups, or an empty set when the file does not exist yet.
        /// </summary>
        public static Dictionary<string, ColorConfig> LoadConfigs()
        {
            if (!File.Exists(ConfigFile)) return new Dictionary<string, ColorConfig>();
            return JsonSerializer.Deserialize<Dictionary<string, ColorConfig>>(File.ReadAllText(ConfigFile), Opciones)
                   ?? new Dictionary<string, ColorConfig>();
        }

        public static void SaveConfigs(Dictionary<string, ColorConfig> configs)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
            // Overwrites the whole file on each call, so the dictionary passed in must hold every
            // configuration that should be kept.
            File.WriteAllText(ConfigFile, JsonSerializer.Serialize(configs, Opciones));
        }
    }

    /// <summary>Entrada de preferencias de color por categoría de parámetro.</summary>
    public class ColorConfig
    {
        public string Name { get; set; } = string.Empty;
        public string ParameterName { get; set; } = string.Empty;
        public bool IsTypeParameter { get; set; }
        /// <summary>
        /// Starts empty rather than null, so a new entry serializes as an empty object.
        /// </summary>
        public Dictionary<string, RgbColor> Items { get; set; } = new();
        public bool KeepOverrides { get; set; }
        public DateTime CreatedDate { get; set; }
    }

    /// <summary>Color RGB serializable: System.Text.Json no serializa el struct Color.</summary>
    public class RgbColor
    {
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public RgbColor() { }
        /// <summary>
        /// Copies only the three colour channels; any alpha in the source colour is dropped.
        /// </summary>
        public RgbColor(Color color) { R = color.R; G = color.G; B = color.B; }

        /// <summary>
        /// Rebuilds a fully opaque colour from the stored channels.
        /// </summary>
        public Color ToMediaColor() => Color.FromRgb(R, G, B);
    }
}
