/*
 * Options for detection and building: selected ids, wall type, detection tolerance, wall side, and
 * the type, level and dilation settings of the full build.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ViewTemplateDefaults
{
    public class PorticoParameters
    {
        public List<ElementId> SelectedColumnIds { get; set; } = new List<ElementId>();
        public List<ElementId> SelectedBeamIds { get; set; } = new List<ElementId>();
        /// <summary>
        /// Null by default, and WallBuilder.Build stops with a message when it doesn't resolve to a
        /// WallType.
        /// </summary>
        public ElementId WallTypeId { get; set; } = null;
        /// <summary>
        /// In metres, and PorticoDetector converts it to feet.
        /// </summary>
        public double Tolerance { get; set; } = 0.05;
        public WallSide Side { get; set; } = WallSide.Centro;
        public bool ModelPortico { get; set; } = false;
        public ElementId ColumnTypeId { get; set; } = null;
        public ElementId BeamTypeId { get; set; } = null;
        public double DilationInches { get; set; } = 1.0;
        public ElementId LevelId { get; set; } = null;
    }
}
