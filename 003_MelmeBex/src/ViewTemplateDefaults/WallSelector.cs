/*
 * Obtains the wall to work on and turns fitting messages into localized text. PickWall reuses the
 * current selection when it holds exactly one normal wall. Otherwise it prompts the user, and the
 * filter lets only non-curtain walls of the wall category be clicked.
 */
using System.Collections.Generic;
using System.Linq;
using App.BrickEdges;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using MelmeBex.Localization;

namespace ViewTemplateDefaults
{
    /// <summary>
    /// Selección de un muro a intervenir. Primero reutiliza la selección actual si contiene
    /// exactamente un muro normal; si no, espera a que el usuario seleccione en el plano.
    /// </summary>
    public static class WallSelector
    {
        public static Wall PickWall(UIDocument uiDoc, string ayuda)
        {
            Wall muro;
            Document doc = uiDoc.Document;
            ICollection<ElementId> seleccion = uiDoc.Selection.GetElementIds();
            if (seleccion.Count == 1)
            {
                muro = doc.GetElement(seleccion.First()) as Wall;
                if (muro != null && EsMuroNormal(muro)) return muro;
            }

            // Revit throws if the user cancels the pick, so callers must handle that.
            Reference referencia = uiDoc.Selection.PickObject(ObjectType.Element, new WallSelectionFilter2(), ayuda);
            return doc.GetElement(referencia.ElementId) as Wall;
        }

        /// <summary>
        /// Compares the message against known string-table entries. Any unknown message, including
        /// the default one, maps to a generic text.
        /// </summary>
        public static string GetLocalizedMessage(string mensaje)
        {
            if (mensaje == StringTable.GetString4916()) return Lang.Get(StringTable.GetString4922());
            if (mensaje == StringTable.GetString4917()) return Lang.Get(StringTable.GetString4923());
            if (mensaje == StringTable.GetString4919()) return Lang.Get(StringTable.GetString4924());
            return Lang.Get(StringTable.GetString4925());
        }

        private static bool EsMuroNormal(Element elemento)
        {
            Wall muro = elemento as Wall;
            if (muro == null) return false;
            Category categoria = elemento.Category;
            // Wall subclasses outside the wall category are rejected.
            if (categoria == null || CategoryExtensions.GetBuiltInCategory(categoria) != BuiltInCategory.OST_Walls) return false;
            WallType tipo = muro.WallType;
            // A wall with no type still counts as normal.
            return tipo == null || tipo.Kind != WallKind.Curtain;
        }

        private sealed class WallSelectionFilter2 : ISelectionFilter
        {
            public bool AllowElement(Element elemento) { return EsMuroNormal(elemento); }
            public bool AllowReference(Reference referencia, XYZ posicion) { return false; }
        }
    }
}
