/*
 * Answers three chat requests against the project open in the active Revit document: counting
 * elements of a named category, summarising the project information, and listing views by type.
 * Each method reads the document from _uiApp, posts a text reply through AddBotResponse, and on
 * success also speaks a shorter version through SpeakSafely. When no document is open, each method
 * replies once and stops. Any exception is turned into a chat message rather than propagating to
 * the caller, and nothing is spoken in that case. Category names the count does not know are
 * passed on to ExecuteDirectCommand.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.DB;

namespace MelmeBex.UI.Views {
    public partial class ChatWindow : System.Windows.Window {
        /// <summary>
        /// Maps a user-supplied category word, in Spanish or English, to a single collector query
        /// and a fixed Spanish label. The label is what the user sees and hears, so "walls",
        /// "paredes" and "muros" all produce the same reply wording.
        /// </summary>
        private async Task ExecuteElementCount(string category)
        {
            try
            {
                // The null-conditional covers the case where no UI document is active, so that
                // case gets the reply below instead of an exception.
                Document document = _uiApp.ActiveUIDocument?.Document;
                if (document == null)
                {
                    AddBotResponse("No hay documento activo.");
                    return;
                }

                // These stay at 0 and the raw category on the default path, which returns before
                // they are read.
                int elementCount = 0;
                string countLabel = category;
                // Matching is exact after invariant lowercasing only. There is no trimming or
                // accent folding, so " muros" or "tuberías" with an accent reaches the default
                // branch. A null category throws here and is reported by the catch block.
                string normalizedCategory = category.ToLowerInvariant();
                switch (normalizedCategory)
                {
                    case "muros":
                    case "walls":
                    case "paredes":
                        // Walls, levels, grids, sheets and families are filtered by class rather
                        // than by category, so these branches need no WhereElementIsNotElementType
                        // call.
                        elementCount = new FilteredElementCollector(document).OfClass(typeof(Wall)).GetElementCount();
                        countLabel = "muros";
                        break;
                    case "puertas":
                    case "doors":
                        // Category filters match both instances and their types, so
                        // WhereElementIsNotElementType keeps only placed elements in this count
                        // and in the similar branches below.
                        elementCount = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().GetElementCount();
                        countLabel = "puertas";
                        break;
                    case "ventanas":
                    case "windows":
                        elementCount = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Windows).WhereElementIsNotElementType().GetElementCount();
                        countLabel = "ventanas";
                        break;
                    case "columnas":
                    case "columns":
                    case "pilares":
                        elementCount = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType().GetElementCount();
                        countLabel = "columnas";
                        break;
                    case "vigas":
                    case "beams":
                        elementCount = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType().GetElementCount();
                        countLabel = "vigas";
                        break;
                    case "pisos":
                    case "floors":
                    case "losas":
                        elementCount = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType().GetElementCount();
                        countLabel = "pisos";
                        break;
                    case "techos":
                    case "ceilings":
                        elementCount = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Ceilings).WhereElementIsNotElementType().GetElementCount();
                        countLabel = "techos";
                        break;
                    case "habitaciones":
                    case "rooms":
                    case "cuartos":
                        elementCount = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().GetElementCount();
                        countLabel = "habitaciones";
                        break;
                    case "niveles":
                    case "levels":
                        elementCount = new FilteredElementCollector(document).OfClass(typeof(Level)).GetElementCount();
                        countLabel = "niveles";
                        break;
                    case "ejes":
                    case "grids":
                        elementCount = new FilteredElementCollector(document).OfClass(typeof(Grid)).GetElementCount();
                        countLabel = "ejes";
                        break;
                    case "luminarias":
                    case "luces":
                        elementCount = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_LightingFixtures).WhereElementIsNotElementType().GetElementCount();
                        countLabel = "luminarias";
                        break;
                    case "tomacorrientes":
                    case "enchufes":
                        elementCount = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_ElectricalFixtures).WhereElementIsNotElementType().GetElementCount();
                        countLabel = "tomacorrientes";
                        break;
                    case "tableros":
                    case "paneles":
                        elementCount = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_ElectricalEquipment).WhereElementIsNotElementType().GetElementCount();
                        countLabel = "tableros eléctricos";
                        break;
                    case "sanitarios":
                    case "plumbing":
                        elementCount = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_PlumbingFixtures).WhereElementIsNotElementType().GetElementCount();
                        countLabel = "aparatos sanitarios";
                        break;
                    case "tuberias":
                    case "pipes":
                        elementCount = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_PipeCurves).WhereElementIsNotElementType().GetElementCount();
                        countLabel = "tuberías";
                        break;
                    case "ductos":
                    case "ducts":
                        elementCount = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_DuctCurves).WhereElementIsNotElementType().GetElementCount();
                        countLabel = "ductos";
                        break;
                    case "fundaciones":
                    case "foundations":
                    case "cimentaciones":
                        elementCount = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_StructuralFoundation).WhereElementIsNotElementType().GetElementCount();
                        countLabel = "fundaciones";
                        break;
                    case "escaleras":
                    case "stairs":
                        elementCount = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Stairs).WhereElementIsNotElementType().GetElementCount();
                        countLabel = "escaleras";
                        break;
                    case "hojas":
                    case "sheets":
                        elementCount = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).GetElementCount();
                        countLabel = "hojas";
                        break;
                    case "vistas":
                    case "views":
                        // View templates are Views too, so they are excluded here. GetElementCount
                        // cannot apply that predicate, so the views are cast and counted with LINQ
                        // instead.
                        elementCount = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().Count(v => !v.IsTemplate);
                        countLabel = "vistas";
                        break;
                    case "familias":
                    case "families":
                        elementCount = new FilteredElementCollector(document).OfClass(typeof(Family)).GetElementCount();
                        countLabel = "familias";
                        break;
                    case "warnings":
                    case "advertencias":
                        // Counts the document's current warning messages, not elements, which is
                        // why this branch uses no collector.
                        elementCount = document.GetWarnings().Count;
                        countLabel = "warnings/advertencias";
                        break;
                    default:
                        // Unknown categories keep their original casing in the user-facing text.
                        // For example, "Muebles" produces the command key "COUNT_MUEBLES" and the
                        // label "Contar Muebles".
                        AddBotResponse("Categoría '" + category + "' - ejecutando conteo con filtro genérico...");
                        await ExecuteDirectCommand("COUNT_" + category.ToUpperInvariant(), "Contar " + category);
                        // Returns early so the shared reply below is skipped. ExecuteDirectCommand
                        // handles any further reply or speech for this request.
                        return;
                }

                // The double asterisks mark the number as bold in the chat text. The spoken
                // sentence on the next line has the same content without them, so the markup is
                // not read aloud. For example, 12 doors gives "El proyecto tiene **12** puertas."
                string responseText = $"El proyecto tiene **{elementCount}** {countLabel}.";
                AddBotResponse(responseText);
                SpeakSafely($"El proyecto tiene {elementCount} {countLabel}.", true, null);
            }
            catch (Exception error)
            {
                // Only the displayed reply reports the error. The catch block does not call
                // SpeakSafely.
                AddBotResponse("Error contando elementos: " + error.Message);
            }
            // Awaiting an already completed task continues synchronously, so on the non-default
            // paths the whole method runs on the caller's thread before returning.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Builds a multi-line summary of the document's ProjectInformation fields.
        /// </summary>
        private async Task ExecuteGetProjectInfo()
        {
            try
            {
                Document document = _uiApp.ActiveUIDocument?.Document;
                if (document == null)
                {
                    AddBotResponse("No hay documento activo.");
                    return;
                }

                // Each field is concatenated directly, so an empty field shows as a label with
                // nothing after it.
                ProjectInfo projectInfo = document.ProjectInformation;
                StringBuilder report = new StringBuilder();
                report.AppendLine("**Información del Proyecto:**");
                report.AppendLine("- Nombre: " + projectInfo.Name);
                report.AppendLine("- Número: " + projectInfo.Number);
                report.AppendLine("- Cliente: " + projectInfo.ClientName);
                report.AppendLine("- Dirección: " + projectInfo.Address);
                report.AppendLine("- Estado: " + projectInfo.Status);
                report.AppendLine("- Autor: " + projectInfo.Author);
                report.AppendLine("- Organización: " + projectInfo.OrganizationName);
                report.AppendLine("- Edificio: " + projectInfo.BuildingName);
                AddBotResponse(report.ToString());
                // Only the name and client are spoken, which keeps the audio short. The full field
                // list is available only in the text.
                SpeakSafely("El proyecto se llama " + projectInfo.Name + ", del cliente " + projectInfo.ClientName + ".", true, null);
            }
            catch (Exception error)
            {
                AddBotResponse("Error obteniendo info del proyecto: " + error.Message);
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Lists the non-template views grouped by ViewType, showing at most ten names per group.
        /// </summary>
        private async Task ExecuteListAllViews()
        {
            try
            {
                Document document = _uiApp.ActiveUIDocument?.Document;
                if (document == null)
                {
                    AddBotResponse("No hay documento activo.");
                    return;
                }

                // The query is deferred, so the foreach, the Sum and the Count below each
                // enumerate it again from the collector.
                IOrderedEnumerable<IGrouping<ViewType, View>> groupedViews = new FilteredElementCollector(document)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate)
                    .GroupBy(v => v.ViewType)
                    .OrderBy(g => g.Key.ToString());

                StringBuilder report = new StringBuilder();
                report.AppendLine("**?? Vistas del Proyecto:**");
                foreach (IGrouping<ViewType, View> currentGroup in groupedViews)
                {
                    // The leading newline puts a blank line before each group header. The header
                    // shows the group's full size, not the number of names listed under it.
                    report.AppendLine(string.Format("\n**{0}** ({1}):", currentGroup.Key, currentGroup.Count()));
                    foreach (View currentView in currentGroup.Take(10))
                    {
                        report.AppendLine("  • " + currentView.Name);
                    }
                    // For a group of 13 views, ten names are listed followed by "... y 3 más". A
                    // group of exactly ten gets no trailing line.
                    if (currentGroup.Count() > 10)
                        report.AppendLine(string.Format("  ... y {0} más", currentGroup.Count() - 10));
                }
                AddBotResponse(report.ToString());

                // The total and the group count come from a fresh enumeration of the query. For
                // example, 25 views spread over 4 view types are spoken as "25 vistas organizadas
                // en 4 tipos".
                int totalCount = groupedViews.Sum(g => g.Count());
                SpeakSafely(string.Format("El proyecto tiene {0} vistas organizadas en {1} tipos.", totalCount, groupedViews.Count()), true, null);
            }
            catch (Exception error)
            {
                AddBotResponse("Error listando vistas: " + error.Message);
            }
            // As in the other two methods, this completed await keeps the method synchronous on
            // the paths that reach it.
            await Task.CompletedTask;
        }
    }
}
