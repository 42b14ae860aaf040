/*
 * Carries out chat commands against the active view of the open Revit document. These commands
 * temporarily isolate elements whose parameter text contains a value, hide one category, apply or
 * list view templates, and set or clear per-element graphic overrides. Each method reads its
 * inputs from a parameter dictionary, the current selection or the document, and changes the
 * active view directly. Each reports back through the same five-part tuple: a success flag, a
 * Spanish message and three counters. None of the methods opens a transaction, so the
 * view-changing ones depend on the caller holding one, as Revit requires for model changes. Any
 * exception becomes a failed tuple whose message is the exception text, and the methods share no
 * state, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Annotations;
using MelmeBex.UI.Views;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Interfaz de lenguaje natural para Evvilin.
    /// Procesa comandos en español y los ejecuta en Revit.
    /// </summary>
    public partial class ChatWindow
    {
        /// <summary>
        /// Aisla elementos por parametro en la vista actual.
        /// </summary>
        private (bool success, string message, int totalProcessed, int successCount, int errorCount) IsolateByParameterInternal(
            Document doc, UIDocument uidoc, Dictionary<string, object> parameters)
        {
            try
            {
                // Handle both "ParameterName" and "parameter" keys (LLM returns "parameter")
                var paramName = parameters.GetValueOrDefault("ParameterName")?.ToString()
                             ?? parameters.GetValueOrDefault("parameter")?.ToString();

                // Handle both "ParameterName"/"parameter" and "ParameterValue"/"value" keys
                var paramValue = parameters.GetValueOrDefault("ParameterValue")?.ToString()
                              ?? parameters.GetValueOrDefault("value")?.ToString();

                // Both key spellings are read, and the first one present with a non-null value
                // wins, so "ParameterName" takes precedence over "parameter". Only the name is
                // mandatory: a missing value leaves paramValue null, which later matches every
                // element that has the parameter with non-null text.
                if (string.IsNullOrEmpty(paramName))
                {
                    return (false, "Especifique el parámetro (ParameterName o parameter)", 0, 0, 0);
                }

                var view = doc.ActiveView;
                // Only non-type elements collected for the active view are tested, each through
                // its own parameter lookup.
                var elementsToIsolate = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .Where(e =>
                    {
                        // Elements that have no parameter by that name are dropped rather than
                        // treated as having an empty value.
                        var p = e.LookupParameter(paramName);
                        if (p == null) return false;
                        // Every storage type is turned into text so one substring test works for
                        // all of them. Integers become digits, and doubles become their
                        // internal-unit value formatted by the current culture. Element ids use
                        // their display string, and a String parameter with no value gives null
                        // and is excluded.
                        string? v = p.StorageType switch
                        {
                            StorageType.String => p.AsString(),
                            StorageType.Integer => p.AsInteger().ToString(),
                            StorageType.Double => p.AsDouble().ToString(),
                            StorageType.ElementId => p.AsValueString(),
                            _ => ""
                        };
                        // Matching is a case-insensitive substring test, not equality. A value of
                        // "3" matches integers 3, 13 and 30, and an empty or missing value matches
                        // any non-null text, including the empty string produced for other storage
                        // types.
                        return v != null && v.Contains(paramValue ?? "", StringComparison.OrdinalIgnoreCase);
                    })
                    .Select(e => e.Id)
                    .ToList();

                // When nothing matches, the view is left untouched and the failure message names
                // the filter.
                if (elementsToIsolate.Count == 0)
                {
                    return (false, $"No se encontraron elementos con {paramName}='{paramValue}'", 0, 0, 0);
                }

                // Isolation is temporary: every other element in the view is hidden until the
                // view's temporary hide/isolate mode is reset.
                view.IsolateElementsTemporary(elementsToIsolate);

                // The isolated count is returned in the last tuple slot, and the other two
                // counters stay at zero.
                return (true,
                    $"{elementsToIsolate.Count} elemento(s) aislado(s)\n" +
                    $" Filtro: {paramName} = '{paramValue}'",
                    0, 0, elementsToIsolate.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Oculta categorías de elementos en la vista actual.
        /// </summary>
        private (bool success, string message, int totalProcessed, int successCount, int errorCount) HideCategoryInternal(
            Document doc, UIDocument uidoc, Dictionary<string, object> parameters)
        {
            try
            {
                // A non-empty selection takes precedence over the Category parameter. Only the
                // first selected element's category is used, even when other selected elements
                // belong to different categories.
                var selectedIds = uidoc.Selection.GetElementIds();
                var elementsToHide = selectedIds.ToList();

                Category? category = null;
                if (elementsToHide.Any())
                {
                    var firstElement = doc.GetElement(elementsToHide.First());
                    // An element without a category leaves category null and falls through to the
                    // failure below.
                    category = firstElement.Category;
                }
                else if (parameters.ContainsKey("Category"))
                {
                    var catName = parameters["Category"]?.ToString();
                    // The lookup takes the first category whose name contains the text
                    // case-insensitively, in the order the document's category collection
                    // enumerates. A short fragment can therefore match several categories, and
                    // only the first is used.
                    category = doc.Settings.Categories.Cast<Category>()
                        .FirstOrDefault(c => c.Name.Contains(catName, StringComparison.OrdinalIgnoreCase));
                }

                if (category == null)
                {
                    return (false, "Seleccione un elemento o especifique categoría (Category)", 0, 0, 0);
                }

                var view = doc.ActiveView;

                // Checking first turns a category this view cannot hide into a readable failure
                // instead of an exception.
                if (!view.CanCategoryBeHidden(category.Id))
                {
                    return (false,
                        $"La categoría '{category.Name}' no puede ocultarse en esta vista",
                        0, 0, 0);
                }

                // The category is hidden in the view's own visibility settings rather than
                // temporarily, so it stays hidden until it is shown again.
                view.SetCategoryHidden(category.Id, true);

                return (true,
                    $"Categoría '{category.Name}' oculta en '{view.Name}'",
                    0, 1, 1);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Aplica plantilla de vista a la vista actual.
        /// </summary>
        private (bool success, string message, int totalProcessed, int successCount, int errorCount) ApplyViewTemplateInternal(
            Document doc, Dictionary<string, object> parameters)
        {
            try
            {
                // Handle both "TemplateName" and "template" keys (LLM returns "template")
                var templateName = parameters.GetValueOrDefault("TemplateName")?.ToString()
                                ?? parameters.GetValueOrDefault("template")?.ToString();

                // All templates in the document are collected regardless of view type, because the
                // fallbacks below choose among them.
                var templates = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => v.IsTemplate)
                    .ToList();

                if (!templates.Any())
                {
                    return (false, "No hay plantillas de vista en el proyecto", 0, 0, 0);
                }

                var currentView = doc.ActiveView;
                View? templateToApply = null;

                // Name resolution tries an exact case-insensitive match before a substring match.
                // For example, "Planta" picks a template named exactly that over one named "Planta
                // 1:100".
                if (!string.IsNullOrEmpty(templateName))
                {
                    templateToApply = templates.FirstOrDefault(t =>
                        t.Name.Equals(templateName, StringComparison.OrdinalIgnoreCase));
                    if (templateToApply == null)
                        templateToApply = templates.FirstOrDefault(t =>
                            t.Name.Contains(templateName, StringComparison.OrdinalIgnoreCase));
                }

                // With no name or no match, a template is still applied: first one whose view type
                // equals the active view's, otherwise the first template found. An unrecognised
                // name therefore never produces a failure.
                if (templateToApply == null)
                {
                    templateToApply = templates.FirstOrDefault(t =>
                        t.ViewType == currentView.ViewType);
                    if (templateToApply == null)
                        templateToApply = templates.First();
                }

                // If Revit refuses this assignment, the exception is reported through the catch
                // below as an error message.
                currentView.ViewTemplateId = templateToApply.Id;

                return (true,
                    $"Plantilla aplicada exitosamente\n" +
                    $"Vista: {currentView.Name}\n" +
                    $"Plantilla: {templateToApply.Name}",
                    0, 1, 1);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Lista plantillas de vista disponibles.
        /// </summary>
        private (bool success, string message, int totalProcessed, int successCount, int errorCount) ListViewTemplatesInternal(Document doc)
        {
            try
            {
                var templates = new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => v.IsTemplate)
                    .ToList();

                if (!templates.Any())
                {
                    return (false, "No hay plantillas de vista en el proyecto", 0, 0, 0);
                }

                var sb = new StringBuilder();
                sb.AppendLine("PLANTILLAS DE VISTA");
                sb.AppendLine();

                // Groups are ordered by the view type's enum name as text, and templates are
                // ordered alphabetically within each group. Two FloorPlan templates and one
                // Section template give "FloorPlan (2):" followed by "Section (1):".
                var groupedBy = templates.GroupBy(t => t.ViewType).OrderBy(g => g.Key.ToString());
                foreach (var group in groupedBy)
                {
                    sb.AppendLine($"{group.Key} ({group.Count()}):");
                    foreach (var template in group.OrderBy(t => t.Name))
                    {
                        sb.AppendLine($"• {template.Name}");
                    }
                    sb.AppendLine();
                }

                sb.AppendLine($"TOTAL: {templates.Count} plantillas de vista");
                sb.AppendLine();
                sb.AppendLine("Use 'aplicar plantilla [nombre]' para aplicar una plantilla");

                // Nothing in the document changes here, and the template total is returned in the
                // last tuple slot.
                return (true, sb.ToString(), 0, 0, templates.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Sobrescribe gráficos de elementos seleccionados con color de primer plano.
        /// </summary>
        private (bool success, string message, int totalProcessed, int successCount, int errorCount) OverrideGraphicsInternal(
            Document doc, UIDocument uidoc, Dictionary<string, object> parameters)
        {
            try
            {
                // Only the current selection is used; an empty selection fails without touching
                // the view.
                var selectedIds = uidoc.Selection.GetElementIds();
                var elementsToOverride = selectedIds.ToList();

                if (!elementsToOverride.Any())
                    return (false, "Seleccione elementos para sobrescribir gráficos", 0, 0, 0);

                // The colour name is lower-cased and matched against Spanish and English names. A
                // missing or unrecognised colour falls to the default branch, so "purple" gives
                // red.
                var color = parameters.GetValueOrDefault("Color")?.ToString()?.ToLower() ?? "rojo";
                Color revitColor;
                Color surfaceColor;

                switch (color)
                {
                    case "azul": case "blue": revitColor = new Color(0, 0, 255); surfaceColor = new Color(200, 200, 255); break;
                    case "verde": case "green": revitColor = new Color(0, 128, 0); surfaceColor = new Color(200, 255, 200); break;
                    case "amarillo": case "yellow": revitColor = new Color(255, 200, 0); surfaceColor = new Color(255, 255, 200); break;
                    case "naranja": case "orange": revitColor = new Color(255, 128, 0); surfaceColor = new Color(255, 230, 200); break;
                    default: revitColor = new Color(255, 0, 0); surfaceColor = new Color(255, 200, 200); break;
                }

                var view = doc.ActiveView;
                // A fresh settings object carries only these two colours. Applying it replaces
                // whatever override the element already had rather than adding to it.
                var ogs = new OverrideGraphicSettings();
                ogs.SetProjectionLineColor(revitColor);
                ogs.SetSurfaceForegroundPatternColor(surfaceColor);

                int count = 0;
                // One settings object is shared by every element. If a call throws midway,
                // elements already processed keep their new colours while the catch reports only
                // the error.
                foreach (var id in elementsToOverride)
                {
                    view.SetElementOverrides(id, ogs);
                    count++;
                }

                // The count always equals the selection size, because any failure leaves through
                // the catch instead.
                return (true, $"{count} elemento(s) con gráficos sobrescritos (color: {color})", 0, count, count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Restablece gráficos de elementos seleccionados.
        /// </summary>
        private (bool success, string message, int totalProcessed, int successCount, int errorCount) ResetGraphicsInternal(
            Document doc, UIDocument uidoc)
        {
            try
            {
                var selectedIds = uidoc.Selection.GetElementIds();
                var elementsToReset = selectedIds.ToList();

                var view = doc.ActiveView;

                // Without a selection, the method scans every non-type element in the active view
                // instead of failing.
                if (!elementsToReset.Any())
                {
                    // Si no hay selección, restablecer todos los elementos con overrides
                    var allElements = new FilteredElementCollector(doc, view.Id)
                        .WhereElementIsNotElementType()
                        .ToList();

                    // The chosen elements are those whose current override reports the surface
                    // foreground pattern as not visible, or carries a line or surface colour.
                    var elementsWithOverrides = allElements
                        .Where(e =>
                        {
                            var o = view.GetElementOverrides(e.Id);
                            return !o.IsSurfaceForegroundPatternVisible
                                || o.ProjectionLineColor.IsValid
                                || o.SurfaceForegroundPatternColor.IsValid;
                        })
                        .Select(e => e.Id)
                        .ToList();

                    if (elementsWithOverrides.Any())
                    {
                        // A new settings object carries no overrides, so assigning it clears the
                        // element's overrides in this view.
                        var emptyOgs = new OverrideGraphicSettings();
                        foreach (var id in elementsWithOverrides)
                        {
                            view.SetElementOverrides(id, emptyOgs);
                        }

                        return (true,
                            "-------------------------------------------------------------------\n" +
                            " GRÁFICOS RESTABLECIDOS\n" +
                            "-------------------------------------------------------------------\n\n" +
                            $" {elementsWithOverrides.Count} elemento(s) restablecidos\n" +
                            $" Vista: {view.Name}\n\n" +
                            "-------------------------------------------------------------------",
                            0, elementsWithOverrides.Count, elementsWithOverrides.Count);
                    }

                    // Reached only when no selection exists and the scan found no candidates.
                    return (false, "No hay elementos con sobrescritura de gráficos en la vista actual", 0, 0, 0);
                }

                var emptyOverride = new OverrideGraphicSettings();
                var categoryCount = new Dictionary<string, int>();

                // Each selected id is reset and counted by category name. An id that no longer
                // resolves to an element, or an element with no category, is tallied under "Sin
                // categoría" but is still passed to SetElementOverrides.
                foreach (var id in elementsToReset)
                {
                    var element = doc.GetElement(id);
                    var category = element?.Category?.Name ?? "Sin categoría";

                    if (!categoryCount.ContainsKey(category))
                        categoryCount[category] = 0;
                    categoryCount[category]++;

                    view.SetElementOverrides(id, emptyOverride);
                }

                var sb = new StringBuilder();
                sb.AppendLine("GRÁFICOS RESTABLECIDOS");
                sb.AppendLine();
                sb.AppendLine($"Vista: {view.Name}");
                sb.AppendLine();
                sb.AppendLine("Elementos procesados por categoría:");
                // Categories are listed with the largest count first.
                foreach (var kvp in categoryCount.OrderByDescending(x => x.Value))
                {
                    sb.AppendLine($"• {kvp.Key}: {kvp.Value}");
                }
                sb.AppendLine();
                // The total is the selection size, since every selected id is reset or the catch
                // ends the method.
                sb.AppendLine($"Total: {elementsToReset.Count} elemento(s) restablecidos");

                return (true, sb.ToString(), 0, elementsToReset.Count, elementsToReset.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }
    }
}
