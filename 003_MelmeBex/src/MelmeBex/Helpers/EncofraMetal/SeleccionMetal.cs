using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Models.EncofraMetal;

namespace MelmeBex.Helpers.EncofraMetal
{
    /// <summary>
    /// Qué es sustrato válido por módulo.
    /// </summary>
    public static class SeleccionMetal
    {
        /// <summary>
        /// Categories are returned as integer ids so they can be compared with an element's
        /// category id. Ramps also accept floors, foundation beams accept framing and foundations,
        /// and any unlisted module falls back to walls and structural foundations.
        /// </summary>
        private static int[] Categorias(ModuloMetal m)
        {
            switch (m)
            {
                case ModuloMetal.Zapata:          return new[]{(int)BuiltInCategory.OST_StructuralFoundation};
                case ModuloMetal.Columna:         return new[]{(int)BuiltInCategory.OST_StructuralColumns, (int)BuiltInCategory.OST_Columns};
                case ModuloMetal.Viga:            return new[]{(int)BuiltInCategory.OST_StructuralFraming};
                case ModuloMetal.Losa:            return new[]{(int)BuiltInCategory.OST_Floors};
                case ModuloMetal.Muro:            return new[]{(int)BuiltInCategory.OST_Walls};
                case ModuloMetal.Escalera:        return new[]{(int)BuiltInCategory.OST_Stairs};
                case ModuloMetal.Rampa:           return new[]{(int)BuiltInCategory.OST_Ramps, (int)BuiltInCategory.OST_Floors};
                case ModuloMetal.VigaCimentacion: return new[]{(int)BuiltInCategory.OST_StructuralFraming, (int)BuiltInCategory.OST_StructuralFoundation};
                default:                          return new[]{(int)BuiltInCategory.OST_Walls, (int)BuiltInCategory.OST_StructuralFoundation};
            }
        }

        public static bool Admite(ModuloMetal m, Element e)
        {
            // A null element, an element without a category, or a type is never valid for any
            // module.
            if (e?.Category == null || e is ElementType) return false;
            // El muro CORTINA NO es pared.
            if (e is Wall muro && muro.WallType?.Kind == WallKind.Curtain) return false;
            // For footings, other elements in the structural foundation category are rejected even
            // though the category matches.
            if (m == ModuloMetal.Zapata && !(e is FamilyInstance) && !(e is Floor)) return false;
            // The category id is converted with ModelExtensions.ElementIdToLong and cast to int to
            // match the integer list.
            return Categorias(m).Contains((int)ModelExtensions.ElementIdToLong(e.Category.Id));
        }

        /// <summary>Por categoría.</summary>
        public static List<Element> Todos(Document doc, ModuloMetal m)
        {
            var filtro = new ElementMulticategoryFilter(Categorias(m).Select(c => (BuiltInCategory)c).ToList());
            // The multicategory filter narrows the collector inside Revit, and Admite then adds
            // the curtain wall and footing checks that a category filter cannot express.
            return new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(filtro).Where(e => Admite(m, e)).ToList();
        }

        /// <summary>
        /// Filtro de selección del módulo; admite también elementos de modelos vinculados.
        /// </summary>
        public sealed class Filtro : ISelectionFilter
        {
            private readonly Document _doc;
            private readonly ModuloMetal _m;

            public Filtro(Document doc, ModuloMetal m)
            {
                _doc = doc; _m = m;
            }

            /// <summary>
            /// Link instances are allowed as a whole so the pick can reach into the linked model,
            /// where AllowReference applies the real test.
            /// </summary>
            public bool AllowElement(Element elem) => elem is RevitLinkInstance || Admite(_m, elem);

            public bool AllowReference(Reference reference, XYZ position)
            {
                // References with no linked element id point at host elements, and AllowElement
                // already judged those, so they are refused here.
                if (reference?.LinkedElementId == null || reference.LinkedElementId == ElementId.InvalidElementId) return false;
                try
                {
                    var vinculo = _doc.GetElement(reference.ElementId) as RevitLinkInstance;
                    // The element is read from the link's own document; if there is no link
                    // instance or no loaded document, Admite gets null and returns false.
                    return Admite(_m, vinculo?.GetLinkDocument()?.GetElement(reference.LinkedElementId));
                }
                catch (Exception) { return false; }
            }
        }
    }
}
