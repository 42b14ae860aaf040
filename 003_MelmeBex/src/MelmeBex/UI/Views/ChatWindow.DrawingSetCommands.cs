/*
 * Implements the chat window's drawing-set commands as private methods that act on a Revit
 * document. Each returns a tuple of a success flag, a Spanish message for the user and three
 * counts labelled created, modified and deleted. Selection-driven commands read the current UI
 * selection and treat its first matching element as the reference that the others copy from.
 * Document-wide commands gather their elements with FilteredElementCollector. Each method wraps
 * its work in a try block, so any exception becomes ok=false with the exception text instead of
 * propagating. The commands that change the model edit elements directly, so a transaction must
 * already be open around the call, as Revit requires for every model change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Diagnostics2;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        /// <summary>
        /// Lines up the selected independent tags on one row by moving each tag head to the Y of
        /// the reference tag. X and Z are kept, so tags move only vertically.
        /// </summary>
        private (bool ok, string msg, int created, int modified, int deleted) AlignTagsInternal(Autodesk.Revit.DB.Document doc, UIDocument uidoc)
        {
            try
            {
                var selIds = uidoc.Selection.GetElementIds().ToList();
                // OfType drops everything in the selection that is not an IndependentTag, so the
                // check below counts tags only and ignores other selected elements.
                var tags = selIds.Select(id => doc.GetElement(id)).OfType<IndependentTag>().ToList();
                if (tags.Count < 2)
                    return (false, "Seleccione al menos 2 etiquetas para alinear", 0, 0, 0);

                // The first tag in the selection list is the reference. It is never moved, which
                // is why the loop skips it and the count excludes it.
                var refTag = tags.First();
                double refY = refTag.TagHeadPosition.Y;
                int aligned = 0;

                foreach (var tag in tags.Skip(1))
                {
                    var pos = tag.TagHeadPosition;
                    // Example: with a reference Y of 2.0, a tag head at (5, 3.5, 0) moves to (5,
                    // 2.0, 0).
                    tag.TagHeadPosition = new XYZ(pos.X, refY, pos.Z);
                    aligned++;
                }

                return (true, $"{aligned} etiqueta(s) alineada(s)", 0, aligned, aligned);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }
        /// <summary>
        /// Places views that are on no sheet yet, at most one per sheet, and walks both lists in
        /// collector order.
        /// </summary>
        private (bool ok, string msg, int created, int modified, int deleted) PlaceViewsOnSheetsInternal(Autodesk.Revit.DB.Document doc, Dictionary<string, object> parameters)
        {
            try
            {
                var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => !s.IsPlaceholder).ToList();
                // Templates, views that cannot be printed and the sheets themselves are excluded,
                // so only placeable drawing views remain as candidates.
                var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate && v.CanBePrinted && !(v is ViewSheet)).ToList();

                if (!sheets.Any())
                    return (false, "No hay laminas disponibles. Crea laminas primero.", 0, 0, 0);
                if (!views.Any())
                    return (false, "No hay vistas disponibles para colocar.", 0, 0, 0);

                // Collects the ids of every view already placed on any non-placeholder sheet into
                // a set, so the unplaced filter below is a fast lookup per view.
                var placedIds = new HashSet<ElementId>(sheets.SelectMany(s => s.GetAllPlacedViews()));
                var unplacedViews = views.Where(v => !placedIds.Contains(v.Id)).ToList();

                // When nothing is left to place, the call still reports success and puts the total
                // view count in the last slot.
                if (!unplacedViews.Any())
                    return (true, $"Todas las vistas ya estan en laminas.\nVistas: {views.Count} | Laminas: {sheets.Count}\n\n" +
                           "Para reorganizar, usa Modificar > Mover en la lamina.", 0, 0, views.Count);

                int placed = 0;
                var availableSheets = sheets.ToList();
                // Every new viewport is centred on this same fixed sheet point.
                var point = new XYZ(0.422, 0.28, 0);

                foreach (var view in unplacedViews)
                {
                    // The placed count doubles as the sheet index. Example: with 3 sheets and 5
                    // unplaced views that can all be added, views 1 to 3 go on sheets 0 to 2, the
                    // loop then stops, and the message reports 2 remaining.
                    if (placed >= availableSheets.Count) break;
                    var targetSheet = availableSheets[placed];

                    try
                    {
                        // When Revit refuses a view, placed does not advance, so the next view
                        // tries the same sheet.
                        if (Viewport.CanAddViewToSheet(doc, targetSheet.Id, view.Id))
                        {
                            Viewport.Create(doc, targetSheet.Id, view.Id, point);
                            placed++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one view is logged and skipped, so the rest of the loop
                        // still runs.
                        ErrorLogger.LogException("Chat", "ChatView.Commands.PlaceViewsOnSheetsInternal",
                            $"[ChatView.Commands] No se pudo colocar un elemento; se omite: {ex.Message}", ex);
                    }
                }

                if (placed > 0)
                    return (true, $"{placed} vista(s) colocada(s) en laminas.\nVistas sin colocar restantes: {unplacedViews.Count - placed}", placed, 0, placed);
                return (true, $"Vistas sin colocar: {unplacedViews.Count}. Verificar que no esten ya asignadas.", 0, 0, unplacedViews.Count);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        /// <summary>
        /// Makes a new sheet for each selected sheet, using the type of the first title block found
        /// on it. Only the title block type, name and number carry over; the views and other
        /// contents of the source sheet are not copied.
        /// </summary>
        private (bool ok, string msg, int created, int modified, int deleted) DuplicateSheetsInternal(Autodesk.Revit.DB.Document doc, UIDocument uidoc)
        {
            try
            {
                var sheets = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).OfType<ViewSheet>().ToList();
                if (!sheets.Any())
                    return (false, "Seleccione láminas para duplicar", 0, 0, 0);

                int created = 0;
                foreach (var sheet in sheets)
                {
                    // Passing the sheet id scopes the collector to elements owned by that sheet
                    // view, so it finds that sheet's own title block.
                    var titleBlock = new FilteredElementCollector(doc, sheet.Id)
                        .OfCategory(BuiltInCategory.OST_TitleBlocks).FirstOrDefault();
                    // A selected sheet with no title block is skipped silently and not counted.
                    if (titleBlock != null)
                    {
                        var newSheet = ViewSheet.Create(doc, titleBlock.GetTypeId());
                        newSheet.Name = sheet.Name + " - Copia";
                        // Example: sheet A101 becomes A101-COPY. Sheet numbers must be unique in
                        // Revit, so duplicating the same sheet twice throws. The outer catch then
                        // returns an error, while sheets created earlier in the loop remain in the
                        // model.
                        newSheet.SheetNumber = sheet.SheetNumber + "-COPY";
                        created++;
                    }
                }
                return (true, $"{created} lámina(s) duplicada(s)", created, 0, created);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        /// <summary>
        /// Adds a prefix and a suffix to the name of every non-template, non-sheet view in the
        /// whole document, not only the selected ones.
        /// </summary>
        private (bool ok, string msg, int created, int modified, int deleted) RenameViewsBatchInternal(Autodesk.Revit.DB.Document doc, Dictionary<string, object> parameters)
        {
            try
            {
                // A missing key falls back to an empty string, so a call with only Prefix changes
                // only the start of each name.
                string prefix = parameters.GetValueOrDefault("Prefix", "")?.ToString() ?? "";
                string suffix = parameters.GetValueOrDefault("Suffix", "")?.ToString() ?? "";

                var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate && !(v is ViewSheet)).ToList();

                int renamed = 0;
                foreach (var view in views)
                {
                    try
                    {
                        // Example: with prefix "A-" and suffix "_01", "Level 1" becomes "A-Level
                        // 1_01". Running the command again stacks another prefix and suffix.
                        view.Name = prefix + view.Name + suffix;
                        renamed++;
                    }
                    catch (Exception ex)
                    {
                        // A name that Revit rejects, such as one already taken, is logged and that
                        // view is left as it was without being counted.
                        ErrorLogger.LogException("Chat", "ChatView.Commands.RenameViewsBatchInternal", ex);
                    }
                }
                return (true, $"{renamed} vista(s) renombrada(s)", 0, renamed, renamed);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        /// <summary>
        /// Works in two modes. If the active view has a view template, that template is assigned to
        /// matching views; otherwise a new template is created from the active view.
        /// </summary>
        private (bool ok, string msg, int created, int modified, int deleted) CopyViewSettingsInternal(Autodesk.Revit.DB.Document doc, UIDocument uidoc)
        {
            try
            {
                var activeView = doc.ActiveView;
                if (activeView == null)
                    return (false, "No hay vista activa.", 0, 0, 0);

                if (activeView.ViewTemplateId != ElementId.InvalidElementId)
                {
                    // Targets only views of the same ViewType, other than the active view, that
                    // have no template yet. Views that already use a different template are left
                    // alone.
                    var targetViews = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                        .Where(v => !v.IsTemplate && v.ViewType == activeView.ViewType &&
                               v.Id != activeView.Id && v.ViewTemplateId == ElementId.InvalidElementId).ToList();

                    int copied = 0;
                    foreach (var v in targetViews)
                    {
                        // Each assignment sits in its own try block, so one view Revit rejects
                        // does not stop the rest.
                        try { v.ViewTemplateId = activeView.ViewTemplateId; copied++; }
                        catch (Exception ex)
                        { ErrorLogger.LogException("Chat", "ChatView.Commands.CopyViewSettingsInternal", ex); }
                    }
                    // The null-conditional keeps the message from throwing if the template id does
                    // not resolve to an element.
                    return (true, $"Plantilla '{doc.GetElement(activeView.ViewTemplateId)?.Name}' aplicada a {copied} vista(s)\n" +
                           $"Tipo: {activeView.ViewType}\nVista fuente: {activeView.Name}", 0, copied, copied);
                }
                else
                {
                    // The new template is not assigned to the active view or to any other view;
                    // the message tells the user to apply it by hand.
                    var template = activeView.CreateViewTemplate();
                    if (template != null)
                        return (true, $"Plantilla de vista creada: '{template.Name}'\n" +
                               $"Basada en: {activeView.Name}\n\n" +
                               "Aplica esta plantilla a otras vistas desde:\n" +
                               "Propiedades de vista > Plantilla de vista", 1, 0, 1);
                    // Reached only when CreateViewTemplate returns null. It still reports success
                    // and a count of 1 in the last slot.
                    return (true, $"Vista activa: {activeView.Name}\n" +
                           $"Tipo: {activeView.ViewType}\n" +
                           "Para copiar configuracion: asigna una plantilla de vista en las propiedades.", 0, 0, 1);
                }
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        /// <summary>
        /// Copies the crop box of the first selected view onto every other selected view.
        /// </summary>
        private (bool ok, string msg, int created, int modified, int deleted) MatchCropRegionsInternal(Autodesk.Revit.DB.Document doc, UIDocument uidoc)
        {
            try
            {
                // Despite its name, this list holds View objects. Elements in the selection that
                // are not views are dropped.
                var viewIds = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).OfType<View>().ToList();
                if (viewIds.Count < 2)
                    return (false, "Seleccione al menos 2 vistas", 0, 0, 0);

                var refView = viewIds.First();
                // The reference must already be cropped. Otherwise the call fails before any view
                // changes.
                if (!refView.CropBoxActive)
                    return (false, "La vista fuente no tiene recorte activo", 0, 0, 0);

                var refCrop = refView.CropBox;
                int updated = 0;

                foreach (var view in viewIds.Skip(1))
                {
                    // Cropping is switched on for each target even if it was off, so every target
                    // ends up cropped to the copied box.
                    view.CropBoxActive = true;
                    // The whole BoundingBoxXYZ is assigned, including its transform, not just its
                    // extents.
                    view.CropBox = refCrop;
                    updated++;
                }
                return (true, $"{updated} región(es) de recorte igualada(s)", 0, updated, updated);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        /// <summary>
        /// Aligns selected viewports horizontally by moving each box centre to the reference
        /// viewport's Y, keeping its own X and Z.
        /// </summary>
        private (bool ok, string msg, int created, int modified, int deleted) ViewportAlignInternal(Autodesk.Revit.DB.Document doc, UIDocument uidoc)
        {
            try
            {
                var viewports = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).OfType<Viewport>().ToList();
                if (viewports.Count < 2)
                    return (false, "Seleccione al menos 2 viewports para alinear", 0, 0, 0);

                var refViewport = viewports.First();
                var refCenter = refViewport.GetBoxCenter();
                int aligned = 0;

                foreach (var vp in viewports.Skip(1))
                {
                    var center = vp.GetBoxCenter();
                    // Example: with a reference centre Y of 0.5, a viewport centred at (1.2, 0.3,
                    // 0) moves to (1.2, 0.5, 0).
                    vp.SetBoxCenter(new XYZ(center.X, refCenter.Y, center.Z));
                    aligned++;
                }
                return (true, $"{aligned} viewport(s) alineado(s)", 0, aligned, aligned);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        /// <summary>
        /// Writes every non-template schedule in the document to its own .csv file on the user's
        /// desktop.
        /// </summary>
        private (bool ok, string msg, int created, int modified, int deleted) ExportSchedulesInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var schedules = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                    .Where(s => !s.IsTemplate).ToList();

                if (!schedules.Any())
                    return (false, "No hay tablas de planificación", 0, 0, 0);

                // The output folder is always the current user's desktop, whatever the model's
                // location.
                string exportPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                int exported = 0;

                foreach (var schedule in schedules)
                {
                    var options = new ViewScheduleExportOptions();
                    // Only forward and back slashes are swapped for underscores. Any other
                    // characters in the schedule name are kept as they are.
                    string fileName = schedule.Name.Replace("/", "_").Replace("\\", "_") + ".csv";
                    // An exception from one schedule ends the loop through the outer catch. Files
                    // written before it remain on disk, but no count is reported for them.
                    schedule.Export(exportPath, fileName, options);
                    exported++;
                }

                return (true, $"{exported} tabla(s) exportada(s) a: {exportPath}", 0, 0, exported);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        /// <summary>
        /// Exports only the active view to PDF at 300 DPI in color, into a folder it creates next
        /// to the model.
        /// </summary>
        private (bool ok, string msg, int created, int modified, int deleted) ExportToPdfInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var activeView = doc.ActiveView;
                if (activeView == null || !activeView.CanBePrinted)
                    return (false, "La vista activa no se puede imprimir/exportar a PDF", 0, 0, 0);

                // PathName is empty for a model that has never been saved, which sends the export
                // to the user's Documents folder instead.
                string docPath = doc.PathName;
                string outputDir;
                if (!string.IsNullOrEmpty(docPath))
                {
                    outputDir = Path.Combine(Path.GetDirectoryName(docPath), "Exports", "PDF");
                }
                else
                {
                    outputDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                             "Revit_Exports", "PDF");
                }

                // CreateDirectory also creates the Exports parent if needed and does nothing when
                // the folder already exists.
                Directory.CreateDirectory(outputDir);
                // The seconds-level timestamp keeps repeated exports of the same view from sharing
                // a file name.
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string fileName = Path.GetFileNameWithoutExtension(doc.Title) + "_" + activeView.Name + "_" + timestamp;
                // Splitting on the invalid file-name characters and joining with "_" replaces each
                // such character with an underscore. Example: "Plan: L1" becomes "Plan_ L1".
                fileName = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));

                var pdfOptions = new PDFExportOptions
                {
                    FileName = fileName,
                    Combine = false,
                    AlwaysUseRaster = false,
                    ColorDepth = ColorDepthType.Color,
                    ExportQuality = PDFExportQualityType.DPI300,
                    HideCropBoundaries = true,
                    HideReferencePlane = true,
                    HideScopeBoxes = true,
                    HideUnreferencedViewTags = true,
                    MaskCoincidentLines = true,
                    RasterQuality = RasterQualityType.High,
                    ReplaceHalftoneWithThinLines = false,
                    StopOnError = false,
                    ViewLinksInBlue = false,
                    ZoomType = ZoomType.Zoom,
                    ZoomPercentage = 100
                };

                var viewIds = new List<ElementId> { activeView.Id };
                var sheet = activeView as ViewSheet;
                if (!doc.Export(outputDir, viewIds, pdfOptions))
                    return (false, "Error al exportar PDF: la exportación no se completó", 0, 0, 0);
                // Sheets and other views are exported the same way; the branch only changes the
                // message, which shows the sheet number and name.
                if (sheet != null)
                {
                    return (true, $"PDF exportado exitosamente\n" +
                               $"Archivo: {fileName}.pdf\n" +
                               $"Ubicación: {outputDir}\n" +
                               $"Lámina: {sheet.SheetNumber} - {sheet.Name}\n" +
                               $"Calidad: 300 DPI, Color", 1, 0, 1);
                }

                return (true, $"PDF exportado exitosamente\n" +
                           $"Archivo: {fileName}.pdf\n" +
                           $"Ubicación: {outputDir}\n" +
                           $"Vista: {activeView.Name}\n" +
                           $"Calidad: 300 DPI, Color", 1, 0, 1);
            }
            catch (Exception ex)
            {
                // Any failure, including an invalid view or a write error, returns ok=false with
                // this driver hint added to the message.
                return (false, $"Error al exportar PDF: {ex.Message}\nAsegúrese de tener instalado 'Microsoft Print to PDF' o un driver PDF.", 0, 0, 0);
            }
        }

        /// <summary>
        /// Exports only the active view to a DWG file in an Exports\DWG folder next to the model,
        /// or under Documents when the model is unsaved, using the same naming as the PDF export.
        /// </summary>
        private (bool ok, string msg, int created, int modified, int deleted) ExportToDwgInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var activeView = doc.ActiveView;
                // Unlike the PDF export, this check does not test CanBePrinted, so any active view
                // is passed on to Revit's exporter.
                if (activeView == null)
                    return (false, "No hay vista activa para exportar", 0, 0, 0);

                string docPath = doc.PathName;
                string outputDir;
                if (!string.IsNullOrEmpty(docPath))
                {
                    outputDir = Path.Combine(Path.GetDirectoryName(docPath), "Exports", "DWG");
                }
                else
                {
                    outputDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                             "Revit_Exports", "DWG");
                }

                Directory.CreateDirectory(outputDir);
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string fileName = Path.GetFileNameWithoutExtension(doc.Title) + "_" + activeView.Name + "_" + timestamp;
                fileName = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));

                var dwgOptions = new DWGExportOptions
                {
                    FileVersion = ACADVersion.R2018,
                    ExportOfSolids = SolidGeometry.ACIS,
                    TargetUnit = ExportUnit.Meter,
                    SharedCoords = false,
                    MergedViews = false,
                    PropOverrides = PropOverrideMode.ByEntity,
                    HideReferencePlane = true,
                    HideScopeBox = true,
                    HideUnreferenceViewTags = true
                };

                var viewIds = new List<ElementId> { activeView.Id };
                // The name is passed without an extension. The check below looks for that name
                // with .dwg added in the output folder.
                doc.Export(outputDir, fileName, viewIds, dwgOptions);

                string expectedPath = Path.Combine(outputDir, fileName + ".dwg");
                bool fileExists = File.Exists(expectedPath);

                string extraInfo = "";
                // If the expected file is not found, the call still reports success, only without
                // the size line.
                if (fileExists)
                {
                    var fi = new FileInfo(expectedPath);
                    // The size is shown in kilobytes with one decimal. Example: 153600 bytes gives
                    // 150.0 KB.
                    extraInfo = $"\nTamaño: {fi.Length / 1024.0:F1} KB";
                }

                return (true, $"DWG exportado exitosamente\n" +
                           $"Archivo: {fileName}.dwg\n" +
                           $"Ubicación: {outputDir}\n" +
                           $"Vista: {activeView.Name}\n" +
                           $"Formato: AutoCAD 2018, Unidades: Metros" +
                           $"{extraInfo}", 1, 0, 1);
            }
            catch (Exception ex)
            {
                return (false, $"Error al exportar DWG: {ex.Message}", 0, 0, 0);
            }
        }
    }
}
