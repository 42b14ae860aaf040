/*
 * Creates Revit floors from curve-loop profiles; the openings variant builds one loop list and
 * hands it to CreateFloor.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Core
{
    internal static class FloorFactory
    {
        public static global::Autodesk.Revit.DB.Floor CreateFloor(global::Autodesk.Revit.DB.Document document, IList<CurveLoop> profile, global::Autodesk.Revit.DB.ElementId floorTypeId, global::Autodesk.Revit.DB.ElementId levelId)
        {
            return global::Autodesk.Revit.DB.Floor.Create(document, profile, floorTypeId, levelId);
        }

        public static global::Autodesk.Revit.DB.Floor CreateFloorWithOpenings(global::Autodesk.Revit.DB.Document document, CurveLoop outerLoop, IList<CurveLoop> openings, global::Autodesk.Revit.DB.ElementId floorTypeId, global::Autodesk.Revit.DB.ElementId levelId)
        {
            // A missing outer boundary returns null before any change to the document.
            if (outerLoop == null)
            {
                return null;
            }
            // Outer boundary first, then openings; for example, one outer loop and two openings
            // give a three-loop profile.
            List<CurveLoop> profile = new List<CurveLoop>
            {
                outerLoop
            };
            // Null openings means a floor with just the outer boundary.
            if (openings != null)
            {
                profile.AddRange(openings);
            }
            return CreateFloor(document, profile, floorTypeId, levelId);
        }
    }
}
