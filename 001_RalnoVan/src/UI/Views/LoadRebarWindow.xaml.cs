/*
 * A WPF dialog lets the user pick a CSV or JSON file of bar segments, parses it into RebarEntry
 * rows, shows them in a preview grid and hands them to the caller through RebarEntries. Each
 * successful browse replaces that list and numbers its rows. Load is enabled only when the parse
 * yields at least one entry. An exception while reading or parsing shows its message in the status
 * text and disables Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using RalnoVan.Localization;
using Microsoft.Win32;

namespace RalnoVan.UI.Views
{
    public partial class LoadRebarWindow : Window
    {
        private readonly List<string> _barTypes;
        private readonly List<string> _shapes;

        /// <summary>
        /// The caller reads this after the dialog returns true; a failed parse leaves the previous
        /// list here but disables Load.
        /// </summary>
        public List<RebarEntry> RebarEntries { get; private set; } = new();

        public LoadRebarWindow(List<string> barTypes, List<string> shapes)
        {
            InitializeComponent();
            _barTypes = barTypes;
            _shapes = shapes;
            ApplyLocalization();
        }

        private void ApplyLocalization()
        {
            Title = Lang.Get("LoadRebar_Title");
            LblHeader.Text = Lang.Get("LoadRebar_Header");
            BtnBrowse.Content = Lang.Get("LoadRebar_Browse");
            BtnLoad.Content = Lang.Get("LoadRebar_BtnLoad");
            BtnCancel.Content = Lang.Get("LoadRebar_BtnCancel");
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new OpenFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|JSON files (*.json)|*.json|All files (*.*)|*.*",
                Title = Lang.Get("LoadRebar_FileTitle")
            };

            if (ofd.ShowDialog() != true) return;

            TxtFilePath.Text = ofd.FileName;
            try
            {
                var ext = Path.GetExtension(ofd.FileName).ToLowerInvariant();
                // Any extension other than ".json", including ".csv", "*.*" picks and files with
                // no extension, goes through the CSV parser.
                var entries = ext == ".json" ? ParseJson(ofd.FileName) : ParseCsv(ofd.FileName);
                RebarEntries = entries;
                // Numbering runs after parsing, so any Index read from JSON is overwritten; three
                // entries become 1, 2 and 3.
                for (int i = 0; i < entries.Count; i++) entries[i].Index = i + 1;
                DgPreview.ItemsSource = entries;
                TxtStatus.Text = $"{entries.Count} entries loaded.";
                BtnLoad.IsEnabled = entries.Count > 0;
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Error: " + ex.Message;
                BtnLoad.IsEnabled = false;
            }
        }

        private static List<RebarEntry> ParseCsv(string path)
        {
            var lines = File.ReadAllLines(path);
            var result = new List<RebarEntry>();
            // The first line is treated as a header only if it contains "BarType" in any letter
            // case.
            int start = (lines.Length > 0 && lines[0].Contains("BarType", StringComparison.OrdinalIgnoreCase)) ? 1 : 0;

            for (int i = start; i < lines.Length; i++)
            {
                // Commas and semicolons both split fields; "B12;0;0;0;1000;0;0" gives seven parts,
                // the bar type name followed by the two endpoints.
                var parts = lines[i].Split(new[] { ',', ';' });
                // Lines with fewer than seven fields are skipped silently, and fields past the
                // seventh are ignored.
                if (parts.Length < 7) continue;
                result.Add(new RebarEntry
                {
                    BarTypeName = parts[0].Trim(),
                    X1 = ParseDouble(parts[1]),
                    Y1 = ParseDouble(parts[2]),
                    Z1 = ParseDouble(parts[3]),
                    X2 = ParseDouble(parts[4]),
                    Y2 = ParseDouble(parts[5]),
                    Z2 = ParseDouble(parts[6])
                });
            }
            return result;
        }

        private static List<RebarEntry> ParseJson(string path)
        {
            var json = File.ReadAllText(path);
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var list = JsonSerializer.Deserialize<List<RebarEntry>>(json, opts);
            // A JSON document that is the literal null yields an empty list rather than null.
            return list ?? new List<RebarEntry>();
        }

        private static double ParseDouble(string s)
        {
            // Invariant culture requires '.' as the decimal mark; an empty or unparseable
            // coordinate becomes 0 instead of failing the load.
            return double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        private void BtnLoad_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// One segment from (X1, Y1, Z1) to (X2, Y2, Z2) with its bar type name; JSON property
        /// names match these case-insensitively.
        /// </summary>
        public class RebarEntry
        {
            public int Index { get; set; }
            public double X1 { get; set; }
            public double Y1 { get; set; }
            public double Z1 { get; set; }
            public double X2 { get; set; }
            public double Y2 { get; set; }
            public double Z2 { get; set; }
            public string BarTypeName { get; set; } = "";
        }
    }
}
