/*
 * Collects cut and fill volumes from the topography instances of a Revit document, one
 * ElementVolume row per element. CollectElementVolumes builds the collector and passes it to
 * Accumulate, which reads both volumes through GetPiedsParam. Errors are logged and swallowed at
 * two levels: a failing element is skipped, and a failing scan returns whatever rows were already
 * gathered, possibly none.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Addin.BrickPlacement;
using Annotations;
using App.Resources;

namespace Excavation
{
    public sealed class ElementVolume
    {
        public long ElementId { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public double CorteM3 { get; set; }
        public double RellenoM3 { get; set; }
    }

    public static class VolumeCollector
    {
        // Parámetros de volumen de corte y relleno
        private const BuiltInParameter CortePadre   = (BuiltInParameter)(-1012603);
        private const BuiltInParameter RellenoPadre = (BuiltInParameter)(-1012604);

        public static List<ElementVolume> CollectElementVolumes(Document? doc)
        {
            var log = new List<ElementVolume>();
            // A null document gives an empty list, so callers always receive a list and never
            // null.
            if (doc is null) return log;

            try
            {
                var col = new FilteredElementCollector(doc!)
                    .OfCategory(BuiltInCategory.OST_Topography)
                    .WhereElementIsNotElementType();
                Accumulate(col, log);
            }
            catch (Exception ex) { AppLogger.LogException(ex, "ScanExcavationIsSub"); }

            return log;
        }

        private static void Accumulate(FilteredElementCollector col, List<ElementVolume> log)
        {
            foreach (var e in col)
            {
                try
                {
                    double corte   = GetPiedsParam(e, CortePadre);
                    double relleno = GetPiedsParam(e, RellenoPadre);
                    // The test is in cubic metres because GetPiedsParam has already converted. For
                    // example, cut 0.0005 with fill 0 drops the element, while cut 0 with fill
                    // 0.002 keeps it.
                    if (corte <= 0.001 && relleno <= 0.001) continue;

                    // Blank or whitespace names get a placeholder, so every row has display text.
                    log.Add(new ElementVolume
                    {
                        ElementId = ModelExtensions.ElementIdToLong(e.Id),
                        Nombre    = string.IsNullOrWhiteSpace(e.Name) ? "(sin nombre)" : e.Name,
                        CorteM3   = corte,
                        RellenoM3 = relleno,
                    });
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString266(), "ScanAccumulateElement", ex); }
            }
        }

        private static double GetPiedsParam(Element e, BuiltInParameter bip)
        {
            var p = e.get_Parameter(bip);
            // A missing or unset parameter counts as zero, so an element with neither parameter
            // falls under the caller's threshold and is skipped.
            if (p is null || !p.HasValue) return 0.0;
            // AsDouble gives Revit's internal-unit value; the conversion returns cubic metres to
            // match the M3 properties.
            return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.CubicMeters);
        }
    }
}
