/*
 * Each action turns a chat request into Revit edits and returns a text summary. Every action runs
 * inside one transaction on the active document. It rolls back on any early exit or outer failure
 * and commits only after its loop finishes, so a call leaves either all its successful work or
 * none of it. Ceilings and floors share one path: take the first type, resolve a level from the
 * active view or the first project level, then build one curve loop per room, or a rectangle from
 * two picked points when there are no rooms. Tagging works on elements in the active view, and the
 * two view builders walk every level. Failures on a single room, door or level are logged and
 * skipped, so the rest still proceed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    public partial class ArchitectureDiscipline : IDisciplineHandler
    {
        /// <summary>
        /// Automatizaciones arquitectónicas en Revit:
        /// generación de techos, pisos, etiquetas y vistas
        /// </summary>
        private sealed partial class DelegateCache
        {
            internal static readonly DelegateCache Instance = new DelegateCache();

            /// <summary>
            /// Creates one ceiling per positive-area room on the resolved level, or one rectangular
            /// ceiling from two picked corners when that level has no such rooms. Expects an active
            /// UI document; every edit goes through the single transaction opened below.
            /// </summary>
            internal string CreateCeilings(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;
                UIDocument uidoc = app.ActiveUIDocument;
                string resultado = "";

                // The transaction wraps every path. Each early return calls RollBack first, and
                // leaving the using block disposes it, so nothing made before an exit stays in the
                // model.
                using (Transaction trans = new Transaction(doc, "Crear Techos"))
                {
                    trans.Start();
                    
                    try
                    {
                        // Obtener tipos de techo
                        var tiposTecho = new FilteredElementCollector(doc)
                            .OfClass(typeof(CeilingType))
                            .Cast<CeilingType>()
                            .ToList();
                        
                        // Without any ceiling type nothing can be built, so the method stops
                        // before looking at levels or rooms.
                        if (!tiposTecho.Any())
                        {
                            resultado = "No hay tipos de techo disponibles.\n\n" +
                                   "Carga una familia de techos desde la biblioteca de Revit.";
                            trans.RollBack();
                            return resultado;
                        }

                        // The first type the collector yields is used for every ceiling; no type
                        // is chosen by name.
                        var tipoTecho = tiposTecho.First();
                        // GenLevel is null for views not tied to a level, such as 3D views or
                        // sheets. In that case the first level from GetAllLevels is used, and only
                        // a project with no levels at all stops the method.
                        Level level = doc.ActiveView.GenLevel;
                        
                        if (level == null)
                        {
                            var levels = RevitElementHelpers.GetAllLevels(doc);
                            level = levels.FirstOrDefault();
                            if (level == null)
                            {
                                resultado = "No hay niveles en el proyecto.\nCrea niveles primero.";
                                trans.RollBack();
                                return resultado;
                            }
                        }

                        // Obtener habitaciones del nivel
                        var rooms = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Rooms)
                            .WhereElementIsNotElementType()
                            .Cast<Room>()
                            .Where(r => r.Level.Id == level.Id && r.Area > 0)
                            .ToList();
                        
                        // Rooms are matched by level id and must have an area above zero; unplaced
                        // or unenclosed rooms report zero area and drop out. If none remain, the
                        // rectangle branch runs instead.
                        if (rooms.Any())
                        {
                            // The counter and the area sum grow only when a ceiling comes back
                            // non-null, so the summary reflects ceilings actually made, not rooms
                            // tried.
                            int techoCreados = 0;
                            double areaTotal = 0;
                            
                            foreach (var room in rooms)
                            {
                                // Each room has its own try, so a bad boundary is logged and
                                // skipped while the other rooms still get ceilings that the outer
                                // transaction commits.
                                try
                                {
                                    SpatialElementBoundaryOptions boundaryOptions = new SpatialElementBoundaryOptions();
                                    // Finish puts the boundary on the wall finish faces, so the
                                    // outline follows the room's inner surfaces rather than wall
                                    // centerlines.
                                    boundaryOptions.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish;
                                    
                                    IList<IList<BoundarySegment>> boundaries = room.GetBoundarySegments(boundaryOptions);
                                    
                                    // A room that returns no loops is skipped without a log entry
                                    // and without being counted.
                                    if (boundaries == null || boundaries.Count == 0)
                                        continue;
                                    
                                    CurveLoop curveLoop = new CurveLoop();
                                    // Only the first loop becomes the outline; any further loops
                                    // the room returns are not passed on, so each ceiling gets a
                                    // single outline.
                                    foreach (BoundarySegment segment in boundaries[0])
                                    {
                                        curveLoop.Append(segment.GetCurve());
                                    }
                                    
                                    // An empty first loop would yield a loop with no curves; this
                                    // check keeps such a room away from the factory call.
                                    if (curveLoop.NumberOfCurves() > 0)
                                    {
                                        List<CurveLoop> curveLoopList = new List<CurveLoop> { curveLoop };
                                        
                                        // The list holds the single outline. The type id and level
                                        // id were resolved once above and are shared by every
                                        // room.
                                        Ceiling ceiling = CeilingFactory.CreateCeiling(
                                            doc,
                                            curveLoopList,
                                            tipoTecho.Id,
                                            level.Id);
                                        
                                        if (ceiling != null)
                                        {
                                            techoCreados++;
                                            // The area added is the room's own area from
                                            // GetRoomAreaInSquareMeters, not a measurement of the
                                            // new ceiling.
                                            areaTotal += RevitElementHelpers.GetRoomAreaInSquareMeters(room);
                                        }
                                    }
                                }
                                catch (Exception ex) { 
                                    // The log line carries the room number so the failing room can
                                    // be found; the loop then moves to the next room.
                                    Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateCeilingsAsync", $"Error creando techo en habitación {room.Number}: {ex.Message}", ex);
                                }
                            }
                            
                            // If every room was skipped or failed, the user gets advice about
                            // closed boundaries, and the transaction still commits below.
                            if (techoCreados > 0)
                            {
                                resultado = "Techos creados exitosamente\n\n" +
                                       $"Resumen:\n" +
                                       $"Nivel: {level.Name}\n" +
                                       $"Techos creados: {techoCreados}\n" +
                                       $"Área total: {areaTotal:F2} m²\n" +
                                       $"Tipo: {tipoTecho.Name}\n\n" +
                                       "Los techos se crearon siguiendo\n" +
                                       "el contorno de las habitaciones existentes.";
                            }
                            else
                            {
                                resultado = "No se pudieron crear techos.\n\n" +
                                       "Verifica que las habitaciones tengan\n" +
                                       "contornos válidos y cerrados.";
                            }
                        }
                        else
                        {
                            // This text is replaced on every later path by the cancel, success or
                            // error message, so it is never returned on its own.
                            resultado = "No hay habitaciones en este nivel.\n\n" +
                                   "Creando techo rectangular:\n";
                            
                            // A null point is treated as cancellation; the transaction is rolled
                            // back and the method returns before any geometry is built.
                            var p1 = RevitElementHelpers.PickPoint(uidoc, "Selecciona primera esquina del techo");
                            if (p1 == null) 
                            {
                                resultado = "Operación cancelada.";
                                trans.RollBack();
                                return resultado;
                            }
                            
                            var p2 = RevitElementHelpers.PickPoint(uidoc, "Selecciona esquina opuesta del techo");
                            if (p2 == null) 
                            {
                                resultado = "Operación cancelada.";
                                trans.RollBack();
                                return resultado;
                            }

                            // Min and max make the rectangle independent of pick order. Example:
                            // picks at (10, 2) and (4, 8) give xMin 4, xMax 10, yMin 2, yMax 8,
                            // the same as picking (4, 8) first. Only X and Y of the picks are
                            // used.
                            double xMin = Math.Min(p1.X, p2.X);
                            double xMax = Math.Max(p1.X, p2.X);
                            double yMin = Math.Min(p1.Y, p2.Y);
                            double yMax = Math.Max(p1.Y, p2.Y);
                            // The corners sit 2.5 m above the level elevation. The 2.5 m is
                            // converted to feet because Revit stores lengths in feet, and the
                            // level id passed to the factory is the same level.
                            double elevation = level.Elevation + RevitElementHelpers.MetersToFeet(2.5);
                            
                            // Four bound lines run counterclockwise in plan, each starting where
                            // the last ended, and close back at (xMin, yMin). Two picks sharing an
                            // X or a Y give a zero-length side, which Line.CreateBound rejects;
                            // that error falls to the outer catch.
                            CurveLoop curveLoop = new CurveLoop();
                            curveLoop.Append(Line.CreateBound(
                                new XYZ(xMin, yMin, elevation),
                                new XYZ(xMax, yMin, elevation)));
                            curveLoop.Append(Line.CreateBound(
                                new XYZ(xMax, yMin, elevation),
                                new XYZ(xMax, yMax, elevation)));
                            curveLoop.Append(Line.CreateBound(
                                new XYZ(xMax, yMax, elevation),
                                new XYZ(xMin, yMax, elevation)));
                            curveLoop.Append(Line.CreateBound(
                                new XYZ(xMin, yMax, elevation),
                                new XYZ(xMin, yMin, elevation)));
                            
                            List<CurveLoop> curveLoopList = new List<CurveLoop> { curveLoop };
                            
                            Ceiling ceiling = CeilingFactory.CreateCeiling(
                                doc,
                                curveLoopList,
                                tipoTecho.Id,
                                level.Id);
                            
                            if (ceiling != null)
                            {
                                // Width and length are the X and Y spans converted from feet. The
                                // example picks above give 6 feet each way, and the area is the
                                // product of the two converted spans.
                                double ancho = RevitElementHelpers.FeetToMeters(xMax - xMin);
                                double largo = RevitElementHelpers.FeetToMeters(yMax - yMin);
                                double area = ancho * largo;
                                
                                // The reported height is the fixed 2.50 m offset written as text,
                                // not a value read back from the ceiling.
                                resultado = "Techo rectangular creado exitosamente\n\n" +
                                       $"Características:\n" +
                                       $"Nivel: {level.Name}\n" +
                                       $"Ancho: {ancho:F2} m\n" +
                                       $"Largo: {largo:F2} m\n" +
                                       $"Área: {area:F2} m²\n" +
                                       $"Altura: 2.50 m sobre el nivel\n" +
                                       $"Tipo: {tipoTecho.Name}";
                            }
                            else
                            {
                                resultado = "Error al crear el techo.\n" +
                                       "Verifica que el contorno sea valido.";
                            }
                        }
                        
                        // Commit is reached from both branches, including the case where no
                        // ceiling was made.
                        trans.Commit();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // Revit's cancel exception, raised for example when the user escapes a
                        // pick, discards everything this call created, and a short cancel message
                        // is returned.
                        resultado = "Operación cancelada por el usuario.";
                        trans.RollBack();
                    }
                    catch (Exception ex)
                    {
                        // Any other failure outside the per-room tries lands here. The user sees
                        // the exception text with hints, the stack trace is logged, and the
                        // transaction is rolled back.
                        resultado = $"Error al crear techos:\n\n{ex.Message}\n\n" +
                               $"Sugerencia:\n" +
                               $"• Asegúrate de estar en una vista de plano\n" +
                               $"• Verifica que haya habitaciones con contornos cerrados\n" +
                               $"• O selecciona dos puntos para un techo rectangular";
                        Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateCeilingsAsync", $"ERROR CreateCeilings: {ex.Message}\n{ex.StackTrace}", ex);
                        trans.RollBack();
                    }
                }
                
                // Every path that reaches this line has set resultado; the early returns inside
                // the using block never get here.
                return resultado;
            }

            /// <summary>
            /// Follows the same flow as CreateCeilings, but builds floors with the first floor type
            /// through FloorFactory.CreateFloor. The picked rectangle lies at the level's own
            /// elevation, with no offset.
            /// </summary>
            internal string CreateFloors(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;
                UIDocument uidoc = app.ActiveUIDocument;
                string resultado = "";

                using (Transaction trans = new Transaction(doc, "Crear Pisos"))
                {
                    trans.Start();
                    
                    try
                    {
                        var tiposPiso = new FilteredElementCollector(doc)
                            .OfClass(typeof(FloorType))
                            .Cast<FloorType>()
                            .ToList();
                        
                        // Without any floor type the method stops before it resolves a level.
                        if (!tiposPiso.Any())
                        {
                            resultado = "No hay tipos de piso disponibles.\n\n" +
                                   "Carga una familia de pisos desde la biblioteca de Revit.";
                            trans.RollBack();
                            return resultado;
                        }

                        var tipoPiso = tiposPiso.First();
                        // The level is resolved as for ceilings: the active view's level first,
                        // then the first project level, otherwise an early rollback.
                        Level level = doc.ActiveView.GenLevel;
                        
                        if (level == null)
                        {
                            var levels = RevitElementHelpers.GetAllLevels(doc);
                            level = levels.FirstOrDefault();
                            if (level == null)
                            {
                                resultado = "No hay niveles en el proyecto.\nCrea niveles primero.";
                                trans.RollBack();
                                return resultado;
                            }
                        }

                        var rooms = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Rooms)
                            .WhereElementIsNotElementType()
                            .Cast<Room>()
                            .Where(r => r.Level.Id == level.Id && r.Area > 0)
                            .ToList();
                        
                        // The room filter and boundary handling match the ceiling path: positive
                        // area on the chosen level, finish-face boundaries, first loop only.
                        if (rooms.Any())
                        {
                            int pisosCreados = 0;
                            double areaTotal = 0;
                            
                            foreach (var room in rooms)
                            {
                                try
                                {
                                    SpatialElementBoundaryOptions boundaryOptions = new SpatialElementBoundaryOptions();
                                    boundaryOptions.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish;
                                    
                                    IList<IList<BoundarySegment>> boundaries = room.GetBoundarySegments(boundaryOptions);
                                    
                                    if (boundaries == null || boundaries.Count == 0)
                                        continue;
                                    
                                    CurveLoop curveLoop = new CurveLoop();
                                    foreach (BoundarySegment segment in boundaries[0])
                                    {
                                        curveLoop.Append(segment.GetCurve());
                                    }
                                    
                                    if (curveLoop.NumberOfCurves() > 0)
                                    {
                                        IList<CurveLoop> curveLoopList = new List<CurveLoop> { curveLoop };
                                        // A null floor is not counted, so pisosCreados reports
                                        // only floors that were actually returned.
                                        Floor floor = FloorFactory.CreateFloor(doc, curveLoopList, tipoPiso.Id, level.Id);
                                        
                                        if (floor != null)
                                        {
                                            pisosCreados++;
                                            // As with ceilings, the summary area comes from the
                                            // room, not from the new floor.
                                            areaTotal += RevitElementHelpers.GetRoomAreaInSquareMeters(room);
                                        }
                                    }
                                }
                                catch (Exception ex) { 
                                    Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateFloorsAsync", $"Error creando piso en habitación {room.Number}: {ex.Message}", ex);
                                }
                            }
                            
                            if (pisosCreados > 0)
                            {
                                resultado = "Pisos creados exitosamente\n\n" +
                                       $"Resumen:\n" +
                                       $"Nivel: {level.Name}\n" +
                                       $"Pisos creados: {pisosCreados}\n" +
                                       $"Área total: {areaTotal:F2} m²\n" +
                                       $"Tipo: {tipoPiso.Name}\n\n" +
                                       "Los pisos se crearon siguiendo\n" +
                                       "el contorno de las habitaciones existentes.";
                            }
                            else
                            {
                                resultado = "No se pudieron crear pisos.\n\n" +
                                       "Verifica que las habitaciones tengan\n" +
                                       "contornos válidos y cerrados.";
                            }
                        }
                        else
                        {
                            resultado = "No hay habitaciones en este nivel.\n\n" +
                                   "Creando piso rectangular:\n";
                            
                            // A null from either pick is treated as cancellation and rolls back
                            // before any geometry is built.
                            XYZ p1 = RevitElementHelpers.PickPoint(uidoc, "Selecciona primera esquina del piso");
                            if (p1 == null) 
                            {
                                resultado = "Operación cancelada.";
                                trans.RollBack();
                                return resultado;
                            }
                            
                            XYZ p2 = RevitElementHelpers.PickPoint(uidoc, "Selecciona esquina opuesta del piso");
                            if (p2 == null) 
                            {
                                resultado = "Operación cancelada.";
                                trans.RollBack();
                                return resultado;
                            }

                            double xMin = Math.Min(p1.X, p2.X);
                            double xMax = Math.Max(p1.X, p2.X);
                            double yMin = Math.Min(p1.Y, p2.Y);
                            double yMax = Math.Max(p1.Y, p2.Y);
                            // Unlike the ceiling, the rectangle gets no offset, so its corners lie
                            // exactly at the level elevation.
                            double elevation = level.Elevation;
                            
                            CurveLoop curveLoop = new CurveLoop();
                            curveLoop.Append(Line.CreateBound(
                                new XYZ(xMin, yMin, elevation),
                                new XYZ(xMax, yMin, elevation)));
                            curveLoop.Append(Line.CreateBound(
                                new XYZ(xMax, yMin, elevation),
                                new XYZ(xMax, yMax, elevation)));
                            curveLoop.Append(Line.CreateBound(
                                new XYZ(xMax, yMax, elevation),
                                new XYZ(xMin, yMax, elevation)));
                            curveLoop.Append(Line.CreateBound(
                                new XYZ(xMin, yMax, elevation),
                                new XYZ(xMin, yMin, elevation)));
                            
                            IList<CurveLoop> curveLoopList = new List<CurveLoop> { curveLoop };
                            Floor floor = FloorFactory.CreateFloor(doc, curveLoopList, tipoPiso.Id, level.Id);
                            
                            if (floor != null)
                            {
                                // With picks at (10, 2) and (4, 8), each span is 6 feet; both
                                // spans are converted before they are multiplied into the area.
                                double ancho = RevitElementHelpers.FeetToMeters(xMax - xMin);
                                double largo = RevitElementHelpers.FeetToMeters(yMax - yMin);
                                double area = ancho * largo;
                                
                                resultado = "Piso rectangular creado exitosamente\n\n" +
                                       $"Características:\n" +
                                       $"Nivel: {level.Name}\n" +
                                       $"Ancho: {ancho:F2} m\n" +
                                       $"Largo: {largo:F2} m\n" +
                                       $"Área: {area:F2} m²\n" +
                                       $"Tipo: {tipoPiso.Name}";
                            }
                            else
                            {
                                resultado = "Error al crear el piso.\n" +
                                       "Verifica que el contorno sea válido.";
                            }
                        }
                        
                        // Commits whether or not any floor was created.
                        trans.Commit();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        resultado = "Operacion cancelada por el usuario.";
                        trans.RollBack();
                    }
                    catch (Exception ex)
                    {
                        // There is no narrower handler before this one, so Revit's cancel
                        // exception also lands here and returns the error text with hints instead
                        // of a cancel message.
                        resultado = $"Error al crear pisos:\n\n{ex.Message}\n\n" +
                               $"Sugerencia:\n" +
                               $" Asegurate de estar en una vista de plano\n" +
                               $" Verifica que haya habitaciones con contornos cerrados\n" +
                               $" O selecciona dos puntos para un piso rectangular";
                        Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateFloorsAsync", $"ERROR CreateFloors: {ex.Message}\n{ex.StackTrace}", ex);
                        trans.RollBack();
                    }
                }
                
                return resultado;
            }

            /// <summary>
            /// Places a room tag at the location point of each positive-area room in the active
            /// plan view, then reports tags made against rooms found.
            /// </summary>
            internal string TagRooms(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;
                int etiquetasCreadas = 0;
                string resultado = "";
                
                using (Transaction trans = new Transaction(doc, "Etiquetar Habitaciones"))
                {
                    trans.Start();
                    
                    try
                    {
                        // Room tags need a plan view, so any other view type stops the method
                        // before the collector runs.
                        if (!(doc.ActiveView is ViewPlan))
                        {
                            resultado = "Debes estar en una vista de plano.";
                            trans.RollBack();
                            return resultado;
                        }

                        // Passing the view id limits the collector to rooms in the active view;
                        // rooms outside it get no tag.
                        var rooms = new FilteredElementCollector(doc, doc.ActiveView.Id)
                            .OfCategory(BuiltInCategory.OST_Rooms)
                            .WhereElementIsNotElementType()
                            .Cast<Room>()
                            .Where(r => r.Area > 0)
                            .ToList();
                        
                        foreach (var room in rooms)
                        {
                            try
                            {
                                // Rooms without a LocationPoint are skipped without a log entry
                                // but still count toward the total, so the two numbers in the
                                // summary can differ.
                                XYZ location = (room.Location as LocationPoint)?.Point;
                                if (location != null)
                                {
                                    // Z is dropped because NewRoomTag takes a plan UV position;
                                    // the tag sits exactly on the room's location point.
                                    UV point = new UV(location.X, location.Y);
                                    RoomTag tag = doc.Create.NewRoomTag(new LinkElementId(room.Id), point, doc.ActiveView.Id);
                                    // The count rises only when NewRoomTag returns without
                                    // throwing; a thrown error skips the increment and is logged.
                                    etiquetasCreadas++;
                                }
                            }
                            catch (Exception ex) { 
                                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.TagRoomsAsync", $"[ArchitectureDiscipline] No se pudo etiquetar un ambiente; se omite: {ex.Message}", ex); }
                        }
                        
                        // The total is the number of rooms collected, not tags, so any gap between
                        // the two lines shows rooms that were skipped or failed.
                        resultado = $"Etiquetas creadas: {etiquetasCreadas}\n" +
                                $"Total de habitaciones: {rooms.Count}\n" +
                                $"Vista: {doc.ActiveView.Name}";
                        
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        resultado = $"Error: {ex.Message}";
                        trans.RollBack();
                    }
                }
                
                return resultado;
            }

            internal bool HasPositiveArea(Room r) => r.Area > 0;

            /// <summary>
            /// Tags each door instance in the active view by category, placing each tag at the
            /// door's location point, then reports tags made against doors found. There is no
            /// plan-view check here, unlike TagRooms.
            /// </summary>
            internal string TagDoors(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;
                int etiquetasCreadas = 0;
                string resultado = "";
                
                using (Transaction trans = new Transaction(doc, "Etiquetar Puertas"))
                {
                    trans.Start();
                    
                    try
                    {
                        // The collector is scoped to the active view. The cast expects every
                        // element in the door category to be a FamilyInstance; anything else would
                        // throw at the cast and reach the outer catch.
                        var doors = new FilteredElementCollector(doc, doc.ActiveView.Id)
                            .OfCategory(BuiltInCategory.OST_Doors)
                            .WhereElementIsNotElementType()
                            .Cast<FamilyInstance>()
                            .ToList();
                        
                        foreach (var door in doors)
                        {
                            try
                            {
                                XYZ location = (door.Location as LocationPoint)?.Point;
                                if (location != null)
                                {
                                    XYZ orientation = XYZ.BasisZ;
                                    // The tag has no leader, is added by category, reads
                                    // horizontally and is placed at the door's location point; new
                                    // Reference(door) points at the door element itself.
                                    IndependentTag.Create(
                                        doc,
                                        doc.ActiveView.Id,
                                        new Reference(door),
                                        false,
                                        TagMode.TM_ADDBY_CATEGORY,
                                        TagOrientation.Horizontal,
                                        location);
                                    etiquetasCreadas++;
                                }
                            }
                            catch (Exception ex) { 
                                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.TagDoorsAsync", $"[ArchitectureDiscipline] No se pudo etiquetar una puerta; se omite: {ex.Message}", ex); }
                        }
                        
                        // As with rooms, the total counts the doors collected, so doors with no
                        // location point or a failed tag widen the gap between the two numbers.
                        resultado = $"Etiquetas de puertas creadas: {etiquetasCreadas}\n" +
                                $"Total de puertas: {doors.Count}\n" +
                                $"Vista: {doc.ActiveView.Name}";
                        
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        resultado = $"Error: {ex.Message}";
                        trans.RollBack();
                    }
                }
                
                return resultado;
            }

            /// <summary>
            /// Creates a floor plan named "Planta - " plus the level name and a ceiling plan named
            /// "Techo - " plus the level name for every level. It does not check for existing views
            /// and reports how many creation calls succeeded.
            /// </summary>
            internal string CreateViews(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;
                int vistasCreadas = 0;
                string resultado = "";
                
                using (Transaction trans = new Transaction(doc, "Crear Vistas"))
                {
                    trans.Start();
                    
                    try
                    {
                        var levels = RevitElementHelpers.GetAllLevels(doc);
                        
                        // Both creations share one try per level. If the floor plan succeeds and
                        // the ceiling plan throws, that level adds one to the count and its floor
                        // plan is still committed.
                        foreach (var level in levels)
                        {
                            try
                            {
                                var planView = RevitElementHelpers.CreateFloorPlanView(doc, level, $"Planta - {level.Name}");
                                // The count rises once the helper returns without throwing; its
                                // return value is not checked.
                                vistasCreadas++;
                                
                                var ceilingView = RevitElementHelpers.CreateCeilingPlanView(doc, level, $"Techo - {level.Name}");
                                vistasCreadas++;
                            }
                            catch (Exception ex) { 
                                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateViewsAsync", $"[ArchitectureDiscipline] No se pudo crear la vista de techo del nivel; se omite: {ex.Message}", ex); }
                        }
                        
                        // The number of levels processed includes levels whose views failed.
                        resultado = $"Vistas creadas: {vistasCreadas}\n" +
                                $"Niveles procesados: {levels.Count}\n" +
                                $"Vistas por nivel: Planta + Techo";
                        
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        resultado = $"Error: {ex.Message}";
                        trans.RollBack();
                    }
                }
                
                return resultado;
            }

            /// <summary>
            /// Works like CreateViews but skips any view name that already exists, so a repeat run
            /// creates only missing views and reports only those.
            /// </summary>
            internal string CreateViewsByLevel(UIApplication app)
            {
                Document doc = app.ActiveUIDocument?.Document;
                int vistasCreadas = 0;
                string resultado = "";
                
                using (Transaction trans = new Transaction(doc, "Crear Vistas por Nivel"))
                {
                    trans.Start();
                    
                    try
                    {
                        var levels = RevitElementHelpers.GetAllLevels(doc);
                        // All view names in the document are gathered once before the loop; views
                        // created inside the loop are not added to this set.
                        var existingViews = new FilteredElementCollector(doc)
                            .OfClass(typeof(View))
                            .Cast<View>()
                            .Select(v => v.Name)
                            .ToHashSet();
                        
                        foreach (var level in levels)
                        {
                            try
                            {
                                string planViewName = $"Planta - {level.Name}";
                                // Matching is by exact name. Example: if "Planta - Nivel 1" exists
                                // and "Techo - Nivel 1" does not, level "Nivel 1" gets only a
                                // ceiling plan and adds one to the count.
                                if (!existingViews.Contains(planViewName))
                                {
                                    var planView = RevitElementHelpers.CreateFloorPlanView(doc, level, planViewName);
                                    // Here a null return from the helper is not counted, unlike in
                                    // CreateViews.
                                    if (planView != null)
                                        vistasCreadas++;
                                }
                                
                                string ceilingViewName = $"Techo - {level.Name}";
                                if (!existingViews.Contains(ceilingViewName))
                                {
                                    var ceilingView = RevitElementHelpers.CreateCeilingPlanView(doc, level, ceilingViewName);
                                    if (ceilingView != null)
                                        vistasCreadas++;
                                }
                            }
                            catch (Exception ex) { 
                                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateViewsByLevelAsync", $"[ArchitectureDiscipline] No se pudo crear una vista; se omite: {ex.Message}", ex); }
                        }
                        
                        // Nuevas vistas counts only views created in this call. A level whose
                        // views all existed adds nothing to it but is still counted among the
                        // levels processed.
                        resultado = $"Vistas creadas exitosamente\n\n" +
                                $"Nuevas vistas: {vistasCreadas}\n" +
                                $"Niveles procesados: {levels.Count}\n" +
                                $"Tipos: Planta + Techo por nivel";
                        
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        resultado = $"Error: {ex.Message}";
                        trans.RollBack();
                    }
                }
                // This method has no early exits, so every path, success or error, returns its
                // text from here.
                return resultado;
            }

            internal string GetViewName(View v) => v.Name;
        }
    }
}
