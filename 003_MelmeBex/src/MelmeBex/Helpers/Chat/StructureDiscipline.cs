/*
 * Supplies the structural discipline's command menus as label/code pairs and turns chosen codes
 * into Revit work. Each command method hands a delegate to
 * RevitElementHelpers.ExecuteRevitActionAsync along with an ExternalEvent and a
 * RevitExternalEventHandler, awaits the string that comes back and wraps it in a CommandResult.
 * Exceptions escaping that call become CommandResult.Fail. Placement commands open a transaction,
 * take the first loaded family type of the category, ask the user for points and roll back on
 * cancel or error. The document and analyze dispatchers store the incoming ExternalEvent in a
 * field first, because most helpers read that field instead of taking the event as an argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Stubs detallados para el chatbot de estructuras.
    /// </summary>
    public partial class StructureDiscipline : IDisciplineHandler
    {
        /// <summary>
        /// Holds the ExternalEvent last passed to ExecuteDocumentCommandAsync or
        /// ExecuteAnalyzeCommandAsync. The reinforcement, plan, sheet, tag, schedule and dimension
        /// helpers read it, so one of those dispatchers must have run before them. Until then it is
        /// null.
        /// </summary>
        private ExternalEvent _cachedExternalEvent;

        public string DisciplineName => "Estructuras";
        public string DisciplineCode => "STRUCTURE";

        /// <summary>
        /// Each entry pairs the Spanish label shown in chat with the command code returned when it
        /// is picked. A new array is built on every call.
        /// </summary>
        public (string, string)[] GetCreateOptions()
        {
            return new[]
            {
                ("Columnas", "CREATE_COLUMNS"),
                ("Vigas", "CREATE_BEAMS"),
                ("Losas", "CREATE_SLABS"),
                ("Cimentaciones", "CREATE_FOUNDATIONS"),
                ("Arriostres", "CREATE_BRACES"),
                ("Muros estructurales", "CREATE_STRUCTURAL_WALLS"),
                ("Armaduras", "CREATE_TRUSSES"),
                ("Refuerzos", "CREATE_REINFORCEMENT")
            };
        }

        /// <summary>
        /// These codes match cases in ExecuteDocumentCommandAsync. That switch also accepts shorter
        /// TAG_ and DIM_ codes that no entry here lists.
        /// </summary>
        public (string, string)[] GetDocumentOptions()
        {
            return new[]
            {
                ("Colocar hojas", "DOC_SHEETS"),
                ("Etiquetar columnas", "DOC_TAG_COLUMNS"),
                ("Etiquetar vigas", "DOC_TAG_BEAMS"),
                ("Crear vistas estructurales", "DOC_CREATE_STRUCTURAL_VIEWS"),
                ("Generar tablas de encofrados", "DOC_FORMWORK_SCHEDULES"),
                ("Exportar cálculos", "DOC_EXPORT_CALCS")
            };
        }

        /// <summary>
        /// Every code listed here has a case in ExecuteAnalyzeCommandAsync, so renaming a code
        /// means changing that switch as well.
        /// </summary>
        public (string, string)[] GetAnalyzeOptions()
        {
            return new[]
            {
                ("Verificar warnings", "ANALYZE_WARNINGS"),
                ("Contar elementos", "ANALYZE_COUNT"),
                ("Calcular encofrados", "ANALYZE_FORMWORK"),
                ("Calcular acero", "ANALYZE_STEEL"),
                ("Verificar dimensiones", "ANALYZE_DIMENSIONS"),
                ("Generar reporte estructural", "ANALYZE_STRUCTURAL_REPORT")
            };
        }

        /// <summary>
        /// Modify entries use the same label/code tuple shape as the other option lists.
        /// </summary>
        public (string, string)[] GetModifyOptions()
        {
            return new[]
            {
                ("Cambiar perfil", "MODIFY_PROFILE"),
                ("Ajustar dimensiones", "MODIFY_DIMENSIONS"),
                ("Cambiar material", "MODIFY_MATERIAL"),
                ("Rotar elementos", "MODIFY_ROTATE"),
                ("Eliminar", "MODIFY_DELETE")
            };
        }

        /// <summary>
        /// Places one beam between two picked points. All work runs inside the delegate given to
        /// ExecuteRevitActionAsync, and every outcome comes back as the message string, including
        /// rollbacks and caught errors. As a result the method returns CommandResult.Ok even when
        /// the message begins with Error. Only exceptions thrown by ExecuteRevitActionAsync itself
        /// reach the outer catch and produce Fail. The parameters dictionary is not read.
        /// </summary>
        private async Task<CommandResult> CreateBeamsAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, externalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    var uiDoc = app.ActiveUIDocument;
                    string msg = "";

                    // The transaction starts before the point picks, so the user picks while it is
                    // open. Every early return rolls it back first.
                    using (var trans = new Transaction(doc, "Crear Vigas"))
                    {
                        trans.Start();
                        try
                        {
                            // Takes whichever framing type the collector yields first, with no
                            // choice by name or size. Brace creation uses the same query, so both
                            // commands get the same type.
                            var structuralCategory = new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                                .OfClass(typeof(FamilySymbol))
                                .Cast<FamilySymbol>();

                            var framingType = structuralCategory.FirstOrDefault();

                            if (framingType == null)
                            {
                                msg = "No hay tipos de viga estructural disponibles.";
                                trans.RollBack();
                                return msg;
                            }

                            // A family type must be active before instances of it can be placed.
                            // Activation happens inside the transaction, so a rollback undoes it
                            // too.
                            if (!framingType.IsActive)
                                framingType.Activate();

                            // GenLevel is null for views with no associated level, such as 3D or
                            // section views. In that case the first level returned by GetAllLevels
                            // is used.
                            var level = doc.ActiveView.GenLevel ?? RevitElementHelpers.GetAllLevels(doc).FirstOrDefault();

                            // A null point means the pick was cancelled. Rolling back leaves
                            // nothing from this run in the model, not even the type activation.
                            var p1 = RevitElementHelpers.PickPoint(uiDoc, "Selecciona punto inicial de la viga");
                            if (p1 == null) { msg = "Operación cancelada."; trans.RollBack(); return msg; }

                            var p2 = RevitElementHelpers.PickPoint(uiDoc, "Selecciona punto final de la viga");
                            if (p2 == null) { msg = "Operación cancelada."; trans.RollBack(); return msg; }

                            // The beam follows this bound line between the two picks.
                            // Line.CreateBound throws if the points are too close together, and
                            // the catch below turns that into an Error message.
                            var line = Line.CreateBound(p1, p2);
                            var beam = doc.Create.NewFamilyInstance(line, framingType, level, Autodesk.Revit.DB.Structure.StructuralType.Beam);

                            // The length is the straight distance between the picks in Revit
                            // internal units, passed through FeetToMeters. It is printed with two
                            // decimals, so 3.048 shows as 3.05.
                            var lengthM = RevitElementHelpers.FeetToMeters(p1.DistanceTo(p2));
                            msg = $"Viga creada exitosamente\n" +
                                   $"Tipo: {framingType.Name}\n" +
                                   $"Longitud: {lengthM:F2} m\n" +
                                   $"Nivel: {level.Name}";

                            // Commit comes after the success text is built. If Commit throws, the
                            // catch replaces that text with the error.
                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            msg = $"Error: {ex.Message}";
                            trans.RollBack();
                        }
                    }
                    return msg;
                });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Places one footing at a single picked point. It follows the same transaction, cancel and
        /// error-as-message pattern as beam creation.
        /// </summary>
        private async Task<CommandResult> CreateFoundationsAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, externalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    var uiDoc = app.ActiveUIDocument;
                    string msg = "";

                    using (var trans = new Transaction(doc, "Crear Cimentaciones"))
                    {
                        trans.Start();
                        try
                        {
                            // Uses the first loaded structural foundation type. If there is none,
                            // the message tells the user to load a footing family and nothing is
                            // created.
                            var foundationCategory = new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                                .OfClass(typeof(FamilySymbol))
                                .Cast<FamilySymbol>();

                            var foundationType = foundationCategory.FirstOrDefault();

                            if (foundationType == null)
                            {
                                msg = "No hay tipos de cimentación disponibles.\n\nCarga una familia de zapata o cimentación.";
                                trans.RollBack();
                                return msg;
                            }

                            if (!foundationType.IsActive)
                                foundationType.Activate();

                            // Unlike beams and braces, the level here is always the first one
                            // GetAllLevels returns, never the active view's level.
                            var levels = RevitElementHelpers.GetAllLevels(doc);
                            var level = levels.FirstOrDefault();

                            var point = RevitElementHelpers.PickPoint(uiDoc, "Selecciona ubicación de la cimentación");
                            if (point == null) { msg = "Operación cancelada."; trans.RollBack(); return msg; }

                            // Point-based placement with StructuralType.Footing. The message
                            // reports the picked point's X and Y in meters, but not its Z.
                            var foundation = doc.Create.NewFamilyInstance(point, foundationType, level, Autodesk.Revit.DB.Structure.StructuralType.Footing);

                            msg = $"Cimentación creada exitosamente\n" +
                                   $"Tipo: {foundationType.Name}\n" +
                                   $"Nivel: {level.Name}\n" +
                                   $"Ubicación: X={RevitElementHelpers.FeetToMeters(point.X):F2}m, Y={RevitElementHelpers.FeetToMeters(point.Y):F2}m";

                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            msg = $"Error: {ex.Message}";
                            trans.RollBack();
                        }
                    }
                    return msg;
                });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Places one brace between two picked points. It differs from beam creation only in
        /// StructuralType.Brace, its message texts and a result that leaves out the level.
        /// </summary>
        private async Task<CommandResult> CreateBracesAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, externalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    var uiDoc = app.ActiveUIDocument;
                    string msg = "";

                    using (var trans = new Transaction(doc, "Crear Arriostres"))
                    {
                        trans.Start();
                        try
                        {
                            // This is the same framing query as for beams, so the brace uses
                            // whatever framing type comes first, with no filtering for brace
                            // families.
                            var braceCategory = new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                                .OfClass(typeof(FamilySymbol))
                                .Cast<FamilySymbol>();

                            var braceType = braceCategory.FirstOrDefault();

                            if (braceType == null)
                            {
                                msg = "No hay tipos de estructura de armado disponibles.";
                                trans.RollBack();
                                return msg;
                            }

                            if (!braceType.IsActive)
                                braceType.Activate();

                            var level = doc.ActiveView.GenLevel ?? RevitElementHelpers.GetAllLevels(doc).FirstOrDefault();

                            var p1 = RevitElementHelpers.PickPoint(uiDoc, "Punto inicial del arriostre");
                            if (p1 == null) { msg = "Operación cancelada."; trans.RollBack(); return msg; }

                            var p2 = RevitElementHelpers.PickPoint(uiDoc, "Punto final del arriostre");
                            if (p2 == null) { msg = "Operación cancelada."; trans.RollBack(); return msg; }

                            var line = Line.CreateBound(p1, p2);
                            // Beam and brace placement differ only in the StructuralType argument,
                            // which sets how Revit classifies the framing instance.
                            var brace = doc.Create.NewFamilyInstance(line, braceType, level, Autodesk.Revit.DB.Structure.StructuralType.Brace);

                            msg = $"Arriostre creado exitosamente\n" +
                                   $"Tipo: {braceType.Name}\n" +
                                   $"Longitud: {RevitElementHelpers.FeetToMeters(p1.DistanceTo(p2)):F2} m";

                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            msg = $"Error: {ex.Message}";
                            trans.RollBack();
                        }
                    }
                    return msg;
                });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Walls come from the shared CreateWalls delegate in DelegateCache.Instance. This wrapper
        /// passes its own externalEvent argument and does not use parameters.
        /// </summary>
        private async Task<CommandResult> CreateStructuralWallsAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync<string>(uiApp, externalEvent, eventHandler, DelegateCache.Instance.CreateWalls);
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// This wrapper passes _cachedExternalEvent instead of its externalEvent argument, so a
        /// dispatcher must have stored the event before it is called.
        /// </summary>
        private async Task<CommandResult> CreateReinforcementAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync<string>(uiApp, _cachedExternalEvent, eventHandler, DelegateCache.Instance.GenerateRebar);
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Runs the shared CreateStructuralPlans delegate through the stored external event and
        /// returns its text unchanged.
        /// </summary>
        private async Task<CommandResult> CreateStructuralPlansAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync<string>(uiApp, _cachedExternalEvent, eventHandler, DelegateCache.Instance.CreateStructuralPlans);
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Routes a document command code to its helper and awaits the result. The event is stored
        /// before the switch because every helper reads _cachedExternalEvent. Some codes are
        /// aliases: TAG_COLUMNS and DOC_TAG_COLUMNS both tag columns, and DIM_STRUCTURAL_GRIDS and
        /// DIM_GRIDS both dimension grids. An unknown code returns Fail rather than throwing, and
        /// parameters is never passed on.
        /// </summary>
        public async Task<CommandResult> ExecuteDocumentCommandAsync(string commandCode, Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            _cachedExternalEvent = externalEvent;
            try
            {
                switch (commandCode)
                {
                    case "DOC_SHEETS": return await CreateStructuralSheetsAsync(uiApp, eventHandler);
                    case "TAG_COLUMNS":
                    case "DOC_TAG_COLUMNS": return await TagColumnsAsync(uiApp, eventHandler);
                    case "TAG_BEAMS":
                    case "DOC_TAG_BEAMS": return await TagBeamsAsync(uiApp, eventHandler);
                    case "TAG_FOUNDATIONS": return await TagFoundationsAsync(uiApp, eventHandler);
                    case "DIM_COLUMNS": return await DimensionColumnsAsync(uiApp, eventHandler);
                    case "DIM_STRUCTURAL_GRIDS":
                    case "DIM_GRIDS": return await DimensionGridsAsync(uiApp, eventHandler);
                    case "DIM_FOUNDATIONS": return await DimensionFoundationsAsync(uiApp, eventHandler);
                    // DIM_STRUCTURE chains the grid, column and foundation dimensioning helpers in
                    // a single command.
                    case "DIM_STRUCTURE": return await DimensionAllStructuralAsync(uiApp, eventHandler);
                    case "DOC_FORMWORK_SCHEDULES": return await GenerateFormworkSchedulesAsync(uiApp, eventHandler);
                    case "DOC_CREATE_STRUCTURAL_VIEWS": return await CreateStructuralViewsAsync(uiApp, eventHandler);
                    case "DOC_EXPORT_CALCS": return await ExportCalculationsAsync(uiApp, eventHandler);
                    default: return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
                }
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        #region Document Methods

        /// <summary>
        /// Creates one sheet per level inside a single transaction, giving every sheet the same
        /// title block type.
        /// </summary>
        private async Task<CommandResult> CreateStructuralSheetsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    int sheetsCreated = 0;
                    string msg;

                    using (var trans = new Transaction(doc, "Crear Hojas Estructurales"))
                    {
                        trans.Start();
                        try
                        {
                            // Keeps only the Id of the first title block type found. If none is
                            // loaded, the transaction rolls back and no sheet is created.
                            var titleBlockType = new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                                .OfClass(typeof(FamilySymbol))
                                .FirstOrDefault()?.Id;

                            if (titleBlockType == null)
                            {
                                trans.RollBack();
                                msg = "No hay bloques de titulo disponibles en el proyecto.";
                                return msg;
                            }

                            // Sorting by elevation gives the lowest level the first sheet number.
                            var levels = new FilteredElementCollector(doc)
                                .OfClass(typeof(Level))
                                .Cast<Level>()
                                .OrderBy(l => l.Elevation)
                                .ToList();

                            // Sheet numbers come from the running counter: three levels give
                            // S-100, S-101 and S-102. Revit requires unique sheet numbers, so an
                            // existing sheet with one of these numbers makes the assignment throw.
                            // The catch then rolls back every sheet created in this run.
                            foreach (var level in levels)
                            {
                                var sheet = ViewSheet.Create(doc, titleBlockType);
                                sheet.Name = $"Estructural - {level.Name}";
                                sheet.SheetNumber = $"S-{100 + sheetsCreated}";
                                sheetsCreated++;
                            }

                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            // The error path returns here, so the summary after the using block is
                            // only built after a successful commit.
                            trans.RollBack();
                            msg = $"Error: {ex.Message}";
                            return msg;
                        }
                    }

                    // The last number is 99 plus the count, so three sheets give "S-100 a S-102".
                    // The level count and the sheet count are the same value.
                    msg = $"Se crearon {sheetsCreated} hojas estructurales\n\n" +
                          $"Numeracion: S-100 a S-{99 + sheetsCreated}\n" +
                          $"Niveles procesados: {sheetsCreated}";
                    return msg;
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Column tagging is done by the shared TagColumns delegate, run through the stored
        /// external event. The beam, schedule and foundation wrappers below have the same shape.
        /// </summary>
        private async Task<CommandResult> TagColumnsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync<string>(uiApp, _cachedExternalEvent, eventHandler, DelegateCache.Instance.TagColumns);
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        private async Task<CommandResult> TagBeamsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync<string>(uiApp, _cachedExternalEvent, eventHandler, DelegateCache.Instance.TagBeams);
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// The formwork schedule command returns whatever text the BuildFormworkReport delegate
        /// produces.
        /// </summary>
        private async Task<CommandResult> GenerateFormworkSchedulesAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync<string>(uiApp, _cachedExternalEvent, eventHandler, DelegateCache.Instance.BuildFormworkReport);
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        private async Task<CommandResult> TagFoundationsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync<string>(uiApp, _cachedExternalEvent, eventHandler, DelegateCache.Instance.TagFoundations);
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        #endregion

        #region Dimension Methods

        /// <summary>
        /// Passes this class's own DimensionColumns method as the delegate, not one from
        /// DelegateCache.
        /// </summary>
        private async Task<CommandResult> DimensionColumnsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync<string>(uiApp, _cachedExternalEvent, eventHandler, DimensionColumns);
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Finds a grid's midpoint X by averaging its two end points, so ends at X=0 and X=20 give
        /// 10. The value stays in Revit internal units. A grid whose curve is not a Line, such as
        /// an arc grid, returns 0.
        /// </summary>
        private double GetGridMidpointX(Grid grid)
        {
            var line = grid.Curve as Line;
            if (line != null)
                return (line.GetEndPoint(0).X + line.GetEndPoint(1).X) / 2;
            return 0;
        }

        /// <summary>
        /// Applies the same averaging to Y. An arc grid also returns 0 here, which cannot be told
        /// apart from a straight grid centered on Y=0.
        /// </summary>
        private double GetGridMidpointY(Grid grid)
        {
            var line = grid.Curve as Line;
            if (line != null)
                return (line.GetEndPoint(0).Y + line.GetEndPoint(1).Y) / 2;
            return 0;
        }

        /// <summary>
        /// Runs the AnalyzeFoundationDimensions delegate through the stored external event and
        /// returns its text. Both DIM_FOUNDATIONS and DIM_STRUCTURE reach it.
        /// </summary>
        private async Task<CommandResult> DimensionFoundationsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync<string>(uiApp, _cachedExternalEvent, eventHandler, DelegateCache.Instance.AnalyzeFoundationDimensions);
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Uses this class's DimensionGrids method as the delegate. Both grid codes in the
        /// dispatcher lead here.
        /// </summary>
        private async Task<CommandResult> DimensionGridsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync<string>(uiApp, _cachedExternalEvent, eventHandler, DimensionGrids);
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Runs grid, column and foundation dimensioning in sequence, awaiting each step before
        /// requesting the next. Each helper catches its own exceptions and returns a CommandResult,
        /// so a failing step does not stop the later ones, and this method still returns Ok.
        /// </summary>
        private async Task<CommandResult> DimensionAllStructuralAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var results = new List<string>();

                // Acotar ejes
                var gridResult = await DimensionGridsAsync(uiApp, eventHandler);
                results.Add("Ejes: " + (gridResult.Success ? "" : ""));

                // Acotar columnas
                var columnResult = await DimensionColumnsAsync(uiApp, eventHandler);
                results.Add("Columnas: " + (columnResult.Success ? "" : ""));

                // Acotar fundaciones
                var foundationResult = await DimensionFoundationsAsync(uiApp, eventHandler);
                results.Add("Fundaciones: " + (foundationResult.Success ? "" : ""));

                // The summary joins the three result lines and points the user to the active view,
                // where the dimensions were placed.
                string message = "═══════════════════════════════════════\n" +
                                  " ACOTADO ESTRUCTURAL COMPLETO\n" +
                                  "═══════════════════════════════════════\n\n" +
                                  string.Join("\n", results) + "\n\n" +
                                  "Revisa la vista activa para ver las cotas creadas.";

                return CommandResult.Ok(message);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        #endregion

        #region Análisis de Ingeniería

        /// <summary>
        /// Stores the event for the helpers, then routes an analyze command code to its helper. An
        /// unknown code returns Fail, as in the document dispatcher. The parameters dictionary is
        /// not passed on.
        /// </summary>
        public async Task<CommandResult> ExecuteAnalyzeCommandAsync(string commandCode, Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            _cachedExternalEvent = externalEvent;
            try
            {
                switch (commandCode)
                {
                    case "ANALYZE_WARNINGS": return await AnalyzeWarningsAsync(uiApp, eventHandler);
                    case "ANALYZE_COUNT": return await CountStructuralElementsAsync(uiApp, eventHandler);
                    case "ANALYZE_FORMWORK": return await CalculateFormworkAsync(uiApp, eventHandler);
                    case "ANALYZE_STEEL": return await CalculateSteelAsync(uiApp, eventHandler);
                    case "ANALYZE_DIMENSIONS": return await AnalyzeDimensionsAsync(uiApp, eventHandler);
                    case "ANALYZE_STRUCTURAL_REPORT": return await GenerateStructuralReportAsync(uiApp, eventHandler);
                    default: return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
                }
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }
        #endregion
    }
}
