/*
 * Levels from a drawn section or elevation: each horizontal line of the chosen layer (drawn along
 * the drawing's X axis, long enough) marks a level at its height, read on the drawing's Y axis. Lines
 * whose heights lie within the tolerance are one level (at their mean); the lowest one is elevation
 * zero and the others keep their distance above it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    public static class LevelModelingEngine
    {
        public static List<LevelType> GetLevelTypes(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(LevelType)).Cast<LevelType>().OrderBy(t => t.Name).ToList();

        /// <summary>Level elevations in feet, ascending, the lowest at zero; empty when no line qualifies.</summary>
        public static List<double> Elevaciones(List<Curve> curvas, double longitudMinFt, double toleranciaFt)
        {
            var alturas = curvas.OfType<Line>()
                .Where(l => l.Length >= longitudMinFt && Math.Abs(l.Direction.Y) < 0.01 && Math.Abs(l.Direction.Z) < 0.01)
                .Select(l => (l.GetEndPoint(0).Y + l.GetEndPoint(1).Y) / 2)
                .OrderBy(y => y).ToList();
            var grupos = new List<List<double>>();
            foreach (var y in alturas)
            {
                if (grupos.Count > 0 && y - grupos[grupos.Count - 1][0] <= toleranciaFt) grupos[grupos.Count - 1].Add(y);
                else grupos.Add(new List<double> { y });
            }
            if (grupos.Count == 0) return new List<double>();
            double cero = grupos[0].Average();
            return grupos.Select(g => g.Average() - cero).ToList();
        }

        /// <summary>Name for a level at the elevation given in feet: "N+3.20" (metres, two decimals).</summary>
        public static string Nombre(double elevacionFt) =>
            "N" + (elevacionFt * 0.3048).ToString("+0.00;-0.00", CultureInfo.InvariantCulture);
    }
}
