/*
 * Holds how many modelled finishes were found through each of two sources, and whether any were
 * found at all.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Cuántos acabados modelados se encontraron, por cada uno de sus dos orígenes.
    /// </summary>
    public sealed class OrigenAcabadosDto
    {
        public int DeAcabados { get; set; }
        public int DeAcabadosAu { get; set; }

        /// <summary>Hay algo modelado de cualquiera de las dos maneras.</summary>
        public bool HayModelados => DeAcabados + DeAcabadosAu > 0;
    }
}
