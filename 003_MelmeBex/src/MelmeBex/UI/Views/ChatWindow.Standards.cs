/*
 * Five helpers that each return a tuple of success flag, report text and three counters (created,
 * updated, skipped), and each turn any exception into a failure tuple instead of letting it
 * escape. The audit helper only reads the active document, counts its standards and points the
 * user to the built-in transfer command; it copies nothing. The match, duplicate and convert
 * helpers act on the current selection, treating the first selected element or line as the source
 * where a source is needed. They change the model but start no Transaction here, so the Revit API
 * requires the caller to have one open before calling them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using MelmeBex.Models;
using MelmeBex.Services;
using MelmeBex.Commands;
using MigraDoc.DocumentObjectModel;
using MigraDoc.Rendering;
using System.Speech.Synthesis;
using System.Windows.Controls;
using Annotations;
using Brushes = System.Windows.Media.Brushes;
using ComboBox = System.Windows.Controls.ComboBox;
using Image = System.Windows.Controls.Image;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Panel = System.Windows.Controls.Panel;
using UserControl = System.Windows.Controls.UserControl;
using Path = System.IO.Path;
using FormatException = System.FormatException;
using Window = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using WUserControl = System.Windows.Controls.UserControl;
using TextBox = System.Windows.Controls.TextBox;
using WPFColor = System.Windows.Media.Color;
using IOPath = System.IO.Path;
using DrawingRectangle = System.Windows.Shapes.Rectangle;
using DrawingLine = System.Windows.Shapes.Line;
using DrawingBrushes = System.Windows.Media.Brushes;
using MediaXColor = System.Windows.Media.Color;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using DialogResult = System.Windows.Forms.DialogResult;
using Point = System.Windows.Point;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow : Window
    {
        #region Standards / Match Properties / Duplicate / Types

        /// <summary>
        /// Auditar estándares del proyecto y orientar su transferencia
        /// </summary>
        private (bool success, string message, int created, int updated, int skipped)
            TransferStandardsInternal(Autodesk.Revit.DB.Document doc)
        {
            // Every API call sits inside this try, so a failure anywhere ends with (false, "Error:
            // ...", 0, 0, 0) rather than a partial report.
            try
            {
                StringBuilder report = new StringBuilder();
                report.AppendLine("ESTANDARES DEL PROYECTO - AUDITORIA COMPLETA");
                report.AppendLine();

                // Inventario de estándares disponibles

                // Estilos de línea (subcategorías de Líneas)
                var lineStyles = doc.Settings.Categories.get_Item(
                    BuiltInCategory.OST_Lines);
                // Line styles are the subcategories of the Lines category; if that category or its
                // subcategory set is missing, the count falls back to 0 instead of throwing.
                int lineStyleCount = lineStyles?.SubCategories?.Cast<Category>()?.Count() ?? 0;

                // Materiales
                var materials = new FilteredElementCollector(doc)
                    .OfClass(typeof(Material))
                    .Cast<Material>()
                    .ToList();
                int materialCount = materials.Count;

                // Patrones de relleno
                var fillPatterns = new FilteredElementCollector(doc)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .ToList();
                int fillPatternCount = fillPatterns.Count;

                // Tipos de texto
                var textNoteTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(TextNoteType))
                    .Cast<TextNoteType>()
                    .ToList();
                int textTypeCount = textNoteTypes.Count;

                // Tipos de cotas
                var dimTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(DimensionType))
                    .Cast<DimensionType>()
                    .ToList();
                int dimTypeCount = dimTypes.Count;

                // Filtros de vista
                var filters = new FilteredElementCollector(doc)
                    .OfClass(typeof(FilterElement))
                    .Cast<FilterElement>()
                    .ToList();
                int filterCount = filters.Count;

                // Plantillas de vista
                var viewTemplates = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => v.IsTemplate)
                    .ToList();
                // Views and view templates share the View class, so templates are told apart only
                // by IsTemplate.
                int templateCount = viewTemplates.Count;

                // Estilos de objeto (todas las categorías)
                int objectStylesCount = doc.Settings.Categories.Cast<Category>().Count();

                // Object styles are printed but left out of this total. For example, 5 line
                // styles, 20 materials, 12 fill patterns, 4 text types, 6 dimension types, 3
                // filters and 2 templates give 52, whatever the category count is.
                int totalStandards = lineStyleCount + materialCount + fillPatternCount +
                                    textTypeCount + dimTypeCount + filterCount +
                                    templateCount;

                report.AppendLine("INVENTARIO DE ESTANDARES:");
                report.AppendLine($"  Estilos de linea:       {lineStyleCount}");
                report.AppendLine($"  Materiales:             {materialCount}");
                report.AppendLine($"  Patrones de relleno:    {fillPatternCount}");
                report.AppendLine($"  Tipos de texto:         {textTypeCount}");
                report.AppendLine($"  Tipos de cotas:         {dimTypeCount}");
                report.AppendLine($"  Filtros de vista:       {filterCount}");
                report.AppendLine($"  Plantillas de vista:    {templateCount}");
                report.AppendLine($"  Estilos de objeto:      {objectStylesCount}");
                report.AppendLine($"  TOTAL ESTANDARES:       {totalStandards}");
                report.AppendLine();

                // Detallar tipos de texto si existen
                if (textNoteTypes.Any())
                {
                    report.AppendLine("TIPOS DE TEXTO:");
                    // Lists at most 8 names in alphabetical order; with 11 text types, 8 names are
                    // printed and then "... y 3 mas".
                    foreach (var tt in textNoteTypes.OrderBy(t => t.Name).Take(8))
                        report.AppendLine($"  {tt.Name}");
                    if (textNoteTypes.Count > 8)
                        report.AppendLine($"  ... y {textNoteTypes.Count - 8} mas");
                    report.AppendLine();
                }

                // Detallar plantillas de vista
                if (viewTemplates.Any())
                {
                    report.AppendLine("PLANTILLAS DE VISTA:");
                    foreach (var vt in viewTemplates.OrderBy(v => v.Name).Take(8))
                        report.AppendLine($"  {vt.Name}");
                    if (viewTemplates.Count > 8)
                        report.AppendLine($"  ... y {viewTemplates.Count - 8} mas");
                    report.AppendLine();
                }

                // Verificar si hay documentos abiertos para transferir
                var openDocs = doc.Application.Documents.Cast<Autodesk.Revit.DB.Document>()
                    .Where(d => d.Title != doc.Title).ToList();

                // Candidates are all other documents open in the same session, matched by Title,
                // so a second document with the same title as the active one is left out as well.
                if (openDocs.Any())
                {
                    report.AppendLine("DOCUMENTOS ABIERTOS (posibles origenes/destinos):");
                    foreach (var d in openDocs)
                        report.AppendLine($"  {d.Title}");
                    report.AppendLine();

                    // Only instructions for Revit's own transfer command are written here; no
                    // standards are copied by this code.
                    report.AppendLine("Para transferir estandares entre los documentos abiertos:");
                    report.AppendLine("  Gestionar > Transferir normas del proyecto");
                    report.AppendLine("  Seleccione el documento origen en el desplegable");
                }
                else
                {
                    report.AppendLine("Abra el proyecto origen para habilitar la transferencia.");
                    report.AppendLine("Luego: Gestionar > Transferir normas del proyecto");
                }

                // Nothing is created or updated, so the whole standards total is reported in the
                // skipped slot.
                return (true, report.ToString(), 0, 0, totalStandards);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Igualación de propiedades de tipo
        /// </summary>
        private (bool success, string message, int created, int updated, int skipped)
            MatchTypePropertiesInternal(
            Autodesk.Revit.DB.Document doc, UIDocument uidoc)
        {
            try
            {
                // The source is whichever id the selection collection yields first, not
                // necessarily the element the user clicked first.
                var selection = uidoc.Selection.GetElementIds().ToList();
                // Fewer than two selected elements leaves no target, so the method fails before
                // touching the model.
                if (selection.Count < 2)
                    return (false, "Seleccione al menos 2 elementos (el primero será la fuente, los demás destinos)", 0, 0, 0);

                var firstElement = doc.GetElement(selection.First());
                var sourceTypeId = firstElement.GetTypeId();
                // An element with no type gives an id that resolves to no ElementType, so the name
                // falls back to "Sin nombre".
                var sourceType = doc.GetElement(sourceTypeId) as ElementType;
                var sourceTypeName = sourceType?.Name ?? "Sin nombre";
                var sourceCategory = firstElement.Category?.Name ?? "Sin categoría";

                var report = new StringBuilder();
                report.AppendLine("IGUALACIÓN DE TIPOS");
                report.AppendLine();
                report.AppendLine($"TIPO FUENTE: {sourceTypeName}");
                report.AppendLine($"Categoría: {sourceCategory}");
                report.AppendLine();
                report.AppendLine("ELEMENTOS PROCESADOS:");

                int changedCount = 0;
                int skippedCount = 0;
                int errorCount = 0;

                // Omitir el primer elemento (es el fuente)
                foreach (var elemId in selection.Skip(1))
                {
                    var elem = doc.GetElement(elemId);
                    var elemTypeId = elem.GetTypeId();
                    var elemType = doc.GetElement(elemTypeId) as ElementType;
                    var currentTypeName = elemType?.Name ?? "Sin nombre";

                    // A target that already has the source type id is listed and counted as
                    // skipped, with no API call.
                    if (elem.GetTypeId() == sourceTypeId)
                    {
                        report.AppendLine($"{ModelExtensions.ElementIdToInt(elem.Id)}: Ya tiene tipo '{currentTypeName}'");
                        skippedCount++;
                        continue;
                    }

                    // Each type change has its own try so one target the API refuses is reported
                    // and counted as failed while the rest are still processed.
                    try
                    {
                        var oldTypeName = currentTypeName;
                        elem.ChangeTypeId(sourceTypeId);
                        report.AppendLine($"{ModelExtensions.ElementIdToInt(elem.Id)}: '{oldTypeName}' → '{sourceTypeName}'");
                        changedCount++;
                    }
                    catch (Exception ex)
                    {
                        report.AppendLine($"{ModelExtensions.ElementIdToInt(elem.Id)}: Error - {ex.Message}");
                        errorCount++;
                    }
                }

                report.AppendLine();
                report.AppendLine($"Cambiados: {changedCount} | Omitidos: {skippedCount} | Fallidos: {errorCount}");

                // The skipped slot holds the number of targets (selection minus the source), not
                // skippedCount. With 5 selected, 1 already matching, 3 changed and 1 error, the
                // tuple returns updated 3 and skipped 4 while the report shows Omitidos 1.
                return (true, report.ToString(), 0, changedCount, selection.Count - 1);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        /// <summary>
        /// Igualación de estilos de línea
        /// </summary>
        private (bool success, string message, int created, int updated, int skipped) MatchLineStylesInternal(
            Autodesk.Revit.DB.Document doc, UIDocument uidoc)
        {
            try
            {
                // Non-curve elements are dropped before the minimum is checked, so selecting one
                // line and one wall fails the two-line rule.
                var selection = uidoc.Selection.GetElementIds()
                    .Select(id => doc.GetElement(id))
                    .OfType<CurveElement>()
                    .ToList();

                if (selection.Count < 2)
                    return (false, "Seleccione al menos 2 líneas (la primera será la fuente)", 0, 0, 0);

                // A source line without a style is still used; its null style is what gets
                // assigned to the targets, and the report calls it "Por defecto".
                var sourceLineStyle = selection.First().LineStyle;
                var sourceStyleName = sourceLineStyle?.Name ?? "Por defecto";

                var report = new StringBuilder();
                report.AppendLine("IGUALACIÓN DE ESTILOS DE LÍNEA");
                report.AppendLine();
                report.AppendLine($"ESTILO FUENTE: {sourceStyleName}");
                report.AppendLine();

                int changedCount = 0;
                // Counts target lines per previous style name, for the summary of styles that were
                // replaced.
                var lineStylesAffected = new Dictionary<string, int>();

                foreach (var line in selection.Skip(1))
                {
                    var oldStyleName = line.LineStyle?.Name ?? "Por defecto";

                    if (!lineStylesAffected.ContainsKey(oldStyleName))
                        lineStylesAffected[oldStyleName] = 0;

                    // A target that already has the source style is counted under that name and
                    // still reassigned.
                    lineStylesAffected[oldStyleName]++;

                    // Cambiar el estilo
                    line.LineStyle = sourceLineStyle;
                    // There is no per-line try here, so an exception on any line drops to the
                    // outer catch and loses the whole report, even though earlier lines were
                    // already reassigned.
                    changedCount++;
                }

                report.AppendLine("ESTILOS ANTERIORES REEMPLAZADOS:");
                // Styles that lost the most lines are listed first.
                foreach (var kvp in lineStylesAffected.OrderByDescending(x => x.Value))
                {
                    report.AppendLine($"• {kvp.Key}: {kvp.Value} línea(s)");
                }

                report.AppendLine();
                report.AppendLine($"Total: {changedCount} línea(s) actualizadas a '{sourceStyleName}'");

                // Every target counts as changed, so updated and skipped both hold the number of
                // target lines.
                return (true, report.ToString(), 0, changedCount, changedCount);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Duplicar tipos de familias
        /// </summary>
        private (bool success, string message, int created, int updated, int skipped) DuplicateTypeInternal(
            Autodesk.Revit.DB.Document doc, UIDocument uidoc)
        {
            try
            {
                var selection = uidoc.Selection.GetElementIds().ToList();
                // Only the first selected element is used; any other selected elements are
                // ignored.
                if (!selection.Any())
                    return (false, "Seleccione un elemento para duplicar su tipo", 0, 0, 0);

                var firstElement = doc.GetElement(selection.First());
                // Fails when the element's type id does not resolve to an ElementType, for example
                // when the element has no type.
                if (doc.GetElement(firstElement.GetTypeId()) is not ElementType elemType)
                    return (false, "El elemento no tiene tipo duplicable", 0, 0, 0);

                var currentTypeName = elemType.Name;
                var newTypeName = currentTypeName + " - Copia";

                // Generar nombre único
                int counter = 1;
                // Names are collected once, only among types of the same runtime class as the
                // source (all wall types for a wall type), so names used by other kinds of type
                // are not checked.
                var existingNames = new HashSet<string>(
                    new FilteredElementCollector(doc)
                        .OfClass(elemType.GetType())
                        .Cast<ElementType>()
                        .Select(t => t.Name)
                );

                // Starts with "X - Copia"; if taken, the counter jumps to 2, giving "X - Copia
                // (2)", then "(3)" and so on, so a "(1)" suffix is never produced.
                while (existingNames.Contains(newTypeName))
                {
                    counter++;
                    newTypeName = $"{currentTypeName} - Copia ({counter})";
                }

                // Duplicar el tipo
                var newType = elemType.Duplicate(newTypeName) as ElementType;

                // Contar instancias que usan el tipo original
                var instancesCount = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .Where(e => e.GetTypeId() == elemType.Id)
                    .Count();

                // The instance count is taken after duplication and still refers to the original
                // type, because no element is moved to the new type.
                var report = new StringBuilder();
                report.AppendLine("TIPO DUPLICADO");
                report.AppendLine();
                report.AppendLine($"TIPO ORIGINAL: {currentTypeName}");
                report.AppendLine($"Categoría: {firstElement.Category?.Name ?? "Sin categoría"}");
                // This count includes the selected element itself, so it is at least 1 when that
                // element is an instance.
                report.AppendLine($"Instancias en modelo: {instancesCount}");
                report.AppendLine();
                report.AppendLine($"NUEVO TIPO: {newType.Name}");
                report.AppendLine($"ID: {ModelExtensions.ElementIdToInt(newType.Id)}");
                report.AppendLine();
                report.AppendLine("Puede editar las propiedades del nuevo tipo en:");
                report.AppendLine("Propiedades de tipo > Editar tipo");

                // Reports one created type, and the same 1 in the skipped slot.
                return (true, report.ToString(), 1, 0, 1);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        /// <summary>
        /// Convertir estilos de líneas (modelo, detalle, símbolo)
        /// </summary>
        private (bool success, string message, int created, int updated, int skipped) ConvertLinesInternal(
            Autodesk.Revit.DB.Document doc, UIDocument uidoc)
        {
            try
            {
                // Obtener todas las líneas por tipo
                var allLines = new FilteredElementCollector(doc)
                    .OfClass(typeof(CurveElement))
                    .Cast<CurveElement>()
                    .ToList();

                // Lines are split by subclass; curve elements of any other kind count toward TOTAL
                // but toward none of the three groups, so TOTAL can exceed their sum.
                var modelLines = allLines.Where(l => l is ModelLine).ToList();
                var detailLines = allLines.Where(l => l is DetailLine).ToList();
                var symbolicLines = allLines.Where(l => l is SymbolicCurve).ToList();

                // The selection is filtered to curve elements, so other selected elements are
                // ignored without a message.
                var selectedLines = uidoc.Selection.GetElementIds()
                    .Select(id => doc.GetElement(id))
                    .OfType<CurveElement>()
                    .ToList();

                var report = new StringBuilder();
                report.AppendLine("CONVERSION DE ESTILOS DE LINEA");
                report.AppendLine();
                report.AppendLine("ESTADISTICAS:");
                report.AppendLine($"Lineas de modelo: {modelLines.Count}");
                report.AppendLine($"Lineas de detalle: {detailLines.Count}");
                report.AppendLine($"Lineas simbolicas: {symbolicLines.Count}");
                report.AppendLine($"TOTAL: {allLines.Count}");
                report.AppendLine();

                // Obtener estilos disponibles organizados
                var lineStyles = doc.Settings.Categories.get_Item(
                    BuiltInCategory.OST_Lines);
                var subLines = lineStyles.SubCategories.Cast<Category>().ToList();

                // Only subcategories that have a projection graphics style can be assigned to a
                // line, so these are the only candidates; alphabetical order makes the choice
                // below repeatable.
                var availableStyles = subLines
                    .Where(c => c.GetGraphicsStyle(GraphicsStyleType.Projection) != null)
                    .OrderBy(c => c.Name)
                    .ToList();

                report.AppendLine($"ESTILOS DISPONIBLES: {availableStyles.Count}");
                // Lists at most 15 styles; with 20 available, 15 names are printed and then "... y
                // 5 mas".
                foreach (var style in availableStyles.Take(15))
                    report.AppendLine($"  {style.Name}");

                if (availableStyles.Count > 15)
                    report.AppendLine($"  ... y {availableStyles.Count - 15} mas");

                report.AppendLine();

                if (selectedLines.Any())
                {
                    // Picks the first style, in alphabetical order, whose name contains "Hidden",
                    // "Oculta" or "Dashed", ignoring case. If none does, the second style is
                    // chosen, and failing that the first. For example, with "Delgada", "Gruesa"
                    // and "Media" it picks "Gruesa"; with only "Delgada" it picks "Delgada".
                    var targetStyle = availableStyles.FirstOrDefault(ls =>
                        ls.Name.IndexOf("Hidden", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        ls.Name.IndexOf("Oculta", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        ls.Name.IndexOf("Dashed", StringComparison.OrdinalIgnoreCase) >= 0) ??
                        availableStyles.Skip(1).FirstOrDefault() ??
                        availableStyles.FirstOrDefault();

                    // Null only when no style has a projection graphics style; this still returns
                    // success, with nothing changed.
                    if (targetStyle == null)
                    {
                        report.AppendLine("No se encontraron estilos de linea alternativos.");
                        return (true, report.ToString(), 0, 0, 0);
                    }

                    // Not null here, because the candidate list was filtered on this same
                    // projection style.
                    var graphicsStyle = targetStyle.GetGraphicsStyle(GraphicsStyleType.Projection);

                    int convertedCount = 0;
                    var errors = new List<string>();

                    foreach (var line in selectedLines)
                    {
                        // Each line has its own try so a line that rejects the style is logged in
                        // the error list and the others still convert.
                        try
                        {
                            var oldStyleName = line.LineStyle?.Name ?? "Sin estilo";
                            line.LineStyle = graphicsStyle;
                            report.AppendLine($"  [{ModelExtensions.ElementIdToInt(line.Id)}] '{oldStyleName}' -> '{targetStyle.Name}'");
                            convertedCount++;
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"  [{ModelExtensions.ElementIdToInt(line.Id)}] Error: {ex.Message}");
                        }
                    }

                    report.AppendLine();
                    // The ratio shows how many of the selected lines took the new style, for
                    // example 7/9 when two raised errors.
                    report.AppendLine($"RESULTADO: {convertedCount}/{selectedLines.Count} lineas convertidas");

                    // Errors are added after the result line, so successful conversions appear
                    // first in the report.
                    if (errors.Any())
                    {
                        report.AppendLine("ERRORES:");
                        errors.ForEach(e => report.AppendLine(e));
                    }

                    // Updated is the number of converted lines, and skipped is the full selection
                    // count, failures included.
                    return (true, report.ToString(), 0, convertedCount, selectedLines.Count);
                }
                else
                {
                    report.AppendLine("Seleccione lineas y ejecute de nuevo para cambiar su estilo.");
                    // With no curve selected, only the statistics and style list are returned, and
                    // the skipped slot holds the document's total line count.
                    return (true, report.ToString(), 0, 0, allLines.Count);
                }
            }
            catch (Exception ex)
            {
                // Reached if reading categories, collecting lines or building the style list
                // throws; the statistics gathered so far are discarded.
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }
        #endregion
    }
}
