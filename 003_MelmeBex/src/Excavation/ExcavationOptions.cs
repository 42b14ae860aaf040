/*
 * Holds the switches for an excavation run, each on by default, plus a UIApplication that starts
 * as null.
 */
using Autodesk.Revit.UI;

namespace Excavation
{
    public sealed class ExcavationOptions
    {
        public bool ModificarTerreno { get; set; } = true;
        public bool ExcavarConEstructura { get; set; } = true;
        public bool ZanjasAbiertas { get; set; } = true;
        public bool SolidosDeMetrado { get; set; } = true;
        public UIApplication App { get; set; }
    }
}
