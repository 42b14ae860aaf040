/*
 * Declares only ClaseUnion.
 */
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace RalnoVan.Helpers.Union
{
    /// <summary>
    /// Each member carries an explicit value from 0 to 9, so reordering the lines leaves the
    /// numbers unchanged, and a new member needs a value not yet used.
    /// </summary>
    public enum ClaseUnion
    {
        Cimentacion = 0,
        PilamibeTixl = 1,
        MuroEstructural = 2,
        Viga = 3,
        LosaEstructural = 4,
        Cubierta = 5,
        MuroNoEstructural = 6,
        PilarArquitectonico = 7,
        Piso = 8,
        ModeloGenerico = 9,
    }
}
