/*
 * Builds a text snapshot of the open Revit project for the chat assistant, and turns the
 * assistant's function-call responses into command code strings. GetCurrentRevitContext reads
 * _uiApp and _currentDiscipline, fills a RevitContext with basic document facts, and then adds
 * model counts, level names, selection categories, BIM totals and a short problem summary to
 * AdditionalInfo. The extra data is gathered in its own try block, so a failure there still
 * returns the basic context; a failure before that point returns null.
 * ExtractCommandCodeFromSource takes the function name from the response Source and the optional
 * "category" parameter. For most actions it builds a PREFIX_CATEGORY code itself, and for tag,
 * dimension and renumber actions it hands the category to the three Map*ToolToCode helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Services.Chat;
using Annotations;
using Diagnostics2;
using WindowsForms = System.Windows.Forms;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow : Window
    {
        /// <summary>
        /// Returns null when no project is open or when building the basic fields throws, so
        /// callers must handle a null context.
        /// </summary>
        private RevitContext GetCurrentRevitContext()
        {
            try
            {
                // ActiveUIDocument is null when nothing is open, and the null-conditional then
                // makes doc null, which ends the method early with null.
                var doc = _uiApp.ActiveUIDocument?.Document;
                if (doc == null)
                    return null;

                // Local helper that counts placed instances only, skipping type elements; the
                // structural counts below use it.
                int CountNonTypeElements(BuiltInCategory category) =>
                    new FilteredElementCollector(doc)
                        .OfCategory(category)
                        .WhereElementIsNotElementType()
                        .GetElementCount();

                // The selection count falls back to 0 when there is no selection object, and
                // discipline and path fall back to fixed labels only when they are null.
                var context = new RevitContext
                {
                    RevitVersion = _uiApp.Application.VersionNumber,
                    DocumentName = doc.Title,
                    ActiveViewName = doc.ActiveView?.Name ?? "N/A",
                    SelectedElementCount = _uiApp.ActiveUIDocument?.Selection?.GetElementIds()?.Count ?? 0,
                    AdditionalInfo = new Dictionary<string, string>
                    {
                        { "Discipline", _currentDiscipline ?? "None" },
                        { "ProjectPath", doc.PathName ?? "Not saved" }
                    }
                };

                // ═══════════════════════════════════════════════════════════
                // ENRIQUECER CONTEXTO CON INFORMACIÓN REAL DEL PROYECTO
                // ═══════════════════════════════════════════════════════════
                try
                {
                    // Información de la vista activa
                    var view = doc.ActiveView;
                    // ActiveView can be null, in which case ViewType and ViewScale are simply not
                    // added.
                    if (view != null)
                    {
                        context.AdditionalInfo["ViewType"] = view.ViewType.ToString();
                        context.AdditionalInfo["ViewScale"] = view.Scale.ToString();
                    }

                    // Conteo de elementos en el modelo
                    var wallCount = new FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.Wall))
                        .GetElementCount();
                    // Doors, windows and rooms are filtered by category, so
                    // WhereElementIsNotElementType is needed to exclude their family types. Walls
                    // and levels are filtered by class, and those classes hold only instances.
                    var doorCount = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Doors)
                        .WhereElementIsNotElementType()
                        .GetElementCount();
                    var windowCount = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Windows)
                        .WhereElementIsNotElementType()
                        .GetElementCount();
                    var levelCount = new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .GetElementCount();
                    var roomCount = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .WhereElementIsNotElementType()
                        .GetElementCount();

                    // The keys are the Spanish labels the assistant reads, and each value is a
                    // plain decimal string.
                    context.AdditionalInfo["Muros"] = wallCount.ToString();
                    context.AdditionalInfo["Puertas"] = doorCount.ToString();
                    context.AdditionalInfo["Ventanas"] = windowCount.ToString();
                    context.AdditionalInfo["Niveles"] = levelCount.ToString();
                    context.AdditionalInfo["Habitaciones"] = roomCount.ToString();

                    // Niveles disponibles
                    var levels = new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .Cast<Level>()
                        .OrderBy(l => l.Elevation)
                        .Select(l => l.Name)
                        .Take(10);
                    // The query is lazy and runs inside string.Join. It lists at most the 10
                    // lowest levels by elevation, so a 12-level model shows only its bottom 10.
                    context.AdditionalInfo["NivelesDisponibles"] = string.Join(", ", levels);

                    // Elementos seleccionados actualmente
                    var selectedIds = _uiApp.ActiveUIDocument?.Selection?.GetElementIds();
                    // Only selections of 1 to 10 elements get a type summary; a larger selection
                    // is reported through SelectedElementCount alone.
                    if (selectedIds != null && selectedIds.Count > 0 && selectedIds.Count <= 10)
                    {
                        // Each element is labelled by its category name, or by its .NET type name
                        // when it has no category. Duplicates are removed in first-seen order and
                        // at most 5 labels are kept, so 3 walls plus 2 doors produce two labels.
                        var selectedTypes = selectedIds
                            .Select(id => doc.GetElement(id))
                            .Where(e => e != null)
                            .Select(e => e.Category?.Name ?? e.GetType().Name)
                            .Distinct()
                            .Take(5);
                        context.AdditionalInfo["SelectedTypes"] = string.Join(", ", selectedTypes);
                    }

                    // Información estructural
                    var columnCount = CountNonTypeElements(BuiltInCategory.OST_StructuralColumns)
                        + CountNonTypeElements(BuiltInCategory.OST_Columns);
                    var beamCount = CountNonTypeElements(BuiltInCategory.OST_StructuralFraming);
                    var floorCount = CountNonTypeElements(BuiltInCategory.OST_Floors);
                    var foundationCount = CountNonTypeElements(BuiltInCategory.OST_StructuralFoundation);
                    var gridCount = CountNonTypeElements(BuiltInCategory.OST_Grids);

                    context.AdditionalInfo["Columnas"] = columnCount.ToString();
                    context.AdditionalInfo["Vigas"] = beamCount.ToString();
                    context.AdditionalInfo["Pisos"] = floorCount.ToString();
                    context.AdditionalInfo["Fundaciones"] = foundationCount.ToString();
                    context.AdditionalInfo["Ejes"] = gridCount.ToString();

                    // Información BIM: Láminas, vistas, familias, warnings, espacios vacíos
                    var sheetCount = new FilteredElementCollector(doc)
                        .OfClass(typeof(ViewSheet))
                        .GetElementCount();
                    // Filtering by the View class also returns derived view types, sheets among
                    // them, so this count includes sheets; templates are excluded by the Count
                    // predicate.
                    var viewCount = new FilteredElementCollector(doc)
                        .OfClass(typeof(View))
                        .WhereElementIsNotElementType()
                        .Cast<View>()
                        .Count(v => !v.IsTemplate);
                    var familyCount = new FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.Family))
                        .GetElementCount();

                    context.AdditionalInfo["Laminas"] = sheetCount.ToString();
                    context.AdditionalInfo["Vistas"] = viewCount.ToString();
                    context.AdditionalInfo["Familias"] = familyCount.ToString();

                    // Counts every current document warning; the total also drives the problem
                    // check below.
                    var warningCount = doc.GetWarnings()?.Count() ?? 0;
                    context.AdditionalInfo["Warnings"] = warningCount.ToString();

                    // Rooms whose Area is zero or less are counted as rooms without area for the
                    // problem summary.
                    var emptyRooms = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .WhereElementIsNotElementType()
                        .Cast<Autodesk.Revit.DB.SpatialElement>()
                        .Count(r => r.Area <= 0);

                    // Análisis de problemas detectables
                    var issues = new List<string>();
                    // Each check adds one Spanish phrase. For example, 120 warnings adds "120
                    // warnings activos", and 0 sheets with 4 views adds "modelo sin laminas".
                    if (levelCount == 0) issues.Add("no hay niveles");
                    if (roomCount > 0 && emptyRooms > 0) issues.Add($"{emptyRooms} ambientes sin area");
                    if (warningCount > 50) issues.Add($"{warningCount} warnings activos");
                    if (sheetCount == 0 && viewCount > 3) issues.Add("modelo sin laminas");
                    // The key is written only when at least one issue was found, so a missing key
                    // means no problems were detected.
                    if (issues.Count > 0)
                        context.AdditionalInfo["ProblemasDetectados"] = string.Join("; ", issues);
                }
                catch (Exception ex)
                {
                    // The error is logged and the method continues, so the context keeps whatever
                    // keys were set before the exception.
                    ErrorLogger.LogException("Chat", "ChatWindow.Base.GetCurrentRevitContext", $"[Context] Error enriqueciendo contexto: {ex.Message}", ex);
                    // No fallar si el enriquecimiento falla
                }

                return context;
            }
            catch
            {
                // Any exception while building the basic fields is swallowed, and callers receive
                // null exactly as when no document is open.
                return null;
            }
        }

        /// <summary>
        /// Extrae el código de comando del Source de una respuesta AI Function Calling.
        /// El Source tiene formato "AI Function Calling: [nombre_función]".
        /// </summary>
        private string ExtractCommandCodeFromSource(RouterResponse response)
        {
            // El Source tiene formato: "AI Function Calling: [nombre_función]"
            if (response.Source?.StartsWith("AI Function Calling:") == true)
            {
                // Removes the prefix and trims the spaces, so "AI Function Calling: tag_elements"
                // becomes "tag_elements".
                var functionName = response.Source.Replace("AI Function Calling:", "").Trim();

                // Extraer categoría de CommandParameters si existe
                string category = response.CommandParameters?.GetValueOrDefault("category")?.ToString() ?? "";

                // Mapear función + categoría al código de comando correcto
                return functionName switch
                {
                    "count_elements" => "COUNT_" + (string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant()),
                    "renumber_elements" => MapRenumberToolToCode(category),
                    "tag_elements" => MapTagToolToCode(category),
                    "select_elements" => "SELECT_" + (string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant()),
                    "hide_category" => "HIDE_" + (string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant()),
                    "isolate_category" => "ISOLATE_" + (string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant()),
                    "calculate_areas" => "CALC_AREAS_" + (string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant()),
                    "calculate_volumes" => "CALC_VOLUMES_" + (string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant()),
                    "dimension_elements" => MapDimToolToCode(category),
                    "override_graphics" => "OVERRIDE_" + (string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant()),
                    "create_schedule" => "SCHEDULE_" + (string.IsNullOrEmpty(category) ? "GENERAL" : category.ToUpperInvariant()),
                    "list_types" => "LIST_TYPES_" + (string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant()),
                    // Fallback: intentar usar el nombre de función en mayúsculas
                    _ => functionName.ToUpperInvariant()
                };
            }
            // Reached when Source is null or lacks the prefix; null tells the caller this response
            // carries no command code.
            return null;
        }

        /// <summary>
        /// Matches lowercase Spanish or English synonyms to fixed codes, so "Muros" or "walls"
        /// gives TAG_WALLS. An unknown name is uppercased after "TAG_", so "sillas" gives
        /// TAG_SILLAS, and a null or empty category gives TAG_ALL.
        /// </summary>
        private static string MapTagToolToCode(string category)
        {
            return (category?.ToLowerInvariant()) switch
            {
                "muros" or "walls" or "paredes" => "TAG_WALLS",
                "puertas" or "doors" => "TAG_DOORS",
                "ventanas" or "windows" => "TAG_WINDOWS",
                "habitaciones" or "rooms" or "cuartos" => "TAG_ROOMS",
                "columnas" or "columns" or "pilares" => "TAG_COLUMNS",
                "vigas" or "beams" => "TAG_BEAMS",
                "fundaciones" or "foundations" => "TAG_FOUNDATIONS",
                "luminarias" or "luces" => "TAG_LIGHTING_FIXTURES",
                "tomacorrientes" or "enchufes" => "TAG_ELECTRICAL_FIXTURES",
                "tableros" or "paneles eléctricos" => "TAG_PANELS",
                "interruptores" or "switches" => "TAG_SWITCHES",
                "sanitarios" or "plumbing" => "TAG_PLUMBING_FIXTURES",
                "difusores" or "diffusers" => "TAG_DIFFUSERS",
                "pisos" or "floors" or "losas" => "TAG_FLOORS",
                "techos" or "ceilings" => "TAG_CEILINGS",
                "escaleras" or "stairs" => "TAG_STAIRS",
                "tuberias" or "pipes" => "TAG_PIPES",
                "ductos" or "ducts" => "TAG_DUCTS",
                "equipos" or "equipment" => "TAG_EQUIPMENT",
                _ => "TAG_" + (string.IsNullOrEmpty(category) ? "ALL" : category.ToUpperInvariant())
            };
        }

        /// <summary>
        /// Works like the tag mapping with a smaller table; "exterior" gives DIM_EXTERIOR_WALLS, an
        /// unknown name is uppercased after "DIM_", and a null or empty category gives DIM_WALLS.
        /// </summary>
        private static string MapDimToolToCode(string category)
        {
            return (category?.ToLowerInvariant()) switch
            {
                "muros" or "walls" or "paredes" => "DIM_WALLS",
                "habitaciones" or "rooms" => "DIM_ROOMS",
                "columnas" or "columns" => "DIM_COLUMNS",
                "ejes" or "grids" => "DIM_GRIDS",
                "muros_exteriores" or "exterior" => "DIM_EXTERIOR_WALLS",
                "muros_interiores" or "interior" => "DIM_INTERIOR_WALLS",
                "luminarias" or "luces" => "DIM_LIGHTING",
                "puertas" or "doors" => "DIM_DOORS",
                "ventanas" or "windows" => "DIM_WINDOWS",
                "fundaciones" or "foundations" => "DIM_FOUNDATIONS",
                "vigas" or "beams" => "DIM_BEAMS",
                "sanitarios" => "DIM_PLUMBING",
                _ => "DIM_" + (string.IsNullOrEmpty(category) ? "WALLS" : category.ToUpperInvariant())
            };
        }

        /// <summary>
        /// Only four categories are recognized. Anything else, including null, maps to
        /// RENUMBER_DOORS, so "vigas" also returns RENUMBER_DOORS.
        /// </summary>
        private static string MapRenumberToolToCode(string category)
        {
            return (category?.ToLowerInvariant()) switch
            {
                "puertas" or "doors" => "RENUMBER_DOORS",
                "ventanas" or "windows" => "RENUMBER_WINDOWS",
                "habitaciones" or "rooms" => "RENUMBER_ROOMS",
                "columnas" or "columns" => "RENUMBER_COLUMNS",
                _ => "RENUMBER_DOORS"
            };
        }
    }
}
