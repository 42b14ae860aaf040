/*
 * Each method takes an open Revit document, reads it through FilteredElementCollector queries and
 * builds a Spanish plain-text report in a StringBuilder, returning it in a five-part tuple of
 * success flag, message, wall count, room count and issue count. The methods share no fields and
 * only read the model, so they can be called in any order. In every return shown here, the wall
 * and room slots are 0, and the issue-count slot holds something different per method: issue
 * entries, total elements or total warnings. Any exception is caught and returned as a false
 * result whose message is "Error: " plus the exception text. FindWarningsInternal only forwards to
 * CheckWarningsInternal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using QRCoder;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using MigraDoc.DocumentObjectModel.Shapes;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Evvilin.Core.Services;
using App.BrickEdges;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow : System.Windows.Window
    {
        // Validación de reglas BIM
        private (bool success, string message, int wallCount, int roomCount, int issueCount) RuleValidationInternal(Autodesk.Revit.DB.Document doc)
        {
            // Every check below appends to the shared issues list, and the report is written only
            // after all checks finish, because the summary counts need the complete list.
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("VALIDACIÓN DE REGLAS BIM");
                sb.AppendLine();

                // Each entry is one finding for a whole group of elements, such as "5 walls
                // without height", not one entry per element, so issueCount counts findings.
                var issues = new List<(string category, string description, string severity)>();

                // Validar muros
                var walls = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Walls)
                    .WhereElementIsNotElementType()
                    .OfType<Autodesk.Revit.DB.Wall>()
                    .ToList();

                // LookupParameter searches by the display name "Altura", so a wall with no
                // parameter of that name is counted along with one whose value is unset: the
                // null-conditional gives null, and null != true is true.
                var wallsWithoutHeight = walls.Count(w => w.LookupParameter("Altura")?.HasValue != true);
                if (wallsWithoutHeight > 0)
                    issues.Add(("Muros", $"{wallsWithoutHeight} sin altura definida", "CRITICO"));

                // Validar ambientes
                var rooms = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<Autodesk.Revit.DB.Architecture.Room>()
                    .ToList();

                // Revit reports Area as 0 for rooms that are not placed or not enclosed, so both
                // cases land in this one count; the comparison is unit-free because it only tests
                // against zero.
                var roomsWithoutArea = rooms.Count(r => r.Area <= 0);
                if (roomsWithoutArea > 0)
                    issues.Add(("Ambientes", $"{roomsWithoutArea} sin area/no colocados", "ALTO"));

                // Only the exact name "Room" is treated as a default name; any other text counts
                // as named.
                var roomsWithoutName = rooms.Count(r => { var n = r.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ROOM_NAME)?.AsString(); return string.IsNullOrWhiteSpace(n) || n == "Room"; });
                if (roomsWithoutName > 0)
                    issues.Add(("Ambientes", $"{roomsWithoutName} sin nombre definido", "MEDIO"));

                // Validar puertas/ventanas
                var doors = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Doors)
                    .WhereElementIsNotElementType()
                    .Cast<Autodesk.Revit.DB.FamilyInstance>()
                    .ToList();

                // A door with no host element is counted here regardless of its level or type.
                var doorsWithoutHost = doors.Count(d => d.Host == null);
                if (doorsWithoutHost > 0)
                    issues.Add(("Puertas", $"{doorsWithoutHost} sin muro anfitrion", "CRITICO"));

                // Validar niveles
                var levels = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Level))
                    .Cast<Autodesk.Revit.DB.Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();

                // Starting at index 1 compares each level with the one just below it in the
                // elevation-sorted list, so a model with fewer than two levels skips this check.
                for (int i = 1; i < levels.Count; i++)
                {
                    // Revit stores elevations in feet, so the difference is multiplied by 0.3048
                    // to get metres; levels at 0 ft and 6 ft give 1.83 m and are flagged, while 0
                    // ft and 9 ft give 2.74 m and pass.
                    var height = (levels[i].Elevation - levels[i - 1].Elevation) * 0.3048; // Conversión a metros
                    if (height < 2.0) // Altura mínima recomendada
                        issues.Add(("Niveles", $"{levels[i].Name}: altura {height:F2}m < 2.0m", "MEDIO"));
                }

                // Validar advertencias del modelo
                var warnings = doc.GetWarnings();
                // The branches are exclusive: 60 warnings give one ALTO entry, 20 give one MEDIO
                // entry, and 10 or fewer add nothing.
                if (warnings.Count > 50)
                    issues.Add(("Sistema", $"{warnings.Count} advertencias sin resolver", "ALTO"));
                else if (warnings.Count > 10)
                    issues.Add(("Sistema", $"{warnings.Count} advertencias", "MEDIO"));

                // Resumen
                if (!issues.Any())
                {
                    sb.AppendLine("VALIDACION EXITOSA");
                    sb.AppendLine("No se encontraron problemas en el modelo.");
                }
                else
                {
                    // These counts give the number of findings at each severity, not the number of
                    // affected elements.
                    var critical = issues.Count(i => i.severity.Contains("CRITICO"));
                    var high = issues.Count(i => i.severity.Contains("ALTO"));
                    var medium = issues.Count(i => i.severity.Contains("MEDIO"));

                    sb.AppendLine("RESUMEN:");
                    sb.AppendLine($"Criticos: {critical}");
                    sb.AppendLine($"Altos: {high}");
                    sb.AppendLine($"Medios: {medium}");
                    sb.AppendLine();
                    sb.AppendLine("PROBLEMAS DETECTADOS:");

                    // Ordering by the severity string is alphabetical, so entries print as ALTO,
                    // then CRITICO, then MEDIO.
                    foreach (var (category, description, severity) in issues.OrderBy(i => i.severity))
                    {
                        sb.AppendLine($"{severity}");
                        sb.AppendLine($"{category}: {description}");
                    }
                }

                sb.AppendLine();
                // The issue-count slot returns the number of findings, for example 3 if walls,
                // doors and warnings each produced one entry.
                return (true, sb.ToString(), 0, 0, issues.Count);
            }
            catch (Exception ex)
            {
                // Failure returns zero in every count slot, so callers should check the success
                // flag before trusting the numbers.
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        // Análisis completo del modelo
        private (bool success, string message, int wallCount, int roomCount, int issueCount) AnalyzeModelInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("ANÁLISIS COMPLETO DEL MODELO BIM");
                sb.AppendLine();

                // Información general
                var totalElements = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .ToList();

                var levels = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Level))
                    .Cast<Autodesk.Revit.DB.Level>()
                    .OrderBy(l => l.Elevation)
                    .ToList();

                // View templates are excluded so the view count and the per-type breakdown cover
                // only real views.
                var views = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.View))
                    .Cast<Autodesk.Revit.DB.View>()
                    .Where(v => !v.IsTemplate)
                    .ToList();

                var sheets = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.ViewSheet))
                    .ToList();

                var families = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Family))
                    .ToList();

                // Resumen
                sb.AppendLine("INFORMACION GENERAL:");
                sb.AppendLine($"Nombre: {doc.Title}");
                sb.AppendLine($"Ubicacion: {doc.PathName}");
                // The N0 format adds thousands separators from the current culture and shows no
                // decimals.
                sb.AppendLine($"Total elementos: {totalElements.Count:N0}");
                sb.AppendLine();

                sb.AppendLine("ESTRUCTURA:");
                sb.AppendLine($"Niveles: {levels.Count}");
                if (levels.Any())
                {
                    // Because levels are sorted by elevation, First and Last are the lowest and
                    // highest; elevations are converted from feet to metres as in the validation
                    // report.
                    sb.AppendLine($"Mas bajo: {levels.First().Name} ({levels.First().Elevation * 0.3048:F2}m)");
                    sb.AppendLine($"Mas alto: {levels.Last().Name} ({levels.Last().Elevation * 0.3048:F2}m)");
                }
                sb.AppendLine();

                sb.AppendLine("DOCUMENTACION:");
                sb.AppendLine($"Vistas: {views.Count}");
                var viewTypes = views.GroupBy(v => v.ViewType);
                // Views are grouped by ViewType, and only the five most numerous types are listed,
                // so the sum of these lines can be less than the view total.
                foreach (var vt in viewTypes.OrderByDescending(g => g.Count()).Take(5))
                {
                    sb.AppendLine($"{vt.Key}: {vt.Count()}");
                }
                sb.AppendLine($"Laminas: {sheets.Count}");
                sb.AppendLine($"Familias: {families.Count}");
                sb.AppendLine();

                // Conteo por categorías principales
                sb.AppendLine("ELEMENTOS PRINCIPALES:");
                var mainCategories = new[]
                {
                    (BuiltInCategory.OST_Walls, "Muros"),
                    (BuiltInCategory.OST_Floors, "Pisos"),
                    (BuiltInCategory.OST_Doors, "Puertas"),
                    (BuiltInCategory.OST_Windows, "Ventanas"),
                    (BuiltInCategory.OST_Rooms, "Ambientes"),
                    (BuiltInCategory.OST_StructuralColumns, "Columnas"),
                    (BuiltInCategory.OST_StructuralFraming, "Vigas")
                };

                // One pass over all elements fills this tally by category id, so each main
                // category below is read from the dictionary instead of needing its own collector
                // query.
                var categoryCount = new Dictionary<long, int>();
                foreach (var elem in totalElements)
                {
                    // Elements with no category are skipped, so they are included in the total
                    // count but in no category line.
                    if (elem.Category?.Id == null) continue;
                    long catId = ElementIdConverter.ToLong(elem.Category.Id);
                    categoryCount[catId] = categoryCount.TryGetValue(catId, out var c) ? c + 1 : 1;
                }

                foreach (var (cat, name) in mainCategories)
                {
                    // The lookup only matches when ElementIdConverter.ToLong gives the same number
                    // as the long cast of the BuiltInCategory value; a category with no elements
                    // prints 0.
                    var count = categoryCount.TryGetValue((long)cat, out var c) ? c : 0;
                    sb.AppendLine($"{name}: {count}");
                }
                sb.AppendLine();

                // Here the issue-count slot carries the total element count rather than a number
                // of problems.
                return (true, sb.ToString(), 0, 0, totalElements.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        // Diagnóstico de salud del modelo
        private (bool success, string message, int wallCount, int roomCount, int issueCount) ModelHealthCheckInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var warnings = doc.GetWarnings();
                var sb = new StringBuilder();
                sb.AppendLine("DIAGNÓSTICO DE SALUD DEL MODELO");
                sb.AppendLine();

                // The score starts at 100 and each check subtracts a capped penalty: at most 30
                // for warnings, 5 for groups, 5 for backup views and 10 for rooms, so the score
                // always stays between 50 and 100.
                var healthScore = 100;
                var details = new List<(string issue, string severity, int points)>();

                // Chequeo de advertencias excesivas
                if (warnings.Count > 0)
                {
                    // Integer division gives one point per three warnings: 2 warnings cost 0
                    // points but still add a detail line, 45 cost 15, and 100 would cost 33 but
                    // are capped at 30.
                    var warningPenalty = Math.Min(30, warnings.Count / 3);
                    healthScore -= warningPenalty;
                    details.Add(("Advertencias", $"{warnings.Count} advertencias del sistema", warningPenalty));
                }

                // Chequeo de grupos
                var groups = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Group))
                    .Cast<Autodesk.Revit.DB.Element>()
                    .ToList();

                // Groups cost a flat 5 points only when there are more than 50; 50 or fewer cost
                // nothing.
                if (groups.Count > 50)
                {
                    healthScore -= 5;
                    details.Add(("Grupos", $"{groups.Count} grupos (puede afectar rendimiento)", 5));
                }

                // Chequeo de vistas de respaldo
                var viewBackups = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.View))
                    .Cast<Autodesk.Revit.DB.View>()
                    .Where(v => !v.IsTemplate && (v.Name.IndexOf("Copy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                   v.Name.IndexOf("Backup", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                   v.Name.IndexOf("Copia", StringComparison.OrdinalIgnoreCase) >= 0))
                    .ToList();

                if (viewBackups.Count > 10)
                {
                    healthScore -= 5;
                    details.Add(("Vistas", $"{viewBackups.Count} vistas de respaldo", 5));
                }

                // Chequeo de ambientes sin área
                var rooms = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<Autodesk.Revit.DB.Architecture.Room>()
                    .Where(r => r.Area <= 0)
                    .ToList();

                if (rooms.Count > 0)
                {
                    // Each room with no area costs one point, up to 10, so 4 such rooms cost 4 and
                    // 25 cost 10.
                    var roomPenalty = Math.Min(10, rooms.Count);
                    healthScore -= roomPenalty;
                    details.Add(("Ambientes", $"{rooms.Count} ambientes sin colocar", roomPenalty));
                }

                // Resumen y calificación
                string rating;
                // The bands run from the top down: 95 is EXCELENTE, 75 is BUENO and 60 is
                // ACEPTABLE.
                if (healthScore >= 90)
                    rating = "EXCELENTE";
                else if (healthScore >= 70)
                    rating = "BUENO";
                else if (healthScore >= 50)
                    rating = "ACEPTABLE";
                else
                    rating = "CRITICO";
                sb.AppendLine($"PUNTUACION: {healthScore}/100 - {rating}");

                sb.AppendLine();
                sb.AppendLine("ESTADISTICAS:");
                sb.AppendLine($"Advertencias: {warnings.Count}");
                sb.AppendLine($"Grupos: {groups.Count}");
                sb.AppendLine($"Vistas de respaldo: {viewBackups.Count}");
                sb.AppendLine($"Ambientes sin colocar: {rooms.Count}");
                sb.AppendLine();

                if (details.Any())
                {
                    sb.AppendLine("PROBLEMAS DETECTADOS:");
                    // Details are listed from the largest penalty to the smallest, so a warning
                    // penalty of 30 is printed before the flat 5-point items.
                    foreach (var (issue, severity, points) in details.OrderByDescending(d => d.points))
                    {
                        sb.AppendLine($"- {issue}: {severity} (-{points} pts)");
                    }
                    sb.AppendLine();
                }

                if (warnings.Count > 0)
                {
                    sb.AppendLine("TOP ADVERTENCIAS:");
                    // Warnings with the same description text are grouped together, and only the
                    // five most frequent groups are shown.
                    var topWarnings = warnings
                        .GroupBy(w => w.GetDescriptionText())
                        .OrderByDescending(g => g.Count())
                        .Take(5);

                    foreach (var group in topWarnings)
                    {
                        // Descriptions longer than 60 characters are cut to 57 characters plus
                        // "...", so each printed message is at most 60 characters.
                        var msg = group.Key.Length > 60 ? group.Key.Substring(0, 57) + "..." : group.Key;
                        sb.AppendLine($" ({group.Count()}) {msg}");
                    }
                }

                sb.AppendLine();
                // The issue-count slot returns the raw warning count, not the score or the number
                // of detail lines.
                return (true, sb.ToString(), 0, 0, warnings.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        // Análisis de advertencias
        private (bool success, string message, int wallCount, int roomCount, int issueCount) CheckWarningsInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var warnings = doc.GetWarnings();
                // With no warnings, the method returns early with a fixed message and no report
                // header.
                if (!warnings.Any())
                {
                    return (true, "No hay advertencias en el modelo. ¡Excelente!", 0, 0, 0);
                }

                var sb = new StringBuilder();
                sb.AppendLine("ANÁLISIS DE ADVERTENCIAS");
                sb.AppendLine();
                sb.AppendLine($"Total: {warnings.Count} advertencias");
                sb.AppendLine();

                // Agrupar por descripción
                var grouped = warnings
                    .GroupBy(w => w.GetDescriptionText())
                    .OrderByDescending(g => g.Count());

                sb.AppendLine("POR TIPO (ordenado por frecuencia):");
                var idx = 1;
                foreach (var group in grouped.Take(10))
                {
                    // Messages longer than 55 characters are cut to 52 characters plus "...", so
                    // each line stays at most 55 characters.
                    var message = group.Key.Length > 55 ? group.Key.Substring(0, 52) + "..." : group.Key;
                    sb.AppendLine($" {idx}. ({group.Count()}) {message}");
                    idx++;
                }

                // The remainder line shows how many description types did not fit in the top ten;
                // with 13 types it prints 3.
                if (grouped.Count() > 10)
                {
                    sb.AppendLine($"... y {grouped.Count() - 10} tipos más");
                }

                sb.AppendLine();
                sb.AppendLine("RESUMEN:");
                
                // The cut-offs are strict: 9 warnings are Bajo, 10 to 49 are Moderado, 50 to 99
                // are Alto, and 100 or more are Critico.
                var severity = warnings.Count < 10 ? "Bajo" : warnings.Count < 50 ? "Moderado" : warnings.Count < 100 ? "Alto" : "Critico";
                sb.AppendLine($"Nivel de severidad: {severity}");
                sb.AppendLine();
                sb.AppendLine("RECOMENDACION:");
                // The recommendation uses different cut-offs from the severity label, so 50
                // warnings are labelled Alto but receive the "Revise..." advice, and 10 warnings
                // are labelled Moderado but receive "buen estado".
                if (warnings.Count > 50)
                    sb.AppendLine("Resuelva las advertencias mas frecuentes primero.");
                else if (warnings.Count > 10)
                    sb.AppendLine("Revise y resuelva las advertencias cuando sea posible.");
                else
                    sb.AppendLine("El modelo esta en buen estado.");

                sb.AppendLine();
                return (true, sb.ToString(), 0, 0, warnings.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        // ✅ ALIAS: Búsqueda de advertencias (usa CheckWarningsInternal)
        private (bool success, string message, int wallCount, int roomCount, int issueCount) FindWarningsInternal(Autodesk.Revit.DB.Document doc)
        {
            // This returns exactly the same tuple as CheckWarningsInternal, including its early
            // return when there are no warnings.
            return CheckWarningsInternal(doc);
        }
    }
}
