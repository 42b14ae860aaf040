using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using App.Text;

namespace RebarPlacement
{
    // Queries Revit rebar objects by their partition parameter
    public class RebarQuery
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Document doc;

        public RebarQuery(Document document)
        {
            doc = document;
        }

        /// <summary>
        /// Lists all unique Partition parameter values found in the active Revit model.
        /// </summary>
        public List<string> ListRebarNames()
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Rebar))
                .Cast<Rebar>()
                .Select(r => r.LookupParameter(StringTable.GetStringResource313())?.AsString() ?? StringTable.GetStringResource166())
                .Where(c => !string.IsNullOrEmpty(c))
                .Distinct()
                .OrderBy(c => c)
                .ToList();
        }

        /// <summary>
        /// Lists all unique Rebar Bar Types filtered by a specific Partition code.
        /// </summary>
        public List<string> ListRebarTypeNamesByPartition(string partition)
        {
            var rebarsQuery = new FilteredElementCollector(doc)
                .OfClass(typeof(Rebar))
                .Cast<Rebar>();

            // A null or empty partition means every rebar is included.
            if (!string.IsNullOrEmpty(partition))
            {
                rebarsQuery = rebarsQuery.Where(r =>
                    (r.LookupParameter(StringTable.GetStringResource313())?.AsString() ?? StringTable.GetStringResource166()) == partition);
            }

            return rebarsQuery.Select(r => doc.GetElement(r.GetTypeId()) as RebarBarType)
                .Where(t => t != null)
                .Select(t => t.Name)
                .Distinct()
                .OrderBy(n => n)
                .ToList();
        }

        /// <summary>
        /// Applies per-member visual overrides (color and fill patterns) to Revit rebar instances given a mapping of Bar Type Name -> Color.
        /// When partition is provided, only affects rebars with that specific partition parameter.
        /// </summary>
        public void ApplyColorOverrides(Dictionary<string, System.Windows.Media.Color> colorMapping, string partition)
        {
            View activeView = doc.ActiveView;

            // Get a solid fill pattern to ensure shades are clearly painted
            FillPatternElement solidFill = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);

            // The collector is lazy, so the partition filter is evaluated while overrides are
            // applied.
            var rebarsQuery = new FilteredElementCollector(doc)
                .OfClass(typeof(Rebar))
                .Cast<Rebar>();

            if (!string.IsNullOrEmpty(partition))
            {
                rebarsQuery = rebarsQuery.Where(r =>
                    (r.LookupParameter(StringTable.GetStringResource313())?.AsString() ?? StringTable.GetStringResource166()) == partition);
            }

            foreach (var rebar in rebarsQuery)
            {
                if (!(doc.GetElement(rebar.GetTypeId()) is RebarBarType bType))
                    continue;

                if (!colorMapping.TryGetValue(bType.Name, out var mediaColor))
                    continue;

                // Convert System.Windows.Media.Color (Alpha, Red, Green, Blue) to Revit DB Color (Red, Green, Blue)
                var revitColor = new Color(mediaColor.R, mediaColor.G, mediaColor.B);

                var overrides = new OverrideGraphicSettings();
                overrides.SetProjectionLineColor(revitColor);
                overrides.SetSurfaceForegroundPatternColor(revitColor);
                overrides.SetSurfaceBackgroundPatternColor(revitColor);
                overrides.SetCutForegroundPatternColor(revitColor);

                // Without a solid fill in the document only the colours are set, so surfaces may
                // not appear filled.
                if (solidFill != null)
                {
                    overrides.SetSurfaceForegroundPatternId(solidFill.Id);
                    overrides.SetSurfaceBackgroundPatternId(solidFill.Id);
                    overrides.SetCutForegroundPatternId(solidFill.Id);
                }

                // Overrides apply only to the active view, which must be a view that accepts
                // element overrides.
                activeView.SetElementOverrides(rebar.Id, overrides);
            }
        }

        /// <summary>
        /// Resets visual overrides back to standard graphics for all rebar instances, or only by partition.
        /// </summary>
        public void ResetRebarOverrides(string partition)
        {
            View activeView = doc.ActiveView;

            var rebarsQuery = new FilteredElementCollector(doc)
                .OfClass(typeof(Rebar))
                .Cast<Rebar>();

            if (!string.IsNullOrEmpty(partition))
            {
                rebarsQuery = rebarsQuery.Where(r =>
                    (r.LookupParameter(StringTable.GetStringResource313())?.AsString() ?? StringTable.GetStringResource166()) == partition);
            }

            // An empty settings object removes all element overrides in the active view.
            var clearOverrides = new OverrideGraphicSettings();

            foreach (var rebar in rebarsQuery)
            {
                activeView.SetElementOverrides(rebar.Id, clearOverrides);
            }
        }
    }
}
