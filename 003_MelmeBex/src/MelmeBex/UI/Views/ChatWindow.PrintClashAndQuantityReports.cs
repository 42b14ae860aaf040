/*
 * Three report routines run against an open Revit document, and each returns the same five-part
 * tuple of success flag, Spanish user-facing text and three counters, so the chat window can
 * handle them alike. BatchPrintInternal collects real sheets, exports them to a single PDF and
 * summarizes the result. ClashDetectionInternal gathers structural and MEP elements by category
 * and passes category pairs to DetectClashes or DetectSelfClashes. Those two count overlaps of
 * bounding boxes widened by a tolerance, using BoundingBoxesIntersect. QuantityTakeoffInternal
 * groups elements by type and converts Revit's internal foot-based values to metric. Each routine
 * turns any exception into a false result that carries the error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text;
using Evvilin.Core.Services;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow : Window
    {
        /// <summary>
        /// Returns the sheet count in both the count and totalConflicts slots and always 0 for
        /// totalArea; success is false when there are no non-placeholder sheets, when the export
        /// reports failure or when anything throws.
        /// </summary>
        private (bool success, string message, int count, int totalArea, int totalConflicts) BatchPrintInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                // Obtener láminas (ViewSheet) - excluyendo placeholders
                var sheets = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.ViewSheet))
                    .Cast<Autodesk.Revit.DB.ViewSheet>()
                    .Where(s => !s.IsPlaceholder)
                    .OrderBy(s => s.SheetNumber)
                    .ToList();

                // Returns failure with every counter at 0 when the model has no real sheets, so
                // Export is only reached with at least one sheet id.
                if (sheets.Any() != true)
                     return (false, "No hay láminas para imprimir/exportar", 0, 0, 0);

                // Crear carpeta de exportación
                var documentPath = doc.PathName;
                // An unsaved document has an empty PathName, so output goes to
                // Revit_Exports\BatchPDF under the user's Documents folder; a saved model gets
                // Exports\BatchPDF beside its own file.
                var exportFolder = !string.IsNullOrEmpty(documentPath)
                    ? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(documentPath), "Exports", "BatchPDF")
                    : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Revit_Exports", "BatchPDF");

                // CreateDirectory also creates missing parent folders and does nothing when the
                // folder already exists, so repeated runs reuse the same folder.
                System.IO.Directory.CreateDirectory(exportFolder);

                // Configurar opciones de exportación PDF
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The second-resolution timestamp keeps successive runs from sharing a name, e.g.
                // a title of Torre.rvt gives Torre_Batch_ followed by the timestamp; two runs
                // within the same second would produce the same name.
                var fileName = $"{System.IO.Path.GetFileNameWithoutExtension(doc.Title)}_Batch_{timestamp}";

                // Limpiar caracteres inválidos del nombre
                fileName = string.Join("_", fileName.Split(System.IO.Path.GetInvalidFileNameChars()));

                // The name above was cleaned by splitting on every invalid file-name character and
                // rejoining with underscores, so A:B becomes A_B. Because all sheets go into one
                // file named FileName, the message below can report fileName plus .pdf as the
                // output.
                var pdfOptions = new Autodesk.Revit.DB.PDFExportOptions
                {
                    FileName = fileName,
                    Combine = true,  // Combinar todas las láminas en un solo PDF
                    AlwaysUseRaster = false,
                    ColorDepth = Autodesk.Revit.DB.ColorDepthType.Color,
                    ExportQuality = Autodesk.Revit.DB.PDFExportQualityType.DPI300,
                    HideCropBoundaries = true,
                    HideReferencePlane = true,
                    HideScopeBoxes = true,
                    RasterQuality = Autodesk.Revit.DB.RasterQualityType.High,
                    ZoomType = Autodesk.Revit.DB.ZoomType.Zoom,
                    ZoomPercentage = 100
                };

                // Exportar las láminas seleccionadas
                var sheetIds = sheets.Select(s => s.Id).ToList();

                // Exportar usando el método Export
                if (!doc.Export(exportFolder, sheetIds, pdfOptions))
                    return (false, "Error en batch print: la exportación PDF no se completó", 0, 0, 0);

                // Lista de láminas en el mensaje
                var sheetList = new StringBuilder();
                // Sheets appear in the order sorted above, which is a string sort on SheetNumber,
                // so A10 comes before A2.
                foreach (var sheet in sheets.Take(5))
                {
                    sheetList.AppendLine($"- {sheet.SheetNumber} - {sheet.Name}");
                }
                // With 8 sheets the list shows five lines followed by "... y 3 mas"; with exactly
                // 5 sheets no trailing line is added.
                if (sheets.Count > 5)
                {
                    sheetList.AppendLine($"... y {sheets.Count - 5} mas");
                }

                var message = $"Exportación batch completada\n" +
                             $"Archivo: {fileName}.pdf\n" +
                             $"Ubicación: {exportFolder}\n" +
                             $"Total láminas: {sheets.Count}\n" +
                             $"Láminas incluidas:\n{sheetList}";

                // The sheet count fills both count and totalConflicts, so a caller reading either
                // slot gets the number of exported sheets.
                return (true, message, sheets.Count, 0, sheets.Count);
            }
            catch (Exception ex)
            {
                // Any exception from collection, folder creation or export ends here, with zeroed
                // counters and only the exception message.
                return (false, "Error en batch print: " + ex.Message, 0, 0, 0);
            }
        }

        /// <summary>
        /// The counts are of element pairs whose widened bounding boxes overlap, not of distinct
        /// elements or true solid intersections, so one duct crossing three beams adds 3. The total
        /// goes in totalConflicts, and count and totalArea are always 0.
        /// </summary>
        private (bool success, string message, int count, int totalArea, int totalConflicts) ClashDetectionInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var clashResults = new Dictionary<string, List<(Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.XYZ point)>>();
                // Revit measures in feet internally, and 50 / 304.8 gives this value; elements
                // separated by a gap of up to 50 mm on an axis still count as overlapping on it.
                var tolerance = 0.16404199475065617; // 50mm de tolerancia en pies

                // Categorías a verificar
                var structuralCategories = new Dictionary<string, List<Autodesk.Revit.DB.Element>>
                {
                    ["Muros"] = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Walls)
                        .WhereElementIsNotElementType()
                        .ToList(),
                    ["Columnas"] = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Columns)
                        .WhereElementIsNotElementType()
                        .ToList(),
                    ["Vigas"] = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming)
                        .WhereElementIsNotElementType()
                        .ToList(),
                    ["Pisos"] = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Floors)
                        .WhereElementIsNotElementType()
                        .ToList()
                };

                // Every list is collected up front. Empty lists are skipped in the MEP loops
                // below, while the structural checks receive them anyway and simply yield 0.
                var mepCategories = new Dictionary<string, List<Autodesk.Revit.DB.Element>>
                {
                    ["Ductos"] = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_DuctCurves)
                        .WhereElementIsNotElementType()
                        .ToList(),
                    ["Tuberías"] = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves)
                        .WhereElementIsNotElementType()
                        .ToList(),
                    ["Bandejas"] = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_CableTray)
                        .WhereElementIsNotElementType()
                        .ToList(),
                    ["Conductos Eléctricos"] = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Conduit)
                        .WhereElementIsNotElementType()
                        .ToList()
                };

                // Only pairings with a nonzero count are written, so a section heading with no
                // lines under it means no clashes of that kind.
                int totalConflicts = 0;
                var report = new StringBuilder();
                report.AppendLine("REPORTE DE DETECCIÓN DE CONFLICTOS BIM");
                report.AppendLine();

                // Detectar conflictos entre estructura
                report.AppendLine("CONFLICTOS ESTRUCTURALES:");

                // Muros vs Columnas
                var wallColumnClashes = DetectClashes(
                    structuralCategories["Columnas"],
                    structuralCategories["Muros"],
                    tolerance);
                // Swapping the two lists would give the same count, because widening one box by
                // the tolerance is equivalent to widening the other: min1 - t <= max2 is the same
                // test as min1 <= max2 + t.
                if (wallColumnClashes > 0)
                {
                    report.AppendLine($"Columnas vs Muros: {wallColumnClashes}");
                    totalConflicts += wallColumnClashes;
                }

                // Vigas vs Columnas
                var beamColumnClashes = DetectClashes(
                    structuralCategories["Vigas"],
                    structuralCategories["Columnas"],
                    tolerance);
                // Within the structural section, beams are compared only against columns and
                // against each other; floors are checked only against MEP categories further down.
                if (beamColumnClashes > 0)
                {
                    report.AppendLine($"Vigas vs Columnas: {beamColumnClashes}");
                    totalConflicts += beamColumnClashes;
                }

                // Vigas vs Vigas
                var beamBeamClashes = DetectSelfClashes(
                    structuralCategories["Vigas"],
                    tolerance);
                // DetectSelfClashes tests each unordered beam pair once, so n beams give at most
                // n(n-1)/2 clashes, e.g. 45 for 10 beams.
                if (beamBeamClashes > 0)
                {
                    report.AppendLine($"Vigas vs Vigas: {beamBeamClashes}");
                    totalConflicts += beamBeamClashes;
                }

                report.AppendLine();
                report.AppendLine("CONFLICTOS MEP vs ESTRUCTURA:");

                // MEP vs Estructura
                foreach (var mep in mepCategories)
                {
                    // An empty MEP category skips the inner loop entirely; with every list
                    // populated, this visits 4 × 4 = 16 MEP-structure pairings.
                    if (mep.Value.Count == 0) continue;

                    foreach (var structural in structuralCategories)
                    {
                        if (structural.Value.Count == 0) continue;

                        // MEP elements are the widened side here, and the count stays symmetric as
                        // in the structural checks.
                        var clashes = DetectClashes(mep.Value, structural.Value, tolerance);
                        if (clashes > 0)
                        {
                            report.AppendLine($"- {mep.Key} vs {structural.Key}: {clashes}");
                            totalConflicts += clashes;
                        }
                    }
                }

                report.AppendLine();
                report.AppendLine("CONFLICTOS MEP vs MEP:");

                // MEP vs MEP
                var mepCategoryNames = mepCategories.Keys.ToList();
                // Starting j at i + 1 visits each unordered category pair once, which is 6
                // pairings for the four MEP categories. A category is never compared with itself,
                // so pipe-against-pipe overlaps are not reported.
                for (int i = 0; i < mepCategoryNames.Count; i++)
                {
                    for (int j = i + 1; j < mepCategoryNames.Count; j++)
                    {
                        if (mepCategories[mepCategoryNames[i]].Count == 0 ||
                            mepCategories[mepCategoryNames[j]].Count == 0) continue;

                        var clashes = DetectClashes(
                            mepCategories[mepCategoryNames[i]],
                            mepCategories[mepCategoryNames[j]],
                            tolerance);

                        if (clashes > 0)
                        {
                            report.AppendLine($"- {mepCategoryNames[i]} vs {mepCategoryNames[j]}: {clashes}");
                            totalConflicts += clashes;
                        }
                    }
                }

                report.AppendLine();
                report.AppendLine($"RESUMEN: {totalConflicts} CONFLICTOS DETECTADOS");

                // These totals count every collected element, including elements skipped during
                // comparison for lacking a bounding box.
                report.AppendLine($"Elementos estructurales analizados: {structuralCategories.Values.Sum(l => l.Count)}");
                report.AppendLine($"Elementos MEP analizados: {mepCategories.Values.Sum(l => l.Count)}");

                // The thresholds are tested in order: 0 means none, 1 to 9 few, 10 to 49 moderate
                // and 50 or more many; e.g. 12 conflicts reads "Conflictos moderados".
                var status = totalConflicts == 0 ? "Sin conflictos" :
                            totalConflicts < 10 ? "Pocos conflictos" :
                            totalConflicts < 50 ? "Conflictos moderados" :
                            "Muchos conflictos - Requiere atencion";

                report.AppendLine($"Estado: {status}");

                // Only totalConflicts carries a number back to the caller; the first two counters
                // are fixed at 0.
                return (true, report.ToString(), 0, 0, totalConflicts);
            }
            catch (Exception ex)
            {
                return (false, "Error en detección de conflictos: " + ex.Message, 0, 0, 0);
            }
        }

        /// <summary>
        /// Compares every element of group1 with every element of group2, so the work grows with
        /// the product of the two sizes, and each matching pair adds one. Each group1 box is
        /// widened on all six faces once per outer element, and elements without a bounding box in
        /// either group are ignored.
        /// </summary>
        private int DetectClashes(List<Autodesk.Revit.DB.Element> group1, List<Autodesk.Revit.DB.Element> group2, double tolerance)
        {
            int clashCount = 0;

            foreach (var elem1 in group1)
            {
                // Passing null requests the element's model-space bounding box rather than one
                // tied to a view.
                var bbox1 = elem1.get_BoundingBox(null);
                if (bbox1 == null) continue;

                // Expandir bounding box con tolerancia
                var min1 = new Autodesk.Revit.DB.XYZ(bbox1.Min.X - tolerance, bbox1.Min.Y - tolerance, bbox1.Min.Z - tolerance);
                var max1 = new Autodesk.Revit.DB.XYZ(bbox1.Max.X + tolerance, bbox1.Max.Y + tolerance, bbox1.Max.Z + tolerance);

                foreach (var elem2 in group2)
                {
                    // Prevents an element from being counted against itself if the same element
                    // appears in both lists.
                    if (elem1.Id == elem2.Id) continue;

                    var bbox2 = elem2.get_BoundingBox(null);
                    if (bbox2 == null) continue;

                    // Verificar intersección de bounding boxes
                    if (BoundingBoxesIntersect(min1, max1, bbox2.Min, bbox2.Max))
                    {
                        clashCount++;
                    }
                }
            }

            return clashCount;
        }

        /// <summary>
        /// Uses a triangle loop over one list: j starts at i + 1, so each unordered pair is tested
        /// once and no element is compared with itself. With 4 beams this makes 6 comparisons.
        /// </summary>
        private int DetectSelfClashes(List<Autodesk.Revit.DB.Element> elements, double tolerance)
        {
            int clashCount = 0;

            for (int i = 0; i < elements.Count; i++)
            {
                var bbox1 = elements[i].get_BoundingBox(null);
                if (bbox1 == null) continue;

                var min1 = new Autodesk.Revit.DB.XYZ(bbox1.Min.X - tolerance, bbox1.Min.Y - tolerance, bbox1.Min.Z - tolerance);
                var max1 = new Autodesk.Revit.DB.XYZ(bbox1.Max.X + tolerance, bbox1.Max.Y + tolerance, bbox1.Max.Z + tolerance);

                for (int j = i + 1; j < elements.Count; j++)
                {
                    var bbox2 = elements[j].get_BoundingBox(null);
                    if (bbox2 == null) continue;

                    if (BoundingBoxesIntersect(min1, max1, bbox2.Min, bbox2.Max))
                    {
                        clashCount++;
                    }
                }
            }

            return clashCount;
        }

        /// <summary>
        /// This is an axis-aligned overlap test: the boxes intersect only if their intervals
        /// overlap on X, Y and Z. The comparisons are inclusive, so boxes that merely share a face
        /// or edge count; e.g. max1.X = 5 and min2.X = 5 passes on X.
        /// </summary>
        private bool BoundingBoxesIntersect(Autodesk.Revit.DB.XYZ min1, Autodesk.Revit.DB.XYZ max1, Autodesk.Revit.DB.XYZ min2, Autodesk.Revit.DB.XYZ max2)
        {
            return (min1.X <= max2.X && max1.X >= min2.X) &&
                   (min1.Y <= max2.Y && max1.Y >= min2.Y) &&
                   (min1.Z <= max2.Z && max1.Z >= min2.Z);
        }

        /// <summary>
        /// Returns totalItems, the summed element count across all six categories, in the last
        /// slot, with count and totalArea always 0. Conversion uses fixed factors: square feet ×
        /// 0.092903 to m², cubic feet × 0.0283168 to m³ and feet × 0.3048 to m.
        /// </summary>
        private (bool success, string message, int count, int totalArea, int totalConflicts) QuantityTakeoffInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var report = new StringBuilder();
                report.AppendLine("CÓMPUTO DE CANTIDADES BIM");
                report.AppendLine();

                int totalItems = 0;

                // MUROS
                var walls = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Walls)
                    .WhereElementIsNotElementType()
                    .OfType<Autodesk.Revit.DB.Wall>()
                    .ToList();

                report.AppendLine("MUROS:");
                // Walls with no type fall into the "Sin tipo" group, and the groups keep the order
                // in which their first wall appears in the collector.
                var wallsByType = walls.GroupBy(w => w.WallType?.Name ?? "Sin tipo");
                double totalWallArea = 0, totalWallLength = 0;

                foreach (var wallType in wallsByType)
                {
                    // A missing area parameter makes the product null, which ?? turns into 0, so
                    // such walls add nothing; e.g. 100 ft² becomes 9.29 m².
                    var area = wallType.Sum(w => w.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() * 0.092903 ?? 0);
                    // Only walls located by a curve contribute length, and each curve length in
                    // feet is converted separately, so 10 ft adds 3.048 m.
                    var length = wallType.Sum(w => w.Location is Autodesk.Revit.DB.LocationCurve lc ? lc.Curve.Length * 0.3048 : 0);
                    report.AppendLine($"• {wallType.Key}: {wallType.Count()} unidades");
                    // F2 rounds to two decimals using the current culture, so the decimal
                    // separator may be a comma.
                    report.AppendLine($"área: {area:F2} m² | Longitud: {length:F2} m");
                    totalWallArea += area;
                    totalWallLength += length;
                }
                report.AppendLine($"TOTAL MUROS: {walls.Count} unidades, {totalWallArea:F2} m²");
                totalItems += walls.Count;

                report.AppendLine();

                // PISOS
                var floors = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Floor))
                    .Cast<Autodesk.Revit.DB.Floor>()
                    .ToList();

                report.AppendLine("PISOS:");
                // OfClass(Floor) returns floor instances only, since floor types belong to a
                // different class, which is why no element-type filter is applied above.
                var floorsByType = floors.GroupBy(f => f.FloorType?.Name ?? "Sin tipo");
                double totalFloorArea = 0, totalFloorVolume = 0;

                foreach (var floorType in floorsByType)
                {
                    var area = floorType.Sum(f => f.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() * 0.092903 ?? 0);
                    // Volume follows the same null-to-zero rule as area; e.g. 10 ft³ becomes 0.28
                    // m³.
                    var volume = floorType.Sum(f => f.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.HOST_VOLUME_COMPUTED)?.AsDouble() * 0.0283168 ?? 0);
                    report.AppendLine($"• {floorType.Key}: {floorType.Count()} unidades");
                    report.AppendLine($"área: {area:F2} m² | Volumen: {volume:F2} m³");
                    totalFloorArea += area;
                    totalFloorVolume += volume;
                }
                report.AppendLine($"TOTAL PISOS: {floors.Count} unidades, {totalFloorArea:F2} m², {totalFloorVolume:F2} m³");
                totalItems += floors.Count;

                report.AppendLine();

                // PUERTAS
                var doors = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Doors)
                    .WhereElementIsNotElementType()
                    .Cast<Autodesk.Revit.DB.FamilyInstance>()
                    .ToList();

                report.AppendLine("PUERTAS:");
                var doorsByType = doors.GroupBy(d => d.Symbol?.Name ?? "Sin tipo");

                // Only the first ten door types, in first-appearance order, are listed; with 13
                // types the trailing line reads "... y 3 tipos más".
                foreach (var doorType in doorsByType.Take(10))
                {
                    report.AppendLine($"• {doorType.Key}: {doorType.Count()} unidades");
                }
                if (doorsByType.Count() > 10)
                    report.AppendLine($"... y {doorsByType.Count() - 10} tipos más");

                report.AppendLine($"TOTAL PUERTAS: {doors.Count} unidades");
                totalItems += doors.Count;

                report.AppendLine();

                // VENTANAS
                var windows = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Windows)
                    .WhereElementIsNotElementType()
                    .Cast<Autodesk.Revit.DB.FamilyInstance>()
                    .ToList();

                report.AppendLine("VENTANAS:");
                var windowsByType = windows.GroupBy(w => w.Symbol?.Name ?? "Sin tipo");

                // Windows list at most ten types with no trailing line for the rest, while the
                // total below still counts every window.
                foreach (var windowType in windowsByType.Take(10))
                {
                    report.AppendLine($"• {windowType.Key}: {windowType.Count()} unidades");
                }

                report.AppendLine($"TOTAL VENTANAS: {windows.Count} unidades");
                totalItems += windows.Count;

                report.AppendLine();

                // COLUMNAS
                var columns = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Columns)
                    .WhereElementIsNotElementType()
                    .Cast<Autodesk.Revit.DB.FamilyInstance>()
                    .ToList();

                report.AppendLine("COLUMNAS:");
                var columnsByType = columns.GroupBy(c => c.Symbol?.Name ?? "Sin tipo");

                // Every column type is listed, with no cap.
                foreach (var columnType in columnsByType)
                {
                    report.AppendLine($"- {columnType.Key}: {columnType.Count()} unidades");
                }

                report.AppendLine($"TOTAL COLUMNAS: {columns.Count} unidades");
                totalItems += columns.Count;

                report.AppendLine();

                // VIGAS ESTRUCTURALES
                var beams = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming)
                    .WhereElementIsNotElementType()
                    .Cast<Autodesk.Revit.DB.FamilyInstance>()
                    .ToList();

                // Lengths are summed in feet and converted once at the end, which gives the same
                // total as converting each beam; beams not located by a curve add 0.
                var totalBeamLength = beams.Sum(b => b.Location is Autodesk.Revit.DB.LocationCurve lc ? lc.Curve.Length : 0) * 0.3048;
                report.AppendLine("VIGAS ESTRUCTURALES:");
                report.AppendLine($"TOTAL VIGAS: {beams.Count} unidades, {totalBeamLength:F2} m");

                totalItems += beams.Count;

                report.AppendLine();
                report.AppendLine("RESUMEN");
                // totalItems is a plain element count across walls, floors, doors, windows,
                // columns and beams, and it is the number returned to the caller.
                report.AppendLine($"Total elementos computados: {totalItems}");
                report.AppendLine($"área total de muros: {totalWallArea:F2} m²");
                report.AppendLine($"área total de pisos: {totalFloorArea:F2} m²");
                report.AppendLine($"Volumen total de pisos: {totalFloorVolume:F2} m³");
                report.AppendLine($"Longitud total de vigas: {totalBeamLength:F2} m");

                return (true, report.ToString(), 0, 0, totalItems);
            }
            catch (Exception ex)
            {
                // Any failure during collection or parameter reading ends here with zeroed
                // counters and only the exception message.
                return (false, "Error en cómputo de cantidades: " + ex.Message, 0, 0, 0);
            }
        }
    }
}
