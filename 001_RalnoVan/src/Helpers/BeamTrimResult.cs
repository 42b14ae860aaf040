/*
 * Counts CmdTrimBeams shows after a trim: beams cut, the resulting pieces (selected afterwards),
 * beams left as they were, beams skipped because they hold reinforcement, and beams that failed.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    public sealed class BeamTrimResult
    {
        public int Procesadas { get; set; }
        public List<ElementId> Piezas { get; } = new List<ElementId>();
        public int SinCambios { get; set; }
        public int ConArmadura { get; set; }
        public int Errores { get; set; }
    }
}
