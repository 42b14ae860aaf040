/*
 * Runs three chat actions against the active Revit document, and each returns a Spanish message
 * string rather than throwing. Wall and level creation each run inside their own transaction. That
 * transaction is committed only after the element is built and the message is composed, and it is
 * rolled back on every early exit or exception. The stairs action opens no transaction and only
 * reads levels, stair types and stair instances. All three read lengths and elevations in Revit's
 * internal feet and convert them to meters for display.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    public partial class ArchitectureDiscipline : IDisciplineHandler
    {
        // ========================================================================
        //  Architecture Helpers
        // ========================================================================

        private string CreateWalls(UIApplication app)
        {
            // Places one straight wall between two user-picked points, on the active view's level.
            // When the view has no level, the wall goes on the first level the helper returns.
            Document doc = app.ActiveUIDocument?.Document;
            var uidoc = app.ActiveUIDocument;
            if (doc == null)
                return "No hay ningún documento abierto.";
            string resultado = "";

            // The transaction is opened before picking. Each early return below rolls it back
            // first, so nothing is committed unless the wall is created.
            using (Transaction trans = new Transaction(doc, "Crear Muros"))
            {
                trans.Start();
                try
                {
                    // GenLevel is null for views not tied to a level, which is why the fallback is
                    // needed.
                    Level level = doc.ActiveView.GenLevel ?? RevitElementHelpers.GetAllLevels(doc).FirstOrDefault();
                    if (level == null)
                    {
                        resultado = "No hay niveles en el proyecto. Crea niveles primero.";
                        trans.RollBack();
                        return resultado;
                    }

                    WallType wallType = RevitElementHelpers.GetFirstWallType(doc);
                    if (wallType == null)
                    {
                        resultado = "No hay tipos de muro disponibles.";
                        trans.RollBack();
                        return resultado;
                    }

                    // A null point is treated as the user cancelling. The second pick is checked
                    // the same way, so a wall is created only once both points exist.
                    XYZ startPoint = RevitElementHelpers.PickPoint(uidoc, "Selecciona punto inicial del muro");
                    if (startPoint == null)
                    {
                        resultado = "Operación cancelada por el usuario.";
                        trans.RollBack();
                        return resultado;
                    }

                    XYZ endPoint = RevitElementHelpers.PickPoint(uidoc, "Selecciona punto final del muro");
                    if (endPoint == null)
                    {
                        resultado = "Operación cancelada por el usuario.";
                        trans.RollBack();
                        return resultado;
                    }

                    Wall wall = RevitElementHelpers.CreateWall(doc, startPoint, endPoint, level, wallType);
                    // The length parameter is in internal feet and is converted for the message,
                    // e.g. 16.404 ft is shown as 5.00 m.
                    double lengthMeters = RevitElementHelpers.FeetToMeters(
                        wall.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble());

                    resultado = $"Muro creado exitosamente\n" +
                               $"Longitud: {lengthMeters:F2} m\n" +
                               $"Nivel: {level.Name}\n" +
                               $"Tipo: {wallType.Name}";

                    // Commit comes after the message is built, so a failure while reading the
                    // length still reaches the catch and rolls back the new wall.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    resultado = $"Error: {ex.Message}";
                    trans.RollBack();
                }
            }

            return resultado;
        }

        private string CreateLevelsAsync2(UIApplication app)
        {
            // Adds exactly one level per call. With no levels it creates "Nivel 1" at elevation 0.
            // Otherwise the new level goes 3 m above the last level in the helper's list and is
            // named from the count.
            Document doc = app.ActiveUIDocument?.Document;
            string resultado = "";

            if (doc == null)
                return "No hay ningún documento abierto.";

            using (Transaction trans = new Transaction(doc, "Crear Niveles"))
            {
                trans.Start();
                try
                {
                    var levels = RevitElementHelpers.GetAllLevels(doc);

                    if (!levels.Any())
                    {
                        var newLevel1 = RevitElementHelpers.CreateLevel(doc, 0, "Nivel 1");

                        resultado = "Primer nivel creado exitosamente\n" +
                                   "Nombre: Nivel 1\n" +
                                   "Elevación: 0.00 m\n" +
                                   "Este es el nivel base del proyecto";
                        trans.Commit();
                        return resultado;
                    }

                    var lastLevel = levels.Last();
                    // The 3 m offset is converted to feet before adding, because Elevation is in
                    // internal units. With the last level at 6 m (about 19.69 ft), the new one
                    // lands at about 29.53 ft, shown as 9.00 m.
                    double newElevation = lastLevel.Elevation + RevitElementHelpers.MetersToFeet(3.0);

                    // The number comes from the level count, not from existing names, so three
                    // levels always yield "Nivel 4".
                    int levelNumber = levels.Count + 1;
                    string newLevelName = $"Nivel {levelNumber}";

                    var newLevel = RevitElementHelpers.CreateLevel(doc, newElevation, newLevelName);

                    resultado = $"Nivel creado exitosamente\n" +
                               $"Nombre: {newLevelName}\n" +
                               $"Elevación: {RevitElementHelpers.FeetToMeters(newElevation):F2} m\n" +
                               $"Total de niveles: {levels.Count + 1}\n\n" +
                               "Niveles existentes:\n";

                    // The list was read before creation, so it lacks the new level. The new level
                    // is appended separately and marked NUEVO.
                    foreach (var l in levels)
                    {
                        resultado += $"• {l.Name} ({RevitElementHelpers.FeetToMeters(l.Elevation):F2}m)\n";
                    }
                    resultado += $"• {newLevelName} ({RevitElementHelpers.FeetToMeters(newElevation):F2}m) NUEVO";

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Unlike the other actions, the returned text includes the stack trace, and
                    // the error is logged before rolling back.
                    resultado = $"Error: {ex.Message}\n\nDetalles técnicos:\n{ex.StackTrace}";
                    Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateLevelsAsync",
                        $"ERROR en CreateLevelsAsync: {ex.Message}", ex);
                    trans.RollBack();
                }
            }

            return resultado;
        }

        private string CreateStairsAsync2(UIApplication app)
        {
            // Only reads the model, so no transaction is opened.
            Document doc = app.ActiveUIDocument?.Document;
            string resultado = "";

            try
            {
                // Sorting by elevation makes index 0 the lowest level and the last index the
                // highest.
                var levels = RevitElementHelpers.GetAllLevels(doc)
                    .OrderBy(l => l.Elevation)
                    .ToList();

                if (levels.Count < 2)
                {
                    resultado = $"Se necesitan al menos 2 niveles para crear una escalera.\n\n" +
                               $"Niveles actuales: {levels.Count}\n" +
                               $"Crea más niveles usando 'Crear Niveles'.";
                    return resultado;
                }

                var stairsTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(StairsType))
                    .Cast<StairsType>()
                    .ToList();


                // Element types are excluded, so only placed stair instances are counted.
                var existingStairs = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Stairs)
                    .WhereElementIsNotElementType()
                    .ToElements();

                if (!stairsTypes.Any())
                {
                    resultado = "No hay tipos de escalera disponibles en el proyecto.\n\n" +
                               "Carga una familia de escaleras desde la biblioteca de Revit.";
                    return resultado;
                }

                // Without a view level, the base is the lowest level. The top is the first level
                // above the base; if none exists, the top falls back to the highest level. When
                // the base is already the highest, that fallback is the base itself, giving 0.00 m
                // and 0 steps.
                Level baseLevel = doc.ActiveView.GenLevel ?? levels[0];

                var topLevel = levels.FirstOrDefault(l => l.Elevation > baseLevel.Elevation) ?? levels[levels.Count - 1];
                double levelDifference = topLevel.Elevation - baseLevel.Elevation;
                double levelDifferenceMeters = RevitElementHelpers.FeetToMeters(levelDifference);

                double riserHeight = 0.18;
                double treadDepth = 0.28;
                // The height is divided by the fixed 18 cm riser and rounded up: a 3.00 m height
                // gives 16.67, so 17 risers.
                int numRisers = (int)Math.Ceiling(levelDifferenceMeters / riserHeight);
                int numTreads = numRisers - 1;
                resultado = $"INFORMACIÓN DE ESCALERAS\n\n" +
                           $"Tipos disponibles: {stairsTypes.Count}\n";

                // Only the first three type names are listed, while the count above covers all
                // types.
                foreach (var type in stairsTypes.Take(3))
                {
                    resultado += $"• {type.Name}\n";
                }

                resultado += $"\nNiveles del proyecto:\n" +
                            $" • Base: {baseLevel.Name} ({RevitElementHelpers.FeetToMeters(baseLevel.Elevation):F2}m)\n" +
                            $" • Superior: {topLevel.Name} ({RevitElementHelpers.FeetToMeters(topLevel.Elevation):F2}m)\n" +
                            $" • Altura: {levelDifferenceMeters:F2} m\n\n" +
                            $"Dimensiones recomendadas:\n" +
                            $" • Contrahuela: {riserHeight * 100:F1} cm\n" +
                            $" • Huella: {treadDepth * 100:F1} cm\n" +
                            $" • Escalones: {numRisers}\n" +
                            $" • Ancho sugerido: 1.20 m\n\n" +
                            $"Escaleras existentes: {existingStairs.Count}\n\n" +
                            $"Para crear escaleras:\n" +
                            $"1. Usa 'Arquitectura > Circulación > Escalera'\n" +
                            $"2. Selecciona el tipo de escalera (recta, en L, en U)\n" +
                            $"3. Haz clic en el punto de inicio\n" +
                            $"4. Dibuja el recorrido\n\n" +
                            $"La creación automática de escaleras requiere\n" +
                            $"definir trayectorias complejas y parámetros de diseño.\n" +
                            $"Se recomienda usar las herramientas nativas de Revit\n" +
                            $"para tener control total del diseño.";
            }
            catch (Exception ex)
            {
                // Any failure returns only the message text and is logged with its stack trace.
                resultado = $"Error al obtener información de escaleras:\n\n{ex.Message}";
                Diagnostics2.ErrorLogger.LogException("Chat", "ArchitectureDiscipline.CreateStairsAsync", $"ERROR CreateStairs: {ex.Message}\n{ex.StackTrace}", ex);
            }

            return resultado;
        }
    }
}
