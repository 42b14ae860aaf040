/*
 * Plans how to cut rebar pieces from stock bars of length 12. Entries are grouped by Name, each
 * Span longer than a stock bar is split into overlapping segments, and segments are packed into
 * bars by best-fit decreasing. Identical bar layouts are then merged into numbered cutting
 * patterns. Optimize calls SplitLength, PackBestFit and GroupPatterns in that order for each
 * group, then builds per-group bar counts and waste totals. FromPairs converts Span from
 * millimetres to metres before calling Optimize.
 */
using System.Linq;
using App.Text;

namespace RebarPlacement;

/// <summary>
/// منطق بهینه‌سازی برش با طول فول (Stock Length Optimization):
/// - LSpan = 40 × RebarSize / 1000
/// - grouping بر اساس Mark
/// - تقسیم طول‌های بلندتر از طول فول (12 فوت) با احتساب LSpan
/// - best fit decreasing
/// - pattern grouping
/// - summary (Stock Length, Remnant, Total)
/// </summary>
public sealed class CutRebarService
{
    /// <summary>
    /// Span is the length to cut and Quantity is how many are needed; Optimize reads Length from a
    /// group's first entry as the bar size used for the lap.
    /// </summary>
    public record class CutRebarEntry(string Name, double Length, double Span, int Quantity);

    public record class CuttingPattern(
        string Name,
        int Number,
        System.Collections.Generic.List<double> Cuts,
        int Count,
        double Used,
        double Waste,
        double Utilization);

    public record class StockItem(string Name, double Length, int Count);

    public record class WasteItem(string Name, double Length, double Total, double Percent);

    public record class CutRebarBatch(
        System.Collections.Generic.List<CuttingPattern> CutPlans,
        System.Collections.Generic.List<StockItem> SizeSummaries,
        System.Collections.Generic.List<WasteItem> WasteSummaries,
        System.Collections.Generic.List<CutRebarEntry> Pieces);

    /// <summary>
    /// ورودی: لیست میلگردها.
    /// </summary>
    public static CutRebarBatch Optimize(System.Collections.Generic.List<CutRebarEntry> entries)
    {
        var patterns = new System.Collections.Generic.List<CuttingPattern>();
        var stockItems = new System.Collections.Generic.List<StockItem>();
        var wasteItems = new System.Collections.Generic.List<WasteItem>();

        // Groups run in Name order, so pattern numbers restart at 1 for each Name and all three
        // result lists follow that order.
        foreach (var group in entries.GroupBy(o => o.Name).OrderBy(o => o.Key))
        {
            string name = group.Key;
            double size = group.First().Length;
            // Lap length per joint, for example size 16 gives 40 × 16 / 1000 = 0.64.
            double lapSpan = (40.0 * size) / 1000.0;

            var pieces = new System.Collections.Generic.List<double>();
            foreach (var entry in group)
            {
                var segments = SplitLength(entry.Span, lapSpan);
                // Each unit of Quantity adds the whole segment set, so Quantity 3 with 3 segments
                // adds 9 pieces.
                for (int i = 0; i < entry.Quantity; i++)
                    pieces.AddRange(segments);
            }

            var bins = PackBestFit(pieces);
            var grouped = GroupPatterns(bins);

            int number = 1;
            foreach (var item in grouped)
            {
                var cuts = item.Item1;
                int count = item.Item2;
                double used = System.Math.Round(cuts.Sum(), 3);
                // Cuts [7, 5] give used 12, waste 0 and utilization 100, while [4] gives 4, 8 and
                // 33. The clamps hold when the packing tolerance lets a bar's sum pass 12.
                double waste = System.Math.Round(12.0 - used, 3);
                if (waste < 0) waste = 0;
                double utilization = System.Math.Round((used / 12.0) * 100.0, 0);
                if (utilization > 100) utilization = 100;
                patterns.Add(new CuttingPattern(name, number++, cuts, count, used, waste, utilization));
            }

            int barCount = bins.Count;
            // Totals use the unmerged bins so each physical bar counts once; with no bins the
            // guard keeps the percentage at 0.
            double totalWaste = bins.Sum(o => System.Math.Max(0.0, 12.0 - o.Sum()));
            double totalLength = barCount * 12.0;
            double wastePercent = totalLength > 0 ? (totalWaste / totalLength) * 100.0 : 0;

            stockItems.Add(new StockItem(name, size, barCount));
            wasteItems.Add(new WasteItem(name, size, System.Math.Round(totalWaste, 3), System.Math.Round(wastePercent, 2)));
        }

        var sortedEntries = entries.OrderBy(o => o.Name).ThenByDescending(o => o.Span).ToList();

        return new CutRebarBatch(patterns, stockItems, wasteItems, sortedEntries);
    }

