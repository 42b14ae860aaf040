/*
 * Options for the bar bending schedule export, each with a default: scope, grouping by the
 * parameter named in MarkParameter, which dimensions, weights and subtotals to produce, collapsing
 * identical rows, keeping unmarked bars, and a semicolon CSV separator.
 */
namespace RalnoVan.Models
{
    public class BbsConfig
    {
        public BbsScope Scope { get; set; } = BbsScope.ActiveView;
        public BbsGroupBy GroupBy { get; set; } = BbsGroupBy.Mark;
        public string MarkParameter { get; set; } = "Mark";
        public bool IncludeSegmentDims { get; set; } = true;
        public bool UseCuttingLength { get; set; } = true;
        public bool IncludeWeight { get; set; } = true;
        public bool CollapseIdentical { get; set; } = true;
        public bool SubtotalPerGroup { get; set; } = true;
        public bool IncludeUnmarked { get; set; } = true;
        /// <summary>
        /// Decimal places for lengths and weights, two each by default.
        /// </summary>
        public int LengthDecimals { get; set; } = 2;
        public int WeightDecimals { get; set; } = 2;
        public string CsvSeparator { get; set; } = ";";
        public bool OpenAfterExport { get; set; } = true;
    }
}
