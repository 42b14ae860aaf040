/*
 * Answers electrical chat commands against the active Revit model by routing each command code
 * from four menus (create, document, analyze, modify) to a private handler. Every public entry
 * point first stores the external event it receives in _cachedExternalEvent, and most handlers
 * read that field instead of taking the event as a parameter, so an entry point must run before
 * its handlers. Each handler puts its model work in a lambda passed to
 * RevitElementHelpers.ExecuteRevitActionAsync, and the string the lambda returns becomes the chat
 * reply. Changes to the model happen inside a named Transaction, which is committed on success and
 * rolled back on a caught exception, while report-only handlers read the model without one.
 */
#nullable disable
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MelmeBex.Helpers;
namespace MelmeBex.Helpers.Chat
{
        /// <summary>
        /// Disciplina ELÉCTRICO - Todos los comandos funcionales para MEP Eléctrico
        /// </summary>
        public class ElectricalDiscipline : IDisciplineHandler
        {
                /// <summary>
                /// Holds the event from the most recent Execute...CommandAsync call, because every
                /// entry point overwrites it before dispatching. The document, analyze and modify
                /// handlers and CreateEquipmentAsync pass this field to the helper, so they depend
                /// on an entry point having set it first.
                /// </summary>
                private ExternalEvent _cachedExternalEvent;
                /// <summary>
                /// Display name of the discipline, in Spanish like the rest of the user-facing
                /// text; DisciplineCode below is the upper-case identifier.
                /// </summary>
                public string DisciplineName => "Eléctricas";
                public string DisciplineCode => "ELECTRICAL";

                #region Listas de comandos

                /// <summary>
                /// Create-group menu entries: Label is the Spanish text shown to the user and Code
                /// is the key matched by the switch in ExecuteCreateCommandAsync. Every code listed
                /// here has a case there, and an entry added without a matching case falls to the
                /// 'not available' failure.
                /// </summary>
                public (string, string)[] GetCreateOptions()
                {
                        return new[]
                        {
                                ("Circuitos", "CREATE_CIRCUITS"),
                                ("Tableros", "CREATE_PANELS"),
                                ("Luminarias", "CREATE_FIXTURES"),
                                ("Tomacorrientes", "CREATE_OUTLETS"),
                                ("Interruptores", "CREATE_SWITCHES"),
                                ("Equipos eléctricos", "CREATE_EQUIPMENT"),
                                ("Bandejas portacables", "CREATE_CABLE_TRAYS"),
                                ("Tuberías eléctricas", "CREATE_CONDUITS")
                        };
                }

                /// <summary>
                /// Document-group menu; every code matches a case in ExecuteDocumentCommandAsync,
                /// which also accepts aliases such as TAG_OUTLETS, TAG_SWITCHES and DIM_LIGHTING
                /// that this list does not offer.
                /// </summary>
                public (string, string)[] GetDocumentOptions()
                {
                        return new[]
                        {
                                ("Colocar hojas", "DOC_SHEETS"),
                                ("Etiquetar luminarias", "DOC_TAG_FIXTURES"),
                                ("Etiquetar tableros", "DOC_TAG_PANELS"),
                                ("Crear vistas eléctricas", "DOC_CREATE_VIEWS"),
                                ("Tablas de circuitos", "DOC_CIRCUIT_SCHEDULES"),
                                ("Tablas de paneles", "DOC_PANEL_SCHEDULES")
                        };
                }

                /// <summary>
                /// Analyze-group menu; only the fixture count and the electrical report read the
                /// model, while the warnings, loads and circuits entries return fixed guidance
                /// text.
                /// </summary>
                public (string, string)[] GetAnalyzeOptions()
                {
                        return new[]
                        {
                                ("Verificar warnings", "ANALYZE_WARNINGS"),
                                ("Calcular cargas", "ANALYZE_LOADS"),
                                ("Contar luminarias", "ANALYZE_COUNT_FIXTURES"),
                                ("Verificar circuitos", "ANALYZE_CIRCUITS"),
                                ("Generar reporte eléctrico", "ANALYZE_REPORT")
                        };
                }

                /// <summary>
                /// Modify-group menu; only the delete entry changes the model, while the type,
                /// voltage and renumber entries read current values and tell the user where to edit
                /// them.
                /// </summary>
                public (string, string)[] GetModifyOptions()
                {
                        return new[]
                        {
                                ("Cambiar tipo", "MODIFY_TYPE"),
                                ("Ajustar voltaje", "MODIFY_VOLTAGE"),
                                ("Renumerar circuitos", "MODIFY_RENUMBER"),
                                ("Eliminar", "MODIFY_DELETE")
                        };
                }
                #endregion

                /// <summary>
                /// Sends a create command code to its handler. The handlers take their inputs from
                /// the active document, the current selection and point picks.
                /// CREATE_ELECTRICAL_PLANS is also accepted here and reuses the view-creation
                /// handler from the document group.
                /// </summary>
                public async Task<CommandResult> ExecuteCreateCommandAsync(
                        string commandCode,
                        Dictionary<string, object> parameters,
                        UIApplication uiApp,
                        ExternalEvent externalEvent,
                        RevitExternalEventHandler eventHandler)
                {
                        // Stored before the switch so that handlers reading the cached field, such
                        // as CreateEquipmentAsync and CreateElectricalViewsAsync, see this call's
                        // event.
                        _cachedExternalEvent = externalEvent;
                        // Any exception a handler lets escape is turned here into a failed result
                        // that carries the exception.
                        try
                        {
                                switch (commandCode)
                                {
                                        case "CREATE_FIXTURES":
                                                return await CreateFixturesAsync(parameters, uiApp, externalEvent, eventHandler);
                                        case "CREATE_OUTLETS":
                                                return await CreateOutletsAsync(parameters, uiApp, externalEvent, eventHandler);
                                        case "CREATE_SWITCHES":
                                                return await CreateSwitchesAsync(parameters, uiApp, externalEvent, eventHandler);
                                        case "CREATE_PANELS":
                                                return await CreatePanelsAsync(parameters, uiApp, externalEvent, eventHandler);
                                        case "CREATE_EQUIPMENT":
                                                return await CreateEquipmentAsync(parameters, uiApp, externalEvent, eventHandler);
                                        case "CREATE_CIRCUITS":
                                                return await CreateCircuitsAsync(parameters, uiApp, externalEvent, eventHandler);
                                        case "CREATE_CABLE_TRAYS":
                                                return await CreateCableTraysAsync(parameters, uiApp, externalEvent, eventHandler);
                                        case "CREATE_CONDUITS":
                                                return await CreateConduitsAsync(parameters, uiApp, externalEvent, eventHandler);
                                        case "CREATE_ELECTRICAL_PLANS":
                                                return await CreateElectricalViewsAsync(uiApp, eventHandler);
                                        default:
                                                // Unknown codes fail at once without touching the
                                                // model.
                                                return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
                                }
                        }
                        catch (System.Exception ex)
                        {
                                return CommandResult.Fail($"Error ejecutando {commandCode}: {ex.Message}", ex);
                        }
                }

                /// <summary>
                /// Places one lighting fixture at a point the user picks, using the first
                /// lighting-fixture family type in the document. The lambda returns a message on
                /// every path: placement details, a missing-type hint, a cancellation notice or an
                /// 'Error:' text. All of these come back wrapped in CommandResult.Ok; only an
                /// exception that escapes the helper call becomes a failure.
                /// </summary>
                private async Task<CommandResult> CreateFixturesAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, externalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        var uidoc = app.ActiveUIDocument;
                                        string message = "";

