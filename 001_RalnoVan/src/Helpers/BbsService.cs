/*
 * Builds the bar bending schedule shown by BbsWindow: one row per bar set read through
 * RebarTakeoffReader, keyed by the chosen grouping (mark, host, partition or diameter). Identical
 * rows (same group, mark, diameter, shape, length and segments) can be collapsed into one with the
 * counts added; each group can end with a subtotal row. Weights use the nominal mass per metre of
 * the diameter. ToCsv writes the report with the separator and decimals of the config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;

namespace RalnoVan.Helpers
{
    public sealed class BbsRow
    {
        public string Group { get; set; } = "";
        public string Mark { get; set; } = "";
        public double DiameterMm { get; set; }
        public string Shape { get; set; } = "";
        public string Dims { get; set; } = "";
        public int Count { get; set; }
        public double LengthM { get; set; }
        public double TotalLengthM { get; set; }
        public double WeightKg { get; set; }
        public bool IsSubtotal { get; set; }
    }

    public sealed class BbsReport
    {
        public List<BbsRow> Rows { get; set; } = new List<BbsRow>();
        public int TotalBars { get; set; }
        public double TotalLengthM { get; set; }
        public double TotalWeightKg { get; set; }
        public int UnmarkedBars { get; set; }
    }

    public sealed class BbsService
    {
        private readonly RebarTakeoffReader _reader;

        public BbsService(RebarTakeoffReader reader) { _reader = reader; }

        public BbsReport Build(List<Rebar> bars, BbsConfig cfg)
        {
            var report = new BbsReport();
            var rows = new List<BbsRow>();
            foreach (Rebar bar in bars)
            {
                var item = _reader.Read(bar, cfg.MarkParameter, cfg.UseCuttingLength);
                if (item.Mark.Length == 0)
                {
                    report.UnmarkedBars += item.Count;
                    if (!cfg.IncludeUnmarked) continue;
                }
                // Length is rounded before the collapse check below, so bars that differ only
                // below the rounding step merge. With LengthDecimals 2, bars of 1231 mm and 1234
                // mm both become 1.23 m.
                double lenM = Math.Round(item.LengthMm / 1000.0, cfg.LengthDecimals);
                var row = new BbsRow
                {
                    Group = GroupOf(item, cfg.GroupBy),
                    Mark = item.Mark,
                    DiameterMm = item.DiameterMm,
                    Shape = item.ShapeName,
                    Dims = cfg.IncludeSegmentDims
                        ? string.Join("-", item.SegmentsMm.Select(s => s.ToString("0", CultureInfo.InvariantCulture)))
                        : "",
                    Count = item.Count,
                    LengthM = lenM,
                };
                // Linear search over the rows kept so far. When IncludeSegmentDims is off, every
                // Dims is "", so segment values play no part in the match. On a match, the row
                // added first keeps its fields and only its Count grows.
                BbsRow? same = cfg.CollapseIdentical
                    ? rows.FirstOrDefault(r => r.Group == row.Group && r.Mark == row.Mark && r.DiameterMm == row.DiameterMm
                        && r.Shape == row.Shape && r.LengthM == row.LengthM && r.Dims == row.Dims)
                    : null;
                if (same != null) same.Count += row.Count;
                else rows.Add(row);
            }

            // Runs after collapsing, so lengths and weights are computed once per merged row
            // rather than per bar set.
            foreach (var r in rows)
            {
                // Total length uses the already rounded LengthM and is then rounded again. For
                // example, 1.23 m × 10 bars gives 12.3 m. Weight is taken from this rounded total,
                // and stays 0 when weight is off.
                r.TotalLengthM = Math.Round(r.LengthM * r.Count, cfg.LengthDecimals);
                r.WeightKg = cfg.IncludeWeight
                    ? Math.Round(r.TotalLengthM * RebarUtils.BarWeightPerMeter(r.DiameterMm), cfg.WeightDecimals)
                    : 0;
                // Report totals add up only the detail rows. Subtotal rows are created later, so
                // they are never counted twice.
                report.TotalBars += r.Count;
                report.TotalLengthM += r.TotalLengthM;
                report.TotalWeightKg += r.WeightKg;
            }

            // Rows sorted by group, then mark; a subtotal closes each group when asked for.
            foreach (var g in rows.GroupBy(r => r.Group).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // Group order ignores case, but GroupBy uses the default comparer, so keys "a" and
                // "A" still form two groups with separate subtotals. Within a group, rows sort by
                // mark, then by diameter.
                var list = g.OrderBy(r => r.Mark, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.DiameterMm).ToList();
                report.Rows.AddRange(list);
                // Subtotals add up the row values, which are already rounded. Mark, diameter,
                // shape and length keep their defaults; ToCsv blanks or replaces them.
                if (cfg.SubtotalPerGroup)
                    report.Rows.Add(new BbsRow
                    {
                        Group = g.Key,
                        IsSubtotal = true,
                        Count = list.Sum(r => r.Count),
                        TotalLengthM = Math.Round(list.Sum(r => r.TotalLengthM), cfg.LengthDecimals),
                        WeightKg = Math.Round(list.Sum(r => r.WeightKg), cfg.WeightDecimals),
                    });
            }
            // Final rounding of the sums, because adding many rounded doubles can leave small
            // floating-point residue.
            report.TotalLengthM = Math.Round(report.TotalLengthM, cfg.LengthDecimals);
            report.TotalWeightKg = Math.Round(report.TotalWeightKg, cfg.WeightDecimals);
            return report;
        }

        /// <summary>
        /// Any value other than Host, Partition or Diameter groups by mark. Diameter keys use
        /// "0.#", so 12.0 gives "Ø12" and 12.5 gives "Ø12.5". These keys sort as text, which puts
        /// "Ø10" before "Ø8".
        /// </summary>
        private static string GroupOf(RebarTakeoffReader.TakeoffItem item, BbsGroupBy by)
        {
            switch (by)
            {
                case BbsGroupBy.Host: return item.HostName;
                case BbsGroupBy.Partition: return item.Partition;
                case BbsGroupBy.Diameter: return "Ø" + item.DiameterMm.ToString("0.#", CultureInfo.InvariantCulture);
                default: return item.Mark;
            }
        }

        /// <summary>
        /// The header and each data line add the optional Dims and WeightKg columns under the same
        /// flags and in the same order, so the columns stay aligned. Header names come from the
        /// property names and are not quoted.
        /// </summary>
        public static string ToCsv(BbsReport report, BbsConfig cfg)
        {
            string sep = cfg.CsvSeparator;
            // Fixed-point format strings, so LengthDecimals 2 turns 12.3 into "12.30", with
            // trailing zeros kept.
            string lf = "F" + cfg.LengthDecimals, wf = "F" + cfg.WeightDecimals;
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            var head = new List<string> { nameof(BbsRow.Group), nameof(BbsRow.Mark), nameof(BbsRow.DiameterMm), nameof(BbsRow.Shape) };
            if (cfg.IncludeSegmentDims) head.Add(nameof(BbsRow.Dims));
            head.AddRange(new[] { nameof(BbsRow.Count), nameof(BbsRow.LengthM), nameof(BbsRow.TotalLengthM) });
            if (cfg.IncludeWeight) head.Add(nameof(BbsRow.WeightKg));
            sb.AppendLine(string.Join(sep, head));
            foreach (var r in report.Rows)
            {
                // Text fields go through Cell, while numbers use the invariant culture and so
                // always have "." as decimal point. A subtotal row shows "Σ" as its mark and a
                // blank diameter.
                var cells = new List<string>
                {
                    Cell(r.Group, sep), r.IsSubtotal ? "Σ" : Cell(r.Mark, sep),
                    r.IsSubtotal ? "" : r.DiameterMm.ToString("0.#", inv), Cell(r.Shape, sep)
                };
                if (cfg.IncludeSegmentDims) cells.Add(Cell(r.Dims, sep));
                cells.Add(r.Count.ToString(inv));
                // A subtotal has no single bar length, so only its total length is written.
                cells.Add(r.IsSubtotal ? "" : r.LengthM.ToString(lf, inv));
                cells.Add(r.TotalLengthM.ToString(lf, inv));
                if (cfg.IncludeWeight) cells.Add(r.WeightKg.ToString(wf, inv));
                sb.AppendLine(string.Join(sep, cells));
            }
            return sb.ToString();
        }

        /// <summary>A text holding the separator or a quote is quoted, its quotes doubled.</summary>
        private static string Cell(string s, string sep) =>
            s.Contains(sep) || s.Contains("\"") ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }
}
