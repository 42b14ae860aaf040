/*
 * Holds the data for one column considered for splitting: the column and its names, the beams that
 * intersect it and the lowest of them, bottom and top elevations, a split ratio, and a can-split
 * flag with a status message. Strings and the beam list start non-null, while Column and
 * LowestBeam may be null.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.DB.Structure.StructuralSections;

namespace Core
{
    public class ColumnSplitInfo
    {
        public FamilyInstance Column { get; set; } = null;
        public string ColumnName { get; set; } = string.Empty;
        public string TopLevelName { get; set; } = string.Empty;
        public List<FamilyInstance> IntersectingBeams { get; set; } = new List<FamilyInstance>();
        public FamilyInstance LowestBeam { get; set; }
        public double SplitRatio { get; set; }
        public bool CanSplit { get; set; }
        public string StatusMessage { get; set; } = string.Empty;
        public double ColumnBottomZ { get; set; }
        public double ColumnTopZ { get; set; }
        public double BeamBottomZ { get; set; }
    }
}
