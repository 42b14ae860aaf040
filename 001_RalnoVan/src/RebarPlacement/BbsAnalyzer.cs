/*
 * Builds a bar bending schedule from Revit rebar and renders it as a fixed-width text table.
 * BuildRows reads the selected elements, or every rebar in the active view when nothing is
 * selected. It merges bars with the same bar type name, shape name and rounded length into one
 * numbered row, and computes each row's total length and weight. FormatTable lays out the rows
 * that BuildRows returns and appends a grand total of the Cost column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using App.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RebarPlacement
{
    public static class BbsAnalyzer
    {
        public static List<BbsItem> BuildRows(Document doc, IList<Reference>? selectedRefs = null)
        {
            IEnumerable<Rebar> rebars;
            // An empty selection counts as no selection; selected elements that are not Rebar are
            // dropped by OfType, so a selection with no rebar gives an empty list instead of
            // falling back to the view.
            if (selectedRefs != null && selectedRefs.Count > 0)
            {
                rebars = selectedRefs
                    .Select(r => doc.GetElement(r.ElementId))
                    .OfType<Rebar>();
            }
            else
            {
                var view = doc.ActiveView;
                // With no active view there is nothing to collect, so an empty list is returned.
                if (view == null) return new List<BbsItem>();
                rebars = new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(Rebar))
                    .Cast<Rebar>();
            }

            // The key uses the length rounded to millimetres, so bars differing by less than that
            // share a row; diameter and host are not part of the key.
            var grouped = new Dictionary<(string Cat, string Spec, double Len), RebarGroup>();
            int seq = 1;

            foreach (Rebar r in rebars)
            {
                var type = doc.GetElement(r.GetTypeId()) as RebarBarType;
                string cat = type?.Name ?? "-";
                // Internal feet to whole millimetres: a nominal diameter of 0.0525 ft gives
                // 16.002, which rounds to 16.
                double dia = Math.Round((type?.BarNominalDiameter ?? 0) * 304.8, 0);
                string spec = doc.GetElement(r.GetShapeId())?.Name ?? "-";
                double lenFt = r.get_Parameter(BuiltInParameter.REBAR_SHAPE_LENGTH)?.AsDouble() ?? 0;
                // Feet to metres at three decimals, e.g. 8.2021 ft becomes 2.500 m.
                double lenM = Math.Round(lenFt * 0.3048, 3);
                int n = r.NumberOfBarPositions;
                // A rebar reporting no positions still counts as one bar.
                if (n < 1) n = 1;
                string category = "-";
                string mark = "-";
                var host = doc.GetElement(r.GetHostId());
                // Category and host name of a row come from the first bar that created it; later
                // bars in the group only add their count.
                if (host != null)
                {
                    category = host.Category?.Name ?? "-";
                    mark = host.Name;
                }
                var key = (cat, spec, lenM);
                if (grouped.TryGetValue(key, out var group))
                    group.count += n;
                else
                    grouped[key] = new RebarGroup
                    {
                        number = seq++,
                        typeName = cat,
                        diameter = dia,
                        shapeName = spec,
                        length = lenM,
                        count = n,
                        category = category,
                        hostName = mark
                    };
            }

            // Sorting by number keeps rows in the order each key was first met.
            return grouped.Values
                .OrderBy(v => v.number)
                .Select(v =>
                {
                    // Example: 2.5 m × 10 bars = 25.0 m; the weight from CalculateBarWeight is
                    // then multiplied by this line length and rounded to two places for Cost.
                    double lineLen = Math.Round(v.length * v.count, 3);
                    double weightKg = Math.Round(DialogExtensions.CalculateBarWeight(v.diameter), 3);
                    double total = Math.Round(weightKg * lineLen, 2);
                    return new BbsItem(
                        v.number, v.typeName, v.diameter, v.shapeName, v.length, v.count,
                        lineLen, weightKg, total,
                        v.category, v.hostName);
                })
                .ToList();
        }

        public static string FormatTable(List<BbsItem> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine("鋼筋清單");
            sb.AppendLine(new string('═', 120));
            // Header and rows use the same left-aligned widths, so values stay under their
            // headings while none is wider than its column.
            sb.AppendLine(
                $"{StringTable.GetStringResource168(),-6}"
              + $"{StringTable.GetStringResource169(),-18}"
              + $"{StringTable.GetStringResource170(),-8}"
              + $"{StringTable.GetStringResource171(),-10}"
              + $"{StringTable.GetStringResource172(),-12}"
              + $"{StringTable.GetStringResource173(),-6}"
              + $"{StringTable.GetStringResource174(),-12}"
              + $"{StringTable.GetStringResource175(),-8}"
              + $"{StringTable.GetStringResource176(),-12}"
              + StringTable.GetStringResource177());
            sb.AppendLine(new string('─', 120));

            double total = 0;
            foreach (var r in rows)
            {
                sb.AppendLine(
                    $"{r.Number,-6}"
                  + $"{r.TypeName,-18}"
                  + $"{r.Diameter,-8:F0}"
                  + $"{r.ShapeName,-10}"
                  + $"{r.Length,-12:F3}"
                  + $"{r.Count,-6}"
                  + $"{r.TotalLength,-12:F3}"
                  + $"{r.Weight,-8:F3}"
                  + $"{r.Cost,-12:F2}"
                  + $"{r.Category}");
                // The grand total adds the already rounded Cost of each row.
                total += r.Cost;
            }

            sb.AppendLine(new string('─', 120));
            // The first field is 54 wide, then 6, 12 and 8, so the total starts at character 80,
            // the same offset as Cost in each row (6+18+8+10+12+6+12+8).
            sb.AppendLine(
                $"{StringTable.GetStringResource181(),-54}"
              + $"{"-",-6}"
              + $"{"-",-12}"
              + $"{"-",-8}"
              + $"{total,-12:F2}");

            return sb.ToString();
        }

        public record BbsItem(
            int Number,
            string TypeName,
            double Diameter,
            string ShapeName,
            double Length,
            int Count,
            double TotalLength,
            double Weight,
            double Cost,
            string Category,
            string HostName);

        private class RebarGroup
        {
            public int number;
            public double diameter;
            public double length;
            public int count;
            public string typeName = "-";
            public string shapeName = "-";
            public string category = "-";
            public string hostName = "-";
        }
    }
}