                                        // The transaction opens before the type lookup and the
                                        // pick, so activating the symbol and placing the instance
                                        // share one undo step; every early exit rolls it back
                                        // before returning.
                                        using (var transaction = new Transaction(doc, "Crear Luminarias"))
                                        {
                                                transaction.Start();
                                                try
                                                {
                                                        // OfClass(FamilySymbol) keeps loadable family types
                                                        // of the lighting-fixture category as candidates.
                                                        var fixtureTypes = new FilteredElementCollector(doc)
                                                            .OfCategory(BuiltInCategory.OST_LightingFixtures)
                                                            .OfClass(typeof(FamilySymbol))
                                                            .Cast<FamilySymbol>();

                                                        // No type is chosen by meaning: FirstOrDefault takes
                                                        // whichever symbol the collector yields first, so
                                                        // when several fixture families are loaded, the
                                                        // placed type depends on collector order.
                                                        var fixtureType = fixtureTypes.FirstOrDefault();
                                                        if (fixtureType == null)
                                                        {
                                                                message = "No hay tipos de luminaria disponibles.\n\nCarga una familia de luminaria.";
                                                                // Rolled back before the early return so the
                                                                // transaction closes with no changes.
                                                                transaction.RollBack();
                                                                return message;
                                                        }

                                                        // Revit requires a family symbol to be active before
                                                        // instances of it are placed, and activation changes
                                                        // the model, so it has to run inside the
                                                        // transaction.
                                                        if (!fixtureType.IsActive)
                                                                fixtureType.Activate();

                                                        // Uses the level tied to the active view; views
                                                        // without one, such as 3D views or sheets, fall back
                                                        // to the first level that GetAllLevels returns.
                                                        var level = doc.ActiveView.GenLevel ?? RevitElementHelpers.GetAllLevels(doc).FirstOrDefault();
                                                        // The pick happens while the transaction is open; a
                                                        // null point counts as the user cancelling, and
                                                        // nothing is placed.
                                                        var origin = RevitElementHelpers.PickPoint(uidoc, "Selecciona ubicación de la luminaria");

                                                        if (origin == null)
                                                        {
                                                                message = "Operación cancelada.";
                                                                transaction.RollBack();
                                                                return message;
                                                        }

                                                        // NonStructural places an ordinary family instance
                                                        // at the picked point on the chosen level.
                                                        var fixture = doc.Create.NewFamilyInstance(origin, fixtureType, level, StructuralType.NonStructural);

                                                        // Only X and Y of the pick are reported, each passed
                                                        // through FeetToMeters and formatted to two
                                                        // decimals; the elevation is not shown.
                                                        message = $"Luminaria creada exitosamente\n" +
                                                                             $"Tipo: {fixtureType.Name}\n" +
                                                                             $"Nivel: {level.Name}\n" +
                                                                             $"Ubicación: X={RevitElementHelpers.FeetToMeters(origin.X):F2}m, Y={RevitElementHelpers.FeetToMeters(origin.Y):F2}m";

                                                        // Committed only after the message is built, so a
                                                        // failure while building the text still rolls back
                                                        // the placement.
                                                        transaction.Commit();
                                                }
                                                catch (System.Exception ex)
                                                {
                                                        // Any failure after Start, including one during
                                                        // placement, is returned as text and the transaction
                                                        // is rolled back, so no partial change remains.
                                                        message = $"Error: {ex.Message}";
                                                        transaction.RollBack();
                                                }
                                        }

