/*
 * Model quality audit, as QualityAuditService gives it.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RalnoVan.VelteTec.Models;

namespace RalnoVan.VelteTec.Interfaces
{
    public interface IQualityAuditService
    {
        IList<SmartReportItem> RunAudit(Document doc);
    }
}
