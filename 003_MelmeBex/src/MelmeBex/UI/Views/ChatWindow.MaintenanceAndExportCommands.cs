/*
 * Maintenance commands behind the assistant chat, each taking the open Revit document and
 * returning the same five-part tuple: a success flag, a report text for the chat, a count of files
 * created, a warning count and a record count. Most commands only collect elements with
 * FilteredElementCollector and build a plain-text report in a StringBuilder. Only the backup-view
 * command deletes elements, and only the folder loader adds families. Each command catches its own
 * exceptions and turns them into a failed tuple whose message starts with "Error:", so callers
 * never see an exception from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Annotations;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        /// <summary>
        /// Reports families with no placed instance and returns the number of unused families as
        /// recordsProcessed; nothing is purged here, only counted and listed.
        /// </summary>
        private (bool success, string message, int filesCreated, int warnings, int recordsProcessed) PurgeUnusedFamiliesInternal(Document doc)
        {
            try
            {
                var families = new FilteredElementCollector(doc)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .ToList();

                // Holds the type id of every placed family instance, so a family counts as used
                // when any of its symbols appears in this set.
                var usedTypeIds = new HashSet<ElementId>();
                // No ToList here: the collector query runs again each time the sequence is
                // enumerated, once in the loop below and again for every used family in the count.
                var instances = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .Cast<FamilyInstance>();
                
                foreach (var inst in instances)
                {
                    usedTypeIds.Add(inst.GetTypeId());
                }

                // The two lists store different numbers beside the family: unused entries keep the
                // symbol (type) count, used entries keep the number of placed instances.
                var unusedFamilies = new List<(Family, int)>();
                var usedFamilies = new List<(Family, int)>();

                foreach (var fam in families)
                {
                    var symbolIds = fam.GetFamilySymbolIds();
                    // A family with zero symbols can never match, so it always lands in the unused
                    // list.
                    var isUsed = symbolIds.Any(id => usedTypeIds.Contains(id));
                    
                    if (!isUsed)
                    {
                        unusedFamilies.Add((fam, symbolIds.Count));
                    }
                    else
                    {
                        var instancesCount = instances.Count(i =>
                            symbolIds.Contains(i.GetTypeId()));
                        usedFamilies.Add((fam, instancesCount));
                    }
                }

                var sb = new StringBuilder();
                sb.AppendLine("ANÁLISIS DE FAMILIAS");
                sb.AppendLine();

                // Families whose category is null are grouped under "Sin categoría", and groups
                // are sorted from largest to smallest.
                var grupos = unusedFamilies.GroupBy(f => f.Item1.FamilyCategory?.Name ?? "Sin categoría")
                    .OrderByDescending(g => g.Count());

                sb.AppendLine($"FAMILIAS NO USADAS: {unusedFamilies.Count}");
                // Only the ten largest categories are printed, with at most three families each;
                // for a category of 7, three names are listed and then "... y 4 mas".
                foreach (var g in grupos.Take(10))
                {
                    sb.AppendLine($"{g.Key}: {g.Count()}");
                    foreach (var (f, tipos) in g.Take(3))
                    {
                        sb.AppendLine($"- {f.Name} ({tipos} tipos)");
                    }
                    if (g.Count() > 3) sb.AppendLine($"... y {g.Count() - 3} mas");
                }

                sb.AppendLine();
                sb.AppendLine($"FAMILIAS EN USO: {usedFamilies.Count}");
                sb.AppendLine();
                sb.AppendLine($"TOTAL: {families.Count} familias ({usedFamilies.Count} en uso, {unusedFamilies.Count} sin usar)");

                // The used-family list only feeds its count into the report; its per-family
                // instance counts are not printed.
                return (true, sb.ToString(), 0, 0, unusedFamilies.Count);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        /// <summary>
        /// Deletes every non-template view whose name contains one of the backup patterns and
        /// reports what was removed, grouped by view type.
        /// </summary>
        private (bool success, string message, int filesCreated, int warnings, int recordsProcessed) DeleteBackupViewsInternal(Document doc)
        {
            try
            {
                // Matching is by substring with case ignored, so "(1)" matches any view whose name
                // contains that text and "_old" also matches "Plan_OLD_2".
                string[] backupPatterns = { "Copy", "Backup", "Copia", "_bak", "_old", "Respaldo", "(1)", "(2)" };

                var allViews = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate)
                    .ToList();

                var backupViews = allViews.Where(v =>
                    backupPatterns.Any(p => (v.Name.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0))
                ).ToList();

                // Returns success with zero records when nothing matches, so an empty result is
                // not an error.
                if (!backupViews.Any())
                    return (true, "No se encontraron vistas de respaldo.", 0, 0, 0);

                var sb = new StringBuilder();
                sb.AppendLine("VISTAS DE RESPALDO ELIMINADAS");
                sb.AppendLine();

                var deleted = 0;
                var errores = new List<string>();

                var grupos = backupViews.GroupBy(v => v.ViewType);
                foreach (var grupo in grupos)
                {
                    sb.AppendLine($"{grupo.Key}:");
                    foreach (var v in grupo)
                    {
                        try
                        {
                            // The name is read before Delete, because the element can no longer be
                            // read once it is removed.
                            var name = v.Name;
                            doc.Delete(v.Id);
                            deleted++;
                            sb.AppendLine("[OK] " + name);
                        }
                        catch (Exception ex)
                        {
                            // A failed delete is recorded and the loop continues, so one failure
                            // never stops the rest of the batch.
                            errores.Add((v.IsValidObject ? v.Name : v.Id.ToString()) + ": " + ex.Message);
                        }
                    }
                }

                sb.AppendLine();
                sb.AppendLine($"RESULTADO: {deleted} vista(s) eliminada(s)");
                if (errores.Any())
                {
                    sb.AppendLine();
                    sb.AppendLine("ERRORES:");
                    // Only the first five errors are printed, but deleted still counts every
                    // successful removal.
                    foreach (var e in errores.Take(5))
                        sb.AppendLine("- " + e);
                }

                // The outer result stays true even when some deletes failed; those failures show
                // only in the ERRORES section of the text.
                return (true, sb.ToString(), 0, 0, deleted);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        /// <summary>
        /// Scores model health out of 100 from warning, view, sheet, family and group counts and
        /// lists recommendations sorted by impact; recordsProcessed is the number of
        /// recommendations.
        /// </summary>
        private (bool success, string message, int filesCreated, int warnings, int recordsProcessed) OptimizeModelInternal(Document doc)
        {
            try
            {
                var warnings = doc.GetWarnings();
                
                var views = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate)
                    .ToList();
                
                var sheets = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .ToList();
                
                var families = new FilteredElementCollector(doc)
                    .OfClass(typeof(Family))
                    .ToList();
                
                var groups = new FilteredElementCollector(doc)
                    .OfClass(typeof(Group))
                    .ToList();
                
                // Counts every non-type element and is used only for the total in the statistics.
                var allElements = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .ToList();

                var sb = new StringBuilder();
                sb.AppendLine("ANÁLISIS DE OPTIMIZACIÓN DEL MODELO");
                sb.AppendLine();

                var score = 100;
                var recs = new List<(string cat, string prob, string acc, int impact)>();

                if (warnings.Count > 0)
                {
                    // Takes one point per five warnings, capped at 30: 60 warnings cost 12 points
                    // and 160 warnings cost 30. Integer division means fewer than five warnings
                    // cost nothing.
                    score -= Math.Min(30, warnings.Count / 5);
                    // The recommendation tiers are separate from the deduction: more than 50
                    // warnings gives impact 30, 11 to 50 gives impact 15, and 10 or fewer gives no
                    // recommendation.
                    if (warnings.Count > 50)
                        recs.Add(("Advertencias", $"{warnings.Count} advertencias", "Resolver advertencias críticas", 30));
                    else if (warnings.Count > 10)
                        recs.Add(("Advertencias", $"{warnings.Count} advertencias", "Revisar y resolver", 15));
                }

                if (views.Count > 200)
                {
                    score -= 10;
                    recs.Add(("Vistas", $"{views.Count} vistas (excesivo)", "Consolidar o eliminar vistas no usadas", 10));
                }

                // Collects the ids of views placed on any sheet, so unplaced views can be found by
                // set lookup.
                var viewsInSheets = sheets.Cast<ViewSheet>()
                    .SelectMany(s => s.GetAllPlacedViews())
                    .Distinct()
                    .ToHashSet();

                // Project browser views, sheets and schedules are left out, since they never
                // appear among the placed views of a sheet.
                var viewsNoUsadas = views.Count(v => !viewsInSheets.Contains(v.Id) && v.ViewType != ViewType.ProjectBrowser
                    && v.ViewType != ViewType.DrawingSheet && v.ViewType != ViewType.Schedule);

                if (viewsNoUsadas > 50)
                {
                    score -= 5;
                    recs.Add(("Vistas", $"{viewsNoUsadas} vistas sin colocar", "Colocar o eliminar", 5));
                }

                if (groups.Count > 100)
                {
                    score -= 5;
                    recs.Add(("Grupos", $"{groups.Count} grupos", "Considerar desagrupar", 5));
                }

                if (families.Count > 500)
                {
                    score -= 10;
                    recs.Add(("Familias", $"{families.Count} familias", "Purgar familias no usadas", 10));
                }

                // The deductions above add up to at most 60, so the score stays between 40 and
                // 100. For example, 100 warnings (-20) plus 600 families (-10) gives 70, which is
                // "BUENO".
                var salud = score >= 80 ? "EXCELENTE" : score >= 60 ? "BUENO" : score >= 40 ? "ACEPTABLE" : "REQUIERE ATENCION";

                sb.AppendLine($"PUNTUACION DE SALUD: {score}/100 {salud}");
                sb.AppendLine();
                sb.AppendLine("ESTADISTICAS:");
                sb.AppendLine($"Elementos totales: {allElements.Count:N0}");
                sb.AppendLine($"Vistas: {views.Count}");
                sb.AppendLine($"Laminas: {sheets.Count}");
                sb.AppendLine($"Familias: {families.Count}");
                sb.AppendLine($"Grupos: {groups.Count}");
                sb.AppendLine($"Advertencias: {warnings.Count}");

                if (recs.Any())
                {
                    sb.AppendLine();
                    sb.AppendLine("RECOMENDACIONES:");
                    // Recommendations are printed by impact, highest first. Impact only orders
                    // them; it does not change the score.
                    foreach (var r in recs.OrderByDescending(r => r.impact))
                    {
                        sb.AppendLine($"{r.cat}");
                        sb.AppendLine($"Problema: {r.prob}");
                        sb.AppendLine($"Acción: {r.acc}");
                        sb.AppendLine();
                    }
                }
                else
                {
                    sb.AppendLine();
                    sb.AppendLine("El modelo está en buen estado.");
                }

                return (true, sb.ToString(), 0, 0, recs.Count);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        /// <summary>
        /// Reports model-line and detail-line totals and how many model lines are shorter than one
        /// centimetre; no line is deleted.
        /// </summary>
        private (bool success, string message, int filesCreated, int warnings, int recordsProcessed) CleanModelLinesInternal(Document doc)
        {
            try
            {
                var modelLines = new FilteredElementCollector(doc)
                    .OfClass(typeof(CurveElement))
                    .OfType<ModelLine>()
                    .ToList();
                
                var detailLines = new FilteredElementCollector(doc)
                    .OfClass(typeof(CurveElement))
                    .OfType<DetailLine>()
                    .ToList();
                
                // Curve length is in feet, so multiplying by 0.3048 gives metres, and 0.01 m is
                // the 1 cm limit. A 0.03 ft line is 0.009144 m and is counted; lines without a
                // geometry curve are skipped.
                var lineasCortas = modelLines.Where(l =>
                {
                    var curve = l.GeometryCurve;
                    return curve != null && curve.Length * 0.3048 < 0.01;
                }).ToList();

                var sb = new StringBuilder();
                sb.AppendLine("ANÁLISIS DE LÍNEAS DEL MODELO");
                sb.AppendLine();
                sb.AppendLine("LÍNEAS DE MODELO:");
                sb.AppendLine($"Total: {modelLines.Count}");
                sb.AppendLine($"Muy cortas (<1cm): {lineasCortas.Count}");
                sb.AppendLine();
                sb.AppendLine("LÍNEAS DE DETALLE:");
                sb.AppendLine($"Total: {detailLines.Count}");
                sb.AppendLine();

                if (lineasCortas.Any())
                {
                    sb.AppendLine("RECOMENDACIÓN:");
                    sb.AppendLine($"{lineasCortas.Count} líneas muy cortas pueden ser residuos de edición.");
                    sb.AppendLine("Considere eliminarlas para limpiar el modelo.");
                }

                // recordsProcessed is the total of both line kinds, not the count of short lines.
                return (true, sb.ToString(), 0, 0, modelLines.Count + detailLines.Count);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        /// <summary>
        /// Exports all real (non-placeholder) sheets to DWG in one call, into a new folder under
        /// the user's temp directory.
        /// </summary>
        private (bool success, string message, int filesCreated, int warnings, int recordsProcessed) ExportDwgBatchInternal(Document doc)
        {
            try
            {
                var sheets = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Where(s => !s.IsPlaceholder)
                    .ToList();

                // With no real sheets this returns failure before any folder is created.
                if (!sheets.Any())
                    return (false, "No hay laminas para exportar.", 0, 0, 0);

                // The folder name carries only the minute, so two runs within the same minute
                // share one folder.
                var exportDir = Path.Combine(Path.GetTempPath(), "Evvilin_DWG_Export_" + DateTime.Now.ToString("yyyyMMdd_HHmm"));
                Directory.CreateDirectory(exportDir);

                var dwgOptions = new DWGExportOptions
                {
                    FileVersion = ACADVersion.R2018,
                    HideUnreferenceViewTags = true,
                    SharedCoords = false
                };

                // All sheets go to a single Export call, with the document title as the base file
                // name.
                var sheetIds = new List<ElementId>(sheets.Select(s => s.Id));
                var success = doc.Export(exportDir, doc.Title, sheetIds, dwgOptions);

                if (success)
                {
                    // The file count comes from what is actually in the folder, not from the sheet
                    // count, so it can differ from recordsProcessed.
                    var filesExported = Directory.GetFiles(exportDir, "*.dwg");
                    return (true, $"Exportacion DWG completada\n" +
                        $"Archivos exportados: {filesExported.Length}\n" +
                        $"Carpeta: {exportDir}\n" +
                        $"Version: AutoCAD 2018",
                        filesExported.Length, 0, sheets.Count);
                }
                else
                {
                    // On failure the folder path is still reported and the sheet count is still
                    // returned as records.
                    return (false, $"La exportacion DWG fallo. Carpeta: {exportDir}", 0, 0, sheets.Count);
                }
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        private (bool success, string message, int filesCreated, int warnings, int recordsProcessed) ExportPdfBatchInternal(Document doc)
        {
            // The PDF batch reuses the single PDF export routine unchanged, so both commands
            // return the same result.
            return ExportToPdfInternal(doc);
        }

        /// <summary>
        /// Loads every .rfa file under the given folder into the document, searching subfolders
        /// too, and reports how many loaded out of how many were found.
        /// </summary>
        private (bool success, string message, int filesCreated, int warnings, int recordsProcessed) LoadFamiliesFromFolderInternal(
            Document doc, Dictionary<string, object> parameters)
        {
            try
            {
                var folderPath = parameters.GetValueOrDefault("FolderPath")?.ToString();
                // A missing or empty FolderPath parameter is a user error, returned as failure
                // with a prompt to supply the path.
                if (string.IsNullOrEmpty(folderPath))
                    return (false, "Especifique la ruta de la carpeta con familias", 0, 0, 0);

                if (!Directory.Exists(folderPath))
                    return (false, $"La carpeta no existe: {folderPath}", 0, 0, 0);

                // SearchOption.AllDirectories makes this recursive, so families in nested
                // subfolders are loaded too.
                var rfaFiles = Directory.GetFiles(folderPath, "*.rfa", SearchOption.AllDirectories);
                int loaded = 0;

                foreach (var rfaFile in rfaFiles)
                {
                    try
                    {
                        // Only calls that return true are counted; a false return is skipped
                        // without a log entry.
                        if (doc.LoadFamily(rfaFile, out var family))
                            loaded++;
                    }
                    catch (Exception ex)
                    {
                        // An exception from one file is logged as a warning and that file is
                        // skipped, so the remaining files still load.
                        Diagnostics2.ErrorLogger.LogException("Chat", "ChatView.Commands.LoadFamiliesFromFolderInternal", $"[ChatView.Commands] No se pudo cargar una familia; se omite: {ex.Message}", ex);
                    }
                }

                // Loaded is returned as both filesCreated and recordsProcessed, and the result is
                // success even when no file loaded.
                return (true, $"{loaded} de {rfaFiles.Length} familia(s) cargada(s) desde {folderPath}", loaded, 0, loaded);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }
    }
}
