/*
 * Turns category names into Revit categories for a given document. TryParseCategory maps a name to
 * a BuiltInCategory through NameMap.Mapa and Enum.TryParse, caching every answer including misses.
 * FindCategory uses that result with Category.GetCategory and otherwise searches the document's
 * categories by name, and FindCategoryIds repeats this over many names, keeping each id once.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System;
using App.Resources;

namespace ViewTemplateDefaults
{
    public static class CategoryResolver
    {
        /// <summary>
        /// Case-insensitive cache from name to result, where INVALID marks a name that could not be
        /// mapped. Every access goes through the lock below.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, BuiltInCategory> Resueltas = new System.Collections.Generic.Dictionary<string, BuiltInCategory>(System.StringComparer.OrdinalIgnoreCase);

        public static bool TryParseCategory(string nombre, out BuiltInCategory categoria)
        {
            categoria = BuiltInCategory.INVALID;
            if (string.IsNullOrWhiteSpace(nombre)) return false;
            lock (Resueltas)
            {
                // A cached INVALID returns false without repeating the lookup.
                if (Resueltas.TryGetValue(nombre, out categoria)) return categoria != BuiltInCategory.INVALID;
                BuiltInCategory resuelta = BuiltInCategory.INVALID;
                // Both steps must succeed, and Enum.TryParse here is case-sensitive, so the mapped
                // text must match the enum member's spelling.
                if (NameMap.Mapa.TryGetValue(nombre, out string interno) && Enum.TryParse(interno, out BuiltInCategory encontrada)) resuelta = encontrada;
                Resueltas[nombre] = resuelta;   // el 'no hay en esta versión' también se cachea
                categoria = resuelta;
                return resuelta != BuiltInCategory.INVALID;
            }
        }

        public static Category FindCategory(Document doc, string nombre)
        {
            if (doc is null || string.IsNullOrWhiteSpace(nombre)) return null;
            if (TryParseCategory(nombre, out BuiltInCategory categoria))
            {
                // An exception or a null result here is logged or skipped, and control falls
                // through to the name search.
                try
                {
                    Category resuelta = Category.GetCategory(doc, categoria);
                    if (resuelta is not null) return resuelta;
                }
                catch (Exception exception)
                {
                    Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetCachedString4272(), exception);
                }
            }

            try
            {
                // Fallback: returns the first category whose name matches, ignoring case.
                foreach (Category candidata in doc.Settings.Categories)
                    if (candidata.Name.Equals(nombre, StringComparison.OrdinalIgnoreCase)) return candidata;
            }
            catch (Exception exception)
            {
                Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetCachedString4272(), exception);
            }
            return null;
        }

        public static System.Collections.Generic.List<ElementId> FindCategoryIds(Document doc, System.Collections.Generic.IEnumerable<string> nombres)
        {
            var resueltas = new System.Collections.Generic.List<ElementId>();
            if (nombres is null) return resueltas;
            // A null doc makes every FindCategory call return null, giving an empty list; names
            // that resolve to the same category add its id once, in first-seen order.
            foreach (string nombre in nombres)
            {
                Category categoria = FindCategory(doc, nombre);
                if (categoria is not null && !resueltas.Contains(categoria.Id)) resueltas.Add(categoria.Id);
            }
            return resueltas;
        }
    }
}
