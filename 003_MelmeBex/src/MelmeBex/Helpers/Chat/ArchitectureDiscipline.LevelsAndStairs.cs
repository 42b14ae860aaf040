/*
 * Answers two architecture chat commands by passing a lambda to
 * RevitElementHelpers.ExecuteRevitActionAsync, which runs it with the UIApplication and hands back
 * the text report it returns. CreateLevelsAsync reads the existing levels, adds one inside a
 * transaction and lists every level with its elevation converted from Revit's internal feet to
 * metres. CreateStairsAsync only reads the model: it sorts the levels, picks a base and the next
 * level up, and derives a step count from fixed riser and tread sizes. In both methods, errors
 * caught inside the lambda become report text, so the caller still receives a successful
 * CommandResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Disciplina Arquitectónica - Elementos de arquitectura
    /// Walls, Roofs, Rooms, Openings, Stairs, Ramps, etc.
    /// </summary>
    public partial class ArchitectureDiscipline : IDisciplineHandler
    {
        /// <summary>
        /// Returns the report wrapped in an Ok result whether the level was created or the
        /// transaction was rolled back, so the caller can tell the two apart only by the report
        /// text.
        /// </summary>
        private async Task<CommandResult> CreateLevelsAsync(
            Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            try
            {
                var levelResult = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    externalEvent,
                    eventHandler,
                (app) =>
                {
                    Document doc = app.ActiveUIDocument?.Document;
                    string resultInfo = "";

                    // Revit accepts model changes only inside a started transaction, so
                    // CreateLevel runs between Start and Commit; the using block disposes the
                    // transaction even if neither Commit nor RollBack is reached.
                    using (Transaction trans = new Transaction(doc, "Crear Niveles"))
                    {
                        trans.Start();

                        try
                        {
                            // 1. Obtener niveles existentes
                            List<Level> existingLevels = RevitElementHelpers.GetAllLevels(doc);

                            // With no levels there is nothing to stack on, so the first level goes
                            // at elevation 0 with a fixed name.
                            if (!existingLevels.Any())
                            {
                                // Proyecto vacío - crear nivel base
                                Level baseLevel = RevitElementHelpers.CreateLevel(
                                    doc,
                                    0.0,  // Nivel 0 = 0 pies
                                    "Nivel 1"
                                );

                                resultInfo = $"Primer nivel creado exitosamente\n" +
                                            $"Nombre: Nivel 1\n" +
                                            $"Elevación: 0.00 m\n" +
                                            $"Este es el nivel base del proyecto";
                            }
                            else
                            {
                                // Ya existen niveles - crear nuevo con separación estándar
                                Level topLevel = existingLevels.Last();

                                // Altura estándar de piso: 3 metros ≈ 9.84 pies
                                double heightStandard = topLevel.Elevation + RevitElementHelpers.MetersToFeet(3.0);

                                // Nombre basado en cantidad de niveles
                                int levelNumber = existingLevels.Count + 1;
                                // Worked example: with three levels listed and the last one at
                                // 6.00 m (about 19.69 ft), the new level is named Nivel 4 and
                                // placed at about 19.69 + 9.84 = 29.53 ft, reported as 9.00 m. Its
                                // height follows whichever level GetAllLevels returns last, and
                                // its number comes from the level count, not from existing names.
                                string levelName = $"Nivel {levelNumber}";

                                Level newLevel = RevitElementHelpers.CreateLevel(
                                    doc,
                                    heightStandard,
                                    levelName
                                );

                                // Info detallada
                                resultInfo = $"Nivel creado exitosamente\n" +
                                            $"Nombre: {levelName}\n" +
                                            $"Elevación: {RevitElementHelpers.FeetToMeters(heightStandard):F2} m\n" +
                                            $"Total de niveles: {existingLevels.Count + 1}\n\n" +
                                            $"Niveles existentes:\n";

                                // Existing levels are listed in the order GetAllLevels returned
                                // them, then the new one is appended and marked NUEVO.
                                foreach (var lvl in existingLevels)
                                {
                                    resultInfo += $"• {lvl.Name} ({RevitElementHelpers.FeetToMeters(lvl.Elevation):F2}m)\n";
                                }
                                resultInfo += $"• {levelName} ({RevitElementHelpers.FeetToMeters(heightStandard):F2}m) NUEVO";
                            }

                            // The report is already complete before Commit, and returning here
                            // skips the shared return after the using block.
                            trans.Commit();

                            return resultInfo;
                        }
                        catch (Exception ex)
                            {
                                // On failure the report is replaced by the message and stack
                                // trace, the error is logged, and the transaction is rolled back
                                // so no partial level stays in the model; control then falls
                                // through to the return below.
                                resultInfo = $"Error: {ex.Message}\n\nDetalles técnicos:\n{ex.StackTrace}";
                                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateLevelsAsync", $"ERROR en CreateLevelsAsync: {ex.Message}", ex);
                                trans.RollBack();
                            }
                        }

                        return resultInfo;
                    });

                // levelResult is the lambda's string, which may be the error report from the
                // rollback path.
                return CommandResult.Ok(levelResult);
            }
            catch (Exception ex)
            {
                // Catches exceptions that escape the lambda's inner try, for example from creating
                // or starting the transaction, as far as ExecuteRevitActionAsync passes them on,
                // plus failures of the helper call itself; only these become a failed
                // CommandResult.
                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateLevelsAsync", $"ERROR EXTERNO en CreateLevelsAsync: {ex.Message}", ex);
                return CommandResult.Fail($"Error al crear niveles: {ex.Message}", ex);
            }
        }

        // ============================================================================
        // Crear Escaleras (Stairs)
        // ============================================================================
        private async Task<CommandResult> CreateStairsAsync(
            Dictionary<string, object> parameters,
            UIApplication uiApp,
            ExternalEvent externalEvent,
            RevitExternalEventHandler eventHandler)
        {
            // Places no stair; it reports stair types, the level pair and suggested step sizes,
            // and opens no transaction because the model is only read.
            try
            {
                var stairResult = await RevitElementHelpers.ExecuteRevitActionAsync(
                    uiApp,
                    externalEvent,
                    eventHandler,
                    (app) =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        string resultInfo = "";
                        try
                        {
                            // 1. Obtener niveles ordenados
                            var allLevels = RevitElementHelpers.GetAllLevels(doc)
                                .OrderBy(l => l.Elevation).ToList();

                            // Fewer than two levels leaves no pair to span, so the lambda returns
                            // an explanatory message early, which still reaches the caller as an
                            // Ok result.
                            if (allLevels.Count < 2)
                            {
                                resultInfo = $"Se necesitan al menos 2 niveles para crear una escalera.\n\n" +
                                           $"Niveles actuales: {allLevels.Count}\n" +
                                           $"Crea más niveles usando 'Crear Niveles'.";
                                return resultInfo;
                            }

                            // 2. Obtener tipos de escalera
                            var stairTypes = new FilteredElementCollector(doc)
                                .OfClass(typeof(StairsType))
                                .Cast<StairsType>()
                                .ToList();

                            // Counts placed stair instances, excluding types, and is used only in
                            // the report.
                            int existingStairs = new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_Stairs)
                                .WhereElementIsNotElementType()
                                .ToElements().Count;

                            if (!stairTypes.Any())
                            {
                                resultInfo = "No hay tipos de escalera disponibles en el proyecto.\n\n" +
                                           "Carga una familia de escaleras desde la biblioteca de Revit.";
                                return resultInfo;
                            }

                            // 3. Calcular dimensiones
                            var baseLevel = doc.ActiveView.GenLevel ?? allLevels[0];
                            // The base is the active view's associated level, or the lowest level
                            // when the view has none. The top is the first sorted level strictly
                            // above the base; if the base is already the highest, the fallback is
                            // the last level, which is the base itself, so the height is 0 and the
                            // step count 0.
                            var topLevel = allLevels.FirstOrDefault(l => l.Elevation > baseLevel.Elevation)
                                          ?? allLevels.Last();

                            double elevationDiff = topLevel.Elevation - baseLevel.Elevation;
                            double heightM = RevitElementHelpers.FeetToMeters(elevationDiff);

                            // Fixed design values in metres, independent of the document: an 18 cm
                            // riser and a 28 cm tread.
                            double riserHeight = 0.18;
                            double treadDepth = 0.28;
                            // Worked example: levels about 3.00 m apart give 3.00 / 0.18 = 16.67,
                            // rounded up to 17 steps, so no step is taller than 18 cm.
                            int numSteps = (int)Math.Ceiling(heightM / riserHeight);
                            int numRisers = numSteps - 1;

                            // 4. Reporte
                            resultInfo = "INFORMACIÓN DE ESCALERAS\n\n" +
                                        $"Tipos disponibles: {stairTypes.Count}\n";
                            // Only the first three type names are listed, while the count above
                            // covers all of them.
                            foreach (var t in stairTypes.Take(3))
                                resultInfo += $"• {t.Name}\n";

                            resultInfo += $"\nNiveles del proyecto:\n" +
                                        $" • Base: {baseLevel.Name} ({RevitElementHelpers.FeetToMeters(baseLevel.Elevation):F2}m)\n" +
                                        $" • Superior: {topLevel.Name} ({RevitElementHelpers.FeetToMeters(topLevel.Elevation):F2}m)\n" +
                                        $" • Altura: {heightM:F2} m\n\n" +
                                        "Dimensiones recomendadas:\n" +
                                        $" • Contrahuela: {riserHeight * 100:F1} cm\n" +
                                        $" • Huella: {treadDepth * 100:F1} cm\n" +
                                        $" • Escalones: {numSteps}\n" +
                                        $" • Ancho sugerido: 1.20 m\n\n" +
                                        $"Escaleras existentes: {existingStairs}\n\n" +
                                        "Para crear escaleras:\n" +
                                        "1. Usa 'Arquitectura > Circulación > Escalera'\n" +
                                        "2. Selecciona el tipo de escalera (recta, en L, en U)\n" +
                                        "3. Haz clic en el punto de inicio\n" +
                                        "4. Dibuja el recorrido\n\n" +
                                        "La creación automática de escaleras requiere\ndefinir trayectorias complejas y parámetros de diseño.\nSe recomienda usar las herramientas nativas de Revit\npara tener control total del diseño.";
                        }
                        catch (Exception ex)
                        {
                            // Errors are logged and returned as report text; nothing needs rolling
                            // back because the model was not changed.
                            resultInfo = $"Error al obtener información de escaleras:\n\n{ex.Message}";
                            Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateStairsAsync", $"ERROR CreateStairs: {ex.Message}\n{ex.StackTrace}", ex);
                        }
                        return resultInfo;
                    });

                // stairResult may hold the early messages or error text, all of which are passed
                // on as Ok.
                return CommandResult.Ok(stairResult);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateStairsAsync", $"ERROR EXTERNO CreateStairsAsync: {ex.Message}", ex);
                return CommandResult.Fail($"Error: {ex.Message}", ex);
            }
        }
    }
}
