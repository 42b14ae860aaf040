/*
 * Builds a floor from the first curve loop only, so any further loops are ignored. The method
 * returns null when no loop is given, when typeId is not a FloorType or when levelId is not a
 * Level. Otherwise it calls NewFloor with structural set to false, which needs an open
 * transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using System.Collections.Generic;

namespace CompletenessCheck
{
    static class FloorFactory
    {
        public static Autodesk.Revit.DB.Floor CreateFloor(
            Autodesk.Revit.DB.Document doc,
            IList<CurveLoop> curveLoops,
            Autodesk.Revit.DB.ElementId typeId,
            Autodesk.Revit.DB.ElementId levelId)
        {

            Autodesk.Revit.DB.CurveLoop newloop = curveLoops != null && curveLoops.Count > 0 ? curveLoops[0] : null;
            if (newloop == null) return null;
            Autodesk.Revit.DB.CurveArray curves = new Autodesk.Revit.DB.CurveArray();
            foreach (var c in newloop) curves.Append(c);
            var type = doc.GetElement(typeId) as Autodesk.Revit.DB.FloorType;
            var lvl = doc.GetElement(levelId) as Autodesk.Revit.DB.Level;
            if (type == null || lvl == null) return null;
            return doc.Create.NewFloor(curves, type, lvl, false);
        }
    }
}
