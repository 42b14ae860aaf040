/*
 * Routes chat command codes for architectural documentation to handlers that read or change the
 * active Revit document, and wraps each outcome in a CommandResult. The dispatcher first stores
 * the external event in a shared field. Every handler then passes a lambda, with that event and
 * the event handler, to RevitElementHelpers.ExecuteRevitActionAsync and awaits the string the
 * lambda returns. Creating handlers open a Transaction and commit it. Reporting handlers only
 * query collectors and build text with StringBuilder. Within each handler, a failure to tag one
 * element is swallowed so the others can still be processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    public partial class ArchitectureDiscipline : IDisciplineHandler
    {
        /// <summary>
        /// Maps a command code to its handler and awaits it. Several codes share one handler:
        /// DOC_TAG_ROOMS and TAG_ROOMS both reach TagRoomsAsync. An exception escaping any handler
        /// becomes CommandResult.Fail carrying that exception.
        /// </summary>
        public async Task<CommandResult> ExecuteDocumentCommandAsync(string commandCode, Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            // The private handlers read _cachedExternalEvent rather than taking the event as a
            // parameter, so this assignment must come before any of them runs. Each dispatch
            // overwrites it with the event of the current call.
            _cachedExternalEvent = externalEvent;
            try
            {
                switch (commandCode)
                {
                    case "DOC_SHEETS": return await CreateSheetsAsync(uiApp, eventHandler);
                    case "DOC_TAG_ROOMS": case "TAG_ROOMS": return await TagRoomsAsync(uiApp, eventHandler);
                    case "DOC_TAG_DOORS": case "TAG_DOORS": return await TagDoorsAsync(uiApp, eventHandler);
                    case "DOC_CREATE_VIEWS": case "CREATE_VIEWS_BY_LEVEL": return await CreateViewsAsync(uiApp, eventHandler);
                    case "DOC_ORGANIZE_VIEWS": return await OrganizeViewsAsync(uiApp, eventHandler);
                    case "DOC_EXPORT": return await ExportDocumentationAsync(uiApp, eventHandler);
                    case "TAG_WALLS": return await TagWallsAsync(uiApp, eventHandler);
                    case "TAG_WINDOWS": return await TagWindowsAsync(uiApp, eventHandler);
                    case "PLACE_VIEWS_ON_SHEETS": return await PlaceViewsOnSheetsAsync(uiApp, eventHandler);
                    case "DIM_WALLS": return await DimensionWallsAsync(uiApp, eventHandler);
                    case "DIM_ROOMS": return await DimensionRoomsAsync(uiApp, eventHandler);
                    case "DOC_CREATE_LEGENDS": case "CREATE_LEGENDS": return await CreateLegendsAsync(uiApp, eventHandler);
                    case "DOC_AREA_SCHEDULES": return await CreateAreaSchedulesAsync(uiApp, eventHandler);
                    // The label and boolean handed to DimensionFilteredWallsAsync are the only
                    // difference between the exterior and interior wall commands: true for
                    // DIM_EXTERIOR_WALLS, false for DIM_INTERIOR_WALLS.
                    case "DIM_EXTERIOR_WALLS": return CommandResult.Ok(await DimensionFilteredWallsAsync("exteriores", true, eventHandler));
                    case "DIM_INTERIOR_WALLS": return CommandResult.Ok(await DimensionFilteredWallsAsync("interiores", false, eventHandler));
                    case "DIM_WALLS_GRIDS": return await DimensionWallsAndGridsAsync(uiApp, eventHandler);
                    case "DIM_GRIDS": return await DimensionGridsAsync(uiApp, eventHandler);
                    case "TAG_CURTAIN_PANELS": return await TagCurtainPanelsAsync(uiApp, eventHandler);
                    case "RENAME_VIEWS": return await RenameViewsAsync(uiApp, eventHandler);
                    case "RENAME_SHEETS": return await RenameSheetsAsync(uiApp, eventHandler);
                    // The generic tagging handler receives the category to collect and a Spanish
                    // label to use for that group.
                    case "TAG_COLUMNS": return await TagElementsByCategoryAsync(uiApp, eventHandler, BuiltInCategory.OST_StructuralColumns, "Columnas");
                    case "TAG_BEAMS": return await TagElementsByCategoryAsync(uiApp, eventHandler, BuiltInCategory.OST_StructuralFraming, "Vigas");
                    case "TAG_FOUNDATIONS": return await TagElementsByCategoryAsync(uiApp, eventHandler, BuiltInCategory.OST_StructuralFoundation, "Fundaciones");
                    case "TAG_LIGHTING_FIXTURES": return await TagElementsByCategoryAsync(uiApp, eventHandler, BuiltInCategory.OST_LightingFixtures, "Luminarias");
                    case "TAG_ELECTRICAL_FIXTURES": return await TagElementsByCategoryAsync(uiApp, eventHandler, BuiltInCategory.OST_ElectricalFixtures, "Tomacorrientes");
                    // TAG_SWITCHES passes the OST_LightingDevices category, which holds
                    // switches, rather than OST_ElectricalFixtures.
                    case "TAG_SWITCHES": return await TagElementsByCategoryAsync(uiApp, eventHandler, BuiltInCategory.OST_LightingDevices, "Interruptores");
                    case "TAG_PANELS": return await TagElementsByCategoryAsync(uiApp, eventHandler, BuiltInCategory.OST_ElectricalEquipment, "Tableros");
                    case "TAG_PLUMBING_FIXTURES": return await TagElementsByCategoryAsync(uiApp, eventHandler, BuiltInCategory.OST_PlumbingFixtures, "Sanitarios");
                    case "TAG_HVAC": return await TagElementsByCategoryAsync(uiApp, eventHandler, BuiltInCategory.OST_MechanicalEquipment, "HVAC");
                    case "TAG_DIFFUSERS": return await TagElementsByCategoryAsync(uiApp, eventHandler, BuiltInCategory.OST_DuctTerminal, "Difusores");
                    case "TAG_ALL_IN_VIEW": return await TagAllInViewAsync(uiApp, eventHandler);
                    case "TAG_ROOMS_WITH_AREA": return await TagRoomsWithAreaAsync(uiApp, eventHandler);
                    case "TAG_STRUCTURAL_ELEMENTS": return await TagStructuralElementsAsync(uiApp, eventHandler);
                    case "TAG_MEP_ELEMENTS": return await TagMepElementsAsync(uiApp, eventHandler);
                    case "DIM_COLUMNS": return await ExecuteBundleAsDisciplineAsync("BUNDLE_STRUCT_DIM_COLUMNS", uiApp, _cachedExternalEvent, eventHandler);
                    case "DIMENSION_ALL_WALLS_AND_GRIDS": return await DimensionWallsAndGridsAsync(uiApp, eventHandler);
                    // Unknown codes fail without touching the document, and the code is echoed
                    // back in the message.
                    default: return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
                }
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Creates one sheet for each of the first five levels, all using the first title block
        /// symbol found, and reports the sheet number range.
        /// </summary>
        private async Task<CommandResult> CreateSheetsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                // The lambda's string becomes the message. Errors caught inside the lambda are
                // returned as text, so they still reach the caller through CommandResult.Ok.
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    int created = 0;
                    string resultado = "";
                    using (Transaction trans = new Transaction(doc, "Crear Hojas"))
                    {
                        trans.Start();
                        try
                        {
                            // Takes whichever title block FamilySymbol the collector yields first;
                            // no particular family is preferred.
                            ElementId titleBlockId = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilySymbol)).FirstOrDefault()?.Id;
                            // With no title block, the transaction is rolled back before anything
                            // is created, and the message explains why.
                            if (titleBlockId == null) { resultado = "No hay bloques de título disponibles."; trans.RollBack(); return resultado; }
                            List<Level> levels = RevitElementHelpers.GetAllLevels(doc);
                            // At most five levels are used, in the order GetAllLevels returns
                            // them. Any further levels get no sheet.
                            foreach (var level in levels.Take(5))
                            {
                                var sheet = ViewSheet.Create(doc, titleBlockId);
                                sheet.Name = "Planta - " + level.Name;
                                // Numbers come from the running count. Three levels give A-100,
                                // A-101 and A-102, named "Planta - " plus each level name.
                                sheet.SheetNumber = $"A-{100 + created}";
                                created++;
                            }
                            resultado = $"Se crearon {created} hojas exitosamente\n\n";
                            resultado += "Hojas creadas:\n";
                            // The reported range ends at 99 plus the count, so three sheets read
                            // "A-100 hasta A-102".
                            resultado += $"A-100 hasta A-{99 + created}";
                            trans.Commit();
                        }
                        catch (Exception ex) { resultado = $"Error: {ex.Message}"; trans.RollBack(); }
                    }
                    return resultado;
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Places a room tag at the location point of each room visible in the active view, using
        /// the document's NewRoomTag in that view.
        /// </summary>
        private async Task<CommandResult> TagRoomsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    View activeView = doc.ActiveView;

                    FamilySymbol roomTag = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_RoomTags)
                        .OfClass(typeof(FamilySymbol))
                        .Cast<FamilySymbol>()
                        .FirstOrDefault();

                    if (roomTag == null)
                        return "No se encontro tag de ambiente.";

                    // The collector is limited to elements visible in the active view. Rooms with
                    // zero area or zero perimeter are dropped before tagging, and the final total
                    // counts only the rooms kept here.
                    List<Room> rooms = new FilteredElementCollector(doc, activeView.Id)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .Cast<Room>()
                        .Where(r => r.Area > 0 && r.Perimeter > 0)
                        .ToList();

                    if (rooms.Count == 0) return "No hay ambientes en la vista actual.";

                    int tagged = 0;
                    using (Transaction trans = new Transaction(doc, "Tag Rooms"))
                    {
                        trans.Start();
                        foreach (var room in rooms)
                        {
                            // Obtener la ubicación del Room
                            LocationPoint location = room.Location as LocationPoint;
                            if (location == null) continue;

                            // A failure on one room is swallowed so the rest are still tagged.
                            // That room simply does not add to the tagged count.
                            try
                            {
                                // The tag is anchored at the room point's X and Y as a UV in the
                                // active view; the point's Z is not used.
                                var tag = doc.Create.NewRoomTag(new LinkElementId(room.Id), new UV(location.Point.X, location.Point.Y), activeView.Id);
                                if (tag != null) tagged++;
                            }
                            catch { }
                        }
                        trans.Commit();
                    }
                    // Reports successes against candidates. For example, 8 rooms kept with 6 tags
                    // created reads "6 de 8"; a room without a LocationPoint counts as a candidate
                    // but not as tagged.
                    return $"Ambientes etiquetados exitosamente.\n\nAmbientes etiquetados: {tagged} de {rooms.Count}";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Tags every door visible in the active view with the first door tag symbol found, placing
        /// each tag just above the door's location point.
        /// </summary>
        private async Task<CommandResult> TagDoorsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    View activeView = doc.ActiveView;

                    FamilySymbol doorTag = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_DoorTags)
                        .OfClass(typeof(FamilySymbol))
                        .Cast<FamilySymbol>()
                        .FirstOrDefault();

                    if (doorTag == null)
                        return "No se encontro tag de puerta.";

                    // Only door FamilyInstances visible in the active view are collected, so
                    // running this in another view tags a different set.
                    List<FamilyInstance> doors = new FilteredElementCollector(doc, activeView.Id)
                        .OfCategory(BuiltInCategory.OST_Doors)
                        .OfClass(typeof(FamilyInstance))
                        .Cast<FamilyInstance>()
                        .ToList();

                    if (doors.Count == 0) return "No hay puertas en la vista actual.";

                    int tagged = 0;
                    using (Transaction trans = new Transaction(doc, "Etiquetar Puertas"))
                    {
                        trans.Start();
                        // A FamilySymbol must be active before instances of it are used.
                        // Activating it changes the document, which is why this happens inside the
                        // started transaction.
                        if (!doorTag.IsActive) doorTag.Activate();

                        foreach (var door in doors)
                        {
                            XYZ location = (door.Location as LocationPoint)?.Point;
                            if (location == null) continue;

                            try
                            {
                                // The tag references the door element itself, has no leader, is
                                // horizontal, and sits 0.5 above the door point in Revit's
                                // internal length units (feet). A door at Z = 10 gets its tag at Z
                                // = 10.5.
                                IndependentTag tag = IndependentTag.Create(
                                    doc, doorTag.Id, activeView.Id,
                                    new Reference(door), false,
                                    TagOrientation.Horizontal,
                                    new XYZ(location.X, location.Y, location.Z + 0.5));
                                // Only tags actually returned are counted, and exceptions from
                                // individual doors are ignored in the catch below.
                                if (tag != null) tagged++;
                            }
                            catch { }
                        }
                        trans.Commit();
                    }
                    return $"Puertas etiquetadas exitosamente.\n\nPuertas etiquetadas: {tagged} de {doors.Count}";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Creates a floor plan view for each of the first five levels, using the first floor-plan
        /// ViewFamilyType in the document.
        /// </summary>
        private async Task<CommandResult> CreateViewsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    // Any ViewFamilyType whose family is FloorPlan is accepted, and the first one
                    // found wins.
                    ViewFamilyType planType = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>()
                        .FirstOrDefault(x => x.ViewFamily == ViewFamily.FloorPlan);
                    if (planType == null) return "No se encontro tipo de vista de planta.";

                    List<Level> levels = RevitElementHelpers.GetAllLevels(doc);
                    int created = 0;
                    using (Transaction trans = new Transaction(doc, "Crear Vistas"))
                    {
                        trans.Start();
                        // As with sheet creation, at most five levels are used, in GetAllLevels
                        // order.
                        foreach (var level in levels.Take(5))
                        {
                            ViewPlan view = ViewPlan.Create(doc, planType.Id, level.Id);
                            // A level named "Nivel 1" yields a view named "Nivel 1 - Plano". View
                            // names must be unique in a Revit document, so an existing view with
                            // that name makes this assignment throw before the transaction
                            // commits.
                            view.Name = $"{level.Name} - Plano";
                            created++;
                        }
                        trans.Commit();
                    }
                    return $"Se crearon {created} vistas exitosamente";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Builds a text report of printable, non-template views by type, the views not placed on
        /// any sheet, and name prefixes shared by many views.
        /// </summary>
        private async Task<CommandResult> OrganizeViewsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    StringBuilder summary = new StringBuilder();
                    int organized = 0;
                    // The work inside this transaction only reads. On an exception it is rolled
                    // back, and the error text is appended after whatever part of the summary was
                    // already built.
                    using (Transaction trans = new Transaction(doc, "Organizar Vistas"))
                    {
                        trans.Start();
                        try
                        {
                            // Templates and views that cannot be printed are excluded here. This
                            // filtered list is the base for every count and for the unplaced and
                            // duplicate checks below.
                            var allViews = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate && v.CanBePrinted).ToList();
                            var plantas = allViews.Where(v => v.ViewType == ViewType.FloorPlan).ToList();
                            var cielos = allViews.Where(v => v.ViewType == ViewType.CeilingPlan).ToList();
                            var secciones = allViews.Where(v => v.ViewType == ViewType.Section).ToList();
                            var elevaciones = allViews.Where(v => v.ViewType == ViewType.Elevation).ToList();
                            var detalles = allViews.Where(v => v.ViewType == ViewType.Detail).ToList();
                            var vistas3D = allViews.Where(v => v.ViewType == ViewType.ThreeD).ToList();
                            // Schedules come from a separate collector that excludes only
                            // templates, and their count is added to the total that follows.
                            var tablas = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().Where(s => !s.IsTemplate).ToList();

                            summary.AppendLine($"ORGANIZACION DE VISTAS DEL MODELO\n");
                            summary.AppendLine($"RESUMEN DE VISTAS:");
                            summary.AppendLine($"Plantas de piso: {plantas.Count}");
                            summary.AppendLine($"Plantas de cielo: {cielos.Count}");
                            summary.AppendLine($"Secciones: {secciones.Count}");
                            summary.AppendLine($"Elevaciones: {elevaciones.Count}");
                            summary.AppendLine($"Detalles: {detalles.Count}");
                            summary.AppendLine($"Vistas 3D: {vistas3D.Count}");
                            summary.AppendLine($"Tablas: {tablas.Count}");
                            // The total is the filtered view count plus the schedule count. For
                            // example, 40 views and 6 schedules report 46.
                            summary.AppendLine($"\n Total: {allViews.Count + tablas.Count} vistas\n");

                            var allSheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
                            // The set collects every view id placed on any sheet. Using a HashSet
                            // means a view placed on two sheets is stored once and each lookup
                            // below is constant time.
                            HashSet<ElementId> placedViewIds = new HashSet<ElementId>();
                            foreach (var sheet in allSheets)
                            {
                                foreach (var viewId in sheet.GetAllPlacedViews())
                                {
                                    placedViewIds.Add(viewId);
                                }
                            }

                            // A view counts as unplaced when its id appears on no sheet at all.
                            var unplacedViews = allViews.Where(v => !placedViewIds.Contains(v.Id)).ToList();
                            summary.AppendLine($"VISTAS SIN COLOCAR EN PLANOS:");
                            if (unplacedViews.Count > 0)
                            {
                                // At most 15 unplaced views are listed by name and type. With 20
                                // unplaced, 15 are shown followed by "... y 5 más", and the full
                                // total of 20 is reported.
                                foreach (var v in unplacedViews.Take(15))
                                {
                                    summary.AppendLine($"• {v.Name} ({v.ViewType})");
                                }
                                if (unplacedViews.Count > 15) summary.AppendLine($"... y {unplacedViews.Count - 15} más");
                                summary.AppendLine($"\n Total sin colocar: {unplacedViews.Count}");
                            }
                            else { summary.AppendLine($"Todas las vistas están colocadas"); }

                            // Views are grouped by the text before the first space in their name,
                            // and only groups of more than three are reported. "Nivel 1", "Nivel
                            // 2", "Nivel 3" and "Nivel 4" form group "Nivel" with 4 views; with
                            // only three such views the group would not appear. At most five
                            // groups are printed.
                            var duplicates = allViews.GroupBy(v => v.Name.Split(' ')[0]).Where(g => g.Count() > 3).ToList();
                            if (duplicates.Any())
                            {
                                summary.AppendLine($"\nPOSIBLES DUPLICADOS:");
                                foreach (var dup in duplicates.Take(5))
                                {
                                    summary.AppendLine($"• '{dup.Key}...': {dup.Count()} vistas");
                                }
                            }

                            summary.AppendLine($"\nACCIONES RECOMENDADAS:");
                            summary.AppendLine($"• Revisar vistas no colocadas en planos");
                            summary.AppendLine($"• Eliminar vistas duplicadas o de trabajo");
                            summary.AppendLine($"• Usar 'Purgar no usados' para limpiar");

                            // This stores the filtered view count. The returned text is the
                            // summary, not this number.
                            organized = allViews.Count;
                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            trans.RollBack();
                            summary.AppendLine($"\nError: {ex.Message}");
                        }
                    }
                    return summary.ToString();
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Lists the non-placeholder sheets, the project name, number and client, and the menu
        /// paths for export formats as guidance text. Nothing is exported or changed.
        /// </summary>
        private async Task<CommandResult> ExportDocumentationAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    StringBuilder report = new StringBuilder();
                    // Placeholder sheets are dropped. The rest are ordered by sheet number as
                    // strings, so "A-101" sorts before "A-20".
                    var allSheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => !s.IsPlaceholder).OrderBy(s => s.SheetNumber).ToList();

                    report.AppendLine($"EXPORTACION DE DOCUMENTACION\n");
                    report.AppendLine($"PLANOS DISPONIBLES PARA EXPORTAR:\n");
                    report.AppendLine($"{"Numero",-9} {"Nombre",-30}");
                    foreach (var s in allSheets.Take(20))
                    {
                        string numStr = s.SheetNumber.PadRight(7);
                        // Names longer than 30 characters become their first 27 plus "...", which
                        // is 30 in total. Shorter names are padded to 30 so the columns line up
                        // with the header.
                        string nameStr = s.Name.Length > 30 ? s.Name.Substring(0, 27) + "..." : s.Name.PadRight(30);
                        report.AppendLine($" {numStr,-9} {nameStr}");
                    }
                    report.AppendLine($"");
                    // Only the first 20 sheets are listed. With 23 sheets the report adds "... y 3
                    // planos más" and a total of 23.
                    if (allSheets.Count > 20) report.AppendLine($"\n ... y {allSheets.Count - 20} planos más");
                    report.AppendLine($"\n Total: {allSheets.Count} planos\n");

                    // The project's name, number and client are read from the document's
                    // ProjectInformation element.
                    var projInfo = doc.ProjectInformation;
                    report.AppendLine($"INFORMACIÓN DEL PROYECTO:");
                    report.AppendLine($"• Nombre: {projInfo.Name}");
                    report.AppendLine($"• Número: {projInfo.Number}");
                    report.AppendLine($"• Cliente: {projInfo.ClientName}");
                    report.AppendLine($"\nFORMATOS DE EXPORTACIÓN:");
                    report.AppendLine($"• PDF: Archivo > Exportar > PDF");
                    report.AppendLine($"• DWG: Archivo > Exportar > CAD Formats > DWG");
                    report.AppendLine($"• DXF: Archivo > Exportar > CAD Formats > DXF");
                    report.AppendLine($"• IFC: Archivo > Exportar > IFC");
                    report.AppendLine($"• NWC: Archivo > Exportar > NWC");
                    report.AppendLine($"\nPara exportar masivamente:");
                    report.AppendLine($"'Exportar PDF todos los planos'");
                    report.AppendLine($"'Exportar DWG planos A-###'");
                    return report.ToString();
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Reports the wall, door, window and room counts for the level that LevelScheduleHelper
        /// takes from the active view, then lists suggested follow-up commands for that level. It
        /// creates nothing.
        /// </summary>
        private async Task<CommandResult> CreateViewsByLevelAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    StringBuilder report = new StringBuilder();
                    View activeView = doc.ActiveView;
                    // The helper is built from the document, the active UI document and the active
                    // view. If GetLevel returns null, the method stops with a message and reports
                    // no counts.
                    LevelScheduleHelper helper = new LevelScheduleHelper(doc, app.ActiveUIDocument, activeView);
                    Level level = helper.GetLevel();
                    if (level == null) return "No se encontro nivel en la vista actual.";

                    List<Level> allLevels = RevitElementHelpers.GetAllLevels(doc);
                    report.AppendLine($"NIVEL SELECCIONADO: {level.Name}\n");
                    report.AppendLine($"ELEMENTOS EN ESTE NIVEL:");
                    // Walls, doors and windows are matched on their LevelId across the whole
                    // document, not just the active view, so elements on this level that are
                    // hidden from view are still counted.
                    var walls = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Walls).OfClass(typeof(Wall)).Cast<Wall>().Where(w => w.LevelId == level.Id).ToList();
                    var doors = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(d => d.LevelId == level.Id).ToList();
                    var windows = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Windows).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(w => w.LevelId == level.Id).ToList();
                    // Rooms are matched through their Level property, and a room whose Level is
                    // null is skipped so the id comparison never dereferences null.
                    var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).Cast<Room>().Where(r => r.Level != null && r.Level.Id == level.Id).ToList();
                    report.AppendLine($"• Muros: {walls.Count}");
                    report.AppendLine($"• Puertas: {doors.Count}");
                    report.AppendLine($"• Ventanas: {windows.Count}");
                    report.AppendLine($"• Ambientes: {rooms.Count}");
                    report.AppendLine($"\nOPCIONES DISPONIBLES:");
                    report.AppendLine($"\n CREAR TAGS:");
                    report.AppendLine($"• 'Tag puertas en {level.Name}'");
                    report.AppendLine($"• 'Tag ventanas en {level.Name}'");
                    report.AppendLine($"• 'Tag ambientes en {level.Name}'");
                    report.AppendLine($"• 'Tag muros en {level.Name}'");
                    report.AppendLine($"\n CREAR VISTAS:");
                    report.AppendLine($"• 'Crear plano {level.Name}'");
                    report.AppendLine($"• 'Crear cielo {level.Name}'");
                    report.AppendLine($"\n CREAR TABLAS:");
                    report.AppendLine($"• 'Tabla de puertas {level.Name}'");
                    report.AppendLine($"• 'Tabla de ventanas {level.Name}'");
                    report.AppendLine($"• 'Tabla de ambientes {level.Name}'");
                    return report.ToString();
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }
    }
}
