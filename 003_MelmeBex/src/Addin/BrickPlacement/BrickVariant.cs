/*
 * One measured brick type of a slab layout: the family type, the centre and extents of its solids
 * in the probe's own frame, their volume, and the placer that puts it in the model (none for hosted
 * families or when no placer was asked for). BrickLayout.MeasureFamily fills it.
 */
using App.BrickEdges;
using Autodesk.Revit.DB;

namespace Addin.BrickPlacement
{
    public sealed class BrickVariant
    {
        public FamilySymbol Simbolo { get; set; }

        public XYZ Centro { get; set; }

        public XYZ Medidas { get; set; }

        public double Volumen { get; set; }

        public FamilyPlacer Colocador { get; set; }
    }
}
