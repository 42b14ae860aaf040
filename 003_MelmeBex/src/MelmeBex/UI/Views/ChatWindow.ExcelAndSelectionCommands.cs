/*
 * Implements chat-command handlers on the chat window that read the current Revit document, change
 * the selection or view where needed, and report back as text. Each handler takes the document,
 * plus the UI document when it touches the selection or view, and a loose parameter dictionary.
 * Each returns a tuple of success flag, report text, modified count, created count and processed
 * count. The modified and created counts are always zero, and the processed count carries the
 * number of schedules, imports, selected, found or isolated elements. Every handler catches any
 * exception and returns it as a failure tuple, so callers never see a throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Annotations;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow
    {
        #region Implementaciones de Métodos Faltantes

        /// <summary>
        /// Reports the document's schedules and gives fixed guidance on bringing spreadsheet data
        /// in. The optional FilePath is only echoed and checked for existence; no file is opened or
        /// read, and the processed count is the number of schedules listed.
        /// </summary>
        private (bool success, string data, int modified, int created, int processed) ImportExcelDataInternal(
        Document doc, Dictionary<string, object> parameters)
        {
            try
            {
                // A missing key or a null value leaves filePath null, which skips the file section
                // further down.
                var filePath = parameters.GetValueOrDefault("FilePath")?.ToString();

                // Buscar tablas de planificación
                var schedules = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSchedule))
                    .Cast<ViewSchedule>()
                    .Where(s => !s.IsTitleblockRevisionSchedule && !s.IsTemplate)
                    .ToList();

                // The count shown and returned covers only schedules that are neither title-block
                // revision schedules nor templates.
                var resultado = new StringBuilder();
                resultado.AppendLine("IMPORTACIÓN DE DATOS EXCEL");
                resultado.AppendLine();

                resultado.AppendLine("TABLAS DE PLANIFICACIÓN EXISTENTES:");
                resultado.AppendLine($"Total: {schedules.Count}");
                resultado.AppendLine();

                if (schedules.Count > 0)
                {
                    // Only the first ten names are printed, in collector order. With 14 schedules,
                    // four names are left out and the next line reports '... y 4 más'.
                    foreach (var schedule in schedules.Take(10))
                    {
                        resultado.AppendLine($"• {schedule.Name}");
                    }
                    if (schedules.Count > 10)
                        resultado.AppendLine($"... y {schedules.Count - 10} más");
                }

                resultado.AppendLine();
                // The import methods below are constant text and do not depend on the document or
                // the parameters.
                resultado.AppendLine("MÉTODOS DE IMPORTACIÓN:");
                resultado.AppendLine("1. VÍNCULO DE DATOS:");
                resultado.AppendLine("Insertar > Vincular > Vínculo de Excel");
                resultado.AppendLine();
                resultado.AppendLine("2. TABLA DE PLANIFICACIÓN:");
                resultado.AppendLine("Vista > Tablas de planificación > Importar datos");
                resultado.AppendLine();
                resultado.AppendLine("3. DINAMO/PYTHON:");
                resultado.AppendLine("Usar Dynamo con nodos de Excel");
                resultado.AppendLine();

                // An empty or missing path prints nothing here. A given path is echoed, and a
                // warning is added when File.Exists returns false, which covers both absent files
                // and ones the process cannot reach.
                if (!string.IsNullOrEmpty(filePath))
                {
                    resultado.AppendLine($"Archivo especificado: {filePath}");
                    if (!File.Exists(filePath))
                        resultado.AppendLine("El archivo no existe o no es accesible");
                }

                // Success is returned even when the named file does not exist.
                return (true, resultado.ToString(), 0, 0, schedules.Count);
            }
            catch (Exception ex)
            {
                // Any exception, for example from the collector, becomes a failure tuple with zero
                // counts.
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Counts the import instances in the document and returns fixed instructions for data
        /// links. The parameters argument is never read and nothing is linked; processed is the
        /// ImportInstance count.
        /// </summary>
        private (bool success, string data, int modified, int created, int processed) LinkElementToExcelInternal(
            Document doc, Dictionary<string, object> parameters)
        {
            try
            {
                // Obtener vínculos existentes
                var imports = new FilteredElementCollector(doc)
                    .OfClass(typeof(ImportInstance))
                    .Cast<ImportInstance>()
                    .ToList();

                var resultado = new StringBuilder();
                resultado.AppendLine("VÍNCULOS DE DATOS");
                resultado.AppendLine();

                resultado.AppendLine("VÍNCULOS EXTERNOS EN EL MODELO:");
                // This counts every ImportInstance element in the document, whatever kind of file
                // it came from.
                resultado.AppendLine($"Instancias importadas: {imports.Count}");
                resultado.AppendLine();

                resultado.AppendLine("PARA CREAR VÍNCULO DE DATOS:");
                resultado.AppendLine("1. Insertar > Vincular > Vínculo de datos");
                resultado.AppendLine("2. Seleccionar archivo Excel (.xlsx, .xls)");
                resultado.AppendLine("3. Seleccionar hoja y rango de celdas");
                resultado.AppendLine("4. Configurar opciones de formato");
                resultado.AppendLine("5. Colocar en la vista deseada");
                resultado.AppendLine();

                // The advantages and update steps are static text, printed whatever the import
                // count is.
                resultado.AppendLine("VENTAJAS DEL VÍNCULO:");
                resultado.AppendLine("• Los datos se actualizan automáticamente");
                resultado.AppendLine("• Mantiene conexión con Excel origen");
                resultado.AppendLine("• Puede recargarse en cualquier momento");
                resultado.AppendLine();

                resultado.AppendLine("PARA ACTUALIZAR:");
                resultado.AppendLine("Gestionar > Gestionar vínculos > Recargar");

                return (true, resultado.ToString(), 0, 0, imports.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Replaces the current selection with every instance that shares a type. With a selection
        /// present, the first selected element sets the type. Otherwise 'type' or 'typeName' is
        /// matched as a case-insensitive substring of each instance's type name.
        /// </summary>
        private (bool success, string data, int modified, int created, int processed) SelectByTypeInternal(
            Document doc, UIDocument uidoc, Dictionary<string, object> parameters)
        {
            try
            {
                // The selection is read before it is replaced, so the reference comes from what
                // the user had selected.
                var selectedIds = uidoc.Selection.GetElementIds().ToList();

                if (selectedIds.Any())
                {
                    // Only the id that GetElementIds lists first decides the type, even when
                    // several elements are selected.
                    var refElement = doc.GetElement(selectedIds.First());
                    var refTypeId = refElement.GetTypeId();
                    if (refTypeId == ElementId.InvalidElementId)
                        return (false, "El elemento seleccionado no tiene tipo", 0, 0, 0);
                    var category = refElement.Category; // ← CAPTURAR CATEGORÍA AQUÍ

                    // Scans every non-type element in the whole document, not just the active
                    // view, and compares type ids in memory. The reference element itself is
                    // included in the result.
                    var sameTypeIds = new FilteredElementCollector(doc)
                        .WhereElementIsNotElementType()
                        .Where(e => e.GetTypeId() == refTypeId)
                        .Select(e => e.Id)
                        .ToList();

                    // SetElementIds replaces the selection rather than adding to it.
                    uidoc.Selection.SetElementIds(sameTypeIds);

                    var typeName = doc.GetElement(refTypeId)?.Name ?? "Sin nombre";
                    var categoryName = category?.Name ?? "Sin categoría"; // ← USAR VARIABLE CAPTURADA

                    return (true,
                        $"Selección por tipo completada\n" +
                        $"Tipo: {typeName}\n" +
                        $"Categoría: {categoryName}\n" +
                        $"Elementos seleccionados: {sameTypeIds.Count}",
                        0, 0, sameTypeIds.Count);
                }
                else
                {
                    // 'type' is tried first, and a missing key or null value falls through to
                    // 'typeName'. For example, {type: null, typeName: "Básico"} searches for
                    // 'Básico'.
                    var typeName = (parameters.TryGetValue("type", out var t) ? t?.ToString() : null) ??
                                  (parameters.TryGetValue("typeName", out var tn) ? tn?.ToString() : null);

                    if (!string.IsNullOrEmpty(typeName))
                    {
                        var elementsOfType = new FilteredElementCollector(doc)
                            .WhereElementIsNotElementType()
                            .Where(e =>
                            {
                                var eType = doc.GetElement(e.GetTypeId());
                                // The null-propagating chain yields int?, and comparing a null
                                // with >= 0 gives false. Untyped or unnamed elements therefore
                                // never match. A search for 'bás' matches a type named 'Básico
                                // 200mm'.
                                return eType?.Name?.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0;
                            })
                            .Select(e => e.Id)
                            .ToList();

                        // An empty match list still replaces the selection, leaving nothing
                        // selected, and the method still reports success with a count of zero.
                        uidoc.Selection.SetElementIds(elementsOfType);

                        return (true,
                            $"Selección por tipo completada\n" +
                            $"Búsqueda: '{typeName}'\n" +
                            $"Elementos seleccionados: {elementsOfType.Count}",
                            0, 0, elementsOfType.Count);
                    }

                    return (false, "Seleccione un elemento de referencia o especifique 'type' o 'typeName'", 0, 0, 0);
                }
            }
            catch (Exception ex)
            {
                return (false, $"Error al seleccionar por tipo: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Selects instances whose named parameter meets a condition, optionally limited to one of
        /// five built-in categories. Values are compared as case-insensitive text, or parsed as
        /// numbers for greater and less.
        /// </summary>
        private (bool success, string data, int modified, int created, int processed) SelectByParameterInternal(
    Document doc, UIDocument uidoc, Dictionary<string, object> parameters)
        {
            try
            {
                // ParameterName takes precedence over parameter, and ParameterValue takes
                // precedence over value.
                var paramName = parameters.GetValueOrDefault("ParameterName")?.ToString()
                             ?? parameters.GetValueOrDefault("parameter")?.ToString();
                var paramValue = parameters.GetValueOrDefault("ParameterValue")?.ToString()
                              ?? parameters.GetValueOrDefault("value")?.ToString();
                // Without an operation key the operation defaults to contains. A key with a null
                // value gives null, which also lands in the default arm of both switches below.
                var operation = parameters.TryGetValue("operation", out var op) ?
                               op?.ToString()?.ToLower() : "contains";

                if (string.IsNullOrEmpty(paramName))
                    return (false, "Especifique el nombre del parámetro (ParameterName o parameter)", 0, 0, 0);

                var categoryFilter = parameters.TryGetValue("category", out var cat) ? cat?.ToString() : null;
                BuiltInCategory? builtInCategory = null;

                // Category text is matched by substring, in English or Spanish, in a fixed order.
                // Because walls are checked first, 'columna de muro' maps to walls. Unmatched text
                // leaves builtInCategory null, so the search then covers every category.
                if (!string.IsNullOrEmpty(categoryFilter))
                {
                    if (categoryFilter.IndexOf("wall", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        categoryFilter.IndexOf("muro", StringComparison.OrdinalIgnoreCase) >= 0)
                        builtInCategory = BuiltInCategory.OST_Walls;
                    else if (categoryFilter.IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            categoryFilter.IndexOf("puerta", StringComparison.OrdinalIgnoreCase) >= 0)
                        builtInCategory = BuiltInCategory.OST_Doors;
                    else if (categoryFilter.IndexOf("window", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            categoryFilter.IndexOf("ventana", StringComparison.OrdinalIgnoreCase) >= 0)
                        builtInCategory = BuiltInCategory.OST_Windows;
                    else if (categoryFilter.IndexOf("column", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            categoryFilter.IndexOf("columna", StringComparison.OrdinalIgnoreCase) >= 0)
                        builtInCategory = BuiltInCategory.OST_Columns;
                    else if (categoryFilter.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            categoryFilter.IndexOf("piso", StringComparison.OrdinalIgnoreCase) >= 0)
                        builtInCategory = BuiltInCategory.OST_Floors;
                }

                FilteredElementCollector collector;
                if (builtInCategory.HasValue)
                {
                    collector = new FilteredElementCollector(doc)
                        .OfCategory(builtInCategory.Value)
                        .WhereElementIsNotElementType();
                }
                else
                {
                    collector = new FilteredElementCollector(doc)
                        .WhereElementIsNotElementType();
                }

                // LookupParameter returns the first parameter with that name. Elements that lack
                // it are dropped before any value test.
                var foundElements = collector
                    .Where(e =>
                    {
                        var param = e.LookupParameter(paramName);
                        if (param == null) return false;

                        // The display string from AsValueString is preferred. Where it carries
                        // unit text, double.TryParse fails, and greater and less then exclude the
                        // element.
                        var value = param.AsValueString() ?? param.AsString() ?? "";

                        // equals compares against paramValue directly, so a null paramValue
                        // matches nothing. The other text arms treat null as empty, so contains
                        // with no value matches every element that has the parameter. Numbers are
                        // parsed with the current culture.
                        return operation switch
                        {
                            "equals" or "igual" => value.Equals(paramValue, StringComparison.OrdinalIgnoreCase),
                            "startswith" or "empieza" => value.StartsWith(paramValue ?? "", StringComparison.OrdinalIgnoreCase),
                            "endswith" or "termina" => value.EndsWith(paramValue ?? "", StringComparison.OrdinalIgnoreCase),
                            "greater" or "mayor" =>
                                double.TryParse(value, out var v1) && double.TryParse(paramValue, out var p1) && v1 > p1,
                            "less" or "menor" =>
                                double.TryParse(value, out var v2) && double.TryParse(paramValue, out var p2) && v2 < p2,
                            _ => value.IndexOf(paramValue ?? "", StringComparison.OrdinalIgnoreCase) >= 0
                        };
                    })
                    .Select(e => e.Id)
                    .ToList();

                // The selection is replaced even when nothing matched.
                uidoc.Selection.SetElementIds(foundElements);

                // The category line appears only when a known category was recognised. It shows
                // the user's original text, not the built-in name.
                var categoryText = builtInCategory.HasValue ? $"Categoría: {categoryFilter}\n" : "";
                // This switch mirrors the one in the filter, so an unknown operation string is
                // both applied and reported as contains.
                var operationText = operation switch
                {
                    "equals" or "igual" => "igual a",
                    "startswith" or "empieza" => "empieza con",
                    "endswith" or "termina" => "termina con",
                    "greater" or "mayor" => "mayor que",
                    "less" or "menor" => "menor que",
                    _ => "contiene"
                };

                return (true,
                    $"Selección por parámetro completada\n" +
                    $"{categoryText}" +
                    $"Parámetro: {paramName}\n" +
                    $"Condición: {operationText} '{paramValue}'\n" +
                    $"Elementos seleccionados: {foundElements.Count}",
                    0, 0, foundElements.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error al seleccionar por parámetro: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Searches every instance for a case-insensitive substring in its name, its type name or a
        /// few common parameters, and reports counts per category. It only reports results and does
        /// not change the selection.
        /// </summary>
        private (bool success, string data, int modified, int created, int processed) FindElementsInternal(
            Document doc, Dictionary<string, object> parameters)
        {
            try
            {
                // SearchText is preferred, and search is tried when SearchText is missing or
                // empty. Both are lowercased once here, so each comparison below lowercases only
                // the element side.
                var searchText = parameters.GetValueOrDefault("SearchText")?.ToString()?.ToLower() ?? "";
                if (searchText.Length == 0)
                    searchText = parameters.GetValueOrDefault("search")?.ToString()?.ToLower() ?? "";

                if (string.IsNullOrEmpty(searchText))
                    return (false, "Especifique texto de búsqueda (SearchText o search)", 0, 0, 0);

                // Buscar en todos los elementos del modelo
                var foundElements = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .Where(e =>
                    {
                        // Buscar en nombre del elemento
                        if (e.Name?.ToLower().Contains(searchText) == true)
                            return true;

                        // Buscar en nombre del tipo
                        var type = doc.GetElement(e.GetTypeId());
                        // The type is fetched once per element, so an element with no type simply
                        // skips this check.
                        if (type?.Name?.ToLower().Contains(searchText) == true)
                            return true;

                        // Buscar en parámetros comunes
                        var commonParams = new[] { "Comments", "Comentarios", "Mark", "Marca", "Type Comments" };
                        // Both English and Spanish parameter names are probed. The first hit on
                        // name, type name or any parameter ends the checks for that element.
                        foreach (var paramName in commonParams)
                        {
                            var param = e.LookupParameter(paramName);
                            if (param != null)
                            {
                                // AsString is tried before the display string here, the reverse of
                                // the order in SelectByParameterInternal, so text parameters match
                                // their stored text.
                                var value = param.AsString()?.ToLower() ?? param.AsValueString()?.ToLower() ?? "";
                                if (value.Contains(searchText))
                                    return true;
                            }
                        }

                        return false;
                    })
                    .ToList();

                // Agrupar por categoría
                var groupedByCategory = foundElements
                    .GroupBy(e => e.Category?.Name ?? "Sin categoría")
                    .OrderByDescending(g => g.Count())
                    .ToList();

                var resultado = new StringBuilder();
                // The search text shown is the lowercased form.
                resultado.AppendLine($"Resultados de búsqueda: '{searchText}'");
                resultado.AppendLine($"Total encontrados: {foundElements.Count}");
                resultado.AppendLine();

                // Categories are printed largest first, at most ten of them. With 13 categories,
                // the next block adds '... y 3 categorías más'. Elements without a category are
                // grouped under 'Sin categoría'.
                foreach (var group in groupedByCategory.Take(10))
                {
                    resultado.AppendLine($"• {group.Key}: {group.Count()}");
                }

                if (groupedByCategory.Count > 10)
                {
                    resultado.AppendLine($"... y {groupedByCategory.Count - 10} categorías más");
                }

                return (true, resultado.ToString(), 0, 0, foundElements.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        /// <summary>
        /// Temporarily isolates, in the active view, the elements of one category. The category
        /// comes from the first selected element, or else from a Category name parameter, and a
        /// selection always wins over the parameter.
        /// </summary>
        private (bool success, string data, int modified, int created, int processed) IsolateCategoryInternal(
            Document doc, UIDocument uidoc, Dictionary<string, object> parameters)
        {
            try
            {
                var selectedIds = uidoc.Selection.GetElementIds().ToList();
                Category category = null;

                if (selectedIds.Any())
                {
                    // The element that GetElementIds lists first decides the category. If that
                    // element has no category, the null leads to the failure below.
                    var firstElement = doc.GetElement(selectedIds.First());
                    category = firstElement.Category;
                }
                else if (parameters.ContainsKey("Category"))
                {
                    var catName = parameters["Category"]?.ToString();
                    // The name must equal a category name exactly, ignoring case. Only the
                    // document's top-level categories are enumerated, so subcategory names never
                    // match.
                    category = doc.Settings.Categories.Cast<Category>()
                        .FirstOrDefault(c => c.Name.Equals(catName, StringComparison.OrdinalIgnoreCase));
                }

                if (category == null)
                    return (false, "Seleccione un elemento o especifique categoría (Category)", 0, 0, 0);

                // Isolation applies to whichever view is active when the command runs. The
                // collector below is limited to elements in that view.
                var activeView = doc.ActiveView;

                var categoryElements = new FilteredElementCollector(doc, activeView.Id)
                    .OfCategoryId(category.Id)
                    .WhereElementIsNotElementType()
                    .Select(e => e.Id)
                    .ToList();

                // When the view holds no elements of the category, the method fails and leaves the
                // view untouched.
                if (!categoryElements.Any())
                    return (false, $"No hay elementos de '{category.Name}' en la vista activa", 0, 0, 0);

                // Aislar temporalmente
                activeView.IsolateElementsTemporary(categoryElements);

                // The count reports how many element ids were passed to the temporary isolation.
                return (true, $"Categoría '{category.Name}' aislada\n Elementos visibles: {categoryElements.Count}",
                       0, 0, categoryElements.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        #endregion
    }
}
