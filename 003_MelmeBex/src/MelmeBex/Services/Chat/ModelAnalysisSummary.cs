/*
 * Counts issues by severity, folding Warning into high and Info into low, and scores health as 100
 * minus 20 per critical, 10 per high, 5 per medium and 1 per low, floored at 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Resumen de un ModelAnalysisResult: cuentas por severidad y una puntuación de salud 0-100.
    /// Warning cuenta como prioridad alta e Info como baja.
    /// </summary>
    public class ModelAnalysisSummary
    {
        public ModelAnalysisSummary(IEnumerable<ModelIssue> issues)
        {
            // A null sequence is treated as empty, which gives every count 0 and a score of 100.
            var list = (issues ?? Enumerable.Empty<ModelIssue>()).ToList();
            TotalIssues = list.Count;
            CriticalIssues = list.Count(i => i.Severity == IssueSeverity.Critical);
            HighPriorityIssues = list.Count(i => i.Severity == IssueSeverity.High || i.Severity == IssueSeverity.Warning);
            MediumPriorityIssues = list.Count(i => i.Severity == IssueSeverity.Medium);
            LowPriorityIssues = list.Count(i => i.Severity == IssueSeverity.Low || i.Severity == IssueSeverity.Info);
            RequiresManualReview = list.Count(i => !i.CanAutoFix);
            // For example, 1 critical, 2 warnings and 3 info give 100 − (20 + 20 + 3) = 57, which
            // GetHealthStatus reports as "Regular"; five critical issues already reach the floor
            // of 0.
            HealthScore = Math.Max(0, 100 - (CriticalIssues * 20 + HighPriorityIssues * 10 + MediumPriorityIssues * 5 + LowPriorityIssues));
        }

        public int TotalIssues { get; }
        public int CriticalIssues { get; }
        public int HighPriorityIssues { get; }
        public int MediumPriorityIssues { get; }
        public int LowPriorityIssues { get; }
        public int RequiresManualReview { get; }
        public int HealthScore { get; }

        public string GetHealthStatus() =>
            HealthScore >= 90 ? "Excelente" :
            HealthScore >= 70 ? "Bueno" :
            HealthScore >= 50 ? "Regular" : "Crítico";
    }
}
