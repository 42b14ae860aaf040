/*
 * Places a run of stacked round columns with ColumnRebarBuilder: bars on a circle and ties, the
 * top-column ending only on the run's last column when the run tops its stack.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RalnoVan.Models;

namespace RebarPlacement
{
    public class RoundColumnRebarGenerator
    {
        private readonly ColumnRebarBuilder _builder;

        public RoundColumnRebarGenerator(Document doc)
        {
            _builder = new ColumnRebarBuilder(doc);
        }

        public void Generate(List<Element> tramo, RoundColumnRebarConfig config)
        {
            bool arriba = config.IsTopColumn;
            try
            {
                for (int i = 0; i < tramo.Count; i++)
                {
                    config.IsTopColumn = arriba && i == tramo.Count - 1;
                    _builder.CreateColumnRebar(tramo[i], config);
                }
            }
            finally { config.IsTopColumn = arriba; }
        }
    }
}