    /// <summary>
    /// The picked bars as the command collects them (bar size name, diameter in mm, straight
    /// length in mm, bar count), optimised against 12 m stock: lengths go to metres first.
    /// </summary>
    public static CutRebarBatch FromPairs(System.Collections.Generic.List<CutRebarEntry> pairs)
        => Optimize(pairs.Select(p => p with { Span = System.Math.Round(p.Span / 1000.0, 3) }).ToList());

    /// <summary>
    /// For example, 10 feet gives 3.048.
    /// </summary>
    public static double FeetToMeters(double value) => System.Math.Round(value * 0.3048, 3);

    public static string FormatLength(double value) => value.ToString(StringTable.GetStringResource184());

    private static System.Collections.Generic.List<double> SplitLength(double length, double lapSpan)
    {
        // Lengths up to 12 stay whole. Longer ones yield full 12 segments, each adding lapSpan
        // back to the remainder so joints overlap. For example, 25 with lapSpan 0.64 gives 12, 12
        // and 2.28, which sums to 25 plus two laps.
        if (length <= 12.0) return new System.Collections.Generic.List<double> { System.Math.Round(length, 3) };

        var segments = new System.Collections.Generic.List<double>();
        double remaining = length;
        while (remaining > 12.0) { segments.Add(12.0); remaining = remaining - 12.0 + lapSpan; }
        segments.Add(System.Math.Round(remaining, 3));
        return segments;
    }

    private static System.Collections.Generic.List<System.Collections.Generic.List<double>> PackBestFit(
        System.Collections.Generic.List<double> pieces)
    {
        // Largest pieces are placed first; remaining[i] holds the free length of bins[i], and the
        // two lists grow together.
        var sorted = pieces.OrderByDescending(o => o).ToList();
        var bins = new System.Collections.Generic.List<System.Collections.Generic.List<double>>();
        var remaining = new System.Collections.Generic.List<double>();

        foreach (var piece in sorted)
        {
            int bestIndex = -1;
            double bestGap = double.MaxValue;
            for (int i = 0; i < bins.Count; i++)
            {
                double free = remaining[i];
                // Picks the bin left with the smallest gap, allowing 0.0001 for rounding, and ties
                // keep the earliest bin. For example, 7, 5 and 4 give bins [7, 5] and [4].
                if (free >= piece - 0.0001 && (free - piece) < bestGap) { bestIndex = i; bestGap = free - piece; }
            }
            if (bestIndex >= 0) { bins[bestIndex].Add(piece); remaining[bestIndex] -= piece; }
            else { bins.Add(new System.Collections.Generic.List<double> { piece }); remaining.Add(12.0 - piece); }
        }
        return bins;
    }

    private static System.Collections.Generic.List<(System.Collections.Generic.List<double> Pattern, int Count)> GroupPatterns(
        System.Collections.Generic.List<System.Collections.Generic.List<double>> bins)
    {
        // Sorting and rounding each bin makes bins holding the same cuts in any order produce the
        // same key.
        var sortedBins = bins.Select(o => o.OrderByDescending(x => x).Select(x => System.Math.Round(x, 3)).ToList()).ToList();
        var patterns = new System.Collections.Generic.Dictionary<string, (System.Collections.Generic.List<double>, int)>();
        foreach (var bin in sortedBins)
        {
            string key = string.Join(StringTable.GetStringResource185(), bin.Select(x => x.ToString(StringTable.GetStringResource179())));
            // The first bin seen with a key stays as the pattern's list, and later matches only
            // raise its count.
            if (patterns.TryGetValue(key, out var existing)) patterns[key] = (existing.Item1, existing.Item2 + 1);
            else patterns[key] = (bin, 1);
        }
        // Patterns used by more bars come first.
        return patterns.Values.OrderByDescending(p => p.Item2).ToList();
    }
}
