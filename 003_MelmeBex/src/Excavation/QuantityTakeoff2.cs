/*
 * Turns a Revit model into a phased 4D construction plan and moves that plan in and out of
 * exchange formats. ExtractElementLinks walks fixed model categories and gives each installed
 * element a construction phase, a level and a metric quantity. It also collects the footprints of
 * elements below the terrain, from which derived excavation and fill links are built.
 * BuildActivitiesFromLinks turns the links into one summary per level with chained phase
 * activities. BuildSimulationFrames, ApplyProgressSnapshot and ComputeEarnedValue then derive
 * daily states, progress and earned-value figures. CSV/MSPDI import and MSPDI/JSON/XLSX export
 * share the parsing and formatting helpers at the end, and every method works on the same
 * Project4D/Activity4D objects it is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using MelmeBex.Models.Planning4D;
using Diagnostics2;

namespace Excavation
{
    /// <summary>
    /// Planificación 4D: extracción de vínculos desde Revit, plan de actividades por
    /// nivel y fase, simulación diaria, valor ganado e importación/exportación.
    /// </summary>
    public static class QuantityTakeoff2
    {
        /// <summary>
        /// Revit's internal units are feet, square feet and cubic feet. These factors convert them
        /// to metres, square metres and cubic metres before any quantity, elevation or footprint is
        /// stored.
        /// </summary>
        private const double FT_TO_M = 0.3048;
        private const double SQFT_TO_SQM = 0.092903;
        private const double CUFT_TO_CUM = 0.0283168;
        /// <summary>
        /// Public constant; no code in this class reads it.
        /// </summary>
        public const string OrigenDerivado = "Derivado de la geometría de la cimentación";
        /// <summary>
        /// Density in kg/m³. MasaDeRefuerzo multiplies a volume in m³ by it, so rebar quantities
        /// come out in kilograms.
        /// </summary>
        private const double DENSIDAD_ACERO = 7850;

        // Tope de cálculos de volumen por geometría en un mismo escaneo.
        private const int TopeVolumenGeometrico = 400;
        /// <summary>
        /// Counts geometry-based volume calculations on the current thread. ExtractElementLinks
        /// resets it before each scan, and VolumenPorGeometria returns 0 once it reaches
        /// TopeVolumenGeometrico. Because it is ThreadStatic, scans running on different threads do
        /// not share the budget.
        /// </summary>
        [ThreadStatic] private static int _volumenesPorGeometria;

        /// <summary>
        /// Golden angle in degrees. Multiplying an index by it and taking the result modulo 360
        /// spreads successive hues around the colour wheel with little clustering.
        /// </summary>
        private const double AnguloDorado = 137.507764050038;

        /// <summary>
        /// Shared by SaveProject and LoadProject so that property names are written and read with
        /// the same camelCase policy; using different options on one side would leave properties
        /// unmatched on load.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOpts = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Substrings searched for in lowercased level names by ObtenerCotaTerreno. The first level
        /// whose name contains any of them sets the terrain elevation.
        /// </summary>
        private static readonly string[] NombresDeTerreno =
        {
            StringTable.GetCachedString1044(), StringTable.GetCachedString1045(), StringTable.GetCachedString1046(),
            StringTable.GetCachedString1047(), StringTable.GetCachedString1048(), StringTable.GetCachedString1049()
        };

        /// <summary>
        /// Parameter names tried in order by VolumenDeElemento after the built-in computed volume.
        /// </summary>
        private static readonly string[] NombresVolumen =
        {
            StringTable.GetCachedString1050(), StringTable.GetCachedString1051()
        };

        /// <summary>
        /// Level-bearing parameters tried in this order by ObtenerElementoNivel when an element has
        /// no LevelId. Only an id that resolves to a Level is accepted.
        /// </summary>
        private static readonly BuiltInParameter[] ParametrosDeNivel =
        {
            (BuiltInParameter)(-1001352),
            (BuiltInParameter)(-1002062),
            BuiltInParameter.WALL_BASE_CONSTRAINT,
            BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM,
            (BuiltInParameter)(-1001952)
        };

        /// <summary>
        /// Secuencia constructiva canónica (posición 0-based = orden de ejecución).
        /// </summary>
        public static readonly string[] SecuenciaConstructiva =
        {
            StringTable.GetCachedString852(),
            StringTable.GetCachedString833(),
            StringTable.GetCachedString853(),
            StringTable.GetCachedString845(),
            StringTable.GetCachedString847(),
            StringTable.GetCachedString848(),
            StringTable.GetCachedString850(),
            StringTable.GetCachedString849(),
            StringTable.GetCachedString846(),
            StringTable.GetCachedString839(),
            StringTable.GetCachedString837(),
            StringTable.GetCachedString867(),
            StringTable.GetCachedString841(),
            StringTable.GetCachedString842(),
            StringTable.GetCachedString843()
        };

        // ---------------------------------------------------------------
        //  1. EXTRACCIÓN DE REVIT → VÍNCULOS POR FASE
        // ---------------------------------------------------------------

        /// <summary>
        /// Recorre las categorías del plan, clasifica cada elemento en su fase y nivel,
        /// calcula su cantidad y añade los vínculos derivados de excavación y relleno.
        /// </summary>
        public static List<RevitElementLink> ExtractElementLinks(Document doc)
        {
            // Collects one link per accepted model element. The derived excavation/fill links are
            // appended at the end.
            var links = new List<RevitElementLink>();

            // Each entry pairs a Revit category with its base phase and base unit. The base phase
            // is stored as CategoryName, and ClasificarMampostería may refine it. The unit strings
            // drive CalcularCantidad: 836 reads volume, 834 area, 844 rebar mass.
            var categorias = new (BuiltInCategory Categoria, string Fase, string Unidad)[]
            {
                (BuiltInCategory.OST_Topography, StringTable.GetCachedString833(), StringTable.GetCachedString834()),
                (BuiltInCategory.OST_StructuralFoundation, StringTable.GetCachedString835(), StringTable.GetCachedString836()),
                (BuiltInCategory.OST_StructuralColumns, StringTable.GetCachedString837(), StringTable.GetCachedString836()),
                (BuiltInCategory.OST_StructuralFraming, StringTable.GetCachedString838(), StringTable.GetCachedString836()),
                (BuiltInCategory.OST_Walls, StringTable.GetCachedString839(), StringTable.GetCachedString834()),
                (BuiltInCategory.OST_Floors, StringTable.GetCachedString840(), StringTable.GetCachedString836()),
                (BuiltInCategory.OST_Stairs, StringTable.GetCachedString841(), StringTable.GetCachedString836()),
                (BuiltInCategory.OST_Roofs, StringTable.GetCachedString842(), StringTable.GetCachedString834()),
                (BuiltInCategory.OST_Rebar, StringTable.GetCachedString843(), StringTable.GetCachedString844())
            };

            // Elevation of every level in metres, keyed by id. It is used both for the terrain
            // elevation and to decide per element whether its level lies below the terrain.
            var niveles = new FilteredElementCollector(doc)
                .OfClass(typeof(Level)).Cast<Level>()
                .ToDictionary(n => n.Id, n => n.Elevation * FT_TO_M);
            // Computed once per scan. Every burial test and footprint depth below is measured
            // against this elevation.
            double cotaTerreno = ObtenerCotaTerreno(doc, niveles);

            // Huellas de los elementos enterrados, para derivar excavación y relleno.
            var huellas = new List<SpatialQuantity>();
            // Must run before any element is measured, otherwise the geometry budget left over
            // from an earlier scan on this thread would still apply.
            ReiniciarContadorVolumenes();

            foreach (var (categoria, faseBase, unidadBase) in categorias)
            {
                // WhereElementIsNotElementType keeps only placed instances, so type definitions
                // never become links.
                var colector = new FilteredElementCollector(doc)
                    .OfCategory(categoria)
                    .WhereElementIsNotElementType();

                foreach (Element elem in colector)
                {
                    // Elements without a category, from a secondary design option, or with a
                    // demolition phase set are skipped and produce no link.
                    if (elem.Category == null) continue;
                    if (!EsElementoInstaladoEnSitio(elem)) continue;

                    // Non-family elements such as system walls or floors keep the default family
                    // string; only their type name is looked up.
                    string familia = StringTable.DecodedString195();
                    string tipo = StringTable.DecodedString195();
                    if (elem is FamilyInstance inst)
                    {
                        familia = inst.Symbol?.Family?.Name ?? StringTable.DecodedString195();
                        tipo = inst.Symbol?.Name ?? StringTable.DecodedString195();
                    }
                    else
                    {
                        tipo = doc.GetElement(elem.GetTypeId())?.Name ?? StringTable.DecodedString195();
                    }

                    // The level may come from LevelId or from one of the ParametrosDeNivel. An
                    // element with no resolvable level keeps the default level name and elevation
                    // 0 and is never treated as buried.
                    ElementId idNivel = ObtenerElementoNivel(doc, elem);
                    string nivel = idNivel != ElementId.InvalidElementId
                        ? ((doc.GetElement(idNivel) as Level)?.Name ?? StringTable.DecodedString195())
                        : StringTable.DecodedString195();
                    double cotaNivel = 0;
                    bool conNivel = false;
                    if (idNivel != ElementId.InvalidElementId && niveles.TryGetValue(idNivel, out double cota))
                    {
                        cotaNivel = cota;
                        conNivel = true;
                    }
                    // Buried means the element's level lies more than 1 cm below the terrain. For
                    // example, a level at −3.2 m against a terrain at 0 is buried, while a level
                    // at −0.005 m is not.
                    bool esEnterrado = conNivel && cotaNivel < cotaTerreno - 0.01;

                    // The refined phase can move a buried element into an excavation-type phase,
                    // and that choice decides whether a footprint is collected below.
                    string fase = ClasificarMampostería(faseBase, familia, tipo, esEnterrado);
                    // Two phases are always measured by area, whatever unit the category started
                    // with.
                    string unidad = UsaUnidadDeArea(fase) ? StringTable.GetCachedString834() : unidadBase;
                    double cantidad = CalcularCantidad(elem, unidad);

                    // Only the four excavation-type phases contribute footprints. A footprint with
                    // zero area (no bounding box, or a flat X/Y extent) is dropped, so it adds
                    // nothing to the derived quantities.
                    if (EsFaseDeExcavacion(fase))
                    {
                        var huella = CalcularHuella(elem, cotaTerreno);
                        if (huella.AreaM2 > 0)
                        {
                            huella.Fase = fase;
                            huella.Nivel = nivel;
                            huella.CotaNivel = cotaNivel;
                            huellas.Add(huella);
                        }
                    }

                    // Quantities and elevations are rounded to three decimals here. Sums made
                    // later from these links therefore work on the rounded values.
                    links.Add(new RevitElementLink
                    {
                        ElementId = ModelExtensions.ElementIdToInt(elem.Id),
                        UniqueId = elem.UniqueId,
                        CategoryName = faseBase,
                        FamilyName = familia,
                        TypeName = tipo,
                        LevelName = nivel,
                        LevelElevation = Math.Round(cotaNivel, 3),
                        ConstructionPhase = fase,
                        Quantity = Math.Round(cantidad, 3),
                        QuantityUnit = unidad
                    });
                }
            }

            // Derived links are built after all model elements have been read, because they depend
            // on the full footprint list and on which phases the model already supplies.
            links.AddRange(ExtraerVinculosDelCasoDeNegocio(links, huellas));
            return links;
        }

        /// <summary>
        /// Cota del terreno de proyecto: el nivel cuyo nombre contiene un nombre de
        /// terreno; si no lo hay, 0 cuando existe un nivel en cota 0 y, si tampoco,
        /// la cota del nivel más bajo.
        /// </summary>
        private static double ObtenerCotaTerreno(Document doc, Dictionary<ElementId, double> niveles)
        {
            // With no levels at all the terrain is taken as elevation 0.
            if (niveles.Count == 0) return 0;

            // Iteration follows dictionary enumeration order, so if several level names match,
            // whichever comes first there wins. The level name is lowercased before the substring
            // test.
            foreach (var kv in niveles)
            {
                string nombre = (doc.GetElement(kv.Key) as Level)?.Name?.ToLowerInvariant() ?? StringTable.DecodedString195();
                foreach (string candidato in NombresDeTerreno)
                    if (nombre.Contains(candidato)) return kv.Value;
            }

            // A level within 1 cm of zero counts as being at zero. In that case the terrain is 0
            // even if lower levels exist. Otherwise the lowest level is used, so no level can be
            // counted as buried.
            var cercanasACero = niveles.Values.Where(c => Math.Abs(c) < 0.01).ToList();
            if (cercanasACero.Count > 0) return 0;
            return niveles.Values.Min();
        }

        /// <summary>
        /// Used by ExtractElementLinks to switch these phases to the area unit.
        /// </summary>
        private static bool UsaUnidadDeArea(string fase) =>
            fase == StringTable.GetCachedString845() || fase == StringTable.GetCachedString846();

        /// <summary>
        /// The phases ClasificarMampostería assigns to foundations and to buried framing, walls and
        /// columns. They decide footprint collection here and the excavation suffix on level
        /// summaries in BuildActivitiesFromLinks.
        /// </summary>
        private static bool EsFaseDeExcavacion(string fase) =>
            fase == StringTable.GetCachedString847()
            || fase == StringTable.GetCachedString848()
            || fase == StringTable.GetCachedString849()
            || fase == StringTable.GetCachedString850();

        /// <summary>
        /// Huella AABB del elemento (m²) y su profundidad bajo la cota del terreno.
        /// </summary>
        private static SpatialQuantity CalcularHuella(Element elem, double cotaTerreno)
        {
            // On any failure the empty footprint (area 0) is returned, and the caller then
            // discards it.
            var huella = new SpatialQuantity();
            try
            {
                // A null view requests the model bounding box. The footprint is therefore the
                // axis-aligned X/Y rectangle, not the true plan shape.
                var bb = elem.get_BoundingBox(null);
                if (bb == null) return huella;

                double ancho = (bb.Max.X - bb.Min.X) * FT_TO_M;
                double largo = (bb.Max.Y - bb.Min.Y) * FT_TO_M;
                double cotaInferior = bb.Min.Z * FT_TO_M;
                if (ancho <= 0 || largo <= 0) return huella;

                // Example: a box 2 ft by 3 ft gives 0.6096 m × 0.9144 m = 0.557 m².
                huella.AreaM2 = ancho * largo;
                // Depth is how far the box bottom lies below the terrain, clamped at 0. A bottom
                // at −10 ft (−3.048 m) under a terrain at 0 gives 3.048 m; a bottom above the
                // terrain gives 0.
                huella.ProfundidadM = Math.Max(0, cotaTerreno - cotaInferior);
                // The plan extents are kept in metres so that CalcularAreaEnvolvente can build one
                // rectangle around all footprints.
                huella.MinX = bb.Min.X * FT_TO_M;
                huella.MinY = bb.Min.Y * FT_TO_M;
                huella.MaxX = bb.Max.X * FT_TO_M;
                huella.MaxY = bb.Max.Y * FT_TO_M;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString815(), StringTable.GetCachedString851(), ex);
            }
            return huella;
        }

        /// <summary>
        /// Vínculos derivados de las huellas enterradas (sin elemento de Revit): uno de
        /// área envolvente, volúmenes por nivel y áreas de relleno por nivel. Sólo se
        /// añaden si el modelo no trae ya esas fases.
        /// </summary>
        private static List<RevitElementLink> ExtraerVinculosDelCasoDeNegocio(
            List<RevitElementLink> links,
            List<SpatialQuantity> huellas)
        {
            // Derived links have ElementId 0, so the simulation never shows or hides them as model
            // elements.
            var resultado = new List<RevitElementLink>();
            if (huellas.Count == 0) return resultado;

            // The phase check is case-insensitive, so a model that already supplies one of these
            // phases under any casing suppresses the matching derived link.
            var fasesExistentes = new HashSet<string>(links.Select(l => l.ConstructionPhase), StringComparer.OrdinalIgnoreCase);
            // The single overall area link is attached to the footprint with the lowest level
            // elevation.
            string nivelMasBajo = huellas.OrderBy(h => h.CotaNivel).First().Nivel;

            if (!fasesExistentes.Contains(StringTable.GetCachedString852()))
            {
                // One link covering the whole site area of the buried footprints. It is not split
                // per level.
                double area = CalcularAreaEnvolvente(huellas);
                if (area > 0)
                    resultado.Add(CrearVinculoDerivado(StringTable.GetCachedString852(), StringTable.GetCachedString834(),
                        area, nivelMasBajo, huellas.Min(h => h.CotaNivel)));
            }

            if (!fasesExistentes.Contains(StringTable.GetCachedString853()))
            {
                // Grouping is by level name and elevation together, so two levels that share a
                // name but differ in elevation produce separate links.
                foreach (var grupo in huellas.GroupBy(h => (h.Nivel, h.CotaNivel)))
                {
                    // Volume is the sum of area × depth over the group. Example: footprints of 4
                    // m² at 2 m depth and 6 m² at 1.5 m give 8 + 9 = 17 m³. Totals of 0.01 m³ or
                    // less are dropped.
                    double volumen = grupo.Sum(h => h.AreaM2 * h.ProfundidadM);
                    if (volumen > 0.01)
                        resultado.Add(CrearVinculoDerivado(StringTable.GetCachedString853(), StringTable.GetCachedString836(),
                            volumen, grupo.Key.Nivel, grupo.Key.CotaNivel));
                }
            }

            if (!fasesExistentes.Contains(StringTable.GetCachedString845()))
            {
                // Only footprints from the two foundation-derived excavation phases are used for
                // the fill areas. The wall and column excavation phases are left out.
                var enterradas = huellas.Where(h => h.Fase == StringTable.GetCachedString847() || h.Fase == StringTable.GetCachedString848());
                foreach (var grupo in enterradas.GroupBy(h => (h.Nivel, h.CotaNivel)))
                {
                    double area = grupo.Sum(h => h.AreaM2);
                    // Areas of 0.01 m² or less are dropped, the same threshold as for volumes.
                    if (area > 0.01)
                        resultado.Add(CrearVinculoDerivado(StringTable.GetCachedString845(), StringTable.GetCachedString834(),
                            area, grupo.Key.Nivel, grupo.Key.CotaNivel));
                }
            }

            return resultado;
        }

        /// <summary>
        /// Área del rectángulo que envuelve todas las huellas; si es nula, la suma de áreas.
        /// </summary>
        private static double CalcularAreaEnvolvente(List<SpatialQuantity> huellas)
        {
            // Example: footprints (0,0)–(2,2) and (5,0)–(6,3) give a 6 × 3 = 18 m² envelope,
            // larger than their 4 + 3 = 7 m² sum. The envelope includes the gaps between
            // footprints.
            double minX = huellas.Min(h => h.MinX);
            double minY = huellas.Min(h => h.MinY);
            double maxX = huellas.Max(h => h.MaxX);
            double maxY = huellas.Max(h => h.MaxY);
            double area = (maxX - minX) * (maxY - minY);
            // If the envelope degenerates to zero or negative area, the plain sum of footprint
            // areas is used instead.
            return area > 0 ? area : huellas.Sum(h => h.AreaM2);
        }

        /// <summary>
        /// Derived links carry ElementId 0, the default UniqueId and family, and the derived-origin
        /// category, with the phase repeated as the type name. BuildActivitiesFromLinks uses
        /// ElementId ≤ 0 to mark an activity whose links are all derived.
        /// </summary>
        private static RevitElementLink CrearVinculoDerivado(string fase, string unidad, double cantidad, string nivel, double cota) =>
            new RevitElementLink
            {
                ElementId = 0,
                UniqueId = StringTable.DecodedString195(),
                CategoryName = StringTable.GetCachedString854(),
                FamilyName = StringTable.DecodedString195(),
                TypeName = fase,
                LevelName = nivel,
                LevelElevation = Math.Round(cota, 3),
                ConstructionPhase = fase,
                Quantity = Math.Round(cantidad, 3),
                QuantityUnit = unidad
            };

        /// <summary>
        /// Fase de construcción a partir de la fase base de la categoría, la familia/tipo
        /// y si el elemento está por debajo del terreno.
        /// </summary>
        private static string ClasificarMampostería(string faseBase, string familia, string tipo, bool enterrado)
        {
            // Family and type are joined and lowercased once, so the keyword tests below match
            // either name regardless of case.
            string texto = (familia + StringTable.DecodedString199() + tipo).ToLowerInvariant();

            // Topography is never reclassified.
            if (faseBase == StringTable.GetCachedString833()) return StringTable.GetCachedString833();

            // Foundations are always reclassified into an excavation-type phase, whether buried or
            // not. The keyword tests pick one of three, and the first match wins.
            if (faseBase == StringTable.GetCachedString835())
            {
                if (texto.Contains(StringTable.GetCachedString855()) || texto.Contains(StringTable.GetCachedString856()))
                    return StringTable.GetCachedString849();
                if (texto.Contains(StringTable.GetCachedString857()) || texto.Contains(StringTable.GetCachedString858()))
                    return StringTable.GetCachedString848();
                return StringTable.GetCachedString847();
            }

            // A floor above the terrain goes to the phase also used for above-ground framing. A
            // buried floor is split by keywords into two area-measured phases and falls back to
            // the first when nothing matches.
            if (faseBase == StringTable.GetCachedString840())
            {
                if (!enterrado) return StringTable.GetCachedString867();
                if (texto.Contains(StringTable.GetCachedString859()) || texto.Contains(StringTable.GetCachedString860())
                    || texto.Contains(StringTable.GetCachedString861()) || texto.Contains(StringTable.GetCachedString862()))
                    return StringTable.GetCachedString845();
                if (texto.Contains(StringTable.GetCachedString863()) || texto.Contains(StringTable.GetCachedString864())
                    || texto.Contains(StringTable.GetCachedString865()) || texto.Contains(StringTable.GetCachedString866()))
                    return StringTable.GetCachedString846();
                return StringTable.GetCachedString845();
            }

            // Framing, walls and columns switch to their own excavation-type phase only when
            // buried; otherwise each keeps or maps to its above-ground phase.
            if (faseBase == StringTable.GetCachedString838())
                return enterrado ? StringTable.GetCachedString848() : StringTable.GetCachedString867();
            if (faseBase == StringTable.GetCachedString839())
                return enterrado ? StringTable.GetCachedString849() : StringTable.GetCachedString839();
            if (faseBase == StringTable.GetCachedString837())
                return enterrado ? StringTable.GetCachedString850() : StringTable.GetCachedString837();

            if (faseBase == StringTable.GetCachedString842()) return StringTable.GetCachedString842();
            if (faseBase == StringTable.GetCachedString841()) return StringTable.GetCachedString841();
            if (faseBase == StringTable.GetCachedString843()) return StringTable.GetCachedString843();
            // Any base phase not listed passes through unchanged.
            return faseBase;
        }

        /// <summary>
        /// Cantidad en la unidad de la fase: volumen (m³), área (m²), longitud (m) o
        /// masa de refuerzo (kg). 1 para otras unidades o si falla la lectura.
        /// </summary>
        private static double CalcularCantidad(Element elem, string unidad)
        {
            // Any exception thrown while reading parameters or geometry yields 1, the same value
            // as an unrecognised unit. One such element therefore counts as a single unit, not as
            // zero.
            try
            {
                if (unidad == StringTable.GetCachedString836())
                    return VolumenDeElemento(elem);
                if (unidad == StringTable.GetCachedString834())
                    return LeerParametro(elem, BuiltInParameter.HOST_AREA_COMPUTED) * SQFT_TO_SQM;
                // The parameter read is in feet and converted to metres.
                if (unidad == StringTable.GetCachedString868())
                    return LeerParametro(elem, (BuiltInParameter)(-1001375)) * FT_TO_M;
                if (unidad == StringTable.GetCachedString844())
                    return MasaDeRefuerzo(elem);
                return 1;
            }
            catch { return 1; }
        }

        /// <summary>
        /// Called once at the start of ExtractElementLinks.
        /// </summary>
        private static void ReiniciarContadorVolumenes() => _volumenesPorGeometria = 0;

        /// <summary>
        /// Volumen (m³): parámetro calculado, luego parámetros de volumen por nombre y,
        /// por último, la geometría sólida.
        /// </summary>
        private static double VolumenDeElemento(Element elem)
        {
            // Fallback order: the built-in computed volume, then the named parameters if they are
            // positive Double values, then solid geometry. Only the last step uses up the geometry
            // budget.
            double pies3 = LeerParametro(elem, BuiltInParameter.HOST_VOLUME_COMPUTED);
            if (pies3 > 0) return pies3 * CUFT_TO_CUM;

            foreach (string nombre in NombresVolumen)
            {
                var p2 = elem.LookupParameter(nombre);
                if (p2 != null && p2.HasValue && p2.StorageType == StorageType.Double && p2.AsDouble() > 0)
                    return p2.AsDouble() * CUFT_TO_CUM;
            }
            return VolumenPorGeometria(elem);
        }

        /// <summary>
        /// Volumen (m³) sumando los sólidos directos y los de instancias embebidas.
        /// Limitado por TopeVolumenGeometrico en cada escaneo.
        /// </summary>
        private static double VolumenPorGeometria(Element elem)
        {
            // After TopeVolumenGeometrico calls on this thread in the current scan, further
            // elements without a volume parameter get 0 instead of being measured.
            if (_volumenesPorGeometria >= TopeVolumenGeometrico)
                return 0;

            // The counter is incremented before the attempt, so failed or empty geometry reads
            // also use up the budget.
            _volumenesPorGeometria++;
            try
            {
                // References and non-visible objects are not requested, because only solid volumes
                // are read.
                var opciones = new Options
                {
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = false
                };

                GeometryElement geometria = elem.get_Geometry(opciones);
                if (geometria == null) return 0;

                double volumenPies = 0;
                // Solids directly in the element and solids one level inside a GeometryInstance
                // are summed; nested instances deeper than that are not descended into.
                // Zero-volume solids are skipped.
                foreach (GeometryObject obj in geometria)
                {
                    if (obj is Solid solid && solid.Volume > 0)
                    {
                        volumenPies += solid.Volume;
                        continue;
                    }
                    if (obj is GeometryInstance instancia)
                    {
                        foreach (GeometryObject sub in instancia.GetInstanceGeometry())
                        {
                            if (sub is Solid s && s.Volume > 0) volumenPies += s.Volume;
                        }
                    }
                }
                return volumenPies * CUFT_TO_CUM;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString815(), StringTable.GetCachedString869(), ex);
                return 0;
            }
        }

        /// <summary>
        /// Masa de refuerzo (kg): longitud × sección circular del diámetro × densidad del acero.
        /// </summary>
        private static double MasaDeRefuerzo(Element elem)
        {
            // Returns 0 when the length or diameter parameter is missing or non-positive; both are
            // converted from feet to metres.
            double largo = LeerParametro(elem, (BuiltInParameter)(-1017005)) * FT_TO_M;
            if (largo <= 0) return 0;

            double diametro = LeerParametro(elem, (BuiltInParameter)(-1017000)) * FT_TO_M;
            if (diametro <= 0) return 0;

            // Example: a 16 mm bar (0.016 m) has a section of π·0.016²/4 = 0.000201 m². Over 10 m
            // that is 0.00201 m³, which at 7850 kg/m³ gives about 15.8 kg.
            double seccion = Math.PI * diametro * diametro / 4.0;
            return largo * seccion * DENSIDAD_ACERO;
        }

        /// <summary>
        /// Nivel del elemento: LevelId o, si no lo tiene, el primer parámetro de nivel válido.
        /// </summary>
        private static ElementId ObtenerElementoNivel(Document doc, Element elem)
        {
            try
            {
                // A valid LevelId takes precedence over every parameter in ParametrosDeNivel.
                if (elem.LevelId != null && elem.LevelId != ElementId.InvalidElementId) return elem.LevelId;

                foreach (BuiltInParameter bip in ParametrosDeNivel)
                {
                    Parameter p = elem.get_Parameter(bip);
                    if (p == null || !p.HasValue || p.StorageType != StorageType.ElementId) continue;

                    ElementId id = p.AsElementId();
                    // An id is accepted only if it resolves to a Level, so parameters that point
                    // at other elements are skipped.
                    if (id != ElementId.InvalidElementId && doc.GetElement(id) is Level) return id;
                }
            }
            catch (Exception ex)
            {
                // After logging, the method still returns the invalid id, and the element is
                // handled like one with no level.
                ErrorLogger.LogException(StringTable.GetString815(), StringTable.GetCachedString870(), ex);
            }
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Sólo elementos válidos, de la opción de diseño principal y no demolidos.
        /// </summary>
        private static bool EsElementoInstaladoEnSitio(Element elem)
        {
            // An element that has been deleted or otherwise invalidated fails IsValidObject and is
            // excluded before any of its properties are read.
            if (elem == null || !elem.IsValidObject) return false;

            var opcionDiseño = elem.DesignOption;
            // Elements with no design option belong to the main model and are kept. Only those in
            // a non-primary option are excluded.
            if (opcionDiseño != null && !opcionDiseño.IsPrimary) return false;

            var faseDemolicion = elem.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
            // Any element with a demolition phase set is excluded, whatever that phase is.
            if (faseDemolicion != null && faseDemolicion.HasValue
                && faseDemolicion.AsElementId() != ElementId.InvalidElementId)
                return false;

            return true;
        }

        /// <summary>
        /// Returns the raw value in Revit internal units, or 0 when the parameter is absent or has
        /// no value. Callers convert the units and treat 0 as "no data".
        /// </summary>
        private static double LeerParametro(Element elem, BuiltInParameter bip)
        {
            Parameter p = elem.get_Parameter(bip);
            return p != null && p.HasValue ? p.AsDouble() : 0;
        }

        /// <summary>
        /// Keyed by base phase only. BuildActivitiesFromLinks first maps derived phases through
        /// FaseBaseParaColor; any other phase gets the final default colour.
        /// </summary>
        private static string ColorPorFase(string fase)
        {
            if (fase == StringTable.GetCachedString833()) return StringTable.GetCachedString871();
            if (fase == StringTable.GetCachedString835()) return StringTable.GetCachedString872();
            if (fase == StringTable.GetCachedString837()) return StringTable.GetCachedString873();
            if (fase == StringTable.GetCachedString839()) return StringTable.GetCachedString874();
            if (fase == StringTable.GetCachedString838()) return StringTable.GetCachedString875();
            if (fase == StringTable.GetCachedString840()) return StringTable.GetCachedString876();
            if (fase == StringTable.GetCachedString841()) return StringTable.GetCachedString877();
            if (fase == StringTable.GetCachedString843()) return StringTable.GetCachedString878();
            if (fase == StringTable.GetCachedString842()) return StringTable.GetCachedString879();
            return StringTable.GetCachedString880();
        }

        // ---------------------------------------------------------------
        //  2. IMPORTACIÓN DE ACTIVIDADES (CSV / MSPDI XML)
        // ---------------------------------------------------------------

        /// <summary>Lee actividades de un CSV (separador tabulador, punto y coma o coma).</summary>
        public static List<Activity4D> LoadActivitiesFromCsv(string rutaArchivo)
        {
            // A file with only a header, or nothing at all, yields an empty list.
            var actividades = new List<Activity4D>();
            string[] lineas = File.ReadAllLines(rutaArchivo, Encoding.UTF8);
            if (lineas.Length < 2) return actividades;

            // The delimiter is chosen from the header line alone: tab first, then semicolon, then
            // comma. Data rows are split with the same character, with no handling of quotes
            // around separators.
            char separador = lineas[0].Contains('\t') ? '\t' : lineas[0].Contains(';') ? ';' : ',';
            // Header names are trimmed and lowercased once, and BuscarColumna then matches aliases
            // against them case-insensitively by substring.
            string[] cabecera = lineas[0].Split(separador).Select(h => h.Trim().ToLowerInvariant()).ToArray();

            // Each column is located by trying several aliases. A column that is not found gives
            // −1, and LeerCelda then returns the default string, which the parsers turn into
            // Today, 0 or an empty code.
            int colCodigo = BuscarColumna(cabecera, StringTable.GetCachedString881(), StringTable.GetCachedString882(),
                StringTable.GetCachedString883(), StringTable.GetCachedString884());
            int colNombre = BuscarColumna(cabecera, StringTable.GetCachedString885(), StringTable.GetCachedString886(),
                StringTable.GetCachedString887(), StringTable.GetCachedString888(), StringTable.GetCachedString889(),
                StringTable.GetCachedString890());
            int colInicio = BuscarColumna(cabecera, StringTable.GetCachedString891(), StringTable.GetCachedString892(),
                StringTable.GetCachedString893(), StringTable.GetCachedString894(), StringTable.GetCachedString895());
            int colFin = BuscarColumna(cabecera, StringTable.GetCachedString896(), StringTable.GetCachedString897(),
                StringTable.GetCachedString898(), StringTable.GetCachedString899(), StringTable.GetCachedString900());
            int colDuracion = BuscarColumna(cabecera, StringTable.GetCachedString901(), StringTable.GetCachedString902(),
                StringTable.GetCachedString903(), StringTable.GetCachedString904(), StringTable.GetCachedString905());
            int colAvance = BuscarColumna(cabecera, StringTable.GetCachedString906(), StringTable.GetCachedString907(),
                StringTable.GetCachedString908(), StringTable.GetCachedString909(), StringTable.GetCachedString910());
            int colPredecesoras = BuscarColumna(cabecera, StringTable.GetCachedString913(), StringTable.GetCachedString914(),
                StringTable.GetCachedString915());
            int colCosto = BuscarColumna(cabecera, StringTable.GetCachedString916(), StringTable.GetCachedString917(),
                StringTable.GetCachedString918());

            // Ids are assigned in file order starting at 1, and blank lines do not use up an id.
            // Predecessor numbers in the file must follow this same numbering to point at the
            // intended rows.
            int id = 1;
            foreach (string linea in lineas.Skip(1))
            {
                // Whitespace-only rows are skipped entirely.
                if (string.IsNullOrWhiteSpace(linea)) continue;

                string[] celdas = linea.Split(separador);
                var act = new Activity4D
                {
                    Id = id++,
                    Code = LeerCelda(celdas, colCodigo),
                    Name = LeerCelda(celdas, colNombre),
                    PlannedStart = ParsearFecha(LeerCelda(celdas, colInicio)),
                    PlannedEnd = ParsearFecha(LeerCelda(celdas, colFin)),
                    PlannedDurationDays = ParsearEntero(LeerCelda(celdas, colDuracion)),
                    ActualProgress = ParsearDecimal(LeerCelda(celdas, colAvance)),
                    TotalCost = ParsearDecimal(LeerCelda(celdas, colCosto)),
                    WBSLevel = NivelWbsDesdeCodigo(LeerCelda(celdas, colCodigo))
                };

                string predecesoras = LeerCelda(celdas, colPredecesoras);
                if (!string.IsNullOrEmpty(predecesoras))
                {
                    // Several predecessors may be listed in one cell, separated by commas or
                    // semicolons. With a comma-delimited file a comma inside the cell has already
                    // split the row.
                    foreach (string parte in predecesoras.Split(',', ';'))
                    {
                        string token = parte.Trim();
                        if (string.IsNullOrEmpty(token)) continue;

                        var dep = new Dependency();
                        // The leading digits form the predecessor id, and the rest of the token,
                        // uppercased, selects the link type by prefix. A token that does not start
                        // with a digit is ignored, and an unrecognised suffix gives
                        // finish-to-start. No lag is read from CSV.
                        string digitos = new string(token.TakeWhile(c => char.IsDigit(c)).ToArray());
                        if (int.TryParse(digitos, out int predId))
                        {
                            dep.PredecessorId = predId;
                            string sufijo = token.Substring(digitos.Length).ToUpperInvariant();
                            dep.Type = sufijo.StartsWith(StringTable.GetCachedString919()) ? DependencyType.SS
                                : sufijo.StartsWith(StringTable.GetCachedString920()) ? DependencyType.FF
                                : sufijo.StartsWith(StringTable.GetCachedString921()) ? DependencyType.SF
                                : DependencyType.FS;
                            act.Predecessors.Add(dep);
                        }
                    }
                }
                actividades.Add(act);
            }
            return actividades;
        }

        /// <summary>Lee actividades de un XML MSPDI (Microsoft Project).</summary>
        public static List<Activity4D> LoadActivitiesFromXml(string rutaArchivo)
        {
            var actividades = new List<Activity4D>();
            // With XmlResolver set to null, the document loads without fetching external resources
            // referenced by it.
            var documento = new System.Xml.XmlDocument { XmlResolver = null };
            documento.Load(rutaArchivo);
            var ns = new System.Xml.XmlNamespaceManager(documento.NameTable);
            System.Xml.XmlElement raiz = documento.DocumentElement;
            if (raiz == null) return actividades;

            // When the root has a namespace, it is registered under a prefix and every XPath below
            // is built with that prefix. Without one, the unprefixed paths are used, so the same
            // code reads both kinds of file.
            if (!string.IsNullOrEmpty(raiz.NamespaceURI)) ns.AddNamespace(StringTable.GetCachedString922(), raiz.NamespaceURI);
            string prefijo = ns.HasNamespace(StringTable.GetCachedString922()) ? StringTable.GetCachedString923() : StringTable.DecodedString195();

            System.Xml.XmlNodeList tareas = documento.SelectNodes(StringTable.GetCachedString924() + prefijo + StringTable.GetCachedString925(), ns);
            if (tareas == null) return actividades;

            foreach (System.Xml.XmlNode tarea in tareas)
            {
                string uid = tarea.SelectSingleNode(prefijo + StringTable.GetCachedString926(), ns)?.InnerText;
                string nombre = tarea.SelectSingleNode(prefijo + StringTable.GetCachedString927(), ns)?.InnerText;
                string inicio = tarea.SelectSingleNode(prefijo + StringTable.GetCachedString928(), ns)?.InnerText;
                string fin = tarea.SelectSingleNode(prefijo + StringTable.GetCachedString929(), ns)?.InnerText;
                string avance = tarea.SelectSingleNode(prefijo + StringTable.GetCachedString931(), ns)?.InnerText;
                string wbs = tarea.SelectSingleNode(prefijo + StringTable.GetCachedString932(), ns)?.InnerText;
                string resumen = tarea.SelectSingleNode(prefijo + StringTable.GetCachedString933(), ns)?.InnerText;
                // Tasks without a name are skipped. Their UIDs can still be referenced by other
                // tasks' predecessor links.
                if (string.IsNullOrEmpty(nombre)) continue;

                var act = new Activity4D
                {
                    Id = ParsearEntero(uid),
                    Code = wbs ?? StringTable.DecodedString195(),
                    Name = nombre,
                    PlannedStart = ParsearFecha(inicio),
                    PlannedEnd = ParsearFecha(fin),
                    ActualProgress = ParsearDecimal(avance),
                    WBSLevel = NivelWbsDesdeCodigo(wbs ?? StringTable.DecodedString195()),
                    Type = resumen == StringTable.GetCachedString934() ? ActivityType.Summary : ActivityType.Construction
                };
                // Duration is the number of whole calendar days between start and finish,
                // truncated. Without a later finish it stays at its default.
                if (act.PlannedEnd > act.PlannedStart)
                    act.PlannedDurationDays = (int)(act.PlannedEnd - act.PlannedStart).TotalDays;

                System.Xml.XmlNodeList enlaces = tarea.SelectNodes(prefijo + StringTable.GetCachedString935(), ns);
                if (enlaces != null)
                {
                    foreach (System.Xml.XmlNode enlace in enlaces)
                    {
                        string predUid = enlace.SelectSingleNode(prefijo + StringTable.GetCachedString936(), ns)?.InnerText;
                        string tipo = enlace.SelectSingleNode(prefijo + StringTable.GetCachedString937(), ns)?.InnerText;
                        string retraso = enlace.SelectSingleNode(prefijo + StringTable.GetCachedString938(), ns)?.InnerText;
                        if (!int.TryParse(predUid, out int predId)) continue;

                        // Lag is divided by 4800, the same factor ExportProjectXml multiplies by,
                        // so whole days round-trip. Integer division truncates: 9600 gives 2, 7000
                        // gives 1.
                        var dep = new Dependency
                        {
                            PredecessorId = predId,
                            LagDays = int.TryParse(retraso, out int lag) ? lag / 4800 : 0
                        };
                        // An unrecognised link type string falls back to finish-to-start, matching
                        // the default of FormatoTipoDependencia on export.
                        if (tipo == StringTable.GetCachedString939()) dep.Type = DependencyType.FF;
                        else if (tipo == StringTable.GetCachedString934()) dep.Type = DependencyType.FS;
                        else if (tipo == StringTable.GetCachedString940()) dep.Type = DependencyType.SF;
                        else if (tipo == StringTable.GetCachedString941()) dep.Type = DependencyType.SS;
                        else dep.Type = DependencyType.FS;
                        act.Predecessors.Add(dep);
                    }
                }

                string costo = tarea.SelectSingleNode(prefijo + StringTable.GetCachedString942(), ns)?.InnerText;
                // Costs are read as whole integers and divided by 100. For example, 123456 becomes
                // 1234.56, the inverse of FormatoCentavos.
                if (long.TryParse(costo, NumberStyles.Any, CultureInfo.InvariantCulture, out long centavos))
                    act.TotalCost = centavos / 100.0;
                string costoReal = tarea.SelectSingleNode(prefijo + StringTable.GetCachedString943(), ns)?.InnerText;
                if (long.TryParse(costoReal, NumberStyles.Any, CultureInfo.InvariantCulture, out long centavosReales))
                    act.ActualCost = centavosReales / 100.0;
                string nivelWbs = tarea.SelectSingleNode(prefijo + StringTable.GetCachedString944(), ns)?.InnerText;
                // An explicit positive outline level overrides the level derived from the WBS
                // code.
                if (int.TryParse(nivelWbs, out int nivel) && nivel > 0)
                    act.WBSLevel = nivel;

                actividades.Add(act);
            }

            // Parents are assigned only after all tasks are read, because the assignment walks the
            // whole list in file order.
            AsignarPadresPorNivelWbs(actividades);
            return actividades;
        }

        /// <summary>Asigna a cada actividad como padre la última actividad del nivel WBS superior.</summary>
        private static void AsignarPadresPorNivelWbs(List<Activity4D> actividades)
        {
            // Maps each WBS level to the id of the most recently seen activity at that level.
            var ultimoPorNivel = new Dictionary<int, int>();
            foreach (Activity4D act in actividades)
            {
                // Levels below 1 are treated as 1, so those activities never get a parent.
                int nivel = Math.Max(1, act.WBSLevel);
                // Example: levels 1, 2, 3, 2 for ids A, B, C, D give B→A, C→B and D→A. If a level
                // is skipped (1 followed by 3), the level-3 activity finds no level-2 entry and
                // gets a null parent.
                act.ParentId = ultimoPorNivel.TryGetValue(nivel - 1, out int padre) ? padre : (int?)null;
                ultimoPorNivel[nivel] = act.Id;
                // Entries deeper than the current level are cleared, so a later deep activity
                // cannot attach to a branch that has already closed.
                foreach (int k in ultimoPorNivel.Keys.Where(k => k > nivel).ToList())
                    ultimoPorNivel.Remove(k);
            }
        }

        // ---------------------------------------------------------------
        //  3. IO DEL MODELO 4D
        // ---------------------------------------------------------------

        /// <summary>Persiste el proyecto 4D como JSON</summary>
        public static void SaveProject(Project4D proyecto, string rutaArchivo)
        {
            // The modification time is stamped on the caller's object itself, before it is
            // serialised.
            proyecto.ModifiedDate = DateTime.Now;
            string json = JsonSerializer.Serialize(proyecto, _jsonOpts);
            File.WriteAllText(rutaArchivo, json, Encoding.UTF8);
        }

        /// <summary>Carga un proyecto 4D desde JSON</summary>
        public static Project4D LoadProject(string rutaArchivo)
        {
            string json = File.ReadAllText(rutaArchivo, Encoding.UTF8);
            // A JSON literal null deserialises to null and is replaced by an empty project.
            // Malformed JSON or a missing file throws.
            return JsonSerializer.Deserialize<Project4D>(json, _jsonOpts) ?? new Project4D();
        }

        // ---------------------------------------------------------------
        //  4. PALETA, CALENDARIO Y AJUSTE DE PLAZO
        // ---------------------------------------------------------------

        /// <summary>Color distinto por índice, repartido con el ángulo dorado</summary>
        public static string GetActivityColor(int indice)
        {
            // Example: index 1 gives hue 137.5°, saturation 0.70 and value 0.54; index 3 gives hue
            // 52.5°, saturation 0.58 and value 0.54. Saturation cycles over three steps and value
            // over two, so neighbouring indexes also differ in tone.
            double hue = (indice * AnguloDorado) % 360;
            double sat = 0.58 + (indice % 3) * 0.12;
            double val = 0.44 + (indice % 2) * 0.10;
            return Hsv(hue, sat, val);
        }

        private static string Hsv(double h, double s, double v)
        {
            // Chroma is computed with the (1 − |2v − 1|)·s form. Example for index 0 (h 0, s 0.58,
            // v 0.44): c = 0.88 × 0.58 = 0.5104, x = 0 and m = 0.1848.
            double c = (1 - Math.Abs(2 * v - 1)) * s;
            double x = c * (1 - Math.Abs((h / 60.0) % 2 - 1));
            double m = v - c / 2;
            double r, g, b;
            // The hue sector decides which channel gets c, which gets x and which gets 0. A hue of
            // 360 or more falls into the last branch.
            if (h < 60) { r = c; g = x; b = 0; }
            else if (h < 120) { r = x; g = c; b = 0; }
            else if (h < 180) { r = 0; g = c; b = x; }
            else if (h < 240) { r = 0; g = x; b = c; }
            else if (h < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            // Each channel is scaled to 0–255 and rounded. For index 0 this gives 177, 47, 47,
            // which are then passed to the format string.
            return string.Format(StringTable.GetCachedString945(),
                (int)Math.Round((r + m) * 255), (int)Math.Round((g + m) * 255), (int)Math.Round((b + m) * 255));
        }

        /// <summary>Asigna color a todas las actividades (color fijo para las de resumen)</summary>
        public static void AssignActivityColors(Project4D proyecto)
        {
            if (proyecto?.Activities == null) return;
            // Only non-summary activities advance the index, so palette colours stay consecutive
            // however many summaries are interleaved.
            int idx = 0;
            foreach (Activity4D act in proyecto.Activities)
            {
                act.Color = act.Type == ActivityType.Summary ? StringTable.GetCachedString872() : GetActivityColor(idx++);
            }
        }

        /// <summary>Día del proyecto (1…N) para una fecha, respetando el calendario</summary>
        public static int GetWorkingDayNumber(Project4D proyecto, DateTime fecha)
        {
            // Adds 1 to ProjectScheduler.CountWorkingDays so that the result is a 1-based day
            // number. FitScheduleToDeadline compares values on this scale.
            return ProjectScheduler.CountWorkingDays(proyecto.ProjectStart, fecha, proyecto.Calendar) + 1;
        }

        /// <summary>
        /// Recalcula el cronograma y, mientras supere la fecha límite, reduce
        /// proporcionalmente la duración de cada actividad aumentando sus cuadrillas
        /// (hasta 8 intentos).
        /// </summary>
        public static (bool Fits, int ScaledDuration, int MaxDuration) FitScheduleToDeadline(
            Project4D project, DateTime fechaLimite)
        {
            // The deadline is converted to a working-day number on the same scale as the scheduled
            // finish. A limit of zero or less returns a failed fit without scheduling.
            int limite = GetWorkingDayNumber(project, fechaLimite);
            var activities = project.Activities
                .Where(a => a.Type != ActivityType.Summary)
                .ToList();
            if (activities.Count == 0 || limite <= 0) return (false, 0, Math.Max(0, limite));

            int scaledDuration = 0;
            // Each pass reschedules the current durations. If the finish still lies past the
            // limit, every non-summary duration is divided by the overrun ratio. Durations and
            // crews are changed on the project's own activities and stay changed even when the fit
            // fails.
            for (int intento = 0; intento < 8; intento++)
            {
                var resultado = ProjectScheduler.Schedule(project);
                scaledDuration = ProjectScheduler.CountWorkingDays(project.ProjectStart, resultado.FinDeProyecto, project.Calendar) + 1;
                if (scaledDuration <= limite) return (true, scaledDuration, limite);

                // Example: a finish on day 120 with a limit of 100 gives a factor of 1.2. A 10-day
                // activity becomes floor(8.33) = 8 days, and 2 crews become 2 × 10 / 8 = 2.5.
                double factor = (double)scaledDuration / (double)limite;
                bool modified = false;
                foreach (var activity in activities)
                {
                    // Durations never drop below 1 day. Flooring can shorten short activities by a
                    // whole day even when the overrun is small.
                    int nextDuration = Math.Max(1, (int)Math.Floor(activity.PlannedDurationDays / factor));
                    if (nextDuration == activity.PlannedDurationDays) continue;

                    // Crews are scaled by old/new duration to keep the crew-days roughly constant.
                    // They must be updated before PlannedDurationDays, which the formula reads.
                    activity.Crews = Math.Round(activity.Crews * activity.PlannedDurationDays / nextDuration, 2);
                    activity.PlannedDurationDays = nextDuration;
                    modified = true;
                }

                // When no duration changed (all already at the minimum, or the factor too small to
                // move any floor), another pass would give the same schedule, so the loop ends
                // early.
                if (!modified) break;
            }

            return (scaledDuration <= limite, scaledDuration, limite);
        }

        // ---------------------------------------------------------------
        //  5. AVANCE, VALOR GANADO Y SIMULACIÓN
        // ---------------------------------------------------------------

        /// <summary>
        /// Copia el avance de un cuadro de simulación a las actividades y recalcula
        /// las de resumen (media ponderada por costo).
        /// </summary>
        public static void ApplyProgressSnapshot(Project4D proyecto, SimulationFrame frame)
        {
            if (proyecto?.Activities == null || frame?.ActivityStates == null) return;

            // ToDictionary throws on duplicate activity ids. States whose ActivityId is not in the
            // project are skipped.
            var porId = proyecto.Activities.ToDictionary(a => a.Id);
            foreach (ActivitySnapshot estado in frame.ActivityStates)
            {
                if (!porId.TryGetValue(estado.ActivityId, out Activity4D act)) continue;

                // Progress is in percent, and planned and actual are both set to the frame's
                // value. Actual cost accrues linearly: for example, 40% of 2500 gives 1000.
                act.PlannedProgress = estado.Progress;
                act.ActualProgress = estado.Progress;
                act.ActualCost = Math.Round(act.TotalCost * estado.Progress / 100.0, 2);
                // Actual dates are copied from the planned ones: a start once any progress exists,
                // and a finish at 99.999% or more, which tolerates rounding just under 100.
                act.ActualStart = estado.Progress > 0 ? act.PlannedStart : (DateTime?)null;
                act.ActualEnd = estado.Progress >= 99.999 ? act.PlannedEnd : (DateTime?)null;
            }

            // This step runs after all leaf activities are updated, so summaries aggregate the new
            // values. Only direct children (ParentId match) are counted; summaries run from last to
            // first, so a nested summary is updated before the parent listed ahead of it.
            foreach (Activity4D resumen in proyecto.Activities.Where(a => a.Type == ActivityType.Summary).Reverse())
            {
                var hijas = proyecto.Activities.Where(a => a.ParentId == resumen.Id).ToList();
                if (hijas.Count == 0) continue;

                double costoTotal = hijas.Sum(a => a.TotalCost);
                // Progress is weighted by cost. Example: children costing 100 at 50% and 300 at
                // 100% give (5000 + 30000) / 400 = 87.5%. If the children have no cost, the plain
                // average is used.
                resumen.ActualProgress = costoTotal > 0
                    ? hijas.Sum(a => a.TotalCost * a.ActualProgress) / costoTotal
                    : hijas.Average(a => a.ActualProgress);
                resumen.PlannedProgress = resumen.ActualProgress;
                resumen.ActualCost = Math.Round(hijas.Sum(a => a.ActualCost), 2);
            }
        }

        /// <summary>Pone a cero el avance y los costos reales de todas las actividades</summary>
        public static void ResetProgress(Project4D proyecto)
        {
            if (proyecto?.Activities == null) return;
            foreach (Activity4D act in proyecto.Activities)
            {
                act.PlannedProgress = 0;
                act.ActualProgress = 0;
                act.ActualCost = 0;
                act.ActualStart = null;
                act.ActualEnd = null;
            }
        }

        /// <summary>Indicadores de valor ganado (BAC, AC, EV, PV, CPI, SPI, EAC...)</summary>
        public static BudgetSummary ComputeEarnedValue(Project4D proyecto)
        {
            var kpis = new BudgetSummary
            {
                Currency = proyecto.CurrencySymbol
            };
            var acts = proyecto.Activities
                .Where(a => a.Type != ActivityType.Summary)
                .ToList();

            // An explicit project budget takes precedence. Otherwise the budget at completion is
            // the sum of activity costs. Summaries are excluded throughout to avoid counting costs
            // twice.
            kpis.TotalBudget = proyecto.TotalBudget > 0 ? proyecto.TotalBudget : acts.Sum(a => a.TotalCost);
            kpis.TotalActualCost = acts.Sum(a => a.ActualCost);
            // Earned and planned value weight each activity's cost by its actual or planned
            // percentage.
            kpis.EarnedValue = acts.Sum(a => a.TotalCost * a.ActualProgress / 100.0);
            kpis.PlannedValue = acts.Sum(a => a.TotalCost * a.PlannedProgress / 100.0);
            kpis.TotalPlannedCost = kpis.PlannedValue;
            kpis.CostVariance = kpis.EarnedValue - kpis.TotalActualCost;
            // CPI and SPI default to 1 when their denominator is zero, meaning on target rather
            // than undefined.
            kpis.CPI = kpis.TotalActualCost > 0 ? kpis.EarnedValue / kpis.TotalActualCost : 1;
            kpis.SPI = kpis.PlannedValue > 0 ? kpis.EarnedValue / kpis.PlannedValue : 1;
            // Example: a budget of 1000 with EV 400 and AC 500 gives CPI 0.8, EAC 1250 and ETC
            // 750.
            kpis.EstimateAtCompletion = kpis.CPI > 0 ? kpis.TotalBudget / kpis.CPI : kpis.TotalBudget;
            kpis.EstimateToComplete = kpis.EstimateAtCompletion - kpis.TotalActualCost;

            // Overall progress is weighted by planned duration, not by cost, so it can differ from
            // the earned-value ratio. Example: 10 days at 100% plus 30 days at 0% give 25%.
            int totalWeightedDuration = acts.Sum(a => a.PlannedDurationDays);
            kpis.OverallPlannedProgress = totalWeightedDuration > 0 ? acts.Sum(a => a.PlannedProgress * a.PlannedDurationDays) / totalWeightedDuration : 0;
            kpis.OverallActualProgress = totalWeightedDuration > 0 ? acts.Sum(a => a.ActualProgress * a.PlannedDurationDays) / totalWeightedDuration : 0;

            // Costs are grouped by the first space-separated word of the activity name.
            foreach (var grp in acts.GroupBy(a => a.Name.Split(' ').FirstOrDefault() ?? StringTable.CachedText8000()))
                kpis.CostByCategory[grp.Key] = grp.Sum(a => a.TotalCost);

            kpis.DelayedActivities = acts.Count(a => a.IsDelayed);
            kpis.OnTimeActivities = acts.Count(a => !a.IsDelayed && a.ActualProgress > 0);
            // An activity counts as not started only if it has zero progress and no actual start.
            // These counters can overlap, because IsDelayed is not excluded from the not-started
            // or completed counts.
            kpis.NotStartedActivities = acts.Count(a => a.ActualProgress == 0 && !a.ActualStart.HasValue);
            kpis.CompletedActivities = acts.Count(a => a.ActualProgress >= 100);
            return kpis;
        }

        /// <summary>
        /// Un cuadro por día laborable entre el inicio y el fin del proyecto (6 meses
        /// si el fin no es posterior) con el estado, avance y elementos visibles de cada actividad.
        /// </summary>
        public static List<SimulationFrame> BuildSimulationFrames(Project4D proyecto)
        {
            var frames = new List<SimulationFrame>();
            var tareas = proyecto.Activities.Where(a => a.Type != ActivityType.Summary).ToList();
            // Without non-summary activities no frames are produced.
            if (tareas.Count == 0) return frames;

            DateTime inicio = proyecto.ProjectStart;
            DateTime fin = proyecto.ProjectEnd;
            // A finish not later than the start is replaced by the start plus six months, so the
            // simulation still covers a span.
            if (fin <= inicio) fin = inicio.AddMonths(6);
            double rango = (fin - inicio).TotalDays;
            if (rango <= 0) return frames;

            // Steps one calendar day at a time, inclusive of the finish, and keeps the time of day
            // of ProjectStart. Non-working days and holidays produce no frame at all.
            for (DateTime fecha = inicio; fecha <= fin; fecha = fecha.AddDays(1))
            {
                if (!DentroDeHorario(fecha, proyecto.Calendar)) continue;

                var frame = new SimulationFrame
                {
                    SimulationDate = fecha,
                    ActivityStates = new List<ActivitySnapshot>()
                };

                foreach (Activity4D act in tareas)
                {
                    var estado = new ActivitySnapshot { ActivityId = act.Id, ActivityName = act.Name };

                    // Before the planned start, all linked model elements are hidden. From the
                    // planned end on, all are visible at 100%. Links with ElementId ≤ 0 (derived
                    // quantities) are never listed.
                    if (fecha < act.PlannedStart)
                    {
                        estado.Status = ActivityStatus.NotStarted;
                        estado.Progress = 0;
                        estado.HiddenElementIds = act.LinkedElements.Where(l => l.ElementId > 0).Select(l => l.ElementId).ToList();
                    }
                    else if (fecha >= act.PlannedEnd)
                    {
                        estado.Status = ActivityStatus.Completed;
                        estado.Progress = 100;
                        estado.VisibleElementIds = act.LinkedElements.Where(l => l.ElementId > 0).Select(l => l.ElementId).ToList();
                    }
                    else
                    {
                        // Progress is linear in calendar days, weekends included. Example: day 4
                        // of a 10-day span gives 40%.
                        double transcurridos = (fecha - act.PlannedStart).TotalDays;
                        double duracion = (act.PlannedEnd - act.PlannedStart).TotalDays;
                        double avance = duracion > 0 ? transcurridos / duracion * 100 : 0;
                        estado.Status = ActivityStatus.InProgress;
                        estado.Progress = Math.Round(avance, 1);

                        var vinculos = act.LinkedElements.Where(l => l.ElementId > 0).ToList();
                        // Elements are revealed in list order, rounding up. Example: 10 elements
                        // at 35% gives ceil(3.5) = 4 visible and 6 hidden.
                        int visibles = (int)Math.Ceiling(vinculos.Count * avance / 100);
                        estado.VisibleElementIds = vinculos.Take(visibles).Select(l => l.ElementId).ToList();
                        estado.HiddenElementIds = vinculos.Skip(visibles).Select(l => l.ElementId).ToList();
                    }

                    // For dates up to today, an activity whose recorded actual progress is more
                    // than 0.5 points behind the simulated value is marked Delayed. For future
                    // dates only the critical-path override applies.
                    if (fecha.Date <= DateTime.Today && estado.Status != ActivityStatus.NotStarted)
                    {
                        if (act.ActualProgress < estado.Progress - 0.5)
                            estado.Status = ActivityStatus.Delayed;
                        else if (act.IsCriticalPath && estado.Status == ActivityStatus.InProgress)
                            estado.Status = ActivityStatus.Critical;
                    }
                    else if (act.IsCriticalPath && estado.Status == ActivityStatus.InProgress)
                    {
                        estado.Status = ActivityStatus.Critical;
                    }

                    estado.Color = act.Color;
                    frame.ActivityStates.Add(estado);
                }

                // Plain average over activities, unweighted by cost or duration. Activities marked
                // Delayed or Critical are not counted as active.
                frame.TotalProgress = tareas.Count > 0 ? frame.ActivityStates.Average(s => s.Progress) : 0;
                frame.ActiveActivities = frame.ActivityStates.Count(s => s.Status == ActivityStatus.InProgress);
                frame.CompletedActivities = frame.ActivityStates.Count(s => s.Status == ActivityStatus.Completed);
                frame.DelayedActivities = frame.ActivityStates.Count(s => s.Status == ActivityStatus.Delayed);
                // Cost to date accrues linearly between the planned start and end. Example: 1000
                // at day 4 of 10 gives 400, and a finished activity contributes its full cost.
                frame.TotalCostToDate = tareas
                    .Where(a => fecha >= a.PlannedStart)
                    .Sum(a =>
                    {
                        if (fecha >= a.PlannedEnd) return a.TotalCost;
                        double transcurridos = (fecha - a.PlannedStart).TotalDays;
                        double duracion = (a.PlannedEnd - a.PlannedStart).TotalDays;
                        return duracion > 0 ? a.TotalCost * transcurridos / duracion : 0;
                    });
                frames.Add(frame);
            }

            return frames;
        }

        // ---------------------------------------------------------------
        //  6. EXPORTACIÓN → MSPDI XML (MS Project / Primavera P6)
        // ---------------------------------------------------------------

        /// <summary>Exporta el plan como XML MSPDI (Microsoft Schedule Data Interchange)</summary>
        public static void ExportProjectXml(Project4D proyecto, string rutaArchivo)
        {
            // UTF8Encoding(false) writes the file without a byte-order mark.
            var settings = new System.Xml.XmlWriterSettings
            {
                Indent = true,
                Encoding = new UTF8Encoding(false)
            };

            using (var writer = System.Xml.XmlWriter.Create(rutaArchivo, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement(StringTable.GetCachedString946(), StringTable.GetCachedString947());

                writer.WriteElementString(StringTable.GetCachedString948(), StringTable.GetCachedString949());
                writer.WriteElementString(StringTable.GetCachedString927(), proyecto.ProjectName);
                writer.WriteElementString(StringTable.DecodedString185(), proyecto.ProjectName);
                writer.WriteElementString(StringTable.GetCachedString950(), StringTable.GetCachedString951());
                writer.WriteElementString(StringTable.GetCachedString952(), FormatoFecha(proyecto.CreatedDate));
                writer.WriteElementString(StringTable.GetCachedString953(), FormatoFecha(proyecto.ProjectStart));
                writer.WriteElementString(StringTable.GetCachedString954(), FormatoFecha(proyecto.ProjectEnd));
                writer.WriteElementString(StringTable.GetCachedString955(), StringTable.GetCachedString934());
                writer.WriteElementString(StringTable.GetCachedString956(), proyecto.CurrencyCode);
                writer.WriteElementString(StringTable.GetCachedString957(), proyecto.CurrencySymbol);
                writer.WriteElementString(StringTable.GetCachedString958(), StringTable.GetCachedString959());
                // Derived from HoursPerDay: ×60 and ×60×6. For 8 hours these give 480 and 2880.
                writer.WriteElementString(StringTable.GetCachedString960(), (proyecto.Calendar.HoursPerDay * 60).ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString(StringTable.GetCachedString961(), (proyecto.Calendar.HoursPerDay * 60 * 6).ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString(StringTable.GetCachedString962(), StringTable.GetCachedString963());

                // The calendar is written before the tasks, in the order this writer emits the
                // sections.
                EscribirCalendario(writer, proyecto.Calendar);

                // Task UIDs are renumbered 1..N in list order, independent of activity ids.
                // Predecessor links are translated through this map so that they point at the
                // renumbered tasks.
                var idToActivity = proyecto.Activities.ToDictionary(a => a.Id);
                var idToTaskUid = new Dictionary<int, int>();
                int uid = 1;
                foreach (var act in proyecto.Activities) idToTaskUid[act.Id] = uid++;

                writer.WriteStartElement(StringTable.GetCachedString964());
                foreach (Activity4D act in proyecto.Activities)
                {
                    writer.WriteStartElement(StringTable.GetCachedString925());
                    writer.WriteElementString(StringTable.GetCachedString926(), idToTaskUid[act.Id].ToString(CultureInfo.InvariantCulture));
                    writer.WriteElementString(StringTable.GetCachedString965(), idToTaskUid[act.Id].ToString(CultureInfo.InvariantCulture));
                    writer.WriteElementString(StringTable.GetCachedString927(), act.Name);
                    writer.WriteElementString(StringTable.GetCachedString937(), StringTable.GetCachedString934());
                    writer.WriteElementString(StringTable.GetCachedString966(), StringTable.GetCachedString934());
                    writer.WriteElementString(StringTable.GetCachedString967(), StringTable.GetCachedString939());
                    // An activity without a code gets its id as the WBS value, so that imported
                    // files always have one.
                    writer.WriteElementString(StringTable.GetCachedString932(), string.IsNullOrWhiteSpace(act.Code) ? act.Id.ToString(CultureInfo.InvariantCulture) : act.Code);
                    writer.WriteElementString(StringTable.GetCachedString944(), Math.Max(1, act.WBSLevel).ToString(CultureInfo.InvariantCulture));
                    writer.WriteElementString(StringTable.GetCachedString933(), act.Type == ActivityType.Summary ? StringTable.GetCachedString934() : StringTable.GetCachedString939());
                    writer.WriteElementString(StringTable.GetCachedString968(), act.Type == ActivityType.Milestone ? StringTable.GetCachedString934() : StringTable.GetCachedString939());
                    writer.WriteElementString(StringTable.GetCachedString969(), act.IsCriticalPath ? StringTable.GetCachedString934() : StringTable.GetCachedString939());
                    // Dates are written as the activity's date plus the calendar's working-day
                    // start and end times, so the time parts of the stored dates are dropped.
                    writer.WriteElementString(StringTable.GetCachedString928(), FormatoFecha(act.PlannedStart.Date + proyecto.Calendar.DayStart));
                    writer.WriteElementString(StringTable.GetCachedString929(), FormatoFecha(act.PlannedEnd.Date + proyecto.Calendar.DayEnd));
                    writer.WriteElementString(StringTable.GetCachedString930(), FormatoDuracion(act.PlannedDurationDays, proyecto.Calendar.HoursPerDay));
                    writer.WriteElementString(StringTable.GetCachedString958(), StringTable.GetCachedString959());
                    // Progress is written as a whole percentage, rounded.
                    writer.WriteElementString(StringTable.GetCachedString931(), ((int)Math.Round(act.ActualProgress)).ToString(CultureInfo.InvariantCulture));
                    writer.WriteElementString(StringTable.GetCachedString970(), ((int)Math.Round(act.ActualProgress)).ToString(CultureInfo.InvariantCulture));
                    writer.WriteElementString(StringTable.GetCachedString942(), FormatoCentavos(act.TotalCost));
                    writer.WriteElementString(StringTable.GetCachedString943(), FormatoCentavos(act.ActualCost));
                    writer.WriteElementString(StringTable.GetCachedString971(), StringTable.GetCachedString939());
                    writer.WriteElementString(StringTable.GetCachedString972(), ConstruirNotas(act));

                    foreach (var dep in act.Predecessors)
                    {
                        // Predecessors that point at ids not in the project are left out, so the
                        // file never references a missing UID.
                        if (!idToTaskUid.TryGetValue(dep.PredecessorId, out int predUid)) continue;
                        if (!idToActivity.ContainsKey(dep.PredecessorId)) continue;
                        writer.WriteStartElement(StringTable.GetCachedString935());
                        writer.WriteElementString(StringTable.GetCachedString936(), predUid.ToString(CultureInfo.InvariantCulture));
                        writer.WriteElementString(StringTable.GetCachedString937(), FormatoTipoDependencia(dep.Type));
                        // Lag days are multiplied by 4800, the factor LoadActivitiesFromXml
                        // divides by on import.
                        writer.WriteElementString(StringTable.GetCachedString938(), (dep.LagDays * 4800).ToString(CultureInfo.InvariantCulture));
                        writer.WriteElementString(StringTable.GetCachedString973(), StringTable.GetCachedString959());
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }
                writer.WriteEndElement();

                // Resource UIDs run from 1 across workers, then equipment, then materials. Workers
                // and equipment are written with the labour type value 1 and an hourly rate;
                // materials use 0, their own unit and their unit price.
                int resourceUID = 1;
                var resourceList = new List<(int RID, string Name, int IsLabor, double Rate, string Unit, double Qty)>();
                foreach (var w in proyecto.Workers)
                    resourceList.Add((resourceUID++, w.Name, 1, w.HourlyRate, StringTable.GetCachedString974(), w.Quantity));
                foreach (var eq in proyecto.Equipment)
                    resourceList.Add((resourceUID++, eq.Name, 1, eq.HourlyRate, StringTable.GetCachedString974(), eq.Quantity));
                foreach (var mat in proyecto.Materials)
                    resourceList.Add((resourceUID++, mat.Name, 0, mat.UnitPrice, mat.Unit, mat.QuantityOnHand));

                writer.WriteStartElement(StringTable.DecodedString363());
                foreach (var r in resourceList)
                {
                    writer.WriteStartElement(StringTable.GetCachedString975());
                    writer.WriteElementString(StringTable.GetCachedString926(), r.RID.ToString(CultureInfo.InvariantCulture));
                    writer.WriteElementString(StringTable.GetCachedString965(), r.RID.ToString(CultureInfo.InvariantCulture));
                    writer.WriteElementString(StringTable.GetCachedString927(), r.Name);
                    writer.WriteElementString(StringTable.GetCachedString937(), r.IsLabor.ToString(CultureInfo.InvariantCulture));
                    if (r.IsLabor == 0) writer.WriteElementString(StringTable.GetCachedString976(), r.Unit);
                    writer.WriteElementString(StringTable.GetCachedString977(), r.Rate.ToString(StringTable.GetCachedString978(), CultureInfo.InvariantCulture));
                    writer.WriteElementString(StringTable.GetCachedString979(), r.IsLabor == 0 ? StringTable.GetCachedString959() : StringTable.GetCachedString940());
                    // The written quantity is never below 1.
                    writer.WriteElementString(StringTable.GetCachedString980(), Math.Max(1.0, r.Qty).ToString(StringTable.GetCachedString978(), CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();

                writer.WriteStartElement(StringTable.GetCachedString981());
                int auid = 1;
                // Assignments are written only for non-summary activities, and each one gets its
                // own sequential UID.
                foreach (Activity4D act in proyecto.Activities.Where(a => a.Type != ActivityType.Summary))
                {
                    foreach (var asig in act.ResourceAssignments)
                    {
                        // Resources are matched by name, case-insensitively, and the first
                        // matching entry wins. No match returns the default tuple with RID 0, and
                        // since real UIDs start at 1 that assignment is skipped.
                        var resMatch = resourceList.FirstOrDefault(r => string.Equals(r.Name, asig.ResourceName, StringComparison.OrdinalIgnoreCase));
                        if (resMatch.RID == 0) continue;

                        writer.WriteStartElement(StringTable.GetCachedString982());
                        writer.WriteElementString(StringTable.GetCachedString926(), (auid++).ToString(CultureInfo.InvariantCulture));
                        writer.WriteElementString(StringTable.GetCachedString983(), idToTaskUid[act.Id].ToString(CultureInfo.InvariantCulture));
                        writer.WriteElementString(StringTable.GetCachedString984(), resMatch.RID.ToString(CultureInfo.InvariantCulture));
                        writer.WriteElementString(StringTable.GetCachedString985(), asig.Quantity.ToString(StringTable.GetCachedString978(), CultureInfo.InvariantCulture));
                        writer.WriteElementString(StringTable.GetCachedString942(), FormatoCentavos(asig.TotalCost));
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();

                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        private static void EscribirCalendario(System.Xml.XmlWriter writer, WorkCalendar cal)
        {
            writer.WriteStartElement(StringTable.GetCachedString986());
            writer.WriteStartElement(StringTable.GetCachedString987());
            writer.WriteElementString(StringTable.GetCachedString926(), StringTable.GetCachedString934());
            writer.WriteElementString(StringTable.GetCachedString927(), StringTable.GetCachedString988());
            writer.WriteElementString(StringTable.GetCachedString989(), StringTable.GetCachedString934());

            writer.WriteStartElement(StringTable.GetCachedString990());
            // d runs 1..7, and d − 1 maps onto DayOfWeek from Sunday to Saturday. Weekdays are
            // always working days; Saturday and Sunday follow the calendar flags.
            for (int d = 1; d <= 7; d++)
            {
                var day = (DayOfWeek)(d - 1);
                bool laborDay;
                switch (day)
                {
                    case DayOfWeek.Sunday: laborDay = cal.WorkSunday; break;
                    case DayOfWeek.Saturday: laborDay = cal.WorkSaturday; break;
                    default: laborDay = true; break;
                }

                writer.WriteStartElement(StringTable.GetCachedString991());
                writer.WriteElementString(StringTable.GetCachedString992(), d.ToString(CultureInfo.InvariantCulture));
                writer.WriteElementString(StringTable.GetCachedString993(), laborDay ? StringTable.GetCachedString934() : StringTable.GetCachedString939());

                // A working day gets a single working period from DayStart to DayEnd, with no
                // break. Non-working days have no period.
                if (laborDay)
                {
                    writer.WriteStartElement(StringTable.GetCachedString994());
                    writer.WriteStartElement(StringTable.GetCachedString995());
                    writer.WriteElementString(StringTable.GetCachedString996(), cal.DayStart.ToString(StringTable.GetCachedString997()));
                    writer.WriteElementString(StringTable.GetCachedString998(), cal.DayEnd.ToString(StringTable.GetCachedString997()));
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        private static string ConstruirNotas(Activity4D act)
        {
            // Only non-empty facts are added: quantity, unit cost, price source, crews,
            // description and the number of real model elements. An activity with none of them
            // gets the empty join.
            var notas = new List<string>();
            if (act.Quantity > 0) notas.Add(string.Format(StringTable.GetCachedString999(), act.Quantity, act.Unit));
            if (act.UnitCost > 0) notas.Add(string.Format(StringTable.GetCachedString1000(), act.UnitCost));
            if (!string.IsNullOrWhiteSpace(act.PriceSource)) notas.Add(StringTable.GetCachedString1001() + act.PriceSource);
            if (act.Crews > 0) notas.Add(string.Format(StringTable.GetCachedString1002(), act.Crews));
            if (!string.IsNullOrWhiteSpace(act.Description)) notas.Add(act.Description);
            int vincul = act.LinkedElements.Count(l => l.ElementId > 0);
            if (vincul > 0) notas.Add(string.Format(StringTable.GetCachedString1003(), vincul));
            return string.Join(StringTable.GetCachedString1004(), notas);
        }

        private static string FormatoFecha(DateTime dt) => dt.ToString(StringTable.GetCachedString1005(), CultureInfo.InvariantCulture);

        /// <summary>
        /// Converts to integer cents with Math.Round's default to-even rounding, for example 3.456
        /// → 346. LoadActivitiesFromXml divides by 100 to reverse it.
        /// </summary>
        private static string FormatoCentavos(double valor) => ((long)Math.Round(valor * 100)).ToString(CultureInfo.InvariantCulture);

        /// <summary>Duración MSPDI en horas: días × horas por día</summary>
        private static string FormatoDuracion(int dias, int horasPorDia)
        {
            // Both factors are clamped to at least 1, so even a zero-day activity exports a
            // positive duration. Example: 5 days at 8 hours gives 40.
            return string.Format(StringTable.GetCachedString1006(), Math.Max(1, dias) * Math.Max(1, horasPorDia));
        }

        /// <summary>
        /// Mirrors the type mapping of LoadActivitiesFromXml. Unknown values export as
        /// finish-to-start.
        /// </summary>
        private static string FormatoTipoDependencia(DependencyType type)
        {
            switch (type)
            {
                case DependencyType.FF: return StringTable.GetCachedString939();
                case DependencyType.FS: return StringTable.GetCachedString934();
                case DependencyType.SF: return StringTable.GetCachedString940();
                case DependencyType.SS: return StringTable.GetCachedString941();
                default: return StringTable.GetCachedString934();
            }
        }

        /// <summary>
        /// Holidays are compared by date only and take precedence over any weekday rule. Monday to
        /// Friday are always working days.
        /// </summary>
        private static bool DentroDeHorario(DateTime fecha, WorkCalendar cal)
        {
            if (cal.Holidays.Any(h => h.Date == fecha.Date)) return false;
            switch (fecha.DayOfWeek)
            {
                case DayOfWeek.Sunday: return cal.WorkSunday;
                case DayOfWeek.Saturday: return cal.WorkSaturday;
                default: return true;
            }
        }

        // ---------------------------------------------------------------
        //  7. EXPORTACIÓN → XLSX
        // ---------------------------------------------------------------

        /// <summary>Exporta actividades, recursos y KPIs a un libro Excel (ClosedXML)</summary>
        public static void ExportProjectExcel(Project4D proyecto, string rutaArchivo)
        {
            using (var wb = new ClosedXML.Excel.XLWorkbook())
            {
                // Every activity, summaries included, is written in list order. Dates are written
                // as formatted text, not as spreadsheet date values.
                var wsAct = wb.Worksheets.Add(StringTable.GetCachedString1007());
                wsAct.Cell(1, 1).Value = StringTable.GetCachedString965();
                wsAct.Cell(1, 2).Value = StringTable.GetCachedString1008();
                wsAct.Cell(1, 3).Value = StringTable.GetCachedString1009();
                wsAct.Cell(1, 4).Value = StringTable.GetCachedString1010();
                wsAct.Cell(1, 5).Value = StringTable.GetCachedString1011();
                wsAct.Cell(1, 6).Value = StringTable.GetCachedString1012();
                wsAct.Cell(1, 7).Value = StringTable.GetCachedString1013();
                wsAct.Cell(1, 8).Value = StringTable.GetCachedString1014();
                wsAct.Cell(1, 9).Value = StringTable.GetCachedString1015();
                wsAct.Cell(1, 10).Value = StringTable.GetCachedString1016();

                int fila = 2;
                foreach (Activity4D act in proyecto.Activities)
                {
                    wsAct.Cell(fila, 1).Value = act.Id;
                    wsAct.Cell(fila, 2).Value = act.Code;
                    wsAct.Cell(fila, 3).Value = act.Name;
                    wsAct.Cell(fila, 4).Value = act.Type.ToString();
                    wsAct.Cell(fila, 5).Value = act.PlannedStart.ToString(StringTable.GetCachedString1017());
                    wsAct.Cell(fila, 6).Value = act.PlannedEnd.ToString(StringTable.GetCachedString1017());
                    wsAct.Cell(fila, 7).Value = act.PlannedDurationDays;
                    wsAct.Cell(fila, 8).Value = act.ActualProgress;
                    wsAct.Cell(fila, 9).Value = act.TotalCost;
                    wsAct.Cell(fila, 10).Value = act.ActualCost;
                    fila++;
                }
                // RangeUsed returns null on an empty sheet, and the null-conditional call then
                // skips creating the table.
                wsAct.RangeUsed()?.CreateTable();

                var wsRes = wb.Worksheets.Add(StringTable.GetCachedString1018());
                wsRes.Cell(1, 1).Value = StringTable.GetCachedString1010();
                wsRes.Cell(1, 2).Value = StringTable.GetCachedString1019();
                wsRes.Cell(1, 3).Value = StringTable.GetCachedString1020();
                wsRes.Cell(1, 4).Value = StringTable.GetCachedString1021();
                wsRes.Cell(1, 5).Value = StringTable.GetCachedString1022();

                // Workers and equipment share one sheet, continuing the same row counter.
                // Equipment rows get the default string in the category column.
                fila = 2;
                foreach (WorkerResource w in proyecto.Workers)
                {
                    wsRes.Cell(fila, 1).Value = StringTable.GetCachedString1023();
                    wsRes.Cell(fila, 2).Value = w.Name;
                    wsRes.Cell(fila, 3).Value = w.Specialty;
                    wsRes.Cell(fila, 4).Value = w.Category;
                    wsRes.Cell(fila, 5).Value = w.DailyRate;
                    fila++;
                }
                foreach (EquipmentResource eq in proyecto.Equipment)
                {
                    wsRes.Cell(fila, 1).Value = StringTable.GetCachedString1024();
                    wsRes.Cell(fila, 2).Value = eq.Name;
                    wsRes.Cell(fila, 3).Value = eq.Type;
                    wsRes.Cell(fila, 4).Value = StringTable.DecodedString195();
                    wsRes.Cell(fila, 5).Value = eq.DailyRate;
                    fila++;
                }
                wsRes.RangeUsed()?.CreateTable();

                var wsKpi = wb.Worksheets.Add(StringTable.DecodedString267());
                // The KPI sheet is filled from a fresh ComputeEarnedValue call, so it reflects the
                // activities exactly as they are at export time.
                var kpis = ComputeEarnedValue(proyecto);
                wsKpi.Cell(1, 1).Value = StringTable.GetCachedString1025();
                wsKpi.Cell(1, 2).Value = StringTable.GetCachedString1026();
                wsKpi.Cell(2, 1).Value = StringTable.GetCachedString1027();
                wsKpi.Cell(2, 2).Value = kpis.TotalBudget;
                wsKpi.Cell(3, 1).Value = StringTable.GetCachedString1016();
                wsKpi.Cell(3, 2).Value = kpis.TotalActualCost;
                wsKpi.Cell(4, 1).Value = StringTable.GetCachedString1028();
                wsKpi.Cell(4, 2).Value = kpis.EarnedValue;
                wsKpi.Cell(5, 1).Value = StringTable.GetCachedString1029();
                wsKpi.Cell(5, 2).Value = Math.Round(kpis.CPI, 3);
                wsKpi.Cell(6, 1).Value = StringTable.GetCachedString1030();
                wsKpi.Cell(6, 2).Value = Math.Round(kpis.SPI, 3);
                wsKpi.Cell(7, 1).Value = StringTable.GetCachedString1031();
                wsKpi.Cell(7, 2).Value = Math.Round(kpis.EstimateAtCompletion, 2);
                wsKpi.Cell(8, 1).Value = StringTable.GetCachedString1032();
                wsKpi.Cell(8, 2).Value = string.Format(StringTable.GetCachedString1033(), kpis.OverallPlannedProgress);
                wsKpi.Cell(9, 1).Value = StringTable.GetCachedString1034();
                wsKpi.Cell(9, 2).Value = string.Format(StringTable.GetCachedString1033(), kpis.OverallActualProgress);

                wb.SaveAs(rutaArchivo);
            }
        }

        // ---------------------------------------------------------------
        //  8. AYUDAS DE LECTURA
        // ---------------------------------------------------------------

        private static int BuscarColumna(string[] cabecera, params string[] names)
        {
            // Returns the index of the first header that contains any of the aliases
            // (case-insensitive substring), or −1. When several columns match, column order
            // decides, not alias order.
            return Array.FindIndex(cabecera, h => names.Any(n => (h?.IndexOf(n, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0));
        }

        /// <summary>
        /// Out-of-range indexes, including −1 for missing columns and short rows, return the
        /// default string. Cells are trimmed of whitespace and then of surrounding quotes.
        /// </summary>
        private static string LeerCelda(string[] celdas, int indice) =>
            indice >= 0 && indice < celdas.Length ? celdas[indice].Trim().Trim('"') : StringTable.DecodedString195();

        private static DateTime ParsearFecha(string valor)
        {
            // Empty or unparseable dates become today's date rather than failing the import.
            if (string.IsNullOrWhiteSpace(valor)) return DateTime.Today;

            // Invariant-culture parsing comes first, and the explicit formats are tried only if it
            // fails.
            if (DateTime.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fecha)) return fecha;
            if (DateTime.TryParseExact(valor,
                new[]
                {
                    StringTable.GetCachedString1017(), StringTable.GetCachedString1035(), StringTable.GetCachedString1036(),
                    StringTable.GetCachedString825(), StringTable.GetCachedString1037()
                },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha)) return fecha;
            return DateTime.Today;
        }

        private static int ParsearEntero(string valor)
        {
            // Non-numeric or missing values become 0.
            return int.TryParse(valor?.Trim(), out int n) ? n : 0;
        }

        private static double ParsearDecimal(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return 0;

            // The text is cleaned by one removal and one replacement before parsing with the
            // invariant culture. Anything still unparseable gives 0.
            valor = valor.Trim()
                .Replace(StringTable.DecodedString197(), StringTable.DecodedString195())
                .Replace(StringTable.GetString516(), StringTable.GetCachedString1038());
            return double.TryParse(valor, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
        }

        private static int NivelWbsDesdeCodigo(string codigo)
        {
            if (string.IsNullOrEmpty(codigo)) return 0;
            // One more than the number of dots: "3" gives 1 and "1.2" gives 2.
            return codigo.Count(c => c == '.') + 1;
        }

        // ---------------------------------------------------------------
        //  9. PLAN DE ACTIVIDADES POR NIVEL Y FASE
        // ---------------------------------------------------------------

        /// <summary>Días para ejecutar una cantidad con un rendimiento y un número de cuadrillas (5 si no hay datos).</summary>
        public static int CalculateDurationDays(double cantidad, double rendimiento, int cuadrillas = 1)
        {
            // A non-positive rate or crew count gives the fixed default of 5 days.
            if (rendimiento <= 0 || cuadrillas <= 0) return 5;
            double produccionDiaria = rendimiento * cuadrillas;
            // Example: 100 m³ at 4 per crew-day with 2 crews gives 12.5, rounded up to 13 days. A
            // zero quantity still yields 1 day.
            double dias = cantidad / produccionDiaria;
            return Math.Max(1, (int)Math.Ceiling(dias));
        }

        /// <summary>Rendimiento diario por defecto de una fase normalizada (5 si no está tabulada).</summary>
        public static double GetDefaultUnitCost(string fase)
        {
            // The value returned here is used by BuildActivitiesFromLinks as the daily output per
            // crew. Keys are normalised phases, so callers pass the result of NormalizePhase.
            // Anything not listed falls back to 5.
            if (fase == StringTable.GetCachedString1039()) return 500;
            if (fase == StringTable.GetCachedString833()) return 500;
            if (fase == StringTable.GetCachedString853()) return 4;
            if (fase == StringTable.GetCachedString845()) return 120;
            if (fase == StringTable.GetCachedString835()) return 25;
            if (fase == StringTable.GetCachedString837()) return 10;
            if (fase == StringTable.GetCachedString838()) return 20;
            if (fase == StringTable.GetCachedString839()) return 12;
            if (fase == StringTable.GetCachedString840()) return 25;
            if (fase == StringTable.GetCachedString841()) return 8;
            if (fase == StringTable.GetCachedString842()) return 40;
            if (fase == StringTable.GetCachedString843()) return 250;
            return 5;
        }

        /// <summary>
        /// Posición de una fase en SecuenciaConstructiva; las que no están van al final.
        /// </summary>
        public static int GetConstructionOrder(string fase)
        {
            // Matching is case-insensitive. Blank or unknown phases get the sequence length (15),
            // so they sort after every known phase.
            if (string.IsNullOrWhiteSpace(fase)) return SecuenciaConstructiva.Length;
            for (int i = 0; i < SecuenciaConstructiva.Length; i++)
                if (string.Equals(SecuenciaConstructiva[i], fase, StringComparison.OrdinalIgnoreCase)) return i;
            return SecuenciaConstructiva.Length;
        }

        /// <summary>
        /// Un resumen por nivel (de menor a mayor cota) y, dentro, una actividad por fase
        /// en orden constructivo, encadenadas fin-inicio con duración según cantidad,
        /// rendimiento y cuadrillas.
        /// </summary>
        public static List<Activity4D> BuildActivitiesFromLinks(
            List<RevitElementLink> links,
            DateTime fechaInicio,
            int crews = 2)
        {
            // Ids are assigned sequentially across the whole plan, and the cursor carries each
            // finish into the next start. As a result all levels and phases run one after another,
            // with no overlap.
            var plan = new List<Activity4D>();
            int id = 1;
            DateTime cursor = fechaInicio;

            // Links without a level name go under one fallback group. Levels are ordered by the
            // lowest elevation among their links, so lower levels are scheduled first.
            var gruposNivel = links
                .GroupBy(l => string.IsNullOrEmpty(l.LevelName) ? StringTable.CachedText8001() : l.LevelName)
                .OrderBy(g => g.Min(l => l.LevelElevation))
                .ToList();

            foreach (var grupoNivel in gruposNivel)
            {
                // The summary takes the next id, and its phase activities follow it. Example: a
                // first level with three phases gives ids 1 (summary), 2, 3 and 4, and the next
                // level's summary is 5.
                int parentId = id;
                // Levels containing any excavation-type phase get an extra suffix on their summary
                // name.
                bool conExcavacion = grupoNivel.Any(l => EsFaseDeExcavacion(l.ConstructionPhase));
                plan.Add(new Activity4D
                {
                    Id = id++,
                    Code = string.Format(StringTable.GetCachedString1040(), parentId),
                    Name = grupoNivel.Key + (conExcavacion ? StringTable.GetCachedString1041() : StringTable.DecodedString195()),
                    Type = ActivityType.Summary,
                    WBSLevel = 1,
                    PlannedStart = cursor,
                    PlannedEnd = cursor,
                    Color = StringTable.GetCachedString872()
                });

                // Phases run in SecuenciaConstructiva order, with ties and unknown phases ordered
                // alphabetically. Links without a phase fall back to their category name.
                var gruposFase = grupoNivel
                    .GroupBy(l => string.IsNullOrEmpty(l.ConstructionPhase) ? l.CategoryName : l.ConstructionPhase)
                    .OrderBy(g => GetConstructionOrder(g.Key))
                    .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

                foreach (var grupo in gruposFase)
                {
                    // Quantities of all links in the phase are summed. The rate comes from the
                    // normalised phase, so derived excavation phases share the rate of their base
                    // phase.
                    double totalQ = grupo.Sum(l => l.Quantity);
                    double rendimiento = GetDefaultUnitCost(NormalizePhase(grupo.Key));
                    int dias = CalculateDurationDays(totalQ, rendimiento, crews);
                    DateTime inicio = cursor;
                    // The finish is the start plus calendar days. The working calendar is not
                    // applied here.
                    DateTime fin = inicio.AddDays(dias);

                    var actFase = new Activity4D
                    {
                        Id = id,
                        Code = string.Format(StringTable.GetCachedString1042(), parentId, id - parentId),
                        Name = grupo.Key + StringTable.GetCachedString1043() + grupoNivel.Key,
                        ParentId = parentId,
                        WBSLevel = 2,
                        Type = ActivityType.Construction,
                        PlannedStart = inicio,
                        PlannedEnd = fin,
                        PlannedDurationDays = dias,
                        LinkedElements = grupo.ToList()
                    };
                    // Phases built only from derived links (ElementId ≤ 0) carry the
                    // derived-origin text as their description.
                    actFase.Description = grupo.All(l => l.ElementId <= 0) ? StringTable.GetCachedString854() : StringTable.DecodedString195();
                    actFase.Crews = crews;
                    actFase.Color = ColorPorFase(FaseBaseParaColor(grupo.Key));
                    // The unit is taken from the first link, which assumes that all links in one
                    // phase share a unit.
                    actFase.Unit = grupo.First().QuantityUnit;
                    // The first phase under a level has no predecessor. Each later phase depends
                    // finish-to-start on the one before it. Levels are not linked to each other
                    // even though the cursor chains them in time.
                    actFase.Predecessors = id <= parentId + 1
                        ? new List<Dependency>()
                        : new List<Dependency>(1) { new Dependency { PredecessorId = id - 1, Type = DependencyType.FS } };
                    plan.Add(actFase);
                    id++;
                    cursor = fin;
                }

                // The summary is widened to span its children. Its duration is then counted in
                // calendar days between the earliest start and the latest end.
                var resumen = plan.First(a => a.Id == parentId);
                var hijas = plan.Where(a => a.ParentId == parentId).ToList();
                if (hijas.Count > 0)
                {
                    resumen.PlannedStart = hijas.Min(a => a.PlannedStart);
                    resumen.PlannedEnd = hijas.Max(a => a.PlannedEnd);
                    resumen.PlannedDurationDays = (int)(resumen.PlannedEnd - resumen.PlannedStart).TotalDays;
                }
            }

            return plan;
        }

        /// <summary>Fase normalizada para buscar su rendimiento por defecto.</summary>
        public static string NormalizePhase(string fase)
        {
            // Maps derived and buried phases onto the base phases tabulated in GetDefaultUnitCost.
            // For example, the envelope-area phase maps to its own rate key, and
            // foundation-excavation phases map to the foundation rate. Unknown phases pass through
            // and get the default rate.
            if (fase == StringTable.GetCachedString852()) return StringTable.GetCachedString1039();
            if (fase == StringTable.GetCachedString853()) return StringTable.GetCachedString853();
            if (fase == StringTable.GetCachedString833()) return StringTable.GetCachedString833();
            if (fase == StringTable.GetCachedString845()) return StringTable.GetCachedString845();
            if (fase == StringTable.GetCachedString846()) return StringTable.GetCachedString845();
            if (fase == StringTable.GetCachedString847()) return StringTable.GetCachedString835();
            if (fase == StringTable.GetCachedString848()) return StringTable.GetCachedString838();
            if (fase == StringTable.GetCachedString867()) return StringTable.GetCachedString838();
            if (fase == StringTable.GetCachedString850()) return StringTable.GetCachedString837();
            if (fase == StringTable.GetCachedString837()) return StringTable.GetCachedString837();
            if (fase == StringTable.GetCachedString849()) return StringTable.GetCachedString839();
            if (fase == StringTable.GetCachedString839()) return StringTable.GetCachedString839();
            if (fase == StringTable.GetCachedString842()) return StringTable.GetCachedString842();
            if (fase == StringTable.GetCachedString841()) return StringTable.GetCachedString841();
            if (fase == StringTable.GetCachedString843()) return StringTable.GetCachedString843();
            return fase;
        }

        /// <summary>
        /// Maps refined phases back to a base phase for ColorPorFase, so all excavation-type phases
        /// share the foundation colour. Phases not listed pass through.
        /// </summary>
        private static string FaseBaseParaColor(string fase)
        {
            if (fase == StringTable.GetCachedString833()) return StringTable.GetCachedString833();
            if (fase == StringTable.GetCachedString845()) return StringTable.GetCachedString840();
            if (fase == StringTable.GetCachedString846()) return StringTable.GetCachedString840();
            if (fase == StringTable.GetCachedString847()) return StringTable.GetCachedString835();
            if (fase == StringTable.GetCachedString848()) return StringTable.GetCachedString835();
            if (fase == StringTable.GetCachedString849()) return StringTable.GetCachedString835();
            if (fase == StringTable.GetCachedString850()) return StringTable.GetCachedString835();
            if (fase == StringTable.GetCachedString867()) return StringTable.GetCachedString838();
            return fase;
        }

        /// <summary>
        /// Huella AABB y profundidad de un elemento enterrado, con su fase y nivel.
        /// </summary>
        private sealed class SpatialQuantity
        {
            /// <summary>
            /// All values are in metres or square metres. The min/max fields hold the plan extents
            /// of the model bounding box, and CotaNivel is the level elevation, not the element's
            /// bottom.
            /// </summary>
            public double AreaM2;
            public double ProfundidadM;
            public double MinX;
            public double MinY;
            public double MaxX;
            public double MaxY;
            public double CotaNivel;
            public string Fase = StringTable.DecodedString195();
            public string Nivel = StringTable.DecodedString195();
        }
    }
}
