/*
 * Defines ten structural drafting tasks that share one shape. ValidateAsync and
 * EstimateWorkloadAsync read the document directly: validation rejects a model that lacks what the
 * task needs, and the estimate sizes the job. ExecuteAsync makes the edits. It starts a background
 * task that stores a local function in the shared handler's RevitAction, calls EjecutarYEsperar,
 * and then reads the result that the function captured. RevitAction must therefore be assigned
 * before EjecutarYEsperar, and a result still null afterwards becomes a failure asking the user to
 * close dialogs. StructureBundlesFactory registers one instance of each task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Services.Chat;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Bundles para comandos estructurales
    /// </summary>
    public class CreateStructuralViewsByLevelBundle : IBundleCommand
    {
        /// <summary>
        /// Constant metadata strings returned on every read; none of them depend on the document,
        /// and DisplayName and Description are the Spanish text shown for this task.
        /// </summary>
        public string CommandCode => "BUNDLE_STRUCT_CREATE_VIEWS_BY_LEVEL";
        public string DisplayName => "Crear planos estructurales por nivel";
        public string Description => "Crea planos estructurales para todos los niveles";
        /// <summary>
        /// Create is shared with the scope-box view task below; the tagging tasks use Tag and the
        /// dimensioning tasks use Dimension.
        /// </summary>
        public BundleCategory Category => BundleCategory.Create;
        public string DisciplineCode => "DISCIPLINE_STRUCTURE"; // Estructura
        
        /// <summary>
        /// Creates one structural plan per level and reports the level count next to the number of
        /// views actually made, e.g. 5 levels with one failed view gives 5 and 4. Neither uiApp nor
        /// parameters is read; the document comes from the UIApplication the handler passes to
        /// Action.
        /// </summary>
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            // Task.Run keeps the wait inside EjecutarYEsperar off the caller's thread; the
            // returned task completes only after result has been read.
            return await Task.Run(() =>
            {
                // Written only inside Action, so it stays null whenever Action has not stored a
                // value by the time EjecutarYEsperar returns.
                BundleExecutionResult result = null;

                // Local function handed to the handler; it closes over result so the outer lambda
                // can see what it produced once it has run.
                void Action(UIApplication app)
                {
                    // The document is taken from the app argument the handler supplies at run
                    // time, not from the uiApp captured when ExecuteAsync was called.
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Crear Vistas Estructurales"))
                    {
                        // The model can only be changed inside a started transaction; both the
                        // success path and the catch path end it explicitly before the using block
                        // disposes it.
                        trans.Start();
                        try
                        {
                            // Levels sorted by ascending elevation, so views are created from the
                            // bottom up; the sort affects only creation order, not which levels
                            // get a view.
                            var levels = new FilteredElementCollector(doc)
                                .OfClass(typeof(Level))
                                .Cast<Level>()
                                .OrderBy(l => l.Elevation)
                                .ToList();

                            // The project's default structural plan view type, looked up once and
                            // used for every level in the loop.
                            var viewFamilyTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.ViewTypeStructuralPlan);
                            var createdViews = new List<ViewPlan>();

                            foreach (var level in levels)
                            {
                                // Per-level try: a failure creating or renaming one view is logged
                                // and the loop moves on, so one bad level does not undo the views
                                // already made for the others.
                                try
                                {
                                    var newView = ViewPlan.Create(doc, viewFamilyTypeId, level.Id);
                                    // The name comes from the level, e.g. level "Nivel 1" gives
                                    // "Estructural - Nivel 1"; the view is counted in createdViews
                                    // only after this rename succeeds.
                                    try { newView.Name = $"Estructural - {level.Name}"; }
                                    catch { doc.Delete(newView.Id); throw; }
                                    createdViews.Add(newView);
                                }
                                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "StructureBundlesFactory.ExecuteAsync", ex); } // Vista ya existe, continuar
                            }

                            // Commit runs only after the whole loop, so all new views enter the
                            // model together as one undoable step.
                            trans.Commit();
                            // The second argument is the number of levels found and the third the
                            // number of views created; they differ when some levels failed.
                            result = BundleExecutionResult.Ok(
                                $"Planos estructurales creados",
                                levels.Count,
                                createdViews.Count
                            );
                        }
                        catch (Exception ex)
                        {
                            // Reached only by an exception outside the per-level try, such as
                            // while collecting levels or committing; rolling back removes every
                            // view this run created.
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                }

                // RevitAction is a handler property that every task in this file overwrites, so it
                // is assigned immediately before EjecutarYEsperar so that this Action is the one
                // invoked.
                eventHandler.RevitAction = Action;
                eventHandler.EjecutarYEsperar(externalEvent);

                // Null here means Action stored no result before EjecutarYEsperar returned; the
                // caller then gets a failure telling the user to close any open dialog or command
                // and retry.
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }
        
        /// <summary>
        /// Workload is the number of Level elements, matching one view per level; the body runs
        /// synchronously on the calling thread despite the async signature.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            return new FilteredElementCollector(doc).OfClass(typeof(Level)).Count();
        }
        
        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // Validity depends only on BulkOperationsHelper.HasLevels; a project without levels is
            // rejected with a Spanish message.
            if (!BulkOperationsHelper.HasLevels(doc)) return BundleValidationResult.Invalid("No hay niveles en el proyecto");
            return BundleValidationResult.Valid();
        }
    }
    
    /// <summary>
    /// Tags placed structural columns in every non-template plan view, following the same validate,
    /// estimate and execute flow as the level task above.
    /// </summary>
    public class TagColumnsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_STRUCT_TAG_COLUMNS";
        public string DisplayName => "Etiquetar columnas";
        public string Description => "Etiqueta todas las columnas estructurales";
        public BundleCategory Category => BundleCategory.Tag;
        public string DisciplineCode => "DISCIPLINE_STRUCTURE";
        
        /// <summary>
        /// The tag count from TagElementsInMultipleViews is reported as both figures of the Ok
        /// result; uiApp and parameters are not read.
        /// </summary>
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                void Action(UIApplication app)
                {
                    // Same document source as the other tasks: the app passed in by the handler
                    // when Action runs.
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Etiquetar Columnas"))
                    {
                        trans.Start();
                        try
                        {
                            // Every non-template plan view of any plan family, not only structural
                            // plans, so floor and ceiling plans are included; view templates are
                            // filtered out.
                            var plans = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();
                            
                            // The plans are converted to a List<View> because List<ViewPlan> is
                            // not assignable to that type in C#; all tagging for every view
                            // happens inside this one transaction.
                            int taggedCount = BulkOperationsHelper.TagElementsInMultipleViews(doc, plans.Cast<Autodesk.Revit.DB.View>().ToList(), BuiltInCategory.OST_StructuralColumns);
                            if (trans.Commit() != TransactionStatus.Committed)
                            {
                                result = BundleExecutionResult.Fail("No se pudieron guardar las etiquetas de columnas");
                                return;
                            }
                            // taggedCount fills both counts, so the result reports only what the
                            // helper counted as tagged.
                            result = BundleExecutionResult.Ok($"Columnas etiquetadas", taggedCount, taggedCount);
                        }
                        catch (Exception ex)
                        {
                            // Any exception thrown while tagging any view undoes the tags already
                            // placed in all views during this run.
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                }

                // Handed to the shared handler immediately before EjecutarYEsperar, in the same
                // order as every other task here.
                eventHandler.RevitAction = Action;
                eventHandler.EjecutarYEsperar(externalEvent);

                // Same fallback as the other tasks when Action left no result.
                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }
        
        /// <summary>
        /// Counts placed columns; WhereElementIsNotElementType drops family types so only instances
        /// count. The round trip through int leaves the category unchanged.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            var cat = (int)BuiltInCategory.OST_StructuralColumns;
            return new FilteredElementCollector(doc).OfCategory((BuiltInCategory)cat).WhereElementIsNotElementType().ToList().Count;
        }
        
        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            // Same instance count as the estimate, recomputed here rather than shared.
            int totalColumns = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .ToList().Count;
            // Zero placed columns makes the task invalid; any positive count passes.
            if (totalColumns == 0) return BundleValidationResult.Invalid("No hay columnas estructurales");
            return BundleValidationResult.Valid();
        }
    }
    
    /// <summary>
    /// Tags structural framing instances in every non-template plan view through the same helper as
    /// the column task.
    /// </summary>
    public class TagBeamsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_STRUCT_TAG_BEAMS";
        public string DisplayName => "Etiquetar vigas";
        public string Description => "Etiqueta todas las vigas estructurales";
        public BundleCategory Category => BundleCategory.Tag;
        public string DisciplineCode => "DISCIPLINE_STRUCTURE";
        
        /// <summary>
        /// Identical flow to the column task, differing only in the category passed to the helper
        /// and the transaction and result text.
        /// </summary>
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                void Action(UIApplication app)
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Etiquetar Vigas"))
                    {
                        trans.Start();
                        try
                        {
                            var plans = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();
                            
                            // OST_StructuralFraming covers every framing instance, beams and
                            // braces alike, so all of them in the plans are candidates for tags.
                            int taggedCount = BulkOperationsHelper.TagElementsInMultipleViews(doc, plans.Cast<Autodesk.Revit.DB.View>().ToList(), BuiltInCategory.OST_StructuralFraming);
                            if (trans.Commit() != TransactionStatus.Committed)
                            {
                                result = BundleExecutionResult.Fail("No se pudieron guardar las etiquetas de vigas");
                                return;
                            }
                            // The single tag count is reported as both figures.
                            result = BundleExecutionResult.Ok($"Vigas etiquetadas", taggedCount, taggedCount);
                        }
                        catch (Exception ex)
                        {
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                }

                eventHandler.RevitAction = Action;
                eventHandler.EjecutarYEsperar(externalEvent);

                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }
        
        /// <summary>
        /// Counts placed framing instances, excluding family types, synchronously like the
        /// column estimate.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            var cat = (int)BuiltInCategory.OST_StructuralFraming;
            return new FilteredElementCollector(doc).OfCategory((BuiltInCategory)cat).WhereElementIsNotElementType().ToList().Count;
        }
        
        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            int totalBeams = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType()
                .ToList().Count;
            // Zero framing instances makes the task invalid.
            if (totalBeams == 0) return BundleValidationResult.Invalid("No hay vigas");
            return BundleValidationResult.Valid();
        }
    }
    
    /// <summary>
    /// Bundle: Etiquetar cimentación
    /// </summary>
    public class TagFoundationsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_STRUCT_TAG_FOUNDATIONS";
        public string DisplayName => "Etiquetar fundaciones";
        public string Description => "Etiqueta todas las fundaciones estructurales";
        public BundleCategory Category => BundleCategory.Tag;
        public string DisciplineCode => "DISCIPLINE_STRUCTURE";
        
        /// <summary>
        /// Tags structural foundation instances in every non-template plan view, following the same
        /// transaction and handler pattern as the other tag tasks.
        /// </summary>
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                void Action(UIApplication app)
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Etiquetar Fundaciones"))
                    {
                        trans.Start();
                        try
                        {
                            var plans = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();
                            
                            // Foundations go through the same multi-view tagging helper; the
                            // category is the only input that changes.
                            int taggedCount = BulkOperationsHelper.TagElementsInMultipleViews(doc, plans.Cast<Autodesk.Revit.DB.View>().ToList(), BuiltInCategory.OST_StructuralFoundation);
                            
                            if (trans.Commit() != TransactionStatus.Committed)
                            {
                                result = BundleExecutionResult.Fail("No se pudieron guardar las etiquetas de fundaciones");
                                return;
                            }
                            // The tag count fills both figures of the Ok result.
                            result = BundleExecutionResult.Ok($"Fundaciones etiquetadas", taggedCount, taggedCount);
                        }
                        catch (Exception ex)
                        {
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                }

                eventHandler.RevitAction = Action;
                eventHandler.EjecutarYEsperar(externalEvent);

                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }
        
        /// <summary>
        /// Like the column and beam estimates, this one counts foundation instances synchronously
        /// on the calling thread.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFoundation).WhereElementIsNotElementType().ToList().Count;
        }
        
        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            int totalFoundations = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                .WhereElementIsNotElementType()
                .ToList().Count;
            // Zero foundation instances makes the task invalid.
            if (totalFoundations == 0) return BundleValidationResult.Invalid("No hay fundaciones");
            return BundleValidationResult.Valid();
        }
    }
    
    /// <summary>
    /// Bundle: Crear vistas estructurales region por region (Scope Box)
    /// </summary>
    public class CreateStructuralViewsByScopeBoxBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_STRUCT_CREATE_VIEWS_BY_SCOPEBOX";
        public string DisplayName => "Crear planos estructurales por Scope Box";
        public string Description => "Crea planos estructurales recortados por cada Scope Box";
        public BundleCategory Category => BundleCategory.Create;
        public string DisciplineCode => "DISCIPLINE_STRUCTURE";
        
        /// <summary>
        /// Creates one structural plan per scope box, all on the same level, each cropped to its
        /// box; uiApp and parameters are not read.
        /// </summary>
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                void Action(UIApplication app)
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Crear Vistas Estructurales por Scope Box"))
                    {
                        trans.Start();
                        try
                        {
                            // OST_VolumeOfInterest is the scope box category; only placed boxes
                            // are collected, and each one drives one loop pass.
                            var scopeBoxes = new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_VolumeOfInterest)
                                .WhereElementIsNotElementType()
                                .ToList();
                            
                            // Takes the first view type in the StructuralPlan family found by the
                            // collector, rather than the project default used by the level task.
                            var planViewFamilyType = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewFamilyType))
                                .Cast<ViewFamilyType>()
                                .FirstOrDefault(vft => vft.ViewFamily == ViewFamily.StructuralPlan);
                            
                            if (planViewFamilyType == null)
                            {
                                result = BundleExecutionResult.Fail("No hay tipo de vista de planta estructural en el proyecto");
                                return;
                            }

                            // Counts only views whose creation, crop assignment and rename all
                            // succeeded.
                            int createdViews = 0;

                            foreach (var scopeBox in scopeBoxes)
                            {
                                try
                                {
                                    // Lowest level by elevation, looked up again on every pass;
                                    // every scope-box view is placed on this same level, so the
                                    // views differ only in crop region and name.
                                    var existingLevel = new FilteredElementCollector(doc)
                                        .OfClass(typeof(Level))
                                        .Cast<Level>()
                                        .OrderBy(l => l.Elevation)
                                        .FirstOrDefault();

                                    // Without any level, every scope box is skipped and the result
                                    // reports zero views.
                                    if (existingLevel == null)
                                        continue;

                                    // Any exception from creation, cropping or renaming falls to
                                    // the per-box catch below and leaves createdViews unchanged.
                                    var newView = ViewPlan.Create(doc, planViewFamilyType.Id, existingLevel.Id);
                                    // Assigns the scope box to the view's crop through
                                    // VIEWER_VOLUME_OF_INTEREST_CROP; the null-conditional leaves
                                    // the view without a scope box if the parameter is missing.
                                    newView.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP)?.Set(scopeBox.Id);

                                    // The name comes from the scope box, e.g. box "Zona A" gives
                                    // "Estructural - Zona A".
                                    try { newView.Name = $"Estructural - {scopeBox.Name}"; }
                                    catch { doc.Delete(newView.Id); throw; }
                                    createdViews++;
                                }
                                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "StructureBundlesFactory.ExecuteAsync", ex); } // Vista ya existe, continuar
                            }

                            // Commit runs once after all boxes, so the new views enter the model
                            // together.
                            trans.Commit();
                            // Reports the number of scope boxes found and the number of views
                            // created.
                            result = BundleExecutionResult.Ok($"Planos estructurales por Scope Box creados", scopeBoxes.Count, createdViews);
                        }
                        catch (Exception ex)
                        {
                            // An exception outside the per-box try undoes every view created in
                            // this run.
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                }

                eventHandler.RevitAction = Action;
                eventHandler.EjecutarYEsperar(externalEvent);

                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }
        
        /// <summary>
        /// Counts placed scope boxes, one view expected per box.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            var cat = (int)BuiltInCategory.OST_VolumeOfInterest;
            return new FilteredElementCollector(doc).OfCategory((BuiltInCategory)cat).WhereElementIsNotElementType().ToList().Count;
        }
        
        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            int scopeBoxes = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_VolumeOfInterest)
                .WhereElementIsNotElementType()
                .ToList().Count;
            // Points the user to PS_CreateStructuralScopeBoxes when the project has no scope
            // boxes.
            if (scopeBoxes == 0) return BundleValidationResult.Invalid("No hay Scope Boxes. Crea Scope Boxes con el comando PS_CreateStructuralScopeBoxes");
            return BundleValidationResult.Valid();
        }
    }
    
    /// <summary>
    /// Bundle: Dimensionar columnas
    /// </summary>
    public class DimensionColumnsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_STRUCT_DIM_COLUMNS";
        public string DisplayName => "Acotar columnas";
        public string Description => "Acota todas las columnas estructurales";
        public BundleCategory Category => BundleCategory.Dimension;
        public string DisciplineCode => "DISCIPLINE_STRUCTURE";
        
        /// <summary>
        /// Adds dimensions for structural columns to every non-template plan and reports the summed
        /// count as both figures.
        /// </summary>
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                void Action(UIApplication app)
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Acotar Columnas"))
                    {
                        trans.Start();
                        try
                        {
                            // Same plan selection as the tag tasks: all non-template plan views.
                            var plans = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            // Running total across plans, e.g. three plans returning 4, 0 and 2
                            // dimensions give 6.
                            int dimensionedCount = 0;
                            foreach (var plan in plans)
                            {
                                // DimensionElementsByCategory works on one view at a time and
                                // returns a collection whose Count is added; every view's
                                // dimensions stay inside this one transaction.
                                var dims = BulkOperationsHelper.DimensionElementsByCategory(doc, plan, BuiltInCategory.OST_StructuralColumns);
                                dimensionedCount += dims.Count;
                            }

                            trans.Commit();
                            // The summed dimension count is reported as both figures.
                            result = BundleExecutionResult.Ok($"Columnas acotadas", dimensionedCount, dimensionedCount);
                        }
                        catch (Exception ex)
                        {
                            // An exception in any plan undoes the dimensions already placed in all
                            // earlier plans.
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                }

                eventHandler.RevitAction = Action;
                eventHandler.EjecutarYEsperar(externalEvent);

                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }
        
        /// <summary>
        /// Counts placed columns, not views, so the estimate does not grow with the number of
        /// plans.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            var cat = (int)BuiltInCategory.OST_StructuralColumns;
            return new FilteredElementCollector(doc).OfCategory((BuiltInCategory)cat).WhereElementIsNotElementType().ToList().Count;
        }
        
        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            int totalColumns = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .ToList().Count;
            // Zero placed columns makes the task invalid.
            if (totalColumns == 0) return BundleValidationResult.Invalid("No hay columnas estructurales");
            return BundleValidationResult.Valid();
        }
    }
    
    /// <summary>
    /// Bundle: Dimensionar cimentación
    /// </summary>
    public class DimensionFoundationsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_STRUCT_DIM_FOUNDATIONS";
        public string DisplayName => "Acotar fundaciones";
        public string Description => "Acota todas las fundaciones estructurales";
        public BundleCategory Category => BundleCategory.Dimension;
        public string DisciplineCode => "DISCIPLINE_STRUCTURE";
        
        /// <summary>
        /// Dimensions structural foundations in every non-template plan, with the same per-plan
        /// loop and summed count as the column task.
        /// </summary>
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                void Action(UIApplication app)
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Acotar Fundaciones"))
                    {
                        trans.Start();
                        try
                        {
                            var plans = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            int dimensionedCount = 0;
                            foreach (var plan in plans)
                            {
                                // Only the category differs from the column loop; results are
                                // summed per plan.
                                var dims = BulkOperationsHelper.DimensionElementsByCategory(doc, plan, BuiltInCategory.OST_StructuralFoundation);
                                dimensionedCount += dims.Count;
                            }

                            trans.Commit();
                            // The summed count fills both figures.
                            result = BundleExecutionResult.Ok($"Fundaciones acotadas", dimensionedCount, dimensionedCount);
                        }
                        catch (Exception ex)
                        {
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                }

                eventHandler.RevitAction = Action;
                eventHandler.EjecutarYEsperar(externalEvent);

                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }
        
        /// <summary>
        /// Counts placed foundation instances on the calling thread.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            var cat = (int)BuiltInCategory.OST_StructuralFoundation;
            return new FilteredElementCollector(doc).OfCategory((BuiltInCategory)cat).WhereElementIsNotElementType().ToList().Count;
        }
        
        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            int totalFoundations = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                .WhereElementIsNotElementType()
                .ToList().Count;
            // Zero foundation instances makes the task invalid.
            if (totalFoundations == 0) return BundleValidationResult.Invalid("No hay fundaciones");
            return BundleValidationResult.Valid();
        }
    }
    
    /// <summary>
    /// Bundle: Dimensionar rejillas
    /// </summary>
    public class DimensionGridsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_STRUCT_DIM_GRIDS";
        public string DisplayName => "Acotar rejillas";
        public string Description => "Acota todas las rejillas";
        public BundleCategory Category => BundleCategory.Dimension;
        public string DisciplineCode => "DISCIPLINE_STRUCTURE";
        
        /// <summary>
        /// Dimensions grids in every non-template plan with the same per-plan loop and transaction
        /// as the other dimension tasks.
        /// </summary>
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                void Action(UIApplication app)
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Acotar Rejillas"))
                    {
                        trans.Start();
                        try
                        {
                            var plans = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            int dimensionedCount = 0;
                            foreach (var plan in plans)
                            {
                                // Grids go through the same per-view helper as structural
                                // elements; each plan's returned dimensions are added to the
                                // total.
                                var dims = BulkOperationsHelper.DimensionElementsByCategory(doc, plan, BuiltInCategory.OST_Grids);
                                dimensionedCount += dims.Count;
                            }

                            trans.Commit();
                            // The summed grid dimension count fills both figures.
                            result = BundleExecutionResult.Ok($"Rejillas acotadas", dimensionedCount, dimensionedCount);
                        }
                        catch (Exception ex)
                        {
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                }

                eventHandler.RevitAction = Action;
                eventHandler.EjecutarYEsperar(externalEvent);

                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }
        
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            // Counts grid instances, excluding types.
            var cat = (int)BuiltInCategory.OST_Grids;
            return new FilteredElementCollector(doc).OfCategory((BuiltInCategory)cat).WhereElementIsNotElementType().ToList().Count;
        }
        
        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            int totalGrids = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Grids)
                .WhereElementIsNotElementType()
                .ToList().Count;
            // A project without grids is rejected.
            if (totalGrids == 0) return BundleValidationResult.Invalid("No hay rejillas");
            return BundleValidationResult.Valid();
        }
    }
    
    /// <summary>
    /// Bundle: Dimensionar modelos genéricos
    /// </summary>
    public class DimensionGenericModelsBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_STRUCT_DIM_GENERIC_MODELS";
        public string DisplayName => "Acotar modelos genéricos";
        public string Description => "Acota todos los modelos genéricos estructurales";
        public BundleCategory Category => BundleCategory.Dimension;
        public string DisciplineCode => "DISCIPLINE_STRUCTURE";
        
        /// <summary>
        /// Dimensions generic model instances in every non-template plan, following the same loop
        /// and transaction pattern.
        /// </summary>
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                void Action(UIApplication app)
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Acotar Modelos Genéricos"))
                    {
                        trans.Start();
                        try
                        {
                            var plans = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .ToList();

                            int dimensionedCount = 0;
                            foreach (var plan in plans)
                            {
                                // OST_GenericModel is passed to the same helper; the per-plan
                                // counts are summed.
                                var dims = BulkOperationsHelper.DimensionElementsByCategory(doc, plan, BuiltInCategory.OST_GenericModel);
                                dimensionedCount += dims.Count;
                            }

                            trans.Commit();
                            // The summed count fills both figures.
                            result = BundleExecutionResult.Ok($"Modelos genéricos acotados", dimensionedCount, dimensionedCount);
                        }
                        catch (Exception ex)
                        {
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                }

                eventHandler.RevitAction = Action;
                eventHandler.EjecutarYEsperar(externalEvent);

                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }
        
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            // Counts placed generic model instances.
            var cat = (int)BuiltInCategory.OST_GenericModel;
            return new FilteredElementCollector(doc).OfCategory((BuiltInCategory)cat).WhereElementIsNotElementType().ToList().Count;
        }
        
        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            int totalGenericModels = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_GenericModel)
                .WhereElementIsNotElementType()
                .ToList().Count;
            // Zero generic model instances makes the task invalid.
            if (totalGenericModels == 0) return BundleValidationResult.Invalid("No hay modelos genéricos");
            return BundleValidationResult.Valid();
        }
    }
    
    /// <summary>
    /// Bundle: Dimensionar toda la estructura
    /// </summary>
    public class DimensionAllStructuralBundle : IBundleCommand
    {
        public string CommandCode => "BUNDLE_STRUCT_DIM_ALL";
        public string DisplayName => "Acotar estructura general";
        public string Description => "Acota todos los elementos estructurales principales";
        public BundleCategory Category => BundleCategory.Dimension;
        public string DisciplineCode => "DISCIPLINE_STRUCTURE";
        
        /// <summary>
        /// Dimensions a limited set of plans in one transaction and reports the summed count as
        /// both figures.
        /// </summary>
        public async Task<BundleExecutionResult> ExecuteAsync(UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler, Dictionary<string, object> parameters = null)
        {
            return await Task.Run(() =>
            {
                BundleExecutionResult result = null;

                void Action(UIApplication app)
                {
                    var doc = app.ActiveUIDocument?.Document;
                    using (var trans = new Transaction(doc, "Acotar Estructura General"))
                    {
                        trans.Start();
                        try
                        {
                            // Take applies after the template filter and follows collector order,
                            // so which plans are used depends on element order; projects with
                            // fewer plans use all of them.
                            var plans = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewPlan))
                                .Cast<ViewPlan>()
                                .Where(v => !v.IsTemplate)
                                .Take(3) // Solo primeras 3 vistas para no sobrecargar
                                .ToList();

                            // Running total over the selected plans, e.g. plans returning 3, 5 and
                            // 0 give 8.
                            int dimensionedCount = 0;
                            foreach (var plan in plans)
                            {
                                // Each selected plan is passed to the same helper and categories
                                // as DimensionColumnsBundle and DimensionFoundationsBundle.
                                var dims = BulkOperationsHelper.DimensionElementsByCategory(doc, plan, BuiltInCategory.OST_StructuralColumns);
                                dimensionedCount += dims.Count;
                                dimensionedCount += BulkOperationsHelper.DimensionElementsByCategory(doc, plan, BuiltInCategory.OST_StructuralFoundation).Count;
                            }

                            trans.Commit();
                            // The summed count fills both figures.
                            result = BundleExecutionResult.Ok($"Estructura general acotada", dimensionedCount, dimensionedCount);
                        }
                        catch (Exception ex)
                        {
                            trans.RollBack();
                            result = BundleExecutionResult.Fail($"Error: {ex.Message}");
                        }
                    }
                }

                eventHandler.RevitAction = Action;
                eventHandler.EjecutarYEsperar(externalEvent);

                return result ?? BundleExecutionResult.Fail("Revit no terminó la operación. Cierra cualquier diálogo o comando activo y vuelve a intentarlo.");
            });
        }
        
        /// <summary>
        /// Returns a fixed value without reading the document.
        /// </summary>
        public async Task<int> EstimateWorkloadAsync(Document doc)
        {
            await Task.CompletedTask;
            return 50;
        }
        
        /// <summary>
        /// Never rejects the document; no element count is checked.
        /// </summary>
        public async Task<BundleValidationResult> ValidateAsync(Document doc)
        {
            await Task.CompletedTask;
            return BundleValidationResult.Valid();
        }
    }

    /// <summary>
    /// Single entry point that adds one instance of each task to TasksBundleManager; the task
    /// classes hold no fields, and each run keeps its result in locals, so one instance can serve
    /// repeated runs.
    /// </summary>
    public static class StructureBundlesFactory
    {
        /// <summary>
        /// Registers the tasks in the same order as the classes appear above.
        /// </summary>
        public static void RegisterAllBundles()
        {
            // Each call passes a new instance to TasksBundleManager.RegisterBundle.
            TasksBundleManager.RegisterBundle(new CreateStructuralViewsByLevelBundle());
            TasksBundleManager.RegisterBundle(new TagColumnsBundle());
            TasksBundleManager.RegisterBundle(new TagBeamsBundle());
            TasksBundleManager.RegisterBundle(new TagFoundationsBundle());
            TasksBundleManager.RegisterBundle(new CreateStructuralViewsByScopeBoxBundle());
            TasksBundleManager.RegisterBundle(new DimensionColumnsBundle());
            TasksBundleManager.RegisterBundle(new DimensionFoundationsBundle());
            TasksBundleManager.RegisterBundle(new DimensionGridsBundle());
            TasksBundleManager.RegisterBundle(new DimensionGenericModelsBundle());
            TasksBundleManager.RegisterBundle(new DimensionAllStructuralBundle());
        }
    }
}
