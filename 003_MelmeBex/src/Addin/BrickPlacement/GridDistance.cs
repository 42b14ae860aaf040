/*
 * GridDistance pairs a grid name with a distance, and ElementLocation pairs a Revit element with a
 * location typed only as object, so readers must cast it. Both set their values once in the
 * constructor and expose them read-only.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ClosedXML.Excel;

namespace Addin.BrickPlacement
{
    public sealed class GridDistance
    {
        public string NameGrid { get; }
        public double Distance { get; }

        public GridDistance(string nameGrid, double distance)
        {
            NameGrid = nameGrid;
            Distance = distance;
        }
    }

    public sealed class ElementLocation
    {
        public Autodesk.Revit.DB.Element Element { get; }
        public object Location { get; }

        public ElementLocation(Autodesk.Revit.DB.Element element, object location)
        {
            Element = element;
            Location = location;
        }
    }
}
