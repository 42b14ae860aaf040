/*
 * Exports the open model's views and sheets to DWG or DXF through Document.Export, one at a time,
 * and also lists which of them can be exported. ScanExportableItems builds the item list.
 * ExportBatch resolves one output folder, calls ExportSingleItem for each item and adds the
 * results up into counts and a text summary. ExportSingleItem looks up the element, builds the
 * file name from the naming pattern, picks a discipline subfolder if that option is on, and builds
 * format options from the shared configuration. Every per-item error becomes a Failed result
 * instead of an exception, so a batch always runs to the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Annotations;
using App.BrickEdges;
using Autodesk.Revit.DB;
using MelmeBex.Helpers.expCAD;
using MelmeBex.Models.expCAD;
using ExportUnit = MelmeBex.Models.expCAD.ExportUnit;
using RevitExportUnit = Autodesk.Revit.DB.ExportUnit;

namespace MelmeBex.Services.expCAD
{
    /// <summary>
    /// Servicio principal de exportación DWG/DXF.
    /// Wrapper sobre Document.Export() con configuración completa.
    /// </summary>
    public class DwgExportService
    {
        /// <summary>
        /// Document whose Title and PathName feed the output folder and file names, and whose
        /// Export call writes each file.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Configuration read on every item: format, version, units, colors, layer standard, naming
        /// pattern and discipline folders.
        /// </summary>
        private readonly ExportConfiguration _config;
        /// <summary>
        /// Output paths already written in the current batch, so two items never share one file.
        /// </summary>
        private readonly HashSet<string> _usedOutputPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Both arguments are required, so a null throws here and not later in the middle of an
        /// export.
        /// </summary>
        public DwgExportService(Document doc, ExportConfiguration config)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Exporta una lista de vistas/hojas a DWG o DXF.
        /// </summary>
        public ExportBatchResult ExportBatch(
            List<ExportableItem> items,
            Action<int, int, string> onProgress = null)
        {
            var stopwatch = Stopwatch.StartNew();
            _usedOutputPaths.Clear();
            // The output directory is resolved once and shared by every item. ProjectName falls
            // back to "Proyecto" when the document has no title, while file names use "Untitled"
            // in the same case.
            var result = new ExportBatchResult
            {
                TotalItems = items.Count,
                OutputDirectory = ResolveOutputDirectory(),
                ProjectName = string.IsNullOrEmpty(_doc.Title) ? "Proyecto" : _doc.Title
            };

            ExpCADLogger.Info("DwgExportService",
                $"Iniciando exportación por lotes: {items.Count} elementos",
                new Dictionary<string, object>
                {
                    ["Format"] = _config.Format.ToString(),
                    ["Version"] = _config.Version.ToString(),
                    ["Target"] = _config.Target.ToString(),
                    ["OutputDir"] = result.OutputDirectory
                });

            // Asegurar que existe el directorio de salida
            if (!Directory.Exists(result.OutputDirectory))
            {
                Directory.CreateDirectory(result.OutputDirectory);
            }

            // The index is 1-based, so the progress callback gets, for example, 3 and 10 for the
            // third of ten items.
            var itemIndex = 0;
            foreach (var item in items)
            {
                itemIndex++;
                onProgress?.Invoke(itemIndex, items.Count, $"Exportando: {item.Name}");

                // Each item is exported on its own and ExportSingleItem turns every error into a
                // result, so one bad view never stops the rest of the batch.
                var itemResult = ExportSingleItem(item, result.OutputDirectory);
                result.ItemResults.Add(itemResult);

                switch (itemResult.Status)
                {
                    case ExportStatus.Success:
                        result.SuccessCount++;
                        break;
                    // A Warning still counts as exported, so SuccessCount covers both Success and
                    // Warning items.
                    case ExportStatus.Warning:
                        result.SuccessCount++;
                        break;
                    case ExportStatus.Failed:
                        result.FailedCount++;
                        break;
                    case ExportStatus.Skipped:
                        result.SkippedCount++;
                        break;
                }
            }

            stopwatch.Stop();
            result.TotalTimeMs = stopwatch.ElapsedMilliseconds;
            // Only failures make the batch unsuccessful. For example, 5 exported and 2 skipped
            // still gives Success true.
            result.Success = result.FailedCount == 0;
            // The summary is built after TotalTimeMs is set because it prints the elapsed time.
            result.Summary = BuildSummary(result);

            ExpCADLogger.Info("DwgExportService",
                $"Exportación completada: {result.SuccessCount}/{result.TotalItems} exitosos en {result.TotalTimeMs}ms");

            return result;
        }

        /// <summary>
        /// Escanea el documento y lista todas las vistas/hojas exportables.
        /// </summary>
        public static List<ExportableItem> ScanExportableItems(Document doc)
        {
            var items = new List<ExportableItem>();

            // A null document gives an empty list instead of an exception.
            if (doc == null) return items;

            // Vistas (plantas, cielos, etc.)
            var views = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate && v.CanBePrinted)
                .OrderBy(v => v.ViewType.ToString())
                .ThenBy(v => v.Name);

            // Views are already limited to non-template, printable ones and ordered by view type
            // name, then by view name. Any view whose type MapViewType does not map, such as a
            // schedule or a sheet, is dropped here, so sheets only come in through the second
            // pass.
            foreach (var view in views)
            {
                var itemType = MapViewType(view.ViewType);
                if (itemType == null) continue;

                var item = new ExportableItem
                {
                    ElementId = ModelExtensions.ElementIdToInt(view.Id),
                    Name = view.Name,
                    ItemType = itemType.Value,
                    ViewTypeName = view.ViewType.ToString(),
                    AssociatedLevel = GetAssociatedLevel(view),
                    EstimatedInfo = $"{view.ViewType}",
                    Discipline = DisciplineClassifier.Clasificar(view)
                };

                items.Add(item);
            }

            // Hojas (Sheets)
            var sheets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder)
                .OrderBy(s => s.SheetNumber);

            // Placeholder sheets are excluded. Sheets are ordered by SheetNumber as text, so "A10"
            // sorts before "A2". The display name joins number and name, for example "A101 -
            // Plantas".
            foreach (var sheet in sheets)
            {
                items.Add(new ExportableItem
                {
                    ElementId = ModelExtensions.ElementIdToInt(sheet.Id),
                    Name = $"{sheet.SheetNumber} - {sheet.Name}",
                    ItemType = ExportableItemType.Sheet,
                    ViewTypeName = "Sheet",
                    SheetNumber = sheet.SheetNumber,
                    EstimatedInfo = $"Sheet {sheet.SheetNumber}",
                    Discipline = DisciplineClassifier.ClasificarSheet(sheet.SheetNumber, sheet.Name)
                });
            }

            return items;
        }

        /// <summary>
        /// Exports one element to one file and always returns a result with its elapsed time,
        /// because the finally block sets ExportTimeMs even on the early return for a missing
        /// element.
        /// </summary>
        private ExportItemResult ExportSingleItem(ExportableItem item, string outputDir)
        {
            var stopwatch = Stopwatch.StartNew();
            var result = new ExportItemResult
            {
                ItemName = item.Name,
                ItemType = item.ItemType
            };

            try
            {
                var elementId = ElementIdConverter.ToElementId(item.ElementId);
                var element = _doc.GetElement(elementId);

                // An Id that no longer resolves, such as a view deleted after scanning, fails
                // without Export being called.
                if (element == null)
                {
                    result.Status = ExportStatus.Failed;
                    result.ErrorMessage = $"Elemento con Id {item.ElementId} no encontrado.";
                    return result;
                }

                var fileName = BuildFileName(item);
                var targetOutputDir = outputDir; // directorio de salida resuelto

                // Si la organización por disciplina está activa, determinar subcarpeta
                string relativeFolder = string.Empty;
                // With discipline folders on, the file goes to output/discipline/type folder. An
                // item with no discipline is placed under "01 - ARQUITECTURA", and the folder is
                // created when needed.
                if (_config.OrganizarPorDisciplina)
                {
                    string disciplineFolder = string.IsNullOrEmpty(item.Discipline)
                        ? "01 - ARQUITECTURA"
                        : item.Discipline;

                    string typeFolder = DisciplineClassifier.CarpetaTipo(item.ItemType);
                    relativeFolder = Path.Combine(disciplineFolder, typeFolder);
                    targetOutputDir = Path.Combine(outputDir, relativeFolder);

                    result.Discipline = disciplineFolder;
                    result.RelativeFolder = relativeFolder;

                    if (!Directory.Exists(targetOutputDir))
                        Directory.CreateDirectory(targetOutputDir);
                }

                // A name already used in this batch gets the element Id appended.
                var plannedExtension = _config.Format == ExportFormat.DWG ? ".dwg" : ".dxf";
                if (!_usedOutputPaths.Add(Path.Combine(targetOutputDir, $"{fileName}{plannedExtension}")))
                {
                    fileName = $"{fileName}_{item.ElementId}";
                    _usedOutputPaths.Add(Path.Combine(targetOutputDir, $"{fileName}{plannedExtension}"));
                }

                // Export gets a single Id, so each view or sheet becomes its own file.
                var exportIds = new List<ElementId> { elementId };
                bool revitResult;

                if (_config.Format == ExportFormat.DWG)
                {
                    var options = BuildDwgExportOptions();
                    revitResult = _doc.Export(targetOutputDir, fileName, exportIds, options);
                }
                else
                {
                    var options = BuildDxfExportOptions();
                    revitResult = _doc.Export(targetOutputDir, fileName, exportIds, options);
                }

                // The path is rebuilt from the folder, the name and the extension that matches the
                // format. The size is filled in only if a file exists at that path.
                if (revitResult)
                {
                    var extension = _config.Format == ExportFormat.DWG ? ".dwg" : ".dxf";
                    var finalPath = Path.Combine(targetOutputDir, $"{fileName}{extension}");

                    result.Status = ExportStatus.Success;
                    result.OutputFilePath = finalPath;

                    if (File.Exists(finalPath))
                    {
                        result.FileSizeBytes = new FileInfo(finalPath).Length;
                    }

                    ExpCADLogger.Debug("DwgExportService",
                        $"Exportado: {item.Name} → {finalPath}");
                }
                else
                {
                    result.Status = ExportStatus.Failed;
                    result.ErrorMessage = "La API de Revit retornó false en la exportación.";
                    ExpCADLogger.Warning("DwgExportService",
                        $"Fallo al exportar: {item.Name}");
                }
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                // Revit's InvalidOperationException gets a prefixed message. Any other exception
                // falls through to the general handler below, and both mark the item Failed.
                result.Status = ExportStatus.Failed;
                result.ErrorMessage = $"Operación inválida: {ex.Message}";
                ExpCADLogger.Error("DwgExportService",
                    $"Error exportando {item.Name}", ex);
            }
            catch (Exception ex)
            {
                result.Status = ExportStatus.Failed;
                result.ErrorMessage = ex.Message;
                ExpCADLogger.Error("DwgExportService",
                    $"Error inesperado exportando {item.Name}", ex);
            }
            finally
            {
                stopwatch.Stop();
                result.ExportTimeMs = stopwatch.ElapsedMilliseconds;
            }

            return result;
        }

        /// <summary>
        /// Any unit outside the five listed maps to Revit's Default unit.
        /// </summary>
        private static RevitExportUnit MapUnidad(ExportUnit unidad) => unidad switch
        {
            ExportUnit.Meters => RevitExportUnit.Meter,
            ExportUnit.Centimeters => RevitExportUnit.Centimeter,
            ExportUnit.Millimeters => RevitExportUnit.Millimeter,
            ExportUnit.Feet => RevitExportUnit.Foot,
            ExportUnit.Inches => RevitExportUnit.Inch,
            _ => RevitExportUnit.Default,
        };

        /// <summary>
        /// ByLayer uses indexed colors. Every other strategy, including PreserveRevitColors, uses
        /// true color per view.
        /// </summary>
        private static ExportColorMode MapColor(ColorMappingStrategy estrategia) => estrategia switch
        {
            ColorMappingStrategy.ByLayer => ExportColorMode.IndexColors,
            _ => ExportColorMode.TrueColorPerView,
        };

        /// <summary>
        /// MergedViews is set only for DWG; the DXF options below do not receive it.
        /// </summary>
        private DWGExportOptions BuildDwgExportOptions()
        {
            var options = new DWGExportOptions
            {
                MergedViews = _config.MergeViewsIntoSingleFile,
                FileVersion = MapDwgVersion(_config.Version),
                ExportingAreas = _config.ExportRoomsAsPolylines,
                TargetUnit = MapUnidad(_config.Unit),
                Colors = MapColor(_config.ColorMapping)
            };

            // Only AIA and ISO13567 are passed through as they are. Any other strategy, such as
            // ByCategory, is sent as "AIA".
            switch (_config.LayerMapping)
            {
                case LayerMappingStrategy.AIA:
                    options.LayerMapping = "AIA";
                    break;
                case LayerMappingStrategy.ISO13567:
                    options.LayerMapping = "ISO13567";
                    break;
                default:
                    options.LayerMapping = "AIA";
                    break;
            }

            return options;
        }

        private DXFExportOptions BuildDxfExportOptions()
        {
            var options = new DXFExportOptions
            {
                FileVersion = MapDxfVersion(_config.Version),
                ExportingAreas = _config.ExportRoomsAsPolylines,
                TargetUnit = MapUnidad(_config.Unit),
                Colors = MapColor(_config.ColorMapping)
            };

            switch (_config.LayerMapping)
            {
                case LayerMappingStrategy.AIA:
                    options.LayerMapping = "AIA";
                    break;
                case LayerMappingStrategy.ISO13567:
                    options.LayerMapping = "ISO13567";
                    break;
                default:
                    options.LayerMapping = "AIA";
                    break;
            }

            return options;
        }

        /// <summary>
        /// Any version not listed falls back to R2018, and MapDxfVersion below maps the same way.
        /// </summary>
        private static ACADVersion MapDwgVersion(DwgVersion version)
        {
            return version switch
            {
                DwgVersion.AutoCAD2018 => ACADVersion.R2018,
                DwgVersion.AutoCAD2013 => ACADVersion.R2013,
                DwgVersion.AutoCAD2010 => ACADVersion.R2010,
                DwgVersion.AutoCAD2007 => ACADVersion.R2007,
                _ => ACADVersion.R2018
            };
        }

        private static ACADVersion MapDxfVersion(DwgVersion version)
        {
            return version switch
            {
                DwgVersion.AutoCAD2018 => ACADVersion.R2018,
                DwgVersion.AutoCAD2013 => ACADVersion.R2013,
                DwgVersion.AutoCAD2010 => ACADVersion.R2010,
                DwgVersion.AutoCAD2007 => ACADVersion.R2007,
                _ => ACADVersion.R2018
            };
        }

        /// <summary>
        /// A configured directory is used only if it already exists. Otherwise files go to "DWG
        /// Export" beside the .rvt, or on the Desktop when the document has never been saved, and
        /// ExportBatch creates that folder.
        /// </summary>
        private string ResolveOutputDirectory()
        {
            if (!string.IsNullOrEmpty(_config.OutputDirectory) && Directory.Exists(_config.OutputDirectory))
            {
                return _config.OutputDirectory;
            }

            // Default: junto al archivo .rvt
            var docDir = string.IsNullOrEmpty(_doc.PathName)
                ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                : Path.GetDirectoryName(_doc.PathName);

            return Path.Combine(docDir, "DWG Export");
        }

        /// <summary>
        /// Fills the tokens of FileNamingPattern. For example, "{ProjectName}_{ViewName}" with
        /// title "Torre" and view "Nivel 1" gives "Torre_Nivel 1". String.Replace with a null value
        /// removes the token, which is what happens to {SheetNumber} when an item has none.
        /// </summary>
        private string BuildFileName(ExportableItem item)
        {
            var projectName = string.IsNullOrEmpty(_doc.Title) ? "Untitled" : SanitizeFileName(_doc.Title);
            var itemName = SanitizeFileName(item.Name);

            return _config.FileNamingPattern
                .Replace("{ProjectName}", projectName)
                .Replace("{ViewName}", itemName)
                .Replace("{SheetNumber}", item.SheetNumber)
                .Replace("{Date}", DateTime.Now.ToString("yyyy-MM-dd"))
                .Replace("{Time}", DateTime.Now.ToString("HHmmss"));
        }

        /// <summary>
        /// Each run of invalid characters becomes one underscore, and leading or trailing ones
        /// disappear because empty pieces are dropped. For example, "A/B::C" becomes "A_B_C" and
        /// "/A" becomes "A".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return string.Join("_", name.Split(invalid, StringSplitOptions.RemoveEmptyEntries)).Trim();
        }

        /// <summary>
        /// Returns null for view types that are not exported, and ScanExportableItems uses that to
        /// skip them.
        /// </summary>
        private static ExportableItemType? MapViewType(ViewType viewType) => viewType switch
        {
            ViewType.FloorPlan => ExportableItemType.FloorPlan,
            ViewType.CeilingPlan => ExportableItemType.CeilingPlan,
            ViewType.Section => ExportableItemType.Section,
            ViewType.Elevation => ExportableItemType.Elevation,
            ViewType.Detail => ExportableItemType.Detail,
            ViewType.ThreeD => ExportableItemType.ThreeD,
            ViewType.DraftingView => ExportableItemType.Drafting,
            ViewType.AreaPlan => ExportableItemType.AreaPlan,
            ViewType.Legend => ExportableItemType.Legend,
            _ => null
        };

        /// <summary>
        /// A view with no generating level, or one that throws while the level is read, reports an
        /// empty level name.
        /// </summary>
        private static string GetAssociatedLevel(View view)
        {
            try
            {
                return view.GenLevel?.Name ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Zero counts are left out. For example, 8 exported and none failed gives "8 exportados
        /// correctamente", then the time with culture grouping such as "1,234 ms", then the
        /// directory, one per line.
        /// </summary>
        private static string BuildSummary(ExportBatchResult result)
        {
            var parts = new List<string>();
            if (result.SuccessCount > 0)
                parts.Add($"{result.SuccessCount} exportados correctamente");
            if (result.FailedCount > 0)
                parts.Add($"{result.FailedCount} con errores");
            if (result.SkippedCount > 0)
                parts.Add($"{result.SkippedCount} omitidos");

            parts.Add($"Tiempo total: {result.TotalTimeMs:N0} ms");
            parts.Add($"Directorio: {result.OutputDirectory}");

            return string.Join("\n", parts);
        }
    }
}
