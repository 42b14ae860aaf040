/*
 * Builds the chat assistant's structural reports and edits the selected structural elements in the
 * active Revit document. Every command follows the same pattern: it passes a lambda to
 * RevitElementHelpers.ExecuteRevitActionAsync, and that lambda receives a UIApplication, reads the
 * active document and returns a plain string. The outer method wraps that string in
 * CommandResult.Ok, or turns an exception that escapes into CommandResult.Fail.
 * ExecuteModifyCommandAsync is the public entry point here and sends each modify code to the
 * material, rotate or delete helper. Methods that change the model make their changes inside a
 * Transaction that is committed on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// IMPLEMENTACIÓN REAL de la disciplina de Estructura.
    /// </summary>
    public partial class StructureDiscipline : IDisciplineHandler
    {
        #region Análisis Estructural

        /// <summary>
        /// Analiza warnings del modelo relacionados con estructura.
        /// </summary>
        private async Task<CommandResult> AnalyzeWarningsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            // Any exception that escapes the lambda, including one raised while running it, is
            // caught below and turned into a Fail result instead of being thrown to the caller.
            try
            {
                // The string this lambda returns becomes the Ok message as it is, so a report that
                // ends in an "Error:" line still counts as a success.
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    // When no document is open, doc is null, so the GetWarnings call below throws;
                    // the inner catch then adds an error line to the report.
                    var doc = app.ActiveUIDocument?.Document;
                    var report = new StringBuilder();

                    // The inner catch keeps whatever part of the report was already built and adds
                    // the error message after it, rather than throwing the report away.
                    try
                    {
                        var warnings = doc.GetWarnings();

                        // Categorías estructurales en Revit: Structural Framing (OST_StructuralFraming),
                        // Floors (OST_Floors), Structural Columns (OST_StructuralColumns),
                        // Structural Foundations (OST_StructuralFoundation), Rebar (OST_Rebar).
                        var structCategories = new HashSet<int>
                        {
                            (int)BuiltInCategory.OST_StructuralFraming,
                            (int)BuiltInCategory.OST_Floors,
                            (int)BuiltInCategory.OST_StructuralColumns,
                            (int)BuiltInCategory.OST_StructuralFoundation,
                            (int)BuiltInCategory.OST_Rebar
                        };

                        // Filtramos iterando sobre los elementos afectados de cada advertencia
                        var structWarnings = new List<FailureMessage>();
                        // Each warning goes into exactly one of the two lists, so the structural
                        // count plus the other count always equals the total count printed below.
                        var otherWarnings = new List<FailureMessage>();

                        // A warning counts as structural if at least one of its failing elements
                        // is in a structural category. For example, a warning that names one wall
                        // and one beam is structural because of the beam.
                        foreach (var w in warnings)
                        {
                            bool isStructWarning = false;
                            // Ids that no longer resolve to an element give a null el and are
                            // skipped by the null-conditional check below.
                            var failingIds = w.GetFailingElements();
                            foreach (var elId in failingIds)
                            {
                                var el = doc.GetElement(elId);
                                // Built-in category element ids hold the integer value of their
                                // BuiltInCategory, so converting the category id to an int lets it
                                // be compared directly with the HashSet.
                                if (el?.Category != null && structCategories.Contains(ModelExtensions.ElementIdToInt(el.Category.Id)))
                                {
                                    isStructWarning = true;
                                    // The search stops at the first structural element found,
                                    // because one match is enough to classify the warning.
                                    break;
                                }
                            }
                            if (isStructWarning) structWarnings.Add(w);
                            else otherWarnings.Add(w);
                        }

                        report.AppendLine("ANÁLISIS DE WARNINGS ESTRUCTURALES");

                        report.AppendLine($"RESUMEN:");
                        report.AppendLine($"Total warnings del modelo: {warnings.Count}");
                        report.AppendLine($"Warnings estructurales: {structWarnings.Count}");
                        report.AppendLine($"Otros warnings: {otherWarnings.Count}\n");

                        // Grouping, the top-ten list and the affected-element count are built only
                        // when there is at least one structural warning; otherwise a single "none"
                        // line is written.
                        if (structWarnings.Any())
                        {
                            // Agrupar por descripción usando la descripción principal
                            var grouped = structWarnings
                                .GroupBy(w => w.GetDescriptionText().Split('.').First()) // Using first sentence as rough category
                                .OrderByDescending(g => g.Count())
                                .ToList();

                            // Warnings are grouped by the text before the first period of their
                            // description. For example, "A. B" is grouped under "A", and a
                            // description with no period uses its whole text as the key.
                            report.AppendLine("WARNINGS ESTRUCTURALES POR TIPO:\n");
                            // The counter numbers the groups starting at 1, in the order they are
                            // printed.
                            int i = 1;
                            // Only the ten largest groups are listed. OrderByDescending is a
                            // stable sort, so groups with the same count keep the order in which
                            // they first appeared.
                            foreach (var group in grouped.Take(10))
                            {
                                // Keys longer than 50 characters are cut to 50 characters and
                                // followed by "...". For example, a 70-character key is printed as
                                // 53 characters.
                                var desc = group.Key.Length > 50 ? group.Key.Substring(0, 50) + "..." : group.Key;
                                report.AppendLine($"{i}. ({group.Count()}) {desc}");
                                // At most five ids are printed for each group, taken from the
                                // group's warnings in order. The same element id can appear more
                                // than once if it fails in several warnings of the group.
                                var ids = group.SelectMany(w => w.GetFailingElements()).Take(5).Select(id => ModelExtensions.ElementIdToInt(id).ToString());
                                // The ids are joined with commas and no spaces, so they can be
                                // copied as one list.
                                report.AppendLine($"IDs: " + string.Join(",", ids) + "");
                                i++;
                            }
                            report.AppendLine();

                            // Elementos afectados
                            report.AppendLine("ELEMENTOS AFECTADOS POR CATEGORÍA:");
                            // Each appearance of an element is counted, so an element named in
                            // three structural warnings adds 3 to its category. Non-structural
                            // elements that share a structural warning are counted under their own
                            // category, and elements without a category are counted under "Sin
                            // categoría".
                            var affectedElements = structWarnings
                                .SelectMany(w => w.GetFailingElements())
                                .Select(id => doc.GetElement(id))
                                .Where(e => e != null)
                                .GroupBy(e => e.Category?.Name ?? "Sin categoría")
                                .OrderByDescending(g => g.Count())
                                .ToList();

                            // The categories are printed from the largest count to the smallest.
                            foreach (var cat in affectedElements)
                            {
                                report.AppendLine($"• {cat.Key}: {cat.Count()}");
                            }
                            report.AppendLine();
                        }
                        else
                        {
                            report.AppendLine("No hay warnings estructurales.\n");
                        }

                        // Recomendaciones
                        report.AppendLine("ACCIONES RECOMENDADAS:");

                        // The recommendations come from case-insensitive substring checks on the
                        // English warning descriptions. Each recommendation line is printed at
                        // most once, no matter how many warnings match it.
                        if (structWarnings.Any(w => w.GetDescriptionText().ToLower().Contains("overlap")))
                        {
                            report.AppendLine("• Verificar solapamientos de elementos");
                        }
                        if (structWarnings.Any(w => w.GetDescriptionText().ToLower().Contains("join")))
                        {
                            report.AppendLine("• Revisar uniones estructurales");
                        }
                        if (structWarnings.Any(w => w.GetDescriptionText().ToLower().Contains("duplicate")))
                        {
                            report.AppendLine("• Eliminar elementos duplicados");
                        }

                        // This line is always added, even when there are no structural warnings.
                        report.AppendLine("• Usa 'Auto-corregir' para fixes automáticos");
                    }
                    catch (Exception ex)
                    {
                        report.AppendLine($"Error: {ex.Message}");
                    }

                    return report.ToString();
                });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }
        /// <summary>
        /// Counts four groups of instances. Columns and foundations are counted through
        /// RevitElementHelpers.CountElements, beams are only framing instances whose StructuralType
        /// is Beam, and floors are every floor instance.
        /// </summary>
        private async Task<CommandResult> CountStructuralElementsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;

                    int columns = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_StructuralColumns);
                    // Framing instances with another StructuralType, such as braces, are left out
                    // of this beam count, unlike the reports further down that count all framing.
                    int beams = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_StructuralFraming)
                        .WhereElementIsNotElementType()
                        .Cast<FamilyInstance>()
                        .Count(fi => fi.StructuralType == StructuralType.Beam);
                    int floors = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Floors)
                        .WhereElementIsNotElementType().ToElements().Count;
                    int foundations = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_StructuralFoundation);

                    // The total is the plain sum of the four counts. For example, 10 columns, 20
                    // beams, 5 floors and 4 foundations print a total of 39.
                    string result = "Conteo de Elementos Estructurales\n\n" +
                           $"Columnas: {columns}\n" +
                           $"Vigas: {beams}\n" +
                           $"Losas: {floors}\n" +
                           $"Cimentaciones: {foundations}\n\n" +
                           $"Total: {columns + beams + floors + foundations}";
                    return result;
                });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }
        
        #endregion

        #region Modificar Elementos

        /// <summary>
        /// Command codes must match exactly, including case. Any code not listed returns a Fail
        /// result that names the code.
        /// </summary>
        public async Task<CommandResult> ExecuteModifyCommandAsync(string commandCode, Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            try
            {
                switch (commandCode)
                {
                    case "MODIFY_PROFILE":
                        // The profile and dimension codes only return an Ok message at once; the
                        // model is not read or changed.
                        return await Task.FromResult(CommandResult.Ok("Preparando cambio de perfil..."));

                    case "MODIFY_DIMENSIONS":
                        return await Task.FromResult(CommandResult.Ok("Preparando ajuste de dimensiones..."));

                    case "MODIFY_MATERIAL":
                        // The material, rotate and delete codes each run their own helper, and
                        // each helper works on the current selection.
                        return await ModifyMaterialAsync(uiApp, eventHandler);

                    case "MODIFY_ROTATE":
                        return await RotateElementsAsync(uiApp, eventHandler);


                    case "MODIFY_DELETE":
                        return await DeleteElementsAsync(uiApp, eventHandler);

                    default:
                        return CommandResult.Fail($"Comando {commandCode} no disponible en esta version.");
                }
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }
        #endregion

        #region Crear Elementos

        /// <summary>
        /// Unlike the other commands, this one runs its lambda through the externalEvent passed in
        /// by the caller.
        /// </summary>
        private async Task<CommandResult> CreateTrussesAsync(Dictionary<string, object> parameters, UIApplication uiApp, ExternalEvent externalEvent, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, externalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    // uidoc is needed later for the point picks, and doc is needed for the type
                    // search and the transaction.
                    var uidoc = app.ActiveUIDocument;

                    // Buscar tipo de cercha/armadura
                    var trussTypes = new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilySymbol))
                        .OfCategory(BuiltInCategory.OST_StructuralFraming)
                        .Cast<FamilySymbol>()
                        .Where(fs =>
                            (fs.Family.FamilyCategory?.Name?.ToLower().Contains("truss") ?? false) ||
                            fs.Name.ToLower().Contains("truss") ||
                            fs.Name.ToLower().Contains("joist"))
                        .ToList();

                    // A type matches if its family category name contains "truss", or its type
                    // name contains "truss" or "joist", compared in lower case. When nothing
                    // matches, the method returns guidance text as an Ok message and changes
                    // nothing.
                    if (!trussTypes.Any())
                    {
                        return "No hay tipos de armaduras/cerchas disponibles.\n\nCarga familias de Structural Framing tipo Truss o Joist.";
                    }

                    // When several types match, the first one in collector order is used.
                    var trussType = trussTypes.First();

                    // The level comes from the active view. Views with no GenLevel, such as 3D
                    // views or sections, fall back to the first Level the collector returns.
                    var currentLevel = doc.ActiveView.GenLevel ??
                        new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();

                    // If the user cancels either pick, the helper returns null, and the method
                    // returns a cancel message as an Ok result with no transaction started.
                    var startPoint = RevitElementHelpers.PickPoint(uidoc, "Selecciona punto de inicio de la cercha");
                    if (startPoint == null) return "Operación cancelada.";

                    var endPoint = RevitElementHelpers.PickPoint(uidoc, "Selecciona punto final de la cercha");
                    if (endPoint == null) return "Operación cancelada.";

                    // innerResult holds either the success text or the error text, and it is
                    // returned after the transaction has been disposed.
                    string innerResult = "";
                    // If any step inside the transaction fails, it is rolled back. For example,
                    // Line.CreateBound throws when the two picked points are too close together.
                    using (var trans = new Transaction(doc, "Crear Cercha"))
                    {
                        trans.Start();
                        try
                        {
                            // NewFamilyInstance needs an active symbol, so an inactive type is
                            // activated first; activating changes the model, so it waits for the
                            // transaction.
                            if (!trussType.IsActive) trussType.Activate();
                            var line = Autodesk.Revit.DB.Line.CreateBound(startPoint, endPoint);
                            // Transforming by the identity leaves the line as it is. The instance
                            // is placed along the line on the chosen level as a Beam.
                            var truss = doc.Create.NewFamilyInstance(
                                line.CreateTransformed(Transform.Identity),
                                trussType,
                                currentLevel,
                                StructuralType.Beam);

                            innerResult = $"Cercha creada exitosamente\n\nTipo: {trussType.Name}\nNivel: {currentLevel.Name}";
                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            innerResult = $"Error: {ex.Message}";
                            trans.RollBack();
                        }
                    }
                    return innerResult;
                });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }
        
        #endregion

        #region Documentar Elementos
        /// <summary>
        /// Creates one structural plan for each level that does not already have a non-template
        /// engineering plan. All new views are made in a single transaction.
        /// </summary>
        private async Task<CommandResult> CreateStructuralViewsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    // created counts only the views made in this run, not the ones that already
                    // existed.
                    int created = 0;
                    string innerResult = "";

                    using (var trans = new Transaction(doc, "Crear Vistas Estructurales"))
                    {
                        trans.Start();
                        try
                        {
                            var levels = RevitElementHelpers.GetAllLevels(doc);
                            var viewFamilyType = new FilteredElementCollector(doc)
                                .OfClass(typeof(ViewFamilyType))
                                .Cast<ViewFamilyType>()
                                .FirstOrDefault(x => x.ViewFamily == ViewFamily.StructuralPlan);

                            // When the document has no structural plan view family type, the
                            // transaction is rolled back before returning from inside the using
                            // block, which still disposes it.
                            if (viewFamilyType == null)
                            {
                                innerResult = "No se encontró tipo de vista estructural.";
                                trans.RollBack();
                                return innerResult;
                            }

                            foreach (var level in levels)
                            {
                                // The search runs again for each level, so a plan created for an
                                // earlier level in this run does not affect the check for the next
                                // one.
                                var existingView = new FilteredElementCollector(doc)
                                    .OfClass(typeof(ViewPlan))
                                    .Cast<ViewPlan>()
                                    .FirstOrDefault(v => !v.IsTemplate && v.GenLevel?.Id == level.Id &&
                                        v.ViewType == ViewType.EngineeringPlan);

                                if (existingView == null)
                                {
                                    var plan = ViewPlan.Create(doc, viewFamilyType.Id, level.Id);
                                    // If another view already has this name, setting Name throws.
                                    // The catch below then rolls back the whole transaction, which
                                    // discards every view created in this run.
                                    plan.Name = $"Estructural - {level.Name}";
                                    created++;
                                }
                            }

                            // For example, with 4 levels where 1 already has an engineering plan,
                            // the report says 3 views were created and 4 levels were processed.
                            innerResult = $"Vistas estructurales creadas: {created}\n" +
                                   $"Niveles procesados: {levels.Count}";
                            trans.Commit();
                        }
                        catch (Exception ex)
                        {
                            innerResult = $"Error: {ex.Message}";
                            trans.RollBack();
                        }
                    }
                    return innerResult;
                });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        #endregion

        #region Presentar Cálculos

        /// <summary>
        /// Builds a summary of instance counts for calculations. The export options are fixed text;
        /// no file is written.
        /// </summary>
        private async Task<CommandResult> ExportCalculationsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;

                    var columns = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_StructuralColumns)
                        .WhereElementIsNotElementType().Count();

                    // This count includes every structural framing instance, whatever its
                    // StructuralType.
                    var beams = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_StructuralFraming)
                        .WhereElementIsNotElementType().Count();

                    var foundations = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                        .WhereElementIsNotElementType().Count();

                    // Walls whose StructuralUsage is anything other than NonBearing are counted as
                    // structural.
                    var walls = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Walls)
                        .WhereElementIsNotElementType()
                        .OfType<Autodesk.Revit.DB.Wall>()
                        .Where(w => w.StructuralUsage != StructuralWallUsage.NonBearing).Count();

                    return "RESUMEN PARA CÁLCULOS ESTRUCTURALES\n\n" +
                           $" Proyecto: {doc.Title}\n" +
                           $"\nELEMENTOS ESTRUCTURALES:\n" +
                           $"• Columnas: {columns}\n" +
                           $"• Vigas/Elementos lineales: {beams}\n" +
                           $"• Cimentaciones: {foundations}\n" +
                           $"• Muros estructurales: {walls}\n\n" +
                           "OPCIONES DE EXPORTACIÓN:\n" +
                           "• IFC: File > Export > IFC\n" +
                           "• Robot: Analyze > Structural Analysis\n" +
                           "• Excel: Tablas > Export\n\n" +
                           " Datos listos para exportación";
                });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Only counts column and framing instances; no section sizes or dimensions are read.
        /// </summary>
        private async Task<CommandResult> AnalyzeDimensionsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;

                    var columns = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_StructuralColumns)
                        .WhereElementIsNotElementType().ToElements();

                    var beams = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_StructuralFraming)
                        .WhereElementIsNotElementType().ToElements();

                    string result = "Verificación de Dimensiones\n\n" +
                           $"Columnas analizadas: {columns.Count}\n" +
                           $"Vigas analizadas: {beams.Count}\n\n" +
                           "Para verificación detallada de secciones,\nrevise las tablas de planificación.";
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
        /// Builds a text report. Its total is the sum of column, framing, foundation and floor
        /// instances; framing is counted here without the Beam filter used by
        /// CountStructuralElementsAsync.
        /// </summary>
        private async Task<CommandResult> GenerateStructuralReportAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;

                    int columns = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_StructuralColumns);
                    int beams = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_StructuralFraming)
                        .WhereElementIsNotElementType().Count();
                    int foundations = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_StructuralFoundation);
                    int floors = RevitElementHelpers.CountElements(doc, BuiltInCategory.OST_Floors);

                    string result = "=== REPORTE ESTRUCTURAL ===\n\n" +
                           $"Proyecto: {doc.Title}\n\n" +
                           $"ELEMENTOS:\n" +
                           $"• Columnas: {columns}\n" +
                           $"• Vigas: {beams}\n" +
                           $"• Cimentaciones: {foundations}\n" +
                           $"• Losas: {floors}\n\n" +
                           $"Total elementos: {columns + beams + foundations + floors}";
                    // The returned text becomes the Ok message as it is; nothing in the model is
                    // changed.
                    return result;
                });

                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }

        #endregion

        #region Helpers de Modificación

        /// <summary>
        /// Assigns one material to every selected element that has a structural material parameter.
        /// </summary>
        private async Task<CommandResult> ModifyMaterialAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var resultMessage = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app => {
                    var doc = app.ActiveUIDocument?.Document;
                    // The material used is the first Material the collector returns, not one
                    // chosen by the user.
                    var material = new FilteredElementCollector(doc)
                        .OfClass(typeof(Material)).Cast<Material>().FirstOrDefault();

                    // With no material, or with an empty selection, the method returns a message
                    // as an Ok result before any transaction starts.
                    if (material == null) return "No hay materiales disponibles.";

                    var uidoc = app.ActiveUIDocument;
                    // The selection is read when the lambda runs, not when the command was
                    // requested.
                    var selection = uidoc.Selection.GetElementIds();
                    if (selection.Count == 0) return "Selecciona los elementos estructurales.";

                    // modified counts only the elements that have the parameter; selected elements
                    // without it are skipped and not counted.
                    int modified = 0;
                    // All parameter changes are committed together in one transaction.
                    using (var trans = new Transaction(doc, "Modificar Material"))
                    {
                        trans.Start();
                        foreach (var id in selection)
                        {
                            var element = doc.GetElement(id);
                            var matParam = element.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                            if (matParam != null)
                            {
                                matParam.Set(material.Id);
                                modified++;
                            }
                        }
                        trans.Commit();
                    }
                    return $"Material modificado en {modified} elementos.";
                });
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex) { return CommandResult.Fail($"Error: {ex.Message}", ex); }
        }

        #endregion
    }
}
