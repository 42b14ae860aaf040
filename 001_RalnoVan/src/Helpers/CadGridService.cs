/*
 * What the grid window reads besides the drawing's lines: the document's grid types, and the size
 * of the grid bubbles drawn on the layer — the most frequent circle diameter there, turned into its
 * size on paper by the active view's scale (a 0.8 m circle at 1:100 is 8 mm). The size is returned
 * in feet, the unit the bubble parameter takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers
{
    public static class CadGridService
    {
        public static List<GridType> GetGridTypes(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(GridType)).Cast<GridType>().OrderBy(t => t.Name).ToList();

        /// <summary>0 when the layer holds no circle.</summary>
        public static double GetMarkSizeMeters(Document doc, ImportInstance import, string layer)
        {
            var diametros = CadGeometryService.GetCurvesFromLayer(doc, import, layer).OfType<Arc>()
                .Where(a => Math.Abs(a.Length - 2 * Math.PI * a.Radius) < 1e-6 * Math.Max(1, a.Radius))
                .Select(a => Math.Round(2 * a.Radius * 304.8))   // grouped to the millimetre
                .ToList();
            if (diametros.Count == 0) return 0;
            double mm = diametros.GroupBy(d => d).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First().Key;
            int escala = Math.Max(1, doc.ActiveView?.Scale ?? 1);
            return mm / escala / 304.8;
        }
    }
}
