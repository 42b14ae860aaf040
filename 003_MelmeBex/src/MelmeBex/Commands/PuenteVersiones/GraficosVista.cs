/*
 * View crop written by the version bridge's importer: the crop box in the stored frame and the far
 * clip depth of the view.
 */
using Autodesk.Revit.DB;

namespace MelmeBex.Commands.PuenteVersiones
{
    internal static class GraficosVista
    {
        /// <summary>
        /// Crops the view to the box min..max expressed in the frame t (origin at 0..2, then BasisX,
        /// BasisY and BasisZ in threes), turns the crop on and sets the far clip offset, where the
        /// view has one, to the given depth.
        /// </summary>
        public static void Recortar(View vista, double[] min, double[] max, double[] t, double lejano)
        {
            var tr = Transform.Identity;
            tr.Origin = new XYZ(t[0], t[1], t[2]);
            tr.BasisX = new XYZ(t[3], t[4], t[5]);
            tr.BasisY = new XYZ(t[6], t[7], t[8]);
            tr.BasisZ = new XYZ(t[9], t[10], t[11]);
            vista.CropBoxActive = true;
            vista.CropBox = new BoundingBoxXYZ { Min = PuenteGeometria.ToXyz(min), Max = PuenteGeometria.ToXyz(max), Transform = tr };
            Parameter lejos = vista.get_Parameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR);
            if (lejos != null && !lejos.IsReadOnly) lejos.Set(lejano);
        }
    }
}
