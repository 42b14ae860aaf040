/*
 * Reviews an open Revit document and turns what it finds into a ModelAnalysisReport. Analyze runs
 * a fixed sequence of read-only queries: category counts, active levels, placed rooms, distinct
 * beam and column types, links, phases, worksharing, design options, existing view templates and
 * loaded families. The category inventory, a dictionary that holds only categories with at least
 * one counted element, is the shared evidence behind the size tier, the list of recommended
 * TemplatePreset values, the per-discipline summary and the warning texts. Presets are tied to
 * disciplines by their name prefix (ARQ_, EST_, MEC_, ELE_, SAN_, COORD_, PRES_), so the summary
 * depends on that naming. Every step also appends a line to a log that callers read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Models.ViewTemplates;
using Diagnostics2;
using ViewTemplateDefaults;

namespace App.BrickEdges
{
    /// <summary>
    /// Analyzes a Revit project and recommends ONLY the view templates that make sense
    /// based on the categories actually present.
    ///
    /// NO hardcoded counts. The number of recommended templates emerges from the project's
    /// inventory.
    ///
    /// Decision logic is evidence-based: every template has an explicit reason tied to
    /// a category present in the project. If no architectural elements exist, architectural
    /// templates are skipped. If no MEP exists, mechanical/electrical/plumbing templates are skipped.
    /// </summary>
    public sealed class TemplateAnalyzer
    {
        /// <summary>
        /// Every collector query in this class runs against this document; it is fixed at
        /// construction and never replaced.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Built once from the same document in the constructor; only _EvaluarNiveles uses it, to
        /// get per-level counts.
        /// </summary>
        private readonly LevelViewCounter _contador;

        /// <summary>
        /// Analyze only appends and nothing clears the list, so calling Analyze twice on one
        /// instance leaves both runs in the log, one after the other.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// Exposes the log without letting callers add to or remove from it; the lines are in the
        /// order the analysis steps ran.
        /// </summary>
        public IReadOnlyList<string> Log => _log;

        /// <summary>
        /// The null check runs before the LevelViewCounter is created, so a null document fails
        /// here with ArgumentNullException and never reaches the counter.
        /// </summary>
        public TemplateAnalyzer(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _contador = new LevelViewCounter(_doc);
        }

        /// <summary>
        /// Main analysis. Returns a complete recommendation based on actual project content.
        /// </summary>
        public ModelAnalysisReport Analyze()
        {
            // Created outside the try so that a report is always returned, even when a step throws
            // partway through.
            var result = new ModelAnalysisReport();

            // Steps run strictly in order, and later steps read fields that earlier ones set
            // (Complexity, HasLinks, RoomCount and others feed the warnings). The first exception
            // skips every remaining step, and the fields already filled keep their values.
            try
            {
                _log.Add("========== ANALISIS DE PLANTILLAS ==========");

                // 1. Inventario de categorias
                var inventario = EscanearCategorias();
                // The inventory holds only categories with a positive count, so inventario.Count
                // in the log line is the number of non-empty categories and Values.Sum() is the
                // total number of counted elements.
                result.Inventory = inventario;
                _log.Add($"Categorias con elementos: {inventario.Count} ({inventario.Values.Sum()} elementos totales)");

                // 2. Niveles con contenido
                var niveles = _EvaluarNiveles();
                // This is the count of levels that NivelesConContenido.Activos lets through, not
                // the count of all levels in the document.
                result.ActiveLevelCount = niveles.Count;
                _log.Add($"Niveles con contenido: {niveles.Count}");

                // 3. Habitaciones
                var cuartos = _EvaluarHabitaciones();
                // Only rooms with a positive area are counted. This value, not the OST_Rooms entry
                // in the inventory, decides the room-based presets later on.
                result.RoomCount = cuartos;
                _log.Add($"Habitaciones/espacios: {cuartos}");

                // 4. Tipos distintos de vigas y columnas estructurales
                var tiposVigas = _CategoriaElementos(BuiltInCategory.OST_StructuralFraming);
                // These two values count distinct element types, not elements. They are passed
                // only to _DecidirPlantillas, where beam and column section presets need more than
                // one type.
                var tiposColumnas = _CategoriaElementos(BuiltInCategory.OST_StructuralColumns);

                // 5. Estructura del proyecto
                result.HasLinks = _TieneLinks();
                _log.Add($"Vinculos: {(result.HasLinks ? "SI" : "NO")}");

                // Falls back to 1 if the document's phase collection cannot be read.
                result.PhaseCount = _ContarFases();
                _log.Add($"Fases: {result.PhaseCount}");

                result.IsWorkshared = _EsWorkshared();
                _log.Add($"Workshared: {(result.IsWorkshared ? "SI" : "NO")}");

                result.HasDesignOptions = _TieneDesignOptions();
                _log.Add($"Opciones de diseno: {(result.HasDesignOptions ? "SI" : "NO")}");

                // 6. Plantillas existentes
                result.ExistingTemplateNames = _LeerPlantillasExistentes();
                _log.Add($"Plantillas existentes en proyecto: {result.ExistingTemplateNames.Count}");

                // 7. Familias cargadas
                result.LoadedFamilyCount = _ContarFamilias();
                _log.Add($"Familias cargadas: {result.LoadedFamilyCount}");

                // 8. Complejidad
                result.Complexity = _DiagnosticarComplejidad(inventario);
                // The tier depends only on the total element count in the inventory. Levels, rooms
                // and families do not affect it.
                _log.Add($"Nivel de complejidad detectado: {result.Complexity}");

                // 9. Decision: que plantillas recomendar
                result.RequiredPresets = _DecidirPlantillas(inventario, niveles.Count, cuartos, tiposVigas, tiposColumnas);
                // The list has no repeats, because _DecidirPlantillas returns it after Distinct.
                _log.Add($"Plantillas recomendadas: {result.RequiredPresets.Count}");

                // 10. Cuantos ya existen
                result.AlreadyExistCount = _ContarYaExistentes(result.RequiredPresets, result.ExistingTemplateNames);
                // Example: 24 recommended presets, 5 of them already present by name, gives 19 new
                // ones. The subtraction depends on _ContarYaExistentes counting each required
                // preset at most once per matching configuration.
                result.NewPresetsCount = result.RequiredPresets.Count - result.AlreadyExistCount;
                _log.Add($"Ya existen en proyecto: {result.AlreadyExistCount}");
                _log.Add($"Se crearan como nuevas: {result.NewPresetsCount}");

                // 11. Resumen por disciplina
                result.DisciplineBreakdown = _ResumenPorDisciplina(inventario, result.RequiredPresets);
                // Coordination and Presentation entries are always built with ElementCount 0, so
                // this filter keeps only the five element-based disciplines, and only those that
                // have counted elements.
                result.ActiveDisciplines = result.DisciplineBreakdown
                    .Where(d => d.ElementCount > 0)
                    .Select(d => d.Discipline)
                    .ToList();
                _log.Add($"Disciplinas activas: {string.Join(", ", result.ActiveDisciplines)}");

                // 12. Warnings / Recommendations
                result.Warnings = _GenerarRecomendaciones(inventario, result);
                // Each warning is also copied into the log with a marker prefix, after the summary
                // lines.
                foreach (var w in result.Warnings)
                    _log.Add($"  [!] {w}");

                // Success is set to true only here, after every step has completed without
                // throwing.
                result.Success = true;
                _log.Add("========== PROPUESTA LISTA ==========");
            }
            catch (Exception ex)
            {
                // On failure the exception message goes to both the report and the log. Fields
                // filled by earlier steps stay on the returned report.
                result.Success = false;
                result.ErrorMessage = ex.Message;
                _log.Add($"ERROR: {ex.Message}");
            }

            // The report is returned on both paths and this method never rethrows.
            return result;
        }

        // ================================================================
        // ESCANEO
        // ================================================================

        private Dictionary<BuiltInCategory, int> EscanearCategorias()
        {
            // The discipline groups match the category lists in _ResumenPorDisciplina. The last
            // group (areas, rooms, generic models, masses, site, topography) counts toward the
            // total and the complexity tier, but belongs to no discipline in the summary.
            var categorias = new[]
            {
                // Architecture
                BuiltInCategory.OST_Walls,
                BuiltInCategory.OST_Floors,
                BuiltInCategory.OST_Roofs,
                BuiltInCategory.OST_Doors,
                BuiltInCategory.OST_Windows,
                BuiltInCategory.OST_Stairs,
                BuiltInCategory.OST_Ceilings,
                BuiltInCategory.OST_Furniture,
                BuiltInCategory.OST_Columns,
                BuiltInCategory.OST_CurtainWallPanels,
                BuiltInCategory.OST_CurtainWallMullions,
                BuiltInCategory.OST_Ramps,
                BuiltInCategory.OST_Casework,
                BuiltInCategory.OST_SpecialityEquipment,
                // Structural
                BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_StructuralFoundation,
                BuiltInCategory.OST_Rebar,
                BuiltInCategory.OST_StructConnectionAnchors,
                // Mechanical
                BuiltInCategory.OST_DuctCurves,
                BuiltInCategory.OST_DuctFitting,
                BuiltInCategory.OST_DuctAccessory,
                BuiltInCategory.OST_MechanicalEquipment,
                BuiltInCategory.OST_DuctTerminal,
                BuiltInCategory.OST_FlexDuctCurves,
                // Electrical
                BuiltInCategory.OST_CableTray,
                BuiltInCategory.OST_CableTrayFitting,
                BuiltInCategory.OST_Conduit,
                BuiltInCategory.OST_ConduitFitting,
                BuiltInCategory.OST_ElectricalEquipment,
                BuiltInCategory.OST_ElectricalFixtures,
                BuiltInCategory.OST_LightingFixtures,
                BuiltInCategory.OST_LightingDevices,
                BuiltInCategory.OST_FireAlarmDevices,
                BuiltInCategory.OST_DataDevices,
                BuiltInCategory.OST_CommunicationDevices,
                // Plumbing
                BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_PipeAccessory,
                BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_Sprinklers,
                BuiltInCategory.OST_FlexPipeCurves,
                // Areas, masses and site
                BuiltInCategory.OST_Areas,
                BuiltInCategory.OST_Rooms,
                BuiltInCategory.OST_GenericModel,
                BuiltInCategory.OST_Mass,
                BuiltInCategory.OST_Site,
                BuiltInCategory.OST_Topography
            };

            // Keys exist only for categories with at least one counted element, so ContainsKey in
            // Has means "present in the project".
            var result = new Dictionary<BuiltInCategory, int>();
            foreach (var cat in categorias)
            {
                // Each category has its own try, so one failing query is logged and skipped while
                // the scan goes on. A skipped category is simply missing from the inventory and is
                // treated as absent.
                try
                {
                    // Counts instances only (types are excluded) that also pass
                    // ElementFilter2.IsPrimaryDesignElement. The same predicate is used in the
                    // room and type counts, so all counts apply the same filter.
                    int count = new FilteredElementCollector(_doc)
                        .OfCategory(cat)
                        .WhereElementIsNotElementType()
                        .Count(ElementFilter2.IsPrimaryDesignElement);
                    if (count > 0) result[cat] = count;
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("ESCANEO_CATEGORIA", "Error contando categoria", ex);
                }
            }
            return result;
        }

        private List<ConteoNivel> _EvaluarNiveles()
        {
            // Gets the per-level counts first; the filtering that decides which levels are active
            // happens in the next call.
            var niveles = _contador.GetLevelCounts();
            // The list's length becomes nivelesActivos, which gates several section, walkthrough
            // and riser presets through thresholds such as more than 2 or more than 3.
            return MelmeBex.Models.ViewTemplates.NivelesConContenido.Activos(niveles).ToList();
        }

        private int _EvaluarHabitaciones()
        {
            // Any failure while collecting or casting rooms gives 0, which turns off every
            // room-dependent preset and warning.
            try
            {
                // Rooms with zero area are excluded, so only rooms that have an area are counted.
                return new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Where(ElementFilter2.IsPrimaryDesignElement)
                    .Cast<Autodesk.Revit.DB.Architecture.Room>()
                    .Count(r => r.Area > 0);
            }
            catch { return 0; }
        }

        private int _CategoriaElementos(BuiltInCategory cat)
        {
            // On any failure this returns 0, which is the same as "one type or fewer" for the
            // later tests that need more than one type.
            try
            {
                // Example: 40 beams of 2 framing types give 2, and every instance with the same
                // type id counts once.
                return new FilteredElementCollector(_doc)
                    .OfCategory(cat)
                    .WhereElementIsNotElementType()
                    .Where(ElementFilter2.IsPrimaryDesignElement)
                    .Select(e => e.GetTypeId())
                    .Distinct()
                    .Count();
            }
            catch { return 0; }
        }

        private bool _TieneLinks()
        {
            // Any failure is treated as "no links", which can trigger the workshared-without-links
            // warning.
            try
            {
                // Only the existence of at least one link instance matters; the number of links is
                // not kept.
                return new FilteredElementCollector(_doc)
                    .OfClass(typeof(RevitLinkInstance))
                    .GetElementCount() > 0;
            }
            catch { return false; }
        }

        private int _ContarFases()
        {
            // The fallback of 1 stays under the threshold of more than 2 phases, so a failed read
            // raises no phase warning.
            try { return _doc.Phases.Size; }
            catch { return 1; }
        }

        private bool _EsWorkshared()
        {
            // A failure reads as not workshared, which suppresses the worksharing warning.
            try { return _doc.IsWorkshared; }
            catch { return false; }
        }

        private bool _TieneDesignOptions()
        {
            try
            {
                // True as soon as any design option element exists in the document.
                return new FilteredElementCollector(_doc)
                    .OfClass(typeof(DesignOption))
                    .GetElementCount() > 0;
            }
            catch { return false; }
        }

        private HashSet<string> _LeerPlantillasExistentes()
        {
            // On failure an empty set with the same case-insensitive comparer is returned, so
            // later lookups behave the same and _ContarYaExistentes returns 0.
            try
            {
                // Only views flagged as templates are kept; ordinary views with matching names are
                // ignored.
                var nombres = new FilteredElementCollector(_doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => v.IsTemplate)
                    .Select(v => v.Name)
                    .ToList();
                // Case-insensitive, so names that differ only by letter case count as one entry
                // and match presets regardless of case.
                return new HashSet<string>(nombres, StringComparer.OrdinalIgnoreCase);
            }
            catch { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
        }

        private int _ContarFamilias()
        {
            try
            {
                // Counts every Family element whether or not it is used. The count is compared
                // with 500 in the warnings.
                return new FilteredElementCollector(_doc)
                    .OfClass(typeof(Family))
                    .GetElementCount();
            }
            catch { return 0; }
        }

        // ================================================================
        // DIAGNÓSTICO Y DECISIÓN
        // ================================================================

        private ComplexityTier _DiagnosticarComplejidad(Dictionary<BuiltInCategory, int> inv)
        {
            // Sums the element counts across all scanned categories, including site, mass and area
            // categories.
            int total = inv.Values.Sum();

            // The limits are strict: 5000 elements stays Small, 5001 is Medium, 50001 is Large and
            // 200001 is Enterprise.
            if (total > 200000) return ComplexityTier.Enterprise;
            if (total > 50000) return ComplexityTier.Large;
            if (total > 5000) return ComplexityTier.Medium;
            return ComplexityTier.Small;
        }

        private int _ContarYaExistentes(List<TemplatePreset> required, HashSet<string> existing)
        {
            // With no existing templates nothing can match, so the loop over disciplines is
            // skipped.
            if (existing == null || existing.Count == 0) return 0;
            int count = 0;
            // Every value of the discipline enum is checked, including Coordination and
            // Presentation, so presets of any prefix can be matched.
            foreach (var disc in (TemplateDiscipline[])Enum.GetValues(typeof(TemplateDiscipline)))
            {
                var cfgs = ViewTemplateFactory.GetTemplatesForDiscipline(disc);
                foreach (var cfg in cfgs)
                {
                    // A configuration counts only when its preset was recommended and a template
                    // with its name already exists. Existing templates that are not recommended
                    // add nothing.
                    if (required.Contains(cfg.Preset) && existing.Contains(cfg.Name))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        private List<DisciplineStats> _ResumenPorDisciplina(
            Dictionary<BuiltInCategory, int> inv,
            List<TemplatePreset> requiredPresets)
        {
            var result = new List<DisciplineStats>();

            // The category groups match EscanearCategorias. Categories outside these five groups
            // never add to any discipline's ElementCount.
            var categoryMap = new Dictionary<TemplateDiscipline, BuiltInCategory[]>
            {
                [TemplateDiscipline.Architecture] = new[]
                {
                    BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors,
                    BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Doors,
                    BuiltInCategory.OST_Windows, BuiltInCategory.OST_Stairs,
                    BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Furniture,
                    BuiltInCategory.OST_Columns, BuiltInCategory.OST_CurtainWallPanels,
                    BuiltInCategory.OST_CurtainWallMullions, BuiltInCategory.OST_Ramps,
                    BuiltInCategory.OST_Casework, BuiltInCategory.OST_SpecialityEquipment,
                },
                [TemplateDiscipline.Structure] = new[]
                {
                    BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
                    BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Rebar,
                    BuiltInCategory.OST_StructConnectionAnchors,
                },
                [TemplateDiscipline.Mechanical] = new[]
                {
                    BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting,
                    BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_MechanicalEquipment,
                    BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_FlexDuctCurves,
                },
                [TemplateDiscipline.Electrical] = new[]
                {
                    BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting,
                    BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting,
                    BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ElectricalFixtures,
                    BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_LightingDevices,
                    BuiltInCategory.OST_FireAlarmDevices, BuiltInCategory.OST_DataDevices,
                    BuiltInCategory.OST_CommunicationDevices,
                },
                [TemplateDiscipline.Plumbing] = new[]
                {
                    BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting,
                    BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PlumbingFixtures,
                    BuiltInCategory.OST_Sprinklers, BuiltInCategory.OST_FlexPipeCurves,
                },
            };

            foreach (var kvp in categoryMap)
            {
                var disc = kvp.Key;
                var cats = kvp.Value;
                // Keeps only the discipline's categories that are in the inventory, so the lookups
                // by inv[c] below cannot miss.
                var existingCats = cats.Where(c => inv.ContainsKey(c)).ToList();
                // A discipline with none of its categories present gets 0 and is left out of
                // ActiveDisciplines.
                int totalElems = existingCats.Sum(c => inv[c]);

                string prefijo;
                // The prefix ties presets to a discipline by name. Every key in categoryMap has a
                // case here, so the empty default prefix is not reached from this loop.
                switch (disc)
                {
                    case TemplateDiscipline.Architecture: prefijo = "ARQ_"; break;
                    case TemplateDiscipline.Structure: prefijo = "EST_"; break;
                    case TemplateDiscipline.Mechanical: prefijo = "MEC_"; break;
                    case TemplateDiscipline.Electrical: prefijo = "ELE_"; break;
                    case TemplateDiscipline.Plumbing: prefijo = "SAN_"; break;
                    default: prefijo = ""; break;
                }

                // Counts recommended presets whose enum name starts with the prefix. For example,
                // recommended ARQ_3D_Exterior and ARQ_3D_Isometric both count for Architecture.
                int presetsForDisc = requiredPresets.Count(p => p.ToString().StartsWith(prefijo));
                // Picks the three largest categories. For example, walls 120, doors 30, windows 45
                // and floors 10 give "Walls (120)", "Windows (45)", "Doors (30)".
                var topCats = existingCats.OrderByDescending(c => inv[c]).Take(3)
                    .Select(c => $"{c.ToString().Replace("OST_", "")} ({inv[c]})")
                    .ToList();

                // One entry is added for each of the five disciplines, even when its counts are
                // zero.
                result.Add(new DisciplineStats
                {
                    Discipline = disc,
                    ElementCount = totalElems,
                    PresetCount = presetsForDisc,
                    TopCategories = topCats,
                });
            }

            // Coordination & Presentation come from cross-discipline
            int coordPresets = requiredPresets.Count(p => p.ToString().StartsWith("COORD_"));
            // Presentation presets are counted by their PRES_ prefix in the same way as the COORD_
            // count above.
            int presPresets = requiredPresets.Count(p => p.ToString().StartsWith("PRES_"));

            // These two entries carry a fixed description instead of category names and an
            // ElementCount of 0, because their presets come from several disciplines at once.
            result.Add(new DisciplineStats
            {
                Discipline = TemplateDiscipline.Coordination,
                ElementCount = 0,
                PresetCount = coordPresets,
                TopCategories = new List<string> { "Coordinacion multi-disciplina" },
            });

            result.Add(new DisciplineStats
            {
                Discipline = TemplateDiscipline.Presentation,
                ElementCount = 0,
                PresetCount = presPresets,
                TopCategories = new List<string> { "Renders y documentacion" },
            });

            // The result always has seven entries: the five from the map, then Coordination, then
            // Presentation.
            return result;
        }

        private List<string> _GenerarRecomendaciones(
            Dictionary<BuiltInCategory, int> inv,
            ModelAnalysisReport analysis)
        {
            // Each rule below is independent, so several warnings can be added for one project, in
            // this fixed order.
            var recs = new List<string>();

            // An empty inventory means no scanned category had a counted element, or every
            // category query failed.
            if (inv.Count == 0)
                recs.Add("El proyecto no contiene elementos detectables. Se recomenda modelar al menos una seccion antes de crear vistas.");

            // Uses the tier computed in Analyze, and recomputes the total only to print it with
            // thousands separators.
            if (analysis.Complexity == ComplexityTier.Enterprise)
                recs.Add($"Proyecto de complejidad ENTERPRISE ({inv.Values.Sum():N0} elementos). " +
                         "Se recomienda dividir la creacion en lotes por disciplina para evitar timeouts.");

            // Each of these pairs warns when one category is present and a related one is absent,
            // using the same presence test as the preset decisions.
            if (Has(inv, BuiltInCategory.OST_Walls) && !Has(inv, BuiltInCategory.OST_Floors))
                recs.Add("Se detectaron muros pero ningun piso. Las plantas y cortes estaran incompletos.");

            // Rebar presence is what enables the reinforcement presets in _DecidirPlantillas, so
            // this warning explains why they are missing.
            if ((Has(inv, BuiltInCategory.OST_StructuralColumns) || Has(inv, BuiltInCategory.OST_StructuralFraming)) &&
                !Has(inv, BuiltInCategory.OST_Rebar))
                recs.Add("Se detectaron columnas/vigas estructurales pero no armaduras. No se proponen vistas de refuerzo.");

            // Matches the rule that diffuser presets need air terminals.
            if (Has(inv, BuiltInCategory.OST_DuctCurves) && !Has(inv, BuiltInCategory.OST_DuctTerminal))
                recs.Add("Se detectaron ductos pero no terminales de aire. No se proponen vistas de difusores.");

            if (Has(inv, BuiltInCategory.OST_PipeCurves) && !Has(inv, BuiltInCategory.OST_PlumbingFixtures))
                recs.Add("Se detectaron tuberias pero no aparatos sanitarios. Las vistas de aparatos estaran incompletas.");

            // Both this rule and the ceiling rule below can fire together when lighting fixtures
            // are missing.
            if (Has(inv, BuiltInCategory.OST_ElectricalEquipment) && !Has(inv, BuiltInCategory.OST_LightingFixtures))
                recs.Add("Se detectaron equipos electricos pero no luminarias. Las vistas de iluminacion estaran incompletas.");

            if (Has(inv, BuiltInCategory.OST_Ceilings) && !Has(inv, BuiltInCategory.OST_LightingFixtures))
                recs.Add("Se detectaron cielorrasos pero no luminarias. Los cielorrasos reflejados no mostraran iluminacion.");

            // Reads the HasLinks and IsWorkshared values that Analyze set before calling this
            // method.
            if (analysis.IsWorkshared && !analysis.HasLinks)
                recs.Add("Proyecto workshared sin vinculos. Vincular arquitectura/estructura facilitaria las vistas de coordinacion.");

            // The limit is strict: exactly 500 families gives no warning.
            if (analysis.LoadedFamilyCount > 500)
                recs.Add($"Hay {analysis.LoadedFamilyCount} familias cargadas. La creacion podria ser lenta; considere purgar familias no usadas.");

            // Uses the placed-room count, not the OST_Rooms entry in the inventory.
            if (analysis.RoomCount > 0 && !Has(inv, BuiltInCategory.OST_Ceilings))
                recs.Add("Se detectaron habitaciones pero no cielorrasos. Los planos de acabados estaran incompletos.");

            // Example: a single active level with 1500 counted elements triggers this warning,
            // while 2 levels or 1000 elements do not.
            if (analysis.ActiveLevelCount <= 1 && inv.Values.Sum() > 1000)
                recs.Add("Pocos niveles pero alta densidad de elementos. Verifique que los elementos esten asociados a niveles.");

            // Only reports that design options exist. Nothing in the decision logic changes
            // because of them.
            if (analysis.HasDesignOptions)
                recs.Add("El proyecto contiene opciones de diseno. Las plantillas se crean sobre el documento principal.");

            // Example: 3 phases triggers the message; 1 or 2 do not, and neither does the fallback
            // value of 1.
            if (analysis.PhaseCount > 2)
                recs.Add($"Proyecto con {analysis.PhaseCount} fases. Las plantillas se crean para visualizacion general (todas las fases).");

            return recs;
        }

        /// <summary>
        /// LOGICA DE DECISION EVIDENCE-BASED.
        /// Cada plantilla tiene una condicion explicita. Si la categoria no existe,
        /// la plantilla NO se recomienda. Esto evita proponer todas las plantillas cuando
        /// solo hay arquitectura basica.
        /// </summary>
        private List<TemplatePreset> _DecidirPlantillas(
            Dictionary<BuiltInCategory, int> inv,
            int nivelesActivos,
            int habitaciones,
            int tiposVigas,
            int tiposColumnas)
        {
            // Presets are appended in a fixed order: architecture, structure, mechanical,
            // electrical, plumbing, coordination, presentation.
            var decided = new List<TemplatePreset>();

            // Indicadores especificos por categoria
            bool hasWalls = Has(inv, BuiltInCategory.OST_Walls);
            bool hasFloors = Has(inv, BuiltInCategory.OST_Floors);
            bool hasDoors = Has(inv, BuiltInCategory.OST_Doors);
            bool hasWindows = Has(inv, BuiltInCategory.OST_Windows);
            bool hasRoofs = Has(inv, BuiltInCategory.OST_Roofs);
            bool hasCeilings = Has(inv, BuiltInCategory.OST_Ceilings);
            bool hasStairs = Has(inv, BuiltInCategory.OST_Stairs);
            bool hasRamps = Has(inv, BuiltInCategory.OST_Ramps);
            bool hasCurtains = Has(inv, BuiltInCategory.OST_CurtainWallPanels);
            bool hasMullions = Has(inv, BuiltInCategory.OST_CurtainWallMullions);
            bool hasFurniture = Has(inv, BuiltInCategory.OST_Furniture);
            bool hasCasework = Has(inv, BuiltInCategory.OST_Casework);

            // Structural indicators; rebar and anchors refine the structural presets but do not
            // enable the discipline on their own.
            bool hasFraming = Has(inv, BuiltInCategory.OST_StructuralFraming);
            bool hasColumns = Has(inv, BuiltInCategory.OST_StructuralColumns);
            bool hasFoundation = Has(inv, BuiltInCategory.OST_StructuralFoundation);
            bool hasRebar = Has(inv, BuiltInCategory.OST_Rebar);
            bool hasAnchors = Has(inv, BuiltInCategory.OST_StructConnectionAnchors);

            bool hasDucts = Has(inv, BuiltInCategory.OST_DuctCurves);
            bool hasDuctFittings = Has(inv, BuiltInCategory.OST_DuctFitting);
            bool hasFlexDucts = Has(inv, BuiltInCategory.OST_FlexDuctCurves);
            bool hasMechEquip = Has(inv, BuiltInCategory.OST_MechanicalEquipment);
            bool hasDuctTerm = Has(inv, BuiltInCategory.OST_DuctTerminal);

            bool hasElecEquip = Has(inv, BuiltInCategory.OST_ElectricalEquipment);
            bool hasConduits = Has(inv, BuiltInCategory.OST_Conduit);
            bool hasConduitFittings = Has(inv, BuiltInCategory.OST_ConduitFitting);
            bool hasCableTray = Has(inv, BuiltInCategory.OST_CableTray);
            bool hasTrayFittings = Has(inv, BuiltInCategory.OST_CableTrayFitting);
            bool hasElecFix = Has(inv, BuiltInCategory.OST_ElectricalFixtures);
            bool hasLightFix = Has(inv, BuiltInCategory.OST_LightingFixtures);
            bool hasLightDev = Has(inv, BuiltInCategory.OST_LightingDevices);
            bool hasDataDev = Has(inv, BuiltInCategory.OST_DataDevices);
            bool hasCommDev = Has(inv, BuiltInCategory.OST_CommunicationDevices);
            bool hasFireAlarm = Has(inv, BuiltInCategory.OST_FireAlarmDevices);

            bool hasPipes = Has(inv, BuiltInCategory.OST_PipeCurves);
            bool hasPlumFix = Has(inv, BuiltInCategory.OST_PlumbingFixtures);
            bool hasSprinklers = Has(inv, BuiltInCategory.OST_Sprinklers);
            bool hasPipeFittings = Has(inv, BuiltInCategory.OST_PipeFitting);
            bool hasPipeAccessories = Has(inv, BuiltInCategory.OST_PipeAccessory);
            bool hasFlexPipes = Has(inv, BuiltInCategory.OST_FlexPipeCurves);

            // Areas and masses are used only for area, diagram and artistic presets. They never
            // enable a discipline.
            bool hasAreas = Has(inv, BuiltInCategory.OST_Areas);
            bool hasMass = Has(inv, BuiltInCategory.OST_Mass);
            // Room presence comes from the count of rooms with an area, not from the inventory
            // entry.
            bool hasRooms = habitaciones > 0;

            // Reglas de disciplina
            bool archOK = hasWalls || hasFloors || hasRoofs || hasDoors || hasWindows;
            // Example: a project with only rebar, or with only stairs and ceilings for
            // architecture, gets no presets for that discipline, because none of these categories
            // enables it.
            bool structOK = hasColumns || hasFraming || hasFoundation;
            // Duct fittings and duct accessories alone do not enable mechanical.
            bool mechOK = hasDucts || hasMechEquip || hasDuctTerm || hasFlexDucts;
            // Lighting devices, cable tray fittings and conduit fittings do not enable electrical
            // on their own, even though they are tested inside the block.
            bool elecOK = hasCableTray || hasConduits || hasElecEquip || hasLightFix || hasElecFix || hasFireAlarm || hasDataDev || hasCommDev;
            // Pipe fittings and pipe accessories alone do not enable plumbing.
            bool plumOK = hasPipes || hasPlumFix || hasSprinklers || hasFlexPipes;
            bool anyMEP = mechOK || elecOK || plumOK;
            // A facade means openings or curtain panels; it gates exterior elevations and
            // walkthroughs.
            bool hasFacade = hasWindows || hasDoors || hasCurtains;
            // Interior evidence can come from rooms alone, so a model with rooms but no furniture
            // still counts as having an interior.
            bool hasInterior = hasFurniture || hasCasework || hasRooms;

            // ===== ARQUITECTURA =====
            if (archOK)
            {
                // Plantas base (siempre el primero, comun a todos)
                decided.Add(TemplatePreset.ARQ_FloorPlan_Schematic);
                // Schematic and construction plans, the architectural section and two 3D views are
                // added whenever architecture is enabled, with no other condition.
                decided.Add(TemplatePreset.ARQ_FloorPlan_Construction);
                if (hasDoors && hasWindows)
                    decided.Add(TemplatePreset.ARQ_FloorPlan_SchematicColor);
                if (hasFurniture || hasCurtains || hasCasework)
                    decided.Add(TemplatePreset.ARQ_FloorPlan_Realistic);
                if (hasFurniture || hasCasework)
                    decided.Add(TemplatePreset.ARQ_FloorPlan_Furniture);
                // && binds tighter than ||, so this is (ceilings and floors) or rooms: rooms alone
                // are enough for the finishes plan.
                if (hasCeilings && hasFloors || hasRooms)
                    decided.Add(TemplatePreset.ARQ_FloorPlan_Finishes);

                // Elevaciones
                if (hasFacade)
                {
                    decided.Add(TemplatePreset.ARQ_Elevation_Exterior_Schematic);
                    decided.Add(TemplatePreset.ARQ_Elevation_Exterior_Materials);
                }
                // Read as curtains or (windows and more than 10 windows). For example, 8 windows
                // without curtain panels add nothing, while 11 windows add the preset.
                if (hasCurtains || hasWindows && CountByCategory(inv, BuiltInCategory.OST_Windows) > 10)
                    decided.Add(TemplatePreset.ARQ_Elevation_Exterior_Realistic);
                if (hasInterior)
                {
                    decided.Add(TemplatePreset.ARQ_Elevation_Interior_Technical);
                    if (hasFurniture) decided.Add(TemplatePreset.ARQ_Elevation_Interior_Furniture);
                    if (hasCeilings || hasFloors) decided.Add(TemplatePreset.ARQ_Elevation_Interior_Finishes);
                }

                // Secciones
                decided.Add(TemplatePreset.ARQ_Section_Architectural);
                // Limits on active levels: more than 2 adds the schematic section, and more than 3
                // (or any stairs) adds the detailed section.
                if (nivelesActivos > 2) decided.Add(TemplatePreset.ARQ_Section_Schematic);
                if (hasStairs || hasRamps || hasCurtains)
                    decided.Add(TemplatePreset.ARQ_Section_Construction);
                if (nivelesActivos > 3 || hasStairs)
                    decided.Add(TemplatePreset.ARQ_Section_Detailed);

                // Constructivo
                if (hasStairs || hasCurtains || hasRoofs)
                    decided.Add(TemplatePreset.ARQ_Detail_Constructive);
                if (hasCurtains || hasMullions)
                    decided.Add(TemplatePreset.ARQ_Detail_Assembly);
                if (hasCeilings || hasFloors)
                    decided.Add(TemplatePreset.ARQ_Detail_Finish);

                // Areas
                if (hasAreas || hasRooms)
                {
                    // Usable and gross area plans need areas or rooms. The rental plan needs real
                    // Area elements.
                    decided.Add(TemplatePreset.ARQ_Area_Usable);
                    decided.Add(TemplatePreset.ARQ_Area_Gross);
                    if (hasAreas) decided.Add(TemplatePreset.ARQ_Area_Rental);
                }

                // Cielorrasos
                if (hasCeilings)
                {
                    // The reflected ceiling plan needs ceilings; the lighting and HVAC variants
                    // also need evidence from electrical or mechanical.
                    decided.Add(TemplatePreset.ARQ_Ceiling_Reflected);
                    if (hasLightFix) decided.Add(TemplatePreset.ARQ_Ceiling_Lighting);
                    // A cross-discipline rule: mechanical evidence adds an architectural ceiling
                    // preset, but only when architecture is also enabled.
                    if (mechOK) decided.Add(TemplatePreset.ARQ_Ceiling_HVAC);
                }

                // 3D
                decided.Add(TemplatePreset.ARQ_3D_Isometric);
                decided.Add(TemplatePreset.ARQ_3D_Exterior);
                if (hasFurniture || hasCurtains || hasCasework)
                    decided.Add(TemplatePreset.ARQ_3D_Perspective);
                if (hasRooms && hasInterior)
                    decided.Add(TemplatePreset.ARQ_3D_Interior);
                // A section-box 3D view needs at least two active levels.
                if (nivelesActivos > 1)
                    decided.Add(TemplatePreset.ARQ_3D_SectionBox);

                // Walkthrough
                if (hasRoofs && hasFacade)
                    decided.Add(TemplatePreset.ARQ_Walkthrough_Exterior);
                // Interior walkthroughs need at least two active levels and at least one room with
                // an area.
                if (nivelesActivos >= 2 && hasRooms)
                    decided.Add(TemplatePreset.ARQ_Walkthrough_Interior);
                if (hasInterior && hasFacade)
                    decided.Add(TemplatePreset.ARQ_Walkthrough_Marketing);
            }

            // ===== ESTRUCTURAL =====
            if (structOK)
            {
                // Each structural category enables its own plan; anchors or foundations enable the
                // anchor plan.
                if (hasFoundation) decided.Add(TemplatePreset.EST_FloorPlan_Foundation);
                if (hasFraming) decided.Add(TemplatePreset.EST_FloorPlan_Framing);
                if (hasRebar) decided.Add(TemplatePreset.EST_FloorPlan_Reinforcement);
                if (hasAnchors || hasFoundation) decided.Add(TemplatePreset.EST_FloorPlan_Anchor);

                if (hasColumns || hasFraming)
                    decided.Add(TemplatePreset.EST_Elevation_Frame);
                // Braced elevations and connection details need both columns and framing.
                if (hasColumns && hasFraming)
                    decided.Add(TemplatePreset.EST_Elevation_Brace);
                if (hasRebar) decided.Add(TemplatePreset.EST_Elevation_Reinforcement);

                // The general section and the full 3D view are always added when structure is
                // enabled.
                decided.Add(TemplatePreset.EST_Section_General);
                if (hasFoundation) decided.Add(TemplatePreset.EST_Section_Foundation);
                // Needs at least two distinct framing types, taken from _CategoriaElementos.
                if (hasFraming && tiposVigas > 1)
                    decided.Add(TemplatePreset.EST_Section_Beam);
                if (hasColumns && tiposColumnas > 1)
                    decided.Add(TemplatePreset.EST_Section_Column);

                if (hasColumns && hasFraming)
                    decided.Add(TemplatePreset.EST_Detail_Connection);
                if (hasRebar) decided.Add(TemplatePreset.EST_Detail_Reinforcement);
                if (hasFoundation) decided.Add(TemplatePreset.EST_Detail_Foundation);
                if (hasAnchors)
                    decided.Add(TemplatePreset.EST_Detail_Anchor);

                decided.Add(TemplatePreset.EST_3D_Full);
                if (hasFraming) decided.Add(TemplatePreset.EST_3D_Framing);
                if (hasFoundation) decided.Add(TemplatePreset.EST_3D_Foundation);
                if (hasRebar) decided.Add(TemplatePreset.EST_3D_Reinforcement);

                // The structural walkthrough needs columns, framing and more than 2 active levels.
                if (hasColumns && hasFraming && nivelesActivos > 2)
                    decided.Add(TemplatePreset.EST_Walkthrough_Structure);
            }

            // ===== MECANICO =====
            if (mechOK)
            {
                // Rigid or flexible ducts add the supply and return plans.
                if (hasDucts || hasFlexDucts)
                {
                    decided.Add(TemplatePreset.MEC_FloorPlan_Supply);
                    decided.Add(TemplatePreset.MEC_FloorPlan_Return);
                    // Example: 51 duct segments, or any flex duct, add the exhaust plan; 50 rigid
                    // ducts with no flex duct do not.
                    if (CountByCategory(inv, BuiltInCategory.OST_DuctCurves) > 50 || hasFlexDucts)
                        decided.Add(TemplatePreset.MEC_FloorPlan_Exhaust);
                }
                if (hasMechEquip)
                    decided.Add(TemplatePreset.MEC_FloorPlan_Equipment);
                // Pipes add a mechanical piping plan as well as the plumbing presets when both
                // disciplines are present.
                if (hasPipes && mechOK) decided.Add(TemplatePreset.MEC_FloorPlan_Piping);

                if (hasMechEquip) decided.Add(TemplatePreset.MEC_Elevation_Equipment);
                if (hasDucts || hasFlexDucts) decided.Add(TemplatePreset.MEC_Elevation_Duct);

                // The general mechanical section and full 3D view are always added once mechanical
                // is enabled.
                decided.Add(TemplatePreset.MEC_Section_General);
                if (nivelesActivos > 2 && hasDucts) decided.Add(TemplatePreset.MEC_Section_Riser);
                // The mechanical room section needs more than 3 pieces of equipment; the
                // mechanical room walkthrough further down needs more than 5.
                if (hasMechEquip && CountByCategory(inv, BuiltInCategory.OST_MechanicalEquipment) > 3)
                    decided.Add(TemplatePreset.MEC_Section_Mechanical_Room);

                if (hasDucts || hasDuctFittings)
                    decided.Add(TemplatePreset.MEC_Detail_Connection);
                if (hasMechEquip) decided.Add(TemplatePreset.MEC_Detail_Equipment);
                // Diffuser presets need both air terminals and ceilings; this condition also gates
                // the two ceiling presets below.
                if (hasDuctTerm && hasCeilings) decided.Add(TemplatePreset.MEC_Detail_Diffuser);
                if (hasDuctTerm && hasCeilings)
                {
                    decided.Add(TemplatePreset.MEC_Ceiling_Diffusers);
                    decided.Add(TemplatePreset.MEC_Ceiling_Distribution);
                }

                decided.Add(TemplatePreset.MEC_3D_Full);
                if (hasDucts || hasFlexDucts) decided.Add(TemplatePreset.MEC_3D_Ducts);
                if (hasMechEquip) decided.Add(TemplatePreset.MEC_3D_Equipment);
                if (hasMechEquip && CountByCategory(inv, BuiltInCategory.OST_MechanicalEquipment) > 5)
                    decided.Add(TemplatePreset.MEC_Walkthrough_MechanicalRoom);
            }

            // ===== ELECTRICO =====
            if (elecOK)
            {
                // Lighting fixtures or lighting devices add the lighting plan, although devices
                // alone do not enable electrical.
                if (hasLightFix || hasLightDev)
                    decided.Add(TemplatePreset.ELE_FloorPlan_Lighting);
                if (hasElecFix || hasElecEquip)
                    decided.Add(TemplatePreset.ELE_FloorPlan_Power);
                if (hasCableTray || hasConduits || hasDataDev || hasCommDev)
                    decided.Add(TemplatePreset.ELE_FloorPlan_LowVoltage);
                if (hasFireAlarm) decided.Add(TemplatePreset.ELE_FloorPlan_FireAlarm);
                // Grounding plans need more than 20 conduit elements.
                if (hasConduits && CountByCategory(inv, BuiltInCategory.OST_Conduit) > 20)
                    decided.Add(TemplatePreset.ELE_FloorPlan_Grounding);

                if (hasElecEquip) decided.Add(TemplatePreset.ELE_Elevation_Panel);
                if (hasCableTray || hasTrayFittings)
                    decided.Add(TemplatePreset.ELE_Elevation_TrayRouting);

                // The general electrical section and full 3D view are always added once electrical
                // is enabled.
                decided.Add(TemplatePreset.ELE_Section_General);
                // Risers need more than 2 active levels and either cable trays or conduits.
                if (nivelesActivos > 2 && (hasCableTray || hasConduits))
                    decided.Add(TemplatePreset.ELE_Section_Riser);
                if (hasElecEquip && CountByCategory(inv, BuiltInCategory.OST_ElectricalEquipment) > 3)
                    decided.Add(TemplatePreset.ELE_Section_ElectricalRoom);

                if (hasElecEquip) decided.Add(TemplatePreset.ELE_Detail_Panel);
                if (hasCableTray || hasConduits || hasConduitFittings)
                    decided.Add(TemplatePreset.ELE_Detail_Connection);
                if (hasLightFix) decided.Add(TemplatePreset.ELE_Detail_Fixture);
                if (hasLightFix && hasCeilings)
                    decided.Add(TemplatePreset.ELE_Ceiling_Lighting);
                // Emergency ceiling presets need lighting fixtures, ceilings and fire alarm
                // devices all together.
                if (hasLightFix && hasCeilings && hasFireAlarm)
                    decided.Add(TemplatePreset.ELE_Ceiling_Emergency);

                decided.Add(TemplatePreset.ELE_3D_Full);
                if (hasLightFix) decided.Add(TemplatePreset.ELE_3D_Lighting);
                if (hasCableTray) decided.Add(TemplatePreset.ELE_3D_CableTrays);
                // Electrical room presets use counts of electrical equipment: more than 3 for the
                // section, more than 5 for the walkthrough.
                if (hasElecEquip && CountByCategory(inv, BuiltInCategory.OST_ElectricalEquipment) > 5)
                    decided.Add(TemplatePreset.ELE_Walkthrough_ElectricalRoom);
            }

            // ===== PLOMERIA =====
            if (plumOK)
            {
                // Pipes add cold water, hot water and drainage plans all at once, because pipe
                // systems are not told apart here.
                if (hasPipes)
                {
                    decided.Add(TemplatePreset.SAN_FloorPlan_ColdWater);
                    decided.Add(TemplatePreset.SAN_FloorPlan_HotWater);
                    decided.Add(TemplatePreset.SAN_FloorPlan_Drainage);
                }
                if (hasPlumFix) decided.Add(TemplatePreset.SAN_FloorPlan_Fixtures);
                // The gas plan depends only on having more than 30 pipe segments.
                if (hasPipes && CountByCategory(inv, BuiltInCategory.OST_PipeCurves) > 30)
                    decided.Add(TemplatePreset.SAN_FloorPlan_Gas);
                if (hasSprinklers) decided.Add(TemplatePreset.SAN_FloorPlan_FireProtection);

                if (hasPipes && nivelesActivos > 1)
                    decided.Add(TemplatePreset.SAN_Elevation_Riser);
                // Mechanical equipment adds a plumbing equipment elevation when plumbing is
                // enabled.
                if (hasPipeAccessories || hasMechEquip)
                    decided.Add(TemplatePreset.SAN_Elevation_Equipment);

                // The general plumbing section and full 3D view are always added once plumbing is
                // enabled.
                decided.Add(TemplatePreset.SAN_Section_General);
                if (hasPipes && nivelesActivos > 2)
                    decided.Add(TemplatePreset.SAN_Section_Riser);
                // Pump room presets count pipe accessories: more than 3 for the section, more than
                // 5 for the walkthrough.
                if (hasPipeAccessories && CountByCategory(inv, BuiltInCategory.OST_PipeAccessory) > 3)
                    decided.Add(TemplatePreset.SAN_Section_PumpRoom);

                if (hasPipes || hasPipeFittings)
                    decided.Add(TemplatePreset.SAN_Detail_Connection);
                if (hasPlumFix) decided.Add(TemplatePreset.SAN_Detail_Fixture);
                if (hasPipeAccessories)
                    decided.Add(TemplatePreset.SAN_Detail_Pump);

                if (hasPlumFix && hasCeilings)
                    decided.Add(TemplatePreset.SAN_Ceiling_Fixtures);

                decided.Add(TemplatePreset.SAN_3D_Full);
                if (hasPipes)
                {
                    decided.Add(TemplatePreset.SAN_3D_ColdWater);
                    decided.Add(TemplatePreset.SAN_3D_HotWater);
                    decided.Add(TemplatePreset.SAN_3D_Drainage);
                }
                if (hasPipeAccessories && CountByCategory(inv, BuiltInCategory.OST_PipeAccessory) > 5)
                    decided.Add(TemplatePreset.SAN_Walkthrough_PumpRoom);
            }

            // ===== COORDINACION =====
            // Se activa si hay varios servicios MEP, o estructura junto con algun servicio
            bool coordMixed = (mechOK && elecOK) || (mechOK && plumOK) || (elecOK && plumOK);
            // Coordination needs at least two MEP disciplines, or structure with at least one. For
            // example, structure and plumbing qualify; architecture and mechanical alone do not.
            if (anyMEP && (coordMixed || (structOK && anyMEP)))
            {
                // The all-trades plan, corridor section and three 3D coordination views are always
                // added once coordination applies.
                decided.Add(TemplatePreset.COORD_FloorPlan_AllTrades);
                if (hasCeilings) decided.Add(TemplatePreset.COORD_FloorPlan_Ceiling);
                // Foundations or pipes add the underground presets, both here and for the 3D view
                // below.
                if (hasFoundation || hasPipes)
                    decided.Add(TemplatePreset.COORD_FloorPlan_Underground);
                decided.Add(TemplatePreset.COORD_Section_Corridor);
                if (nivelesActivos > 2) decided.Add(TemplatePreset.COORD_Section_Shaft);
                if (hasMechEquip || hasElecEquip) decided.Add(TemplatePreset.COORD_Section_MechanicalRoom);
                // The full coordination elevation needs structure even when MEP disciplines alone
                // enabled coordination.
                if (structOK) decided.Add(TemplatePreset.COORD_Elevation_Full);

                decided.Add(TemplatePreset.COORD_3D_Clash);
                decided.Add(TemplatePreset.COORD_3D_AllTrades);
                decided.Add(TemplatePreset.COORD_3D_MEP);
                if (hasFoundation || hasPipes)
                    decided.Add(TemplatePreset.COORD_3D_Underground);

                if (hasCeilings && anyMEP) decided.Add(TemplatePreset.COORD_Walkthrough_Ceiling);
                if (hasMechEquip || hasElecEquip) decided.Add(TemplatePreset.COORD_Walkthrough_MEP);
            }

            // ===== PRESENTACION =====
            if (archOK)
            {
                // Presentation presets depend on architecture being enabled, just like the
                // architectural block; structure or MEP alone adds none.
                decided.Add(TemplatePreset.PRES_FloorPlan_Marketing);
                if (hasRooms) decided.Add(TemplatePreset.PRES_FloorPlan_Colored);
                // Diagram plans need masses or more than 3 active levels.
                if (hasMass || nivelesActivos > 3) decided.Add(TemplatePreset.PRES_FloorPlan_Diagram);
                if (structOK || hasCeilings)
                    decided.Add(TemplatePreset.PRES_FloorPlan_BlackWhite);

                if (hasFacade)
                {
                    decided.Add(TemplatePreset.PRES_Elevation_Realistic);
                    if (hasCurtains || hasMass) decided.Add(TemplatePreset.PRES_Elevation_Artistic);
                    if (hasRoofs) decided.Add(TemplatePreset.PRES_Elevation_Silhouette);
                }

                decided.Add(TemplatePreset.PRES_Section_Conceptual);
                if (hasInterior) decided.Add(TemplatePreset.PRES_Section_Artistic);
                if (nivelesActivos > 2) decided.Add(TemplatePreset.PRES_Section_Cutaway);

                decided.Add(TemplatePreset.PRES_3D_Render);
                if (hasMass || structOK) decided.Add(TemplatePreset.PRES_3D_Diagram);
                // The exploded 3D view needs structure and at least one MEP discipline.
                if (structOK && anyMEP) decided.Add(TemplatePreset.PRES_3D_Exploded);
                if (hasRooms && hasInterior)
                    decided.Add(TemplatePreset.PRES_3D_NightView);

                if (hasInterior && hasFacade)
                    decided.Add(TemplatePreset.PRES_Walkthrough_Marketing);
                // The cinematic walkthrough needs furniture, rooms and at least two active levels.
                if (hasFurniture && hasRooms && nivelesActivos >= 2)
                    decided.Add(TemplatePreset.PRES_Walkthrough_Cinematic);
                if (hasRooms && hasCeilings)
                    decided.Add(TemplatePreset.PRES_Walkthrough_VR);
            }

            // Distinct removes repeated presets, so each preset appears at most once in the
            // returned list.
            return decided.Distinct().ToList();
        }

        /// <summary>
        /// Presence means a key exists, and keys exist only for categories with a positive count in
        /// the scan.
        /// </summary>
        private static bool Has(Dictionary<BuiltInCategory, int> inv, BuiltInCategory cat) => inv.ContainsKey(cat);

        /// <summary>
        /// Returns 0 for missing categories, so threshold tests such as "&gt; 10" fail instead of
        /// throwing.
        /// </summary>
        private static int CountByCategory(Dictionary<BuiltInCategory, int> inv, BuiltInCategory cat)
        {
            return inv.TryGetValue(cat, out int v) ? v : 0;
        }
    }
}
