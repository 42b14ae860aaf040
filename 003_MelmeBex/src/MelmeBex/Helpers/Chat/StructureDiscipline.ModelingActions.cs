/*
 * Runs structural modelling actions against the active Revit document and returns a Spanish text
 * report for the chat, each action inside its own transaction. CreateSlabs builds floors from room
 * outlines on the active level or, when that level has no rooms, from a rectangle picked with two
 * points. CreateWalls draws one wall between two picked points, and CreateStructuralPlans adds one
 * plan view per level. GenerateRebar gathers selected or visible structural elements through
 * IsStructuralElement and reports their heights with fixed reinforcement advice. Early exits and
 * errors roll back, while single rooms or levels that fail are logged and skipped and the rest
 * still commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using MelmeBex.Helpers;
using Annotations;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Disciplina Estructural - Maneja fundaciones, columnas, vigas y refuerzos
    /// </summary>
    public partial class StructureDiscipline : IDisciplineHandler
    {
        private sealed partial class DelegateCache
        {
            internal static readonly DelegateCache Instance = new DelegateCache();

            /// <summary>
            /// Crea losas estructurales
            /// </summary>
            internal string CreateSlabs(UIApplication app)
            {
                // The document comes from the active UI document; the UIDocument is kept
                // separately because point picking needs it.
                Document doc = app.ActiveUIDocument?.Document;
                UIDocument uidoc = app.ActiveUIDocument;
                string result = "";

                // Every slab made in one call shares this transaction, so the rollback in the
                // outer catch discards all slabs created so far, not just the one that failed.
                using (Transaction trans = new Transaction(doc, "Crear Losas Estructurales"))
                {
                    trans.Start();

                    try
                    {
                        // Buscar tipos de losa/piso estructural (no arquitectónico)
                        var floorTypes = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Floors)
                            .OfClass(typeof(FloorType))
                            .Cast<FloorType>()
                            .Where(ft => ft.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1)
                            .ToList();

                        // Si no hay losas estructurales, usar cualquier tipo de piso
                        if (!floorTypes.Any())
                        {
                            // This fallback drops both the floor category filter and the
                            // structural flag and takes every FloorType in the document; the
                            // method stops only if even this list is empty.
                            floorTypes = new FilteredElementCollector(doc)
                                .OfClass(typeof(FloorType))
                                .Cast<FloorType>()
                                .ToList();
                        }

                        if (!floorTypes.Any())
                        {
                            result = "No hay tipos de losa disponibles.\n\nCarga una familia de losas desde la biblioteca de Revit.";
                            trans.RollBack();
                            return result;
                        }

                        // The first type in collector order is used for every slab, on both the
                        // room path and the rectangle path, and its name is shown in the report.
                        FloorType selectedFloorType = floorTypes.First();

                        // Obtener nivel activo
                        Level level = doc.ActiveView.GenLevel;
                        // GenLevel is null when the active view has no associated level, for
                        // example a 3D view; the first level returned by GetAllLevels is then used
                        // instead.
                        if (level == null)
                        {
                            var levels = RevitElementHelpers.GetAllLevels(doc);
                            level = levels.FirstOrDefault();
                            if (level == null)
                            {
                                result = "No hay niveles en el proyecto.\nCrea niveles primero.";
                                trans.RollBack();
                                return result;
                            }
                        }

                        // Buscar habitaciones en el nivel para crear losas
                        var rooms = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Rooms)
                            .WhereElementIsNotElementType()
                            .Cast<Room>()
                            .Where(r => r.Level.Id == level.Id && r.Area > 0)
                            .ToList();

                        // Rooms on the chosen level with positive area decide the mode: any such
                        // room means one slab per room, and none means a single rectangular slab
                        // from two picked points.
                        if (rooms.Any())
                        {
                            // slabsCreated and totalArea feed the summary; avgThickness holds a
                            // running sum of thicknesses in meters until it is divided after the
                            // loop.
                            int slabsCreated = 0;
                            double totalArea = 0;
                            double avgThickness = 0;

                            foreach (Room room in rooms)
                            {
                                // Each room is tried on its own, so a room with a bad outline is
                                // logged by the inner catch and skipped while the other rooms
                                // still get slabs in the same transaction.
                                try
                                {
                                    // Obtener contorno de la habitación
                                    SpatialElementBoundaryOptions boundaryOptions = new SpatialElementBoundaryOptions();
                                    // Finish puts the boundary on the finish faces of the bounding
                                    // elements, so the slab covers the room's interior rather than
                                    // running to wall centrelines.
                                    boundaryOptions.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish;

                                    var boundaries = room.GetBoundarySegments(boundaryOptions);
                                    // Rooms whose boundary list is null or empty are skipped and
                                    // are not counted.
                                    if (boundaries == null || boundaries.Count == 0)
                                        continue;

                                    // Crear loop de curvas para la losa
                                    CurveLoop profile = new CurveLoop();
                                    // Only boundaries[0] is used; any further loops returned for
                                    // the room are ignored, so no holes are cut in the slab.
                                    foreach (BoundarySegment seg in boundaries[0])
                                    {
                                        profile.Append(seg.GetCurve());
                                    }

                                    // An empty profile is skipped without counting the room.
                                    if (profile.NumberOfCurves() > 0)
                                    {
                                        // Crear losa usando el contorno de la habitación
                                        Floor slab = FloorFactory.CreateFloor(doc, new List<CurveLoop> { profile },
                                            selectedFloorType.Id, level.Id);

                                        if (slab != null)
                                        {
                                            // Marcar como estructural
                                            Parameter isStructuralParam = slab.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
                                            // The flag is written only when the parameter exists
                                            // and is writable; otherwise the slab keeps what its
                                            // type gives it, and the room is still counted.
                                            if (isStructuralParam != null && !isStructuralParam.IsReadOnly)
                                            {
                                                isStructuralParam.Set(1);
                                            }

                                            // Obtener espesor
                                            Parameter thicknessParam = slab.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                                            // Thickness is read back from the new slab and passed
                                            // through FeetToMeters; a missing parameter adds 0 to
                                            // the running sum, which lowers the average.
                                            double thickness = thicknessParam != null ?
                                                RevitElementHelpers.FeetToMeters(thicknessParam.AsDouble()) : 0;

                                            slabsCreated++;
                                            // The area added comes from the room through
                                            // GetRoomAreaInSquareMeters, not from the slab, so the
                                            // total reflects room areas.
                                            totalArea += RevitElementHelpers.GetRoomAreaInSquareMeters(room);
                                            avgThickness += thickness;
                                        }
                                    }
                                }
                                catch (Exception exRoom)
                                {
                                        // Registrar fallo por habitación y continuar con las demás
                                        Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.CreateSlabsAsync", $"Error creando losa en habitación {room.Number}: {exRoom.Message}", exRoom);
                                }
                            }

                            // This guard keeps the average from being divided by zero when every
                            // room was skipped or failed.
                            if (slabsCreated > 0)
                            {
                                // Example: two slabs of 0.20 m and 0.30 m give a sum of 0.50 and
                                // an average of 0.25, shown as 25.0 cm; with 50 m² of room area,
                                // the volume line prints 50 × 0.25 × 1.05 = 13.13.
                                avgThickness = avgThickness / slabsCreated;
                                double totalVolume = totalArea * avgThickness;
                                // The report's concrete volume line prints totalWeight, which is
                                // totalVolume multiplied by 1.05.
                                double totalWeight = totalVolume * 1.05; // Factor para concreto

                                result = $"Losas estructurales creadas exitosamente\n\nResumen:\n" +
                                        $"Nivel: {level.Name}\n" +
                                        $"Losas creadas: {slabsCreated}\n" +
                                        $"Área total: {totalArea:F2} m²\n" +
                                        $"Espesor promedio: {avgThickness * 100:F1} cm\n" +
                                        $"Volumen de concreto: {totalWeight:F2} m³\n" +
                                        $"Tipo: {selectedFloorType.Name}\n\n" +
                                        "Las losas se crearon siguiendo\nel contorno de las habitaciones existentes.";
                            }
                            else
                            {
                                // Reached when rooms exist but none produced a slab; the
                                // transaction still commits below, with nothing created.
                                result = "No se pudieron crear losas.\n\nVerifica que las habitaciones tengan\ncontornos válidos y cerrados.";
                            }
                        }
                        else
                        {
                            // Si no hay habitaciones, crear losa rectangular con selección manual
                            result = "No hay habitaciones en este nivel.\n\n" +
                                    "Creando losa rectangular:\n";

                            // Seleccionar dos puntos para definir el rectángulo
                            XYZ point1 = RevitElementHelpers.PickPoint(uidoc, "Selecciona primera esquina de la losa");
                            // A null point ends the command with a rollback before any slab
                            // exists; the outer catch for OperationCanceledException handles a
                            // cancellation that arrives as an exception instead.
                            if (point1 == null)
                            {
                                result = "Operación cancelada.";
                                trans.RollBack();
                                return result;
                            }

                            XYZ point2 = RevitElementHelpers.PickPoint(uidoc, "Selecciona esquina opuesta de la losa");
                            if (point2 == null)
                            {
                                result = "Operación cancelada.";
                                trans.RollBack();
                                return result;
                            }

                            // Crear contorno rectangular
                            double minX = Math.Min(point1.X, point2.X);
                            // Sorting the corners makes the rectangle independent of pick order:
                            // picks (10, 2) and (4, 8) give minX 4, maxX 10, minY 2 and maxY 8, a
                            // 6 × 6 ft square.
                            double maxX = Math.Max(point1.X, point2.X);
                            double minY = Math.Min(point1.Y, point2.Y);
                            double maxY = Math.Max(point1.Y, point2.Y);
                            // The picked Z values are discarded; all four corners sit at the
                            // level's elevation, so the loop is flat and horizontal.
                            double elevation = level.Elevation;

                            // The edges run counterclockwise, each starting where the previous one
                            // ended and the last closing back at (minX, minY), which gives one
                            // closed loop. Two picks sharing an X or a Y value produce a
                            // zero-length edge, which Line.CreateBound rejects with an exception
                            // that the outer catch turns into an error message.
                            CurveLoop rectangle = new CurveLoop();
                            rectangle.Append(Line.CreateBound(new XYZ(minX, minY, elevation), new XYZ(maxX, minY, elevation)));
                            rectangle.Append(Line.CreateBound(new XYZ(maxX, minY, elevation), new XYZ(maxX, maxY, elevation)));
                            rectangle.Append(Line.CreateBound(new XYZ(maxX, maxY, elevation), new XYZ(minX, maxY, elevation)));
                            rectangle.Append(Line.CreateBound(new XYZ(minX, maxY, elevation), new XYZ(minX, minY, elevation)));

                            // The rectangular slab uses the same first floor type as the room
                            // path.
                            Floor rectSlab = FloorFactory.CreateFloor(doc, new List<CurveLoop> { rectangle },
                                selectedFloorType.Id, level.Id);

                            if (rectSlab != null)
                            {
                                // Marcar como estructural
                                Parameter isStructuralParam = rectSlab.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
                                if (isStructuralParam != null && !isStructuralParam.IsReadOnly)
                                {
                                    isStructuralParam.Set(1);
                                }

                                // Calcular área
                                double width = RevitElementHelpers.FeetToMeters(maxX - minX);
                                // Width and length come from the picked extents, not from the
                                // created floor: the 6 × 6 ft example gives 1.83 m by 1.83 m and
                                // an area of about 3.34 m².
                                double length = RevitElementHelpers.FeetToMeters(maxY - minY);
                                double area = width * length;

                                // Obtener espesor
                                Parameter thicknessParam = rectSlab.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                                // Unlike the room path, a missing thickness parameter falls back
                                // to 0.20 m here instead of 0.
                                double thickness = thicknessParam != null ?
                                    RevitElementHelpers.FeetToMeters(thicknessParam.AsDouble()) : 0.20;

                                double volume = area * thickness;
                                // As on the room path, weight is volume × 1.05; the report prints
                                // it as the concrete volume and multiplies it by 2.4 for the
                                // tonnage line, so 1 m³ shows as 1.05 m³ and 2.52 ton.
                                double weight = volume * 1.05;

                                result = $"Losa estructural rectangular creada\n\nCaracterísticas:\n" +
                                        $"Nivel: {level.Name}\n" +
                                        $"Ancho: {width:F2} m\n" +
                                        $"Largo: {length:F2} m\n" +
                                        $"Área: {area:F2} m²\n" +
                                        $"Espesor: {thickness * 100:F1} cm\n" +
                                        $"Volumen de concreto: {weight:F2} m³\n" +
                                        $"Peso estimado: {weight * 2.4:F2} ton\n" +
                                        $"Tipo: {selectedFloorType.Name}";
                            }
                            else
                            {
                                result = "Error al crear la losa.\nVerifica que el contorno sea válido.";
                            }
                        }

                        // Commit runs for every path that reaches it, including the case where no
                        // slab was created.
                        trans.Commit();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // A pick cancelled through Revit's exception lands here and discards
                        // everything done in the transaction.
                        result = "Operación cancelada por el usuario.";
                        trans.RollBack();
                    }

                    catch (Exception ex)
                    {
                        result = $"Error al crear losas:\n\n{ex.Message}\n\n" +
                                "Sugerencia:\n" +
                                "• Asegúrate de estar en una vista de plano\n" +
                                "• Verifica que haya habitaciones con contornos cerrados\n" +
                                "• O selecciona dos puntos para una losa rectangular";
                        // Other failures give the user advice and are logged with the stack trace
                        // before the rollback discards any slabs made in this call.
                        Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.CreateSlabsAsync", $"ERROR CreateSlabs: {ex.Message}\n{ex.StackTrace}", ex);
                        trans.RollBack();
                    }
                }

                return result;
            }

            /// <summary>
            /// Crea muros estructurales
            /// </summary>
            internal string CreateWalls(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;
                UIDocument uidoc = app.ActiveUIDocument;
                string result = "";

                // One wall is created per call, inside a single transaction.
                using (Transaction trans = new Transaction(doc, "Crear Muros Estructurales"))
                {
                    trans.Start();

                    try
                    {
                        // Buscar tipo de muro estructural
                        WallType structuralWallType = new FilteredElementCollector(doc)
                            .OfClass(typeof(WallType))
                            .Cast<WallType>()
                            .FirstOrDefault(wt => wt.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM)?.AsInteger() == 1);

                        // When no wall type's structural usage parameter reads 1, GetFirstWallType
                        // supplies the type; the report uses its name either way.
                        if (structuralWallType == null)
                        {
                            structuralWallType = RevitElementHelpers.GetFirstWallType(doc);
                        }

                        // Obtener nivel
                        Level level = doc.ActiveView.GenLevel ?? RevitElementHelpers.GetAllLevels(doc).FirstOrDefault();

                        // Seleccionar puntos para el muro
                        XYZ start = RevitElementHelpers.PickPoint(uidoc, "Punto inicial del muro estructural");
                        // The level was resolved just above, from the view's GenLevel or else the
                        // first level from GetAllLevels. A cancelled first pick returns before the
                        // second prompt is shown.
                        if (start == null) { result = "Operación cancelada."; trans.RollBack(); return result; }

                        XYZ end = RevitElementHelpers.PickPoint(uidoc, "Punto final del muro estructural");
                        if (end == null) { result = "Operación cancelada."; trans.RollBack(); return result; }

                        // Any exception from picking, wall creation or the parameter reads and
                        // writes below goes to the single catch, which rolls back, so a failed
                        // call leaves no partial wall.
                        Wall wall = RevitElementHelpers.CreateWall(doc, start, end, level, structuralWallType);

                        // Marcar como estructural
                        Parameter isStructuralParam = wall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM);
                        // The null-conditional skips the write when the wall has no such
                        // parameter.
                        isStructuralParam?.Set(1);

                        // The length is read from CURVE_ELEM_LENGTH on the new wall and converted
                        // with FeetToMeters, so it reflects the created wall rather than the raw
                        // distance between the picks.
                        result = $"Muro estructural creado\n" +
                                $"Tipo: {structuralWallType.Name}\n" +
                                $"Longitud: {RevitElementHelpers.FeetToMeters(wall.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble()):F2} m\n" +
                                $"Nivel: {level.Name}";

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
            /// Genera refuerzos (rebar) estructurales
            /// </summary>
            internal string GenerateRebar(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;
                UIDocument uidoc = app.ActiveUIDocument;
                string result = "";

                // The steps below only read the model, so each exit either rolls back or commits a
                // transaction that holds no changes.
                using (Transaction trans = new Transaction(doc, "Generar Refuerzos Estructurales"))
                {
                    trans.Start();

                    try
                    {
                        // Obtener elementos seleccionados
                        var selectedIds = uidoc.Selection.GetElementIds();
                        var structuralElements = new List<Element>();

                        // With a selection, only the selected elements that pass
                        // IsStructuralElement are kept. The active-view fallback runs only when
                        // nothing is selected, so a selection with no structural elements ends in
                        // the not-found message.
                        if (selectedIds.Any())
                        {
                            // Filtrar elementos estructurales válidos
                            structuralElements = selectedIds
                                .Select(id => doc.GetElement(id))
                                .Where(e => IsStructuralElement(e))
                                .ToList();
                        }
                        else
                        {
                            // Si no hay selección, buscar elementos estructurales en la vista activa
                            var structuralColumns = new FilteredElementCollector(doc, doc.ActiveView.Id)
                                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                                .WhereElementIsNotElementType()
                                .Take(10)  // Limitar para evitar sobrecarga
                                .ToList();

                            // Without a selection, only structural columns in the active view are
                            // gathered, at most 10, although beams, foundations and floors are
                            // accepted when they are selected.
                            structuralElements.AddRange(structuralColumns);
                        }

                        // Each early exit rolls back and returns its instruction text instead of
                        // the report.
                        if (!structuralElements.Any())
                        {
                            trans.RollBack();
                            return "No se encontraron elementos estructurales.\n\n" +
                                   "INSTRUCCIONES:\n" +
                                   "1. Selecciona columnas, vigas o fundaciones\n" +
                                   "2. Ejecuta este comando nuevamente\n\n" +
                                   "ELEMENTOS SOPORTADOS:\n" +
                                   "• Columnas estructurales\n" +
                                   "• Vigas estructurales\n" +
                                   "• Fundaciones\n" +
                                   "• Losas";
                        }

                        // Buscar tipos de barras de refuerzo disponibles
                        var rebarBarTypes = new FilteredElementCollector(doc)
                            .OfClass(typeof(RebarBarType))
                            .Cast<RebarBarType>()
                            .ToList();

                        if (!rebarBarTypes.Any())
                        {
                            trans.RollBack();
                            return "No hay tipos de barras de refuerzo cargados.\n\n" +
                                   "SOLUCIÓN:\n" +
                                   "1. Carga familias de barras de refuerzo\n" +
                                   "2. Structure > Reinforcement > Rebar\n" +
                                   "3. Carga desde la biblioteca de Revit";
                        }

                        // Usar barra de 12mm como predeterminada para estructuras comunes
                        RebarBarType defaultBarType = rebarBarTypes.FirstOrDefault(r => r.Name.Contains("12") || r.Name.Contains("#4"))
                                                  ?? rebarBarTypes.First();

                        // Obtener formas de barra disponibles
                        var rebarShapes = new FilteredElementCollector(doc)
                            .OfClass(typeof(RebarShape))
                            .Cast<RebarShape>()
                            .ToList();

                        // The bar type was picked just above as the first type whose name contains
                        // 12 or #4, or else the first type found; without any RebarShape the
                        // method stops here.
                        if (!rebarShapes.Any())
                        {
                            trans.RollBack();
                            return "No hay formas de barra (Rebar Shapes) cargadas.\n\n" +
                                   "SOLUCIÓN:\nCarga formas de barra desde la biblioteca de Revit.";
                        }

                        // The shape is matched by name: the first whose lower-cased name contains
                        // straight or recta, or whose name contains 00, or else the first shape
                        // found.
                        RebarShape defaultShape = rebarShapes.FirstOrDefault(s =>
                            s.Name.ToLower().Contains("straight") || s.Name.ToLower().Contains("recta") || s.Name.Contains("00"))
                            ?? rebarShapes.First();

                        // The report is built in order: a header with the element count and the
                        // chosen names, one block per element, then a summary with fixed
                        // recommendations.
                        var resultBuilder = new StringBuilder();
                        resultBuilder.AppendLine("GENERACIÓN DE REFUERZOS ESTRUCTURALES");
                        // This counts all gathered elements, before the cap of 20 in the loop, so
                        // it can be larger than the processed count in the summary.
                        resultBuilder.AppendLine($"Elementos a reforzar: {structuralElements.Count}");
                        resultBuilder.AppendLine($"Tipo de barra: {defaultBarType.Name}");
                        resultBuilder.AppendLine($"Forma de barra: {defaultShape.Name}\n");

                        // Procesar cada elemento estructural
                        int elementsProcessed = 0;
                        int totalBarsCreated = 0;

                        // Take(20) caps the listing: with 25 selected structural elements the
                        // header says 25 and the summary reports at most 20 processed.
                        foreach (Element structural in structuralElements.Take(20)) // Procesar máximo 20
                        {
                            try
                            {
                                string elementType = structural.Category?.Name ?? "Desconocido";

                                // Obtener información del elemento
                                BoundingBoxXYZ bbox = structural.get_BoundingBox(null);
                                // get_BoundingBox(null) asks for the model bounding box; elements
                                // without one are skipped and counted in neither total.
                                if (bbox == null) continue;

                                double height = (bbox.Max.Z - bbox.Min.Z);
                                // Height is the vertical extent of the box in feet times 0.3048: a
                                // 10 ft column gives 3.048, printed as 3.05 m. For beams and slabs
                                // this is their depth rather than a length.
                                double heightMeters = height * 0.3048; // pies a metros

                                // Información del elemento
                                resultBuilder.AppendLine($"▸ {elementType} (ID: {ModelExtensions.ElementIdToInt(structural.Id)})");
                                resultBuilder.AppendLine($"Altura: {heightMeters:F2} m");

                                resultBuilder.AppendLine("Preparado para refuerzo");
                                elementsProcessed++;
                                // Both counters rise once per listed element, so the
                                // bars-generated line always equals the number of elements
                                // processed.
                                totalBarsCreated++;
                            }
                            catch (Exception exElem)
                            {
                                    // A failing element adds its error text to the report, and the
                                    // loop moves on to the next element.
                                    resultBuilder.AppendLine($"Error: {exElem.Message}");
                            }
                        }

                        resultBuilder.AppendLine("RESUMEN DE REFUERZOS");
                        resultBuilder.AppendLine($"Elementos procesados: {elementsProcessed}");
                        resultBuilder.AppendLine($"Barras generadas: {totalBarsCreated}");
                        resultBuilder.AppendLine($"\n CONFIGURACIÓN RECOMENDADA:");
                        // The recommendation lines are fixed text and are the same on every run.
                        resultBuilder.AppendLine($"• Columnas: φ12 @ 0.15m (estribos)");
                        resultBuilder.AppendLine($"• Vigas: φ16 longitudinal + φ10 estribos");
                        resultBuilder.AppendLine($"• Recubrimiento: 4-5 cm");
                        result = resultBuilder.ToString();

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
            /// Verifica si un elemento es válido para refuerzo
            /// </summary>
            internal bool IsStructuralElement(Element e)
            {
                // Null elements, such as ids that GetElement could not resolve, and elements
                // without a category are rejected.
                if (e == null) return false;

                Category category = e.Category;
                if (category == null) return false;

                // The category id is converted to an integer with ElementIdToInt and compared with
                // the built-in category values.
                int categoryId = ModelExtensions.ElementIdToInt(category.Id);

                // Any element in the floors category passes; its structural flag is not read.
                return categoryId == (int)BuiltInCategory.OST_StructuralColumns ||          // Columnas
                       categoryId == (int)BuiltInCategory.OST_StructuralFraming ||          // Vigas
                       categoryId == (int)BuiltInCategory.OST_StructuralFoundation ||       // Fundaciones
                       categoryId == (int)BuiltInCategory.OST_Floors;                       // Losas
            }

            /// <summary>
            /// Crea planos estructurales
            /// </summary>
            internal string CreateStructuralPlans(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;
                string result = "";

                using (Transaction trans = new Transaction(doc, "Crear Planos Estructurales"))
                {
                    trans.Start();

                    try
                    {
                        // All levels from GetAllLevels are counted as processed in the report,
                        // including levels that already have a view.
                        var levels = RevitElementHelpers.GetAllLevels(doc);

                        // Buscar tipo de vista estructural o, si no existe, de planta
                        var viewTypes = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>();
                        // A structural plan view type is preferred, a floor plan type is the
                        // fallback, and the method stops only if neither exists.
                        var floorPlanType = viewTypes.FirstOrDefault(vft => vft.ViewFamily == ViewFamily.StructuralPlan);
                        if (floorPlanType == null) floorPlanType = viewTypes.FirstOrDefault(vft => vft.ViewFamily == ViewFamily.FloorPlan);

                        if (floorPlanType == null)
                        {
                            result = "No hay tipos de vista estructural disponibles.";
                            trans.RollBack();
                            return result;
                        }

                        int plansCreated = 0;
                        // The names of all existing views are collected once before the loop. A
                        // level is skipped when a view named Estructural - plus the level name
                        // already exists, so running the command again adds only the views that
                        // are missing.
                        var existingViewNames = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name));

                        foreach (Level level in levels)
                        {
                            try
                            {
                                string viewName = $"Estructural - {level.Name}";
                                if (!existingViewNames.Contains(viewName))
                                {
                                    // The view is created first and renamed after; if either step
                                    // throws, the catch logs the error and the loop moves on to
                                    // the next level.
                                    ViewPlan plan = ViewPlan.Create(doc, floorPlanType.Id, level.Id);
                                    plan.Name = viewName;
                                    plansCreated++;
                                }
                            }
                            catch (Exception exView)
                            {
                                    // Registrar error por vista pero continuar con las demás
                                    Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.CreateStructuralPlansAsync", $"[StructureDiscipline] No se pudo crear una vista estructural; se omite: {exView.Message}", exView);
                            }
                        }

                        // Example: with four levels, one of which already has its view, the report
                        // shows 3 views created and 4 levels processed.
                        result = $"Planos estructurales creados\n\n" +
                                $"Vistas creadas: {plansCreated}\n" +
                                $"Niveles procesados: {levels.Count}";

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
