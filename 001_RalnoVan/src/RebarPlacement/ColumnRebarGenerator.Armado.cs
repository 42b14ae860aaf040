using System.Collections.Generic;
using Autodesk.Revit.DB;
using RalnoVan.Models;

namespace RebarPlacement
{
    public partial class ColumnRebarGenerator
    {
        /// <summary>
        /// Places a run of stacked columns with one settings object. Only the top column of the
        /// run takes the top-column ending when the run is the top of its stack.
        /// </summary>
        public void Generate(List<Element> tramo, ColumnRebarConfig config)
        {
            bool arriba = config.IsTopColumn;
            try
            {
                for (int i = 0; i < tramo.Count; i++)
                {
                    config.IsTopColumn = arriba && i == tramo.Count - 1;
                    PlaceColumnRebar(tramo[i], config);
                }
            }
            finally { config.IsTopColumn = arriba; }
        }
    }
}
