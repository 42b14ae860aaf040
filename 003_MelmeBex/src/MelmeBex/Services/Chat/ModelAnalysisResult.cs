/*
 * Gathers one model analysis: identification, statistics, issues, suggestions and duration; the
 * summary is derived from the issues rather than stored.
 */
using System.Collections.Generic;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Resultado de ModelAnalyzer.AnalyzeModelAsync.
    /// </summary>
    public class ModelAnalysisResult
    {
        public string ModelName { get; set; } = "";
        public string ModelPath { get; set; } = "";
        public string RevitVersion { get; set; } = "";
        public ModelStatistics Statistics { get; set; } = new ModelStatistics();
        public List<ModelIssue> Issues { get; set; } = new List<ModelIssue>();
        public List<AiSuggestion> Suggestions { get; set; } = new List<AiSuggestion>();
        public long DurationMs { get; set; }
        /// <summary>
        /// A new summary is built on every read from the current Issues, so later edits to the list
        /// show up, and repeated reads recount each time.
        /// </summary>
        public ModelAnalysisSummary Summary => new ModelAnalysisSummary(Issues);
    }
}
