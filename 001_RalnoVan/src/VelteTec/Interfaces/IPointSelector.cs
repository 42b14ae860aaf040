/*
 * Point picking in the Revit UI, as PointSelectionService gives it.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RalnoVan.VelteTec.Interfaces
{
    public interface IPointSelector
    {
        /// <summary>
        /// Returns the picked point and, through elemento, an element id that comes with the pick.
        /// </summary>
        XYZ SeleccionarPunto(UIDocument uiDocument, string mensaje, out ElementId elemento);
        /// <summary>
        /// The bool reports whether a box was obtained; its two corners come back in p1 and p2.
        /// </summary>
        bool SeleccionarCaja(UIDocument uiDocument, string mensaje, out XYZ p1, out XYZ p2);
        XYZ SelectPoint(UIDocument uiDocument, string message = "Seleccione un punto");
        /// <summary>
        /// Returns several points; the default prompt tells the user that Escape ends the picking.
        /// </summary>
        IList<XYZ> SelectPoints(UIDocument uiDocument, string message = "Seleccione puntos (ESC para terminar)");
    }
}
