/*
 * ReportSeverity grades a SmartReportItem, from Critical (worst) down to Low.
 */
namespace RalnoVan.VelteTec.Models
{
    public enum ReportSeverity { Critical, High, Medium, Low }
}
