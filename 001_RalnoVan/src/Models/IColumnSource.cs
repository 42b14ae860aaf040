/*
 * What the embedded column preview reads from the engine that will place the bars: the preview
 * data of one column, the storeys of a stack, the stirrup heights of a column and the beams that
 * cross it. The engine answers with the same geometry it builds, so the preview shows what will be
 * placed.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RalnoVan.UI.Controls;

namespace RalnoVan.Models
{
    public interface IColumnSource
    {
        /// <summary>Section, bars and stirrup loops of one column; null when it has no profile.</summary>
        ColumnPreviewData? BuildPreviewData(Element column);

        /// <summary>One storey per column of the stack, bottom to top.</summary>
        List<ColumnStory> BuildPreviewData(List<Element> stack);

        /// <summary>Heights (ft) of the column's stirrups.</summary>
        List<double> ReadOffsets(Element column);

        /// <summary>Bottom and top (ft) of each beam crossing the column.</summary>
        List<(double Abajo, double ArribaTope)> ReadTraslapes(Element column);
    }
}
