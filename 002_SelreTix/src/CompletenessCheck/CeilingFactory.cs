/*
 * CreateCeiling ignores all of its arguments and always returns null, so every caller must handle
 * a null ceiling.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System.Collections.Generic;

namespace CompletenessCheck
{
    static class CeilingFactory
    {
        public static Autodesk.Revit.DB.Ceiling CreateCeiling(
            Autodesk.Revit.DB.Document doc,
            IList<CurveLoop> curveLoops,
            Autodesk.Revit.DB.ElementId typeId,
            Autodesk.Revit.DB.ElementId levelId)
        {
            return null;
        }
    }
}
