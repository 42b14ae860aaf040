/*
 * Totals of one column-splitting run (ColumnSplitter.SplitColumns): how many columns came in, were
 * analysed, had no beams, were cut or failed, the ids of the new lower pieces, and the warning and
 * error lines shown by the column window.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Core
{
    public class ColumnAnalysisResult
    {
        public int TotalColumnas { get; set; }
        public int ColumnasAnalizadas { get; set; }
        public int ColumnasSinVigas { get; set; }
        public int ColumnasCortadas { get; set; }
        public int ColumnasConError { get; set; }
        public List<ElementId> NewElementIds { get; set; } = new List<ElementId>();
        public List<string> Advertencias { get; set; } = new List<string>();
        public List<string> Errores { get; set; } = new List<string>();
    }
}
