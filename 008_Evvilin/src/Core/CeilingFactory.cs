/*
 * Forwards ceiling creation unchanged to Ceiling.Create, so any checks on the profile loops, type
 * or level are left to Revit.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Core
{
    internal static class CeilingFactory
    {
        public static global::Autodesk.Revit.DB.Ceiling CreateCeiling(global::Autodesk.Revit.DB.Document document, IList<CurveLoop> profile, global::Autodesk.Revit.DB.ElementId ceilingTypeId, global::Autodesk.Revit.DB.ElementId levelId)
        {
            return global::Autodesk.Revit.DB.Ceiling.Create(document, profile, ceilingTypeId, levelId);
        }
    }
}
