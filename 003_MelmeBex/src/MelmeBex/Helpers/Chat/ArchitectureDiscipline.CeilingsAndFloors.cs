/*
 * Creates ceilings or floors on one level of the active Revit document in response to chat
 * commands. Each command hands a lambda to RevitElementHelpers.ExecuteRevitActionAsync together
 * with the supplied ExternalEvent and handler, and all model changes happen inside a single named
 * Transaction. Both methods take the same path: use the first type found, resolve the level from
 * the active view or fall back to the first listed level, then either trace every room with area
 * on that level or, when there are none, ask for two corner picks and build a rectangle. Every
 * outcome becomes a Spanish message string. Only exceptions that escape the lambda produce
 * CommandResult.Fail.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelmeBex.Helpers.Chat
{
    public partial class ArchitectureDiscipline : IDisciplineHandler
    {
        /// <summary>
        /// Awaits the Revit-side work and wraps whatever message it returns in CommandResult.Ok.
        /// Handled problems such as a missing type, a missing level, a cancelled pick or a caught
        /// exception also come back as Ok with explanatory text, so a caller can tell success from
        /// failure only by reading the message.
        /// </summary>
        private async Task<CommandResult> CreateCeilingsAsync(
            Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            // Only failures that escape the lambda or its dispatch reach the outer catch. Errors
            // inside the transaction are turned into messages before they get here.
            try
            {
                string result = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    externalEvent,
                    eventHandler,
                    (app) =>
                    {
                        // The document and the UIDocument are both read from the app argument that
                        // the helper passes to the lambda, not from the uiApp parameter captured
                        // by the method.
                        Autodesk.Revit.DB.Document doc = app.ActiveUIDocument?.Document;
                        UIDocument uidoc = app.ActiveUIDocument;
                        // Holds the reply text. Each branch below assigns it before the lambda
                        // returns it.
                        string msg = "";

                        // Every ceiling is created inside this one transaction. A rollback in any
                        // early-exit branch or catch therefore discards all ceilings made so far,
                        // and a commit keeps all of them together.
                        using (Transaction trans = new Transaction(doc, "Crear Techos"))
                        {
                            trans.Start();
                            try
                            {
                                // Collects every ceiling type in the document. The first one in
                                // collector order is used, so no parameter or user choice decides
                                // the type.
                                List<CeilingType> ceilingTypes = new FilteredElementCollector(doc)
                                    .OfClass(typeof(CeilingType))
                                    .Cast<CeilingType>()
                                    .ToList();

                                // With no ceiling type nothing can be created, so the started
                                // transaction is rolled back and guidance is returned instead.
                                if (!ceilingTypes.Any())
                                {
                                    msg = "No hay tipos de techo disponibles.\n\nCarga una familia de techos desde la biblioteca de Revit.";
                                    trans.RollBack();
                                    return msg;
                                }

                                CeilingType ceilingType = ceilingTypes.First();

                                // GenLevel is null for views not tied to a level, such as 3D views
                                // or schedules. In that case the first level returned by
                                // GetAllLevels is used, and a project with no levels stops the
                                // command here.
                                Level level = doc.ActiveView.GenLevel;
                                if (level == null)
                                {
                                    List<Autodesk.Revit.DB.Level> levels = RevitElementHelpers.GetAllLevels(doc);
                                    level = levels.FirstOrDefault();
                                    if (level == null)
                                    {
                                        msg = "No hay niveles en el proyecto.\nCrea niveles primero.";
                                        trans.RollBack();
                                        return msg;
                                    }
                                }

                                // Keeps only rooms on the chosen level whose area is above zero,
                                // which excludes unplaced or unenclosed rooms. An empty list sends
                                // the command to the two-point rectangle branch below.
                                List<Autodesk.Revit.DB.Architecture.Room> rooms = new FilteredElementCollector(doc)
                                    .OfCategory(BuiltInCategory.OST_Rooms)
                                    .WhereElementIsNotElementType()
                                    .Cast<Autodesk.Revit.DB.Architecture.Room>()
                                    .Where(r => r.Level.Id == level.Id && r.Area > 0)
                                    .ToList();

                                if (rooms.Any())
                                {
                                    // Both tallies are increased only after the factory returns a
                                    // ceiling, so rooms that were skipped or threw are never
                                    // counted.
                                    int createdCount = 0;
                                    double totalArea = 0;

                                    foreach (Autodesk.Revit.DB.Architecture.Room room in rooms)
                                    {
                                        try
                                        {
                                            // Finish places the boundary at the inside faces of
                                            // the bounding elements, so each ceiling outline
                                            // follows the room's finished surface rather than wall
                                            // centerlines.
                                            SpatialElementBoundaryOptions options = new SpatialElementBoundaryOptions();
                                            options.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish;

                                            IList<IList<BoundarySegment>> boundaries = room.GetBoundarySegments(options);

                                            // A room that returns no boundary loops is skipped
                                            // without logging and without being counted.
                                            if (boundaries == null || boundaries.Count == 0)
                                                continue;

                                            // Only boundaries[0], the room's first loop, is
                                            // traced; any further loops the room returns are not
                                            // passed to the factory. CurveLoop.Append requires
                                            // each curve to start where the previous one ended, so
                                            // a gap throws, and the per-room catch logs it.
                                            CurveLoop contour = new CurveLoop();
                                            foreach (BoundarySegment segment in boundaries[0])
                                            {
                                                contour.Append(segment.GetCurve());
                                            }

                                            // An empty first loop yields no curves, so no ceiling
                                            // is attempted for that room.
                                            if (contour.NumberOfCurves() > 0)
                                            {
                                                List<CurveLoop> curveLoops = new List<CurveLoop> { contour };
                                                Ceiling ceiling = Annotations.CeilingFactory.CreateCeiling(doc, curveLoops, ceilingType.Id, level.Id);

                                                if (ceiling != null)
                                                {
                                                    createdCount++;
                                                    // The reported total adds the room's own area,
                                                    // converted by the helper, rather than an area
                                                    // measured from the ceiling that was created.
                                                    totalArea += RevitElementHelpers.GetRoomAreaInSquareMeters(room);
                                                }
                                            }
                                        }
                                        catch (Exception roomEx)
                                        {
                                            // A failure in one room is logged with its room number
                                            // and the loop continues. Ceilings already made for
                                            // other rooms stay in the open transaction and are
                                            // committed with the rest.
                                            Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateCeilingsAsync", "Error creando techo en habitación " + room.Number + ": " + roomEx.Message, roomEx);
                                        }
                                    }

                                    // If every room was skipped or failed, the transaction is
                                    // still committed below, empty, and the reply asks the user to
                                    // check the room outlines.
                                    if (createdCount > 0)
                                    {
                                        msg = "Techos creados exitosamente\n\n" +
                                              "Resumen:\n" +
                                              "Nivel: " + level.Name + "\n" +
                                              "Techos creados: " + createdCount + "\n" +
                                              string.Format("Área total: {0:F2} m²\n", totalArea) +
                                              "Tipo: " + ceilingType.Name + "\n\n" +
                                              "Los techos se crearon siguiendo\nel contorno de las habitaciones existentes.";
                                    }
                                    else
                                    {
                                        msg = "No se pudieron crear techos.\n\n" +
                                              "Verifica que las habitaciones tengan\n" +
                                              "contornos válidos y cerrados.";
                                    }
                                }
                                else
                                {
                                    msg = "No hay habitaciones en este nivel.\n\nCreando techo rectangular:\n";

                                    // The picks run while the transaction is already open. A null
                                    // result from either pick is treated as a cancel, so nothing
                                    // is created and the transaction is rolled back.
                                    XYZ point1 = RevitElementHelpers.PickPoint(uidoc, "Selecciona primera esquina del techo");
                                    if (point1 == null)
                                    {
                                        msg = "Operación cancelada.";
                                        trans.RollBack();
                                        return msg;
                                    }

                                    XYZ point2 = RevitElementHelpers.PickPoint(uidoc, "Selecciona esquina opuesta del techo");
                                    if (point2 == null)
                                    {
                                        msg = "Operación cancelada.";
                                        trans.RollBack();
                                        return msg;
                                    }

                                    // Sorting the coordinates makes the rectangle independent of
                                    // pick order. For example, picks (10, 2) and (4, 8) in feet
                                    // give minX 4, maxX 10, minY 2 and maxY 8, the same as picking
                                    // them in the opposite order. The Z values of the picks are
                                    // ignored.
                                    double minX = Math.Min(point1.X, point2.X);
                                    double maxX = Math.Max(point1.X, point2.X);
                                    double minY = Math.Min(point1.Y, point2.Y);
                                    double maxY = Math.Max(point1.Y, point2.Y);
                                    // Places the outline 2.5 m above the level elevation,
                                    // converted to Revit's internal feet. The success message
                                    // reports this same 2.50 m height.
                                    double elevation = level.Elevation + RevitElementHelpers.MetersToFeet(2.5);

                                    // The four lines run counterclockwise when seen from above,
                                    // and each starts where the previous one ended, with the last
                                    // closing back at (minX, minY). If both picks share an X or a
                                    // Y, one side has zero length, Line.CreateBound throws, and
                                    // the general catch reports the error and rolls back.
                                    CurveLoop contour = new CurveLoop();
                                    contour.Append(Line.CreateBound(new XYZ(minX, minY, elevation), new XYZ(maxX, minY, elevation)));
                                    contour.Append(Line.CreateBound(new XYZ(maxX, minY, elevation), new XYZ(maxX, maxY, elevation)));
                                    contour.Append(Line.CreateBound(new XYZ(maxX, maxY, elevation), new XYZ(minX, maxY, elevation)));
                                    contour.Append(Line.CreateBound(new XYZ(minX, maxY, elevation), new XYZ(minX, minY, elevation)));

                                    List<CurveLoop> curveLoops = new List<CurveLoop> { contour };
                                    Ceiling ceiling = Annotations.CeilingFactory.CreateCeiling(doc, curveLoops, ceilingType.Id, level.Id);

                                    if (ceiling != null)
                                    {
                                        // Width and length are each converted from feet before
                                        // being multiplied, so the area comes out in square
                                        // meters. With the example picks the rectangle is 6 ft by
                                        // 6 ft before conversion.
                                        double widthMeters = RevitElementHelpers.FeetToMeters(maxX - minX);
                                        double lengthMeters = RevitElementHelpers.FeetToMeters(maxY - minY);
                                        double areaMeters = widthMeters * lengthMeters;

                                        msg = "Techo rectangular creado exitosamente\n\n" +
                                              "Características:\n" +
                                              "Nivel: " + level.Name + "\n" +
                                              string.Format("Ancho: {0:F2} m\n", widthMeters) +
                                              string.Format("Largo: {0:F2} m\n", lengthMeters) +
                                              string.Format("Área: {0:F2} m²\n", areaMeters) +
                                              "Altura: 2.50 m sobre el nivel\n" +
                                              "Tipo: " + ceilingType.Name;
                                    }
                                    else
                                    {
                                        // The transaction is still committed after this message,
                                        // even though it holds no ceiling.
                                        msg = "Error al crear el techo.\nVerifica que el contorno sea valido.";
                                    }
                                }

                                // Reached both on success and when the factory returned nothing.
                                // Only the early returns and the catches roll back.
                                trans.Commit();
                            }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                            {
                                // A Revit cancel exception raised anywhere in the block is
                                // reported as a user cancel and rolled back, without being logged.
                                msg = "Operación cancelada por el usuario.";
                                trans.RollBack();
                            }
                            catch (Exception ex)
                            {
                                // Any other exception rolls back everything done so far, including
                                // ceilings already created for earlier rooms. The reply joins the
                                // exception text with general hints, and the stack trace goes only
                                // to the log.
                                msg = "Error al crear techos:\n\n" +
                                      ex.Message +
                                      "\n\nSugerencia:\n" +
                                      "• Asegúrate de estar en una vista de plano\n" +
                                      "• Verifica que haya habitaciones con contornos cerrados\n" +
                                      "• O selecciona dos puntos para un techo rectangular";
                                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateCeilingsAsync", "ERROR CreateCeilings: " + ex.Message + "\n" + ex.StackTrace, ex);
                                trans.RollBack();
                            }
                        }
                        // Whichever message the branch set becomes the string that
                        // ExecuteRevitActionAsync hands back as its result.
                        return msg;
                    }
                );

                // Wrapped as Ok regardless of what the message says.
                return CommandResult.Ok(result);
            }
            catch (Exception ex)
            {
                // Reached only by exceptions thrown outside the transaction's own try, for example
                // while the action is being dispatched or awaited.
                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateCeilingsAsync", "ERROR EXTERNO CreateCeilingsAsync: " + ex.Message, ex);
                return CommandResult.Fail("Error al crear techos: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Follows the same flow as the ceiling command but uses floor types and FloorFactory. The
        /// differences are that the rectangle is placed at the level's own elevation and the reply
        /// includes no height line. As with ceilings, handled failures come back as
        /// CommandResult.Ok carrying explanatory text.
        /// </summary>
        private async Task<CommandResult> CreateFloorsAsync(
            Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            try
            {
                string result = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    externalEvent,
                    eventHandler,
                    (app) =>
                    {
                        Autodesk.Revit.DB.Document doc = app.ActiveUIDocument?.Document;
                        UIDocument uidoc = app.ActiveUIDocument;
                        string msg = "";

                        // The transaction name is the entry that appears in Revit's undo list. A
                        // single undo removes every floor this command created.
                        using (Transaction trans = new Transaction(doc, "Crear Pisos"))
                        {
                            trans.Start();
                            try
                            {
                                // Collects every floor type in the document. The first one in
                                // collector order is used for all floors, in both the room branch
                                // and the rectangle branch.
                                List<FloorType> floorTypes = new FilteredElementCollector(doc)
                                    .OfClass(typeof(FloorType))
                                    .Cast<FloorType>()
                                    .ToList();

                                if (!floorTypes.Any())
                                {
                                    msg = "No hay tipos de piso disponibles.\n\nCarga una familia de pisos desde la biblioteca de Revit.";
                                    trans.RollBack();
                                    return msg;
                                }

                                FloorType floorType = floorTypes.First();

                                // The level comes from the active view. Views without a level,
                                // such as 3D views, fall back to the first level from
                                // GetAllLevels, and a project without levels ends the command.
                                Level level = doc.ActiveView.GenLevel;
                                if (level == null)
                                {
                                    List<Autodesk.Revit.DB.Level> levels = RevitElementHelpers.GetAllLevels(doc);
                                    level = levels.FirstOrDefault();
                                    if (level == null)
                                    {
                                        msg = "No hay niveles en el proyecto.\nCrea niveles primero.";
                                        trans.RollBack();
                                        return msg;
                                    }
                                }

                                // Only rooms on the chosen level with an area above zero are used.
                                // If none qualify, the user is asked for two corners instead.
                                List<Autodesk.Revit.DB.Architecture.Room> rooms = new FilteredElementCollector(doc)
                                    .OfCategory(BuiltInCategory.OST_Rooms)
                                    .WhereElementIsNotElementType()
                                    .Cast<Autodesk.Revit.DB.Architecture.Room>()
                                    .Where(r => r.Level.Id == level.Id && r.Area > 0)
                                    .ToList();

                                if (rooms.Any())
                                {
                                    int createdCount = 0;
                                    double totalArea = 0;

                                    foreach (Autodesk.Revit.DB.Architecture.Room room in rooms)
                                    {
                                        try
                                        {
                                            SpatialElementBoundaryOptions options = new SpatialElementBoundaryOptions();
                                            // Traces the room at the finished faces of its
                                            // bounding elements, the same choice the ceiling
                                            // command makes.
                                            options.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish;

                                            IList<IList<BoundarySegment>> boundaries = room.GetBoundarySegments(options);

                                            if (boundaries == null || boundaries.Count == 0)
                                                continue;

                                            CurveLoop contour = new CurveLoop();
                                            // Builds the outline from the first loop only. A
                                            // non-contiguous segment makes Append throw, and the
                                            // catch below logs that room and moves on.
                                            foreach (BoundarySegment segment in boundaries[0])
                                            {
                                                contour.Append(segment.GetCurve());
                                            }

                                            if (contour.NumberOfCurves() > 0)
                                            {
                                                List<CurveLoop> curveLoops = new List<CurveLoop> { contour };
                                                // Each room gets its own floor from its own outline;
                                                // rooms are never merged into one floor.
                                                Floor floor = Annotations.FloorFactory.CreateFloor(doc, curveLoops, floorType.Id, level.Id);

                                                if (floor != null)
                                                {
                                                    createdCount++;
                                                    // Adds the room's converted area, not an area
                                                    // measured from the new floor, so the reported total
                                                    // is the sum of the room areas.
                                                    totalArea += RevitElementHelpers.GetRoomAreaInSquareMeters(room);
                                                }
                                            }
                                        }
                                        catch (Exception roomEx)
                                        {
                                            // Logs the failure with the room number and continues.
                                            // Floors already created stay in the transaction and
                                            // are committed together.
                                            Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateFloorsAsync", "Error creando piso en habitación " + room.Number + ": " + roomEx.Message, roomEx);
                                        }
                                    }

                                    // When no floor was created the transaction is still
                                    // committed, empty, and the reply points at the room outlines.
                                    if (createdCount > 0)
                                    {
                                        msg = "Pisos creados exitosamente\n\n" +
                                              "Resumen:\n" +
                                              "Nivel: " + level.Name + "\n" +
                                              "Pisos creados: " + createdCount + "\n" +
                                              string.Format("Área total: {0:F2} m²\n", totalArea) +
                                              "Tipo: " + floorType.Name + "\n\n" +
                                              "Los pisos se crearon siguiendo\nel contorno de las habitaciones existentes.";
                                    }
                                    else
                                    {
                                        msg = "No se pudieron crear pisos.\n\n" +
                                              "Verifica que las habitaciones tengan\n" +
                                              "contornos válidos y cerrados.";
                                    }
                                }
                                else
                                {
                                    msg = "No hay habitaciones en este nivel.\n\nCreando piso rectangular:\n";

                                    // A null pick ends the command and rolls back the open
                                    // transaction before anything is created.
                                    XYZ point1 = RevitElementHelpers.PickPoint(uidoc, "Selecciona primera esquina del piso");
                                    if (point1 == null)
                                    {
                                        msg = "Operación cancelada.";
                                        trans.RollBack();
                                        return msg;
                                    }

                                    XYZ point2 = RevitElementHelpers.PickPoint(uidoc, "Selecciona esquina opuesta del piso");
                                    if (point2 == null)
                                    {
                                        msg = "Operación cancelada.";
                                        trans.RollBack();
                                        return msg;
                                    }

                                    // Min and max make pick order irrelevant, the same as in the
                                    // ceiling command. For example, picks (3, 9) and (1, 4) give a
                                    // rectangle from x 1 to 3 and y 4 to 9.
                                    double minX = Math.Min(point1.X, point2.X);
                                    double maxX = Math.Max(point1.X, point2.X);
                                    double minY = Math.Min(point1.Y, point2.Y);
                                    double maxY = Math.Max(point1.Y, point2.Y);
                                    // The floor outline sits exactly at the level elevation, with
                                    // no offset, unlike the 2.5 m raise used for the ceiling
                                    // rectangle.
                                    double elevation = level.Elevation;

                                    // Forms a closed counterclockwise loop that starts and ends at
                                    // (minX, minY). Picks that share an X or a Y give a
                                    // zero-length side, Line.CreateBound throws, and the general
                                    // catch handles it.
                                    CurveLoop contour = new CurveLoop();
                                    contour.Append(Line.CreateBound(new XYZ(minX, minY, elevation), new XYZ(maxX, minY, elevation)));
                                    contour.Append(Line.CreateBound(new XYZ(maxX, minY, elevation), new XYZ(maxX, maxY, elevation)));
                                    contour.Append(Line.CreateBound(new XYZ(maxX, maxY, elevation), new XYZ(minX, maxY, elevation)));
                                    contour.Append(Line.CreateBound(new XYZ(minX, maxY, elevation), new XYZ(minX, minY, elevation)));

                                    List<CurveLoop> curveLoops = new List<CurveLoop> { contour };
                                    Floor floor = Annotations.FloorFactory.CreateFloor(doc, curveLoops, floorType.Id, level.Id);

                                    if (floor != null)
                                    {
                                        // Each side is converted from feet to meters before the
                                        // multiplication, so the reported area is in square
                                        // meters.
                                        double widthMeters = RevitElementHelpers.FeetToMeters(maxX - minX);
                                        double lengthMeters = RevitElementHelpers.FeetToMeters(maxY - minY);
                                        double areaMeters = widthMeters * lengthMeters;

                                        msg = "Piso rectangular creado exitosamente\n\n" +
                                              "Características:\n" +
                                              "Nivel: " + level.Name + "\n" +
                                              string.Format("Ancho: {0:F2} m\n", widthMeters) +
                                              string.Format("Largo: {0:F2} m\n", lengthMeters) +
                                              string.Format("Área: {0:F2} m²\n", areaMeters) +
                                              "Tipo: " + floorType.Name;
                                    }
                                    else
                                    {
                                        // The transaction is still committed after this message.
                                        msg = "Error al crear el piso.\nVerifica que el contorno sea válido.";
                                    }
                                }

                                // Commits every floor created by whichever branch ran.
                                trans.Commit();
                            }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                            {
                                // A Revit cancel exception is reported as a user cancel and rolled
                                // back, without being logged.
                                msg = "Operacion cancelada por el usuario.";
                                trans.RollBack();
                            }
                            catch (Exception ex)
                            {
                                // Any other exception undoes every floor created in this run,
                                // including floors from earlier rooms. The stack trace is written
                                // only to the log.
                                msg = "Error al crear pisos:\n\n" +
                                      ex.Message +
                                      "\n\n" +
                                      "Sugerencia:\n" +
                                      " Asegurate de estar en una vista de plano\n" +
                                      " Verifica que haya habitaciones con contornos cerrados\n" +
                                      " O selecciona dos puntos para un piso rectangular";
                                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateFloorsAsync", "ERROR CreateFloors: " + ex.Message + "\n" + ex.StackTrace, ex);
                                trans.RollBack();
                            }
                        }
                        // Returns the branch's message as the string result of
                        // ExecuteRevitActionAsync.
                        return msg;
                    }
                );

                return CommandResult.Ok(result);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateFloorsAsync", "ERROR EXTERNO CreateFloorsAsync: " + ex.Message, ex);
                // Reached only when an exception escapes the lambda or its dispatch. This is the
                // only path that returns Fail.
                return CommandResult.Fail("Error al crear pisos: " + ex.Message, ex);
            }
        }
    }
}
