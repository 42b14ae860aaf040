/*
 * Creates floors from boundary loops, a floor type id and a level id through Floor.Create.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Annotations
{
    internal static class FloorFactory
    {
        public static Floor? CreateFloor(Document a, IList<CurveLoop> b, ElementId c, ElementId d)
        {
            return Floor.Create(a, b, c, d);
        }
        public static Floor? CreateFloorFromLoops(Document a, CurveLoop b, IList<CurveLoop>? c, ElementId d, ElementId e)
        {
            // A null outer loop returns null without calling Revit.
            if (b == null)
                return null;
            // The outer loop comes first, then any extra loops in their given order.
            var loops = new List<CurveLoop> { b };
            if (c != null)
                loops.AddRange(c);
            return CreateFloor(a, loops, d, e);
        }
    }
}
