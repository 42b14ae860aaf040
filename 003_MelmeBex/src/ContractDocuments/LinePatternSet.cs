/*
 * The project's line and drafting fill pattern names, as LoadPatternCatalog lists them for the
 * line and fill editors of the view-color window.
 */
using System.Collections.Generic;

namespace ContractDocuments
{
    internal sealed class LinePatternSet
    {
        public List<string> Lineas { get; set; } = new List<string>();
        public List<string> Rellenos { get; set; } = new List<string>();
    }
}
