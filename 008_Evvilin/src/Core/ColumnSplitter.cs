/*
 * Finds, for each structural column, the lowest beam that reaches into its upper part and turns
 * that beam's underside height into a split ratio along the column, then applies those splits to
 * the model in one transaction. BuildColumnInfos gathers every framing element once with its
 * bounding box and reference level name, then has AnalizarColumnaIndividual pair each column with
 * beams by level name or, failing that, by box overlap. Analysis only reads the model, and its
 * ColumnSplitInfo list is the input SplitColumns expects. Parameter names set through the
 * properties must be in place before the call that reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using App.Resources;

namespace Core;

/// <summary>
/// Cortador automático de componentes estructurales
/// </summary>
public class ColumnSplitter
{
    /// <summary>
    /// Every collector, parameter lookup and edit in this class works against this document, fixed
    /// at construction.
    /// </summary>
    private readonly Document _doc;
    private string _paramNivelSuperior;
    private string _paramNivelReferencia;
    private string _paramSplitColumn;
    private string _splitValue;
    /// <summary>
    /// Slack added on every side of both boxes in TieneInterseccion, in the model's internal length
    /// units, so elements that only touch or sit a hair apart still count as overlapping.
    /// </summary>
    private const double BB_TOLERANCE = 0.08;
    
    /// <summary>
    /// The four parameter settings start from resource strings. ObtenerNombreNivel and
    /// ObtenerInfoViga also look up GetString191 and GetString192 directly, so those lookups repeat
    /// the first ones unless a caller has changed the names.
    /// </summary>
    public ColumnSplitter(UIDocument uiDoc)
    {
        _doc = uiDoc.Document;
        _paramNivelSuperior = ResourceStrings.GetString191();
        _paramNivelReferencia = ResourceStrings.GetString192();
        _paramSplitColumn = ResourceStrings.GetString193();
        _splitValue = ResourceStrings.GetString194();
    }

    /// <summary>
    /// ObtenerNombreNivel reads this on every call, so a new value must be set before
    /// BuildColumnInfos. The same holds for ParamNivelReferencia, which ObtenerInfoViga reads.
    /// ParamSplitColumn and SplitValue are only read by SplitColumns.
    /// </summary>
    public string ParamNivelSuperior { get => _paramNivelSuperior; set => _paramNivelSuperior = value; }
    public string ParamNivelReferencia { get => _paramNivelReferencia; set => _paramNivelReferencia = value; }
    public string ParamSplitColumn { get => _paramSplitColumn; set => _paramSplitColumn = value; }
    public string SplitValue { get => _splitValue; set => _splitValue = value; }
    
    /// <summary>
    /// Obtiene las columnas fuente (las que se analizarán)
    /// </summary>
    public IList<FamilyInstance> GetColumns()
    {
        // Takes placed column instances from the whole document, not a view or a selection; the
        // result can be passed straight to BuildColumnInfos.
        return new FilteredElementCollector(_doc)
            .OfCategory(BuiltInCategory.OST_StructuralColumns)
            .OfClass(typeof(FamilyInstance))
            .WhereElementIsNotElementType()
            .Cast<FamilyInstance>()
            .ToList();
    }
    
    /// <summary>
    /// Obtiene las vigas del documento
    /// </summary>
    public IList<FamilyInstance> GetBeams()
    {
        // Every framing instance in the document is a beam candidate, whatever its level or
        // position; AnalizarColumnaIndividual does the narrowing.
        return new FilteredElementCollector(_doc)
            .OfCategory(BuiltInCategory.OST_StructuralFraming)
            .OfClass(typeof(FamilyInstance))
            .WhereElementIsNotElementType()
            .Cast<FamilyInstance>()
            .ToList();
    }

    /// <summary>
    /// Analiza las columnas indicadas frente a las vigas del documento,
    /// sin tocar el documento (solo analiza geometría).
    /// </summary>
    public List<ColumnSplitInfo> BuildColumnInfos(IList<FamilyInstance> columnas)
    {
        // Results keep the order of the input columns, with exactly one entry per column,
        // splittable or not.
        var resultados = new List<ColumnSplitInfo>();
        var vigas = GetBeams();
        Logger2.LogInfo($"{ResourceStrings.GetString195()}{columnas.Count}{ResourceStrings.GetString196()}{vigas.Count}{ResourceStrings.GetString197()}");

        // Preparar información de vigas
        var vigasInfo = new List<BeamInfo>();
        // Beam data is built once and shared by every column, so the cost is one pass over the
        // beams plus one pass over the beams for each column.
        foreach (var viga in vigas)
        {
            var info = ObtenerInfoViga(viga);
            // ObtenerInfoViga returns null only when reading the beam throws; such beams are
            // dropped. A beam whose bounding box is null is kept but can never match, because
            // every overlap test checks the box first.
            if (info != null) vigasInfo.Add(info);
        }

        // Beams with no level name are grouped under GetString226 here only for the log; their
        // ReferenceLevelName stays null, so they never match a column by level.
        var niveles = vigasInfo.Select(v => v.ReferenceLevelName ?? ResourceStrings.GetString226()).Distinct().ToList();
        Logger2.LogInfo($"{ResourceStrings.GetString198()}{vigasInfo.Count}{ResourceStrings.GetString199()}{string.Join(ResourceStrings.GetString200(), niveles)}{ResourceStrings.GetString138()}");

        foreach (var columna in columnas)
        {
            // Analysis catches its own exceptions, so one bad column yields an entry with an error
            // status and the loop goes on.
            var info = AnalizarColumnaIndividual(columna, vigasInfo);
            resultados.Add(info);
        }

        Logger2.LogInfo($"{ResourceStrings.GetString201()}{resultados.Count(r => r.CanSplit)}{ResourceStrings.GetString202()}");
        return resultados;
    }

    /// <summary>
    /// Ejecuta los cortes REALES en el documento.
    /// Recibe los splits detectados previamente (vista lista/tabla).
    /// </summary>
    public ColumnAnalysisResult SplitColumns(List<ColumnSplitInfo> columnasFuente, bool asignarParametrosSplit = true)
    {
        // TotalColumnas counts every entry passed in, including those already marked unsplittable
        // by analysis.
        var resultado = new ColumnAnalysisResult { TotalColumnas = columnasFuente.Count };

        // Only entries marked CanSplit during analysis are cut; the rest are counted but never
        // touched.
        var columnasAAnalizar = columnasFuente.Where(c => c.CanSplit).ToList();
        resultado.ColumnasAnalizadas = columnasAAnalizar.Count;
        // IntersectingBeams holds only the candidate beams found in the height band, so this
        // counts columns with no beam in that band, even if beams overlapped them elsewhere.
        resultado.ColumnasSinVigas = columnasFuente.Count(c => !c.CanSplit && c.IntersectingBeams.Count == 0);
        Logger2.LogInfo($"{ResourceStrings.GetString203()}{columnasAAnalizar.Count}{ResourceStrings.GetString204()}");

        // All splits share one transaction, so either the whole batch is committed or, when
        // something escapes the per-column handling, none of it is.
        using (Transaction trans = new Transaction(_doc, ResourceStrings.GetString205()))
        {
            trans.Start();

            try
            {
                foreach (var col in columnasAAnalizar)
                {
                    // This inner try keeps one failing column from stopping the rest. Its error is
                    // recorded and the batch still commits.
                    try
                    {
                        var columna = col.Column;
                        // Checked again because the model may have changed since analysis, and a
                        // column can lose the ability to be split.
                        if (!columna.CanSplit)
                        {
                            resultado.ColumnasConError++;
                            resultado.Advertencias.Add($"Columna {columna.Id.ElementIdToInt()} no permite Split");
                            Logger2.LogWarning($"Columna {columna.Id.ElementIdToInt()} no permite split");
                            continue;
                        }

                        double splitRatio = col.SplitRatio;

                        // Same bounds as in AnalizarColumnaIndividual. They repeat here because
                        // the ratio in the entry can be changed between analysis and execution.
                        // Example: a ratio of 0.995 would leave a piece under one percent of the
                        // column's height, so it is refused.
                        if (splitRatio <= 0.01 || splitRatio >= 0.99)
                        {
                            resultado.ColumnasConError++;
                            resultado.Advertencias.Add($"Columna {columna.Id.ElementIdToInt()} con splitRatio={splitRatio:F3} - divisoria justo en extremo");
                            Logger2.LogWarning($"Columna {columna.Id.ElementIdToInt()}: splitRatio={splitRatio:F3} - divisoria en extremo");
                            continue;
                        }

                        // Split takes a ratio from 0 to 1 along the column. The id it returns is
                        // the only piece that gets the marker parameter below.
                        ElementId newBottomId = columna.Split(splitRatio);

                        if (newBottomId != null && newBottomId != ElementId.InvalidElementId)
                        {
                            resultado.ColumnasCortadas++;
                            resultado.NewElementIds.Add(newBottomId);

                            Logger2.LogInfo(
                                $"Columna {columna.Id.ElementIdToInt()} cortada en ratio {splitRatio:F3} - Nuevo ID: {newBottomId.ElementIdToInt()}");

                            // Poner valor en parámetro de la columna creada
                            if (asignarParametrosSplit && !string.IsNullOrEmpty(_paramSplitColumn))
                            {
                                // A failure while marking the new piece is only logged; the split
                                // itself stays counted as done.
                                try
                                {
                                    var newElement = _doc.GetElement(newBottomId);
                                    if (newElement != null)
                                    {
                                        EstablecerParametroSplit(newElement, _paramSplitColumn, _splitValue);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger2.LogWarning($"No se pudo fijar parámetro SplitColumn en columna {newBottomId.ElementIdToInt()}: {ex.Message}");
                                }
                            }
                        }
                        else
                        {
                            resultado.ColumnasConError++;
                            resultado.Errores.Add($"Columna {columna.Id.ElementIdToInt()}: Split no generó nuevo ID");
                            Logger2.LogError($"Columna {columna.Id.ElementIdToInt()}: Split no generó nuevo ID", null);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Anything thrown by Split or by the checks above is recorded against that
                        // column, and the loop moves on.
                        resultado.ColumnasConError++;
                        resultado.Errores.Add($"Columna {col.Column.Id.ElementIdToInt()}: {ex.Message}");
                        Logger2.LogError($"Error procesando columna {col.Column.Id.ElementIdToInt()}", ex);
                    }
                }

                // Commit runs even when some columns failed, so the columns that were cut stay
                // cut.
                trans.Commit();
                Logger2.LogInfo($"=== TRANSACCIÓN COMITEADA - {resultado.ColumnasCortadas} columnas modificadas ===");
            }
            catch (Exception ex)
            {
                // Reached only for an exception outside the per-column handler, for instance from
                // Commit; then every split in this batch is undone.
                trans.RollBack();
                resultado.Errores.Add($"Error en transacción global: {ex.Message}");
                Logger2.LogError("ERROR CRÍTICO", ex);
            }
        }

        return resultado;
    }
    
    /// <summary>
    /// Goes from the column's box, to its level name, to beams matched by level and overlap (or by
    /// overlap alone), to beams in the height band, to the lowest one, and then to the ratio. Each
    /// early return leaves CanSplit false and explains why in StatusMessage.
    /// </summary>
    private ColumnSplitInfo AnalizarColumnaIndividual(FamilyInstance columna, List<BeamInfo> vigasInfo)
    {
        var resultado = new ColumnSplitInfo { Column = columna };
        resultado.ColumnName = $"{columna.Symbol?.FamilyName} : {columna.Symbol?.Name} (ID {columna.Id.ElementIdToInt()})";

        try
        {
            // The box covers the whole column in model coordinates, so its Min.Z and Max.Z serve
            // as the base and top heights.
            var columnaBB = columna.get_BoundingBox(null);
            if (columnaBB == null) { resultado.StatusMessage = "No se pudo obtener bounding box de la columna"; return resultado; }

            double colMinZ = columnaBB.Min.Z;
            double colMaxZ = columnaBB.Max.Z;
            resultado.ColumnBottomZ = colMinZ;
            resultado.ColumnTopZ = colMaxZ;

            // Obtener topLevel de la columna
            string topLevelName = ObtenerNombreNivel(columna);
            resultado.TopLevelName = topLevelName ?? string.Empty;

            Logger2.LogDebug($"Columna {columna.Id.ElementIdToInt()}: ReferenceLevel={topLevelName ?? string.Empty}, Base Z={colMinZ:F3}, Top Z={colMaxZ:F3}");

            // Filtrar vigas cuyo Level sea igual a topLevelName
            var vigasPorLevel = new List<BeamInfo>();
            // With no level name for the column, this step is skipped and only the overlap search
            // below applies.
            if (!string.IsNullOrEmpty(topLevelName))
            {
                // Names are compared without regard to case, so a level name is matched however it
                // is capitalised.
                var candidates = vigasInfo.Where(v => string.Equals(v.ReferenceLevelName, topLevelName, StringComparison.OrdinalIgnoreCase)).ToList();
                Logger2.LogDebug($"Vigas con referencia nivel '{topLevelName}': {candidates.Count}");
                foreach (var cand in candidates)
                {
                    // Comprobamos solapamiento por BB
                    if (cand.BoundingBox != null && TieneInterseccion(columnaBB, cand.BoundingBox))
                    {
                        vigasPorLevel.Add(cand);
                    }
                }
            }

            // Si no se encontraron vigas por level, intentar buscar vigas por solapamiento con la columna
            var vigasParaAnalizar = new List<BeamInfo>();
            // The overlap search runs only when no beam matched by level, so a level match, once
            // found, keeps beams that merely overlap out of the result.
            if (vigasPorLevel.Count == 0)
            {
                Logger2.LogInfo(
                    $"Columna {columna.Id.ElementIdToInt()}: No se encontraron vigas por ParamNivelReferencia. Buscando vigas por solapamiento Z.");

                foreach (var vi in vigasInfo)
                {
                    if (vi.BoundingBox != null && TieneInterseccion(columnaBB, vi.BoundingBox))
                        vigasParaAnalizar.Add(vi);
                }
            }
            else
            {
                vigasParaAnalizar = vigasPorLevel;
            }

            // Filtrar vigas cuya Z-min ≈ Z-max de la columna
            double columnHeight = colMaxZ - colMinZ;
            // Worked example: a column from Z=0 to Z=10 has a tolerance of 1, so it accepts beam
            // undersides from 1 to 11. A beam at 7 is kept. A beam at 0.5, near the base, is
            // dropped, and so is one at 12, above the top plus tolerance.
            double tolerance = columnHeight * 0.1;

            var vigasCandidatas = vigasParaAnalizar.Where(v =>
            {
                double vigaZ = v.BoundingBox.Min.Z;
                return vigaZ >= colMinZ + tolerance && vigaZ <= colMaxZ + tolerance;
            }).ToList();

            Logger2.LogDebug($"{ResourceStrings.GetString233()}{vigasParaAnalizar.Count}{ResourceStrings.GetString234()}{vigasCandidatas.Count}{ResourceStrings.GetString235()}");

            // Guardar vigas candidatas en resultado
            foreach (var vc in vigasCandidatas)
            {
                // These candidates are kept even if the column later turns out unsplittable, and
                // SplitColumns uses their count to tell columns with no beams from other failures.
                resultado.IntersectingBeams.Add(vc.Instance);
            }

            if (vigasCandidatas.Count == 0)
            {
                // When beams overlapped but none fell in the height band, their underside heights
                // are listed so the user can see why they were rejected.
                if (vigasParaAnalizar.Count > 0)
                {
                    var elevations = vigasParaAnalizar.Select(v => v.BoundingBox.Min.Z.ToString("F3"));
                    resultado.StatusMessage = $"Columna con viga a cota " + string.Join(", ", elevations);
                }
                else
                {
                    resultado.StatusMessage = "Columna sin vigas";
                }
                Logger2.LogWarning($"{ResourceStrings.GetString206()}{columna.Id.ElementIdToInt()}{ResourceStrings.GetString238()}");
                return resultado;
            }

            Logger2.LogInfo($"Columna {columna.Id.ElementIdToInt()}: {vigasCandidatas.Count} vigas candidatas detectadas");

            // Elegir la más baja entre las candidatas
            var vigaMasBaja = vigasCandidatas.OrderBy(v => v.BoundingBox.Min.Z).First();
            resultado.LowestBeam = vigaMasBaja.Instance;
            double vigaMinZ = vigaMasBaja.BoundingBox.Min.Z;
            resultado.BeamBottomZ = vigaMinZ;

            // Guard against dividing by zero in the next step. Since the tolerance is then zero as
            // well, only a beam at exactly the column's height gets this far.
            if (Math.Abs(columnHeight) < 0.000001)
            {
                resultado.StatusMessage = "Altura de columna cero";
                return resultado;
            }

            // Worked example: a beam at 7 on a column from 0 to 10 gives (7 - 0) / 10 = 0.7, so
            // the cut is at 70% of the height from the base. Undersides above the top give ratios
            // above 1.
            double splitRatio = (vigaMinZ - colMinZ) / columnHeight;
            resultado.SplitRatio = splitRatio;

            Logger2.LogDebug($"  → Ratio: {splitRatio:F3} (viga en Z={vigaMinZ:F3}, columna {colMinZ:F3}-{colMaxZ:F3}");

            // Ratios at or below 0.01, or at or above 0.99, would leave a sliver piece, so those
            // columns are reported as at an end and not split.
            if (splitRatio > 0.01 && splitRatio < 0.99)
            {
                // Marcamos que merece ser dividida (la función de ejecución decidirá si se puede)
                if (columna.CanSplit)
                {
                    resultado.CanSplit = true;
                    resultado.StatusMessage = $"Ratio {splitRatio:F3}";
                    Logger2.LogDebug($"Columna {columna.Id.ElementIdToInt()} candidata a Split (CanSplit).");
                }
                else
                {
                    resultado.StatusMessage = "Viga justo en el origen";
                }
            }
            else
            {
                resultado.StatusMessage = $"Extremo {splitRatio:F3}";
            }
        }
        catch (Exception ex)
        {
            // Any exception from the model calls leaves a partly filled entry, with CanSplit still
            // false and the message in StatusMessage.
            resultado.StatusMessage = "Error: " + ex.Message;
            Logger2.LogError($"Error analizando columna {columna.Id.ElementIdToInt()}", ex);
        }
        return resultado;
    }

    /// <summary>
    /// Returns the column's level name from the first parameter found in a fixed order: the
    /// configurable name, then the built-in reference level, then names from the resource strings,
    /// then the built-in top level. A parameter that exists wins even if its value is empty, and
    /// null comes back when none is found or reading throws.
    /// </summary>
    private string ObtenerNombreNivel(FamilyInstance instancia)
    {
        try
        {
            // Primero intentar con el parámetro personalizado
            var paramNivel = instancia.LookupParameter(_paramNivelSuperior);
            if (paramNivel == null)
                paramNivel = instancia.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM);
            if (paramNivel == null)
                paramNivel = instancia.LookupParameter(ResourceStrings.GetString191());
            if (paramNivel == null)
                paramNivel = instancia.LookupParameter(ResourceStrings.GetString250());
            if (paramNivel == null)
                paramNivel = instancia.LookupParameter(ResourceStrings.GetString251());
            if (paramNivel == null)
                paramNivel = instancia.LookupParameter(ResourceStrings.GetString252());
            if (paramNivel == null)
                paramNivel = instancia.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);

            if (paramNivel != null)
            {
                string? nombreNivel = null;
                // Level parameters can hold an element id, plain text or something else. Ids are
                // resolved to a Level and its name is used; an id that is not a Level gives null.
                if (paramNivel.StorageType == StorageType.ElementId)
                {
                    var levelId = paramNivel.AsElementId();
                    var nivel = _doc.GetElement(levelId) as Level;
                    nombreNivel = nivel?.Name;
                }
                else if (paramNivel.StorageType == StorageType.String)
                {
                    nombreNivel = paramNivel.AsString();
                }
                else
                {
                    nombreNivel = paramNivel.AsValueString();
                }

                Logger2.LogDebug($"{ResourceStrings.GetString253()}{instancia.Id.ElementIdToInt()}{ResourceStrings.GetString254()}{ResourceStrings.GetString255()}{paramNivel.Definition.Name}{ResourceStrings.GetString256()}{nombreNivel}{ResourceStrings.GetString257()}");
                return nombreNivel;
            }
            else
            {
                // When no level parameter is found, the parameter names on the element are logged
                // to help set ParamNivelSuperior to one that exists.
                Logger2.LogWarning($"Columna {instancia.Id.ElementIdToInt()}: No se encontró parámetro de nivel. Parámetros disponibles: {ListarParametrosDisponibles(instancia)}");
            }
        }
        catch (Exception ex)
        {
            Logger2.LogWarning($"Error obteniendo nivel de columna: {ex.Message}");
        }
        return null;
    }
    
    private string ListarParametrosDisponibles(Element element)
    {
        try
        {
            var parametros = new List<string>();
            foreach (Parameter p in element.Parameters)
            {
                if (p.Definition != null)
                {
                    parametros.Add(p.Definition.Name);
                }
            }
            // Sorted before being cut to 30, so the log shows the first 30 names in alphabetical
            // order, not the first 30 stored on the element.
            parametros.Sort();
            return string.Join(", ", parametros.Take(30)); // Limitar a 30 para no saturar
        }
        catch
        {
            // This helper only feeds log messages, so any failure becomes a fixed message and is
            // never thrown.
            return "Error al listar";
        }
    }
        
    /// <summary>
    /// Same lookup-chain method as ObtenerNombreNivel, but over the beam's reference level
    /// parameters. It returns a BeamInfo even when no level parameter is found, with
    /// ReferenceLevelName left null, so the beam can still be found by overlap.
    /// </summary>
    private BeamInfo ObtenerInfoViga(FamilyInstance instancia)
    {
        try
        {
            var vigaInfo = new BeamInfo { Instance = instancia, BoundingBox = instancia.get_BoundingBox(null) };
            var paramRef = instancia.LookupParameter(_paramNivelReferencia);
            if (paramRef == null)
                paramRef = instancia.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM);
            if (paramRef == null)
                paramRef = instancia.LookupParameter(ResourceStrings.GetString192());
            if (paramRef == null)
                paramRef = instancia.LookupParameter(ResourceStrings.GetString262());
            if (paramRef == null)
                paramRef = instancia.LookupParameter(ResourceStrings.GetString263());

            if (paramRef != null)
            {
                if (paramRef.StorageType == StorageType.ElementId)
                {
                    var levelId = paramRef.AsElementId();
                    var level = _doc.GetElement(levelId) as Level;
                    vigaInfo.ReferenceLevelName = level?.Name;
                }
                else if (paramRef.StorageType == StorageType.String)
                {
                    vigaInfo.ReferenceLevelName = paramRef.AsString();
                }
                else
                {
                    vigaInfo.ReferenceLevelName = paramRef.AsValueString();
                }
            }

            return vigaInfo;
        }
        catch (Exception ex)
        {
            Logger2.LogWarning($"ObtenerInfoViga error en {instancia.Id.ElementIdToInt()}: {ex.Message}");
            return null;
        }
    }
    
    /// <summary>
    /// Boxes overlap when they overlap on all three axes, each widened by BB_TOLERANCE. Example: a
    /// column ending at X=1.00 and a beam starting at X=1.05 count as overlapping, since 1.00 +
    /// 0.08 &gt;= 1.05.
    /// </summary>
    private bool TieneInterseccion(BoundingBoxXYZ a, BoundingBoxXYZ b)
    {
        return (a.Min.X - BB_TOLERANCE <= b.Max.X && a.Max.X + BB_TOLERANCE >= b.Min.X) &&
               (a.Min.Y - BB_TOLERANCE <= b.Max.Y && a.Max.Y + BB_TOLERANCE >= b.Min.Y) &&
               (a.Min.Z - BB_TOLERANCE <= b.Max.Z && a.Max.Z + BB_TOLERANCE >= b.Min.Z);
    }
    
    private void EstablecerParametroSplit(Element elem, string paramName, string value)
    {
        try
        {
            var param = elem.LookupParameter(paramName);
            if (param != null && !param.IsReadOnly)
            {
                // Only text parameters are written. A parameter of any other storage type is
                // skipped without a log entry.
                if (param.StorageType == StorageType.String)
                {
                    param.Set(value);
                    Logger2.LogDebug($"Parámetro '{paramName}' establecido en '{value}' para {elem.Id.ElementIdToInt()}");
                }
            }
            else
            {
                Logger2.LogDebug($"Parámetro '{paramName}' no existe o es de solo lectura en {elem.Id.ElementIdToInt()}");
            }
        }
        catch (Exception ex)
        {
            Logger2.LogWarning($"Error estableciendo parámetro '{paramName}': {ex.Message}");
        }
    }

    /// <summary>
    /// Holds what the analysis needs from each beam, so bounding boxes and level names are read
    /// once per beam, not once per column.
    /// </summary>
    private class BeamInfo
    {
        public FamilyInstance Instance { get; set; } = null;
        public string ReferenceLevelName { get; set; }
        public BoundingBoxXYZ BoundingBox { get; set; }
    }
}