                                        return message;
                                });

                                // The message is wrapped as a success even when it holds an error
                                // or cancellation text, so a caller can tell these cases apart
                                // only by reading the message.
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex)
                        {
                                // Reached only for exceptions thrown outside the lambda's inner
                                // try, or by the helper call itself.
                                return CommandResult.Fail($"Error: {ex.Message}", ex);
                        }
                }

                /// <summary>
                /// Same flow as CreateFixturesAsync but looks up types in the electrical-fixtures
                /// category, which this class uses for outlets; each call places one outlet at the
                /// picked point.
                /// </summary>
                private async Task<CommandResult> CreateOutletsAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, externalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        var uidoc = app.ActiveUIDocument;
                                        string message = "";

                                        // The transaction name gives this placement its own entry
                                        // in Revit's undo list.
                                        using (var transaction = new Transaction(doc, "Crear Tomacorrientes"))
                                        {
                                                transaction.Start();
                                                try
                                                {
                                                        var outletTypes = new FilteredElementCollector(doc)
                                                            .OfCategory(BuiltInCategory.OST_ElectricalFixtures)
                                                            .OfClass(typeof(FamilySymbol))
                                                            .Cast<FamilySymbol>();

                                                        // Again the first symbol in collector order is used;
                                                        // when no electrical-fixture types are loaded, the
                                                        // user is told to load one and the model is left
                                                        // unchanged.
                                                        var outletType = outletTypes.FirstOrDefault();
                                                        if (outletType == null)
                                                        {
                                                                message = "No hay tipos de tomacorriente disponibles.\n\nCarga una familia de tomacorriente.";
                                                                transaction.RollBack();
                                                                return message;
                                                        }

                                                        if (!outletType.IsActive)
                                                                outletType.Activate();

                                                        var level = doc.ActiveView.GenLevel ?? RevitElementHelpers.GetAllLevels(doc).FirstOrDefault();
                                                        var origin = RevitElementHelpers.PickPoint(uidoc, "Selecciona ubicación del tomacorriente");

                                                        if (origin == null)
                                                        {
                                                                message = "Operación cancelada.";
                                                                transaction.RollBack();
                                                                return message;
                                                        }

                                                        var outlet = doc.Create.NewFamilyInstance(origin, outletType, level, StructuralType.NonStructural);

                                                        message = $"Tomacorriente creado exitosamente\n" +
                                                                             $"Tipo: {outletType.Name}\n" +
                                                                             $"Nivel: {level.Name}\n" +
                                                                             $"Ubicación: X={RevitElementHelpers.FeetToMeters(origin.X):F2}m, Y={RevitElementHelpers.FeetToMeters(origin.Y):F2}m";

                                                        // As in the other placement handlers, the commit
                                                        // comes last, so every step before it is undone if
                                                        // anything throws.
                                                        transaction.Commit();
                                                }
                                                catch (System.Exception ex)
                                                {
                                                        message = $"Error: {ex.Message}";
                                                        transaction.RollBack();
                                                }
                                        }

                                        return message;
                                });

                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex)
                        {
                                return CommandResult.Fail($"Error: {ex.Message}", ex);
                        }
                }

                /// <summary>
                /// Places one switch. Its type comes from the lighting-devices category, the same
                /// category that TagSwitchesAsync and CountFixturesAsync treat as switches.
                /// </summary>
                private async Task<CommandResult> CreateSwitchesAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, externalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        var uidoc = app.ActiveUIDocument;
                                        string message = "";

                                        using (var transaction = new Transaction(doc, "Crear Interruptores"))
                                        {
                                                transaction.Start();
                                                try
                                                {
                                                        // A switch family saved under a category other than
                                                        // lighting devices is not found by this collector,
                                                        // and the handler reports that no switch types are
                                                        // available.
                                                        var switchTypes = new FilteredElementCollector(doc)
                                                            .OfCategory(BuiltInCategory.OST_LightingDevices)
                                                            .OfClass(typeof(FamilySymbol))
                                                            .Cast<FamilySymbol>();

                                                        var switchType = switchTypes.FirstOrDefault();
                                                        if (switchType == null)
                                                        {
                                                                message = "No hay tipos de interruptor disponibles.\n\nCarga una familia de interruptor.";
                                                                transaction.RollBack();
                                                                return message;
                                                        }

                                                        if (!switchType.IsActive)
                                                                switchType.Activate();

                                                        var level = doc.ActiveView.GenLevel ?? RevitElementHelpers.GetAllLevels(doc).FirstOrDefault();
                                                        var origin = RevitElementHelpers.PickPoint(uidoc, "Selecciona ubicación del interruptor");

                                                        if (origin == null)
                                                        {
                                                                message = "Operación cancelada.";
                                                                transaction.RollBack();
                                                                return message;
                                                        }

                                                        // The instance is needed only to be placed; the
                                                        // message is built from the type, the level and the
                                                        // picked point.
                                                        var sw = doc.Create.NewFamilyInstance(origin, switchType, level, StructuralType.NonStructural);

                                                        message = $"Interruptor creado exitosamente\n" +
                                                                             $"Tipo: {switchType.Name}\n" +
                                                                             $"Nivel: {level.Name}\n" +
                                                                             $"Ubicacion: X={RevitElementHelpers.FeetToMeters(origin.X):F2}m, Y={RevitElementHelpers.FeetToMeters(origin.Y):F2}m";

                                                        transaction.Commit();
                                                }
                                                catch (System.Exception ex)
                                                {
                                                        message = $"Error: {ex.Message}";
                                                        transaction.RollBack();
                                                }
                                        }

                                        return message;
                                });

                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex)
                        {
                                return CommandResult.Fail($"Error: {ex.Message}", ex);
                        }
                }

                /// <summary>
                /// Places one panel using the first symbol of the electrical-equipment category.
                /// CreateEquipmentAsync lists that same category, TagPanelsAsync tags it and
                /// CreatePanelSchedulesAsync lists it, so any equipment family in the category can
                /// be the one placed here.
                /// </summary>
                private async Task<CommandResult> CreatePanelsAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, externalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        var uidoc = app.ActiveUIDocument;
                                        string message = "";

                                        using (var transaction = new Transaction(doc, "Crear Tableros"))
                                        {
                                                transaction.Start();
                                                try
                                                {
                                                        var panelTypes = new FilteredElementCollector(doc)
                                                            .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                                                            .OfClass(typeof(FamilySymbol))
                                                            .Cast<FamilySymbol>();

                                                        var panelType = panelTypes.FirstOrDefault();
                                                        // When no equipment types are loaded, the
                                                        // transaction is rolled back and the hint to load a
                                                        // panel family is returned.
                                                        if (panelType == null)
                                                        {
                                                                message = "No hay tipos de tablero disponibles.\n\nCarga una familia de tablero eléctrico.";
                                                                transaction.RollBack();
                                                                return message;
                                                        }

                                                        if (!panelType.IsActive)
                                                                panelType.Activate();

                                                        var level = doc.ActiveView.GenLevel ?? RevitElementHelpers.GetAllLevels(doc).FirstOrDefault();
                                                        var origin = RevitElementHelpers.PickPoint(uidoc, "Selecciona ubicacion del tablero");

                                                        if (origin == null)
                                                        {
                                                                message = "Operacion cancelada.";
                                                                transaction.RollBack();
                                                                return message;
                                                        }

                                                        var panel = doc.Create.NewFamilyInstance(origin, panelType, level, StructuralType.NonStructural);

                                                        message = $"Tablero creado exitosamente\n" +
                                                                             $"Tipo: {panelType.Name}\n" +
                                                                             $"Nivel: {level.Name}\n" +
                                                                             $"Ubicacion: X={RevitElementHelpers.FeetToMeters(origin.X):F2}m, Y={RevitElementHelpers.FeetToMeters(origin.Y):F2}m";

                                                        transaction.Commit();
                                                }
                                                catch (System.Exception ex)
                                                {
                                                        message = $"Error: {ex.Message}";
                                                        transaction.RollBack();
                                                }
                                        }

                                        return message;
                                });

                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex)
                        {
                                return CommandResult.Fail($"Error: {ex.Message}", ex);
                        }
                }

                /// <summary>
                /// Despite the create code, nothing is placed. It lists the electrical-equipment
                /// types loaded, grouped by family, and the placed instances counted by name, then
                /// gives the chat phrase for creating one. It only reads, so no transaction is
                /// opened, and it passes the cached event, which after ExecuteCreateCommandAsync is
                /// the same event as its externalEvent argument.
                /// </summary>
                private async Task<CommandResult> CreateEquipmentAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        var uidoc = app.ActiveUIDocument;

                                        var sb = new StringBuilder();
                                        // The list is materialized because it is both tested for
                                        // emptiness and grouped below.
                                        var equipmentTypes = new FilteredElementCollector(doc)
                                            .OfClass(typeof(FamilySymbol))
                                            .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                                            .Cast<FamilySymbol>()
                                            .ToList();

                                        // An empty list returns only the loading hint and skips
                                        // both listings.
                                        if (!equipmentTypes.Any())
                                        {
                                                return "No se encontraron familias de equipos eléctricos cargadas.\n\n" +
                                                               " Acciones sugeridas:\n" +
                                                               "• Cargar familias de equipos eléctricos (Transformadores, UPS, etc.)\n" +
                                                               "• Las familias deben estar en categoría 'Electrical Equipment'";
                                        }

                                        sb.AppendLine("EQUIPOS ELÉCTRICOS DISPONIBLES");

                                        // Grouping by family name puts each family's types under
                                        // one heading, and headings appear in the order each
                                        // family first occurs in the collector.
                                        var groupedByFamily = equipmentTypes.GroupBy(e => e.Family.Name);
                                        foreach (var group in groupedByFamily)
                                        {
                                                sb.AppendLine($"{group.Key}:");
                                                foreach (var eq in group)
                                                {
                                                        sb.AppendLine($"• {eq.Name}");
                                                }
                                                sb.AppendLine();
                                        }

                                        // WhereElementIsNotElementType keeps only placed
                                        // instances, so this section counts what is in the model
                                        // rather than what is loaded.
                                        var placedEquipment = new FilteredElementCollector(doc)
                                            .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                                            .WhereElementIsNotElementType()
                                            .ToList();

                                        sb.AppendLine("EQUIPOS EN EL MODELO:");
                                        if (placedEquipment.Any())
                                        {
                                                // Instances whose Name text matches share one line;
                                                // for example, three instances named 'Panel A'
                                                // produce '• Panel A: 3'.
                                                var grouped = placedEquipment.GroupBy(e => e.Name);
                                                foreach (var group in grouped)
                                                {
                                                        sb.AppendLine($"• {group.Key}: {group.Count()}");
                                                }
                                        }
                                        else
                                        {
                                                sb.AppendLine("No hay equipos colocados.");
                                        }

                                        sb.AppendLine("\n Para crear un equipo:");
                                        sb.AppendLine("'Crear equipo [nombre del tipo]'");

                                        return sb.ToString();
                                });

                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex)
                        {
                                return CommandResult.Fail($"Error: {ex.Message}", ex);
                        }
                }

                // ==================== DOCUMENTAR ====================

                public async Task<CommandResult> ExecuteDocumentCommandAsync(string commandCode, Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
                {
                        // Stores the event for the document handlers, none of which receive it as
                        // a parameter.
                        _cachedExternalEvent = externalEvent;
                        try
                        {
                                // Several codes share a handler: the DOC_ menu codes and the TAG_
                                // aliases reach identical behaviour.
                                switch (commandCode)
                                {
                                        case "DOC_SHEETS": return await CreateSheetsAsync(uiApp, eventHandler);
                                        case "DOC_TAG_FIXTURES":
                                        case "TAG_LIGHTING_FIXTURES":
                                                return await TagFixturesAsync(uiApp, eventHandler);
                                        case "DOC_TAG_PANELS":
                                        case "TAG_ELECTRICAL_PANELS":
                                        case "TAG_PANELS":
                                                return await TagPanelsAsync(uiApp, eventHandler);
                                        case "TAG_ELECTRICAL_FIXTURES":
                                        case "TAG_OUTLETS":
                                                return await TagElectricalFixturesAsync(uiApp, eventHandler);
                                        case "TAG_SWITCHES":
                                                return await TagSwitchesAsync(uiApp, eventHandler);
                                        case "DIM_LIGHTING":
                                                return await DimensionLightingAsync(uiApp, eventHandler);
                                        case "DOC_CREATE_VIEWS": return await CreateElectricalViewsAsync(uiApp, eventHandler);
                                        case "DOC_CIRCUIT_SCHEDULES": return await CreateCircuitSchedulesAsync(uiApp, eventHandler);
                                        case "DOC_PANEL_SCHEDULES": return await CreatePanelSchedulesAsync(uiApp, eventHandler);
                                        default: return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
                                }
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                /// <summary>
                /// Adds a category tag to every lighting fixture visible in the active view, with
                /// each tag head at the fixture's insertion point and no leader. Fixtures whose
                /// Location is not a point count toward the total but are not tagged, and a fixture
                /// whose tag creation throws is logged and skipped, so the tagged count can be
                /// lower than the total. Existing tags are not checked, so running the command
                /// again tags the same fixtures again.
                /// </summary>
                private async Task<CommandResult> TagFixturesAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                // Passes the cached event because the document handlers receive
                                // only the application and the handler.
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        int tagged = 0; string message = "";
                                        using (var t = new Transaction(doc, "Etiquetar Luminarias"))
                                        {
                                                t.Start();
                                                try
                                                {
                                                        // The view-scoped collector returns only fixtures
                                                        // visible in the active view, and the Cast runs
                                                        // inside the transaction's try, so a failure while
                                                        // building the list rolls back the whole command.
                                                        var fixtures = new FilteredElementCollector(doc, doc.ActiveView.Id)
                                                            .OfCategory(BuiltInCategory.OST_LightingFixtures)
                                                            .WhereElementIsNotElementType().Cast<FamilyInstance>().ToList();
                                                        foreach (var fixture in fixtures)
                                                        {
                                                                try
                                                                {
                                                                        var location = (fixture.Location as LocationPoint)?.Point;
                                                                        if (location != null)
                                                                        {
                                                                                // TM_ADDBY_CATEGORY uses the tag family loaded for
                                                                                // the element's category, and the false argument
                                                                                // creates the tag without a leader.
                                                                                IndependentTag.Create(doc, doc.ActiveView.Id, new Reference(fixture), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, location);
                                                                                tagged++;
                                                                        }
                                                                }
                                                                catch (System.Exception ex)
                                                                {
                                                                        // Failures are logged and swallowed one element at a
                                                                        // time, so one bad fixture does not roll back the
                                                                        // tags already made in this transaction.
                                                                        Diagnostics2.ErrorLogger.LogException("Chat", "ElectricalDiscipline.TagFixturesAsync", $"[ElectricalDiscipline] No se pudo etiquetar un elemento eléctrico; se omite: {ex.Message}", ex);
                                                                }
                                                        }
                                                        // The total counts every fixture in the view,
                                                        // including skipped ones; for example, 12 fixtures
                                                        // with 2 failures report 10 tagged out of 12.
                                                        message = $"Luminarias etiquetadas: {tagged}\n" +
                                                                             $"Total de luminarias: {fixtures.Count}\n" +
                                                                             $"Vista: {doc.ActiveView.Name}";
                                                        t.Commit();
                                                }
                                                catch (System.Exception ex) { message = $"Error: {ex.Message}"; t.RollBack(); }
                                        }
                                        return message;
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                /// <summary>
                /// Same tagging loop as TagFixturesAsync, applied to electrical-equipment elements
                /// visible in the active view. The results are not cast to FamilyInstance, so every
                /// non-type element of the category is considered, and those without a point
                /// location are left untagged.
                /// </summary>
                private async Task<CommandResult> TagPanelsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        int tagged = 0; string message = "";
                                        using (var t = new Transaction(doc, "Etiquetar Tableros"))
                                        {
                                                t.Start();
                                                try
                                                {
                                                        var panels = new FilteredElementCollector(doc, doc.ActiveView.Id)
                                                            .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                                                            .WhereElementIsNotElementType().ToList();
                                                        foreach (var panel in panels)
                                                        {
                                                                try
                                                                {
                                                                        var location = (panel.Location as LocationPoint)?.Point;
                                                                        if (location != null)
                                                                        {
                                                                                IndependentTag.Create(doc, doc.ActiveView.Id, new Reference(panel), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, location);
                                                                                tagged++;
                                                                        }
                                                                }
                                                                catch (System.Exception ex)
                                                                {
                                                                        Diagnostics2.ErrorLogger.LogException("Chat", "ElectricalDiscipline.TagPanelsAsync", $"[ElectricalDiscipline] No se pudo etiquetar un elemento eléctrico; se omite: {ex.Message}", ex);
                                                                }
                                                        }
                                                        message = $"Tableros etiquetados: {tagged}\n" +
                                                                             $"Total de tableros: {panels.Count}\n" +
                                                                             $"Vista: {doc.ActiveView.Name}";
                                                        t.Commit();
                                                }
                                                catch (System.Exception ex) { message = $"Error: {ex.Message}"; t.RollBack(); }
                                        }
                                        return message;
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                /// <summary>
                /// Tags elements of the electrical-fixtures category in the active view, the
                /// category this class uses for outlets, with the same point-location rule, no
                /// leader and per-element logging as the other tagging handlers. Both
                /// TAG_ELECTRICAL_FIXTURES and TAG_OUTLETS reach it.
                /// </summary>
                private async Task<CommandResult> TagElectricalFixturesAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        int tagged = 0; string message = "";
                                        using (var t = new Transaction(doc, "Etiquetar Tomacorrientes"))
                                        {
                                                t.Start();
                                                try
                                                {
                                                        var outlets = new FilteredElementCollector(doc, doc.ActiveView.Id)
                                                            .OfCategory(BuiltInCategory.OST_ElectricalFixtures)
                                                            .WhereElementIsNotElementType().ToList();
                                                        foreach (var outlet in outlets)
                                                        {
                                                                try
                                                                {
                                                                        var location = (outlet.Location as LocationPoint)?.Point;
                                                                        if (location != null)
                                                                        {
                                                                                IndependentTag.Create(doc, doc.ActiveView.Id, new Reference(outlet), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, location);
                                                                                tagged++;
                                                                        }
                                                                }
                                                                catch (System.Exception ex)
                                                                {
                                                                        Diagnostics2.ErrorLogger.LogException("Chat", "ElectricalDiscipline.TagElectricalFixturesAsync", $"[ElectricalDiscipline] No se pudo etiquetar un elemento eléctrico; se omite: {ex.Message}", ex);
                                                                }
                                                        }
                                                        message = $"Tomacorrientes etiquetados: {tagged}\n" +
                                                                             $"Total de tomacorrientes: {outlets.Count}\n" +
                                                                             $"Vista: {doc.ActiveView.Name}";
                                                        t.Commit();
                                                }
                                                catch (System.Exception ex) { message = $"Error: {ex.Message}"; t.RollBack(); }
                                        }
                                        return message;
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                /// <summary>
                /// Tags lighting-device elements in the active view, the category this class treats
                /// as switches. The four tagging handlers differ only in category, transaction
                /// name, log source and wording, so a change to how tags are placed must be
                /// repeated in each of them.
                /// </summary>
                private async Task<CommandResult> TagSwitchesAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        int tagged = 0; string message = "";
                                        using (var t = new Transaction(doc, "Etiquetar Interruptores"))
                                        {
                                                t.Start();
                                                try
                                                {
                                                        var switches = new FilteredElementCollector(doc, doc.ActiveView.Id)
                                                            .OfCategory(BuiltInCategory.OST_LightingDevices)
                                                            .WhereElementIsNotElementType().ToList();
                                                        foreach (var sw in switches)
                                                        {
                                                                try
                                                                {
                                                                        var location = (sw.Location as LocationPoint)?.Point;
                                                                        if (location != null)
                                                                        {
                                                                                IndependentTag.Create(doc, doc.ActiveView.Id, new Reference(sw), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, location);
                                                                                tagged++;
                                                                        }
                                                                }
                                                                catch (System.Exception ex)
                                                                {
                                                                        Diagnostics2.ErrorLogger.LogException("Chat", "ElectricalDiscipline.TagSwitchesAsync", $"[ElectricalDiscipline] No se pudo etiquetar un elemento eléctrico; se omite: {ex.Message}", ex);
                                                                }
                                                        }
                                                        message = $"Interruptores etiquetados: {tagged}\n" +
                                                                             $"Total de interruptores: {switches.Count}\n" +
                                                                             $"Vista: {doc.ActiveView.Name}";
                                                        t.Commit();
                                                }
                                                catch (System.Exception ex) { message = $"Error: {ex.Message}"; t.RollBack(); }
                                        }
                                        return message;
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                /// <summary>
                /// Builds one dimension string per row of lighting fixtures in the active plan
                /// view, then reports counts and a typical X spacing. A fixture's row comes from
                /// rounding its Y coordinate to one decimal in internal feet, and each row with at
                /// least two fixtures gets a dimension through all of them, running parallel to the
                /// row and shifted 2 feet toward negative Y. Grids are only counted for the report;
                /// the dimensions do not reference them.
                /// </summary>
                private async Task<CommandResult> DimensionLightingAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        var view = doc.ActiveView;
                                        // Returns before any transaction when the active view is
                                        // not a plan, because the dimensions are created in that
                                        // view.
                                        if (!(view is ViewPlan)) return "Esta función requiere una vista de planta activa.";

                                        int dimCount = 0;
                                        var sb = new StringBuilder();
                                        using (var t = new Transaction(doc, "Acotar Luminarias"))
                                        {
                                                t.Start();
                                                try
                                                {
                                                        var fixtures = new FilteredElementCollector(doc, view.Id)
                                                            .OfCategory(BuiltInCategory.OST_LightingFixtures)
                                                            .WhereElementIsNotElementType().ToList();
                                                        // Grids are collected from the whole document rather
                                                        // than the view, so the reported count can include
                                                        // grids that are not shown.
                                                        var grids = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().ToList();

                                                        // With no fixtures in the view, the transaction is
                                                        // rolled back and only this notice is returned.
                                                        if (!fixtures.Any()) { t.RollBack(); return "No se encontraron luminarias en la vista activa."; }

                                                        sb.AppendLine("ANÁLISIS DE LUMINARIAS PARA ACOTAR");
                                                        // Fixtures without a point location are dropped
                                                        // before grouping. Math.Round(Y, 1) decides rows:
                                                        // fixtures at Y = 20.02 and 19.98 both key to 20.0
                                                        // and share a row, while one at 20.07 keys to 20.1
                                                        // and forms its own row. Rows are ordered from the
                                                        // highest Y down, so the first row is the one used
                                                        // for the spacing figure.
                                                        var fixturePositions = fixtures.Select(f => new { Element = f, Point = (f.Location as LocationPoint)?.Point })
                                                            .Where(f => f.Point != null).GroupBy(f => Math.Round(f.Point.Y, 1))
                                                            .OrderByDescending(g => g.Key).ToList();

                                                        sb.AppendLine($"Luminarias encontradas: {fixtures.Count}");
                                                        sb.AppendLine($"Filas detectadas: {fixturePositions.Count}");
                                                        sb.AppendLine($"Grids disponibles: {grids.Count}\n");

                                                        foreach (var row in fixturePositions)
                                                        {
                                                                // Sorting by X puts the row's leftmost and rightmost
                                                                // fixtures first and last, and those two set the
                                                                // extent of the dimension line.
                                                                var rowFixtures = row.OrderBy(f => f.Point.X).ToList();
                                                                // A lone fixture cannot be dimensioned, so
                                                                // one-fixture rows are skipped and not counted.
                                                                if (rowFixtures.Count < 2) continue;
                                                                var refArray = new ReferenceArray();
                                                                var line = Line.CreateBound(rowFixtures.First().Point, rowFixtures.Last().Point);
                                                                foreach (var fixture in rowFixtures)
                                                                {
                                                                        // A fixture without a center left/right reference is
                                                                        // left out, and one whose reference throws is logged
                                                                        // and left out; the row still gets a dimension if at
                                                                        // least two references remain.
                                                                        try { var reference = (fixture.Element as FamilyInstance)?.GetReferences(FamilyInstanceReferenceType.CenterLeftRight).FirstOrDefault(); if (reference != null) refArray.Append(reference); }
                                                                        catch (System.Exception ex)
                                                                        {
                                                                                Diagnostics2.ErrorLogger.LogException("Chat", "ElectricalDiscipline.DimensionLightingAsync", $"[ElectricalDiscipline] No se pudo agregar una referencia para la cota; se omite: {ex.Message}", ex);
                                                                        }
                                                                }
                                                                if (refArray.Size < 2) continue;
                                                                try
                                                                {
                                                                        // The offset is in internal feet, so the dimension
                                                                        // line runs from the first fixture to the last,
                                                                        // moved 2 ft toward negative Y; fixtures at (0,10)
                                                                        // and (12,10) give a line from (0,8) to (12,8).
                                                                        var offset = new XYZ(0, -2, 0);
                                                                        var dimLine = Line.CreateBound(rowFixtures.First().Point + offset, rowFixtures.Last().Point + offset);
                                                                        // A dimension Revit rejects is logged and the loop
                                                                        // moves on to the next row, so dimCount counts only
                                                                        // dimensions actually created.
                                                                        doc.Create.NewDimension(view, dimLine, refArray);
                                                                        dimCount++;
                                                                }
                                                                catch (System.Exception ex)
                                                                {
                                                                        Diagnostics2.ErrorLogger.LogException("Chat", "ElectricalDiscipline.DimensionLightingAsync", $"[ElectricalDiscipline] No se pudo crear una cota; se omite: {ex.Message}", ex);
                                                                }
                                                        }

                                                        sb.AppendLine("RESULTADO:");
                                                        sb.AppendLine($"Cadenas de cotas creadas: {dimCount}");
                                                        if (fixturePositions.Any())
                                                        {
                                                                // The spacing comes only from the two leftmost
                                                                // fixtures of the highest row and is converted at
                                                                // 0.3048 m per foot; X values of 4 and 14 ft give 10
                                                                // × 0.3048 = 3.05 m. If that row has a single
                                                                // fixture, no spacing line is written, even when
                                                                // other rows have several.
                                                                var firstRow = fixturePositions.First().OrderBy(f => f.Point.X).ToList();
                                                                if (firstRow.Count >= 2)
                                                                {
                                                                        double spacing = Math.Abs(firstRow[1].Point.X - firstRow[0].Point.X) * 0.3048;
                                                                        sb.AppendLine($"Separación típica X: {spacing:F2}m");
                                                                }
                                                        }
                                                        t.Commit();
                                                }
                                                catch (System.Exception ex) { t.RollBack(); sb.AppendLine($"\n Error: {ex.Message}"); }
                                        }
                                        // Text gathered before a failure is kept and the error is
                                        // appended after it, so a partial analysis can come back
                                        // with the error at the end.
                                        return sb.ToString();
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                public async Task<CommandResult> ExecuteAnalyzeCommandAsync(string commandCode, Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
                {
                        // Stores the event for the analysis handlers; only the count and report
                        // handlers pass it on to the helper.
                        _cachedExternalEvent = externalEvent;
                        try
                        {
                                switch (commandCode)
                                {
                                        case "ANALYZE_COUNT_FIXTURES": return await CountFixturesAsync(uiApp, eventHandler);
                                        case "ANALYZE_LOADS": return await CalculateLoadsAsync(uiApp, eventHandler);
                                        case "ANALYZE_WARNINGS": return await AnalyzeWarningsAsync(uiApp, eventHandler);
                                        case "ANALYZE_CIRCUITS": return await AnalyzeCircuitsAsync(uiApp, eventHandler);
                                        case "ANALYZE_REPORT": return await GenerateElectricalReportAsync(uiApp, eventHandler);
                                        default: return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
                                }
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                /// <summary>
                /// Counts elements in four electrical categories through
                /// RevitElementHelpers.CountElements and adds them up. Outlets are the
                /// electrical-fixtures category and switches the lighting-devices category,
                /// matching the placement and tagging handlers. Nothing is changed, so no
                /// transaction is opened.
                /// </summary>
                private async Task<CommandResult> CountFixturesAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        int fixtures = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_LightingFixtures);
                                        int outlets = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_ElectricalFixtures);
                                        int switches = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_LightingDevices);
                                        int panels = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_ElectricalEquipment);
                                        // For example, 40 fixtures, 25 outlets, 10 switches and 2
                                        // panels report a total of 77.
                                        string msg = "Conteo de Elementos Eléctricos\n\n" +
                                                         $"Luminarias: {fixtures}\n" +
                                                         $"Tomacorrientes: {outlets}\n" +
                                                         $"Interruptores: {switches}\n" +
                                                         $"Tableros: {panels}\n\n" +
                                                         $"Total: {fixtures + outlets + switches + panels}";
                                        return msg;
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                /// <summary>
                /// Builds a short report headed by the document title. It counts fixtures, outlets
                /// and equipment but not switches, so for the same model its total can be lower
                /// than the one from CountFixturesAsync.
                /// </summary>
                private async Task<CommandResult> GenerateElectricalReportAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        int fixtures = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_LightingFixtures);
                                        int outlets = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_ElectricalFixtures);
                                        int panels = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_ElectricalEquipment);
                                        return "=== REPORTE ELÉCTRICO ===\n\n" +
                                                   $"Proyecto: {doc.Title}\n\n" +
                                                   $"ELEMENTOS:\n" +
                                                   $"• Luminarias: {fixtures}\n" +
                                                   $"• Tomacorrientes: {outlets}\n" +
                                                   $"• Tableros: {panels}\n\n" +
                                                   $"Total: {fixtures + outlets + panels}";
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                /// <summary>
                /// Returns fixed circuit-checking guidance after a 100 ms delay, without reading
                /// the model.
                /// </summary>
                private async Task<CommandResult> AnalyzeCircuitsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        await Task.Delay(100);
                        return CommandResult.Ok("Verificación de circuitos:\n\n" +
                                                "1. Revise que todos los dispositivos tengan circuito\n" +
                                                "2. Verifique las cargas por circuito\n" +
                                                "3. Use: Systems > Electrical > Check Circuits");
                }

                /// <summary>
                /// Returns fixed guidance on reviewing warnings after a 100 ms delay, without
                /// reading the model.
                /// </summary>
                private async Task<CommandResult> AnalyzeWarningsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        await Task.Delay(100);
                        return CommandResult.Ok("Análisis de warnings eléctricos:\n\n" +
                                                "Revisa: Manage > Inquiry > Review Warnings\n" +
                                                "Filtra por categorías eléctricas");
                }

                /// <summary>
                /// Returns fixed load-checking guidance after a 100 ms delay, without reading the
                /// model.
                /// </summary>
                private async Task<CommandResult> CalculateLoadsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        await Task.Delay(100);
                        return CommandResult.Ok("Cálculo de cargas eléctricas:\n\n" +
                                                "1. Analyze > Electrical > Panel Schedules\n" +
                                                "2. Revise las cargas por circuito\n" +
                                                "3. Verifique el balance de fases");
                }

                /// <summary>
                /// Checks the current selection for electrical devices, reports how many qualify
                /// and how many panels exist, and points the user to Revit's Power command; no
                /// circuit is created here. The filter compares category integer ids with three
                /// built-in categories, so selected switches (lighting devices) are not counted as
                /// circuit devices.
                /// </summary>
                private async Task<CommandResult> CreateCircuitsAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, externalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        var uidoc = app.ActiveUIDocument;
                                        var selection = uidoc.Selection.GetElementIds();

                                        // An empty selection returns before any element is looked
                                        // up.
                                        if (!selection.Any()) return "Selecciona dispositivos eléctricos primero para crear un circuito.";

                                        // Category?. makes an element without a category fail all
                                        // three comparisons and drop out instead of throwing.
                                        var selectedElements = selection.Select((id) => doc.GetElement(id))
                                            .Where(e => e.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_ElectricalFixtures ||
                                                              e.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_LightingFixtures ||
                                                              e.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_ElectricalEquipment)
                                            .ToList();

                                        // A selection with no qualifying elements gets its own
                                        // message rather than a count of zero.
                                        if (!selectedElements.Any()) return "Los elementos seleccionados no son dispositivos eléctricos válidos.";

                                        // Obtener paneles disponibles
                                        var panels = new FilteredElementCollector(doc)
                                            .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                                            .WhereElementIsNotElementType().Cast<FamilyInstance>()
                                            .Where((fi) => fi.MEPModel is ElectricalEquipment).ToList();

                                        // Only equipment instances whose MEPModel is an
                                        // ElectricalEquipment count as panels, so other instances
                                        // in the equipment category are left out of this figure.
                                        return $"Dispositivos seleccionados para circuito: {selectedElements.Count()}\n\n" +
                                                   $"Paneles disponibles: {panels.Count()}\n\n" +
                                                   $"Para crear el circuito:\n1. Con los elementos seleccionados\n2. Ve a Systems > Electrical > Power\n3. El circuito se creará automáticamente";
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                /// <summary>
                /// Creates one straight cable tray between two user picks, using the first
                /// CableTrayType found and the active view's level, or else the first Level from a
                /// collector. Both picks happen before the transaction starts, so cancelling either
                /// returns at once with nothing to roll back.
                /// </summary>
                private async Task<CommandResult> CreateCableTraysAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, externalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        var uidoc = app.ActiveUIDocument;

                                        var cableTrayTypes = new FilteredElementCollector(doc).OfClass(typeof(CableTrayType)).Cast<CableTrayType>().ToList();
                                        // Checked before any prompt, so the user is never asked
                                        // for points that could not be used.
                                        if (!cableTrayTypes.Any()) return "No hay tipos de bandeja portacables disponibles.\nCarga familias de Cable Tray.";

                                        var trayType = cableTrayTypes.First();
                                        var level = doc.ActiveView.GenLevel ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();

                                        var startPoint = RevitElementHelpers.PickPoint(uidoc, "Selecciona punto de inicio de la bandeja");
                                        if (startPoint == null) return "Operación cancelada.";
                                        var endPoint = RevitElementHelpers.PickPoint(uidoc, "Selecciona punto final de la bandeja");
                                        if (endPoint == null) return "Operación cancelada.";

                                        string message = "";
                                        using (var t = new Transaction(doc, "Crear Bandeja Portacables"))
                                        {
                                                t.Start();
                                                try
                                                {
                                                        // The tray runs between the two picked points and is
                                                        // tied to the chosen level; if creation fails, an
                                                        // error text is returned and the transaction is
                                                        // rolled back.
                                                        var tray = CableTray.Create(doc, trayType.Id, startPoint, endPoint, level.Id);
                                                        message = $"Bandeja portacables creada\n\nTipo: {trayType.Name}\nNivel: {level.Name}";
                                                        t.Commit();
                                                }
                                                catch (System.Exception ex) { message = $"Error: {ex.Message}"; t.RollBack(); }
                                        }
                                        return message;
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                /// <summary>
                /// Same two-pick flow as CreateCableTraysAsync, using the first ConduitType and
                /// Conduit.Create; the transaction wraps only the creation call.
                /// </summary>
                private async Task<CommandResult> CreateConduitsAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, externalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        var uidoc = app.ActiveUIDocument;

                                        var conduitTypes = new FilteredElementCollector(doc).OfClass(typeof(ConduitType)).Cast<ConduitType>().ToList();
                                        if (!conduitTypes.Any()) return "No hay tipos de conduit disponibles.\nCarga familias de Conduit.";

                                        var conduitType = conduitTypes.First();
                                        // When the active view has no level, falls back to the
                                        // first Level in collector order, which is not sorted by
                                        // elevation.
                                        var level = doc.ActiveView.GenLevel ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();

                                        var startPoint = RevitElementHelpers.PickPoint(uidoc, "Selecciona punto de inicio del conduit");
                                        if (startPoint == null) return "Operación cancelada.";
                                        var endPoint = RevitElementHelpers.PickPoint(uidoc, "Selecciona punto final del conduit");
                                        if (endPoint == null) return "Operación cancelada.";

                                        string message = "";
                                        using (var t = new Transaction(doc, "Crear Conduit"))
                                        {
                                                t.Start();
                                                try
                                                {
                                                        var conduit = Conduit.Create(doc, conduitType.Id, startPoint, endPoint, level.Id);
                                                        message = $"Conduit creado exitosamente\n\nTipo: {conduitType.Name}\nNivel: {level.Name}";
                                                        t.Commit();
                                                }
                                                catch (System.Exception ex) { message = $"Error: {ex.Message}"; t.RollBack(); }
                                        }
                                        return message;
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                /// <summary>
                /// Creates one sheet with the first title block type found, names it, and gives it
                /// a number built from the current time of day.
                /// </summary>
                private async Task<CommandResult> CreateSheetsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        string message = "";
                                        using (var t = new Transaction(doc, "Crear Hojas Eléctricas"))
                                        {
                                                t.Start();
                                                try
                                                {
                                                        var titleBlockTypes = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
                                                        // With no title block loaded, the transaction is
                                                        // rolled back and no sheet is made.
                                                        if (!titleBlockTypes.Any()) { t.RollBack(); return "No hay bloques de título disponibles."; }
                                                        var titleBlockType = titleBlockTypes.First();
                                                        // The title block symbol must be active before
                                                        // ViewSheet.Create places it on the new sheet.
                                                        if (!titleBlockType.IsActive) titleBlockType.Activate();
                                                        var sheet = ViewSheet.Create(doc, titleBlockType.Id);
                                                        // The number is 'E-' plus hours, minutes and
                                                        // seconds, so a sheet made at 14:05:09 gets
                                                        // E-140509. Revit requires sheet numbers to be
                                                        // unique, so a second sheet made at the same time of
                                                        // day gets the same number; the resulting exception
                                                        // is caught, reported as an error text, and the
                                                        // sheet is rolled back.
                                                        sheet.Name = "Eléctrica - Planta"; sheet.SheetNumber = $"E-{System.DateTime.Now:HHmmss}";
                                                        message = $"Hoja eléctrica creada\n\nNombre: {sheet.Name}\nNúmero: {sheet.SheetNumber}";
                                                        t.Commit();
                                                }
                                                catch (System.Exception ex) { message = $"Error: {ex.Message}"; t.RollBack(); }
                                        }
                                        return message;
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                /// <summary>
                /// Creates a floor plan for each level that lacks a plan whose lowercased name
                /// contains 'elec', names it 'Eléctrica - ' plus the level name, and applies a
                /// matching view template when one exists. Levels are walked from lowest to highest
                /// elevation with the first floor-plan ViewFamilyType, and a failure on one level
                /// is logged without stopping the others. The reply compares the number of views
                /// created with the number of levels processed.
                /// </summary>
                private async Task<CommandResult> CreateElectricalViewsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        string message = ""; int created = 0;
                                        using (var t = new Transaction(doc, "Crear Vistas Eléctricas"))
                                        {
                                                t.Start();
                                                try
                                                {
                                                        // Without a floor-plan view family type no plan can
                                                        // be created, so the transaction is rolled back and
                                                        // the command ends.
                                                        var viewType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault((vft) => vft.ViewFamily == ViewFamily.FloorPlan);
                                                        if (viewType == null) { t.RollBack(); return "No se encontró tipo de vista de planta."; }
                                                        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy((l) => l.Elevation).ToList();
                                                        // The template is the first view template whose
                                                        // lowercased name contains 'elec', 'electrical' or
                                                        // 'power'; when none matches, new views keep their
                                                        // type's defaults.
                                                        var template = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().FirstOrDefault((v) => v.IsTemplate && (v.Name.ToLower().Contains("elec") || v.Name.ToLower().Contains("electrical") || v.Name.ToLower().Contains("power")));
                                                        foreach (var level in levels)
                                                        {
                                                                try
                                                                {
                                                                        // For each level, a new collector looks for a plan
                                                                        // on the same level whose lowercased name contains
                                                                        // 'elec', and such a level is skipped.
                                                                        var existingView = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().FirstOrDefault((v) => v.GenLevel?.Id == level.Id && v.Name.ToLower().Contains("elec"));
                                                                        if (existingView != null) continue;
                                                                        // Revit requires view names to be unique, so if the
                                                                        // new name clashes with an existing view, the new
                                                                        // view is deleted, the exception goes to the
                                                                        // per-level catch and that level is skipped.
                                                                        var newView = ViewPlan.Create(doc, viewType.Id, level.Id);
                                                                        try { newView.Name = $"Eléctrica - {level.Name}"; }
                                                                        catch { doc.Delete(newView.Id); throw; }
                                                                        if (template != null) newView.ViewTemplateId = template.Id;
                                                                        // The bottom-offset parameter is set to 8 only when
                                                                        // the view has it and it is writable; otherwise the
                                                                        // view keeps its default.
                                                                        var depthParam = newView.get_Parameter(BuiltInParameter.VIEW_RANGE_BOTTOM_LEVEL_OFFSET_PARAM);
                                                                        if (depthParam != null && !depthParam.IsReadOnly) depthParam.Set(8);
                                                                        // created counts only levels where every step above
                                                                        // ran without throwing.
                                                                        created++;
                                                                }
                                                                catch (System.Exception ex)
                                                                {
                                                                        Diagnostics2.ErrorLogger.LogException("Chat", "ElectricalDiscipline.CreateElectricalViewsAsync", $"[ElectricalDiscipline] No se pudo crear una vista; se omite: {ex.Message}", ex);
                                                                }
                                                        }
                                                        message = $"Vistas eléctricas creadas: {created}\n\nNiveles procesados: {levels.Count}\nDisciplina: Eléctrica";
                                                        t.Commit();
                                                }
                                                catch (System.Exception ex) { message = $"Error: {ex.Message}"; t.RollBack(); }
                                        }
                                        return message;
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                /// <summary>
                /// Creates a new schedule of the electrical-circuits category, names it with a
                /// timestamp, adds up to five fields, and reports how many fields were added and
                /// how many circuits the project has.
                /// </summary>
                private async Task<CommandResult> CreateCircuitSchedulesAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        string message = "";
                                        using (var t = new Transaction(doc, "Crear Tabla de Circuitos"))
                                        {
                                                t.Start();
                                                try
                                                {
                                                        // An ElementId built from the built-in category
                                                        // picks the category the schedule covers.
                                                        var scheduleId = new ElementId(BuiltInCategory.OST_ElectricalCircuit);
                                                        var schedule = ViewSchedule.CreateSchedule(doc, scheduleId);
                                                        // The yyyyMMdd_HHmmss stamp keeps the name distinct
                                                        // across runs at least a second apart, since view
                                                        // names must be unique in a Revit document.
                                                        schedule.Name = $"Tabla de Circuitos - {System.DateTime.Now:yyyyMMdd_HHmmss}";
                                                        var definition = schedule.Definition;
                                                        var schedulableFields = definition.GetSchedulableFields();
                                                        int fieldsAdded = 0;
                                                        // Take(5) adds the first five fields in the order
                                                        // GetSchedulableFields returns them, not chosen by
                                                        // meaning; a field that cannot be added is logged
                                                        // and skipped, so fewer than five may be reported.
                                                        foreach (var field in schedulableFields.Take(5))
                                                        {
                                                                try { definition.AddField(field); fieldsAdded++; }
                                                                catch (System.Exception ex)
                                                                {
                                                                        Diagnostics2.ErrorLogger.LogException("Chat", "ElectricalDiscipline.CreateCircuitSchedulesAsync", $"[ElectricalDiscipline] No se pudo agregar un campo al schedule; se omite: {ex.Message}", ex);
                                                                }
                                                        }
                                                        // The circuit count covers the whole document,
                                                        // whatever the schedule itself will show.
                                                        int circuitCount = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ElectricalCircuit).WhereElementIsNotElementType().Count();
                                                        message = $"Tabla de circuitos creada\n\nNombre: {schedule.Name}\n" +
                                                                              $"Campos: {fieldsAdded}\nCircuitos en proyecto: {circuitCount}";
                                                        t.Commit();
                                                }
                                                catch (System.Exception ex) { message = $"Error: {ex.Message}"; t.RollBack(); }
                                        }
                                        return message;
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                /// <summary>
                /// Lists panels rather than creating schedules: it collects every
                /// electrical-equipment instance, prints up to ten names and the full count, and
                /// points the user to Revit's panel schedule command. It only reads, so no
                /// transaction is opened.
                /// </summary>
                private async Task<CommandResult> CreatePanelSchedulesAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        var panels = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ElectricalEquipment).WhereElementIsNotElementType().Cast<FamilyInstance>().ToList();
                                        var sb = new StringBuilder();
                                        int panelCount = 0;
                                        // The total counts every instance but the list stops at
                                        // ten; with 14 panels the reply shows a total of 14 and
                                        // names 10.
                                        foreach (var panel in panels.Take(10))
                                        {
                                                // The panel-name parameter is preferred; when the
                                                // element lacks it or it holds no string, the
                                                // element's own name is shown instead.
                                                var nameParam = panel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                                                string panelName = nameParam?.AsString() ?? panel.Name;
                                                sb.AppendLine($"• {panelName}"); panelCount++;
                                        }
                                        return $"PANELES ELÉCTRICOS\n\nTotal de paneles: {panels.Count}\n\n" +
                                                   $"LISTA DE PANELES:\n{sb}\nPara ver Panel Schedule:\nSelecciona el panel > Analyze > Panel Schedules";
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                // ==================== MODIFICAR ====================

                public async Task<CommandResult> ExecuteModifyCommandAsync(string commandCode, Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
                {
                        // Unlike the other entry points there is no outer try here; it relies on
                        // each modify handler catching its own exceptions and returning a failed
                        // result.
                        _cachedExternalEvent = externalEvent;
                        switch (commandCode)
                        {
                                case "MODIFY_TYPE": return await ModifyTypeAsync(uiApp, eventHandler);
                                case "MODIFY_VOLTAGE": return await ModifyVoltageAsync(uiApp, eventHandler);
                                case "MODIFY_RENUMBER": return await RenumberCircuitsAsync(uiApp, eventHandler);
                                case "MODIFY_DELETE": return await DeleteElementsAsync(uiApp, eventHandler);
                                default: return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
                        }
                }

                /// <summary>
                /// Reports the current type of up to five selected elements and tells the user to
                /// change it with the Type Selector; nothing is modified. The selection is not
                /// filtered by category, so any element can appear in the list.
                /// </summary>
                private async Task<CommandResult> ModifyTypeAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        var uidoc = app.ActiveUIDocument;
                                        var selection = uidoc.Selection.GetElementIds();
                                        if (!selection.Any()) return "Selecciona elementos eléctricos primero.";
                                        var sb = new StringBuilder();
                                        foreach (var id in selection.Take(5))
                                        {
                                                var elem = doc.GetElement(id);
                                                // Elements whose type id is InvalidElementId are
                                                // left out of the list, and a type id whose element
                                                // cannot be found prints 'Sin tipo'.
                                                var typeId = elem.GetTypeId();
                                                if (typeId != ElementId.InvalidElementId)
                                                {
                                                        var type = doc.GetElement(typeId);
                                                        sb.AppendLine($"• {elem.Name}: {type?.Name ?? "Sin tipo"}");
                                                }
                                        }
                                        // The count covers the whole selection, so with 8 elements
                                        // selected the header says 8 while at most 5 lines follow.
                                        return $"Elementos seleccionados: {selection.Count}\n\n" +
                                                   $"Tipos actuales:\n{sb}\n" +
                                                   $"Usa Type Selector para cambiar el tipo.";
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                /// <summary>
                /// Lists the voltage parameter of every selected element that has one and asks the
                /// user to edit it in Properties; elements without the parameter are left out
                /// without notice.
                /// </summary>
                private async Task<CommandResult> ModifyVoltageAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        var uidoc = app.ActiveUIDocument;
                                        var selection = uidoc.Selection.GetElementIds();
                                        if (!selection.Any()) return "Selecciona paneles o circuitos primero.";
                                        var sb = new StringBuilder();
                                        foreach (var id in selection)
                                        {
                                                var elem = doc.GetElement(id);
                                                var voltParam = elem.get_Parameter(BuiltInParameter.RBS_ELEC_VOLTAGE);
                                                // Prints the parameter's value formatted by Revit in
                                                // the project's display units.
                                                if (voltParam != null) sb.AppendLine($"• {elem.Name}: {voltParam.AsValueString()}");
                                        }
                                        return $"VOLTAJES ACTUALES\n\n{sb}\nModifica el parámetro 'Voltage' en Propiedades.";
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                /// <summary>
                /// Shows the current numbers of up to ten circuits in collector order, each beside
                /// a running index starting at 1, then explains how to renumber in the panel
                /// schedule; no circuit number is changed.
                /// </summary>
                private async Task<CommandResult> RenumberCircuitsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        var circuits = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ElectricalCircuit).WhereElementIsNotElementType().ToList();
                                        var sb = new StringBuilder();
                                        int count = 0;
                                        foreach (var circuit in circuits.Take(10))
                                        {
                                                var numberParam = circuit.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER);
                                                // A missing parameter or a null string prints 'Sin
                                                // número'.
                                                string circuitNumber = numberParam?.AsString() ?? "Sin número";
                                                sb.AppendLine($"• Circuito {count + 1}: {circuitNumber}");
                                                count++;
                                        }
                                        return $"CIRCUITOS EN PROYECTO: {circuits.Count}\n\n" +
                                                   $"NÚMEROS ACTUALES:\n{sb}\n" +
                                                   $"Para renumerar:\n1. Abre el Panel Schedule\n2. Edita los números directamente";
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }

                /// <summary>
                /// Deletes every element in the current selection, whatever its category, in one
                /// transaction. Each id is deleted separately, so one that fails is logged and
                /// skipped while the others still go. The transaction is committed even when some
                /// deletions failed.
                /// </summary>
                private async Task<CommandResult> DeleteElementsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
                {
                        try
                        {
                                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, (app) =>
                                {
                                        var doc = app.ActiveUIDocument?.Document;
                                        var uidoc = app.ActiveUIDocument;
                                        var selection = uidoc.Selection.GetElementIds();
                                        if (!selection.Any()) return "Selecciona elementos a eliminar primero.";
                                        int deleted = 0;
                                        using (var t = new Transaction(doc, "Eliminar Elementos Eléctricos"))
                                        {
                                                t.Start();
                                                foreach (var id in selection)
                                                {
                                                        // deleted counts successful Delete calls, not every
                                                        // element removed: Revit also deletes dependent
                                                        // elements, and those are not added to the count.
                                                        try { doc.Delete(id); deleted++; }
                                                        catch (System.Exception ex)
                                                        {
                                                                Diagnostics2.ErrorLogger.LogException("Chat", "ElectricalDiscipline.DeleteElementsAsync", $"[ElectricalDiscipline] No se pudo eliminar un elemento; se omite: {ex.Message}", ex);
                                                        }
                                                }
                                                // The lambda has no catch around the transaction, so
                                                // an exception from Commit reaches the handler's
                                                // catch and becomes a failed result.
                                                t.Commit();
                                        }
                                        // Reported as a success even when every deletion failed,
                                        // in which case the count shows 0.
                                        return $"Elementos eliminados: {deleted}\n\n Operación completada.";
                                });
                                return CommandResult.Ok(resultMessage);
                        }
                        catch (System.Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
                }
        }
}
