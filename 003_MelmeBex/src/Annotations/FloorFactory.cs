/*
 * Creates floors from boundary loops, a floor type id and a level id through Floor.Create.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Annotations
{
    internal static class FloorFactory
    {
        public static Floor? CreateFloor(Document doc, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            return Floor.Create(doc, profile, floorTypeId, levelId);
        }
        public static Floor? CreateFloorFromLoops(Document doc, CurveLoop outerLoop, IList<CurveLoop>? extraLoops, ElementId floorTypeId, ElementId levelId)
        {
            // A null outer loop returns null without calling Revit.
            if (outerLoop == null)
                return null;
            // The outer loop comes first, then any extra loops in their given order.
            var loops = new List<CurveLoop> { outerLoop };
            if (extraLoops != null)
                loops.AddRange(extraLoops);
            return CreateFloor(doc, loops, floorTypeId, levelId);
        }
    }
}
