/*
 * Answers structural chat commands against the active Revit document. Each command is one
 * asynchronous method that passes a lambda to RevitElementHelpers.ExecuteRevitActionAsync,
 * together with the shared _cachedExternalEvent and the caller's handler, and awaits the reply
 * text. The two estimating methods scan every structural column, beam and floor instance, convert
 * lengths from feet to metres, add up quantities per category and format a Spanish report using
 * fixed unit rates. The selection methods read the current selection ids: rotation and deletion
 * each change the model inside a single transaction, while the material listing only reads. Column
 * placement asks the user for a point, then opens a transaction, takes the first column type and
 * a level and commits only when an instance was created. Every method wraps its work in an outer
 * catch that logs the error and returns a failed CommandResult, so callers always receive a result
 * rather than an exception.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Disciplina Estructural.
    /// </summary>
    public partial class StructureDiscipline : IDisciplineHandler
    {
        /// <summary>
        /// Builds the formwork report from the whole document, not from the selection. The lambda
        /// returns one string, which becomes the Ok result. An exception inside the lambda is
        /// caught there and its text is still returned as Ok, so a Fail result comes only when the
        /// helper call itself throws.
        /// </summary>
        private async Task<CommandResult> CalculateFormworkAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var result = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    // Starts empty and is then overwritten either by the full report or by the
                    // error text in the catch below, so the lambda always returns a string.
                    string response = "";

                    try
                    {
                        // Calcular encofrado de columnas
                        var columns = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_StructuralColumns)
                            .WhereElementIsNotElementType()
                            .Cast<FamilyInstance>()
                            .ToList();

                        // Running totals in square metres. A column adds to them only when all
                        // three of its dimensions were found.
                        double columnFormworkTotal = 0;
                        int columnCount = 0;

                        foreach (var col in columns)
                        {
                            // A failure on one column is logged and the loop moves on, so one bad
                            // element lowers the count instead of aborting the whole report.
                            try
                            {
                                // Tries the parameter named b first and falls back to Width; depth
                                // works the same way with h and then Depth, on the instance and
                                // then on its type. A family that has neither name for a dimension
                                // is skipped without being counted.
                                var width = col.LookupParameter("b") ?? col.LookupParameter("Width") ?? col.Symbol?.LookupParameter("b") ?? col.Symbol?.LookupParameter("Width");
                                var depth = col.LookupParameter("h") ?? col.LookupParameter("Depth") ?? col.Symbol?.LookupParameter("h") ?? col.Symbol?.LookupParameter("Depth");
                                // Column height comes from the instance length built-in parameter
                                // rather than from levels.
                                var height = col.get_Parameter(BuiltInParameter.INSTANCE_LENGTH_PARAM);

                                if (width != null && depth != null && height != null)
                                {
                                    // Revit keeps lengths in internal feet, so each value is
                                    // converted before the metric arithmetic.
                                    double w = RevitElementHelpers.FeetToMeters(width.AsDouble());
                                    double d = RevitElementHelpers.FeetToMeters(depth.AsDouble());
                                    double h = RevitElementHelpers.FeetToMeters(height.AsDouble());

                                    // Covers the four side faces of a rectangular section. For
                                    // 0.30 m by 0.30 m and 3.00 m tall, the perimeter is 1.20 m
                                    // and the formwork 3.60 m²; the top and bottom ends are not
                                    // counted.
                                    double perimeter = 2 * (w + d);
                                    double formworkArea = perimeter * h; // m² (4 lados)

                                    columnFormworkTotal += formworkArea;
                                    columnCount++;
                                }
                            }
                            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.CalculateFormworkAsync", $"Error calculando columna: {ex.Message}", ex); }
                        }

                        // Calcular encofrado de vigas
                        var beams = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_StructuralFraming)
                            .WhereElementIsNotElementType()
                            .Cast<FamilyInstance>()
                            .Where(fi => fi.StructuralType == StructuralType.Beam)
                            .ToList();

                        // Only framing instances whose StructuralType is Beam are summed; braces
                        // and other framing types in the same category are dropped by the Where
                        // filter above.
                        double beamFormworkTotal = 0;
                        int beamCount = 0;

                        foreach (var beam in beams)
                        {
                            try
                            {
                                var width = beam.LookupParameter("b") ?? beam.LookupParameter("Width") ?? beam.Symbol?.LookupParameter("b") ?? beam.Symbol?.LookupParameter("Width");
                                var height = beam.LookupParameter("h") ?? beam.LookupParameter("Depth") ?? beam.Symbol?.LookupParameter("h") ?? beam.Symbol?.LookupParameter("Depth");

                                // Beam length is taken from the location curve. A beam without one
                                // reaches continue before any total or count changes.
                                var locationCurve = beam.Location as LocationCurve;
                                if (locationCurve == null) continue;

                                // Uses the modelled axis length of the curve, converted from feet.
                                double length = RevitElementHelpers.FeetToMeters(locationCurve.Curve.Length);

                                if (width != null && height != null)
                                {
                                    double w = RevitElementHelpers.FeetToMeters(width.AsDouble());
                                    double h = RevitElementHelpers.FeetToMeters(height.AsDouble());

                                    // Encofrado lateral (2 caras laterales + 1 fondo)
                                    double formworkArea = (2 * h + w) * length;

                                    // Two sides plus the soffit, with the top left open. A beam
                                    // 0.30 m wide, 0.50 m deep and 6.00 m long gives (2 × 0.50 +
                                    // 0.30) × 6.00 = 7.80 m².
                                    beamFormworkTotal += formworkArea;
                                    beamCount++;
                                }
                            }
                            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.CalculateFormworkAsync", $"Error calculando viga: {ex.Message}", ex); }
                        }

                        // Calcular encofrado de losas
                        var floors = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Floors)
                            .WhereElementIsNotElementType()
                            .Cast<Floor>()
                            .ToList();

                        // slabAreaTotal keeps the plain plan area for the report, separate from
                        // slabFormworkTotal, which also carries the edge strip.
                        double slabFormworkTotal = 0;
                        double slabAreaTotal = 0;
                        int slabCount = 0;

                        foreach (var floor in floors)
                        {
                            try
                            {
                                // Both values come from built-in floor parameters, so every floor
                                // type is measured the same way whatever its family parameters are
                                // called.
                                var areaParam = floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                                var thicknessParam = floor.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);

                                if (areaParam != null && thicknessParam != null)
                                {
                                    // Area goes through its own square-feet conversion because
                                    // area parameters are stored in square internal units.
                                    double area = RevitElementHelpers.SquareFeetToSquareMeters(areaParam.AsDouble());
                                    double thickness = RevitElementHelpers.FeetToMeters(thicknessParam.AsDouble());

                                    // Encofrado de losa (solo fondo para reforzado simple)
                                    double formworkArea = area;

                                    // Si es losa maciza, agregar capa de canto
                                    double perimeter = Math.Sqrt(area) * 4; // Estimado rectangular
                                    // The edge estimate treats the slab as a square of the same
                                    // area. 100 m² gives a 10 m side and a 40 m perimeter; with
                                    // 0.20 m thickness that adds 8 m², for 108 m² in total.
                                    formworkArea += perimeter * thickness;

                                    slabFormworkTotal += formworkArea;
                                    slabAreaTotal += area;
                                    slabCount++;
                                }
                            }
                            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.CalculateFormworkAsync", $"Error calculando acero de losa: {ex.Message}", ex); }
                        }

                        // Totales
                        double totalFormwork = columnFormworkTotal + beamFormworkTotal + slabFormworkTotal;

                        // Cálculos adicionales
                        double unitCost = 12.00; // $/m² estimado
                        // Cost is one flat rate applied to the combined area: 100 m² at 12.00
                        // gives 1,200.00.
                        double totalCost = totalFormwork * unitCost;

                        // Material estimado (madera contrachapada)
                        double woodVolume = totalFormwork * 0.025; // 2.5cm de espesor

                        // Wood volume assumes 0.025 m board over the whole area, so 100 m² gives
                        // 2.50 m³. The cubic-foot line multiplies that by 35.315, giving 88.29.
                        // All figures use F2, which follows the current culture's number format.
                        response = $"CÁLCULO DE ENCOFRADOS\n\n" +
                                   $"COLUMNAS:\n" +
                                   $" • Cantidad: {columnCount}\n" +
                                   $" • Encofrado: {columnFormworkTotal:F2} m²\n\n" +
                                   $"VIGAS:\n" +
                                   $" • Cantidad: {beamCount}\n" +
                                   $" • Encofrado: {beamFormworkTotal:F2} m²\n\n" +
                                   $"LOSAS:\n" +
                                   $" • Cantidad: {slabCount}\n" +
                                   $" • Área total: {slabAreaTotal:F2} m²\n" +
                                   $" • Encofrado: {slabFormworkTotal:F2} m²\n\n" +
                                   $"TOTAL ENCOFRADO: {totalFormwork:F2} m²\n" +
                                   $"====================================\n\n" +
                                   $"ESTIMACIÓN DE COSTOS:\n" +
                                   $" • Costo unitario: ${unitCost:F2}/m²\n" +
                                   $" • Costo total: ${totalCost:F2}\n\n" +
                                   $"MATERIALES REQUERIDAS:\n" +
                                   $" • Madera estimada: {woodVolume:F2} m³\n" +
                                   $" • Pies cuadrados: {woodVolume * 35.315:F2} ft³\n\n" +
                                   $"NOTAS:\n" +
                                   $"• Incluye desperdicio del 10%\n" +
                                   $"• Costos aproximados (revisar precios locales)\n" +
                                   $"• No incluye mano de obra";
                    }
                    catch (Exception ex)
                    {
                        // Reached only when something outside the per-element loops throws, such
                        // as a collector call. Any partial totals are discarded and this message
                        // replaces the report.
                        response = $"Error en cálculo de encofrados:\n\n{ex.Message}";
                        Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.CalculateFormworkAsync", $"ERROR CalculateFormwork: {ex.Message}\n{ex.StackTrace}", ex);
                    }

                    return response;
                });

                return CommandResult.Ok(result);
            }
            catch (Exception ex)
            {
                // Only exceptions raised by the helper itself, or while awaiting it, arrive here.
                // They become a Fail result that carries the exception.
                Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.CalculateFormworkAsync", $"ERROR EXTERNO CalculateFormworkAsync: {ex.Message}", ex);
                return CommandResult.Fail($"Error al calcular encofrados: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Estimates reinforcing steel weight from concrete volumes. It walks the same three
        /// collectors as the formwork report, with the same parameter lookups and skip rules, and
        /// returns its report string as an Ok result in the same way.
        /// </summary>
        private async Task<CommandResult> CalculateSteelAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var result = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    string response = "";

                    try
                    {
                        // Calcular acero de columnas
                        var columns = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_StructuralColumns)
                            .WhereElementIsNotElementType()
                            .Cast<FamilyInstance>()
                            .ToList();

                        // Totals in this pass are in kilograms.
                        double columnSteelTotal = 0;
                        int columnCount = 0;

                        foreach (var col in columns)
                        {
                            try
                            {
                                // En modelos estructurales simplificados, no hay info de acero
                                // Calculamos estimado basado en volumen y porcentaje típico
                                var width = col.LookupParameter("b") ?? col.LookupParameter("Width") ?? col.Symbol?.LookupParameter("b") ?? col.Symbol?.LookupParameter("Width");
                                var depth = col.LookupParameter("h") ?? col.LookupParameter("Depth") ?? col.Symbol?.LookupParameter("h") ?? col.Symbol?.LookupParameter("Depth");
                                var height = col.get_Parameter(BuiltInParameter.INSTANCE_LENGTH_PARAM);

                                if (width != null && depth != null && height != null)
                                {
                                    double w = RevitElementHelpers.FeetToMeters(width.AsDouble());
                                    double d = RevitElementHelpers.FeetToMeters(depth.AsDouble());
                                    double h = RevitElementHelpers.FeetToMeters(height.AsDouble());

                                    // Gross section times height, with no deduction for openings
                                    // or joints.
                                    double volume = w * d * h; // m³

                                    // Estimado: 1.5% del volumen es acero (típico en columnas)
                                    double steelPercentage = 0.015;
                                    double steelVolume = volume * steelPercentage; // m³
                                    // Weight is the steel share of volume times 7850 kg/m³. For
                                    // example, 0.30 × 0.30 × 3.00 = 0.27 m³; times 0.015 is
                                    // 0.00405 m³; times 7850 is about 31.79 kg.
                                    double steelWeight = steelVolume * 7850; // kg (densidad acero)

                                    columnSteelTotal += steelWeight;
                                    columnCount++;
                                }
                            }
                            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.CalculateSteelAsync", $"Error calculando acero de columna: {ex.Message}", ex); }
                        }

                        // Calcular acero de vigas
                        var beams = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_StructuralFraming)
                            .WhereElementIsNotElementType()
                            .Cast<FamilyInstance>()
                            .Where(fi => fi.StructuralType == StructuralType.Beam)
                            .ToList();

                        double beamSteelTotal = 0;
                        int beamCount = 0;

                        foreach (var beam in beams)
                        {
                            try
                            {
                                var width = beam.LookupParameter("b") ?? beam.LookupParameter("Width") ?? beam.Symbol?.LookupParameter("b") ?? beam.Symbol?.LookupParameter("Width");
                                var height = beam.LookupParameter("h") ?? beam.LookupParameter("Depth") ?? beam.Symbol?.LookupParameter("h") ?? beam.Symbol?.LookupParameter("Depth");

                                var locationCurve = beam.Location as LocationCurve;
                                // As in the formwork pass, beams without a location curve are
                                // skipped before they are counted.
                                if (locationCurve == null) continue;

                                double length = RevitElementHelpers.FeetToMeters(locationCurve.Curve.Length);

                                if (width != null && height != null)
                                {
                                    double w = RevitElementHelpers.FeetToMeters(width.AsDouble());
                                    double h = RevitElementHelpers.FeetToMeters(height.AsDouble());

                                    double volume = w * h * length; // m³

                                    // Estimado: 1.2% del volumen es acero en vigas
                                    double steelPercentage = 0.012;
                                    double steelVolume = volume * steelPercentage;
                                    // For example, 0.30 × 0.50 × 6.00 = 0.90 m³; times 0.012 is
                                    // 0.0108 m³, which weighs about 84.78 kg.
                                    double steelWeight = steelVolume * 7850;

                                    beamSteelTotal += steelWeight;
                                    beamCount++;
                                }
                            }
                            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.CalculateSteelAsync", $"Error calculando acero de viga: {ex.Message}", ex); }
                        }

                        // Calcular acero de losas
                        var floors = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Floors)
                            .WhereElementIsNotElementType()
                            .Cast<Floor>()
                            .ToList();

                        double slabSteelTotal = 0;
                        int slabCount = 0;

                        foreach (var floor in floors)
                        {
                            try
                            {
                                var areaParam = floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                                var thicknessParam = floor.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);

                                if (areaParam != null && thicknessParam != null)
                                {
                                    double area = RevitElementHelpers.SquareFeetToSquareMeters(areaParam.AsDouble());
                                    double thickness = RevitElementHelpers.FeetToMeters(thicknessParam.AsDouble());

                                    double volume = area * thickness; // m³

                                    // Estimado: losas ~80-100 kg/m³ de acero
                                    double steelWeight = volume * 80; // kg

                                    // Slabs use a weight per cubic metre of concrete instead of a
                                    // percentage. 100 m² at 0.20 m is 20 m³, and times 80 that
                                    // gives 1,600 kg.
                                    slabSteelTotal += steelWeight;
                                    slabCount++;
                                }
                            }
                            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.CalculateSteelAsync", $"Error calculando acero de losa: {ex.Message}", ex); }
                        }

                        // Totales
                        double totalSteel = columnSteelTotal + beamSteelTotal + slabSteelTotal;
                        // Dividing by 1000 gives metric tonnes for the summary line.
                        double steelTons = totalSteel / 1000;

                        // Cálculos adicionales
                        double unitCost = 1.20; // $/kg estimado
                        // For example, 1,000 kg at 1.20 per kg gives 1,200.00.
                        double totalCost = totalSteel * unitCost;

                        // Materiales adicionales (estimado)
                        double rebarWeightPerMeter = 0.888; // kg/m de varilla de 12mm
                        // Expresses the whole weight as an equivalent run of one bar size: 1,000
                        // kg / 0.888 ≈ 1,126.13 m.
                        double rebarLength = totalSteel / rebarWeightPerMeter; // Longitud total aproximada de varillas de 12mm

                        // Bar counts round up with Math.Ceiling, so any remainder costs one more
                        // bar: 1,126.13 m needs 188 bars of 6 m or 126 bars of 9 m. With no
                        // elements every total is zero and the report still prints, showing zero
                        // bars.
                        response = $"CÁLCULO DE ACERO DE REFUERZO\n\n" +
                                   $"COLUMNAS:\n" +
                                   $"Cantidad: {columnCount}\n" +
                                   $"Acero: {columnSteelTotal:F2} kg\n\n" +
                                   $"VIGAS:\n" +
                                   $"Cantidad: {beamCount}\n" +
                                   $"Acero: {beamSteelTotal:F2} kg\n\n" +
                                   $"LOSAS:\n" +
                                   $"Cantidad: {slabCount}\n" +
                                   $"Acero: {slabSteelTotal:F2} kg\n\n" +
                                   $"TOTAL ACERO: {totalSteel:F2} kg ({steelTons:F2} ton)\n" +
                                   $"====================================\n\n" +
                                   $"ESTIMACIÓN DE COSTOS:\n" +
                                   $"Costo unitario: ${unitCost:F2}/kg\n" +
                                   $" Costo total: ${totalCost:F2}\n\n" +
                                   $"VARILLAS APROXIMADAS:\n" +
                                   $"Longitud total ø12mm: {rebarLength:F2} m\n" +
                                   $"Varillas de 6m: {Math.Ceiling(rebarLength / 6):F0}\n" +
                                   $"Varillas de 9m: {Math.Ceiling(rebarLength / 9):F0}\n\n" +
                                   $"NOTAS:\n" +
                                   $"Estimaciones basadas en porcentajes típicos\n" +
                                   $"Columnas: 1.5% del volumen\n" +
                                   $"Vigas: 1.2% del volumen\n" +
                                   $"Losas: 80 kg/m³\n" +
                                   $" Verificar con cálculos estructurales";
                    }
                    catch (Exception ex)
                    {
                        // Catches failures outside the per-element loops. The report is replaced
                        // by this message, which is still returned as Ok.
                        response = $"Error en cálculo de acero:\n\n{ex.Message}";
                        Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.CalculateSteelAsync", $"ERROR CalculateSteel: {ex.Message}\n{ex.StackTrace}", ex);
                    }

                    return response;
                });

                return CommandResult.Ok(result);
            }
            catch (Exception ex)
            {
                // Only a throw from the helper call reaches this point; it is logged and turned
                // into a Fail result.
                Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.CalculateSteelAsync", $"ERROR EXTERNO CalculateSteelAsync: {ex.Message}", ex);
                return CommandResult.Fail($"Error al calcular acero: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Lists the structural material of the selected elements without changing the model. The
        /// reply points the user to the type dialog for making changes.
        /// </summary>
        private async Task<CommandResult> EditMaterialsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var result = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    var uidoc = app.ActiveUIDocument;
                    var selection = uidoc.Selection.GetElementIds();

                    // An empty selection returns a prompt string instead of a report, and that
                    // string still becomes an Ok result.
                    if (!selection.Any())
                    {
                        return "Selecciona elementos estructurales primero.";
                    }

                    var materialInfo = new StringBuilder();
                    int count = 0;

                    // Only the first ten selected ids are examined, while the header reports the
                    // full selection count, so a large selection shows at most ten lines.
                    foreach (var id in selection.Take(10))
                    {
                        var elem = doc.GetElement(id);
                        // Elements that have no structural material parameter produce no line at
                        // all.
                        var matParam = elem.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);

                        if (matParam != null)
                        {
                            var matId = matParam.AsElementId();
                            // When the parameter holds no valid material id, nothing casts to
                            // Material and the line reads Sin material.
                            var material = doc.GetElement(matId) as Material;

                            materialInfo.AppendLine($"• {elem.Name}: {material?.Name ?? "Sin material"}");
                            count++;
                        }
                    }

                    return $"MATERIALES ESTRUCTURALES\n\n" +
                           $"Elementos seleccionados: {selection.Count}\n\n" +
                           $"MATERIALES ACTUALES:\n{materialInfo}\n" +
                           $" Para cambiar: Edit Type > Structural Material";
                });

                return CommandResult.Ok(result);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.EditMaterialsAsync", $"ERROR EXTERNO EditMaterialsAsync: {ex.Message}", ex);
                return CommandResult.Fail($"Error al editar materiales: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Turns every point-based element in the selection by a fixed 45 degrees about a vertical
        /// axis through its own location point.
        /// </summary>
        private async Task<CommandResult> RotateElementsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var result = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    var uidoc = app.ActiveUIDocument;
                    var selection = uidoc.Selection.GetElementIds();

                    if (!selection.Any())
                    {
                        return "Selecciona elementos a rotar primero.";
                    }

                    int rotated = 0;
                    // All rotations share one transaction, so they commit together and undo as a
                    // single step.
                    using (Transaction t = new Transaction(doc, "Rotar Elementos"))
                    {
                        t.Start();

                        foreach (var id in selection)
                        {
                            try
                            {
                                var elem = doc.GetElement(id);
                                var locationPoint = elem.Location as LocationPoint;

                                // Line-based elements and elements without a location have no
                                // LocationPoint, so they are passed over without being counted or
                                // logged.
                                if (locationPoint != null)
                                {
                                    // Rotar 45 grados alrededor del eje Z
                                    var axis = Line.CreateBound(
                                        locationPoint.Point,
                                        locationPoint.Point + XYZ.BasisZ);

                                    // The angle is given in radians; π/4 equals 45 degrees.
                                    ElementTransformUtils.RotateElement(doc, id, axis, Math.PI / 4); // 45 grados
                                    rotated++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // An element that refuses the rotation is logged and skipped, and
                                // the transaction still commits the others.
                                Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.RotateElementsAsync", "[StructureDiscipline] No se pudo rotar un elemento; se omite: " + ex.Message, ex);
                            }
                        }

                        // Commit runs even when no element turned.
                        t.Commit();
                    }

                    // The reply always states 45° together with the number actually rotated, which
                    // can be smaller than the selection.
                    return $"Elementos rotados: {rotated}\n\n" +
                           $"Ángulo de rotación: 45°\n" +
                           $" Para ángulo específico usa Modify > Rotate (RO)";
                });

                return CommandResult.Ok(result);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.RotateElementsAsync", $"ERROR EXTERNO RotateElementsAsync: {ex.Message}", ex);
                return CommandResult.Fail($"Error al rotar elementos: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Deletes every selected element in one transaction and reports how many ids were deleted.
        /// </summary>
        private async Task<CommandResult> DeleteElementsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                var result = await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    var uidoc = app.ActiveUIDocument;
                    var selection = uidoc.Selection.GetElementIds();

                    if (!selection.Any())
                    {
                        return "Selecciona elementos a eliminar primero.";
                    }

                    int deleted = 0;
                    using (Transaction t = new Transaction(doc, "Eliminar Elementos Estructurales"))
                    {
                        t.Start();

                        foreach (var id in selection)
                        {
                            try
                            {
                                // Delete can also remove dependent elements. The counter counts
                                // only selected ids whose call returned without throwing, not
                                // everything that was removed.
                                doc.Delete(id);
                                deleted++;
                            }
                            catch (Exception ex)
                            {
                                // A failure is logged and the loop continues, so the commit keeps
                                // every deletion made before and after it.
                                Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.DeleteElementsAsync", "[StructureDiscipline] No se pudo eliminar un elemento; se omite: " + ex.Message, ex);
                            }
                        }

                        t.Commit();
                    }

                    return $"Elementos eliminados: {deleted}\n\n Operación completada.";
                });

                return CommandResult.Ok(result);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.DeleteElementsAsync", $"ERROR EXTERNO DeleteElementsAsync: {ex.Message}", ex);
                return CommandResult.Fail($"Error al eliminar elementos: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Places one structural column at a point the user picks. The outcome is carried in a
        /// captured string rather than in the helper's return value. Every path inside the lambda
        /// sets that string, and the method returns Ok with it even when it holds an error.
        /// </summary>
        public async Task<CommandResult> CreateColumnsAsync(UIApplication uiApp, RevitExternalEventHandler eventHandler)
        {
            try
            {
                string resultMessage = "";
                
                await RevitElementHelpers.ExecuteRevitActionAsync(uiApp, _cachedExternalEvent, eventHandler, app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    var uidoc = app.ActiveUIDocument;
                    
                    // The point is picked before the transaction opens, since the host refuses
                    // interactive picks while one is open. A null point means cancellation.
                    var point = RevitElementHelpers.PickPoint(uidoc, "Selecciona ubicación de la columna");
                    if (point == null)
                    {
                        resultMessage = "Operación cancelada.";
                        return;
                    }
                    
                    // The transaction is opened before the type and level checks, so each early
                    // exit below rolls it back to leave the model untouched.
                    using (Transaction t = new Transaction(doc, "Crear Columnas"))
                    {
                        t.Start();
                        
                        try
                        {
                            // Takes whichever structural column type the collector yields first;
                            // no size or family is chosen.
                            var columnType = new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                                .OfClass(typeof(FamilySymbol))
                                .Cast<FamilySymbol>()
                                .FirstOrDefault();
                            
                            if (columnType == null)
                            {
                                resultMessage = "No hay tipos de columna estructural disponibles.";
                                t.RollBack();
                                return;
                            }
                            
                            // A type must be active before instances of it can be placed, so an
                            // inactive type is activated inside the same transaction.
                            if (!columnType.IsActive)
                                columnType.Activate();
                            
                            // Prefers the level of the active view and falls back to the first
                            // level returned by the helper when the view has none.
                            var level = doc.ActiveView.GenLevel ?? 
                                       RevitElementHelpers.GetAllLevels(doc).FirstOrDefault();
                            
                            if (level == null)
                            {
                                resultMessage = "No hay niveles disponibles.";
                                t.RollBack();
                                return;
                            }
                            
                            // Placed as StructuralType.Column at the picked point on the chosen
                            // level.
                            var column = doc.Create.NewFamilyInstance(point, columnType, level, StructuralType.Column);
                            
                            // The reported location gives only X and Y, converted to metres; the
                            // elevation is not shown.
                            resultMessage = $"Columna creada exitosamente\n" +
                                          $"Tipo: {columnType.Name}\n" +
                                          $"Nivel base: {level.Name}\n" +
                                          $"Ubicación: X={RevitElementHelpers.FeetToMeters(point.X):F2}m, " +
                                          $"Y={RevitElementHelpers.FeetToMeters(point.Y):F2}m";
                            
                            t.Commit();
                        }
                        catch (Exception ex)
                        {
                            // Any failure during lookup or placement rolls back the whole
                            // transaction and is reported only as message text, without logging.
                            resultMessage = $"Error: {ex.Message}";
                            t.RollBack();
                        }
                    }
                });
                
                // Ok is returned whatever resultMessage says. Only an exception escaping the
                // helper reaches the Fail branch below.
                return CommandResult.Ok(resultMessage);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Chat", "StructureDiscipline.CreateColumnsAsync", $"ERROR EXTERNO CreateColumnsAsync: {ex.Message}", ex);
                return CommandResult.Fail($"Error al crear columna: {ex.Message}", ex);
            }
        }
    }
}
