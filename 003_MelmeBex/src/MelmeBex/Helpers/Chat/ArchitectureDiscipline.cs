/*
 * Implements the architecture discipline handler. Four methods return fixed name/code menus, and
 * ExecuteCreateCommandAsync maps a creation code to a private routine and turns any exception into
 * a failed CommandResult. Each routine shown here builds a lambda over the active document and
 * hands it, with the external event and handler, to RevitElementHelpers.ExecuteRevitActionAsync,
 * then awaits the text it returns. The door, window and room routines open a named Transaction,
 * pick one point, place a single element and commit, rolling back on every early exit. The wall
 * and area routines only inspect the model and return guidance text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Electrical;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Disciplina de Arquitectura
    /// </summary>
    public partial class ArchitectureDiscipline : IDisciplineHandler
    {
        /// <summary>
        /// Holds the external event from the most recent ExecuteCreateCommandAsync call and is
        /// overwritten on every call; the routed routines receive this field rather than the
        /// parameter, so within one call both refer to the same event.
        /// </summary>
        private ExternalEvent _cachedExternalEvent;

        /// <summary>
        /// Display name and code identifying this discipline through IDisciplineHandler; the code
        /// is a fixed uppercase key, separate from the Spanish label.
        /// </summary>
        public string DisciplineName => "Arquitectura";
        public string DisciplineCode => "ARCHITECTURE";

        /// <summary>
        /// Opciones de creación para Arquitectura
        /// </summary>
        public (string, string)[] GetCreateOptions()
        {
            // Each tuple pairs a Spanish label with the code a caller sends back; every CREATE_
            // code listed here has a matching case in ExecuteCreateCommandAsync, which also
            // accepts further codes not listed.
            return new[]
            {
                ("Muros", "CREATE_WALLS"),
                ("Puertas", "CREATE_DOORS"),
                ("Ventanas", "CREATE_WINDOWS"),
                ("Niveles", "CREATE_LEVELS"),
                ("Habitaciones", "CREATE_ROOMS"),
                ("Áreas", "CREATE_AREAS"),
                ("Escaleras", "CREATE_STAIRS"),
                ("Barandillas", "CREATE_RAILINGS"),
                ("Techos", "CREATE_CEILINGS"),
                ("Pisos", "CREATE_FLOORS")
            };
        }

        /// <summary>
        /// Opciones de documentación para Arquitectura
        /// </summary>
        public (string, string)[] GetDocumentOptions()
        {
            // Document codes use the DOC_ prefix; none of them matches a case in
            // ExecuteCreateCommandAsync, which would answer them with its unavailable-command
            // failure.
            return new[]
            {
                ("Colocar hojas", "DOC_SHEETS"),
                ("Etiquetar habitaciones", "DOC_TAG_ROOMS"),
                ("Etiquetar puertas", "DOC_TAG_DOORS"),
                ("Crear vistas", "DOC_CREATE_VIEWS"),
                ("Organizar vistas", "DOC_ORGANIZE_VIEWS"),
                ("Exportar", "DOC_EXPORT"),
                ("Generar leyendas", "DOC_CREATE_LEGENDS"),
                ("Tablas de áreas", "DOC_AREA_SCHEDULES")
            };
        }

        /// <summary>
        /// Opciones de análisis para Arquitectura
        /// </summary>
        public (string, string)[] GetAnalyzeOptions()
        {
            // The four auto-fix entries are separate codes, one per mode named in the label, so
            // the caller picks the mode by the code it sends.
            return new[]
            {
                ("Verificar warnings", "ANALYZE_WARNINGS"),
                ("Contar habitaciones", "ANALYZE_COUNT_ROOMS"),
                ("Calcular áreas", "ANALYZE_AREAS"),
                ("Auto-corregir (Silencioso)", "ANALYZE_AUTOFIX"),
                ("Auto-corregir (Visual)", "ANALYZE_AUTOFIX_VISUAL"),
                ("Auto-corregir (Interactivo)", "ANALYZE_AUTOFIX_INTERACTIVE"),
                ("Auto-corregir (Narrado)", "ANALYZE_AUTOFIX_NARRATED")
            };
        }

        /// <summary>
        /// Opciones de modificación para Arquitectura
        /// </summary>
        public (string, string)[] GetModifyOptions()
        {
            // A new array is built on every call, so a caller can alter the returned array without
            // affecting later calls.
            return new[]
            {
                ("Renombrar habitaciones", "MODIFY_RENAME_ROOMS"),
                ("Ajustar alturas", "MODIFY_HEIGHTS"),
                ("Cambiar materiales", "MODIFY_MATERIALS"),
                ("Eliminar elementos", "MODIFY_DELETE"),
                ("Duplicar elementos", "MODIFY_DUPLICATE")
            };
        }

        /// <summary>
        /// Ejecuta comando de creación
        /// </summary>
        public async Task<CommandResult> ExecuteCreateCommandAsync(
            string commandCode,
            Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            // The handler is copied to a local once and that local goes to every branch, while the
            // event reaches the branches through the cached field assigned just below.
            RevitExternalEventHandler cachedHandler = eventHandler;

            // Capturar External Event para operaciones posteriores
            _cachedExternalEvent = externalEvent;

            // Any exception thrown by a routed routine, including one surfacing at its await,
            // lands in the catch below and becomes a Fail result.
            try
            {
                // Matching is exact and case-sensitive, so "create_walls" falls through to
                // default.
                switch (commandCode)
                {
                    case "CREATE_WALLS":
                        return await CreateWallsAsync(parameters, uiApp, _cachedExternalEvent, cachedHandler);

                    case "CREATE_DOORS":
                        return await CreateDoorsAsync(parameters, uiApp, _cachedExternalEvent, cachedHandler);

                    case "CREATE_WINDOWS":
                        return await CreateWindowsAsync(parameters, uiApp, _cachedExternalEvent, cachedHandler);

                    case "CREATE_LEVELS":
                        return await CreateLevelsAsync(parameters, uiApp, _cachedExternalEvent, cachedHandler);

                    case "CREATE_ROOMS":
                        return await CreateRoomsAsync(parameters, uiApp, _cachedExternalEvent, cachedHandler);

                    case "CREATE_AREAS":
                        return await CreateAreasAsync(parameters, uiApp, _cachedExternalEvent, cachedHandler);

                    case "CREATE_STAIRS":
                        return await CreateStairsAsync(parameters, uiApp, _cachedExternalEvent, cachedHandler);

                    case "CREATE_CEILINGS":
                        return await CreateCeilingsAsync(parameters, uiApp, _cachedExternalEvent, cachedHandler);

                    case "CREATE_FLOORS":
                        return await CreateFloorsAsync(parameters, uiApp, _cachedExternalEvent, cachedHandler);

                    case "CREATE_RAILINGS":
                        return await CreateRailingsAsync(parameters, uiApp, _cachedExternalEvent, cachedHandler);

                    // These three codes are accepted but not listed by GetCreateOptions; their
                    // routines take only the application and handler, not the parameters or the
                    // external event.
                    case "CREATE_VIEWS_BY_LEVEL":
                        return await CreateViewsByLevelAsync(uiApp, cachedHandler);

                    case "CREATE_LEGENDS":
                        return await CreateLegendsAsync(uiApp, cachedHandler);
                    case "CREATE_SHEETS_BY_LEVEL":
                        return await CreateSheetsByLevelAsync(uiApp, cachedHandler);

                    // Bundle wrappers
                    case "CREATE_VIEWS_SCOPEBOX": return await ExecuteBundleAsDisciplineAsync("BUNDLE_ARCH_CREATE_VIEWS_BY_SCOPEBOX", uiApp, _cachedExternalEvent, cachedHandler);
                    // Like the scope-box case above it, this maps a short code to a BUNDLE_ARCH_
                    // code and delegates to ExecuteBundleAsDisciplineAsync with the cached event
                    // and handler.
                    case "CREATE_VIEWS_ROOM": return await ExecuteBundleAsDisciplineAsync("BUNDLE_ARCH_CREATE_VIEWS_BY_ROOM", uiApp, _cachedExternalEvent, cachedHandler);
                    case "CREATE_SHEETS_CATEGORY": return await ExecuteBundleAsDisciplineAsync("BUNDLE_ARCH_CREATE_SHEETS_BY_CATEGORY", uiApp, _cachedExternalEvent, cachedHandler);

                    // Roof creation receives the event and handler but not the parameters
                    // dictionary.
                    case "CREATE_ROOFS":
                        return await CreateRoofsAsync(uiApp, _cachedExternalEvent, cachedHandler);

                    // Both reinforcement codes share one branch and run the same guidance routine.
                    case "CREATE_REBAR":
                    case "CREATE_REINFORCEMENT":
                        return await CreateRebarGuidanceAsync(uiApp, cachedHandler);

                    // All four schedule codes share one branch; the original commandCode is passed
                    // on, and it is the only thing that tells the four requests apart.
                    case "CREATE_SCHEDULE":
                    case "CREATE_DOOR_SCHEDULE":
                    case "CREATE_WINDOW_SCHEDULE":
                    case "CREATE_ROOM_SCHEDULE":
                        return await CreateScheduleAsync(commandCode, uiApp, cachedHandler);

                    // Unknown, empty or null codes reach default and fail without an exception;
                    // the (string)null cast selects the CommandResult.Fail overload whose second
                    // argument is a string rather than an Exception.
                    default:
                        return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.", (string)null);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message goes into the text, while the exception itself is
                // kept as the second argument.
                return CommandResult.Fail($"Error ejecutando {commandCode}: {ex.Message}", ex);
            }
        }

        #region Creación de Elementos

        /// <summary>
        /// Reports on walls rather than drawing any. The lambda counts elements in the walls
        /// category of the active document and returns either a no-walls message or instructions
        /// that include that count.
        /// </summary>
        private async Task<CommandResult> CreateWallsAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            try
            {
                // ExecuteRevitActionAsync receives the lambda together with the external event and
                // handler, and yields the string the lambda returns; that string becomes the
                // result message.
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    externalEvent,
                    eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;

                        // Obtener primer tipo de muro
                        var wallTypes = RevitElementHelpers.CountElements(
                            doc,
                            BuiltInCategory.OST_Walls);

                        // A count of zero returns early with a plain message, which still reaches
                        // the caller as CommandResult.Ok, since only exceptions lead to Fail.
                        if (wallTypes == 0)
                        {
                            return "No hay tipos de muros disponibles en el proyecto.";
                        }

                        // Crear muro simple en vista activa
                        var result = "Función de creación de muros disponible\n" +
                                    $"Tipos de muros: {wallTypes}\n\n" +
                                    "Para crear muros:\n" +
                                    "1. Usa el comando 'muro' de Revit\n" +
                                    "2. O ejecuta este comando desde una vista de planta";

                        return result;
                    });

                // Every string from the lambda, whether guidance or the no-walls message, is
                // wrapped as success.
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error al crear muros: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Places one door at a user-picked point using the first door family symbol found, all
        /// inside a single transaction named "Crear Puertas".
        /// </summary>
        private async Task<CommandResult> CreateDoorsAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    externalEvent,
                    eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        var uiDoc = app.ActiveUIDocument;

                        // Abrir transacción para crear elemento (F-003)
                        string result = "";
                        // Revit needs an open transaction for NewFamilyInstance. The using block
                        // disposes it on every path, and each exit below first commits or rolls
                        // back explicitly.
                        using (var trans = new Transaction(doc, "Crear Puertas"))
                        {
                            trans.Start();
                            try
                            {
                                // Primero seleccionar la puerta
                                var wallType = RevitElementHelpers.GetFirstFamilySymbol(
                                    doc,
                                    BuiltInCategory.OST_Doors);

                                // When no door symbol exists, the transaction is rolled back
                                // before returning, so nothing started is left pending; the
                                // message still comes back as a successful result.
                                if (wallType == null)
                                {
                                    result = "No hay tipos de puerta disponibles.";
                                    trans.RollBack();
                                    return result;
                                }

                                // Luego pedir solo la ubicación
                                var point = RevitElementHelpers.PickPoint(uiDoc, "Selecciona punto de inserción de la puerta");
                                // Picking happens only after the symbol check passes, so a project
                                // without door types never prompts the user; a null point is
                                // treated as the user cancelling.
                                if (point == null)
                                {
                                    result = "Operación cancelada por el usuario.";
                                    trans.RollBack();
                                    return result;
                                }

                                // Crear la puerta
                                if (!wallType.IsActive) wallType.Activate();
                                var door = doc.Create.NewFamilyInstance(
                                    point,
                                    wallType,
                                    FindNearestWall(doc, point),
                                    Autodesk.Revit.DB.Structure.StructuralType.NonStructural);

                                // Coordinates are printed raw from the XYZ in Revit's internal
                                // units (feet), with no rounding, so a point 12.5 feet along X
                                // shows as 12.5.
                                result = $"Puerta creada exitosamente\n" +
                                         $"Tipo: {wallType.Name}\n" +
                                         $"Ubicación: {point.X}, {point.Y}, {point.Z}";

                                // Commit runs only after the instance was created and the message
                                // built; if anything before it throws, the catch below replaces
                                // the message.
                                trans.Commit();
                            }
                            catch (Exception ex)
                            {
                                // Exceptions inside the transaction become "Error:" text and are
                                // rolled back here, so they return through CommandResult.Ok rather
                                // than the outer Fail path.
                                result = $"Error: {ex.Message}";
                                trans.RollBack();
                            }
                        }

                        return result;
                    });

                // Fail is reached only for exceptions outside the inner try, such as one thrown by
                // ExecuteRevitActionAsync itself.
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Mirrors the door routine step for step, using the first window family symbol and a
        /// transaction named "Crear Ventanas".
        /// </summary>
        private async Task<CommandResult> CreateWindowsAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    externalEvent,
                    eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        var uiDoc = app.ActiveUIDocument;

                        string result = "";
                        using (var trans = new Transaction(doc, "Crear Ventanas"))
                        {
                            trans.Start();
                            try
                            {
                                var windowType = RevitElementHelpers.GetFirstFamilySymbol(
                                    doc,
                                    BuiltInCategory.OST_Windows);

                                if (windowType == null)
                                {
                                    result = "No hay tipos de ventana disponibles.";
                                    trans.RollBack();
                                    return result;
                                }

                                // As with doors, a project without window types never reaches this
                                // prompt, and a null point rolls back and returns a cancel
                                // message.
                                var point = RevitElementHelpers.PickPoint(uiDoc, "Selecciona punto de inserción de la ventana");
                                if (point == null)
                                {
                                    result = "Operación cancelada.";
                                    trans.RollBack();
                                    return result;
                                }

                                if (!windowType.IsActive) windowType.Activate();
                                var window = doc.Create.NewFamilyInstance(
                                    point,
                                    windowType,
                                    FindNearestWall(doc, point),
                                    Autodesk.Revit.DB.Structure.StructuralType.NonStructural);

                                result = $"Ventana creada exitosamente\n" +
                                         $"Tipo: {windowType.Name}\n" +
                                         $"Ubicación: {point.X}, {point.Y}, {point.Z}";

                                // Commit follows only a successful NewFamilyInstance; a throw
                                // there skips to the catch, which rolls back.
                                trans.Commit();
                            }
                            catch (Exception ex)
                            {
                                result = $"Error: {ex.Message}";
                                trans.RollBack();
                            }
                        }

                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Creates one room on the active plan view's level at a picked point and reports its
        /// level, area and number.
        /// </summary>
        private async Task<CommandResult> CreateRoomsAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    externalEvent,
                    eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        var uiDoc = app.ActiveUIDocument;

                        string result = "";
                        using (var trans = new Transaction(doc, "Crear Habitaciones"))
                        {
                            trans.Start();
                            try
                            {
                                // Verificar que estamos en una vista de planta
                                var view = doc.ActiveView as ViewPlan;
                                // ActiveView is cast to ViewPlan, so a section, a 3D view or a
                                // sheet returns here before any picking.
                                if (view == null)
                                {
                                    result = "Debes estar en una vista de plano de planta.";
                                    trans.RollBack();
                                    return result;
                                }

                                // Obtener el nivel de la vista
                                var level = doc.ActiveView.GenLevel;
                                // GenLevel is the level that generates the view; a null level
                                // stops the routine with a rollback.
                                if (level == null)
                                {
                                    result = "No se pudo obtener el nivel de la vista activa.";
                                    trans.RollBack();
                                    return result;
                                }

                                // Seleccionar el punto dentro del espacio cerrado
                                var point = RevitElementHelpers.PickPoint(uiDoc, "Haz clic dentro del espacio cerrado para crear habitación");
                                // Same cancel convention as doors: a null point rolls back and
                                // returns a message.
                                if (point == null)
                                {
                                    result = "Operación cancelada por el usuario.";
                                    trans.RollBack();
                                    return result;
                                }

                                // Crear UV para el punto
                                var uv = new UV(point.X, point.Y);

                                // Crear la habitación
                                var room = doc.Create.NewRoom(level, uv);

                                // NewRoom gets the level and a UV built from the picked X and Y
                                // only, so the picked Z is ignored and the room sits on the view's
                                // level.
                                if (room == null)
                                {
                                    result = "No se pudo crear la habitación. Asegúrate de que el espacio está cerrado.";
                                    trans.RollBack();
                                    return result;
                                }

                                // Verificar que el área se calculó correctamente
                                if (room.Area == 0)
                                {
                                    result = "Habitación creada pero sin área. El espacio debe estar completamente cerrado por muros.";
                                }
                                else
                                {
                                    // The zero test uses the raw Room.Area value. A nonzero area
                                    // goes through GetRoomAreaInSquareMeters and is printed with
                                    // F2, so 12.3456 shows as 12.35.
                                    var areaValue = RevitElementHelpers.GetRoomAreaInSquareMeters(room);
                                    result = $"Habitació n creada exitosamente\n" +
                                            $"Nivel: {level.Name}\n" +
                                            $"Área: {areaValue:F2} m²\n" +
                                            $"Número: {room.Number}";
                                }

                                // The room is committed in both branches above, so a zero-area
                                // room stays in the model; only the message differs.
                                trans.Commit();
                            }
                            catch (Exception ex)
                            {
                                result = $"Error: {ex.Message}";
                                trans.RollBack();
                            }
                        }

                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error al crear habitaciones: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Inspects area schemes and existing areas and returns instructions; no transaction is
        /// opened and nothing is created.
        /// </summary>
        private async Task<CommandResult> CreateAreasAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    externalEvent,
                    eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;

                        // Verificar esquemas de área
                        var areaSchemes = new FilteredElementCollector(doc)
                            .OfClass(typeof(AreaScheme))
                            .Cast<AreaScheme>()
                            .ToList();

                        // The collector returns every AreaScheme element in the document; an empty
                        // list returns early with a message that still becomes a successful
                        // result.
                        if (!areaSchemes.Any())
                        {
                            return $"No hay esquemas de área en el proyecto. Crea uno primero.";
                        }

                        // Contar áreas existentes
                        var existingAreas = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_Areas);

                        // The message reports the scheme count from the collector and the number
                        // of elements in the areas category, for example 2 schemes and 0 areas.
                        string result = $"Función de áreas disponible\n" +
                                       $"Esquemas de área: {areaSchemes.Count}\n" +
                                       $"Áreas existentes: {existingAreas}\n\n" +
                                       $"Para crear áreas:\n" +
                                       $"1. Usa el comando 'área' de Revit\n" +
                                       $"2. Selecciona el esquema de área\n" +
                                       $"3. Coloca el área en un espacio cerrado";

                        return result;
                    });

                // As in the other routines, any string from the lambda is wrapped with Ok.
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        private static Wall FindNearestWall(Document doc, XYZ point)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .OrderBy(w => (w.Location as LocationCurve)?.Curve.Distance(point) ?? double.MaxValue)
                .FirstOrDefault();
        }

        #endregion
    }
}
