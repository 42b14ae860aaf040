/*
 * Routes chat commands for plumbing work to handlers that act on the active Revit document. Four
 * option lists give menu labels and command codes. Four Execute*CommandAsync dispatchers store the
 * external event in a field and then switch on the code to a private handler. Each handler passes
 * a lambda to RevitElementHelpers.ExecuteRevitActionAsync and wraps the returned text in a
 * CommandResult. Some handlers change the model inside a Transaction: placing a family instance,
 * tagging, dimensioning, creating a sheet, views or a schedule, or deleting. The others only read
 * the model and build a text report.
 */
using Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Disciplina de Plomería/Sanitarias para el chat.
    /// Maneja todos los comandos relacionados con instalaciones sanitarias en Revit.
    /// </summary>
    public class PlumbingDiscipline : IDisciplineHandler
    {
        /// <summary>
        /// Every Execute*CommandAsync dispatcher sets this before it calls a handler, and the
        /// private handlers read it instead of their own externalEvent argument. A handler called
        /// directly, without going through a dispatcher first, would pass null or a stale event to
        /// ExecuteRevitActionAsync.
        /// </summary>
        private ExternalEvent _cachedExternalEvent;

        /// <summary>
        /// DisciplineName is the display label and DisciplineCode the fixed identifier for this
        /// handler.
        /// </summary>
        public string DisciplineName => "Sanitarias";
        public string DisciplineCode => "PLUMBING";

        // =====================================================
        // OPCIONES DE CREACIÓN
        // =====================================================
        public (string, string)[] GetCreateOptions()
        {
            // Each pair is a menu label and the command code that ExecuteCreateCommandAsync
            // switches on, so a code added here needs a matching case there. The dispatcher also
            // accepts CREATE_EQUIPMENT and CREATE_PLUMBING_PLANS, which this menu does not offer.
            return new[]
            {
                ("Tuberiias", "CREATE_PIPES"),
                ("Accesorios", "CREATE_FITTINGS"),
                ("Equipos sanitarios", "CREATE_FIXTURES"),
                ("Válvulas", "CREATE_VALVES"),
                ("Bombas", "CREATE_PUMPS"),
                ("Tanques", "CREATE_TANKS")
            };
        }

        // =====================================================
        // OPCIONES DE DOCUMENTACIÓN
        // =====================================================
        public (string, string)[] GetDocumentOptions()
        {
            // These codes go to ExecuteDocumentCommandAsync. That dispatcher also accepts
            // TAG_PLUMBING_FIXTURES and TAG_PLUMBING as aliases for equipment tagging, and
            // DIM_PLUMBING for dimensioning, none of which is listed here.
            return new[]
            {
                ("Colocar hojas", "DOC_SHEETS"),
                ("Etiquetar equipos", "DOC_TAG_EQUIPMENT"),
                ("Crear vistas sanitarias", "DOC_CREATE_VIEWS"),
                ("Tablas de tuberias", "DOC_PIPE_SCHEDULES"),
                ("Leyendas", "DOC_LEGENDS")
            };
        }

        // =====================================================
        // OPCIONES DE ANÁLISIS
        // =====================================================
        public (string, string)[] GetAnalyzeOptions()
        {
            // These codes go to ExecuteAnalyzeCommandAsync, which has exactly one case for each of
            // them and no aliases.
            return new[]
            {
                ("Verificar warnings", "ANALYZE_WARNINGS"),
                ("Calcular flujos", "ANALYZE_FLOWS"),
                ("Contar equipos", "ANALYZE_COUNT"),
                ("Verificar pendientes", "ANALYZE_SLOPES"),
                ("Generar reporte", "ANALYZE_REPORT")
            };
        }

        // =====================================================
        // OPCIONES DE MODIFICACIÓN
        // =====================================================
        public (string, string)[] GetModifyOptions()
        {
            // These codes go to ExecuteModifyCommandAsync. The diameter, elevation and type
            // handlers only report current values and tell the user where to edit them. Only
            // MODIFY_DELETE changes the model.
            return new[]
            {
                ("Cambiar diámetro", "MODIFY_DIAMETER"),
                ("Ajustar elevación", "MODIFY_ELEVATION"),
                ("Cambiar tipo", "MODIFY_TYPE"),
                ("Eliminar", "MODIFY_DELETE")
            };
        }

        // =====================================================
        // EJECUCIÓN DE COMANDOS CREAR
        // =====================================================
        public async Task<CommandResult> ExecuteCreateCommandAsync(
            string commandCode,
            Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            // Stored first so that every handler reached from this switch uses the event passed to
            // this call.
            _cachedExternalEvent = externalEvent;

            try
            {
                // Each case awaits its handler, which returns its own CommandResult. An unknown
                // code returns Fail without touching the document.
                switch (commandCode)
                {
                    case "CREATE_PIPES":
                        return await CreatePipesAsync(parameters, uiApp, externalEvent, eventHandler);

                    case "CREATE_FITTINGS":
                        return await CreateFittingsAsync(parameters, uiApp, externalEvent, eventHandler);

                    case "CREATE_FIXTURES":
                        return await CreateFixturesAsync(parameters, uiApp, externalEvent, eventHandler);

                    case "CREATE_VALVES":
                        return await CreateValvesAsync(parameters, uiApp, externalEvent, eventHandler);

                    // CREATE_EQUIPMENT places the first mechanical-equipment type, while
                    // CREATE_PUMPS and CREATE_TANKS only list matching families.
                    case "CREATE_EQUIPMENT":
                        return await CreateEquipmentAsync(parameters, uiApp, externalEvent, eventHandler);

                    case "CREATE_PUMPS":
                        return await CreatePumpsAsync(parameters, uiApp, externalEvent, eventHandler);

                    case "CREATE_TANKS":
                        return await CreateTanksAsync(parameters, uiApp, externalEvent, eventHandler);

                    // Shares the view-creation handler used by DOC_CREATE_VIEWS, so both codes
                    // give the same result.
                    case "CREATE_PLUMBING_PLANS":
                        return await CreatePlumbingViewsAsync(uiApp, eventHandler);

                    default:
                        return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
                }
            }
            catch (Exception ex)
            {
                // Reached only by exceptions that escape a handler. Each handler already has its
                // own catch, so in practice this is a second net.
                return CommandResult.Fail($"Error ejecutando {commandCode}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Places one plumbing fixture at a point the user picks. It uses the first
        /// plumbing-fixture type the collector returns, and the placement level is the active
        /// view's level or, if that is null, the first level from GetAllLevels. The result text
        /// gives type, level and X/Y in metres. Cancelling the pick or finding no type rolls the
        /// transaction back and returns a message instead of creating anything.
        /// </summary>
        private async Task<CommandResult> CreateFixturesAsync(
            Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            try
            {
                // The lambda's string return becomes resultMessage. Error and cancel texts from
                // inside the lambda come back through this path too, so they reach the caller
                // inside an Ok result, not a Fail.
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, externalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        UIDocument uiDoc = app.ActiveUIDocument;
                        string result = "";

                        // The transaction opens before the type lookup and the point pick. That is
                        // why each early return below calls RollBack first, leaving the document
                        // unchanged.
                        using (Transaction trans = new Transaction(doc, "Crear Equipos Sanitarios"))
                        {
                            trans.Start();

                            try
                            {
                                // The first FamilySymbol in the category is taken with no further
                                // filter, so which fixture is placed depends on collector order,
                                // not on the chat parameters.
                                var fixtures = new FilteredElementCollector(doc)
                                    .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                                    .OfClass(typeof(FamilySymbol))
                                    .Cast<FamilySymbol>()
                                    .FirstOrDefault();

                                if (fixtures == null)
                                {
                                    result = "No hay tipos de equipos sanitarios disponibles.\n\nCarga familias de sanitarios (lavamanos, inodoros, etc.).";
                                    trans.RollBack();
                                    return result;
                                }

                                // An inactive symbol must be activated before an instance of it
                                // can be placed, and activation has to happen inside the open
                                // transaction.
                                if (!fixtures.IsActive)
                                    fixtures.Activate();

                                // The active view's level is preferred. Views without one, such as
                                // 3D or sheet views, fall back to the first entry of GetAllLevels.
                                Level level = doc.ActiveView.GenLevel ??
                                    RevitElementHelpers.GetAllLevels(doc).FirstOrDefault();

                                // A null point is treated as the user cancelling the pick, and the
                                // transaction is rolled back before returning.
                                XYZ point = RevitElementHelpers.PickPoint(uiDoc, "Selecciona ubicación del equipo sanitario");
                                if (point == null)
                                {
                                    result = "Operación cancelada.";
                                    trans.RollBack();
                                    return result;
                                }

                                // NonStructural places the fixture as a plain family instance
                                // hosted on the chosen level at the picked point.
                                FamilyInstance instance = doc.Create.NewFamilyInstance(
                                    point, fixtures, level, StructuralType.NonStructural);

                                // The picked coordinates are in Revit internal feet and are
                                // converted only for display; Z is not reported. For example, X =
                                // 32.81 ft shows as 10.00m.
                                result = $"Equipo sanitario creado exitosamente\nTipo: {fixtures.Name}\nNivel: {level.Name}\n" +
                                         $"Ubicación: X={RevitElementHelpers.FeetToMeters(point.X):F2}m, Y={RevitElementHelpers.FeetToMeters(point.Y):F2}m";

                                // Commit comes after the message is built, so a failure while
                                // formatting still goes to the catch and rolls the placement back.
                                trans.Commit();
                            }
                            catch (Exception ex)
                            {
                                // Any exception inside the transaction, including one from
                                // placement or a null level, becomes the returned text and the
                                // placement is undone.
                                result = $"Error: {ex.Message}";
                                trans.RollBack();
                            }
                        }

                        return result;
                    });

                // resultMessage holds either the success text or an error or cancel message from
                // inside the lambda, and both are returned as Ok.
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Follows the same flow as CreateFixturesAsync, but uses the first mechanical-equipment
        /// type and its own transaction name. It is reached only through the CREATE_EQUIPMENT code.
        /// </summary>
        private async Task<CommandResult> CreateEquipmentAsync(
            Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, externalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        UIDocument uiDoc = app.ActiveUIDocument;
                        string result = "";

                        using (Transaction trans = new Transaction(doc, "Crear Equipos MEP"))
                        {
                            trans.Start();

                            try
                            {
                                // Like the fixture lookup, this takes the first
                                // mechanical-equipment symbol in collector order, so the placed
                                // type cannot be chosen from chat.
                                var equipment = new FilteredElementCollector(doc)
                                    .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                                    .OfClass(typeof(FamilySymbol))
                                    .Cast<FamilySymbol>()
                                    .FirstOrDefault();

                                if (equipment == null)
                                {
                                    result = "No hay tipos de equipos MEP disponibles.";
                                    trans.RollBack();
                                    return result;
                                }

                                if (!equipment.IsActive)
                                    equipment.Activate();

                                Level level = doc.ActiveView.GenLevel ??
                                    RevitElementHelpers.GetAllLevels(doc).FirstOrDefault();

                                XYZ point = RevitElementHelpers.PickPoint(uiDoc, "Selecciona ubicación del equipo");
                                if (point == null)
                                {
                                    result = "Operación cancelada.";
                                    trans.RollBack();
                                    return result;
                                }

                                FamilyInstance instance = doc.Create.NewFamilyInstance(
                                    point, equipment, level, StructuralType.NonStructural);

                                result = $"Equipo creado exitosamente\nTipo: {equipment.Name}\nNivel: {level.Name}\n" +
                                         $"Ubicación: X={RevitElementHelpers.FeetToMeters(point.X):F2}m, Y={RevitElementHelpers.FeetToMeters(point.Y):F2}m";

                                trans.Commit();
                            }
                            catch (Exception ex)
                            {
                                result = $"? Error: {ex.Message}";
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
        /// Read-only report on pipe accessories. It lists accessory types whose family or type name
        /// contains "valv" (case-insensitive, so "Valve" matches), grouped by family. It then
        /// counts placed accessories by name, counts pipes, and ends with manual insertion steps.
        /// No transaction is opened, so the model is never changed.
        /// </summary>
        private async Task<CommandResult> CreateValvesAsync(
            Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            try
            {
                // Uses the cached event set by the dispatcher rather than the externalEvent
                // parameter; both are the same object when called through
                // ExecuteCreateCommandAsync.
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        var sb = new StringBuilder();

                        // ToLower makes the match case-insensitive. Any name containing "valv"
                        // matches, which already covers "valve".
                        var valves = new FilteredElementCollector(doc)
                            .OfClass(typeof(FamilySymbol))
                            .OfCategory(BuiltInCategory.OST_PipeAccessory)
                            .Cast<FamilySymbol>()
                            .Where(fs => fs.Family.Name.ToLower().Contains("valv") ||
                                         fs.Name.ToLower().Contains("valv") ||
                                         fs.Family.Name.ToLower().Contains("valve"))
                            .ToList();

                        var fittings = new FilteredElementCollector(doc)
                            .OfClass(typeof(FamilySymbol))
                            .OfCategory(BuiltInCategory.OST_PipeAccessory)
                            .Cast<FamilySymbol>()
                            .ToList();

                        sb.AppendLine("VÁLVULAS Y ACCESORIOS DE TUBERÍA");

                        if (valves.Any())
                        {
                            sb.AppendLine("VÁLVULAS DISPONIBLES:");
                            var valveGroups = valves.GroupBy(v => v.Family.Name);
                            foreach (var group in valveGroups)
                            {
                                sb.AppendLine($"\n {group.Key}:");
                                foreach (var fs in group)
                                {
                                    sb.AppendLine($"• {fs.Name}");
                                }
                            }
                        }
                        else
                        {
                            sb.AppendLine("No se encontraron familias de válvulas.");
                            sb.AppendLine("Cargue familias desde la librería MEP.");
                        }

                        // Counts every placed pipe-accessory instance, not only valves, so this
                        // total can exceed the number of valve types listed above.
                        var placedFittings = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_PipeAccessory)
                            .WhereElementIsNotElementType()
                            .ToList();

                        sb.AppendLine($"\n ACCESORIOS EN EL MODELO:");
                        if (placedFittings.Any())
                        {
                            var groups = placedFittings.GroupBy(e => e.Name);
                            // Only the first 15 name groups are listed, but the total line below
                            // counts every placed accessory. With 20 groups, 5 are missing from
                            // the list while the total still includes their elements.
                            foreach (var group in groups.Take(15))
                            {
                                sb.AppendLine($"• {group.Key}: {group.Count()}");
                            }
                            sb.AppendLine($"\n Total: {placedFittings.Count} accesorios");
                        }
                        else
                        {
                            sb.AppendLine("No hay accesorios de tubería colocados.");
                        }

                        // Counted by the Pipe class rather than by category; only the count is
                        // shown.
                        var pipes = new FilteredElementCollector(doc)
                            .OfClass(typeof(Pipe))
                            .WhereElementIsNotElementType()
                            .ToList();

                        sb.AppendLine($"\nTuberías en el modelo: {pipes.Count}");
                        sb.AppendLine("\n Para insertar una válvula:");
                        sb.AppendLine("1. Selecciona la tubería");
                        sb.AppendLine("2. Usa 'Split' en el punto deseado");
                        sb.AppendLine("3. Inserta el accesorio");

                        return sb.ToString();
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        // =====================================================
        // EJECUCIÓN DE COMANDOS DOCUMENTAR
        // =====================================================
        public async Task<CommandResult> ExecuteDocumentCommandAsync(
            string commandCode,
            Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            // Same caching as the create dispatcher: the documentation handlers read the field,
            // not this parameter.
            _cachedExternalEvent = externalEvent;

            try
            {
                switch (commandCode)
                {
                    // Several codes can share one case. The three tagging codes all reach
                    // TagEquipmentAsync.
                    case "DOC_SHEETS":
                        return await CreateSheetsAsync(uiApp, eventHandler);
                    
                    case "DOC_TAG_EQUIPMENT":
                    case "TAG_PLUMBING_FIXTURES":
                    case "TAG_PLUMBING":
                        return await TagEquipmentAsync(uiApp, eventHandler);
                    
                    // DIM_PLUMBING is handled here although GetDocumentOptions does not offer it.
                    case "DIM_PLUMBING":
                        return await DimensionPlumbingAsync(uiApp, eventHandler);
                    
                    case "DOC_CREATE_VIEWS":
                        return await CreatePlumbingViewsAsync(uiApp, eventHandler);
                    
                    case "DOC_PIPE_SCHEDULES":
                        return await CreatePipeSchedulesAsync(uiApp, eventHandler);
                    
                    case "DOC_LEGENDS":
                        return await CreateLegendsAsync(uiApp, eventHandler);
                    
                    default:
                        return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
                }
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Tags plumbing fixtures visible in the active view. It adds one horizontal, leaderless
        /// tag per instance at its location point, tagging by category, all inside one transaction.
        /// A failure on one fixture is logged and skipped. A failure outside the loop rolls back
        /// every tag created so far.
        /// </summary>
        private async Task<CommandResult> TagEquipmentAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        View activeView = doc.ActiveView;

                        int taggedCount = 0;
                        string result = "";

                        using (Transaction trans = new Transaction(doc, "Etiquetar Equipos Sanitarios"))
                        {
                            trans.Start();

                            try
                            {
                                // The view-scoped collector limits tagging to fixtures visible in
                                // the active view. The Cast requires each collected element to be
                                // a FamilyInstance, and an exception here goes to the outer catch.
                                var plumbing = new FilteredElementCollector(doc, activeView.Id)
                                    .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                                    .WhereElementIsNotElementType()
                                    .Cast<FamilyInstance>()
                                    .ToList();

                                foreach (var instance in plumbing)
                                {
                                    try
                                    {
                                        // Only point-based instances get a tag. A fixture without
                                        // a LocationPoint is skipped silently, but it still counts
                                        // in the total shown below.
                                        var locPoint = instance.Location as LocationPoint;
                                        if (locPoint != null)
                                        {
                                            XYZ tagPoint = locPoint.Point;
                                            // false means no leader, and TM_ADDBY_CATEGORY uses
                                            // the category's loaded tag type. Without a loaded tag
                                            // family this throws and lands in the per-fixture
                                            // catch.
                                            IndependentTag.Create(doc, activeView.Id, new Reference(instance), false,
                                                TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, tagPoint);
                                            taggedCount++;
                                        }
                                    }
                                    catch (Exception tagEx)
                                    {
                                        // The exception is logged and the loop goes on, so one bad
                                        // fixture does not undo tags already placed on the others.
                                        Diagnostics2.ErrorLogger.LogException("Chat", "PlumbingDiscipline.TagEquipmentAsync", "[PlumbingDiscipline] No se pudo etiquetar un aparato sanitario; se omite: " + tagEx.Message, tagEx);
                                    }
                                }

                                // Tagged and total can differ. For example, 8 fixtures with 2
                                // failures or non-point locations give "Equipos etiquetados: 6"
                                // and "Total de equipos: 8".
                                result = $"Equipos etiquetados: {taggedCount}\n" +
                                         $"Total de equipos: {plumbing.Count}\n" +
                                         $"Vista: {activeView.Name}";

                                trans.Commit();
                            }
                            catch (Exception ex)
                            {
                                result = $"? Error: {ex.Message}";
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
        /// Dimensions each plumbing fixture in the active plan view to its nearest wall. The
        /// nearest wall is chosen by projecting the fixture point onto every wall's location curve
        /// in the view and keeping the closest one under 10 feet. The report lists fixtures by
        /// type, then the number of dimensions created and the number left undimensioned. All
        /// dimensions share one transaction.
        /// </summary>
        private async Task<CommandResult> DimensionPlumbingAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        View activeView = doc.ActiveView;

                        // Returns before opening a transaction, so non-plan views leave the
                        // document untouched.
                        if (!(activeView is ViewPlan))
                            return "Esta función requiere una vista de planta activa.";

                        int dimCount = 0;
                        var sb = new StringBuilder();

                        using (Transaction trans = new Transaction(doc, "Acotar Sanitarios"))
                        {
                            trans.Start();

                            try
                            {
                                // Both collectors are limited to the active view, so only walls
                                // visible there are candidates for the nearest wall.
                                var plumbing = new FilteredElementCollector(doc, activeView.Id)
                                    .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                                    .WhereElementIsNotElementType()
                                    .Cast<FamilyInstance>()
                                    .ToList();

                                var walls = new FilteredElementCollector(doc, activeView.Id)
                                    .OfClass(typeof(Wall))
                                    .WhereElementIsNotElementType()
                                    .Cast<Wall>()
                                    .ToList();

                                // The transaction is already open, so it is rolled back before
                                // returning the empty-view message.
                                if (!plumbing.Any())
                                {
                                    trans.RollBack();
                                    return "No se encontraron aparatos sanitarios en la vista activa.";
                                }

                                sb.AppendLine("ANÁLISIS DE APARATOS SANITARIOS");
                                sb.AppendLine($"Aparatos encontrados: {plumbing.Count}");
                                sb.AppendLine($"Muros en vista: {walls.Count}\n");

                                // Groups by type name, so two families with a type of the same
                                // name are counted together.
                                var groups = plumbing.GroupBy(f => f.Symbol.Name);
                                sb.AppendLine("APARATOS POR TIPO:");
                                foreach (var group in groups)
                                {
                                    sb.AppendLine($"• {group.Key}: {group.Count()}");
                                }

                                // Each fixture is handled on its own. Fixtures without a
                                // LocationPoint are skipped and end up in the "Sin acotar" count.
                                foreach (var instance in plumbing)
                                {
                                    var locPoint = instance.Location as LocationPoint;
                                    if (locPoint == null) continue;

                                    Wall nearestWall = null;
                                    double minDist = double.MaxValue;

                                    // Walls without a LocationCurve are skipped. Project returns
                                    // the closest point on the wall's curve to the fixture, and
                                    // the distance is measured in internal feet.
                                    foreach (var wall in walls)
                                    {
                                        var wallLoc = wall.Location as LocationCurve;
                                        if (wallLoc == null) continue;

                                        var curve = wallLoc.Curve;
                                        var projection = curve.Project(locPoint.Point);

                                        double dist = locPoint.Point.DistanceTo(projection.XYZPoint);
                                        // A wall counts only if it is strictly closer than the
                                        // current best and under 10 feet. For example, walls at 3
                                        // ft and 12 ft give the 3 ft wall, and walls at 11 ft and
                                        // 14 ft give none, so the fixture stays undimensioned.
                                        if (dist < minDist && dist < 10.0)
                                        {
                                            minDist = dist;
                                            nearestWall = wall;
                                        }
                                    }

                                    // The projection is computed again from the chosen wall so
                                    // that the dimension line runs from the fixture point to the
                                    // wall's closest point.
                                    if (nearestWall != null)
                                    {
                                        try
                                        {
                                            var wallCurve = ((LocationCurve)nearestWall.Location).Curve;
                                            var wallPoint = wallCurve.Project(locPoint.Point).XYZPoint;

                                            // CreateBound throws if the two points are too close
                                            // together, for example a fixture sitting exactly on
                                            // the wall line; the catch below logs that and skips
                                            // the fixture.
                                            Line dimLine = Line.CreateBound(locPoint.Point, wallPoint);

                                            // The dimension measures between the two references:
                                            // the fixture's front/back centre plane and the wall's
                                            // interior face.
                                            ReferenceArray refArray = new ReferenceArray();
                                            refArray.Append(instance.GetReferences(FamilyInstanceReferenceType.CenterFrontBack).FirstOrDefault());
                                            refArray.Append(HostObjectUtils.GetSideFaces(nearestWall, ShellLayerType.Interior).FirstOrDefault());

                                            // A failed dimension is logged and skipped without
                                            // rolling back the others.
                                            doc.Create.NewDimension(activeView, dimLine, refArray);
                                            dimCount++;
                                        }
                                        catch (Exception dimEx)
                                        {
                                            Diagnostics2.ErrorLogger.LogException("Chat", "PlumbingDiscipline.DimensionPlumbingAsync", "[PlumbingDiscipline] No se pudo crear una cota; se omite: " + dimEx.Message, dimEx);
                                        }
                                    }
                                }

                                sb.AppendLine($"\n RESULTADO:");
                                sb.AppendLine($"Cotas creadas: {dimCount}");
                                // Everything that did not end up with a dimension falls in this
                                // count: fixtures without a location point, with no wall under 10
                                // feet, or whose dimension failed. For example, 12 fixtures and 9
                                // dimensions give "Sin acotar: 3".
                                sb.AppendLine($"Sin acotar: {plumbing.Count - dimCount}");

                                // Dimensions are kept only if the report finishes without error.
                                // An exception outside the per-fixture try rolls all of them back
                                // and appends the error to the report.
                                trans.Commit();
                            }
                            catch (Exception ex)
                            {
                                trans.RollBack();
                                sb.AppendLine($"\n Error: {ex.Message}");
                            }
                        }

                        return sb.ToString();
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        // =====================================================
        // EJECUCIÓN DE COMANDOS ANALIZAR
        // =====================================================
        public async Task<CommandResult> ExecuteAnalyzeCommandAsync(
            string commandCode,
            Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            // Same caching as the other dispatchers, done before the switch so that every analyze
            // handler sees this event.
            _cachedExternalEvent = externalEvent;

            try
            {
                switch (commandCode)
                {
                    case "ANALYZE_COUNT":
                        return await CountPlumbingElementsAsync(uiApp, eventHandler);
                    
                    case "ANALYZE_WARNINGS":
                        return await AnalyzeWarningsAsync(uiApp, eventHandler);
                    
                    case "ANALYZE_FLOWS":
                        return await AnalyzeFlowsAsync(uiApp, eventHandler);
                    
                    case "ANALYZE_SLOPES":
                        return await AnalyzeSlopesAsync(uiApp, eventHandler);
                    
                    case "ANALYZE_REPORT":
                        return await GeneratePlumbingReportAsync(uiApp, eventHandler);
                    
                    default:
                        return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
                }
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Reports counts of plumbing fixtures, pipes and pipe fittings from
        /// RevitElementHelpers.CountElements, plus their sum. It is read-only.
        /// </summary>
        private async Task<CommandResult> CountPlumbingElementsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;

                        // The total line below adds the three category counts. For example, 12
                        // fixtures, 40 pipes and 25 fittings give 77.
                        int fixtureCount = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_PlumbingFixtures);
                        int pipeCount = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_PipeCurves);
                        int fittingCount = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_PipeFitting);

                        string message = $"Conteo de Elementos Sanitarios\n\n" +
                                        $"Equipos sanitarios: {fixtureCount}\n" +
                                        $"Tuberias: {pipeCount}\n" +
                                        $"Accesorios: {fittingCount}\n\n" +
                                        $"Total: {fixtureCount + pipeCount + fittingCount}";

                        return message;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        // =====================================================
        // MÉTODOS ADICIONALES DE CREACIÓN
        // =====================================================
        private async Task<CommandResult> CreatePipesAsync(
            Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            // Despite the name, this only reports on piping. It lists up to 10 pipe types, up to
            // 10 piping system types and up to 10 name groups of placed pipes, then the total pipe
            // count and total length in metres, and ends with a phrasing hint for creating pipes.
            // Nothing is created and no transaction is opened.
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        
                        var pipeTypes = new FilteredElementCollector(doc)
                            .OfClass(typeof(PipeType))
                            .Cast<PipeType>()
                            .ToList();
                        
                        var pipingSystems = new FilteredElementCollector(doc)
                            .OfClass(typeof(PipingSystemType))
                            .Cast<PipingSystemType>()
                            .ToList();
                        
                        var existingPipes = new FilteredElementCollector(doc)
                            .OfClass(typeof(Pipe))
                            .WhereElementIsNotElementType()
                            .ToList();
                        
                        var sb = new StringBuilder();
                        sb.AppendLine("SISTEMA DE TUBERÍAS");
                        
                        sb.AppendLine("TIPOS DE TUBERÍA DISPONIBLES:");
                        foreach (var pipeType in pipeTypes.Take(10))
                        {
                            sb.AppendLine($"• {pipeType.Name}");
                        }
                        // The remainder line appears only for pipe types. Piping systems beyond
                        // the first 10 are dropped with no notice.
                        if (pipeTypes.Count > 10)
                            sb.AppendLine($"... y {pipeTypes.Count - 10} más");
                        
                        sb.AppendLine("\n SISTEMAS DE TUBERÍAS:");
                        foreach (var system in pipingSystems.Take(10))
                        {
                            sb.AppendLine($"• {system.Name}");
                        }
                        
                        sb.AppendLine("\n TUBERÍAS EN EL MODELO:");
                        if (existingPipes.Any())
                        {
                            // Groups placed pipes by element name, so segments of the same pipe
                            // type are counted together.
                            var groups = existingPipes.GroupBy(p => p.Name);
                            foreach (var group in groups.Take(10))
                            {
                                sb.AppendLine($"• {group.Key}: {group.Count()} tramos");
                            }
                            
                            // The length is read from CURVE_ELEM_LENGTH in internal feet and
                            // converted with 0.3048 per foot. For example, segments of 20 ft and
                            // 12.81 ft add up to 10.00 m. A pipe without the parameter adds
                            // nothing.
                            double totalLength = 0;
                            foreach (Pipe pipe in existingPipes.Cast<Pipe>())
                            {
                                var lengthParam = pipe.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                                if (lengthParam != null)
                                    totalLength += lengthParam.AsDouble() * 0.3048;
                            }
                            sb.AppendLine($"\n Total: {existingPipes.Count} tuberías");
                            sb.AppendLine($"Longitud total: {totalLength:F2} m");
                        }
                        else
                        {
                            sb.AppendLine("No hay tuberías en el modelo.");
                        }
                        
                        sb.AppendLine("\n Para crear tuberías:");
                        sb.AppendLine("'Crear tubería de [diámetro] desde [punto A] a [punto B]'");
                        
                        return sb.ToString();
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Read-only report on pipe fittings. Loaded fitting types are grouped by family and
        /// limited to 10 families with up to 5 types each. Placed fittings are grouped by name and
        /// limited to 10 groups, and the total counts all placed fittings. No fittings are placed.
        /// </summary>
        private async Task<CommandResult> CreateFittingsAsync(
            Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        
                        var fittingTypes = new FilteredElementCollector(doc)
                            .OfClass(typeof(FamilySymbol))
                            .OfCategory(BuiltInCategory.OST_PipeFitting)
                            .Cast<FamilySymbol>()
                            .ToList();
                        
                        var placedFittings = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_PipeFitting)
                            .WhereElementIsNotElementType()
                            .ToList();
                        
                        var sb = new StringBuilder();
                        sb.AppendLine("ACCESORIOS DE TUBERÍA (FITTINGS)");
                        
                        if (fittingTypes.Any())
                        {
                            var groups = fittingTypes.GroupBy(f => f.Family.Name);
                            sb.AppendLine($"FAMILIAS DE ACCESORIOS:");
                            foreach (var group in groups.Take(10))
                            {
                                sb.AppendLine($"\n {group.Key}:");
                                // A family with 8 types lists 5 and then "... y 3 más". Families
                                // past the tenth are dropped with no notice.
                                foreach (var type in group.Take(5))
                                {
                                    sb.AppendLine($"• {type.Name}");
                                }
                                if (group.Count() > 5) sb.AppendLine($"... y {group.Count() - 5} más");
                            }
                        }
                        else
                        {
                            sb.AppendLine("No hay familias de accesorios cargadas.");
                            sb.AppendLine("Carga familias MEP para accesorios.");
                        }
                        
                        sb.AppendLine("\n ACCESORIOS EN EL MODELO:");
                        if (placedFittings.Any())
                        {
                            // Only the first 10 name groups are listed, while the total below
                            // still counts every placed fitting.
                            var groups = placedFittings.GroupBy(f => f.Name);
                            foreach (var group in groups.Take(10))
                            {
                                sb.AppendLine($"• {group.Key}: {group.Count()}");
                            }
                            sb.AppendLine($"\n Total: {placedFittings.Count} accesorios");
                        }
                        else
                        {
                            sb.AppendLine("No hay accesorios colocados.");
                        }
                        
                        sb.AppendLine("\n Los accesorios se insertan automáticamente");
                        sb.AppendLine("al conectar tuberías o manualmente.");
                        
                        return sb.ToString();
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Read-only report on pumps. Loaded pump types are mechanical-equipment symbols whose
        /// family or type name contains "pump" or "bomba", case-insensitive. Placed pumps are
        /// matched on the family name only, so a type matched only by its type name is listed but
        /// its instances are not counted. The report ends with manual placement steps.
        /// </summary>
        private async Task<CommandResult> CreatePumpsAsync(
            Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        
                        var pumpTypes = new FilteredElementCollector(doc)
                            .OfClass(typeof(FamilySymbol))
                            .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                            .Cast<FamilySymbol>()
                            .Where(fs => 
                                fs.Family.Name.ToLower().Contains("pump") || 
                                fs.Family.Name.ToLower().Contains("bomba") ||
                                fs.Name.ToLower().Contains("pump") ||
                                fs.Name.ToLower().Contains("bomba"))
                            .ToList();
                        
                        // The Cast requires every mechanical-equipment instance to be a
                        // FamilyInstance, so that Symbol can be read for the name match.
                        var placedPumps = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                            .WhereElementIsNotElementType()
                            .Cast<FamilyInstance>()
                            .Where(fi => 
                                fi.Symbol.Family.Name.ToLower().Contains("pump") || 
                                fi.Symbol.Family.Name.ToLower().Contains("bomba"))
                            .ToList();
                        
                        var sb = new StringBuilder();
                        sb.AppendLine("SISTEMA DE BOMBAS");
                        
                        if (pumpTypes.Any())
                        {
                            var groups = pumpTypes.GroupBy(p => p.Family.Name);
                            sb.AppendLine("TIPOS DE BOMBA DISPONIBLES:");
                            foreach (var group in groups)
                            {
                                sb.AppendLine($"\n {group.Key}:");
                                foreach (var pt in group)
                                {
                                    sb.AppendLine($"• {pt.Name}");
                                }
                            }
                        }
                        else
                        {
                            sb.AppendLine("No hay familias de bombas cargadas.");
                            sb.AppendLine("Carga familias de bombas desde la librería MEP.");
                        }
                        
                        sb.AppendLine("\n BOMBAS EN EL MODELO:");
                        if (placedPumps.Any())
                        {
                            // Placed pumps are grouped by type name, while available types above
                            // are grouped by family name.
                            var groups = placedPumps.GroupBy(p => p.Symbol.Name);
                            foreach (var group in groups)
                            {
                                sb.AppendLine($"• {group.Key}: {group.Count()}");
                            }
                            sb.AppendLine($"\n Total: {placedPumps.Count} bombas");
                        }
                        else
                        {
                            sb.AppendLine("No hay bombas colocadas.");
                        }
                        
                        sb.AppendLine("\n Para colocar una bomba:");
                        sb.AppendLine("1. Carga la familia de bomba deseada");
                        sb.AppendLine("2. Systems > Mechanical Equipment");
                        sb.AppendLine("3. Conecta a las tuberías de succión y descarga");
                        
                        return sb.ToString();
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Read-only report on tanks. Candidate types come from two categories: mechanical
        /// equipment matching "tank", "tanque", "cistern" or "reservoir" (plus type names with
        /// "tank"), and plumbing fixtures matching "tank", "tanque" or "heater". Placed tanks are
        /// counted only in mechanical equipment, by family name containing "tank" or "tanque". The
        /// report ends with a fixed list of common tank kinds.
        /// </summary>
        private async Task<CommandResult> CreateTanksAsync(
            Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        
                        var tankTypes = new FilteredElementCollector(doc)
                            .OfClass(typeof(FamilySymbol))
                            .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                            .Cast<FamilySymbol>()
                            .Where(fs => 
                                fs.Family.Name.ToLower().Contains("tank") || 
                                fs.Family.Name.ToLower().Contains("tanque") ||
                                fs.Family.Name.ToLower().Contains("cistern") ||
                                fs.Family.Name.ToLower().Contains("reservoir") ||
                                fs.Name.ToLower().Contains("tank"))
                            .ToList();
                        
                        var waterHeaterTypes = new FilteredElementCollector(doc)
                            .OfClass(typeof(FamilySymbol))
                            .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                            .Cast<FamilySymbol>()
                            .Where(fs => 
                                fs.Family.Name.ToLower().Contains("tank") || 
                                fs.Family.Name.ToLower().Contains("tanque") ||
                                fs.Family.Name.ToLower().Contains("heater"))
                            .ToList();
                        
                        // The two lists come from different categories, so no symbol can appear
                        // twice after the Concat.
                        var allTanks = tankTypes.Concat(waterHeaterTypes).ToList();
                        
                        // A placed "cistern" or "reservoir" family, or any plumbing-fixture water
                        // heater, is not counted here unless its family name also contains "tank"
                        // or "tanque".
                        var placedTanks = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                            .WhereElementIsNotElementType()
                            .Cast<FamilyInstance>()
                            .Where(fi => 
                                fi.Symbol.Family.Name.ToLower().Contains("tank") || 
                                fi.Symbol.Family.Name.ToLower().Contains("tanque"))
                            .ToList();
                        
                        var sb = new StringBuilder();
                        sb.AppendLine("TANQUES Y RESERVORIOS");
                        
                        if (allTanks.Any())
                        {
                            var groups = allTanks.GroupBy(t => t.Family.Name);
                            sb.AppendLine("TIPOS DE TANQUE DISPONIBLES:");
                            foreach (var group in groups)
                            {
                                sb.AppendLine($"\n {group.Key}:");
                                foreach (var tt in group)
                                {
                                    sb.AppendLine($"• {tt.Name}");
                                }
                            }
                        }
                        else
                        {
                            sb.AppendLine("No hay familias de tanques cargadas.");
                            sb.AppendLine("Carga familias de tanques desde la librería.");
                        }
                        
                        sb.AppendLine("\n TANQUES EN EL MODELO:");
                        if (placedTanks.Any())
                        {
                            var groups = placedTanks.GroupBy(t => t.Symbol.Name);
                            foreach (var group in groups)
                            {
                                sb.AppendLine($"• {group.Key}: {group.Count()}");
                            }
                            sb.AppendLine($"\n Total: {placedTanks.Count} tanques");
                        }
                        else
                        {
                            sb.AppendLine("No hay tanques colocados.");
                        }
                        
                        sb.AppendLine("\n Tipos de tanque comunes:");
                        sb.AppendLine("• Tanque hidroneumático");
                        sb.AppendLine("• Cisterna");
                        sb.AppendLine("• Tanque elevado");
                        sb.AppendLine("• Calentador de agua");
                        
                        return sb.ToString();
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Creates one sheet using the first title-block type in collector order. The sheet has a
        /// fixed name and a number built from the current time. A missing title block rolls back
        /// and returns a message.
        /// </summary>
        private async Task<CommandResult> CreateSheetsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        string result = "";

                        using (Transaction trans = new Transaction(doc, "Crear Hojas Sanitarias"))
                        {
                            trans.Start();

                            try
                            {
                                var titleblock = new FilteredElementCollector(doc)
                                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                                    .OfClass(typeof(FamilySymbol))
                                    .Cast<FamilySymbol>()
                                    .FirstOrDefault();

                                if (titleblock == null)
                                {
                                    trans.RollBack();
                                    return "No hay bloques de título disponibles.";
                                }

                                if (!titleblock.IsActive)
                                    titleblock.Activate();

                                ViewSheet sheet = ViewSheet.Create(doc, titleblock.Id);
                                sheet.Name = "Sanitaria - Planta";
                                // The number is "P-" plus hours, minutes and seconds. For example,
                                // 14:05:09 gives "P-140509". A second sheet made in the same
                                // second, or on another day at the same time when the first still
                                // exists, has a duplicate number, which throws; the catch then
                                // rolls back the new sheet.
                                sheet.SheetNumber = $"P-{DateTime.Now:HHmmss}";

                                result = $"Hoja sanitaria creada\n\nNombre: {sheet.Name}\nNúmero: {sheet.SheetNumber}";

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
        /// Creates one floor plan per level, in elevation order, named "Sanitaria - &lt;level&gt;".
        /// It uses the first floor-plan view family type and the first view template whose name
        /// suggests plumbing, and it sets the view discipline. Levels that already have a matching
        /// plan are skipped, and a failing level is logged without stopping the others. All views
        /// share one transaction.
        /// </summary>
        private async Task<CommandResult> CreatePlumbingViewsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        string result = "";
                        int created = 0;

                        using (Transaction trans = new Transaction(doc, "Crear Vistas Sanitarias"))
                        {
                            trans.Start();

                            try
                            {
                                // Only the first floor-plan ViewFamilyType is used. Without one,
                                // the transaction is rolled back before any level is processed.
                                var viewFamilyType = new FilteredElementCollector(doc)
                                    .OfClass(typeof(ViewFamilyType))
                                    .Cast<ViewFamilyType>()
                                    .FirstOrDefault(vft => vft.ViewFamily == ViewFamily.FloorPlan);

                                if (viewFamilyType == null)
                                {
                                    trans.RollBack();
                                    return "No se encontró tipo de vista de planta.";
                                }

                                var levels = new FilteredElementCollector(doc)
                                    .OfClass(typeof(Level))
                                    .Cast<Level>()
                                    .OrderBy(l => l.Elevation)
                                    .ToList();

                                // Picks the first view template whose lowercased name contains
                                // "plumb", "sanit" or "piping". If none exists, the views are
                                // created without a template.
                                var diciplineViewTemplate = new FilteredElementCollector(doc)
                                    .OfClass(typeof(View))
                                    .Cast<View>()
                                    .FirstOrDefault(v => 
                                        v.IsTemplate && 
                                        (v.Name.ToLower().Contains("plumb") || 
                                         v.Name.ToLower().Contains("sanit") ||
                                         v.Name.ToLower().Contains("piping")));

                                foreach (var level in levels)
                                {
                                    try
                                    {
                                        // The existing-plan test matches on level and on a name
                                        // containing "sanit" or "plumb". The new names "Sanitaria
                                        // - X" lowercase to contain "sanit", so running this again
                                        // on the same levels creates 0 views.
                                        var existingPlan = new FilteredElementCollector(doc)
                                            .OfClass(typeof(ViewPlan))
                                            .Cast<ViewPlan>()
                                            .FirstOrDefault(v => 
                                                v.GenLevel?.Id == level.Id &&
                                                (v.Name.ToLower().Contains("sanit") || v.Name.ToLower().Contains("plumb")));

                                        if (existingPlan != null)
                                            continue;

                                        var viewPlan = ViewPlan.Create(doc, viewFamilyType.Id, level.Id);
                                        // Plan names must be unique. If a view already has this
                                        // name on another level, the assignment throws, and that
                                        // level alone is logged and skipped.
                                        viewPlan.Name = $"Sanitaria - {level.Name}";

                                        if (diciplineViewTemplate != null)
                                        {
                                            viewPlan.ViewTemplateId = diciplineViewTemplate.Id;
                                        }

                                        // The discipline parameter is written only when it exists
                                        // and is editable. An assigned template can make it
                                        // read-only, and then the value the template gives is
                                        // kept.
                                        var discipline = viewPlan.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE);
                                        if (discipline != null && !discipline.IsReadOnly)
                                        {
                                            discipline.Set(16);
                                        }

                                        created++;
                                    }
                                    catch (Exception viewEx)
                                    {
                                        Diagnostics2.ErrorLogger.LogException("Chat", "PlumbingDiscipline.CreatePlumbingViewsAsync", "[PlumbingDiscipline] No se pudo crear una vista; se omite: " + viewEx.Message, viewEx);
                                    }
                                }

                                // Niveles procesados counts every level, including skipped and
                                // failed ones. For example, 4 levels with one existing plan give
                                // "creadas: 3" and "procesados: 4".
                                result = $"Vistas sanitarias creadas: {created}\n\n" +
                                         $"Niveles procesados: {levels.Count}\n" +
                                         $"Disciplina: Plomería";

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
        /// Creates a pipe schedule named with a time stamp, adds the first five schedulable fields
        /// in the order the definition returns them, and reports how many fields were added and how
        /// many pipes the project holds. A field that cannot be added is logged and skipped.
        /// </summary>
        private async Task<CommandResult> CreatePipeSchedulesAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        string result = "";

                        using (Transaction trans = new Transaction(doc, "Crear Tabla de Tuberías"))
                        {
                            trans.Start();

                            try
                            {
                                ViewSchedule schedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_PipeCurves));
                                // The second-level time stamp keeps names apart between runs. Two
                                // schedules made in the same second would collide, throw, and be
                                // rolled back.
                                schedule.Name = $"Tabla de Tuberías - {DateTime.Now:yyyyMMdd_HHmmss}";

                                ScheduleDefinition definition = schedule.Definition;
                                var fields = definition.GetSchedulableFields();
                                
                                int fieldsAdded = 0;
                                // Take(5) takes whichever fields come first; which columns appear
                                // is not chosen by name. fieldsAdded can be below 5 if some
                                // AddField calls throw or fewer fields exist.
                                foreach (var field in fields.Take(5))
                                {
                                    try
                                    {
                                        definition.AddField(field);
                                        fieldsAdded++;
                                    }
                                    catch (Exception fieldEx)
                                    {
                                        Diagnostics2.ErrorLogger.LogException("Chat", "PlumbingDiscipline.CreatePipeSchedulesAsync", "[PlumbingDiscipline] No se pudo agregar un campo al schedule; se omite: " + fieldEx.Message, fieldEx);
                                    }
                                }

                                // Counts pipe instances in the whole document, independent of what
                                // the schedule shows.
                                int pipeCount = new FilteredElementCollector(doc)
                                    .OfCategory(BuiltInCategory.OST_PipeCurves)
                                    .WhereElementIsNotElementType()
                                    .Count();

                                result = $"Tabla de tuberías creada\n\nNombre: {schedule.Name}\n" +
                                         $"Campos: {fieldsAdded}\n" +
                                         $"Tuberías en proyecto: {pipeCount}";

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
        /// Read-only: reports how many legend views exist and how many fixtures and pipes could
        /// appear in a legend, then gives the menu path for creating one by hand. No legend is
        /// created.
        /// </summary>
        private async Task<CommandResult> CreateLegendsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        
                        int fixtureCount = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                            .WhereElementIsNotElementType()
                            .Count();
                        
                        int pipeCount = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_PipeCurves)
                            .WhereElementIsNotElementType()
                            .Count();
                        
                        // Legend views are recognised by ViewType.Legend, counted over every View
                        // in the document.
                        int existingLegends = new FilteredElementCollector(doc)
                            .OfClass(typeof(View))
                            .Cast<View>()
                            .Where(v => v.ViewType == ViewType.Legend)
                            .Count();
                        
                        string message = $"LEYENDAS SANITARIAS\n\n" +
                                        $"Leyendas existentes: {existingLegends}\n\n" +
                                        $"Elementos disponibles para leyenda:\n" +
                                        $"Aparatos sanitarios: {fixtureCount}\n" +
                                        $"Tuberías: {pipeCount}\n\n" +
                                        $"Para crear leyenda: View > Legends > Legend\n" +
                                        $" Luego usa 'Legend Component' para agregar símbolos.";
                        
                        return message;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        // =====================================================
        // MÉTODOS ADICIONALES DE ANÁLISIS
        // =====================================================
        private async Task<CommandResult> AnalyzeWarningsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            // Filters the document's warnings to those whose lowercased description contains
            // "pipe", "plumb", "sanit", "drain" or "fixture". It shows their count, the project
            // total and up to 10 descriptions cut to 80 characters. It is read-only.
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        var warnings = doc.GetWarnings();
                        
                        // The keyword match is on the English-style description text only, so
                        // warnings phrased without these words are not counted as plumbing
                        // warnings.
                        var sanitaryWarnings = warnings.Where(w => 
                        {
                            var desc = w.GetDescriptionText().ToLower();
                            return desc.Contains("pipe") || 
                                   desc.Contains("plumb") || 
                                   desc.Contains("sanit") ||
                                   desc.Contains("drain") ||
                                   desc.Contains("fixture");
                        }).ToList();
                        
                        string result = $"ANÁLISIS DE WARNINGS SANITARIOS\n\n" +
                                        $"Warnings sanitarios: {sanitaryWarnings.Count}\n" +
                                        $"Total warnings proyecto: {warnings.Count}\n\n";
                        
                        if (sanitaryWarnings.Any())
                        {
                            result += "DETALLE:\n";
                            int index = 0;
                            foreach (var warning in sanitaryWarnings.Take(10))
                            {
                                index++;
                                var desc = warning.GetDescriptionText();
                                // Math.Min avoids reading past short texts, and "..." is always
                                // added. For example, a 120-character description shows its first
                                // 80 characters plus "...", and a 30-character one shows all 30
                                // plus "...".
                                result += $"{index}. {desc.Substring(0, Math.Min(80, desc.Length))}...\n";
                            }
                        }
                        else
                        {
                            result += "No se encontraron warnings sanitarios.";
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
        /// Sums the RBS_PIPE_FLOW_PARAM value, converted from internal cubic feet per second to
        /// GPM, over pipes whose value is above zero, and shows it converted to L/min. It is
        /// read-only.
        /// </summary>
        private async Task<CommandResult> AnalyzeFlowsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        
                        var pipes = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_PipeCurves)
                            .WhereElementIsNotElementType()
                            .Cast<Pipe>()
                            .ToList();
                        
                        double totalFlow = 0;
                        int pipesWithFlow = 0;
                        
                        foreach (var pipe in pipes)
                        {
                            var flowParam = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_FLOW_PARAM);
                            if (flowParam != null)
                            {
                                double flow = flowParam.AsDouble() * 448.831;
                                // Zero and negative flows count neither toward the sum nor toward
                                // "Tuberías con flujo". For example, flows of 5, 0 and 3 give a
                                // total of 8 from 2 pipes.
                                if (flow > 0)
                                {
                                    totalFlow += flow;
                                    pipesWithFlow++;
                                }
                            }
                        }
                        
                        // 3.78541 is litres per US gallon, applied to the sum shown as GPM. For
                        // example, 10.0 becomes 37.9 L/min.
                        double totalFlowLPM = totalFlow * 3.78541;
                        
                        return $"ANÁLISIS DE FLUJOS SANITARIOS\n\n" +
                               $"Tuberías en proyecto: {pipes.Count}\n" +
                               $"Tuberías con flujo: {pipesWithFlow}\n\n" +
                               $"FLUJO TOTAL:\n" +
                               $"• {totalFlow:F1} GPM\n" +
                               $"• {totalFlowLPM:F1} L/min\n\n" +
                               $"Revise los sistemas de agua para balance.";
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Sorts pipes by slope into three counts: at least 1 %, above 0 but under 1 %, and 0 or
        /// less. It is read-only.
        /// </summary>
        private async Task<CommandResult> AnalyzeSlopesAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        
                        var pipes = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_PipeCurves)
                            .WhereElementIsNotElementType()
                            .Cast<Pipe>()
                            .ToList();
                        
                        int correct = 0;
                        int low = 0;
                        int noSlope = 0;
                        
                        foreach (var pipe in pipes)
                        {
                            var slopeParam = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_SLOPE);
                            if (slopeParam != null)
                            {
                                // The parameter is a ratio, so multiplying by 100 gives percent.
                                // For example, 0.02 becomes 2.0 and counts as correct, 0.005
                                // becomes 0.5 and counts as low, and 0 counts as no slope. A pipe
                                // without the parameter is in none of the three counts, so they
                                // can add up to less than the number of pipes analysed.
                                double slope = slopeParam.AsDouble() * 100;
                                if (slope >= 1.0)
                                    correct++;
                                else if (slope > 0)
                                    low++;
                                else
                                    noSlope++;
                            }
                        }
                        
                        return $"ANÁLISIS DE PENDIENTES\n\n" +
                               $"Tuberías analizadas: {pipes.Count}\n\n" +
                               $"RESULTADOS:\n" +
                               $"Pendiente correcta (≥1%): {correct}\n" +
                               $"Pendiente baja (<1%): {low}\n" +
                               $"Sin pendiente: {noSlope}\n\n" +
                               $"Pendiente mínima recomendada: 1-2%";
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Builds a short report with the document title and the same three category counts and
        /// total as CountPlumbingElementsAsync. It is read-only.
        /// </summary>
        private async Task<CommandResult> GeneratePlumbingReportAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        
                        int fixtureCount = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_PlumbingFixtures);
                        int pipeCount = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_PipeCurves);
                        int fittingCount = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_PipeFitting);
                        
                        string report = $"=== REPORTE SANITARIO ===\n\n" +
                                       $"Proyecto: {doc.Title}\n\n" +
                                       $"ELEMENTOS:\n" +
                                       $"• Equipos sanitarios: {fixtureCount}\n" +
                                       $"• Tuberías: {pipeCount}\n" +
                                       $"• Accesorios: {fittingCount}\n\n" +
                                       $"Total: {fixtureCount + pipeCount + fittingCount}";
                        
                        return report;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        // =====================================================
        // EJECUCIÓN DE COMANDOS MODIFICAR
        // =====================================================
        public async Task<CommandResult> ExecuteModifyCommandAsync(
            string commandCode,
            Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            // This dispatcher has no try/catch of its own; each modify handler catches its own
            // exceptions and returns Fail.
            _cachedExternalEvent = externalEvent;

            switch (commandCode)
            {
                case "MODIFY_DIAMETER":
                    return await ModifyDiameterAsync(uiApp, eventHandler);
                
                case "MODIFY_ELEVATION":
                    return await ModifyElevationAsync(uiApp, eventHandler);
                
                case "MODIFY_TYPE":
                    return await ModifyTypeAsync(uiApp, eventHandler);
                
                case "MODIFY_DELETE":
                    return await DeleteElementsAsync(uiApp, eventHandler);
                
                default:
                    return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
            }
        }

        /// <summary>
        /// Lists the diameters of selected pipes in millimetres and inches without changing them,
        /// and tells the user to edit the Diameter property. An empty selection returns early.
        /// </summary>
        private async Task<CommandResult> ModifyDiameterAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        UIDocument uiDoc = app.ActiveUIDocument;
                        var selectedIds = uiDoc.Selection.GetElementIds();
                        
                        if (!selectedIds.Any())
                        {
                            return "Selecciona tuberías primero.";
                        }
                        
                        var sb = new StringBuilder();
                        int count = 0;
                        
                        // Take(10) is applied before the category test, so if the first 10
                        // selected elements are not pipes, nothing is listed even when later ones
                        // are.
                        foreach (var id in selectedIds.Take(10))
                        {
                            var elem = doc.GetElement(id);
                            // The category id is compared as an integer with the pipe-curves
                            // value, so fittings, accessories and fixtures in the selection are
                            // skipped.
                            if (elem.Category != null && ModelExtensions.ElementIdToInt(elem.Category.Id) == (int)BuiltInCategory.OST_PipeCurves)
                            {
                                var diameterParam = elem.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                                if (diameterParam != null)
                                {
                                    // The diameter is stored in internal feet: ×12 gives inches,
                                    // and ×25.4 gives millimetres. For example, 0.08333 ft becomes
                                    // 1.00" and Ø25mm.
                                    double diameterInches = diameterParam.AsDouble() * 12;
                                    double diameterMM = diameterInches * 25.4;
                                    sb.AppendLine($"• Tubería {++count}: Ø{diameterMM:F0}mm ({diameterInches:F2}\")");
                                }
                            }
                        }
                        
                        return $"DIÁMETROS DE TUBERÍAS SELECCIONADAS\n\n" +
                               $"{sb}\n" +
                               $"Modifica el parámetro 'Diameter' en Propiedades.";
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Lists the level offset of selected pipes in metres without changing it, and tells the
        /// user to edit Offset from Level. The same first-10, pipes-only filtering as the diameter
        /// report applies.
        /// </summary>
        private async Task<CommandResult> ModifyElevationAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        UIDocument uiDoc = app.ActiveUIDocument;
                        var selectedIds = uiDoc.Selection.GetElementIds();
                        
                        if (!selectedIds.Any())
                        {
                            return "Selecciona tuberías primero.";
                        }
                        
                        var sb = new StringBuilder();
                        int count = 0;
                        
                        foreach (var id in selectedIds.Take(10))
                        {
                            var elem = doc.GetElement(id);
                            if (elem.Category != null && ModelExtensions.ElementIdToInt(elem.Category.Id) == (int)BuiltInCategory.OST_PipeCurves)
                            {
                                var offsetParam = elem.get_Parameter(BuiltInParameter.RBS_OFFSET_PARAM);
                                if (offsetParam != null)
                                {
                                    // The offset is stored in internal feet. For example, 9.843 ft
                                    // × 0.3048 gives 3.000m.
                                    double offsetM = offsetParam.AsDouble() * 0.3048;
                                    sb.AppendLine($"• Tubería {++count}: Offset {offsetM:F3}m");
                                }
                            }
                        }
                        
                        return $"ELEVACIONES DE TUBERÍAS SELECCIONADAS\n\n" +
                               $"{sb}\n" +
                               $"Modifica 'Offset from Level' en Propiedades.";
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Lists the current type name of up to 5 selected elements, of any category, and tells the
        /// user to use the Type Selector. Nothing is changed.
        /// </summary>
        private async Task<CommandResult> ModifyTypeAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        UIDocument uiDoc = app.ActiveUIDocument;
                        var selectedIds = uiDoc.Selection.GetElementIds();
                        
                        if (!selectedIds.Any())
                        {
                            return "Selecciona elementos sanitarios primero.";
                        }
                        
                        var sb = new StringBuilder();
                        
                        foreach (var id in selectedIds.Take(5))
                        {
                            var elem = doc.GetElement(id);
                            var typeId = elem.GetTypeId();
                            
                            // Elements without a type, such as those returning InvalidElementId,
                            // are left out of the list but still count in the total shown.
                            if (typeId != ElementId.InvalidElementId)
                            {
                                var type = doc.GetElement(typeId);
                                sb.AppendLine($"• {elem.Name}: {type?.Name ?? "Sin tipo"}");
                            }
                        }
                        
                        return $"Elementos seleccionados: {selectedIds.Count}\n\n" +
                               $"Tipos actuales:\n{sb}\n" +
                               $"Usa Type Selector para cambiar el tipo.";
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Deletes every selected element, of any category and with no limit, inside one
        /// transaction. Each delete that throws is logged and skipped, and the transaction is
        /// committed whatever the count.
        /// </summary>
        private async Task<CommandResult> DeleteElementsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp, _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        UIDocument uiDoc = app.ActiveUIDocument;
                        var selectedIds = uiDoc.Selection.GetElementIds();
                        
                        if (!selectedIds.Any())
                        {
                            return "Selecciona elementos a eliminar primero.";
                        }
                        
                        int count = 0;
                        
                        using (Transaction trans = new Transaction(doc, "Eliminar Elementos Sanitarios"))
                        {
                            trans.Start();
                            
                            // count includes only selected ids whose Delete call returned without
                            // throwing. Elements Revit removes along with them are not counted,
                            // and an id already removed as a dependent of an earlier one may throw
                            // and be logged here.
                            foreach (var id in selectedIds)
                            {
                                try
                                {
                                    doc.Delete(id);
                                    count++;
                                }
                                catch (Exception delEx)
                                {
                                    Diagnostics2.ErrorLogger.LogException("Chat", "PlumbingDiscipline.DeleteElementsAsync", "[PlumbingDiscipline] No se pudo eliminar un elemento; se omite: " + delEx.Message, delEx);
                                }
                            }
                            
                            // Commit is reached even when every delete failed; there is no
                            // rollback path, so partial deletions are always kept.
                            trans.Commit();
                        }
                        
                        return $"Elementos eliminados: {count}\n\nOperación completada.";
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }
    }
}
