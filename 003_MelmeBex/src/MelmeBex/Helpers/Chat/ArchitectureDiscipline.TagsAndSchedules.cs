/*
 * Answers chat commands for the architecture discipline by running short read-only or editing
 * routines against the active Revit document and returning a Spanish text reply wrapped in a
 * CommandResult. Almost every command hands a lambda to
 * RevitElementHelpers.ExecuteRevitActionAsync together with the shared _cachedExternalEvent field,
 * and the string the lambda returns becomes the Ok message. Exceptions thrown while awaiting
 * become Fail results with the same "Error:" prefix. CreateRoofsAsync is the one method here that
 * assigns _cachedExternalEvent, from the event it receives. Only the schedule, grid-dimension and
 * tagging commands change the model, each inside its own named transaction; the rest count
 * elements, add up areas or scan warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Services;

namespace MelmeBex.Helpers.Chat
{
    public partial class ArchitectureDiscipline : IDisciplineHandler
    {
        /// <summary>
        /// Reports how many placed rooms exist and their combined area in square metres; despite
        /// the transaction it only reads the model, so committing leaves nothing changed.
        /// </summary>
        private async Task<CommandResult> CreateAreaSchedulesAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                // The lambda's string return is awaited as resultMessage; any exception raised
                // while awaiting is caught by the outer catch and becomes a Fail result.
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app => 
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    string result = "";

                    using (Transaction trans = new Transaction(doc, "Crear Tabla de Áreas"))
                    {
                        trans.Start();
                        try
                        {
                            // Rooms with Area 0, which includes unplaced or unenclosed rooms, are
                            // dropped so they count neither in the total nor in the room count.
                            var rooms = new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_Rooms)
                                .WhereElementIsNotElementType()
                                .Cast<Room>()
                                .Where(r => r.Area > 0)
                                .ToList();

                            // Room.Area is in Revit's internal square feet, and dividing by
                            // 10.7639 converts to square metres; for example rooms of 107.639 and
                            // 215.278 ft² sum to 322.917, giving 30.00 m².
                            double totalArea = rooms.Sum(r => r.Area) / 10.7639;
                            result = $"Resumen de Áreas\n\n" +
                                    $"Total habitaciones: {rooms.Count}\n" +
                                    $"Área total: {totalArea:F2} m²\n\n" +
                                    $"Para crear una tabla detallada:\nView > Schedules > Schedule/Quantities > Rooms";
                            // Committing an unchanged transaction is harmless; the reply text
                            // built just above is what the caller receives.
                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            // A failure inside the transaction is returned as message text rather
                            // than thrown, so the outer method still wraps it with
                            // CommandResult.Ok.
                            result = $"Error: {ex.Message}";
                            trans.RollBack();
                        }
                    }

                    return result;
                });

                // The message is passed through unchanged whether it holds the summary or an error
                // text from the inner catch.
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Counts wall and column instances visible in the active view and reports both numbers; no
        /// elements are created or copied.
        /// </summary>
        private async Task<CommandResult> DuplicateElementsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    View view = doc.ActiveView;
                    // Passing view.Id makes the collector return only elements visible in the
                    // active view, not the whole model; OST_Columns is the architectural column
                    // category, so structural columns are not counted here.
                    var walls = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(BuiltInCategory.OST_Walls)
                        .WhereElementIsNotElementType()
                        .ToList();

                    var columns = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(BuiltInCategory.OST_Columns)
                        .WhereElementIsNotElementType()
                        .ToList();

                    return $"Elementos en vista atacada:\nMuros: {walls.Count}\nColumnas: {columns.Count}";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Unlike the other commands, this uses the externalEvent argument instead of
        /// _cachedExternalEvent and has no try/catch, so an exception from the bundle faults the
        /// returned task instead of becoming a Fail result.
        /// </summary>
        private async Task<CommandResult> ExecuteBundleAsDisciplineAsync(string bundleCode, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            // Bridge for bundle commands when accessed via disciplines (chat, etc.)
            // Bundle commands need safe Revit API access through ExternalEvent
            var bundle = TasksBundleManager.GetBundle(bundleCode);
            // An unknown bundleCode yields a Fail before anything runs in Revit.
            if (bundle == null) return CommandResult.Fail("Comando no disponible.");
            var bundleResult = await bundle.ExecuteAsync(uiApp, externalEvent, eventHandler);
            // A null result from the bundle is treated as failure rather than an empty success.
            if (bundleResult == null) return CommandResult.Fail("No se obtuvo resultado de la operacion.");
            // The bundle's ToString text is the reply in both branches; only its Success flag
            // decides between Ok and Fail.
            return bundleResult.Success ? CommandResult.Ok(bundleResult.ToString()) : CommandResult.Fail(bundleResult.ToString());
        }

        /// <summary>
        /// Counts walls and columns visible in the active view and appends a label for the
        /// requested wall kind.
        /// </summary>
        private async Task<CommandResult> DimensionFilteredWallsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler, bool exteriorOnly)
        {
            try
            {
                // tipoMuro is the Spanish label picked by exteriorOnly and appears on the last
                // line of the reply.
                string tipoMuro = exteriorOnly ? "exteriores" : "interiores";
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    View view = doc.ActiveView;
                    var walls = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(BuiltInCategory.OST_Walls)
                        .WhereElementIsNotElementType()
                        .ToList();

                    var columns = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(BuiltInCategory.OST_Columns)
                        .WhereElementIsNotElementType()
                        .ToList();

                    return $"Análisis de elementos en vista:\nMuros: {walls.Count}\nColumnas: {columns.Count}\nTipo: {tipoMuro}";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Places at most two chained dimensions across the grids visible in the active view, one
        /// per direction group, and reports how many were made.
        /// </summary>
        private async Task<CommandResult> DimensionWallsAndGridsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    View view = doc.ActiveView;
                    int dimsCreated = 0;

                    // The first linear dimension type found is used, so which style appears
                    // depends on collector order; without any linear type the command stops before
                    // opening a transaction.
                    var dimType = new FilteredElementCollector(doc)
                        .OfClass(typeof(DimensionType))
                        .Cast<DimensionType>()
                        .FirstOrDefault(dt => dt.StyleType == DimensionStyleType.Linear);

                    // Returning early here means no transaction is started when nothing can be
                    // dimensioned.
                    if (dimType == null) return "No se encontró un tipo de cota lineal en el proyecto.";

                    var grids = new FilteredElementCollector(doc, view.Id)
                        .OfClass(typeof(Grid))
                        .Cast<Grid>()
                        .ToList();

                    // With no grids in the view there is nothing to reference, so the command ends
                    // with an explanatory message.
                    if (!grids.Any()) return "No se encontraron ejes en la vista activa.";

                    using (Transaction trans = new Transaction(doc, "Acotar Ejes"))
                    {
                        trans.Start();
                        try
                        {
                            // A grid whose line direction is mostly along X lands in this group
                            // and is ordered by its start point's Y; arc grids fail the Line test
                            // and grids at exactly 45 degrees, where |X| equals |Y|, belong to
                            // neither group.
                            var verticalGrids = grids
                                .Where(g => g.Curve is Line line && Math.Abs(line.Direction.X) > Math.Abs(line.Direction.Y))
                                .OrderBy(g => ((Line)g.Curve).GetEndPoint(0).Y)
                                .ToList();

                            // The mirror test: lines running mostly along Y, ordered by start
                            // point X, so the references are appended in positional order.
                            var horizontalGrids = grids
                                .Where(g => g.Curve is Line line && Math.Abs(line.Direction.Y) > Math.Abs(line.Direction.X))
                                .OrderBy(g => ((Line)g.Curve).GetEndPoint(0).X)
                                .ToList();

                            // Each call returns 0 or 1, so dimsCreated ends between 0 and 2
                            // regardless of how many grids there are.
                            dimsCreated += CreateGridDimensions(doc, view, dimType, verticalGrids);
                            dimsCreated += CreateGridDimensions(doc, view, dimType, horizontalGrids);

                            trans.Commit();
                        }
                        catch (Exception ex) { trans.RollBack(); return $"Error: {ex.Message}"; }
                    }

                    // Total ejes counts every grid collected in the view, including any skipped by
                    // the direction filters.
                    return $"Acotado de ejes completado\n\n" +
                           $"Cotas creadas: {dimsCreated}\n" +
                           $"Total ejes: {grids.Count}\n" +
                           $"Vista: {view.Name}";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Same flow as DimensionWallsAndGridsAsync, but it refuses non-plan views; it orders each
        /// direction group with GetLineOriginY and GetLineOriginX.
        /// </summary>
        private async Task<CommandResult> DimensionGridsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    View planView = doc.ActiveView;
                    // Only ViewPlan instances pass; sections, 3D views and sheets get this message
                    // and no transaction is opened.
                    if (!(planView is ViewPlan)) return "Esta funcion requiere una vista de planta activa.";

                    int createdCount = 0;

                    var linearType = new FilteredElementCollector(doc)
                        .OfClass(typeof(DimensionType))
                        .Cast<DimensionType>()
                        .FirstOrDefault(dt => dt.StyleType == DimensionStyleType.Linear);

                    if (linearType == null) return "No se encontro un tipo de cota lineal en el proyecto.";

                    var viewGrids = new FilteredElementCollector(doc, planView.Id)
                        .OfClass(typeof(Grid))
                        .Cast<Grid>()
                        .ToList();

                    if (!viewGrids.Any()) return "No se encontraron ejes en la vista activa.";

                    using (Transaction trans = new Transaction(doc, "Acotar Ejes"))
                    {
                        trans.Start();
                        try
                        {
                            // Lines running mostly along X are ordered with GetLineOriginY, so the
                            // dimension's references follow the grids' position across their
                            // direction.
                            var alongXGrids = viewGrids
                                .Where(g => g.Curve is Line gridLine && Math.Abs(gridLine.Direction.X) > Math.Abs(gridLine.Direction.Y))
                                .OrderBy(DelegateCache.Instance.GetLineOriginY)
                                .ToList();

                            // Lines running mostly along Y are ordered with GetLineOriginX for the
                            // same reason.
                            var alongYGrids = viewGrids
                                .Where(g => g.Curve is Line gridLine && Math.Abs(gridLine.Direction.Y) > Math.Abs(gridLine.Direction.X))
                                .OrderBy(DelegateCache.Instance.GetLineOriginX)
                                .ToList();

                            // Each group contributes at most one dimension; a group with fewer
                            // than two grids contributes none.
                            createdCount += CreateGridDimensions(doc, planView, linearType, alongXGrids);
                            createdCount += CreateGridDimensions(doc, planView, linearType, alongYGrids);

                            trans.Commit();
                        }
                        catch (Exception ex) { trans.RollBack(); return $"Error: {ex.Message}"; }
                    }

                    return "Acotado de ejes completado\n\n" +
                           $"Cotas creadas: {createdCount}\n" +
                           $"Total ejes: {viewGrids.Count}\n" +
                           $"Vista: {planView.Name}";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Builds one chained linear dimension through every grid in the list, placed beside the
        /// midpoints of the first and last grids, and returns 1 on success or 0 otherwise; it must
        /// run inside an open transaction because it creates an element.
        /// </summary>
        private int CreateGridDimensions(Document doc, View view, DimensionType dimType, List<Grid> grids)
        {
            // A dimension needs at least two references, so a single grid or an empty group
            // returns 0 at once.
            if (grids.Count < 2) return 0;

            try
            {
                var refArray = new ReferenceArray();

                foreach (var grid in grids)
                {
                    // ComputeReferences must be true for geometry lines to carry References that a
                    // dimension can attach to; setting View gives the geometry as drawn in this
                    // view.
                    var options = new Options { ComputeReferences = true, View = view };
                    var geom = grid.get_Geometry(options);
                    if (geom != null)
                    {
                        foreach (var geomObj in geom)
                        {
                            // Only the first referenced Line of each grid is taken, so each grid
                            // adds at most one reference to the chain.
                            if (geomObj is Line line && line.Reference != null)
                            {
                                refArray.Append(line.Reference);
                                break;
                            }
                        }
                    }
                }

                // Grids whose geometry produced no usable reference are skipped, so the count is
                // checked again after collection.
                if (refArray.Size < 2) return 0;

                var firstGrid = grids.First();
                var lastGrid = grids.Last();

                var firstLine = firstGrid.Curve as Line;
                var lastLine = lastGrid.Curve as Line;

                if (firstLine == null || lastLine == null) return 0;

                // Evaluate with normalized true and 0.5 gives each grid curve's midpoint, which
                // anchors both ends of the dimension line.
                var startPoint = firstLine.Evaluate(0.5, true);
                var endPoint = lastLine.Evaluate(0.5, true);

                // The dimension line is shifted sideways from the first grid's direction in the XY
                // plane; for a first grid from (0,0,0) to (0,100,0) the direction is (0,1,0) and
                // the perpendicular is (-1,0,0).
                var direction = firstLine.Direction.Normalize();
                var perpendicular = new XYZ(-direction.Y, direction.X, 0);
                // The shift is 3.0 internal length units; continuing the example, midpoints
                // (0,50,0) and (20,50,0) become dimStart (-3,50,0) and dimEnd (17,50,0), a line
                // crossing the grids.
                var offset = perpendicular * 3.0;

                var dimStart = startPoint + offset;
                var dimEnd = endPoint + offset;
                var dimLine = Line.CreateBound(dimStart, dimEnd);

                // If the two midpoints coincide, or Revit rejects the references, the exception is
                // swallowed by the catch below and the method reports 0.
                doc.Create.NewDimension(view, dimLine, refArray, dimType);
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Counts curtain wall panels in the whole model and points the user to a separate
        /// selection-tagging command; no tags are created.
        /// </summary>
        private async Task<CommandResult> TagCurtainPanelsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    // Only the Ids are kept, and only their count is used in the reply.
                    var panels = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_CurtainWallPanels)
                        .WhereElementIsNotElementType()
                        .Select(e => e.Id)
                        .ToList();

                    if (!panels.Any()) return "No se encontraron paneles de muro cortina.";
                    return $"Panales de muro cortina encontrados: {panels.Count}\n\nUsa 'Etiquetar Selección' para etiquetar los paneles seleccionados.";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Reports how many roof instances the model has and how to create one by hand.
        /// </summary>
        private async Task<CommandResult> CreateRoofsAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            // Stores the incoming event in the shared field that the other commands here pass to
            // ExecuteRevitActionAsync; this call itself uses the argument directly.
            _cachedExternalEvent = externalEvent;
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, externalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    // GetElementCount counts the matches without building a list of elements.
                    int roofs = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Roofs)
                        .WhereElementIsNotElementType()
                        .GetElementCount();

                    return $"Función de techos disponible\nTechos existentes: {roofs}\n\nPara crear techos: usa Arquitectura > Techo en la cinta de Revit o especifica el tipo y nivel.";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Reports the number of rebar instances in the model with instructions for adding
        /// reinforcement manually.
        /// </summary>
        private async Task<CommandResult> CreateRebarGuidanceAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    var rebars = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Rebar)
                        .WhereElementIsNotElementType()
                        .ToList();

                    return $"Función de refuerzo disponible\nRefuerzos existentes: {rebars.Count}\n\nPara crear refuerzo: selecciona un elemento estructural, luego usa Estructura > Refuerzo en la cinta de Revit.";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Creates one schedule view for the category implied by commandCode and names it after
        /// that category in Spanish.
        /// </summary>
        private async Task<CommandResult> CreateScheduleAsync(string commandCode, UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    string result = "";

                    using (Transaction trans = new Transaction(doc, "Crear Tabla"))
                    {
                        trans.Start();
                        try
                        {
                            // Tests are ordinal and case-sensitive and checked in this order, so a
                            // code containing both DOOR and WINDOW yields doors, and a code
                            // matching none falls back to walls.
                            var category = commandCode.Contains("DOOR") ? BuiltInCategory.OST_Doors :
                                           commandCode.Contains("WINDOW") ? BuiltInCategory.OST_Windows :
                                           commandCode.Contains("ROOM") ? BuiltInCategory.OST_Rooms :
                                           BuiltInCategory.OST_Walls;

                            // This chain must keep the same order as the category chain above so
                            // the name matches the scheduled category.
                            string categoryName = commandCode.Contains("DOOR") ? "Puertas" :
                                                 commandCode.Contains("WINDOW") ? "Ventanas" :
                                                 commandCode.Contains("ROOM") ? "Habitaciones" : "Muros";

                            // Creation and renaming share one transaction, so if setting the name
                            // throws, the rollback also removes the new schedule and the error
                            // text is returned instead.
                            ViewSchedule schedule = ViewSchedule.CreateSchedule(doc, new ElementId(category));
                            schedule.Name = $"Tabla de {categoryName}";
                            result = $"Tabla de {categoryName} creada exitosamente";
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
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Counts non-template views and all sheets and returns them with a usage hint; no view is
        /// renamed.
        /// </summary>
        private async Task<CommandResult> RenameViewsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    // Templates and the ProjectBrowser and Internal view types are excluded;
                    // ViewSheet derives from View, so sheets are also part of this count.
                    var views = new FilteredElementCollector(doc)
                        .OfClass(typeof(View))
                        .Cast<View>()
                        .Where(v => !v.IsTemplate && v.ViewType != ViewType.ProjectBrowser && v.ViewType != ViewType.Internal)
                        .ToList();

                    var sheets = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewSheet))
                        .Cast<ViewSheet>()
                        .ToList();

                    return $"Vistas para renombrar: {views.Count}\nHojas: {sheets.Count}\n\nUsa esta función para renombrar vistas y hojas masivamente por bundle code.";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Counts sheets in the project and explains how to rename them manually.
        /// </summary>
        private async Task<CommandResult> RenameSheetsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    var sheets = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewSheet))
                        .GetElementCount();

                    return $"Hojas en el proyecto: {sheets}\n\nPara renombrar hojas masivamente: usa el browser de proyecto o propiedades de cada hoja.";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        // === TAGGING ACTIONS ===

        private async Task<CommandResult> TagElementsByCategoryAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler, BuiltInCategory category, string categoryName)
        {
            try
            {
                // Tags each element of the given category in the active view that has a point
                // location, all inside one transaction, and reports how many tags were created.
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    // The view comes from the active UI document and its Id scopes both the
                    // collector and the tags.
                    View view = app.ActiveUIDocument?.ActiveView;

                    // ToElementIds yields Ids only; each element is fetched again inside the loop.
                    var elements = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(category)
                        .WhereElementIsNotElementType()
                        .ToElementIds();

                    if (!elements.Any()) return $"No hay {categoryName} en la vista activa.";

                    int taggedCount = 0;
                    using (Transaction trans = new Transaction(doc, $"Etiquetar {categoryName}"))
                    {
                        trans.Start();
                        try
                        {
                            foreach (var eId in elements)
                            {
                                Element elem = doc.GetElement(eId);
                                // Only elements placed by a single point get a tag; line-based
                                // elements such as walls have a LocationCurve and are skipped
                                // without counting.
                                LocationPoint lp = elem.Location as LocationPoint;
                                if (lp != null)
                                {
                                    // The tag is placed exactly at the element's location point,
                                    // without a leader, with horizontal orientation, using the tag
                                    // family loaded for that category.
                                    IndependentTag tag = IndependentTag.Create(doc, view.Id, new Reference(elem), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, lp.Point);
                                    if (tag != null) taggedCount++;
                                }
                            }
                            trans.Commit();
                        }
                        catch (Exception ex) { trans.RollBack(); return $"Error: {ex.Message}"; }
                    }
                    return $"{taggedCount} {categoryName} etiquetados";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Reports the active view's name and how many non-type elements it shows, then directs the
        /// user to the ribbon's tag-all tool.
        /// </summary>
        private async Task<CommandResult> TagAllInViewAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    View view = app.ActiveUIDocument?.ActiveView;
                    if (view == null) return "No hay vista activa.";

                    // The count covers every element visible in the view, annotations included,
                    // not only taggable ones.
                    var elements = new FilteredElementCollector(doc, view.Id)
                        .WhereElementIsNotElementType()
                        .GetElementCount();

                    return $"Vista activa: {view.Name}\nElementos en vista: {elements}\n\nUsa 'Anotar > Etiquetar Todo' en la cinta de Revit para etiquetar todos los elementos de la vista.";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Forwards unchanged to TagRoomsAsync; nothing about area is handled here.
        /// </summary>
        private async Task<CommandResult> TagRoomsWithAreaAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            return await TagRoomsAsync(uiApp, eventHandler);
        }

        /// <summary>
        /// Counts structural columns, framing and foundations across the whole model and suggests
        /// the per-category tagging commands.
        /// </summary>
        private async Task<CommandResult> TagStructuralElementsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    var columns = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_StructuralColumns)
                        .WhereElementIsNotElementType()
                        .GetElementCount();

                    var beams = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_StructuralFraming)
                        .WhereElementIsNotElementType()
                        .GetElementCount();

                    var foundations = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                        .WhereElementIsNotElementType()
                        .GetElementCount();

                    return $"Elementos estructurales en proyecto:\nColumnas: {columns}\nVigas: {beams}\nCimentaciones: {foundations}\n\nUsa etiquetar columnas/vigas/fundaciones para etiquetar por categoría.";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Counts lighting fixtures, electrical fixtures and plumbing fixtures across the whole
        /// model and suggests per-category tagging commands.
        /// </summary>
        private async Task<CommandResult> TagMepElementsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    var lights = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_LightingFixtures)
                        .WhereElementIsNotElementType()
                        .GetElementCount();

                    var outlets = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_ElectricalFixtures)
                        .WhereElementIsNotElementType()
                        .GetElementCount();

                    var plumbing = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                        .WhereElementIsNotElementType()
                        .GetElementCount();

                    return $"Elementos MEP en proyecto:\nLuminarias: {lights}\nTomacorrientes: {outlets}\nSanitarios: {plumbing}\n\nUsa comandos específicos (etiquetar luminarias, etiquetar sanitarios, etc.) para etiquetar por categoría.";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        // === COORDINATION ===

        private async Task<CommandResult> DetectClashesAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;

                    // Basic check: find warnings related to intersections
                    var warnings = doc.GetWarnings();
                    // A warning counts as a possible clash when its lowercased description
                    // contains "inter", "clash" or "overlap"; since these are plain substring
                    // tests, any word containing "inter" also matches.
                    var clashWarnings = warnings
                        .Where(w => w.GetDescriptionText().ToLower().Contains("inter")
                                 || w.GetDescriptionText().ToLower().Contains("clash")
                                 || w.GetDescriptionText().ToLower().Contains("overlap"))
                        .ToList();

                    // The first figure counts all warnings in the document, the second only those
                    // matched above; the closing sentence depends solely on whether any matched.
                    return $"Análisis de interferencias:\nWarnings totales: {warnings.Count}\nPosibles interferencias: {clashWarnings.Count}\n\n" +
                           (clashWarnings.Any() ? "Revisa los warnings en Manage > Warnings para detalles." : "No se detectaron interferencias evidentes.");
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Counts instances of six element kinds across the whole model and returns them as one
        /// summary.
        /// </summary>
        private async Task<CommandResult> QuantityTakeoffAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    // OfClass(typeof(Wall)) already excludes wall types, because those are
                    // WallType objects, so no element-type filter is needed here.
                    int walls = new FilteredElementCollector(doc).OfClass(typeof(Wall)).GetElementCount();
                    int doors = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().GetElementCount();
                    int windows = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Windows).WhereElementIsNotElementType().GetElementCount();
                    int rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().GetElementCount();
                    int floors = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType().GetElementCount();
                    int columns = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType().GetElementCount();

                    return $"Cubicación del Modelo:\nMuros: {walls}\nPuertas: {doors}\nVentanas: {windows}\nHabitaciones: {rooms}\nPisos: {floors}\nColumnas: {columns}";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Adds up gross wall face areas as location-curve length times the wall's user height
        /// parameter, reported in square feet and square metres.
        /// </summary>
        private async Task<CommandResult> CalculateWallAreaAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    double totalArea = 0;
                    int count = 0;

                    var walls = new FilteredElementCollector(doc)
                        .OfClass(typeof(Wall))
                        .Cast<Wall>();

                    foreach (var wall in walls)
                    {
                        // Walls with zero width are skipped and do not affect the count.
                        if (wall.Width > 0)
                        {
                            var curve = wall.Location as LocationCurve;
                            if (curve != null)
                            {
                                double length = curve.Curve.Length;
                                // When the height parameter is absent the value 10 is used
                                // instead, in the same internal units; a 20-unit-long wall with
                                // height 10 adds 200 ft², which is 18.58 m².
                                double height = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 10;
                                totalArea += length * height;
                                count++;
                            }
                        }
                    }

                    // totalArea is in square feet, and dividing by 10.7639 gives the square-metre
                    // figure on the second line.
                    return $"Área total de muros:\n{totalArea:F2} pies²\nÁrea total en m²: {totalArea / 10.7639:F2}\nMuros contabilizados: {count}";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        /// <summary>
        /// Adds up the computed area of every floor instance, reported in square feet and square
        /// metres.
        /// </summary>
        private async Task<CommandResult> CalculateFloorAreaAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    double totalArea = 0;
                    int count = 0;

                    var floors = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Floors)
                        .WhereElementIsNotElementType()
                        .ToList();

                    foreach (var floor in floors)
                    {
                        // HOST_AREA_COMPUTED is Revit's calculated floor area; floors where it is
                        // missing or has no value are left out of both total and count.
                        var area = floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                        if (area != null && area.HasValue)
                        {
                            totalArea += area.AsDouble();
                            count++;
                        }
                    }

                    // As with walls, 1076.39 ft² in total divides by 10.7639 to give 100.00 m².
                    return $"Área total de pisos:\n{totalArea:F2} pies²\nÁrea total en m²: {totalArea / 10.7639:F2}\nPisos contabilizados: {count}";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }
    }
}
