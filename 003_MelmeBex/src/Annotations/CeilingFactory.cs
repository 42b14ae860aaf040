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
        public static Ceiling? CreateCeiling(Document a, IList<CurveLoop> b, ElementId c, ElementId d)
        {
            return Ceiling.Create(a, b, c, d);
        }
    }
}
