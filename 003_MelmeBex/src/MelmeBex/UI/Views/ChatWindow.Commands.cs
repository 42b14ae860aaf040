/*
 * Implements three chat commands that run against the open Revit document. Each returns a tuple of
 * success flag, report text and counters instead of throwing. Painting collects every material,
 * picks one by the requested name or a fallback, then paints each solid face of the selected
 * elements; with nothing selected it lists materials by class instead. Counting makes one pass
 * over all non-type elements, tallies them by category id, then reports only a fixed set of main
 * categories. The room report converts Revit's internal feet to metric and groups rooms by level
 * and by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Annotations;
using App.BrickEdges;
using Diagnostics2;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// ChatWindow - Comandos Ejecutables Partial Class
    /// Implementación de comandos que SÍ ejecutan acciones directamente en Revit
    /// </summary>
    public partial class ChatWindow
    {
        #region Paint Surfaces Command

        /// <summary>
        /// Pinta las superficies de los elementos seleccionados con el material especificado
        /// </summary>
        private (bool Success, string Output, int Warnings, int Errors, int Elements) PaintSurfacesInternal(
            Document doc,
            UIDocument uidoc,
            Dictionary<string, object> parameters)
        {
            // Any failure from collecting, reading geometry or building the report lands in the
            // outer catch, which returns a failed result with the exception message and zero
            // counts.
            try
            {
                // Obtener todos los materiales disponibles
                var materiales = new FilteredElementCollector(doc)
                    .OfClass(typeof(Material))
                    .Cast<Material>()
                    .OrderBy(m => m.Name)
                    .ToList();

                // The fallback below calls First(), so an empty list must stop here; this exit
                // happens whether or not anything is selected.
                if (!materiales.Any())
                {
                    return (false, "No hay materiales en el proyecto. Cree materiales primero desde Gestionar > Materiales.", 0, 0, 0);
                }

                // Obtener selección actual
                var selectedIds = uidoc.Selection.GetElementIds().ToList();

                // One builder serves both branches below; each branch writes its own complete
                // report into it.
                var resultado = new StringBuilder();

                // Determinar material a usar
                var matName = parameters.TryGetValue("material", out var matValue) ? matValue?.ToString() : null;
                // "material" wins over "MaterialName"; the second key is read only when the first
                // is missing or holds null, so an empty "material" value still blocks it and leads
                // to the default material.
                if (matName == null)
                    matName = parameters.TryGetValue("MaterialName", out var matNameValue) ? matNameValue?.ToString() : null;

                Material targetMaterial = null;

                // Matching is a case-insensitive substring test over the name-sorted list, so the
                // alphabetically first hit wins: with "Madera" and "Madera - Roble", the request
                // "mader" picks "Madera".
                if (!string.IsNullOrEmpty(matName))
                {
                    // Buscar material por nombre
                    targetMaterial = materiales.FirstOrDefault(m =>
                        m.Name.IndexOf(matName, StringComparison.OrdinalIgnoreCase) >= 0);
                }

                // Si no se especificó material, buscar uno con nombre "Concrete" o el primero disponible
                if (targetMaterial == null)
                {
                    // Runs both when no name was given and when the name matched nothing; it
                    // prefers a name containing "Concrete" or "Hormig", else the alphabetically
                    // first material, which exists because of the emptiness check above.
                    targetMaterial = materiales.FirstOrDefault(m =>
                        m.Name.IndexOf("Concrete", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        m.Name.IndexOf("Hormig", StringComparison.OrdinalIgnoreCase) >= 0) ??
                        materiales.First();
                }

                // With a selection the command paints; without one it only reports which materials
                // could be used.
                if (selectedIds.Any())
                {
                    // Pintar superficies seleccionadas
                    var options = new Options
                    {
                        ComputeReferences = false,
                        IncludeNonVisibleObjects = false,
                        DetailLevel = ViewDetailLevel.Fine
                    };

                    // paintedFaces counts successful Paint calls across all elements;
                    // elementsWithoutGeometry counts ids that no longer resolve or that yield no
                    // geometry.
                    int paintedFaces = 0;
                    int elementsWithoutGeometry = 0;

                    foreach (var elId in selectedIds)
                    {
                        var element = doc.GetElement(elId);
                        // An id may not resolve, for example after the element was deleted; it is
                        // counted with the geometry-less elements and skipped.
                        if (element == null)
                        {
                            elementsWithoutGeometry++;
                            continue;
                        }

                        // Geometry is read at Fine detail without hidden objects; a null result
                        // means there is nothing to paint for this element.
                        var geometry = element.get_Geometry(options);
                        if (geometry == null)
                        {
                            elementsWithoutGeometry++;
                            continue;
                        }

                        // Recopilar todas las caras
                        var faces = new List<Face>();
                        
                        // Top-level solids are used directly; for family instances the transformed
                        // instance geometry is searched instead.
                        foreach (var geomObj in geometry)
                        {
                            // Primero intentar con el solid directo
                            var solidToUse = geomObj as Solid;

                            // Si no es un solid, buscar en geometry instances
                            if (solidToUse == null && geomObj is GeometryInstance instance)
                            {
                                var instGeom = instance.GetInstanceGeometry();
                                foreach (var instObj in instGeom)
                                {
                                    // Each match replaces the previous one, so only the last solid
                                    // with at least one face is kept, and an instance made of
                                    // several solids contributes the faces of just that one.
                                    if (instObj is Solid instSolid && instSolid.Faces.Size > 0)
                                    {
                                        solidToUse = instSolid;
                                    }
                                }
                            }

                            if (solidToUse != null)
                            {
                                foreach (Face face in solidToUse.Faces)
                                {
                                    faces.Add(face);
                                }
                            }
                        }

                        // Aplicar material a cada cara
                        foreach (var face in faces)
                        {
                            // Each face is painted on its own, so a face the API refuses is logged
                            // and skipped without undoing earlier faces or stopping the loop.
                            try
                            {
                                doc.Paint(elId, face, targetMaterial.Id);
                                paintedFaces++;
                            }
                            catch (Exception ex)
                            {
                                // Ignorar caras que no se pueden pintar
                                ErrorLogger.LogException("Chat", "ChatView.Commands.PaintSurfacesInternal", ex);
                            }
                        }
                    }

                    resultado.AppendLine("PINTAR SUPERFICIES - COMPLETADO");
                    resultado.AppendLine();
                    resultado.AppendLine($"Material aplicado: {targetMaterial.Name}");
                    // This is the number of selected ids, including those skipped for lack of
                    // geometry, not only the elements that received paint.
                    resultado.AppendLine($"Elementos procesados: {selectedIds.Count}");
                    resultado.AppendLine($"Caras pintadas: {paintedFaces}");
                    
                    if (elementsWithoutGeometry > 0)
                        resultado.AppendLine($"Elementos sin geometria: {elementsWithoutGeometry}");

                    resultado.AppendLine();
                    resultado.AppendLine("MATERIALES DISPONIBLES:");
                    // The listing is capped at ten names from the sorted list and the rest is
                    // given as a count; for example, 25 materials show ten names and "... y 15
                    // mas".
                    foreach (var mat in materiales.Take(10))
                        resultado.AppendLine($"  {mat.Name}");
                    
                    if (materiales.Count > 10)
                        resultado.AppendLine($"  ... y {materiales.Count - 10} mas");

                    // The success flag is true even when no face was painted; the last field
                    // reports the painted face count.
                    return (true, resultado.ToString(), 0, paintedFaces > 0 ? selectedIds.Count : 0, paintedFaces);
                }
                else
                {
                    // Mostrar información para selección
                    resultado.AppendLine("SUPERFICIES PINTABLES");
                    resultado.AppendLine();
                    resultado.AppendLine($"Materiales disponibles: {materiales.Count}");
                    resultado.AppendLine();

                    // Materials without a class are grouped under "Sin clasificar"; groups sort by
                    // class name and only the first eight, with up to four names each, are shown,
                    // so fewer names can appear than the total printed above.
                    var grupos = materiales
                        .GroupBy(m => m.MaterialClass ?? "Sin clasificar")
                        .OrderBy(g => g.Key);

                    foreach (var grupo in grupos.Take(8))
                    {
                        resultado.AppendLine($"{grupo.Key} ({grupo.Count()}):");
                        foreach (var mat in grupo.Take(4))
                        {
                            resultado.AppendLine($"  {mat.Name}");
                        }
                    }

                    resultado.AppendLine();
                    resultado.AppendLine("Seleccione elementos y ejecute de nuevo para pintar sus superficies.");
                    resultado.AppendLine("Puede especificar 'material' o 'MaterialName' en los parametros.");

                    // Nothing is painted here, so the Elements field reports the number of
                    // materials.
                    return (true, resultado.ToString(), 0, 0, materiales.Count);
                }
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }
        #endregion

        #region Count Elements By Category Command

        /// <summary>
        /// Cuenta elementos por categoría
        /// </summary>
        private (bool Success, string Output, int Warnings, int Errors, int Elements) CountElementsByCategoryInternal(
            Document doc,
            Dictionary<string, object> parameters)
        {
            try
            {
                // "CategoryName" is tried before "category"; both are lowered so that the filter
                // below is a case-insensitive test against the Spanish display names.
                var categoryName = parameters.GetValueOrDefault("CategoryName")?.ToString()?.ToLower()
                    ?? parameters.GetValueOrDefault("category")?.ToString()?.ToLower();

                var sb = new StringBuilder();
                sb.AppendLine("CONTEO DE ELEMENTOS POR CATEGORÍA");
                sb.AppendLine();

                // Categorías principales a contar
                var categories = new[]
                {
                    (BuiltInCategory.OST_Walls, "Muros", ""),
                    (BuiltInCategory.OST_Doors, "Puertas", ""),
                    (BuiltInCategory.OST_Windows, "Ventanas", ""),
                    (BuiltInCategory.OST_Floors, "Pisos", ""),
                    (BuiltInCategory.OST_Ceilings, "Cielos rasos", ""),
                    (BuiltInCategory.OST_Roofs, "Techos", ""),
                    (BuiltInCategory.OST_Rooms, "Ambientes", ""),
                    (BuiltInCategory.OST_Columns, "Columnas Arq.", ""),
                    (BuiltInCategory.OST_StructuralColumns, "Columnas Est.", ""),
                    (BuiltInCategory.OST_StructuralFraming, "Vigas", ""),
                    (BuiltInCategory.OST_StructuralFoundation, "Cimentacion", ""),
                    (BuiltInCategory.OST_Stairs, "Escaleras", ""),
                    (BuiltInCategory.OST_Ramps, "Rampas", ""),
                    (BuiltInCategory.OST_Railings, "Barandas", ""),
                    (BuiltInCategory.OST_Furniture, "Muebles", ""),
                    (BuiltInCategory.OST_FurnitureSystems, "Mobiliario fijo", ""),
                    (BuiltInCategory.OST_PlumbingFixtures, "Aparatos sanitarios", ""),
                    (BuiltInCategory.OST_LightingFixtures, "Luminarias", ""),
                    (BuiltInCategory.OST_ElectricalEquipment, "Equipo electrico", ""),
                    (BuiltInCategory.OST_MechanicalEquipment, "Equipo mecanico", "")
                };

                var resultados = new List<(string Symbol, string Name, int Count)>();
                int total = 0;

                // Una sola pasada para contar todo
                var allCounts = new System.Collections.Generic.Dictionary<long, int>();
                // One collector pass over every non-type element replaces a separate collector per
                // category; elements without a category are skipped.
                foreach (var e in new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements())
                {
                    var catId = e.Category?.Id;
                    if (catId == null) continue;
                    var catIdLong = catId.ElementIdToLong();
                    // The tally is keyed by category id as a long, so the built-in enum values
                    // below can be looked up directly.
                    allCounts[catIdLong] = allCounts.TryGetValue(catIdLong, out int c) ? c + 1 : 1;
                }

                // A filter such as "col" keeps both "Columnas Arq." and "Columnas Est."; with no
                // filter all twenty categories are checked.
                foreach (var (cat, name, symbol) in categories)
                {
                    // Filtrar por categoría si se especificó
                    if (!string.IsNullOrEmpty(categoryName) &&
                        !name.ToLower().Contains(categoryName))
                        continue;

                    try
                    {
                        // Buscar en los resultados de la pasada única
                        var catIdLong = (long)(int)cat;
                        // A built-in category's id equals the enum's integer value, which is why
                        // casting the enum finds its tally; a category with no elements is omitted
                        // instead of being listed as zero.
                        var count = allCounts.TryGetValue(catIdLong, out int catCount) ? catCount : 0;
                        if (count > 0)
                        {
                            resultados.Add((symbol, name, count));
                            // The total sums only the listed categories, so elements in any other
                            // category never reach it.
                            total += count;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Una categoría que falla se registra y se omite sin sumarle al total.
                        ErrorLogger.LogException("Chat", "ChatView.Commands.CountElementsByCategoryInternal", $"[ChatView.Commands] Fallo al acumular un conteo; el total puede quedar incompleto: {ex.Message}", ex);
                    }
                }

                // Ordenar por cantidad (descendente)
                foreach (var r in resultados.OrderByDescending(r => r.Count))
                {
                    var symbol = r.Symbol;
                    var name = r.Name;
                    var count = r.Count;
                    // The name is left-aligned in 25 characters and the count right-aligned in 8
                    // with the current culture's group separators, so for example 1234 walls print
                    // as 1,234 under a culture that uses commas.
                    sb.AppendLine($"{symbol} {name,-25} {count,8:N0}");
                }

                sb.AppendLine();
                sb.AppendLine($"TOTAL ELEMENTOS: {total:N0}");

                // The Elements field carries the same total that was printed.
                return (true, sb.ToString(), 0, 0, total);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        #endregion

        #region Room Area Report Command

        /// <summary>
        /// Genera un reporte técnico de áreas de ambientes
        /// </summary>
        private (bool Success, string Output, int Warnings, int Errors, int Elements) RoomAreaReportInternal(
            Document doc)
        {
            try
            {
                // Rooms with zero area, such as unplaced or unenclosed ones, are dropped here, so
                // they appear in no group, count or total.
                var rooms = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<Room>()
                    .Where(r => r.Area > 0)
                    .ToList();

                if (!rooms.Any())
                {
                    return (false, "No hay ambientes con área en el proyecto. Coloque ambientes primero.", 0, 0, 0);
                }

                var sb = new StringBuilder();
                sb.AppendLine("REPORTE PROFESIONAL DE ÁREAS DE AMBIENTES");
                sb.AppendLine();

                // Agrupar por Nivel
                var grupoNiveles = rooms.GroupBy(r => r.Level?.Name ?? "Sin nivel")
                                        .OrderBy(g => g.FirstOrDefault()?.Level?.Elevation ?? 0);

                double granTotalModelo = 0;

                // Levels are ordered by the elevation of their first room's level; rooms without a
                // level fall under "Sin nivel" and sort as elevation 0.
                foreach (var grupoNivel in grupoNiveles)
                {
                    // Revit stores area in square feet; multiplying by 0.092903 gives square
                    // metres, so 100 ft² becomes 9.29 m².
                    double totalNivel = grupoNivel.Sum(r => (r.Area * 0.092903));
                    // The grand total is built from every level group, so it covers all rooms, not
                    // only the fifteen names shown in the summary.
                    granTotalModelo += totalNivel;

                    sb.AppendLine($"NIVEL: {grupoNivel.Key} ({totalNivel:F2} m²)");
                    sb.AppendLine($"{"Nombre",-25} {"Número",-10} {"área (m²)",-12} {"Perímetro (m)"}");

                    foreach (var room in grupoNivel.OrderByDescending(r => r.Area))
                    {
                        var areaM2 = room.Area * 0.092903;
                        // Perimeter is stored in feet; multiplying by 0.3048 gives metres, so 40
                        // ft becomes 12.19 m.
                        var perimetroM = room.Perimeter * 0.3048;
                        // Names longer than 24 characters keep their first 21 and gain "...",
                        // which makes exactly 24 characters, so the 25-wide column stays aligned.
                        var nombre = room.Name.Length > 24 ? room.Name.Substring(0, 21) + "..." : room.Name;

                        sb.AppendLine($"{nombre,-25} {room.Number,-10} {areaM2,-12:F2} {perimetroM:F2}");
                    }
                    sb.AppendLine();
                }

                sb.AppendLine("RESUMEN POR TIPO");

                // Resumen por nombre de ambiente
                var porTipo = rooms.GroupBy(r => r.Name)
                                   .OrderByDescending(g => g.Sum(r => r.Area));

                // Name groups are ranked by summed area in square feet, which gives the same order
                // as square metres; only the top fifteen are printed.
                foreach (var grupoTipo in porTipo.Take(15))
                {
                    var subtotalM2 = grupoTipo.Sum(r => (r.Area * 0.092903));
                    sb.AppendLine($"{grupoTipo.Key}: {grupoTipo.Count()} unid., {subtotalM2:F2} m²");
                }

                sb.AppendLine();
                sb.AppendLine($"ÁREA TOTAL CONSTRUIDA: {granTotalModelo:F2} m²");
                sb.AppendLine($"TOTAL AMBIENTES: {rooms.Count}");

                // The Elements field reports the number of rooms that have area.
                return (true, sb.ToString(), 0, 0, rooms.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        #endregion
    }
}
