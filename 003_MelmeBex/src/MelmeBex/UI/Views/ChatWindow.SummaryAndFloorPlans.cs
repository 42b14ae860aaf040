/*
 * Produces chat replies about the active Revit document for the partial ChatWindow. The summary
 * path counts elements with one filtered collector per kind. It formats the counts into a
 * sectioned written reply and a shorter spoken sentence, and turns any exception into an error
 * reply. The floor-plan path normalizes level codes and creates one plan per level in sequence. It
 * tallies successes and failures and passes both totals to a result display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using MelmeBex.UI.Controls;
using Forms = System.Windows.Forms;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;
using Vosk;
using MessageBox = System.Windows.MessageBox;
using OpenXml = DocumentFormat.OpenXml.Spreadsheet;

namespace MelmeBex.UI.Views;

public partial class ChatWindow
{
    #region Resumen del Modelo (NUEVO)

    /// <summary>
    /// All work runs synchronously, and a completed task is awaited at the end only so the method
    /// matches an async signature. Any exception from the Revit calls becomes a chat error message
    /// instead of propagating to the caller.
    /// </summary>
    private async Task ExecuteModelSummary()
    {
        try
        {
            var doc = _uiApp.ActiveUIDocument?.Document;
            // Null when no project is open, so the method stops before any collector is built.
            if (doc == null)
            {
                AddBotResponse("No hay documento activo.");
                return;
            }

            // Recopilar información del modelo
            var wallCount = new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .GetElementCount();

            // A new collector is built for every count because a collector keeps the filters
            // applied to it. A category filter matches both placed elements and their types, so
            // category counts drop element types. Walls, levels, sheets and families are filtered
            // by class instead.
            var doorCount = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Doors)
                .WhereElementIsNotElementType()
                .GetElementCount();

            var windowCount = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Windows)
                .WhereElementIsNotElementType()
                .GetElementCount();

            var columnCount = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .GetElementCount();

            var beamCount = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType()
                .GetElementCount();

            var roomCount = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .GetElementCount();

            var levelCount = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .GetElementCount();

            var floorCount = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Floors)
                .WhereElementIsNotElementType()
                .GetElementCount();

            var sheetCount = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .GetElementCount();

            var familyCount = new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .GetElementCount();

            // Counts every failure message the document currently reports, so one element with
            // several problems adds more than one.
            var warnings = doc.GetWarnings().Count;

            // Luminarias y sanitarios
            var lightingCount = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_LightingFixtures)
                .WhereElementIsNotElementType()
                .GetElementCount();

            var plumbingCount = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                .WhereElementIsNotElementType()
                .GetElementCount();

            var projectInfo = doc.ProjectInformation;

            // Bold markers and emoji split the written reply into architecture, structure,
            // services, documentation and warning sections.
            var systemMessage = new StringBuilder();
            systemMessage.AppendLine($"**📊 Resumen del Modelo: {projectInfo?.Name ?? doc.Title}**");
            systemMessage.AppendLine();
            systemMessage.AppendLine("**🏗️ Arquitectura:**");
            systemMessage.AppendLine($"  • {wallCount} muros | {doorCount} puertas | {windowCount} ventanas");
            systemMessage.AppendLine($"  • {floorCount} pisos | {roomCount} habitaciones | {levelCount} niveles");
            systemMessage.AppendLine();
            systemMessage.AppendLine("**🔧 Estructura:**");
            systemMessage.AppendLine($"  • {columnCount} columnas | {beamCount} vigas");
            systemMessage.AppendLine();
            systemMessage.AppendLine("**⚡ Instalaciones:**");
            systemMessage.AppendLine($"  • {lightingCount} luminarias | {plumbingCount} sanitarios");
            systemMessage.AppendLine();
            systemMessage.AppendLine("**📄 Documentación:**");
            systemMessage.AppendLine($"  • {sheetCount} hojas | {familyCount} familias");
            systemMessage.AppendLine();
            systemMessage.AppendLine($"**⚠️ Warnings: {warnings}**");

            AddBotResponse(systemMessage.ToString());

            // The spoken sentence leaves out the floors, beams, fixtures and families that the
            // written reply shows.
            SpeakSafely($"El modelo tiene {wallCount} muros, {doorCount} puertas, {windowCount} ventanas, {columnCount} columnas, {roomCount} habitaciones, {levelCount} niveles, {sheetCount} hojas y {warnings} warnings.", true, null);
        }
        catch (Exception ex)
        {
            AddBotResponse($"Error generando resumen: {ex.Message}");
        }

        await Task.CompletedTask;
    }

    #endregion

    #region Plantas por Nivel (NUEVO)

    /// <summary>
    /// Levels are handled in list order, one at a time. A failure for one level is logged and
    /// counted, and the loop goes on with the next level.
    /// </summary>
    private async Task ExecuteMultipleFloorPlans(List<string> levelCodes)
    {
        // Replace removes every occurrence of the marker, so "LEVEL_2" becomes "2", and codes
        // without the marker pass through unchanged. A null list throws here before any message is
        // shown.
        var levels = levelCodes.Select(code => code.Replace("LEVEL_", "")).ToList();

        AddBotResponse($"Creando planos de planta para {levels.Count} niveles...");

        int exitosos = 0;
        int fallidos = 0;

        foreach (var level in levels)
        {
            try
            {
                // Awaiting each plan before starting the next keeps the creations strictly
                // sequential.
                await CreateFloorPlanForLevel(level);
                exitosos++;
                // The pause runs only after a success, because a throw skips straight to the
                // catch.
                await Task.Delay(300);
            }
            catch (Exception ex)
            {
                LogError(ex, $"ExecuteMultipleFloorPlans - {level}");
                fallidos++;
            }
        }

        // Example: with three codes where only the second throws, the totals are 2 successes and 1
        // failure. The two totals always add up to the number of codes.
        DisplayMultipleFloorPlansResult(exitosos, fallidos);
    }

    #endregion
}
