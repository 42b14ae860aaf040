/*
 * Builds plain-text, fixed-width reports on the open Revit document for the chat window. The
 * reports are door and window tables by type and level, wall and floor quantities by type,
 * function and level, an element count, and a formwork area estimate. Each report method collects
 * instances of one or more categories with FilteredElementCollector, groups them with LINQ and
 * appends aligned rows to a StringBuilder. It returns a tuple whose Output carries the text. The
 * methods share no state, only read the model and can be called in any order, and any exception
 * inside one is returned as a failed tuple carrying the message and zero counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using OxyPlot;
using OxyPlot.Series;
using Evvilin.Core.Services;
using ClosedXML.Excel;
using Autodesk.Revit.UI;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using System.Speech.Synthesis;

using Vosk;
using NAudio.Wave;
using System.Net.Http;
using Evvilin.Structural;

namespace MelmeBex.UI.Views
{
    public partial class ChatWindow : Window
    {
        #region Callables Arquitectura — Tabla de Puertas y Ventanas

        /// <summary>
        /// Returns Success, the report text, zero for VarsChanged and UpdatesSent, and the combined
        /// door and window count in the last slot. On an exception it returns false, "Error: " plus
        /// the message, and zeros. With no doors or windows it still succeeds, printing empty
        /// tables and a total of 0.
        /// </summary>
        private (bool Success, string Output, int VarsChanged, int UpdatesSent, int ErrorsCount)
            DoorWindowScheduleInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                // Takes instances only, not types; the cast to FamilyInstance means any element in
                // the category that is not a family instance throws and ends in the catch.
                var puertas = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Doors)
                    .WhereElementIsNotElementType()
                    .Cast<Autodesk.Revit.DB.FamilyInstance>()
                    .ToList();

                var ventanas = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Windows)
                    .WhereElementIsNotElementType()
                    .Cast<Autodesk.Revit.DB.FamilyInstance>()
                    .ToList();

                var text = new System.Text.StringBuilder();
                text.AppendLine("TABLA DE PUERTAS Y VENTANAS");
                text.AppendLine();

                // Puertas
                text.AppendLine($"PUERTAS ({puertas.Count} unidades)");
                // Column layout: type name left-aligned in 35 characters, width and height in 10
                // each, then the count unpadded.
                text.AppendLine($"{"Tipo",-35} {"Ancho",-10} {"Alto",-10} {"Cant."}");

                // Grouping is by the type's ElementId, so two types sharing a name stay as
                // separate rows; the group with the most instances comes first.
                var puertasByType = puertas
                    .GroupBy(d => d.Symbol.Id)
                    .OrderByDescending(g => g.Count());

                foreach (var g in puertasByType)
                {
                    var tipo = g.First().Symbol;
                    // Names over 34 characters become the first 31 plus "...", exactly 34, which
                    // leaves one space before the next column in the 35-wide field.
                    var tipoName = tipo.Name.Length > 34 ? tipo.Name.Substring(0, 31) + "..." : tipo.Name;

                    // Sizes are read from the type, not the instance, and multiplied by 0.3048 to
                    // turn feet into meters; a missing parameter becomes 0. Example: a width of 3
                    // ft gives 0.9144 m, printed "0.91m".
                    double anchoM = (tipo.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.DOOR_WIDTH)?.AsDouble() ?? 0) * 0.3048;
                    double altoM = (tipo.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.DOOR_HEIGHT)?.AsDouble() ?? 0) * 0.3048;

                    // A zero or negative size prints "N/A" instead of "0.00m", so a type lacking
                    // the parameter reads as unknown.
                    string anchoStr = anchoM > 0 ? $"{anchoM:F2}m" : "N/A";
                    string altoStr = altoM > 0 ? $"{altoM:F2}m" : "N/A";

                    text.AppendLine($"{tipoName,-35} {anchoStr,-10} {altoStr,-10} {g.Count()}");
                }

                text.AppendLine();

                // Ventanas
                text.AppendLine($"VENTANAS ({ventanas.Count} unidades)");
                text.AppendLine($"{"Tipo",-35} {"Ancho",-10} {"Alto",-10} {"Cant."}");

                var ventTypes = ventanas
                    .GroupBy(w => w.Symbol.Id)
                    .OrderByDescending(g => g.Count());

                foreach (var g in ventTypes)
                {
                    var tipo = g.First().Symbol;
                    var tipoName = tipo.Name.Length > 34 ? tipo.Name.Substring(0, 31) + "..." : tipo.Name;

                    // Windows read WINDOW_WIDTH and WINDOW_HEIGHT instead of the door parameters;
                    // truncation, conversion and the N/A rule are the same as for doors.
                    double anchoM = (tipo.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.WINDOW_WIDTH)?.AsDouble() ?? 0) * 0.3048;
                    double altoM = (tipo.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.WINDOW_HEIGHT)?.AsDouble() ?? 0) * 0.3048;

                    string anchoStr = anchoM > 0 ? $"{anchoM:F2}m" : "N/A";
                    string altoStr = altoM > 0 ? $"{altoM:F2}m" : "N/A";

                    text.AppendLine($"{tipoName,-35} {anchoStr,-10} {altoStr,-10} {g.Count()}");
                }

                text.AppendLine();

                // Resumen por nivel
                text.AppendLine("DISTRIBUCIÓN POR NIVEL");

                // Doors and windows are merged and grouped by the string form of LevelId, so that
                // string is the row label and rows sort alphabetically by it.
                var porNivel = puertas.Concat(ventanas.Cast<Autodesk.Revit.DB.FamilyInstance>())
                    .GroupBy(e => e.LevelId.ToString());

                foreach (var g in porNivel.OrderBy(l => l.Key))
                {
                    // Each level group is split back into doors and windows by comparing the
                    // category id value with the built-in category number.
                    int puertasEnNivel = g.Count(e => e.Category.Id.Value == (long)Autodesk.Revit.DB.BuiltInCategory.OST_Doors);
                    int ventanasEnNivel = g.Count(e => e.Category.Id.Value == (long)Autodesk.Revit.DB.BuiltInCategory.OST_Windows);
                    text.AppendLine($"{g.Key}: {puertasEnNivel} puertas, {ventanasEnNivel} ventanas");
                }

                text.AppendLine();
                text.AppendLine($"TOTAL: {puertas.Count} puertas + {ventanas.Count} ventanas = {puertas.Count + ventanas.Count}");

                return (true, text.ToString(), 0, 0, puertas.Count + ventanas.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        #endregion

        #region Callables Arquitectura — Cálculo de Muros

        /// <summary>
        /// Returns false with a message when the model has no walls; otherwise it returns the
        /// report text with the wall count in the last slot.
        /// </summary>
        private (bool Success, string Output, int VarsChanged, int UpdatesSent, int ErrorsCount)
            WallAreaCalculateInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var muros = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Walls)
                    .WhereElementIsNotElementType()
                    .OfType<Autodesk.Revit.DB.Wall>()
                    .ToList();

                if (!muros.Any())
                    return (false, "No hay muros en el proyecto", 0, 0, 0);

                var text = new System.Text.StringBuilder();
                text.AppendLine("CÁLCULO PROFESIONAL DE MUROS");
                text.AppendLine();

                // Groups walls by type name and orders them by summed Area, largest first. Area,
                // Length and Volume come from LookupParameter and count as 0 when the parameter is
                // absent.
                var muroStats = muros
                    .GroupBy(w => w.WallType.Name)
                    .OrderByDescending(g => g.Sum(w => w.LookupParameter("Area")?.AsDouble() ?? 0));

                // Running totals filled inside the type loop, so the TOTALES block always equals
                // the sum of the type rows.
                double totalArea = 0;
                double totalLength = 0;
                double totalVolume = 0;

                text.AppendLine($"{"Tipo de Muro",-40} {"Cant.",-6} {"Long.(m)",-10} {"área(m²)",-12} {"Vol.(m³)"}");

                foreach (var g in muroStats)
                {
                    double totalK = UnitUtils.ConvertFromInternalUnits(g.Sum(w => w.LookupParameter("Area")?.AsDouble() ?? 0), UnitTypeId.SquareMeters);
                    double lenK = UnitUtils.ConvertFromInternalUnits(g.Sum(w => w.LookupParameter("Length")?.AsDouble() ?? 0), UnitTypeId.Meters);
                    double volK = UnitUtils.ConvertFromInternalUnits(g.Sum(w => w.LookupParameter("Volume")?.AsDouble() ?? 0), UnitTypeId.CubicMeters);

                    totalArea += totalK;
                    totalLength += lenK;
                    totalVolume += volK;

                    // Names over 39 characters become the first 36 plus "...", 39 in total,
                    // fitting the 40-wide column.
                    string key = g.Key.Length > 39 ? g.Key.Substring(0, 36) + "..." : g.Key;

                    text.AppendLine($"{key,-40} {g.Count(),-6} {lenK,-10:F2} {totalK,-12:F2} {volK:F2}");
                }

                text.AppendLine();
                text.AppendLine("POR FUNCIÓN ESTRUCTURAL");
                // Second breakdown by the wall type's Function value, printed through its default
                // string form.
                var porTipo = muros.GroupBy(w => w.WallType.Function);

                foreach (var g in porTipo)
                {
                    double areaTipo = UnitUtils.ConvertFromInternalUnits(g.Sum(w => w.LookupParameter("Area")?.AsDouble() ?? 0), UnitTypeId.SquareMeters);
                    text.AppendLine($"{g.Key}: {g.Count()} muros, {areaTipo:F2} m²");
                }

                text.AppendLine();
                text.AppendLine("POR NIVEL");
                // Level is taken from the wall's LevelId; when no level element is found, the wall
                // is listed under "Sin Nivel".
                var porNivel = muros.GroupBy(w => doc.GetElement(w.LevelId)?.Name ?? "Sin Nivel");

                foreach (var g in porNivel.OrderBy(l => l.Key))
                {
                    double nivelTotal = UnitUtils.ConvertFromInternalUnits(g.Sum(w => w.LookupParameter("Area")?.AsDouble() ?? 0), UnitTypeId.SquareMeters);
                    text.AppendLine($"{g.Key}: {g.Count()} muros, {nivelTotal:F2} m²");
                }

                text.AppendLine();
                text.AppendLine("TOTALES:");
                text.AppendLine($"Cantidad: {muros.Count} muros");
                text.AppendLine($"Longitud: {totalLength:F2} m");
                text.AppendLine($"área: {totalArea:F2} m²");
                text.AppendLine($"Volumen: {totalVolume:F2} m³");

                return (true, text.ToString(), 0, 0, muros.Count);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        #endregion

        #region Callables Arquitectura — Acabados de Piso

        /// <summary>
        /// Mirrors the wall report without length. It returns false when there are no floors, else
        /// the text and the floor count.
        /// </summary>
        private (bool Success, string Output, int VarsChanged, int UpdatesSent, int ErrorsCount)
            FloorFinishScheduleInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var pisos = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Floors)
                    .WhereElementIsNotElementType()
                    .OfType<Autodesk.Revit.DB.Floor>()
                    .ToList();

                if (!pisos.Any())
                    return (false, "No hay pisos en el proyecto", 0, 0, 0);

                var text = new System.Text.StringBuilder();
                text.AppendLine("TABLA DE ACABADOS DE PISO");
                text.AppendLine();
                text.AppendLine($"{"Tipo de Piso",-40} {"Cant.",-6} {"área (m²)",-12} {"Vol. (m³)"}");

                // Types are grouped by name and ordered by summed Area, largest first; a missing
                // Area or Volume counts as 0.
                var floorTypes = pisos
                    .GroupBy(f => f.FloorType.Name)
                    .OrderByDescending(g => g.Sum(f => f.LookupParameter("Area")?.AsDouble() ?? 0));

                double totalArea = 0, totalVolume = 0;

                foreach (var g in floorTypes)
                {
                    double areaK = UnitUtils.ConvertFromInternalUnits(g.Sum(f => f.LookupParameter("Area")?.AsDouble() ?? 0), UnitTypeId.SquareMeters);
                    double volK = UnitUtils.ConvertFromInternalUnits(g.Sum(f => f.LookupParameter("Volume")?.AsDouble() ?? 0), UnitTypeId.CubicMeters);

                    totalArea += areaK;
                    totalVolume += volK;

                    string key = g.Key.Length > 39 ? g.Key.Substring(0, 36) + "..." : g.Key;

                    text.AppendLine($"{key,-40} {g.Count(),-6} {areaK,-12:F2} {volK:F2}");
                }

                text.AppendLine();
                text.AppendLine("POR NIVEL");
                // Same level rule as for walls: a floor with no level element groups under "Sin
                // Nivel".
                var porNivel = pisos.GroupBy(f => doc.GetElement(f.LevelId)?.Name ?? "Sin Nivel");

                foreach (var g in porNivel.OrderBy(l => l.Key))
                {
                    double nivelTotal = UnitUtils.ConvertFromInternalUnits(g.Sum(f => f.LookupParameter("Area")?.AsDouble() ?? 0), UnitTypeId.SquareMeters);
                    text.AppendLine($"{g.Key}: {g.Count()} pisos, {nivelTotal:F2} m²");
                }

                text.AppendLine();
                text.AppendLine("TOTALES:");
                text.AppendLine($"Cantidad: {pisos.Count} pisos");
                text.AppendLine($"área: {totalArea:F2} m²");
                text.AppendLine($"Volumen: {totalVolume:F2} m³");

                return (true, text.ToString(), 0, 0, pisos.Count);
            }
            catch (Exception ex)
            {
                return (false, "Error: " + ex.Message, 0, 0, 0);
            }
        }

        #endregion

        #region Callables Estructurales — Programa de Elementos

        /// <summary>
        /// Delegates to CountElementsByCategoryInternal with an empty Dictionary&lt;string,
        /// object&gt; and returns its tuple unchanged.
        /// </summary>
        private (bool Success, string Output, int VarsChanged, int UpdatesSent, int ErrorsCount)
            ElementCountReportInternal(Autodesk.Revit.DB.Document doc)
        {
            return CountElementsByCategoryInternal(doc, new Dictionary<string, object>());
        }

        #endregion

        #region Callables Estructurales — Formaleteo

        /// <summary>
        /// Estimates formwork area in square meters for structural columns, structural framing and
        /// floors. The last slot holds the number of elements across the three groups.
        /// </summary>
        private (bool Success, string Output, int VarsChanged, int UpdatesSent, int ErrorsCount)
            CalculateFormworkInternal(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var columnas = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns)
                    .WhereElementIsNotElementType()
                    .Cast<Autodesk.Revit.DB.FamilyInstance>()
                    .ToList();

                var vigas = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming)
                    .WhereElementIsNotElementType()
                    .Cast<Autodesk.Revit.DB.FamilyInstance>()
                    .ToList();

                // Floors whose type is a foundation slab are left out of the slab total.
                var losas = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Floors)
                    .WhereElementIsNotElementType()
                    .OfType<Autodesk.Revit.DB.Floor>()
                    .Where(f => !f.FloorType.IsFoundationSlab)
                    .ToList();

                var text = new System.Text.StringBuilder();
                text.AppendLine("CÁLCULO PROFESIONAL DE ENCOFRADO");
                text.AppendLine();

                var totalm2 = 0.0;

                text.AppendLine($"COLUMNAS ({columnas.Count})");

                var columnasm2 = 0.0;
                foreach (var col in columnas)
                {
                    // Uses the model-space bounding box (null view). An element with no box adds
                    // no area but is still counted in the header and the returned total.
                    var bbox = col.get_BoundingBox(null);
                    if (bbox != null)
                    {
                        // Column area is the box perimeter times its height, all four sides.
                        // Example: a 1.5 × 1.5 × 10 ft box gives 0.4572 m sides and 3.048 m
                        // height, perimeter 1.8288 m, area about 5.57 m².
                        double anchoMtr = (bbox.Max.X - bbox.Min.X) * 0.3048;
                        double profMtr = (bbox.Max.Y - bbox.Min.Y) * 0.3048;
                        double alturaMtr = (bbox.Max.Z - bbox.Min.Z) * 0.3048;

                        // área del encofrado = perímetro * altura
                        var perimetro = 2 * (anchoMtr + profMtr);
                        columnasm2 += perimetro * alturaMtr;
                    }
                }
                totalm2 += columnasm2;

                text.AppendLine($"área de encofrado: {columnasm2:F2} m²");
                text.AppendLine();

                text.AppendLine($"VIGAS ({vigas.Count})");

                var vigasm2 = 0.0;
                foreach (var viga in vigas)
                {
                    var bbox = viga.get_BoundingBox(null);
                    if (bbox != null)
                    {
                        // asumir rectangular: ancho pequeño = gross, largo = length
                        var widthGrossUnits = Math.Min(bbox.Max.X - bbox.Min.X, bbox.Max.Y - bbox.Min.Y);
                        var heightUnits = (bbox.Max.Z - bbox.Min.Z);
                        var lengthUnits = Math.Max(bbox.Max.X - bbox.Min.X, bbox.Max.Y - bbox.Min.Y);

                        double width = widthGrossUnits * 0.3048; // convertir a metros
                        double height = heightUnits * 0.3048; // convertir a metros
                        double length = lengthUnits * 0.3048; // convertir a metros

                        // Bottom plus two sides, with the top left open. Example: a 1 × 20 × 2 ft
                        // box gives width 0.3048, length 6.096 and height 0.6096 m. That makes a
                        // perimeter of 1.524 m and an area of about 9.29 m².
                        var perimetro = (width + 2 * height);
                        vigasm2 += perimetro * length;
                    }
                }
                totalm2 += vigasm2;

                text.AppendLine($"área de encofrado: {vigasm2:F2} m²");
                text.AppendLine();

                text.AppendLine($"LOSAS ({losas.Count})");

                // Slab formwork is the summed Area parameter, counted once as the underside only;
                // edges are not added.
                var losasm2 = UnitUtils.ConvertFromInternalUnits(losas.Sum(l => l.LookupParameter("Area")?.AsDouble() ?? 0.0), UnitTypeId.SquareMeters);
                totalm2 += losasm2;

                text.AppendLine($"área de encofrado (fondo): {losasm2:F2} m²");
                text.AppendLine();

                text.AppendLine("RESUMEN");
                text.AppendLine($"Columnas: {columnasm2:F2} m²");
                text.AppendLine($"Vigas: {vigasm2:F2} m²");
                text.AppendLine($"Losas: {losasm2:F2} m²");
                text.AppendLine($"TOTAL ENCOFRADO: {totalm2:F2} m²");
                text.AppendLine();
                // The waste note is fixed text; no factor is applied to any of the totals above.
                text.AppendLine("Nota: Considere factor de desperdicio del 5-10%");

                return (true, text.ToString(), 0, 0, columnas.Count + vigas.Count + losas.Count);
            }
            catch (Exception ex)
            {
                return (false, $"Error: {ex.Message}", 0, 0, 0);
            }
        }

        #endregion
    }
}
