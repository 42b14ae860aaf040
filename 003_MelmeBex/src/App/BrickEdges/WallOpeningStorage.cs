/*
 * Remembers, per wall, the openings the brick tools cut into it and the area each void cut
 * removed (internal square feet), so the masonry take-off can add that area back to the wall's
 * computed area. Entries whose opening is no longer in the document are ignored.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace App.BrickEdges;

public static class WallOpeningStorage
{
    private static readonly Dictionary<ElementId, Dictionary<ElementId, double>> PorMuro = new Dictionary<ElementId, Dictionary<ElementId, double>>();

    private static Dictionary<ElementId, double> De(Element wall)
    {
        if (!PorMuro.TryGetValue(wall.Id, out var d)) PorMuro[wall.Id] = d = new Dictionary<ElementId, double>();
        return d;
    }

    /// <summary>Openings created in the wall; their area is not known here, so they add none.</summary>
    public static void SaveOpenings(Element wall, IEnumerable<ElementId> openingIds)
    {
        if (wall == null || openingIds == null) return;
        var d = De(wall);
        foreach (var id in openingIds) if (!d.ContainsKey(id)) d[id] = 0;
    }

    /// <summary>The area (internal units) a void instance removed from the wall.</summary>
    public static void SaveCutArea(Element wall, ElementId instanceId, double area)
    {
        if (wall == null || instanceId == null) return;
        De(wall)[instanceId] = area;
    }

    /// <summary>Sum of the areas cut from the wall by openings still in its document.</summary>
    public static double ComputeOpeningArea(Element wall)
    {
        if (wall == null || !PorMuro.TryGetValue(wall.Id, out var d)) return 0;
        return d.Where(kv => wall.Document?.GetElement(kv.Key) != null).Sum(kv => kv.Value);
    }
}
