/*
 * Creates a ceiling by forwarding the document, boundary loops, ceiling type id and level id to
 * Ceiling.Create.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Annotations
{
    internal static class CeilingFactory
    {
        public static Ceiling? CreateCeiling(Document doc, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            return Ceiling.Create(doc, profile, ceilingTypeId, levelId);
        }
    }
}
