/*
 * Runs four model commands for the chat window and turns each result into a text report plus a
 * tuple of success flag, message, count, modified and total. The workset and phase commands read
 * the current selection and a target name from the parameters dictionary, then write one built-in
 * parameter on each selected element and count successes and failures. The design-option command
 * lists option sets and writes one option into every non-template view that accepts it. The
 * schedule command maps a category word to a built-in category and creates an empty schedule for
 * it. No method here starts a transaction, so the caller must have one open, and each method turns
 * an unhandled exception into a failed tuple carrying its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// ChatView.Commands - Implementaciones de comandos Revit General
    /// </summary>
    public partial class ChatWindow
    {

        #region WORKSETS Y PLANIFICACIÓN

        /// <summary>
        /// Asigna workset a elementos seleccionados
        /// </summary>
        private (bool Success, string Message, int Count, int Modified, int Total) WorksetAssignInternal(Document doc, UIDocument uidoc, Dictionary<string, object> parameters)
        {
            // Works in three stages: report the user worksets, return early if there is no
            // selection or no target name, then write the workset id into each selected element.
            // The Total slot changes meaning by path: it holds the workset count with an empty
            // selection and the selection size otherwise.
            try
            {
                // Worksets exist only in a workshared model, so the method refuses before
                // collecting anything, and this return carries no report.
                if (!doc.IsWorkshared)
                    return (false, "El proyecto no tiene worksharing habilitado. Use Colaborar > Worksharing.", 0, 0, 0);

                // ToList takes the selected ids once, so the emptiness check, the loop and the
                // final Total all use the same set.
                var selIds = uidoc.Selection.GetElementIds().ToList();
                // "WorksetName" is tried before "workset"; a key that is present with a null value
                // yields null, so the second key is still tried. If both are missing the name
                // stays null, which is handled after the selection check.
                string worksetName = (parameters.TryGetValue("WorksetName", out object wn) ? wn?.ToString() : null) ??
                                    (parameters.TryGetValue("workset", out object wsValue) ? wsValue?.ToString() : null);

                // Worksets disponibles
                var worksetCollector = new FilteredWorksetCollector(doc);
                // Only worksets of kind UserWorkset are listed and matched, so other kinds can
                // never be a target.
                var worksets = worksetCollector.OfKind(WorksetKind.UserWorkset).ToList();

                var report = new StringBuilder();
                report.AppendLine("GESTIÓN DE WORKSETS");
                report.AppendLine();
                report.AppendLine($"WORKSETS DISPONIBLES: {worksets.Count}");
                foreach (var w in worksets)
                {
                    var isOpen = w.IsOpen ? "Abierto" : "Cerrado";
                    report.AppendLine($"• {w.Name} - {isOpen}");
                }
                report.AppendLine();

                // With nothing selected the call still succeeds and returns the workset list as
                // help text.
                if (!selIds.Any())
                {
                    report.AppendLine("Sin elementos seleccionados.");
                    report.AppendLine("Seleccione elementos y especifique 'workset' o 'WorksetName'");
                    return (true, report.ToString(), 0, 0, worksets.Count);
                }

                // A selection without a target name also succeeds; it only reports the selection
                // size and changes nothing.
                if (string.IsNullOrEmpty(worksetName))
                {
                    report.AppendLine($"ELEMENTOS SELECCIONADOS: {selIds.Count}");
                    report.AppendLine("Especifique 'workset' para asignar");
                    return (true, report.ToString(), 0, 0, selIds.Count);
                }

                // Matching ignores case, so "shell" finds a workset named "Shell"; if several
                // names differ only by case, the first in collector order wins.
                var targetWorkset = worksets.FirstOrDefault(ws => ws.Name.Equals(worksetName, StringComparison.OrdinalIgnoreCase));
                if (targetWorkset == null)
                    return (false, $"No se encontró workset '{worksetName}'. Worksets disponibles: {string.Join(",", worksets.Select(w => w.Name))}", 0, 0, 0);

                // Each element that reaches the check lands in exactly one branch. For example,
                // with 5 selected and 1 read-only, modified is 4 and failed is 1.
                int modified = 0, failed = 0;

                foreach (var id in selIds)
                {
                    var element = doc.GetElement(id);
                    // ELEM_PARTITION_PARAM holds the element's workset; an element that lacks it
                    // or has it read-only counts as failed and does not stop the loop.
                    var param = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);

                    if (param != null && !param.IsReadOnly)
                    {
                        try
                        {
                            // The parameter takes the workset id as an integer, hence
                            // IntegerValue; an exception from Set is caught per element, so the
                            // rest of the selection is still processed.
                            param.Set(targetWorkset.Id.IntegerValue);
                            modified++;
                        }
                        catch { failed++; }
                    }
                    else
                    {
                        failed++;
                    }
                }

                report.AppendLine("ASIGNACIÓN COMPLETADA:");
                report.AppendLine($"Workset destino: {targetWorkset.Name}");
                report.AppendLine($"Elementos asignados: {modified}");
                // The failure line appears only when at least one element could not be reassigned.
                if (failed > 0)
                    report.AppendLine($"Fallidos: {failed}");

                // Count is always 0 here; Modified is the number of reassigned elements and Total
                // is the selection size.
                return (true, report.ToString(), 0, modified, selIds.Count);
            }
            catch (Exception ex)
            {
                // Any other exception, including one from the collectors, becomes a failed result
                // without the report built so far.
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Cambio de fase en batch
        /// </summary>
        private (bool Success, string Message, int Count, int Modified, int Total) PhaseChangeBatchInternal(Document doc, UIDocument uidoc, Dictionary<string, object> parameters)
        {
            // Uses the same list-then-assign pattern as the workset command, but reads the target
            // name only after the empty-selection check and never fails for an unknown name.
            try
            {
                var selIds = uidoc.Selection.GetElementIds().ToList();

                // Obtener fases del proyecto
                var phaseCollector = new FilteredElementCollector(doc).OfClass(typeof(Phase));
                // Phases are sorted by GetIndex, so both the printed list and the LastOrDefault
                // fallback follow that order rather than collector order.
                var phases = phaseCollector.Cast<Phase>().OrderBy(p => p.get_Parameter((BuiltInParameter)(-1012111))?.AsInteger() ?? 0).ToList();

                var report = new StringBuilder();
                report.AppendLine("GESTIÓN DE FASES");
                report.AppendLine();
                report.AppendLine($"FASES DEL PROYECTO: {phases.Count}");
                foreach (var phase in phases)
                {
                    // IndexOf gives the zero-based position in the sorted list, so three phases
                    // print as 1., 2. and 3.
                    report.AppendLine($"{phases.IndexOf(phase) + 1}. {phase.Name}");
                }
                report.AppendLine();

                // With an empty selection the call succeeds, and Total carries the phase count
                // instead of a selection size.
                if (!selIds.Any())
                {
                    report.AppendLine("Sin elementos seleccionados.");
                    report.AppendLine("Seleccione elementos y especifique 'phase' o 'PhaseName'");
                    return (true, report.ToString(), 0, 0, phases.Count);
                }

                string phaseName = (parameters.TryGetValue("PhaseName", out object pn) ? pn?.ToString() : null) ??
                                  (parameters.TryGetValue("phase", out object phaseValue) ? phaseValue?.ToString() : null);

                Phase targetPhase = null;
                if (!string.IsNullOrEmpty(phaseName))
                {
                    targetPhase = phases.FirstOrDefault(ph => ph.Name.Equals(phaseName, StringComparison.OrdinalIgnoreCase));
                }

                // An empty, missing or unmatched name all fall back to the last sorted phase. For
                // example, with phases A and B and a requested name C, the elements go to B.
                if (targetPhase == null)
                    targetPhase = phases.LastOrDefault(); // Por defecto, última fase (más reciente)

                // This is reached only when the model has no phases, because LastOrDefault returns
                // null only for an empty list.
                if (targetPhase == null)
                    return (false, "No se encontraron fases en el proyecto", 0, 0, 0);

                int modified = 0, failed = 0;

                foreach (var id in selIds)
                {
                    var element = doc.GetElement(id);
                    // PHASE_CREATED stores a phase element id, so the Phase id is set directly; an
                    // element lacking the parameter or having it read-only is counted as not
                    // modifiable.
                    var param = element.get_Parameter(BuiltInParameter.PHASE_CREATED);

                    if (param != null && !param.IsReadOnly)
                    {
                        try
                        {
                            param.Set(targetPhase.Id);
                            modified++;
                        }
                        catch { failed++; }
                    }
                    else
                    {
                        failed++;
                    }
                }

                report.AppendLine("CAMBIO DE FASE COMPLETADO:");
                report.AppendLine($"Fase destino: {targetPhase.Name}");
                report.AppendLine($"Elementos modificados: {modified}");
                if (failed > 0)
                    report.AppendLine($"No modificables: {failed}");

                // Modified counts the changed elements and Total is the selection size, the same
                // tuple shape as the workset command.
                return (true, report.ToString(), 0, modified, selIds.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Control de opciones de diseño
        /// </summary>
        private (bool Success, string Message, int Count, int Modified, int Total) DesignOptionSwitchInternal(Document doc)
        {
            // Lists every design option grouped by its set, then writes one option into the
            // shown-option parameter of every non-template view. There are no parameters, so the
            // choice of option depends only on the IsPrimary flags.
            try
            {
                // Buscar opciones de diseño
                var collector = new FilteredElementCollector(doc).OfClass(typeof(DesignOption));
                var options = collector.Cast<DesignOption>().ToList();

                // With no options the call succeeds with help text and all counts at zero.
                if (!options.Any())
                {
                    return (true,
                        "No hay opciones de diseno en el proyecto.\n\n" +
                        "Para crearlas:\n" +
                        "Gestionar > Opciones de diseno > Nuevo conjunto\n\n" +
                        "Usan para:\n" +
                        "- Explorar alternativas de diseno\n" +
                        "- Comparar configuraciones\n" +
                        "- Presentar variantes al cliente",
                        0, 0, 0);
                }

                // primaryOption takes the first option whose IsPrimary is false, and currentOption
                // the first whose IsPrimary is true, both in collector order; across several sets,
                // only one option in total is picked.
                var primaryOption = options.FirstOrDefault(o => !o.IsPrimary);
                var currentOption = options.FirstOrDefault(o => o.IsPrimary);

                var report = new StringBuilder();
                report.AppendLine("OPCIONES DE DISENO");
                report.AppendLine();
                report.AppendLine($"Total de opciones: {options.Count}");
                report.AppendLine();

                // Options are grouped by the element id in MainModelElement, and doc.GetElement
                // turns that id into the element whose name heads each group.
                var optionsByParent = options.GroupBy(o => o.get_Parameter(BuiltInParameter.OPTION_SET_ID)?.AsElementId() ?? ElementId.InvalidElementId);
                foreach (var group in optionsByParent)
                {
                    // When the lookup returns null, "Principal" is printed as the set name.
                    var parent = doc.GetElement(group.Key);
                    report.AppendLine($"Conjunto: {parent?.Name ?? "Principal"}");
                    foreach (var opt in group)
                        report.AppendLine($"  {(opt.IsPrimary ? "[ACTIVA]" : "[Alternativa]")} {opt.Name}");
                    report.AppendLine();
                }

                if (currentOption != null)
                    report.AppendLine($"Opcion activa: {currentOption.Name}");

                // Mostrar la primera opción alternativa si existe
                if (primaryOption != null)
                {
                    // Cambiar visibilidad de opciones
                    int changedCount = 0;
                    // Template views are skipped; every other view is tried, and a view without a
                    // writable VIEW_SHOWN_DESIGN_OPTION parameter is passed over without an error.
                    var views = new FilteredElementCollector(doc)
                        .OfClass(typeof(View))
                        .Cast<View>()
                        .Where(v => !v.IsTemplate)
                        .ToList();

                    foreach (var view in views)
                    {
                        try
                        {
                            var param = view.get_Parameter(BuiltInParameter.VIEW_SHOWN_DESIGN_OPTION);
                            if (param != null && !param.IsReadOnly)
                            {
                                // The same option id is written to every accepting view, and each
                                // such view adds one to changedCount.
                                param.Set(primaryOption.Id);
                                changedCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Una vista que rechaza el cambio se omite sin invalidar la operación entera.
                            Diagnostics2.ErrorLogger.LogException("Chat", "ChatView.Commands.DesignOptionSwitchInternal",
                                $"[ChatView.Commands] No se pudo intercambiar un elemento/tipo; se omite: {ex.Message}", ex);
                        }
                    }

                    // The report line appears only when at least one view took the option.
                    if (changedCount > 0)
                        report.AppendLine($"\nOpcion '{primaryOption.Name}' mostrada en {changedCount} vista(s).");
                }

                // Modified is 1 whenever an alternative option was found, even if no view accepted
                // it; Total is the number of options.
                return (true, report.ToString(), 0, primaryOption != null ? 1 : 0, options.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Crear tabla de planificación
        /// </summary>
        private (bool Success, string Message, int Count, int Modified, int Total) SmartSchedulerInternal(Document doc, Dictionary<string, object> parameters)
        {
            // Maps a category word to a built-in category, creates an empty schedule named from
            // the category and the current time, and reports how many instances of that category
            // the model holds.
            try
            {
                // "Category" is read first, and "muros" is used only when neither key exists; a
                // "category" key with a null value gives a null word.
                string category = (parameters.TryGetValue("Category", out object categoryValue) ? categoryValue?.ToString() : null) ??
                                 (parameters.TryGetValue("category", out object c) ? c?.ToString() : "muros");

                // Keys compare without case, so each word appears only once; the English and
                // Spanish singular and plural forms map to the same category and Spanish display
                // name.
                var categoryMap = new Dictionary<string, (BuiltInCategory BIC, string Name)>(StringComparer.OrdinalIgnoreCase)
                {
                    // Inglés
                    { "wall", (BuiltInCategory.OST_Walls, "Muros") },
                    { "walls", (BuiltInCategory.OST_Walls, "Muros") },
                    { "door", (BuiltInCategory.OST_Doors, "Puertas") },
                    { "doors", (BuiltInCategory.OST_Doors, "Puertas") },
                    { "window", (BuiltInCategory.OST_Windows, "Ventanas") },
                    { "windows", (BuiltInCategory.OST_Windows, "Ventanas") },
                    { "room", (BuiltInCategory.OST_Rooms, "Ambientes") },
                    { "rooms", (BuiltInCategory.OST_Rooms, "Ambientes") },
                    { "floor", (BuiltInCategory.OST_Floors, "Pisos") },
                    { "floors", (BuiltInCategory.OST_Floors, "Pisos") },
                    { "column", (BuiltInCategory.OST_StructuralColumns, "Columnas") },
                    { "columns", (BuiltInCategory.OST_StructuralColumns, "Columnas") },
                    { "beam", (BuiltInCategory.OST_StructuralFraming, "Vigas") },
                    { "beams", (BuiltInCategory.OST_StructuralFraming, "Vigas") },
                    { "furniture", (BuiltInCategory.OST_Furniture, "Muebles") },

                    // Español
                    { "muro", (BuiltInCategory.OST_Walls, "Muros") },
                    { "muros", (BuiltInCategory.OST_Walls, "Muros") },
                    { "puerta", (BuiltInCategory.OST_Doors, "Puertas") },
                    { "puertas", (BuiltInCategory.OST_Doors, "Puertas") },
                    { "ventana", (BuiltInCategory.OST_Windows, "Ventanas") },
                    { "ventanas", (BuiltInCategory.OST_Windows, "Ventanas") },
                    { "ambiente", (BuiltInCategory.OST_Rooms, "Ambientes") },
                    { "ambientes", (BuiltInCategory.OST_Rooms, "Ambientes") },
                    { "piso", (BuiltInCategory.OST_Floors, "Pisos") },
                    { "pisos", (BuiltInCategory.OST_Floors, "Pisos") },
                    { "columna", (BuiltInCategory.OST_StructuralColumns, "Columnas") },
                    { "columnas", (BuiltInCategory.OST_StructuralColumns, "Columnas") },
                    { "viga", (BuiltInCategory.OST_StructuralFraming, "Vigas") },
                    { "vigas", (BuiltInCategory.OST_StructuralFraming, "Vigas") },
                    { "mueble", (BuiltInCategory.OST_Furniture, "Muebles") },
                    { "muebles", (BuiltInCategory.OST_Furniture, "Muebles") }
                };

                // Walls are the default, so a null or unknown word such as "stairs" still produces
                // a wall schedule rather than an error.
                BuiltInCategory targetBIC = BuiltInCategory.OST_Walls;
                string categoryName = "Muros";

                // Each key is compared without case and the scan stops at the first match. For
                // example, "Vigas" matches "vigas" and selects OST_StructuralFraming with the name
                // "Vigas".
                foreach (var kvp in categoryMap)
                {
                    if (string.Equals(category, kvp.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        targetBIC = kvp.Value.BIC;
                        categoryName = kvp.Value.Name;
                        break;
                    }
                }

                // Crear tabla de planificación
                var cat = Category.GetCategory(doc, targetBIC);

                // This is reached only if the document returns no category for the chosen built-in
                // category; the message repeats the raw input word.
                if (cat == null)
                    return (false, $"Categoría no encontrada: {category}", 0, 0, 0);

                // The new schedule has no fields, which is why the report lists the steps for
                // adding them.
                var schedule = ViewSchedule.CreateSchedule(doc, cat.Id);
                // Using a timestamp to the second keeps the names from calls made in different
                // seconds apart.
                schedule.Name = $"Tabla_{categoryName}_{DateTime.Now:yyyyMMdd_HHmmss}";

                // Contar elementos
                var count = new FilteredElementCollector(doc)
                    .OfCategory(targetBIC)
                    .WhereElementIsNotElementType()
                    .GetElementCount();

                // The count covers every instance of the category in the model, whatever filters
                // are later added to the schedule.
                var report = new StringBuilder();
                report.AppendLine("TABLA DE PLANIFICACIÓN CREADA");
                report.AppendLine();
                report.AppendLine($"TABLA: {schedule.Name}");
                report.AppendLine($"Categoría: {categoryName}");
                report.AppendLine($"Elementos en modelo: {count}");
                report.AppendLine($"ID: {Annotations.ModelExtensions.ElementIdToInt(schedule.Id)}");
                report.AppendLine();
                report.AppendLine("SIGUIENTE PASO:");
                report.AppendLine("1. Abra la tabla desde el navegador de proyectos");
                report.AppendLine("2. Use 'Propiedades de tabla' para agregar campos");
                report.AppendLine("3. Configure filtros, ordenación y formato");
                report.AppendLine();
                report.AppendLine("Campos sugeridos para agregar:");
                report.AppendLine("• Familia y Tipo");
                report.AppendLine("• Nivel");
                report.AppendLine("• área/Longitud/Volumen");
                report.AppendLine("• Marca/Comentarios");

                // Count is 1 for the one schedule created, Modified is 0 and Total is 1.
                return (true, report.ToString(), 1, 0, 1);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        #endregion
    }
}
