/*
 * Counts, for each level of a Revit document, how many primary design elements of each discipline
 * sit on it, and turns those counts into the levels that deserve a view. GetLevelCounts collects
 * the levels by elevation, walks every category in CategoriasPorDisciplina, finds each element's
 * level through a fixed list of level parameters and adds one to that level's tally for the
 * discipline. The result and an id-to-level map are cached on the instance, so later calls reuse
 * them and do not see later model changes. GetFilteredLevels and GetLevelsForDiscipline build on
 * that cache and return Level objects in elevation order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Models.ViewTemplates;
using Diagnostics2;
using ViewTemplateDefaults;

namespace App.BrickEdges
{
    /// <summary>
    /// Cuenta, por nivel, los elementos del modelo de cada disciplina y devuelve los
    /// niveles que merecen vista. El conteo se calcula una sola vez y queda en cache.
    /// </summary>
    public sealed class LevelViewCounter
    {
        private readonly Document _doc;
        /// <summary>
        /// Null until the first GetLevelCounts call; after that the same list instance is returned
        /// to every caller, so a change made by one caller is seen by all.
        /// </summary>
        private List<ConteoNivel> _cache;
        /// <summary>
        /// Filled in the same pass as the cache; GetFilteredLevels uses it to map each count back
        /// to its Level.
        /// </summary>
        private Dictionary<long, Level> _nivelesPorId;

        public LevelViewCounter(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(StringTable.GetString454());
        }

        /// <summary>Conteo por nivel y disciplina, ordenado por elevacion.</summary>
        public List<ConteoNivel> GetLevelCounts()
        {
            // Once the cache is set, counting never runs again for this instance.
            if (_cache != null) return _cache;

            var niveles = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();

            // Element ids are unique within a document, so ToDictionary gets no duplicate keys.
            _nivelesPorId = niveles.ToDictionary(l => ModelExtensions.ElementIdToLong(l.Id), l => l);

            // Every level gets an entry before counting starts, so a level with no elements still
            // appears in the result with zero counts.
            var conteos = niveles.ToDictionary(
                l => ModelExtensions.ElementIdToLong(l.Id),
                l => new ConteoNivel
                {
                    NivelId = ModelExtensions.ElementIdToLong(l.Id),
                    Nombre = l.Name ?? StringTable.DecodedString195(),
                    Elevacion = l.Elevation,
                });

            foreach (var par in CategoriasPorDisciplina)
            {
                foreach (var categoria in par.Value)
                {
                    // Each category has its own try, so a category that fails is logged and
                    // skipped while the remaining categories are still counted.
                    try
                    {
                        // Element types are excluded, and each instance must pass
                        // ElementFilter2.IsPrimaryDesignElement before it is counted.
                        var elementos = new FilteredElementCollector(_doc)
                            .OfCategory(categoria)
                            .WhereElementIsNotElementType()
                            .Where(ElementFilter2.IsPrimaryDesignElement);

                        foreach (var elemento in elementos)
                        {
                            long nivelId = ObtenerNivelId(elemento);
                            ConteoNivel conteo;
                            // Elements with no resolved level (0), or whose level id is not one of
                            // the collected levels, add nothing to any tally.
                            if (nivelId != 0L && conteos.TryGetValue(nivelId, out conteo))
                                conteo.Sumar(par.Key, 1);
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString455(), ex);
                    }
                }
            }

            // Sorted again by elevation because the dictionary's value order is not guaranteed.
            _cache = conteos.Values.OrderBy(c => c.Elevacion).ToList();
            return _cache;
        }

        /// <summary>Niveles del modelo cuyo conteo cumple el filtro.</summary>
        public List<Level> GetFilteredLevels(Func<ConteoNivel, bool> filtro)
        {
            var conteos = GetLevelCounts();
            // Guard for a missing map; GetLevelCounts fills it before it returns a result.
            if (_nivelesPorId == null) return new List<Level>();

            // The filter sees every level, including those with zero counts, and the result keeps
            // the elevation order of the cache.
            return conteos
                .Where(filtro)
                .Select(BuscarNivel)
                .Where(l => l != null)
                .ToList();
        }

        /// <summary>Niveles que merecen vista para la disciplina indicada.</summary>
        public List<Level> GetLevelsForDiscipline(TemplateDiscipline disciplina)
        {
            // NivelesConContenido.MereceVista decides, per level count, whether the discipline
            // gets a view there.
            return GetFilteredLevels(c => NivelesConContenido.MereceVista(c, disciplina));
        }

        /// <summary>Id del nivel al que pertenece el elemento; 0 si no se encuentra.</summary>
        private static long ObtenerNivelId(Element elemento)
        {
            // Parameters are tried in this order and the first one that holds a valid ElementId
            // wins; for example, a wall whose WALL_BASE_CONSTRAINT points to level 12345 returns
            // 12345 without reading the others.
            var parametros = new[]
            {
                BuiltInParameter.WALL_BASE_CONSTRAINT,
                BuiltInParameter.LEVEL_PARAM,
                BuiltInParameter.FAMILY_LEVEL_PARAM,
                BuiltInParameter.SCHEDULE_LEVEL_PARAM,
                BuiltInParameter.ROOF_BASE_LEVEL_PARAM,
                BuiltInParameter.RBS_START_LEVEL_PARAM,
                BuiltInParameter.STAIRS_BASE_LEVEL_PARAM,
                BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM,
            };

            foreach (var bip in parametros)
            {
                try
                {
                    var parametro = elemento.get_Parameter(bip);
                    // Skips parameters that the element lacks or that store something other than
                    // an element id.
                    if (parametro == null || parametro.StorageType != StorageType.ElementId) continue;

                    var id = parametro.AsElementId();
                    // The id is returned without checking that it belongs to a Level; ids that are
                    // not levels fail the lookup in GetLevelCounts, and the element is not
                    // counted.
                    if (id != null && id != ElementId.InvalidElementId)
                        return ModelExtensions.ElementIdToLong(id);
                }
                catch (Exception ex)
                {
                    // A read error on one parameter is logged and the next parameter is tried.
                    ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString456(), ex);
                }
            }
            // 0 signals that no level was found, and GetLevelCounts skips such elements.
            return 0L;
        }

        /// <summary>Categorias que se cuentan para cada disciplina.</summary>
        public static readonly Dictionary<TemplateDiscipline, BuiltInCategory[]> CategoriasPorDisciplina = new Dictionary<TemplateDiscipline, BuiltInCategory[]>
        {
            [TemplateDiscipline.Architecture] = new[]
            {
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
                BuiltInCategory.OST_Rooms,
            },
            [TemplateDiscipline.Structure] = new[]
            {
                BuiltInCategory.OST_StructuralColumns,
                BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_StructuralFoundation,
                BuiltInCategory.OST_Rebar,
                BuiltInCategory.OST_StructConnectionPlates,
                BuiltInCategory.OST_Coupler,
            },
            [TemplateDiscipline.Mechanical] = new[]
            {
                BuiltInCategory.OST_DuctCurves,
                BuiltInCategory.OST_DuctFitting,
                BuiltInCategory.OST_DuctAccessory,
                BuiltInCategory.OST_MechanicalEquipment,
                BuiltInCategory.OST_DuctTerminal,
                BuiltInCategory.OST_FlexDuctCurves,
            },
            [TemplateDiscipline.Electrical] = new[]
            {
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
            },
            [TemplateDiscipline.Plumbing] = new[]
            {
                BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_PipeAccessory,
                BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_Sprinklers,
                BuiltInCategory.OST_FlexPipeCurves,
            },
        };

        /// <summary>
        /// Returns null for ids missing from the map, and GetFilteredLevels drops those nulls.
        /// </summary>
        private Level BuscarNivel(ConteoNivel conteo)
        {
            Level nivel;
            return _nivelesPorId.TryGetValue(conteo.NivelId, out nivel) ? nivel : null;
        }
    }
}
