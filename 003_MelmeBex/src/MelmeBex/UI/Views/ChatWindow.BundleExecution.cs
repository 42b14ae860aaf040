/*
 * Routes chat commands to execution paths inside the Revit plugin and reports each outcome as chat
 * text and speech. ExecuteBundleDirectly tries a direct command code first, then a bundle looked
 * up by the text or by a mapped code, validates it against the open document, and only then runs
 * it through TasksBundleManager. ExecuteBundleCommand runs a known bundle code without validation,
 * using the GenericTask handler table if the code is listed there and the simulated reply if the
 * manager returns nothing. ExecuteCalculation reads Revit parameters directly and converts the
 * sums to metric. All work goes through the window's shared _uiApp, _externalEvent and
 * _externalEventHandler.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Autodesk.Revit.DB; // ✅ Necesario para BuiltInParameter
using MelmeBex.Helpers.Chat;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Ventana de chat interactivo con integración de ejecución de comandos.
    /// </summary>
    public partial class ChatWindow : Window
    {
        // ===== EJECUCIÓN DE COMANDOS =====

        /// <summary>
        /// ✅ Ejecuta un bundle a través del manejador externo
        /// </summary>
        private async Task ExecuteBundleCommand(string bundleCode)
        {
            // 1) Caso especial: comandos "GenericTask" (se ejecutan por tu ExecuteCommandUsingHandler)
            if (EquivalentesDeBundles.TryGetValue(bundleCode, out var handlerInfo))
            {
                // The tuple's second item is passed as the first argument and the first item as
                // the second, and the bundle manager is never reached for these codes.
                await ExecuteCommandUsingHandler(handlerInfo.Item2, handlerInfo.Item1);
                return;
            }

            // 2) Caso normal: usar el manager real de bundles
            try
            {
                // The external event and its handler are passed along because Revit model changes
                // made from a modeless window have to run inside the API context the event
                // provides.
                var execution = await TasksBundleManager.ExecuteBundleAsync(
                    bundleCode,
                    _uiApp,
                    _externalEvent,
                    _externalEventHandler);

                // A null result is not treated as an error; it falls through to the simulated "not
                // available" reply instead.
                if (execution != null)
                {
                    // Mostrar resultados de la ejecución real
                    AddBotResponse(execution.ToString());

                    // Mostrar errores si los hubo
                    if (execution.Errors != null && execution.Errors.Any())
                    {
                        // Only the first five errors are listed, so a bundle reporting 20 errors
                        // shows five lines under the header.
                        AddBotResponse("Errores detectados:\n" +
                            string.Join("\n", execution.Errors.Take(5)));
                    }
                }
                else
                {
                    // Fallback: respuesta simulada
                    await ExecuteBundleSimulation(bundleCode);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged before the user sees its message, so the full details
                // survive even though the chat shows only ex.Message.
                LogError(ex, $"ExecuteBundleCommand: {bundleCode}");
                AddBotResponse($"Error ejecutando bundle: {ex.Message}");
            }
        }

        /// <summary>
        /// ✅ Ejecuta comandos que pueden ejecutarse directamente
        /// </summary>
        private async Task ExecuteBundleDirectly(string commandText)
        {
            try
            {
                // Mostrar que estamos procesando
                ShowTypingIndicator();

                // ✅ SEGURIDAD: Si el usuario escribe un código de comando directo (ej: CALC_AREAS_HABITACIONES),
                // ejecutarlo INMEDIATAMENTE sin requerir confirmación del modelo de IA
                string directCommandCode = MapTextToCommandCode(commandText);
                // A recognised direct code skips bundle lookup and model validation entirely, and
                // the typing indicator is removed before handing off so it does not stay visible
                // during that command.
                if (!string.IsNullOrEmpty(directCommandCode))
                {
                    RemoveTypingIndicator();
                    await ExecuteDirectCommand(directCommandCode, commandText);
                    return;
                }

                // Obtener bundle desde el gestor de bundles si existe
                var bundle = TasksBundleManager.GetBundle(commandText);
                string bundleKey = commandText;

                // Si no encontramos, intentar convertir texto → código de bundle (fallback inteligente)
                if (bundle == null)
                {
                    // Fallback for free text: if the raw text is not a bundle key, it is converted
                    // to a bundle code and looked up once more.
                    var mapped = ConvertTextToBundleCode(commandText);
                    if (!string.IsNullOrEmpty(mapped))
                    {
                        bundle = TasksBundleManager.GetBundle(mapped);
                        bundleKey = mapped;
                    }
                }

                // Both lookups failed, so the user gets an in-development notice and nothing is
                // executed.
                if (bundle == null)
                {
                    // Para comandos no disponibles en bundles, dar respuesta informativa
                    RemoveTypingIndicator();
                    var unsupportedResponse = $"Comando '{commandText}' entendido.\n\nEste comando esta en desarrollo.\nPuedes usar el menu de disciplinas para acceder a comandos disponibles.";
                    AddBotResponse(unsupportedResponse);
                    SpeakSafely("Comando en desarrollo. Usa el menú de disciplinas.");
                    return;
                }

                // Obtener documento actual
                var doc = _uiApp.ActiveUIDocument?.Document;
                // With no active document, validation is skipped and execution still goes ahead.
                if (doc != null)
                {
                    // Validar antes de ejecutar
                    var validation = await bundle.ValidateAsync(doc);
                    if (!validation.CanExecute)
                    {
                        RemoveTypingIndicator();
                        var errorResponse = $"Validacion fallida\n\n{validation.Message}";
                        AddBotResponse(errorResponse);
                        SpeakSafely($"Validacion fallida. {validation.Message}");

                        // The list starts with "- " and items are joined with a newline and a
                        // dash, so each requirement appears on its own line.
                        if (validation.MissingRequirements?.Any() == true)
                        {
                            AddSystemMessage("Requisitos faltantes:\n- " +
                                string.Join("\n-", validation.MissingRequirements));
                        }
                        return;
                    }
                }

                // Ejecutar el bundle usando el gestor del plugin
                var execution = await TasksBundleManager.ExecuteBundleAsync(bundleKey, _uiApp, _externalEvent, _externalEventHandler);

                // Mostrar resultados
                RemoveTypingIndicator();

                if (execution == null)
                {
                    await ExecuteBundleSimulation(bundleKey);
                    return;
                }

                // On success the summary is shown, and speech reports the item counts, for example
                // "Done. Se procesaron 12 elementos con 10 exitosos."
                if (execution.Success)
                {
                    AddBotResponse(execution.ToString());
                    // Zero processed items gets a fixed "finished without changes" message instead
                    // of the counts, which avoids saying that 0 of 0 elements succeeded.
                    var verb = execution.ProcessedItems == 0 ? "Terminó sin cambios: no encontré elementos que procesar." : $"{execution.Message}. Se procesaron {execution.ProcessedItems} elementos con {execution.SuccessfulItems} exitosos.";
                    SpeakSafely(verb);

                    // Extra key/value results become one "- key: value" line each, posted as a
                    // system message apart from the bot reply.
                    if (execution.AdditionalData?.Any() == true)
                    {
                        var additionalInfo = string.Join("\n",
                            execution.AdditionalData.Select(kvp => $"- {kvp.Key}: {kvp.Value}"));
                        AddSystemMessage($"Informacion adicional:\n{additionalInfo}");
                    }
                }
                else
                {
                    var errorResponse = $"Error en ejecucion\n\n{execution.Message}";
                    AddBotResponse(errorResponse);
                    SpeakSafely($"Error en ejecución. {execution.Message}");
                }

                // Warnings are posted whether the run succeeded or failed, and always after the
                // result message.
                if (execution.Warnings?.Any() == true)
                {
                    var warnings = string.Join("\n-", execution.Warnings);
                    AddSystemMessage($"Advertencias:\n- {warnings}");
                }
            }
            catch (Exception ex)
            {
                // The indicator may still be showing if the failure happened during lookup,
                // validation or execution, so it is cleared here first.
                RemoveTypingIndicator();
                var errorResponse = $"Error ejecutando bundle: {ex.Message}";
                AddBotResponse(errorResponse);
                SpeakSafely("Ocurrio un error al ejecutar el comando.");
                LogError(ex, $"ExecuteBundleDirectly");
            }
        }

        /// <summary>
        /// ✅ Simula ejecución de bundle cuando no es posible ejecutar real
        /// </summary>
        private async Task ExecuteBundleSimulation(string bundleCode)
        {
            // Respuesta simulada temporal
            // Por ahora, dar una respuesta simple ya que no tenemos implementaciones completas
            AddBotResponse($"Este comando no esta disponible en esta version.");
            // Awaiting a completed task keeps the method asynchronous, so callers can await it
            // like the real execution path.
            await Task.CompletedTask;
        }

        /// <summary>
        /// ✅ Ejecuta cálculos específicos con resultados reales
        /// </summary>
        private async Task ExecuteCalculation(string calcType, string category)
        {
            try
            {
                // Every branch below reads model elements, so the calculation stops early when no
                // project is open.
                var doc = _uiApp.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    AddBotResponse("No hay documento activo.");
                    return;
                }

                // Ejecutar cálculo basado en la categoría
                double total = 0;
                // Any calcType other than "areas" is labelled as a volume in cubic metres.
                string unit = calcType == "areas" ? "m²" : "m³";
                string catDisplay = string.IsNullOrEmpty(category) ? "elementos" : category;

                // Spanish and English category names share a branch; any other value goes to the
                // default case.
                switch (category?.ToLowerInvariant())
                {
                    case "habitaciones":
                    case "rooms":
                        // Rooms sum ROOM_AREA for areas and ROOM_VOLUME otherwise.
                        var rooms = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Rooms)
                            .WhereElementIsNotElementType()
                            .ToElements();

                        foreach (var room in rooms)
                        {
                            var areaParam = room.get_Parameter(calcType == "areas" ? BuiltInParameter.ROOM_AREA : BuiltInParameter.ROOM_VOLUME);
                            // Revit returns areas in square feet and volumes in cubic feet; the
                            // factors give metric units, so 100 ft² adds 9.29 m².
                            if (areaParam != null) total += areaParam.AsDouble() * (calcType == "areas" ? 0.092903 : 0.0283168);
                        }
                        catDisplay = "habitaciones";
                        break;

                    case "muros":
                    case "walls":
                        // Filtering by the Wall class returns placed walls only, because wall
                        // types belong to a different class.
                        var walls = new FilteredElementCollector(doc)
                            .OfClass(typeof(Wall))
                            .ToElements();

                        foreach (var wall in walls)
                        {
                            var param = calcType == "areas"
                                ? wall.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)
                                : wall.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
                            // Volumes come in cubic feet and are multiplied by 0.0283168, so 10
                            // ft³ adds about 0.283 m³.
                            if (param != null) total += param.AsDouble() * (calcType == "areas" ? 0.092903 : 0.0283168);
                        }
                        catDisplay = "muros";
                        break;

                    case "pisos":
                    case "floors":
                        var floors = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Floors)
                            .WhereElementIsNotElementType()
                            .ToElements();

                        foreach (var floor in floors)
                        {
                            var param = calcType == "areas"
                                ? floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)
                                : floor.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
                            if (param != null) total += param.AsDouble() * (calcType == "areas" ? 0.092903 : 0.0283168);
                        }
                        catDisplay = "pisos";
                        break;

                    default:
                        // Other categories become a command code, for example "volumes" with
                        // "puertas" becomes CALC_VOLUMES_PUERTAS, and that command handles its own
                        // reply.
                        await ExecuteDirectCommand($"CALC_{calcType.ToUpperInvariant()}_{category?.ToUpperInvariant()}", $"Calcular {calcType} {category}");
                        return;
                }

                // The N2 format gives two decimals with group separators from the current culture,
                // so the output looks like "1,234.57 m²".
                string response = $"Total {calcType} de {catDisplay}: **{total:N2} {unit}**";
                AddBotResponse(response);
                // The total is spoken with priority interruption, so it can cut off speech that is
                // already playing.
                SpeakSafely($"Total {calcType} de {catDisplay}: {total:N2} {unit}");
            }
            catch (Exception ex)
            {
                // Calculation errors are only shown in the chat and are not passed to LogError.
                AddBotResponse($"Error calculando: {ex.Message}");
            }
            await Task.CompletedTask;
        }
    }
}
