/*
 * Routes chat commands for the mechanical discipline to handlers that read or change the active
 * Revit model. Four Get*Options methods publish label/code pairs, and four Execute*CommandAsync
 * dispatchers switch on those codes, plus a few aliases, and each awaits one private handler.
 * Every handler passes a lambda, the external event and its handler to
 * RevitElementHelpers.ExecuteRevitActionAsync, and the string the lambda returns becomes the
 * CommandResult message. Each dispatcher first stores the incoming ExternalEvent in
 * _cachedExternalEvent, because most handlers take no event argument and read that field instead.
 * Model changes run inside a named Transaction that commits on success and rolls back on any
 * exception caught inside it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Handler para la disciplina Mecánica/MEP/HVAC
    /// </summary>
    public class MechanicalDiscipline : IDisciplineHandler
    {
        /// <summary>
        /// Written at the top of every Execute*CommandAsync, before its switch. It is read by every
        /// handler that has no ExternalEvent parameter: tagging, sheets, views, schedules, legends,
        /// analysis, modify, and also CreateAHUAsync. Such a handler must run only after a
        /// dispatcher has set it; otherwise it passes null to ExecuteRevitActionAsync.
        /// </summary>
        private ExternalEvent _cachedExternalEvent;

        /// <summary>
        /// DisciplineName is the Spanish label for display, and DisciplineCode is the fixed
        /// identifier string for the discipline.
        /// </summary>
        public string DisciplineName => "Mecánicas";
        public string DisciplineCode => "MECHANICAL";

        /// <summary>
        /// Each pair is (label shown to the user, code sent back to ExecuteCreateCommandAsync).
        /// Every code here has a matching case in that switch, so renaming one side without the
        /// other sends the command to the default failure branch.
        /// </summary>
        public (string, string)[] GetCreateOptions()
        {
            return new[]
            {
                ("Ductos", "CREATE_DUCTS"),
                ("Equipos HVAC", "CREATE_HVAC"),
                ("Difusores", "CREATE_DIFFUSERS"),
                ("Rejillas", "CREATE_GRILLES"),
                ("Unidades manejadoras", "CREATE_AHU"),
                ("Ventiladores", "CREATE_FANS")
            };
        }

        /// <summary>
        /// These codes are matched in ExecuteDocumentCommandAsync. That switch also accepts
        /// TAG_HVAC, TAG_MECHANICAL and TAG_DIFFUSERS as aliases, which this menu does not offer.
        /// </summary>
        public (string, string)[] GetDocumentOptions()
        {
            return new[]
            {
                ("Colocar hojas", "DOC_SHEETS"),
                ("Etiquetar equipos", "DOC_TAG_EQUIPMENT"),
                ("Etiquetar difusores", "DOC_TAG_DIFFUSERS"),
                ("Crear vistas HVAC", "DOC_CREATE_VIEWS"),
                ("Tablas de ductos", "DOC_DUCT_SCHEDULES"),
                ("Leyendas", "DOC_LEGENDS")
            };
        }

        /// <summary>
        /// These codes are routed by ExecuteAnalyzeCommandAsync. All five handlers behind them only
        /// read the model and never open a transaction.
        /// </summary>
        public (string, string)[] GetAnalyzeOptions()
        {
            return new[]
            {
                ("Verificar warnings", "ANALYZE_WARNINGS"),
                ("Calcular cargas térmicas", "ANALYZE_THERMAL_LOADS"),
                ("Contar equipos", "ANALYZE_COUNT"),
                ("Verificar flujo de aire", "ANALYZE_AIRFLOW"),
                ("Generar reporte", "ANALYZE_REPORT")
            };
        }

        /// <summary>
        /// These codes are routed by ExecuteModifyCommandAsync. Only MODIFY_DELETE changes the
        /// model; the size, flow and type handlers report current values and send the user to the
        /// Properties panel.
        /// </summary>
        public (string, string)[] GetModifyOptions()
        {
            return new[]
            {
                ("Cambiar tamaño", "MODIFY_SIZE"),
                ("Ajustar flujo", "MODIFY_FLOW"),
                ("Cambiar tipo", "MODIFY_TYPE"),
                ("Eliminar", "MODIFY_DELETE")
            };
        }

        /// <summary>
        /// Stores the event, then awaits the handler that matches the code. CREATE_MECHANICAL_PLANS
        /// is accepted here even though GetCreateOptions does not list it, and it reuses the
        /// view-creation handler of the document group.
        /// </summary>
        public async Task<CommandResult> ExecuteCreateCommandAsync(
            string commandCode,
            System.Collections.Generic.Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            // This must come before the switch, because CreateAHUAsync and
            // CreateMechanicalViewsAsync read the field rather than the externalEvent argument.
            _cachedExternalEvent = externalEvent;

            // Each handler already turns its own exceptions into Fail results. This outer catch
            // adds the command code to the message for anything thrown around the dispatch itself.
            try
            {
                switch (commandCode)
                {
                    case "CREATE_DUCTS":
                        return await CreateDuctsAsync(parameters, uiApp, externalEvent, eventHandler);

                    case "CREATE_HVAC":
                        return await CreateHVACAsync(parameters, uiApp, externalEvent, eventHandler);

                    case "CREATE_DIFFUSERS":
                        return await CreateDiffusersAsync(parameters, uiApp, externalEvent, eventHandler);

                    case "CREATE_GRILLES":
                        return await CreateGrillesAsync(parameters, uiApp, externalEvent, eventHandler);

                    case "CREATE_AHU":
                        return await CreateAHUAsync(parameters, uiApp, externalEvent, eventHandler);

                    case "CREATE_FANS":
                        return await CreateFansAsync(parameters, uiApp, externalEvent, eventHandler);

                    // Shares the handler used by DOC_CREATE_VIEWS. That handler takes its event
                    // from the _cachedExternalEvent set just above.
                    case "CREATE_MECHANICAL_PLANS":
                        return await CreateMechanicalViewsAsync(uiApp, eventHandler);

                    default:
                        // An unknown code returns Fail without touching the document.
                        return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
                }
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error ejecutando {commandCode}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Places one instance of the first mechanical-equipment type the collector yields, at a
        /// point the user picks, on the active view's level. The pick comes before the transaction
        /// opens, since Revit allows no pick inside one; a missing type or a cancelled pick rolls the
        /// transaction back and returns a message instead of committing.
        /// </summary>
        private async Task<CommandResult> CreateHVACAsync(
            System.Collections.Generic.Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            try
            {
                // The lambda's string is the whole outcome. Messages set in the inner catch, such
                // as "Error: ...", still come back here as text and are wrapped in
                // CommandResult.Ok; Fail is returned only when an exception escapes the lambda or
                // the await.
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    externalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        var uidoc = app.ActiveUIDocument;
                        string result = "";

                        // Picked before the transaction starts: Revit refuses a pick while one is
                        // open.
                        XYZ location = RevitElementHelpers.PickPoint(uidoc, "Selecciona ubicación del equipo HVAC");

                        using (Transaction trans = new Transaction(doc, "Crear Equipos HVAC"))
                        {
                            trans.Start();
                            try
                            {
                                // Buscar familias de equipos HVAC
                                var collector = new FilteredElementCollector(doc);
                                // Despite the plural name this holds a single FamilySymbol.
                                // FirstOrDefault takes the first symbol in collector order, so
                                // when several equipment families are loaded the user has no say
                                // in which one is placed.
                                var equipmentTypes = collector
                                    .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                                    .OfClass(typeof(FamilySymbol))
                                    .Cast<FamilySymbol>()
                                    .FirstOrDefault();

                                if (equipmentTypes == null)
                                {
                                    result = "? No hay tipos de equipos HVAC disponibles.\n\nCarga familias de equipos mecánicos.";
                                    // Rolling back before returning leaves the document unchanged.
                                    // Returning from inside the using block still disposes the
                                    // transaction.
                                    trans.RollBack();
                                    return result;
                                }

                                // A symbol must be active before an instance of it can be placed.
                                // Activating it changes the document, which is why this call sits
                                // inside the open transaction.
                                if (!equipmentTypes.IsActive)
                                    equipmentTypes.Activate();

                                // Uses the level tied to the active view. Views with no such
                                // level, such as 3D views or sheets, fall back to the first level
                                // returned by GetAllLevels.
                                var level = doc.ActiveView.GenLevel ?? RevitElementHelpers.GetAllLevels(doc).FirstOrDefault();

                                // A null point is treated as a cancelled pick, not as an error.
                                if (location == null)
                                {
                                    result = "Operación cancelada.";
                                    trans.RollBack();
                                    return result;
                                }

                                // Creates the instance at the picked model point on the chosen
                                // level, as a non-structural element.
                                var instance = doc.Create.NewFamilyInstance(location, equipmentTypes, level, StructuralType.NonStructural);

                                // X and Y are passed through RevitElementHelpers.FeetToMeters and
                                // printed with two decimals. Z is not reported.
                                result = $"Equipo HVAC creado exitosamente\n" +
                                        $"Tipo: {equipmentTypes.Name}\n" +
                                        $"Nivel: {level.Name}\n" +
                                        $"Ubicación: X={RevitElementHelpers.FeetToMeters(location.X):F2}m, Y={RevitElementHelpers.FeetToMeters(location.Y):F2}m";

                                // The commit comes after the message is built. If formatting
                                // throws, for example because level is null, the catch rolls back
                                // the new instance as well.
                                trans.Commit();
                            }
                            catch (System.Exception ex)
                            {
                                result = $"? Error: {ex.Message}";
                                trans.RollBack();
                            }
                        }

                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Follows the same steps as CreateHVACAsync for the duct-terminal category: a point picked
        /// before the transaction, first terminal type, level of the active view or first level, one
        /// instance, then commit.
        /// </summary>
        private async Task<CommandResult> CreateDiffusersAsync(
            System.Collections.Generic.Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            try
            {
                // The lambda's result text is wrapped in Ok even when it reports an error caught
                // inside the transaction block.
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    externalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        var uidoc = app.ActiveUIDocument;
                        string result = "";

                        XYZ location = RevitElementHelpers.PickPoint(uidoc, "Selecciona ubicación del difusor");

                        using (Transaction trans = new Transaction(doc, "Crear Difusores"))
                        {
                            trans.Start();
                            try
                            {
                                var collector = new FilteredElementCollector(doc);
                                // Takes the first duct-terminal symbol without looking at its
                                // name, so whatever terminal type the collector yields first is
                                // the one placed.
                                var diffuserSymbol = collector
                                    .OfCategory(BuiltInCategory.OST_DuctTerminal)
                                    .OfClass(typeof(FamilySymbol))
                                    .Cast<FamilySymbol>()
                                    .FirstOrDefault();

                                if (diffuserSymbol == null)
                                {
                                    result = "? No hay tipos de difusores disponibles.\n\nCarga familias de difusores o rejillas.";
                                    trans.RollBack();
                                    return result;
                                }

                                if (!diffuserSymbol.IsActive)
                                    diffuserSymbol.Activate();

                                var level = doc.ActiveView.GenLevel ?? RevitElementHelpers.GetAllLevels(doc).FirstOrDefault();

                                if (location == null)
                                {
                                    // Cancel path: the transaction is rolled back, so nothing is
                                    // left in the model.
                                    result = "?? Operación cancelada.";
                                    trans.RollBack();
                                    return result;
                                }

                                var instance = doc.Create.NewFamilyInstance(location, diffuserSymbol, level, StructuralType.NonStructural);

                                result = $"Difusor creado exitosamente\n" +
                                        $"Tipo: {diffuserSymbol.Name}\n" +
                                        $"Nivel: {level.Name}\n" +
                                        $"Ubicación: X={RevitElementHelpers.FeetToMeters(location.X):F2}m, Y={RevitElementHelpers.FeetToMeters(location.Y):F2}m";

                                trans.Commit();
                            }
                            catch (System.Exception ex)
                            {
                                result = $"? Error: {ex.Message}";
                                trans.RollBack();
                            }
                        }

                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Runs the same query as CreateDiffusersAsync, so both commands place the first
        /// duct-terminal type in the document. Only the prompt and the messages differ.
        /// </summary>
        private async Task<CommandResult> CreateGrillesAsync(
            System.Collections.Generic.Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            try
            {
                // The result text, including error text from the inner catch, is returned through
                // CommandResult.Ok.
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    externalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        var uidoc = app.ActiveUIDocument;
                        string result = "";

                        XYZ location = RevitElementHelpers.PickPoint(uidoc, "Selecciona ubicación de la rejilla");

                        using (Transaction trans = new Transaction(doc, "Crear Rejillas"))
                        {
                            trans.Start();
                            try
                            {
                                var collector = new FilteredElementCollector(doc);
                                var grilleSymbol = collector
                                    .OfCategory(BuiltInCategory.OST_DuctTerminal)
                                    .OfClass(typeof(FamilySymbol))
                                    .Cast<FamilySymbol>()
                                    .FirstOrDefault();

                                if (grilleSymbol == null)
                                {
                                    result = "No hay tipos de rejillas disponibles.";
                                    trans.RollBack();
                                    return result;
                                }

                                if (!grilleSymbol.IsActive)
                                    grilleSymbol.Activate();

                                var level = doc.ActiveView.GenLevel ?? RevitElementHelpers.GetAllLevels(doc).FirstOrDefault();

                                if (location == null)
                                {
                                    result = "Operación cancelada.";
                                    trans.RollBack();
                                    return result;
                                }

                                var instance = doc.Create.NewFamilyInstance(location, grilleSymbol, level, StructuralType.NonStructural);

                                // The location is again reported in meters for X and Y only.
                                result = $"? Rejilla creada exitosamente\n" +
                                        $" Tipo: {grilleSymbol.Name}\n" +
                                        $" Nivel: {level.Name}\n" +
                                        $" Ubicación: X={RevitElementHelpers.FeetToMeters(location.X):F2}m, Y={RevitElementHelpers.FeetToMeters(location.Y):F2}m";

                                trans.Commit();
                            }
                            catch (System.Exception ex)
                            {
                                result = $"Error: {ex.Message}";
                                trans.RollBack();
                            }
                        }

                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Reads the model only, despite its create code: it opens no transaction and places
        /// nothing. It lists types that look like air handlers, other mechanical families, placed
        /// equipment and the duct count, then prints manual placement steps.
        /// </summary>
        private async Task<CommandResult> CreateAHUAsync(
            System.Collections.Generic.Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            try
            {
                // Uses the cached event. ExecuteCreateCommandAsync set it from this same
                // externalEvent argument just before calling here.
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        var sb = new System.Text.StringBuilder();

                        var collector = new FilteredElementCollector(doc);
                        // All mechanical-equipment symbols are materialized once, so they can be
                        // filtered, grouped and excepted below without rerunning the collector.
                        var mechTypes = collector.OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_MechanicalEquipment).Cast<FamilySymbol>().ToList();

                        sb.AppendLine("UNIDADES MANEJADORAS DE AIRE (UMA/AHU)");

                        if (mechTypes.Any())
                        {
                            // Keyword match on the lowercase family name, and also on the type
                            // name for "ahu". Matching is by substring anywhere in the name, so
                            // any name that contains these letter runs qualifies.
                            var ahuTypes = mechTypes.Where(t => t.Family.Name.ToLower().Contains("ahu") ||
                                                                 t.Family.Name.ToLower().Contains("air handling") ||
                                                                 t.Family.Name.ToLower().Contains("manejadora") ||
                                                                 t.Family.Name.ToLower().Contains("uma") ||
                                                                 t.Name.ToLower().Contains("ahu")).ToList();

                            if (ahuTypes.Any())
                            {
                                sb.AppendLine("UNIDADES MANEJADORAS DISPONIBLES:");
                                // Grouped by family, so each family prints once with its types
                                // beneath it.
                                var ahuGroups = ahuTypes.GroupBy(t => t.Family.Name);
                                foreach (var group in ahuGroups)
                                {
                                    sb.AppendLine($"\n {group.Key}:");
                                    foreach (var type in group)
                                    {
                                        sb.AppendLine($"• {type.Name}");
                                    }
                                }
                            }

                            // ahuTypes holds the same objects taken from mechTypes, so Except
                            // leaves only the unmatched ones and no symbol is listed in both
                            // sections.
                            var otherTypes = mechTypes.Except(ahuTypes).ToList();
                            if (otherTypes.Any())
                            {
                                sb.AppendLine("\n OTROS EQUIPOS MECÁNICOS:");
                                // Only the first 10 remaining families are listed, each with its
                                // type count. Any further families are left out of the text.
                                var otherGroups = otherTypes.GroupBy(t => t.Family.Name).Take(10);
                                foreach (var group in otherGroups)
                                {
                                    sb.AppendLine($"• {group.Key} ({group.Count()} tipos)");
                                }
                            }
                        }
                        else
                        {
                            sb.AppendLine("No se encontraron familias de equipos mecánicos.");
                            sb.AppendLine("Cargue familias desde la librería MEP.");
                        }

                        // Counts placed instances, not types. They are grouped by Element.Name and
                        // the listing stops at 15 groups, while the printed total still counts
                        // every instance.
                        var equipment = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MechanicalEquipment).WhereElementIsNotElementType().ToList();
                        sb.AppendLine($"\n EQUIPOS EN EL MODELO:");

                        if (equipment.Any())
                        {
                            var equipGroups = equipment.GroupBy(e => e.Name);
                            foreach (var group in equipGroups.Take(15))
                            {
                                sb.AppendLine($"• {group.Key}: {group.Count()}");
                            }
                            sb.AppendLine($"\n Total: {equipment.Count} equipos");
                        }
                        else
                        {
                            sb.AppendLine("No hay equipos mecánicos colocados.");
                        }

                        // Counts elements of class Duct only. Duct fittings and flex ducts belong
                        // to other classes and are not included.
                        var ducts = new FilteredElementCollector(doc).OfClass(typeof(Duct)).WhereElementIsNotElementType().ToList();
                        sb.AppendLine($"\n Ductos en el modelo: {ducts.Count}");

                        sb.AppendLine("\n Para crear una UMA:");
                        sb.AppendLine("1. Carga la familia de AHU deseada");
                        sb.AppendLine("2. Usa 'Colocar equipo [nombre]'");
                        sb.AppendLine("3. Conecta los ductos de suministro/retorno");

                        return sb.ToString();
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Uses the same pattern as the create dispatcher. Several codes share a case: TAG_HVAC and
        /// TAG_MECHANICAL reach TagEquipmentAsync, and TAG_DIFFUSERS reaches TagDiffusersAsync, so
        /// either phrasing ends in the same handler.
        /// </summary>
        public async Task<CommandResult> ExecuteDocumentCommandAsync(
            string commandCode,
            System.Collections.Generic.Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            // Set before the switch, because every document handler reads this field instead of
            // receiving the event.
            _cachedExternalEvent = externalEvent;

            try
            {
                switch (commandCode)
                {
                    case "DOC_SHEETS":
                        return await CreateSheetsAsync(uiApp, eventHandler);

                    case "DOC_TAG_EQUIPMENT":
                    case "TAG_HVAC":
                    case "TAG_MECHANICAL":
                        return await TagEquipmentAsync(uiApp, eventHandler);

                    case "DOC_TAG_DIFFUSERS":
                    case "TAG_DIFFUSERS":
                        return await TagDiffusersAsync(uiApp, eventHandler);

                    case "DOC_CREATE_VIEWS":
                        return await CreateMechanicalViewsAsync(uiApp, eventHandler);

                    case "DOC_DUCT_SCHEDULES":
                        return await CreateDuctSchedulesAsync(uiApp, eventHandler);

                    case "DOC_LEGENDS":
                        return await CreateLegendsAsync(uiApp, eventHandler);

                    default:
                        return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
                }
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Tags every mechanical-equipment instance in the active view with its category tag,
        /// inside one transaction. A failure on one element is logged and skipped, so the committed
        /// result can hold fewer tags than there are elements.
        /// </summary>
        private async Task<CommandResult> TagEquipmentAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        int taggedCount = 0;
                        string result = "";

                        using (Transaction trans = new Transaction(doc, "Etiquetar Equipos HVAC"))
                        {
                            trans.Start();
                            try
                            {
                                // Passing the view id limits the collector to elements visible in
                                // the active view, which is also the view that will own the tags.
                                var equipment = new FilteredElementCollector(doc, doc.ActiveView.Id)
                                    .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                                    .WhereElementIsNotElementType()
                                    .Cast<FamilyInstance>()
                                    .ToList();

                                // Nothing here checks for existing tags, so running the command a
                                // second time adds another tag to each element.
                                foreach (var equip in equipment)
                                {
                                    try
                                    {
                                        // Only point-based instances have a LocationPoint. Other
                                        // instances give null here and are skipped without being
                                        // counted.
                                        var locationPoint = equip.Location as LocationPoint;
                                        XYZ point = locationPoint?.Point;

                                        if (point != null)
                                        {
                                            // Arguments in order: the view that owns the tag, a
                                            // reference to the element, no leader, tag chosen by
                                            // category, horizontal orientation, and the tag head
                                            // at the element's insertion point.
                                            IndependentTag.Create(
                                                doc,
                                                doc.ActiveView.Id,
                                                new Reference(equip),
                                                false,
                                                TagMode.TM_ADDBY_CATEGORY,
                                                TagOrientation.Horizontal,
                                                point);

                                            taggedCount++;
                                        }
                                    }
                                    catch (System.Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "MechanicalDiscipline.TagEquipmentAsync", "[MechanicalDiscipline] No se pudo etiquetar un elemento mecánico; se omite: " + ex.Message, ex); }
                                }

                                // Tagged and total counts are shown side by side so skipped
                                // elements are visible. For example, 12 instances of which 2 have
                                // no location point give "Equipos etiquetados: 10" and "Total de
                                // equipos: 12".
                                result = $"Equipos etiquetados: {taggedCount}\n" +
                                        $"Total de equipos: {equipment.Count}\n" +
                                        $"Vista: {doc.ActiveView.Name}";

                                trans.Commit();
                            }
                            catch (System.Exception ex)
                            {
                                result = $"Error: {ex.Message}";
                                trans.RollBack();
                            }
                        }

                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Same procedure as TagEquipmentAsync, applied to the duct-terminal category, so diffusers
        /// and grilles are tagged alike.
        /// </summary>
        private async Task<CommandResult> TagDiffusersAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        int taggedCount = 0;
                        string result = "";

                        using (Transaction trans = new Transaction(doc, "Etiquetar Difusores"))
                        {
                            trans.Start();
                            try
                            {
                                var diffusers = new FilteredElementCollector(doc, doc.ActiveView.Id)
                                    .OfCategory(BuiltInCategory.OST_DuctTerminal)
                                    .WhereElementIsNotElementType()
                                    .Cast<FamilyInstance>()
                                    .ToList();

                                // Each terminal is tried on its own; a failure is logged and the
                                // loop goes on, and the transaction still commits the tags already
                                // placed.
                                foreach (var diffuser in diffusers)
                                {
                                    try
                                    {
                                        var locationPoint = diffuser.Location as LocationPoint;
                                        XYZ point = locationPoint?.Point;

                                        if (point != null)
                                        {
                                            IndependentTag.Create(
                                                doc,
                                                doc.ActiveView.Id,
                                                new Reference(diffuser),
                                                false,
                                                TagMode.TM_ADDBY_CATEGORY,
                                                TagOrientation.Horizontal,
                                                point);

                                            taggedCount++;
                                        }
                                    }
                                    catch (System.Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "MechanicalDiscipline.TagDiffusersAsync", "[MechanicalDiscipline] No se pudo etiquetar un elemento mecánico; se omite: " + ex.Message, ex); }
                                }

                                // The difference between the two counts shows how many terminals
                                // were skipped, either for lacking a point location or because
                                // tagging threw.
                                result = $"Difusores etiquetados: {taggedCount}\n" +
                                        $"Total de difusores: {diffusers.Count}\n" +
                                        $"Vista: {doc.ActiveView.Name}";

                                trans.Commit();
                            }
                            catch (System.Exception ex)
                            {
                                result = $"? Error: {ex.Message}";
                                trans.RollBack();
                            }
                        }

                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Uses the same dispatch shape as the others. Every analysis handler only reads the model
        /// and returns a formatted Spanish report string.
        /// </summary>
        public async Task<CommandResult> ExecuteAnalyzeCommandAsync(
            string commandCode,
            System.Collections.Generic.Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            // Stored before dispatch, because all analysis handlers take the event from this
            // field.
            _cachedExternalEvent = externalEvent;

            try
            {
                switch (commandCode)
                {
                    case "ANALYZE_COUNT":
                        return await CountMechanicalElementsAsync(uiApp, eventHandler);

                    case "ANALYZE_WARNINGS":
                        return await AnalyzeWarningsAsync(uiApp, eventHandler);

                    case "ANALYZE_THERMAL_LOADS":
                        return await AnalyzeThermalLoadsAsync(uiApp, eventHandler);

                    case "ANALYZE_AIRFLOW":
                        return await AnalyzeAirflowAsync(uiApp, eventHandler);

                    case "ANALYZE_REPORT":
                        return await GenerateMechanicalReportAsync(uiApp, eventHandler);

                    default:
                        return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
                }
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Counts three categories through RevitElementHelpers.CountElements and adds them up.
        /// GenerateMechanicalReportAsync produces the same three counts.
        /// </summary>
        private async Task<CommandResult> CountMechanicalElementsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        int equipmentCount = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_MechanicalEquipment);
                        int ductCount = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_DuctCurves);
                        int terminalCount = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_DuctTerminal);

                        // The total is a plain sum. For example, 4 equipment + 30 ducts + 12
                        // terminals gives 46.
                        string result = $"Conteo de Elementos Mecánicos\n\n" +
                                       $"Equipos HVAC: {equipmentCount}\n" +
                                       $"Ductos: {ductCount}\n" +
                                       $"Terminales (difusores/rejillas): {terminalCount}\n\n" +
                                       $"Total: {equipmentCount + ductCount + terminalCount}";

                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Unlike the other dispatchers this one has no try/catch. Each modify handler wraps its
        /// whole body in its own try/catch and returns Fail from there.
        /// </summary>
        public async Task<CommandResult> ExecuteModifyCommandAsync(
            string commandCode,
            System.Collections.Generic.Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            _cachedExternalEvent = externalEvent;

            switch (commandCode)
            {
                case "MODIFY_SIZE":
                    return await ModifySizeAsync(uiApp, eventHandler);

                case "MODIFY_FLOW":
                    return await ModifyFlowAsync(uiApp, eventHandler);

                case "MODIFY_TYPE":
                    return await ModifyTypeAsync(uiApp, eventHandler);

                case "MODIFY_DELETE":
                    return await DeleteElementsAsync(uiApp, eventHandler);

                default:
                    return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
            }
        }

        /// <summary>
        /// Resizes nothing. It counts the selected ducts and mechanical equipment and tells the
        /// user which properties to edit by hand.
        /// </summary>
        private async Task<CommandResult> ModifySizeAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        var uidoc = app.ActiveUIDocument;
                        // Works on the current selection. With nothing selected, the handler
                        // returns a prompt before opening any transaction.
                        var selection = uidoc.Selection.GetElementIds();

                        if (!selection.Any())
                        {
                            return "Selecciona ductos o equipos primero.";
                        }

                        int modifiedCount = 0;
                        using (Transaction trans = new Transaction(doc, "Modificar Tamaño"))
                        {
                            trans.Start();

                            foreach (var id in selection)
                            {
                                var elem = doc.GetElement(id);
                                // Compares category ids with the built-in enum values. An element
                                // with no category yields null and fails both tests, so it is not
                                // counted.
                                if (elem.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_DuctCurves ||
                                    elem.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_MechanicalEquipment)
                                {
                                    modifiedCount++;
                                }
                            }

                            trans.Commit();
                        }

                        return $"Elementos seleccionados para modificar: {modifiedCount}\n\n" +
                               $"Usa el panel de propiedades para ajustar:\n" +
                               $"• Ductos: Width, Height, Diameter\n" +
                               $"• Equipos: Parámetros de dimensión";
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Reads only: lists the flow parameter of each selected duct terminal and leaves editing
        /// to the Properties panel. No transaction is opened.
        /// </summary>
        private async Task<CommandResult> ModifyFlowAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        var uidoc = app.ActiveUIDocument;
                        var selection = uidoc.Selection.GetElementIds();

                        if (!selection.Any())
                        {
                            return "Selecciona terminales de aire primero.";
                        }

                        int modifiedCount = 0;
                        var sb = new System.Text.StringBuilder();

                        foreach (var id in selection)
                        {
                            var elem = doc.GetElement(id);
                            if (elem.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_DuctTerminal)
                            {
                                // Terminals that lack RBS_DUCT_FLOW_PARAM are neither listed nor
                                // counted, so the count can be lower than the number of selected
                                // terminals.
                                var flowParam = elem.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM);
                                if (flowParam != null)
                                {
                                    double currentFlow = flowParam.AsDouble();
                                    // AsDouble gives cubic feet per second, the host's internal
                                    // unit; times 60 it is CFM, rounded to a whole number by F0.
                                    sb.AppendLine($"• {elem.Name}: {currentFlow * 60:F0} CFM");
                                    modifiedCount++;
                                }
                            }
                        }

                        return $"Terminales seleccionados: {modifiedCount}\n\n" +
                               $"Flujos actuales:\n{sb}\n" +
                               $"Modifica el parámetro 'Flow' en Propiedades.";
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Shows the current type of at most five selected elements. The header still reports the
        /// full selection count, so with 8 elements selected the text says 8 but lists 5.
        /// </summary>
        private async Task<CommandResult> ModifyTypeAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        var uidoc = app.ActiveUIDocument;
                        var selection = uidoc.Selection.GetElementIds();

                        if (!selection.Any())
                        {
                            return "Selecciona elementos mecánicos primero.";
                        }

                        var sb = new System.Text.StringBuilder();
                        int selectedCount = 0;

                        foreach (var id in selection.Take(5))
                        {
                            var elem = doc.GetElement(id);
                            var typeId = elem.GetTypeId();
                            // Elements whose type id is InvalidElementId are left out of the list.
                            // A type id that resolves to no element prints "Sin tipo".
                            if (typeId != ElementId.InvalidElementId)
                            {
                                var elemType = doc.GetElement(typeId);
                                sb.AppendLine($"• {elem.Name}: {elemType?.Name ?? "Sin tipo"}");
                                selectedCount++;
                            }
                        }

                        return $"Elementos seleccionados: {selection.Count}\n\n" +
                               $"Tipos actuales:\n{sb}\n" +
                               $"Usa el Type Selector en propiedades para cambiar el tipo.";
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// The only modify command that changes the model. It deletes every selected element, of
        /// any category, in one transaction that keeps whatever succeeded.
        /// </summary>
        private async Task<CommandResult> DeleteElementsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    _cachedExternalEvent, eventHandler,
                    app => {
                        var doc = app.ActiveUIDocument?.Document;
                        var uidoc = app.ActiveUIDocument;
                        var selection = uidoc.Selection.GetElementIds();

                        if (!selection.Any())
                        {
                            return "Selecciona elementos a eliminar primero.";
                        }

                        int deletedCount = 0;
                        using (Transaction trans = new Transaction(doc, "Eliminar Elementos Mecánicos"))
                        {
                            trans.Start();

                            // Each Delete call is tried on its own. An id whose deletion throws is
                            // logged and skipped, and deletedCount counts only calls that
                            // returned; dependents Revit removes along with an element are not
                            // added to it.
                            foreach (var id in selection)
                            {
                                try
                                {
                                    doc.Delete(id);
                                    deletedCount++;
                                }
                                catch (System.Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "MechanicalDiscipline.DeleteElementsAsync", "[MechanicalDiscipline] No se pudo eliminar un elemento; se omite: " + ex.Message, ex); }
                            }

                            // Committed even when some deletions failed, so partial results are
                            // kept and reported with the success text.
                            trans.Commit();
                        }

                        return $"Elementos eliminados: {deletedCount}\n\n" +
                               $"Operación completada exitosamente.";
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Creates one straight duct between two picked points, using the first DuctType found.
        /// Both picks happen before the transaction opens, so a cancel at either pick returns
        /// without starting one.
        /// </summary>
        private async Task<CommandResult> CreateDuctsAsync(
            System.Collections.Generic.Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    externalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        var uidoc = app.ActiveUIDocument;
                        string result = "";

                        var collector = new FilteredElementCollector(doc);
                        // Takes the first DuctType in collector order, whatever its shape or name.
                        var ductTypes = collector.OfClass(typeof(DuctType)).Cast<DuctType>().FirstOrDefault();

                        if (ductTypes == null)
                        {
                            return "No hay tipos de ducto disponibles.\nCarga familias de ductos.";
                        }

                        // Falls back to the first Level the collector yields, which is collector
                        // order and not necessarily the lowest level.
                        var level = doc.ActiveView.GenLevel ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();

                        XYZ startPoint = RevitElementHelpers.PickPoint(uidoc, "Selecciona punto de inicio del ducto");
                        if (startPoint == null) return "Operación cancelada.";

                        XYZ endPoint = RevitElementHelpers.PickPoint(uidoc, "Selecciona punto final del ducto");
                        if (endPoint == null) return "Operación cancelada.";

                        using (Transaction trans = new Transaction(doc, "Crear Ducto"))
                        {
                            trans.Start();
                            try
                            {
                                // If creation throws, the catch rolls back and the exception
                                // message becomes the result text.
                                var duct = Duct.Create(doc, new FilteredElementCollector(doc).OfClass(typeof(MechanicalSystemType)).FirstElementId(), ductTypes.Id, level.Id, startPoint, endPoint);
                                result = $"Ducto creado exitosamente\n\nTipo: {ductTypes.Name}\nNivel: {level.Name}";
                                trans.Commit();
                            }
                            catch (System.Exception ex)
                            {
                                result = $"Error: {ex.Message}";
                                trans.RollBack();
                            }
                        }

                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Places one mechanical-equipment instance at a picked point on the active view's level,
        /// preferring a type whose name mentions a fan.
        /// </summary>
        private async Task<CommandResult> CreateFansAsync(
            System.Collections.Generic.Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    externalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        var uidoc = app.ActiveUIDocument;
                        string result = "";

                        // Searches type names (FamilySymbol.Name), not family names, for "fan" or
                        // "ventilador" in lowercase.
                        var fanType = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                            .OfClass(typeof(FamilySymbol))
                            .Cast<FamilySymbol>()
                            .FirstOrDefault(fs => fs.Name.ToLower().Contains("fan") || fs.Name.ToLower().Contains("ventilador"));

                        // If no type has a fan-like name, any mechanical-equipment type is used
                        // instead. The element placed may then not be a fan, but the message still
                        // says "Ventilador".
                        if (fanType == null)
                        {
                            fanType = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MechanicalEquipment).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().FirstOrDefault();
                        }

                        if (fanType == null)
                        {
                            return "No hay familias de ventiladores/equipos disponibles.\nCarga familias de equipos mecánicos.";
                        }

                        var level = doc.ActiveView.GenLevel ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
                        // The pick happens before the transaction starts. A null point returns the
                        // cancel text without opening one.
                        XYZ location = RevitElementHelpers.PickPoint(uidoc, "Selecciona ubicación del ventilador");
                        if (location == null) return "Operación cancelada.";

                        using (Transaction trans = new Transaction(doc, "Crear Ventilador"))
                        {
                            trans.Start();
                            try
                            {
                                // Activating the type changes the document, so it happens inside
                                // the open transaction.
                                if (!fanType.IsActive)
                                    fanType.Activate();

                                var fan = doc.Create.NewFamilyInstance(location, fanType, level, StructuralType.NonStructural);
                                result = $"Ventilador creado exitosamente\n\nTipo: {fanType.Name}\nNivel: {level.Name}";
                                trans.Commit();
                            }
                            catch (System.Exception ex)
                            {
                                result = $"Error: {ex.Message}";
                                trans.RollBack();
                            }
                        }
                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Creates one sheet with the first title block found and numbers it from the current time.
        /// It then places at most one existing plan view whose name suggests mechanical or HVAC
        /// work.
        /// </summary>
        private async Task<CommandResult> CreateSheetsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        string result = "";

                        using (Transaction trans = new Transaction(doc, "Crear Hojas HVAC"))
                        {
                            trans.Start();
                            try
                            {
                                // Takes the first title-block type in the document. Without one no
                                // sheet can be created, so the branch below rolls back and
                                // explains why.
                                var titleBlock = new FilteredElementCollector(doc)
                                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                                    .OfClass(typeof(FamilySymbol))
                                    .Cast<FamilySymbol>()
                                    .FirstOrDefault();

                                if (titleBlock == null)
                                {
                                    trans.RollBack();
                                    return "No hay bloques de título disponibles.\nCarga una familia de bloque de título primero.";
                                }

                                // Activated inside the transaction, before ViewSheet.Create uses
                                // the type.
                                if (!titleBlock.IsActive)
                                    titleBlock.Activate();

                                // The sheet name is the same fixed text on every run; only the
                                // number varies.
                                var sheet = ViewSheet.Create(doc, titleBlock.Id);
                                sheet.Name = "HVAC - Planta Mecánica";
                                // The number is "M-" followed by hours, minutes and seconds, so a
                                // run at 14:05:09 gives M-140509. Two runs in the same second
                                // produce the same number; an exception from this assignment
                                // reaches the outer catch, which rolls back the sheet.
                                sheet.SheetNumber = $"M-{System.DateTime.Now:HHmmss}";

                                // Intentar colocar vistas MEP existentes
                                var mepViews = new FilteredElementCollector(doc)
                                    .OfClass(typeof(ViewPlan))
                                    .Cast<ViewPlan>()
                                    .Where(v => v.ViewType == ViewType.FloorPlan && !v.IsTemplate && v.CanBePrinted &&
                                                (v.Name.ToLower().Contains("mec") || v.Name.ToLower().Contains("hvac")))
                                    .Take(1)
                                    .ToList();

                                // The filter keeps printable, non-template floor plans whose
                                // lowercase name contains "mec" or "hvac", and Take(1) limits
                                // placement to one view. viewsPlaced can therefore only be 0 or 1.
                                int viewsPlaced = 0;
                                foreach (var view in mepViews)
                                {
                                    try
                                    {
                                        // When CanAddViewToSheet returns false, the view is
                                        // skipped without an error and viewsPlaced stays 0.
                                        if (Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id))
                                        {
                                            // Centro de la hoja A1: ~1.5x1 pies
                                            Viewport.Create(doc, sheet.Id, view.Id, new XYZ(1.5, 1.0, 0));
                                            viewsPlaced++;
                                        }
                                    }
                                    catch (System.Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "MechanicalDiscipline.CreateSheetsAsync", "[MechanicalDiscipline] No se pudo colocar una vista; se omite: " + ex.Message, ex); }
                                }

                                result = $"Hoja HVAC creada exitosamente\n\nNombre: {sheet.Name}\nNúmero: {sheet.SheetNumber}\nVistas colocadas: {viewsPlaced}";
                                trans.Commit();
                            }
                            catch (System.Exception ex)
                            {
                                result = $"Error: {ex.Message}";
                                trans.RollBack();
                            }
                        }

                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// For each level, in order of elevation, creates a floor plan named "HVAC - &lt;level&gt;"
        /// unless a plan on that level already has "mec" in its name. One transaction covers all
        /// levels; a level that fails is logged and the rest continue.
        /// </summary>
        private async Task<CommandResult> CreateMechanicalViewsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        string result = "";
                        int viewsCreated = 0;

                        using (Transaction trans = new Transaction(doc, "Crear Vistas Mecánicas"))
                        {
                            trans.Start();
                            try
                            {
                                // Takes the first view family type of the FloorPlan family.
                                // Without one no plan can be created, so the transaction is rolled
                                // back and a message returned.
                                var viewFamilyType = new FilteredElementCollector(doc)
                                    .OfClass(typeof(ViewFamilyType))
                                    .Cast<ViewFamilyType>()
                                    .FirstOrDefault(vft => vft.ViewFamily == ViewFamily.FloorPlan);

                                if (viewFamilyType == null)
                                {
                                    trans.RollBack();
                                    return "No se encontró tipo de vista de planta.";
                                }

                                // Ordering by elevation makes views appear from the lowest level
                                // up.
                                var levels = new FilteredElementCollector(doc)
                                    .OfClass(typeof(Level))
                                    .Cast<Level>()
                                    .OrderBy(l => l.Elevation)
                                    .ToList();

                                // Picks the first view template whose lowercase name contains
                                // "mec", "hvac" or "mechanical". A null result means no template
                                // is assigned.
                                var template = new FilteredElementCollector(doc)
                                    .OfClass(typeof(View))
                                    .Cast<View>()
                                    .FirstOrDefault(v => v.IsTemplate &&
                                                        (v.Name.ToLower().Contains("mec") || v.Name.ToLower().Contains("hvac") || v.Name.ToLower().Contains("mechanical")));

                                foreach (var level in levels)
                                {
                                    try
                                    {
                                        // Only a plan on this level whose name contains "mec"
                                        // counts as existing. The names this loop assigns start
                                        // with "HVAC - " and do not contain "mec".
                                        var existingView = new FilteredElementCollector(doc)
                                            .OfClass(typeof(ViewPlan))
                                            .Cast<ViewPlan>()
                                            .FirstOrDefault(v => v.GenLevel?.Id == level.Id && v.Name.ToLower().Contains("mec"));

                                        if (existingView != null)
                                            continue;

                                        var view = ViewPlan.Create(doc, viewFamilyType.Id, level.Id);
                                        // View names must be unique in a document, so if "HVAC -
                                        // <level>" is already taken this assignment throws, the
                                        // new view is deleted, and the catch logs and skips the
                                        // level.
                                        try { view.Name = $"HVAC - {level.Name}"; }
                                        catch { doc.Delete(view.Id); throw; }

                                        // The template is assigned only when a matching one was
                                        // found above.
                                        if (template != null)
                                            view.ViewTemplateId = template.Id;

                                        // The discipline is written only when the view has the
                                        // parameter and it is writable; otherwise this step is
                                        // skipped without an error.
                                        var discipline = view.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE);
                                        if (discipline != null && !discipline.IsReadOnly)
                                            discipline.Set(4);

                                        viewsCreated++;
                                    }
                                    catch (System.Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "MechanicalDiscipline.CreateMechanicalViewsAsync", "[MechanicalDiscipline] No se pudo crear una vista; se omite: " + ex.Message, ex); }
                                }

                                // "Niveles procesados" counts every level, including ones skipped
                                // as existing or failed. For example, 5 levels of which 2 already
                                // have a plan give 3 views created.
                                result = $"Vistas mecánicas creadas: {viewsCreated}\n\nNiveles procesados: {levels.Count}\nTipo de vista: Floor Plan\nDisciplina: Mecánica";
                                trans.Commit();
                            }
                            catch (System.Exception ex)
                            {
                                result = $"Error: {ex.Message}";
                                trans.RollBack();
                            }
                        }

                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Creates a duct schedule named with a timestamp. It then tries to add five fields, each
        /// chosen by the first word of the wanted field name.
        /// </summary>
        private async Task<CommandResult> CreateDuctSchedulesAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        string result = "";

                        using (Transaction trans = new Transaction(doc, "Crear Tabla de Ductos"))
                        {
                            trans.Start();
                            try
                            {
                                // Building the ElementId from OST_DuctCurves makes a schedule of
                                // the duct category.
                                var schedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_DuctCurves));
                                // A timestamp down to the second keeps names different for runs
                                // more than a second apart.
                                schedule.Name = $"Tabla de Ductos - {System.DateTime.Now:yyyyMMdd_HHmmss}";

                                var definition = schedule.Definition;
                                var schedulableFields = definition.GetSchedulableFields();

                                string[] fieldsToAdd = { "Family and Type", "Size", "Length", "System Type", "System Name" };
                                int fieldsAdded = 0;

                                foreach (var fieldName in fieldsToAdd)
                                {
                                    // Only the first word of each wanted name is matched against
                                    // the lowercase field names: "family", "size", "length",
                                    // "system", "system". The last two therefore resolve to the
                                    // same first field that contains "system", and any field whose
                                    // name merely contains the word can win.
                                    var field = schedulableFields.FirstOrDefault(f => f.GetName(doc).ToLower().Contains(fieldName.ToLower().Split(' ')[0]));
                                    if (field != null)
                                    {
                                        try
                                        {
                                            // AddField exceptions are caught per field, so
                                            // fieldsAdded counts only fields actually added. The
                                            // schedule is kept even if none were added.
                                            definition.AddField(field);
                                            fieldsAdded++;
                                        }
                                        catch (System.Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "MechanicalDiscipline.CreateDuctSchedulesAsync", "[MechanicalDiscipline] No se pudo agregar un campo al schedule; se omite: " + ex.Message, ex); }
                                    }
                                }

                                // Counts every duct instance in the project, regardless of what
                                // the schedule shows.
                                int totalDucts = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_DuctCurves).WhereElementIsNotElementType().Count();
                                result = $"Tabla de ductos creada exitosamente\n\nNombre: {schedule.Name}\nCampos agregados: {fieldsAdded}\nDuctos en proyecto: {totalDucts}";
                                trans.Commit();
                            }
                            catch (System.Exception ex)
                            {
                                result = $"Error: {ex.Message}";
                                trans.RollBack();
                            }
                        }

                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Reports only: counts legends and candidate elements and explains how to make a legend in
        /// the user interface. Nothing in the document changes.
        /// </summary>
        private async Task<CommandResult> CreateLegendsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;

                        int equipmentCount = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MechanicalEquipment).WhereElementIsNotElementType().Count();
                        int diffuserCount = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_DuctTerminal).WhereElementIsNotElementType().Count();

                        // Legend views are found by checking ViewType on every View element.
                        int legendCount = new FilteredElementCollector(doc)
                            .OfClass(typeof(View))
                            .Cast<View>()
                            .Where(v => v.ViewType == ViewType.Legend)
                            .Count();

                        string result = $"LEYENDAS HVAC\n\n" +
                                      $"Leyendas existentes: {legendCount}\n\n" +
                                      $"Elementos disponibles para leyenda:\n" +
                                      $"• Equipos HVAC: {equipmentCount}\n" +
                                      $"• Terminales: {diffuserCount}\n\n" +
                                      $"Para crear leyenda: View > Legends > Legend\n" +
                                      $" Luego usa 'Legend Component' para agregar símbolos.";

                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Filters the document's warnings by keywords in their lowercase description and lists up
        /// to ten of them, each cut to at most 80 characters.
        /// </summary>
        private async Task<CommandResult> AnalyzeWarningsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        var failures = doc.GetWarnings();

                        // Matching by substring means any description containing these letter runs
                        // counts. For example, a warning mentioning "stairs" matches "air".
                        var mechanicalIssues = failures.Where(w =>
                        {
                            string desc = w.GetDescriptionText().ToLower();
                            return desc.Contains("duct") || desc.Contains("hvac") ||
                                   desc.Contains("mechanical") || desc.Contains("air") ||
                                   desc.Contains("flow");
                        }).ToList();

                        string result = $"ANALISIS DE WARNINGS MECANICOS\n\n" +
                                      $"Warnings mecánicos: {mechanicalIssues.Count}\n" +
                                      $"Total warnings proyecto: {failures.Count}\n\n";

                        if (mechanicalIssues.Any())
                        {
                            result += "DETALLE:\n";
                            int shown = 0;
                            foreach (var warning in mechanicalIssues.Take(10))
                            {
                                shown++;
                                // Min(80, length) keeps Substring in range for short texts. The
                                // "..." is appended either way, so a 50-character description
                                // prints in full followed by "...".
                                result += $"{shown}. {warning.GetDescriptionText().Substring(0, System.Math.Min(80, warning.GetDescriptionText().Length))}...\n";
                            }
                            // For example, 14 matching warnings print 10 lines followed by "... y
                            // 4 más."
                            if (mechanicalIssues.Count > 10)
                                result += $"\n... y {mechanicalIssues.Count - 10} más.";
                        }
                        else
                        {
                            result += "No se encontraron warnings mecánicos.";
                        }

                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Gives a rough load based on area: it sums ROOM_AREA over all MEP spaces and applies a
        /// fixed 100 W/m². HVAC zones and equipment are only counted.
        /// </summary>
        private async Task<CommandResult> AnalyzeThermalLoadsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;

                        var spaces = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_MEPSpaces)
                            .WhereElementIsNotElementType()
                            .ToList();

                        var systems = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_HVAC_Zones)
                            .WhereElementIsNotElementType()
                            .ToList();

                        int equipmentCount = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MechanicalEquipment).WhereElementIsNotElementType().Count();

                        double totalArea = 0;
                        foreach (var space in spaces)
                        {
                            // Spaces without the area parameter add nothing, and spaces whose area
                            // is zero add zero.
                            var areaParam = space.get_Parameter(BuiltInParameter.ROOM_AREA);
                            if (areaParam != null)
                            {
                                totalArea += areaParam.AsDouble();
                            }
                        }

                        // ROOM_AREA is read in square feet, Revit's internal unit; 0.092903
                        // converts it to m², then 100 W/m² is applied and 3.412 gives BTU/h. For
                        // example, 1000 ft² gives 92.90 m², 9290 W and about 31698 BTU/h.
                        double estimatedLoadW = totalArea * 0.092903 * 100;
                        double estimatedBTU = estimatedLoadW * 3.412;

                        // With no spaces, the area and both loads print as 0 and the report is
                        // still returned.
                        string result = $"ANALISIS DE CARGAS TERMICAS\n\n" +
                                       $"ESPACIOS Y SISTEMAS:\n" +
                                       $"• Espacios MEP: {spaces.Count}\n" +
                                       $"• Sistemas HVAC: {systems.Count}\n" +
                                       $"• Área total: {totalArea * 0.092903:F2} m²\n\n" +
                                       $" EQUIPOS:\n" +
                                       $"• Equipos HVAC: {equipmentCount}\n\n" +
                                       $"ESTIMACION CARGAS:\n" +
                                       $"• Carga estimada: {estimatedLoadW:F0} W\n" +
                                       $"• Equivalente: {estimatedBTU:F0} BTU/h\n" +
                                       $"• (Basado en 100 W/m²)\n\n" +
                                       $"Use Analyze > Heating and Cooling Loads para cálculo preciso.";

                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Sorts duct terminals into supply and return by the text of their system classification
        /// and sums their flow values. Both sums, in the host's internal cubic feet per second, are
        /// scaled by 101.94 for the m³/h display, and the result is called balanced when the
        /// difference is under 10% of supply.
        /// </summary>
        private async Task<CommandResult> AnalyzeAirflowAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;

                        var terminals = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_DuctTerminal)
                            .WhereElementIsNotElementType()
                            .Cast<FamilyInstance>()
                            .ToList();

                        double totalFlowSupply = 0;
                        double totalFlowReturn = 0;
                        int supplyCount = 0;
                        int returnCount = 0;

                        foreach (var terminal in terminals)
                        {
                            var flowParam = terminal.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM);
                            // A terminal without the flow parameter adds 0 but is still counted in
                            // its group.
                            double flow = flowParam?.AsDouble() ?? 0;

                            var systemParam = terminal.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
                            var systemType = systemParam?.AsValueString() ?? "";

                            // The classification is matched as lowercase text in English or
                            // Spanish. Terminals whose classification mentions neither, such as
                            // empty ones, join neither sum but are included in the final total.
                            if (systemType.ToLower().Contains("supply") || systemType.ToLower().Contains("suministro"))
                            {
                                totalFlowSupply += flow;
                                supplyCount++;
                            }
                            else if (systemType.ToLower().Contains("return") || systemType.ToLower().Contains("retorno"))
                            {
                                totalFlowReturn += flow;
                                returnCount++;
                            }
                        }

                        // One cubic foot per second is 101.94 m³/h. Both sums use the same factor,
                        // so the balance equals the raw difference times 101.94.
                        double totalFlowM3h = totalFlowSupply * 101.94;
                        double returnFlowM3h = totalFlowReturn * 101.94;
                        double balance = totalFlowM3h - returnFlowM3h;

                        // The result is balanced when |supply − return| < 10% of supply. For
                        // example, supply 1 and return 0.95 give 101.9 and 96.8 m³/h, a
                        // difference of 5.1 against a limit of 10.2, so "Balanceado". With zero
                        // supply the limit is 0 and the strict test never holds, so even 0 against
                        // 0 prints "Revisar balance".
                        string result = $"ANALISIS DE FLUJO DE AIRE\n\n" +
                                       $"SUMINISTRO:\n" +
                                       $"• Terminales: {supplyCount}\n" +
                                       $"• Flujo total: {totalFlowM3h:F0} m³/h\n\n" +
                                       $"RETORNO:\n" +
                                       $"• Terminales: {returnCount}\n" +
                                       $"• Flujo total: {returnFlowM3h:F0} m³/h\n\n" +
                                       $"BALANCE:\n" +
                                       $"• Diferencia: {balance:F0} m³/h\n" +
                                       $"• Estado: {(System.Math.Abs(balance) < totalFlowM3h * 0.1 ? "Balanceado" : "Revisar balance")}\n\n" +
                                       $"Total terminales: {terminals.Count}";

                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Produces the same three counts as CountMechanicalElementsAsync, headed by the document
        /// title.
        /// </summary>
        private async Task<CommandResult> GenerateMechanicalReportAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    _cachedExternalEvent, eventHandler,
                    app =>
                    {
                        var doc = app.ActiveUIDocument?.Document;

                        int equipmentCount = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_MechanicalEquipment);
                        int ductCount = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_DuctCurves);
                        int terminalCount = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_DuctTerminal);

                        // The total is again the plain sum of equipment, ducts and terminals.
                        string result = $"=== REPORTE MECÁNICO ===\n\n" +
                                       $"Proyecto: {doc.Title}\n\n" +
                                       $"ELEMENTOS:\n" +
                                       $"• Equipos HVAC: {equipmentCount}\n" +
                                       $"• Ductos: {ductCount}\n" +
                                       $"• Terminales: {terminalCount}\n\n" +
                                       $"Total: {equipmentCount + ductCount + terminalCount}";

                        return result;
                    });

                return CommandResult.Ok(resultMessage);
            }
            catch (System.Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }
    }
}
