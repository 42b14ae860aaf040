/*
 * Sorts elements into joint classes for the joining commands. ClaseDe maps an element's category
 * (and, for walls and floors, its structural flag) to a ClaseUnion, or null when the element takes
 * no part in joining. Elementos collects every such element of a view, or of the whole model when
 * no view is given.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RalnoVan.Helpers.Union;

namespace RalnoVan.Helpers
{
    internal static class GeometriaUnion
    {
        /// <summary>La clase de unión del elemento, o null si no se une.</summary>
        public static ClaseUnion? ClaseDe(Element? elem)
        {
            if (elem?.Category == null) return null;
            switch ((BuiltInCategory)elem.Category.Id.Value)
            {
                case BuiltInCategory.OST_StructuralFoundation: return ClaseUnion.Cimentacion;
                case BuiltInCategory.OST_StructuralColumns: return ClaseUnion.PilamibeTixl;
                case BuiltInCategory.OST_StructuralFraming: return ClaseUnion.Viga;
                case BuiltInCategory.OST_Roofs: return ClaseUnion.Cubierta;
                case BuiltInCategory.OST_Columns: return ClaseUnion.PilarArquitectonico;
                case BuiltInCategory.OST_GenericModel: return ClaseUnion.ModeloGenerico;
                case BuiltInCategory.OST_Walls:
                    return Estructural(elem, BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)
                        ? ClaseUnion.MuroEstructural : ClaseUnion.MuroNoEstructural;
                case BuiltInCategory.OST_Floors:
                    return Estructural(elem, BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)
                        ? ClaseUnion.LosaEstructural : ClaseUnion.Piso;
                default: return null;
            }
        }

        /// <summary>Los elementos con clase de unión de la vista, o de todo el modelo si la vista es null.</summary>
        public static List<Element> Elementos(Document doc, View? vista)
        {
            var colector = vista == null
                ? new FilteredElementCollector(doc)
                : new FilteredElementCollector(doc, vista.Id);
            return colector.WhereElementIsNotElementType()
                .ToElements()
                .Where(e => ClaseDe(e) != null)
                .ToList();
        }

        private static bool Estructural(Element elem, BuiltInParameter flag)
            => elem.get_Parameter(flag)?.AsInteger() == 1;
    }
}
