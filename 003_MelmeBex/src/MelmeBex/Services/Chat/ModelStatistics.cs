/*
 * Plain counters, all starting at 0, and a per-category element count; nothing here checks that
 * the categories add up to TotalElements.
 */
using System.Collections.Generic;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Cifras del modelo reunidas por ModelAnalyzer.
    /// </summary>
    public class ModelStatistics
    {
        public int TotalElements { get; set; }
        public int TotalViews { get; set; }
        public int TotalSheets { get; set; }
        public int TotalFamilies { get; set; }
        public int TotalWarnings { get; set; }
        public long FileSizeBytes { get; set; }
        /// <summary>
        /// Keyed case-sensitively by category name.
        /// </summary>
        public Dictionary<string, int> ElementCountByCategory { get; set; } = new Dictionary<string, int>();
    }
}
