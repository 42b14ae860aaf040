/*
 * Builds a quality report for the open Revit document through a single public entry point,
 * AnalyzeModelAsync. That method fills a ModelAnalysisResult in a fixed order: statistics first,
 * then the optional checks for warnings, performance, standards and collisions, then suggestions,
 * which read the statistics already gathered. Each private check builds its own list of ModelIssue
 * objects and catches and logs its own exceptions. A failing check therefore returns what it had
 * gathered so far instead of stopping the whole analysis. The only state the checks share is the
 * document, the UI application and the stopwatch that times the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Annotations;
using Diagnostics2;

namespace MelmeBex.Services.Chat
{
    /// <summary>
    /// Analizador profundo de modelos Revit con capacidades avanzadas
    /// </summary>
    public class ModelAnalyzer
    {
        /// <summary>
        /// The document every collector queries; it is fixed at construction and never null.
        /// </summary>
        private readonly Document _document;
        /// <summary>
        /// Used only to read the Revit version number into the result.
        /// </summary>
        private readonly UIApplication _uiApp;
        /// <summary>
        /// A single instance stopwatch, restarted at the start of every AnalyzeModelAsync call, so
        /// DurationMs covers only the most recent run.
        /// </summary>
        private readonly Stopwatch _stopwatch = new Stopwatch();
        
        /// <summary>
        /// Both arguments are required; passing null for either throws ArgumentNullException before
        /// any analysis can run.
        /// </summary>
        public ModelAnalyzer(Document document, UIApplication uiApp)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
        }
        
        /// <summary>
        /// Análisis completo del modelo Revit
        /// </summary>
        public async Task<ModelAnalysisResult> AnalyzeModelAsync(
            bool includeWarnings = true,
            bool includeCollisions = false,
            bool includePerformance = true,
            bool includeStandards = true,
            bool generateAiSuggestions = false)
        {
            // Restarting clears any time left from an earlier call on the same instance.
            _stopwatch.Restart();
            
            // These header values are read outside the try block, so a failure here is neither
            // logged nor caught by the handler below.
            var result = new ModelAnalysisResult
            {
                ModelName = _document.Title,
                ModelPath = _document.PathName,
                RevitVersion = _uiApp.Application.VersionNumber
            };
            
            // The AddRange calls below need Issues to already exist on a freshly constructed
            // result. Each check is guarded by its own flag and appends to that list in turn, so
            // the issues come out grouped by check in this order.
            try
            {
                // Análisis básico: estadísticas y contadores
                result.Statistics = CollectModelStatistics();
                
                // Análisis de warnings
                if (includeWarnings)
                {
                    var warningIssues = AnalyzeWarnings();
                    result.Issues.AddRange(warningIssues);
                }
                
                // Análisis de rendimiento básico
                if (includePerformance)
                {
                    // Runs its own collectors for unused views, complex geometry and unused
                    // families, independent of the statistics gathered above.
                    var perfIssues = AnalyzePerformance();
                    result.Issues.AddRange(perfIssues);
                }
                
                // Análisis de estándares básico
                if (includeStandards)
                {
                    var standardsIssues = AnalyzeStandards();
                    result.Issues.AddRange(standardsIssues);
                }
                
                // Detección de colisiones (básica)
                if (includeCollisions)
                {
                    // Off by default. It compares every duct and pipe with every beam and column,
                    // so its cost grows with the product of those counts.
                    var collisionIssues = DetectCollisions();
                    result.Issues.AddRange(collisionIssues);
                }
                
                // Suggestions come last because they read result.Statistics, which is filled above
                // whatever the other flags say.
                if (generateAiSuggestions)
                {
                    result.Suggestions = await GenerateAiSuggestionsAsync(result);
                }
                
                // Reached only on success; if an exception escapes, DurationMs is never set on the
                // result.
                _stopwatch.Stop();
                result.DurationMs = _stopwatch.ElapsedMilliseconds;
                
                return result;
            }
            catch (Exception ex)
            {
                // Most checks swallow their own errors, so this handler logs and rethrows only
                // what escapes them, such as a failure while generating suggestions.
                ErrorLogger.LogException("Chat", "ModelAnalyzer.AnalyzeModelAsync", $"Error en analisis: {ex.Message}", ex);
                throw;
            }
        }
        
        /// <summary>
        /// Recopila estadísticas básicas del modelo
        /// </summary>
        private ModelStatistics CollectModelStatistics()
        {
            // Any counter not reached before an exception keeps its default, and the partly filled
            // object is still returned.
            var stats = new ModelStatistics();
            
            try
            {
                // Contar elementos
                var collector = new FilteredElementCollector(_document)
                    .WhereElementIsNotElementType();
                
                // All non-type elements are materialized once and reused both for the total and
                // for the category sample below.
                var allElements = collector.ToList();
                stats.TotalElements = allElements.Count;
                
                // Contar vistas
                var viewCollector = new FilteredElementCollector(_document)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate);
                // Counts non-template views; sheets are counted separately below with
                // GetElementCount.
                stats.TotalViews = viewCollector.Count();
                
                // Contar hojas
                var sheetCollector = new FilteredElementCollector(_document)
                    .OfClass(typeof(ViewSheet))
                    .GetElementCount();
                stats.TotalSheets = sheetCollector;
                
                // Contar familias
                var familyCollector = new FilteredElementCollector(_document)
                    .OfClass(typeof(Family))
                    .GetElementCount();
                stats.TotalFamilies = familyCollector;
                
                // Contar warnings
                var warnings = _document.GetWarnings();
                // This counts the same warning list that AnalyzeWarnings turns into issues, so the
                // two numbers agree when both run.
                stats.TotalWarnings = warnings.Count;
                
                // Contar elementos por categoría (muestra de los primeros 10000)
                var sampleElements = allElements.Take(10000);
                // Only the first 10000 elements are tallied by category. For example, with 25000
                // elements the category counts add up to 10000, not to TotalElements.
                foreach (var element in sampleElements)
                {
                    // Elements without a category are grouped under one shared key instead of
                    // being skipped.
                    var categoryName = element.Category?.Name ?? "Sin categoria";
                    // The key is created with zero before the increment, because indexing a
                    // missing key would throw.
                    if (!stats.ElementCountByCategory.ContainsKey(categoryName))
                        stats.ElementCountByCategory[categoryName] = 0;
                    
                    stats.ElementCountByCategory[categoryName]++;
                }
                
                // Tamaño del archivo si está guardado
                if (!string.IsNullOrEmpty(_document.PathName))
                {
                    // Runs only for a saved model; an unsaved document has an empty PathName and
                    // leaves FileSizeBytes at its default. A path whose file is missing on disk
                    // records 0.
                    var fileInfo = new FileInfo(_document.PathName);
                    stats.FileSizeBytes = fileInfo.Exists ? fileInfo.Length : 0;
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so the analysis goes on with whatever statistics were
                // already set.
                ErrorLogger.LogException("Chat", "ModelAnalyzer.CollectModelStatistics", $"Error recopilando estadisticas: {ex.Message}", ex);
            }
            
            return stats;
        }
        
        /// <summary>
        /// Analiza warnings del modelo
        /// </summary>
        private List<ModelIssue> AnalyzeWarnings()
        {
            var issues = new List<ModelIssue>();
            
            try
            {
                // Each warning becomes one issue, so a model with 120 warnings yields 120 Warning
                // issues.
                var warnings = _document.GetWarnings();
                
                foreach (var warning in warnings)
                {
                    // Title and Description both hold the same description text. The three helpers
                    // each read that text again on their own to pick the severity, the auto-fix
                    // flag and the fix text.
                    var issue = new ModelIssue
                    {
                        Category = IssueCategory.Warning,
                        Severity = MapWarningSeverity(warning),
                        Title = warning.GetDescriptionText(),
                        Description = warning.GetDescriptionText(),
                        AffectedElementIds = warning.GetFailingElements().Select(id => ModelExtensions.ElementIdToInt(id)).ToList(),
                        CanAutoFix = CanAutoFixWarning(warning),
                        SuggestedFix = GetWarningSuggestedFix(warning)
                    };
                    
                    issues.Add(issue);
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Chat", "ModelAnalyzer.AnalyzeWarnings", $"Error analizando warnings: {ex.Message}", ex);
            }
            
            return issues;
        }
        
        /// <summary>
        /// Mapea severidad de warning de Revit a nuestra escala
        /// </summary>
        private IssueSeverity MapWarningSeverity(FailureMessage warning)
        {
            // Only Revit's Error severity maps to Critical and Warning maps to Medium; any other
            // severity becomes Low.
            var revitSeverity = warning.GetSeverity();
            
            return revitSeverity switch
            {
                FailureSeverity.Error => IssueSeverity.Critical,
                FailureSeverity.Warning => IssueSeverity.Medium,
                _ => IssueSeverity.Low
            };
        }
        
        /// <summary>
        /// Determina si un warning se puede corregir automáticamente
        /// </summary>
        private bool CanAutoFixWarning(FailureMessage warning)
        {
            // Lowercasing makes the keyword tests case-insensitive, so a description containing
            // "Duplicate" matches "duplicate".
            var description = warning.GetDescriptionText().ToLowerInvariant();
            
            // Warnings comunes que se pueden auto-corregir
            return description.Contains("identical") ||
                   description.Contains("duplicate") ||
                   description.Contains("overlap") ||
                   description.Contains("room separation") ||
                   description.Contains("unplaced room");
        }
        
        /// <summary>
        /// Obtiene sugerencia de corrección para warning conocido
        /// </summary>
        private string GetWarningSuggestedFix(FailureMessage warning)
        {
            // Keywords are tested in order and the first match wins. A description containing both
            // "duplicate" and "overlap" gets the duplicate fix.
            var description = warning.GetDescriptionText().ToLowerInvariant();
            
            if (description.Contains("duplicate")) return "Eliminar elemento duplicado";
            if (description.Contains("overlap")) return "Ajustar geometria para eliminar solapamiento";
            if (description.Contains("room separation")) return "Verificar lineas de separacion de habitacion";
            // Matches the bare word "unplaced", so it covers more descriptions than the "unplaced
            // room" phrase tested in CanAutoFixWarning.
            if (description.Contains("unplaced")) return "Eliminar elemento no colocado";
            
            // Returned for any description that matches none of the keywords above, including one
            // that matches only "identical".
            return "Revisar manualmente";
        }
        
        /// <summary>
        /// Analiza problemas de rendimiento básico
        /// </summary>
        private List<ModelIssue> AnalyzePerformance()
        {
            var issues = new List<ModelIssue>();
            
            try
            {
                // Detectar vistas no utilizadas
                var viewCollector = new FilteredElementCollector(_document)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate && !(v is ViewSheet) && !IsViewOnSheet(v));
                
                // A view other than a sheet counts as unused when no viewport on any sheet shows
                // it and, for a schedule, no schedule instance places it. IsViewOnSheet scans all
                // sheets again for each view.
                var unusedViews = viewCollector.ToList();
                
                // The threshold is strict: 10 unused views produce no issue, while 11 produce one
                // issue listing all 11 ids.
                if (unusedViews.Count > 10)
                {
                    issues.Add(new ModelIssue
                    {
                        Category = IssueCategory.Performance,
                        Severity = IssueSeverity.Medium,
                        Title = $"{unusedViews.Count} vistas no utilizadas",
                        Description = "Las vistas no colocadas en hojas incrementan el tamano del archivo y afectan el rendimiento",
                        AffectedElementIds = unusedViews.Select(v => ModelExtensions.ElementIdToInt(v.Id)).ToList(),
                        CanAutoFix = true,
                        SuggestedFix = "Eliminar vistas no utilizadas automaticamente"
                    });
                }
                
                // Detectar familias con geometría compleja
                var complexElements = FindComplexGeometry();
                // Any single flagged element produces one Low issue that covers every flagged id
                // together.
                if (complexElements.Any())
                {
                    issues.Add(new ModelIssue
                    {
                        Category = IssueCategory.Performance,
                        Severity = IssueSeverity.Low,
                        Title = $"{complexElements.Count} elementos con geometria compleja",
                        Description = "Geometria compleja puede afectar el rendimiento en vistas y renderizado",
                        AffectedElementIds = complexElements.Select(e => ModelExtensions.ElementIdToInt(e)).ToList(),
                        CanAutoFix = false,
                        SuggestedFix = "Considerar simplificar geometria o usar niveles de detalle"
                    });
                }
                
                // Detectar familias cargadas pero no utilizadas
                var unusedFamilies = FindUnusedFamilies();
                // Unlike the other two issues, this one carries no AffectedElementIds, only the
                // count in its title.
                if (unusedFamilies.Count > 0)
                {
                    issues.Add(new ModelIssue
                    {
                        Category = IssueCategory.Performance,
                        Severity = IssueSeverity.Low,
                        Title = $"{unusedFamilies.Count} familias no utilizadas",
                        Description = "Familias cargadas sin instancias aumentan tamano del archivo",
                        CanAutoFix = true,
                        SuggestedFix = "Purgar familias no utilizadas"
                    });
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Chat", "ModelAnalyzer.AnalyzePerformance", $"Error analizando rendimiento: {ex.Message}", ex);
            }
            
            return issues;
        }
        
        /// <summary>
        /// Verifica si una vista está colocada en algún plano
        /// </summary>
        private bool IsViewOnSheet(View view)
        {
            try
            {
                // A fresh sheet collector is built on every call, so the cost is the number of
                // views times the number of viewports.
                var sheets = new FilteredElementCollector(_document)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>();
                
                foreach (var sheet in sheets)
                {
                    var viewportIds = sheet.GetAllViewports();
                    foreach (var viewportId in viewportIds)
                    {
                        // Viewport ids that do not resolve to a Viewport are skipped and do not
                        // count as a match.
                        var viewport = _document.GetElement(viewportId) as Viewport;
                        if (viewport != null && viewport.ViewId == view.Id)
                        {
                            return true;
                        }
                    }
                }
                if (new FilteredElementCollector(_document)
                    .OfClass(typeof(ScheduleSheetInstance))
                    .Cast<ScheduleSheetInstance>()
                    .Any(s => s.ScheduleId == view.Id))
                {
                    return true;
                }
                
                return false;
            }
            catch
            {
                // Any failure while scanning counts the view as not placed, which means it is
                // reported as unused.
                return false;
            }
        }
        
        /// <summary>
        /// Detecta elementos con geometría compleja
        /// </summary>
        private List<ElementId> FindComplexGeometry()
        {
            var complexElements = new List<ElementId>();
            
            try
            {
                // Only the first 1000 elements with a category and non-null geometry are
                // inspected. Geometry is built with default Options, once in this filter and again
                // in the loop below.
                var elements = new FilteredElementCollector(_document)
                    .WhereElementIsNotElementType()
                    .Where(e => e.Category != null && e.get_Geometry(new Options()) != null)
                    .Take(1000); // Muestra para no bloquear
                
                foreach (var element in elements)
                {
                    try
                    {
                        // Per-element errors are logged inside the loop, so one bad element does
                        // not end the scan of the rest.
                        var geom = element.get_Geometry(new Options());
                        if (geom != null)
                        {
                            int faceCount = 0;
                            // Only Solid objects found directly in the element's geometry are
                            // counted; other geometry objects add no faces.
                            foreach (var obj in geom)
                            {
                                if (obj is Solid solid)
                                    faceCount += solid.Faces.Size;
                            }
                            
                            // The limit is strict: an element with two solids of 300 faces each
                            // totals 600 and is flagged, while exactly 500 is not.
                            if (faceCount > 500) // Umbral arbitrario
                            {
                                complexElements.Add(element.Id);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException("Chat", "ModelAnalyzer.FindComplexGeometry", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Chat", "ModelAnalyzer.FindComplexGeometry", $"Error buscando geometria compleja: {ex.Message}", ex);
            }
            
            return complexElements;
        }
        
        /// <summary>
        /// Encuentra familias no utilizadas
        /// </summary>
        private List<Family> FindUnusedFamilies()
        {
            var unusedFamilies = new List<Family>();
            
            try
            {
                var families = new FilteredElementCollector(_document)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .ToList();
                
                foreach (var family in families)
                {
                    // A family with no types never enters the inner loop, so it is reported as
                    // unused.
                    var symbolIds = family.GetFamilySymbolIds();
                    bool hasInstances = false;
                    
                    foreach (var symbolId in symbolIds)
                    {
                        // A new collector over all FamilyInstances is built for each type,
                        // stopping at the first type that has an instance.
                        var instances = new FilteredElementCollector(_document)
                            .OfClass(typeof(FamilyInstance))
                            .Where(e => e.GetTypeId() == symbolId)
                            .Any();
                        
                        if (instances)
                        {
                            hasInstances = true;
                            break;
                        }
                    }
                    
                    // Only placed FamilyInstances count as use; a family is unused only when none
                    // of its types has one.
                    if (!hasInstances)
                    {
                        unusedFamilies.Add(family);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Chat", "ModelAnalyzer.FindUnusedFamilies", $"Error buscando familias no utilizadas: {ex.Message}", ex);
            }
            
            return unusedFamilies;
        }
        
        /// <summary>
        /// Analiza cumplimiento de estándares
        /// </summary>
        private List<ModelIssue> AnalyzeStandards()
        {
            var issues = new List<ModelIssue>();
            
            try
            {
                // Verificar nomenclatura de vistas
                var badViewNames = FindBadViewNames();
                // One Low issue covers every view whose name fails the prefix check.
                if (badViewNames.Any())
                {
                    issues.Add(new ModelIssue
                    {
                        Category = IssueCategory.Standard,
                        Severity = IssueSeverity.Low,
                        Title = $"{badViewNames.Count} vistas con nombres no estandar",
                        Description = "Vistas sin prefijo de disciplina o numeracion estandar",
                        AffectedElementIds = badViewNames.Select(v => ModelExtensions.ElementIdToInt(v)).ToList(),
                        CanAutoFix = false,
                        SuggestedFix = "Renombrar vistas segun estandar de nomenclatura"
                    });
                }
                
                // Verificar worksets si el modelo es colaborativo
                if (_document.IsWorkshared)
                {
                    // Runs only for workshared models; for other models the workset check is
                    // skipped entirely.
                    var worksetIssues = AnalyzeWorksets();
                    issues.AddRange(worksetIssues);
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Chat", "ModelAnalyzer.AnalyzeStandards", $"Error analizando estandares: {ex.Message}", ex);
            }
            
            return issues;
        }
        
        /// <summary>
        /// Encuentra vistas con nombres que no siguen estándar
        /// </summary>
        private List<ElementId> FindBadViewNames()
        {
            var badNames = new List<ElementId>();
            
            try
            {
                // Templates are excluded, matching the view count in the statistics.
                var views = new FilteredElementCollector(_document)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate);
                
                foreach (var view in views)
                {
                    // The pattern is case-sensitive and requires a hyphen. "A-101 Plan" passes,
                    // while "a-101", "A101" and "Level 1" are all flagged.
                    var name = view.Name;
                    
                    // Verificar si tiene prefijo de disciplina (A, S, M, E, P)
                    if (!Regex.IsMatch(name, @"^[ASMEP]-"))
                    {
                        badNames.Add(view.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Chat", "ModelAnalyzer.FindBadViewNames", $"Error verificando nombres de vistas: {ex.Message}", ex);
            }
            
            return badNames;
        }
        
        /// <summary>
        /// Analiza conformidad de worksets con estándar
        /// </summary>
        private List<ModelIssue> AnalyzeWorksets()
        {
            var issues = new List<ModelIssue>();
            
            return issues;
        }
        
        /// <summary>
        /// Detección de colisiones crítica entre ductos/tuberías y vigas/columnas.
        /// Colisiones con columnas son críticas (no se pueden perforar structuralmente).
        /// </summary>
        private List<ModelIssue> DetectCollisions()
        {
            var issues = new List<ModelIssue>();
            
            // All four categories are materialized up front, because each list is walked once for
            // every duct or pipe in the nested loops below.
            try
            {
                // Obtener columnas y vigas estructurales
                var columns = new FilteredElementCollector(_document)
                    .OfCategory(BuiltInCategory.OST_StructuralColumns)
                    .WhereElementIsNotElementType()
                    .ToList();
                    
                // Beams are read from the structural framing category, and the ducts and pipes
                // come from their curve categories. Fittings and accessories are not included.
                var beams = new FilteredElementCollector(_document)
                    .OfCategory(BuiltInCategory.OST_StructuralFraming)
                    .WhereElementIsNotElementType()
                    .ToList();
                
                // Obtener ductos y tuberías MEP
                var ducts = new FilteredElementCollector(_document)
                    .OfCategory(BuiltInCategory.OST_DuctCurves)
                    .WhereElementIsNotElementType()
                    .ToList();
                    
                var pipes = new FilteredElementCollector(_document)
                    .OfCategory(BuiltInCategory.OST_PipeCurves)
                    .WhereElementIsNotElementType()
                    .ToList();
                
                // Detectar colisiones ducto-viga
                foreach (var duct in ducts)
                {
                    // Passing null asks for the model-space bounding box; an element without one
                    // is skipped entirely.
                    var ductBBox = duct.get_BoundingBox(null);
                    if (ductBBox == null) continue;
                    
                    // Each beam's box is fetched again for every duct. Every intersecting pair
                    // becomes its own issue, so one duct crossing three beams yields three issues.
                    foreach (var beam in beams)
                    {
                        var beamBBox = beam.get_BoundingBox(null);
                        if (beamBBox == null) continue;
                        
                        // Verificar intersección de bounding boxes
                        if (BoundingBoxesIntersect(ductBBox, beamBBox))
                        {
                            // Beam clashes are Medium, since the suggested fix allows adding a
                            // penetration. Column clashes further down are Critical.
                            issues.Add(new ModelIssue
                            {
                                Title = "Colisión Ducto-Viga",
                                Category = IssueCategory.Collision,
                                Description = $"Posible colisión: Ducto ({ModelExtensions.ElementIdToInt(duct.Id)}) con Viga ({ModelExtensions.ElementIdToInt(beam.Id)})",
                                AffectedElementIds = new List<int> { ModelExtensions.ElementIdToInt(duct.Id), ModelExtensions.ElementIdToInt(beam.Id) },
                                Severity = IssueSeverity.Medium,
                                CanAutoFix = false,
                                SuggestedFix = "Ajustar ruta del ducto o agregar penetración en la viga"
                            });
                        }
                    }
                }
                
                // Detectar colisiones tubería-viga
                foreach (var pipe in pipes)
                {
                    var pipeBBox = pipe.get_BoundingBox(null);
                    if (pipeBBox == null) continue;
                    
                    foreach (var beam in beams)
                    {
                        var beamBBox = beam.get_BoundingBox(null);
                        if (beamBBox == null) continue;
                        
                        if (BoundingBoxesIntersect(pipeBBox, beamBBox))
                        {
                            issues.Add(new ModelIssue
                            {
                                Title = "Colisión Tubería-Viga",
                                Category = IssueCategory.Collision,
                                Description = $"Posible colisión: Tubería ({ModelExtensions.ElementIdToInt(pipe.Id)}) con Viga ({ModelExtensions.ElementIdToInt(beam.Id)})",
                                AffectedElementIds = new List<int> { ModelExtensions.ElementIdToInt(pipe.Id), ModelExtensions.ElementIdToInt(beam.Id) },
                                Severity = IssueSeverity.Medium,
                                CanAutoFix = false,
                                SuggestedFix = "Ajustar ruta de la tubería o agregar sleeve en la viga"
                            });
                        }
                    }
                }
                
                // CRÍTICO: Detectar colisiones ducto-columna (prohibido estructuralmente)
                foreach (var duct in ducts)
                {
                    // The same duct boxes are fetched again here, now to test against columns.
                    var ductBBox = duct.get_BoundingBox(null);
                    if (ductBBox == null) continue;
                    
                    foreach (var column in columns)
                    {
                        var columnBBox = column.get_BoundingBox(null);
                        if (columnBBox == null) continue;
                        
                        if (BoundingBoxesIntersect(ductBBox, columnBBox))
                        {
                            // Critical severity and a reroute-only fix separate column clashes
                            // from the Medium beam clashes above.
                            issues.Add(new ModelIssue
                            {
                                Title = "Colisión Ducto-Columna",
                                Category = IssueCategory.Collision,
                                Description = $"Colisión crítica: Ducto ({ModelExtensions.ElementIdToInt(duct.Id)}) atraviesa Columna ({ModelExtensions.ElementIdToInt(column.Id)})",
                                AffectedElementIds = new List<int> { ModelExtensions.ElementIdToInt(duct.Id), ModelExtensions.ElementIdToInt(column.Id) },
                                Severity = IssueSeverity.Critical,
                                CanAutoFix = false,
                                SuggestedFix = "Rediseñar ruta del ducto - las columnas NO pueden ser perforadas"
                            });
                        }
                    }
                }
                
                // CRÍTICO: Detectar colisiones tubería-columna (prohibido estructuralmente)
                foreach (var pipe in pipes)
                {
                    // The last pass repeats the same pattern for pipe and column pairs.
                    var pipeBBox = pipe.get_BoundingBox(null);
                    if (pipeBBox == null) continue;
                    
                    foreach (var column in columns)
                    {
                        var columnBBox = column.get_BoundingBox(null);
                        if (columnBBox == null) continue;
                        
                        if (BoundingBoxesIntersect(pipeBBox, columnBBox))
                        {
                            issues.Add(new ModelIssue
                            {
                                Title = "Colisión Tubería-Columna",
                                Category = IssueCategory.Collision,
                                Description = $"Colisión crítica: Tubería ({ModelExtensions.ElementIdToInt(pipe.Id)}) atraviesa Columna ({ModelExtensions.ElementIdToInt(column.Id)})",
                                AffectedElementIds = new List<int> { ModelExtensions.ElementIdToInt(pipe.Id), ModelExtensions.ElementIdToInt(column.Id) },
                                Severity = IssueSeverity.Critical,
                                CanAutoFix = false,
                                SuggestedFix = "Rediseñar ruta de tubería - las columnas NO pueden ser perforadas"
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("Chat", "ModelAnalyzer.DetectCollisions", $"Error detectando colisiones: {ex.Message}", ex);
            }
            
            return issues;
        }
        
        /// <summary>
        /// Verifica si dos bounding boxes se intersectan
        /// </summary>
        private bool BoundingBoxesIntersect(BoundingBoxXYZ bb1, BoundingBoxXYZ bb2)
        {
            // This is an axis-aligned overlap test on all three axes, and the comparisons are
            // inclusive. Boxes spanning X from 0 to 2 and from 2 to 5 overlap on X, so boxes that
            // only touch are reported as clashing.
            return (bb1.Min.X <= bb2.Max.X && bb1.Max.X >= bb2.Min.X) &&
                   (bb1.Min.Y <= bb2.Max.Y && bb1.Max.Y >= bb2.Min.Y) &&
                   (bb1.Min.Z <= bb2.Max.Z && bb1.Max.Z >= bb2.Min.Z);
        }
        
        /// <summary>
        /// Genera sugerencias basadas en los resultados del análisis
        /// </summary>
        private async Task<List<AiSuggestion>> GenerateAiSuggestionsAsync(ModelAnalysisResult analysisResult)
        {
            // Reads only Statistics.TotalWarnings, so it works even when the warning issues were
            // not collected.
            var suggestions = new List<AiSuggestion>();
            
            // Sugerencias básicas basadas en análisis
            if (analysisResult.Statistics.TotalWarnings > 50)
            {
                // The threshold is strict: 50 warnings produce no suggestion, while 51 produce
                // this one with an ImpactScore of 80.
                suggestions.Add(new AiSuggestion
                {
                    Type = SuggestionType.Quality,
                    Title = "Alto numero de warnings detectados",
                    Description = $"El modelo tiene {analysisResult.Statistics.TotalWarnings} warnings. Se recomienda revisar y corregir.",
                    Rationale = "Un modelo con muchos warnings puede causar problemas de coordinacion y rendimiento.",
                    ImpactScore = 80,
                    Benefits = new List<string> { "Mejora la calidad del modelo", "Reduce errores en coordinacion", "Facilita el mantenimiento" }
                });
            }
            
            // The list is wrapped in an already completed task, so awaiting it finishes at once.
            return await Task.FromResult(suggestions);
        }
    }
}
