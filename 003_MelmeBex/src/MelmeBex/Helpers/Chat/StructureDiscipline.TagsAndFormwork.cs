/*
 * Turns chat requests into actions on the open structural model, each returning a text reply for
 * the chat. The three tagging methods share one pattern: collect instances visible in the active
 * view, place a category tag at each element's location, and report tagged versus total counts.
 * BuildFormworkReport scans the whole document and estimates formwork area per element kind from
 * bounding boxes and slab bottom faces. AnalyzeFoundationDimensions summarises the foundations in
 * the view by type name and approximate plan area. Every method wraps its work in its own
 * transaction, commits on success, and rolls back and returns an error line if anything escapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

using Autodesk.Revit.DB.Structure;
using System.Text;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    public partial class StructureDiscipline : IDisciplineHandler
    {
        private sealed partial class DelegateCache
        {
/// <summary>
/// Tags every structural column in the active view at its insertion point and returns a three-line
/// summary with tagged count, column total and view name.
/// </summary>
internal string TagColumns(UIApplication app)
{
    Document doc = app.ActiveUIDocument?.Document;
    
    int taggedCount = 0;
    string result = "";
    
    // A transaction is required because IndependentTag.Create changes the document; the using
    // block disposes it even when the method returns early.
    using (Transaction trans = new Transaction(doc, "Etiquetar Columnas"))
    {
        trans.Start();
        try
        {
            // Convertir IEnumerable a List<FamilyInstance>
            var columns = new FilteredElementCollector(doc, doc.ActiveView.Id)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .ToList(); // Convertir a List
            
            foreach (var column in columns)
            {
                // Failures are handled per column, so one column that cannot be tagged is logged
                // and skipped while the rest are still tagged and committed.
                try
                {
                    var locationPoint = (column.Location as LocationPoint)?.Point;
                    if (locationPoint != null)
                    {
                        // The tag is created by category and placed without a leader at the
                        // column's location point; taggedCount only rises after creation succeeds.
                        var tag = IndependentTag.Create(doc, doc.ActiveView.Id, new Reference(column), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, locationPoint);
                        taggedCount++;
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.Log("Chat", "StructureDiscipline.TagColumnsAsync", "[StructureDiscipline] No se pudo etiquetar una columna; se omite: " + ex.Message, ex);
                }
            }
            
            // Columns without a point location are skipped without a log entry, so the tagged
            // count can be lower than the total. For example, 12 columns with 2 failures give
            // "Columnas etiquetadas: 10" and "Total de columnas: 12".
            result = $"Columnas etiquetadas: {taggedCount}\n" +
                     $"Total de columnas: {columns.Count}\n" +
                     $"Vista: {doc.ActiveView.Name}";
            
            trans.Commit();
        }
        catch (Exception ex)
        {
            // Reached only when collection or commit fails, not for single-tag failures; the
            // rollback discards any tags already created.
            result = $"Error: {ex.Message}";
            trans.RollBack();
        }
    }
    
    return result;
}

/// <summary>
/// Tags beams in the active view at their midpoints and returns tagged count, beam total and view
/// name, following the same transaction and skip-on-failure pattern as TagColumns.
/// </summary>
internal string TagBeams(UIApplication app)
{
    Document doc = app.ActiveUIDocument?.Document;
    
    int taggedCount = 0;
    string result = "";
    
    using (Transaction trans = new Transaction(doc, "Etiquetar Vigas"))
    {
        trans.Start();
        // The collector keeps only framing instances whose StructuralType is Beam, so braces and
        // other framing in the view are neither tagged nor counted in the total.
        try
        {
            // Convertir IEnumerable a List<FamilyInstance>
            var beams = new FilteredElementCollector(doc, doc.ActiveView.Id)
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .Where(fi => fi.StructuralType == StructuralType.Beam)
                .ToList(); // Convertir a List
            
            foreach (var beam in beams)
            {
                try
                {
                    var curve = (beam.Location as LocationCurve)?.Curve;
                    if (curve != null)
                    {
                        // Calcular punto medio de la viga
                        var midPoint = curve.Evaluate(0.5, true);
                        
                        // The anchor is the curve point at normalized parameter 0.5, which for a
                        // straight beam is halfway between its ends; beams without a location
                        // curve are skipped silently.
                        var tag = IndependentTag.Create(doc, doc.ActiveView.Id, new Reference(beam), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, midPoint);
                        taggedCount++;
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.Log("Chat", "StructureDiscipline.TagBeamsAsync", "[StructureDiscipline] No se pudo etiquetar una viga; se omite: " + ex.Message, ex);
                }
            }
            
            result = $"Vigas etiquetadas: {taggedCount}\n" +
                     $"Total de vigas: {beams.Count}\n" +
                     $"Vista: {doc.ActiveView.Name}";
            
            trans.Commit();
        }
        catch (Exception ex)
        {
            result = $"Error: {ex.Message}";
            trans.RollBack();
        }
    }
    
    return result;
}

/// <summary>
/// Builds a text report of estimated formwork area in square metres for columns, beams, slabs and
/// foundations, each grouped or counted, followed by a grand total.
/// </summary>
internal string BuildFormworkReport(UIApplication app)
{
    Document doc = app.ActiveUIDocument?.Document;
    
    var result = new StringBuilder();
    
    // Every element type is collected from the whole document rather than the active view. Beams
    // here are all structural framing instances, with no Beam filter, and slabs are every Floor
    // element.
    using (Transaction trans = new Transaction(doc, "Generar Tablas de Encofrado"))
    {
        trans.Start();
        try
        {
            // Obtener columnas como List<FamilyInstance>
            var columns = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .ToList();
            
            // Obtener vigas como List<FamilyInstance>
            var beams = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .ToList();
            
            // Obtener fundaciones como List<FamilyInstance>
            var foundations = new FilteredElementCollector(doc)
                .OfClass(typeof(FamilyInstance))
                .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .ToList();
            
            // Obtener losas como List<Floor>
            var floors = new FilteredElementCollector(doc)
                .OfClass(typeof(Floor))
                .WhereElementIsNotElementType()
                .Cast<Floor>()
                .ToList();
            
            // Sections are appended in a fixed order: columns, beams, slabs, foundations, then the
            // summary. The summary reuses the four running totals, so each section must finish
            // before it is written.
            result.AppendLine("INFORME DE ENCOFRADO ESTRUCTURAL");
            
            
            // 1. Encofrado de Columnas - LINQ funciona con List<FamilyInstance>
            double columnFormworkArea = 0;
            // Grouping by symbol name only drives the per-type unit counts; the area is one
            // running total across all column types.
            var columnsByType = columns.GroupBy(c => c.Symbol.Name);
            
            result.AppendLine("ENCOFRADO DE COLUMNAS:");
            foreach (var colGroup in columnsByType)
            {
                int count = colGroup.Count();
                foreach (var column in colGroup)
                {
                    var bbox = column.get_BoundingBox(null);
                    if (bbox != null)
                    {
                        // Side area is the bounding-box perimeter times its height, in metres. A
                        // 0.4 m by 0.4 m column 3 m tall gives perimeter 1.6 m and area 4.8 m².
                        // Columns without a bounding box add nothing but are still counted.
                        double perimeter = 2 * (Math.Abs(bbox.Max.X - bbox.Min.X) + Math.Abs(bbox.Max.Y - bbox.Min.Y)) * 0.3048; // Convertir a metros
                        double height = Math.Abs(bbox.Max.Z - bbox.Min.Z) * 0.3048; // Convertir a metros
                        columnFormworkArea += perimeter * height;
                    }
                }
                result.AppendLine($"• {colGroup.Key}: {count} uds");
            }
            result.AppendLine($"Área total encofrado: {columnFormworkArea:F2} m²\n");
            
            // 2. Encofrado de Vigas - LINQ funciona con List<FamilyInstance>
            double beamFormworkArea = 0;
            var beamsByType = beams.GroupBy(b => b.Symbol.Name);
            
            result.AppendLine("ENCOFRADO DE VIGAS:");
            foreach (var beamGroup in beamsByType)
            {
                int count = beamGroup.Count();
                foreach (var beam in beamGroup)
                {
                    var bbox = beam.get_BoundingBox(null);
                    if (bbox != null)
                    {
                        // Para vigas, calcular área de caras laterales (excluye superior)
                        double length = Math.Max(Math.Abs(bbox.Max.X - bbox.Min.X), Math.Abs(bbox.Max.Y - bbox.Min.Y)) * 0.3048;
                        double width = Math.Min(Math.Abs(bbox.Max.X - bbox.Min.X), Math.Abs(bbox.Max.Y - bbox.Min.Y)) * 0.3048;
                        // The larger horizontal extent is taken as length and the smaller as
                        // width, which makes the result independent of whether the beam runs along
                        // X or Y.
                        double height = Math.Abs(bbox.Max.Z - bbox.Min.Z) * 0.3048;
                        
                        // Área de caras laterales (arriba excluida)
                        beamFormworkArea += (width + 2 * height) * length;
                    }
                }
                // The bottom plus two sides is counted and the top is left out. A beam 0.3 m wide,
                // 0.5 m deep and 6 m long adds (0.3 + 2×0.5) × 6 = 7.8 m².
                result.AppendLine($"• {beamGroup.Key}: {count} uds");
            }
            result.AppendLine($"Área total encofrado: {beamFormworkArea:F2} m²\n");
            
            // 3. Encofrado de Losas - BUCLE FOREACH
            double slabFormworkArea = 0;
            
            result.AppendLine("ENCOFRADO DE LOSAS:");
            // Only the bottom faces of slabs count as formwork, so the geometry of each floor is
            // walked down to its planar faces.
            foreach (var floor in floors)
            {
                var geomElem = floor.get_Geometry(new Options());
                if (geomElem != null)
                {
                    foreach (GeometryObject geomObj in geomElem)
                    {
                        if (geomObj is Solid solid && solid.Volume > 0)
                        {
                            foreach (Face face in solid.Faces)
                            {
                                if (face is PlanarFace planarFace)
                                {
                                    var normal = planarFace.FaceNormal;
                                    // A face counts as a bottom face when its normal points
                                    // straight down within a tolerance of 0.01 on Z. Sloped,
                                    // curved and non-planar faces are ignored.
                                    if (Math.Abs(normal.Z + 1) < 0.01) // Cara inferior
                                    {
                                        // Face areas come in square feet. A 100 ft² soffit adds
                                        // about 9.29 m².
                                        slabFormworkArea += face.Area * 0.092903; // Convertir a m²
                                    }
                                }
                            }
                        }
                    }
                }
            }
            result.AppendLine($"Número de losas: {floors.Count}");
            result.AppendLine($"Área total encofrado: {slabFormworkArea:F2} m²\n");
            
            // 4. Encofrado de Fundaciones - BUCLE FOREACH
            double foundationFormworkArea = 0;
            
            result.AppendLine("ENCOFRADO DE FUNDACIONES:");
            foreach (var foundation in foundations)
            {
                var bbox = foundation.get_BoundingBox(null);
                if (bbox != null)
                {
                    double width = Math.Abs(bbox.Max.X - bbox.Min.X) * 0.3048;
                    double length = Math.Abs(bbox.Max.Y - bbox.Min.Y) * 0.3048;
                    // Only the four vertical sides of the bounding box count, with no top or
                    // bottom. A 2 m by 1.5 m footing 0.6 m deep adds 2 × 3.5 × 0.6 = 4.2 m².
                    double height = Math.Abs(bbox.Max.Z - bbox.Min.Z) * 0.3048;
                    
                    // Área de caras laterales
                    foundationFormworkArea += 2 * (width + length) * height;
                }
            }
            result.AppendLine($"Número de fundaciones: {foundations.Count}");
            result.AppendLine($"Área total encofrado: {foundationFormworkArea:F2} m²\n");
            
            // Totales
            double totalFormworkArea = columnFormworkArea + beamFormworkArea + slabFormworkArea + foundationFormworkArea;
            
            // The grand total is the plain sum of the four section areas, each printed with two
            // decimals.
            result.AppendLine("RESUMEN TOTAL DE ENCOFRADOS:");
            result.AppendLine($"• Columnas: {columnFormworkArea:F2} m²");
            result.AppendLine($"• Vigas: {beamFormworkArea:F2} m²");
            result.AppendLine($"• Losas: {slabFormworkArea:F2} m²");
            result.AppendLine($"• Fundaciones: {foundationFormworkArea:F2} m²");
            result.AppendLine($"TOTAL: {totalFormworkArea:F2} m²");
            
            // The report only reads the model, so the commit leaves the document unchanged.
            trans.Commit();
        }
        catch (Exception ex)
        {
            trans.RollBack();
            // On failure the partial report built so far is kept and the error line is appended
            // after it.
            result.AppendLine($"\n Error: {ex.Message}");
        }
    }
    
    return result.ToString();
}
        
        /// <summary>
        /// Tags foundations in the active view at their point locations and reports tagged count,
        /// total and view name, using the same per-element try and log pattern as the other tagging
        /// methods.
        /// </summary>
        internal string TagFoundations(UIApplication app)
{
    Document doc = app.ActiveUIDocument?.Document;
    
    int taggedCount = 0;
    string result = "";
    
    using (Transaction trans = new Transaction(doc, "Etiquetar Fundaciones"))
    {
        trans.Start();
        try
        {
            // Obtener fundaciones como List<Element>
            var foundations = new FilteredElementCollector(doc, doc.ActiveView.Id)
                .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                .WhereElementIsNotElementType()
                .ToList();
            
            foreach (var foundation in foundations)
            {
                try
                {
                    // Elements are kept as plain Element with no FamilyInstance cast. Any
                    // foundation whose location is not a point is skipped without logging but
                    // still counts in the total.
                    var locationPoint = (foundation.Location as LocationPoint)?.Point;
                    if (locationPoint != null)
                    {
                        var tag = IndependentTag.Create(doc, doc.ActiveView.Id, new Reference(foundation), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, locationPoint);
                        taggedCount++;
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.Log("Chat", "StructureDiscipline.TagFoundationsAsync", "[StructureDiscipline] No se pudo etiquetar una cimentación; se omite: " + ex.Message, ex);
                }
            }
            
            result = $"Fundaciones etiquetadas: {taggedCount}\n" +
                     $"Total de fundaciones: {foundations.Count}\n" +
                     $"Vista: {doc.ActiveView.Name}";
            
            trans.Commit();
        }
        catch (Exception ex)
        {
            result = $"Error: {ex.Message}";
            trans.RollBack();
        }
    }
    
    return result;
}

/// <summary>
/// Returns a text summary of foundations in the active view: total count, the ten most common type
/// names, and a summed plan area taken from bounding boxes.
/// </summary>
internal string AnalyzeFoundationDimensions(UIApplication app)
{
    Document doc = app.ActiveUIDocument?.Document;
    
    string result = "";
    
    using (Transaction trans = new Transaction(doc, "Acotar Fundaciones"))
    {
        trans.Start();
        try
        {
            // Obtener fundaciones (simplificado)
            var view = doc.ActiveView;
            // Only foundation instances visible in the active view are collected, unlike the
            // whole-document scan in BuildFormworkReport.
            var foundations = new FilteredElementCollector(doc, view.Id)
                .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                .WhereElementIsNotElementType()
                .ToList();
            
            // With no foundations, the transaction is rolled back and a message is returned at
            // once; the using block still disposes the transaction.
            if (!foundations.Any())
            {
                trans.RollBack();
                return "No hay fundaciones en la vista activa.";
            }
            
            // Obtener tipo para dimensiones
            var dimType = new FilteredElementCollector(doc)
                .OfClass(typeof(DimensionType))
                .Cast<DimensionType>()
                .FirstOrDefault(dt => dt.StyleType == DimensionStyleType.Linear);
            
            // Crear resumen en lugar de dimensiones complejas
            var summary = new System.Text.StringBuilder();
            summary.AppendLine("ANÁLISIS DE FUNDACIONES");
            summary.AppendLine($"Total fundaciones: {foundations.Count}\n");
            
            // Agrupar por tipo
            var byType = foundations.GroupBy(f => f.Name)
                                   .OrderByDescending(g => g.Count())
                                   .ToList();
            
            summary.AppendLine("POR TIPO:");
            // Groups are sorted by descending size and only the first ten are listed, so with more
            // than ten type names the smaller groups are left out while the total still counts
            // them.
            foreach (var group in byType.Take(10))
            {
                summary.AppendLine($"• {group.Key}: {group.Count()}");
            }
            
            // Calcular áreas aproximadas
            double totalArea = 0;
            foreach (var foundation in foundations)
            {
                var bbox = foundation.get_BoundingBox(null);
                if (bbox != null)
                {
                    // Plan area is X extent times Y extent in square feet, converted to m². A
                    // bounding box 6.56 ft by 4.92 ft gives about 3.0 m². Elements without a
                    // bounding box add nothing.
                    double area = (bbox.Max.X - bbox.Min.X) * (bbox.Max.Y - bbox.Min.Y) * 0.092903; // m²
                    totalArea += area;
                }
            }
            
            // The N2 format adds group separators, unlike the F2 format used in the formwork
            // report.
            summary.AppendLine($"\n Área total aproximada: {totalArea:N2} m²");
            summary.AppendLine("Cotas disponibles para creación manual");
            summary.AppendLine("\n Usa 'Annotate > Dimension' para cotas detalladas");
            
            result = summary.ToString();
            // No model changes are made in this path, so committing leaves the document as it was.
            trans.Commit();
        }
        catch (Exception ex)
        {
            result = $"Error: {ex.Message}";
            trans.RollBack();
        }
    }
    
    return result;
}
        }
    }
}
