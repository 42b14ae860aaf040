/*
 * Builds the general quantity takeoff for the descriptive report from an open Revit document.
 * BuildReport first fixes the effective country, its unit profile and a region snapshot, then runs
 * five discipline extractors in a fixed order. Each extractor calls RecolectarMetrado once per
 * category; that method keeps only elements passing IsValid and adds their level and material
 * names to two sets shared within the discipline. Quantities are read in Revit's internal
 * foot-based units, converted to metric, then passed through the unit profile, and a row is added
 * only when its quantity is positive. Per-element and per-category failures are logged or
 * swallowed and count as zero, so one bad element or category never aborts the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using MelmeBex.Models.MemoriaDescriptiva;
using MelmeBex.Models.MemoriaDescriptiva.Regional;
using MelmeBex.Models.Metrados.Regional;

namespace Excavation
{
    /// <summary>
    /// Extrae los metrados generales del modelo Revit para la Memoria Descriptiva:
    /// por especialidad (categorías), niveles y materiales.
    ///
    /// El cuadro solo incluye lo que EXISTE en el modelo: no se generan filas vacías
    /// para partidas sin elementos.
    ///
    /// Tolerante por diseño: cualquier fallo de una categoría/parámetro se omite y se
    /// registra, sin bloquear el resto.
    /// </summary>
    public sealed class TakeoffReportBuilder
    {
        /// <summary>
        /// Revit reports volumes, areas and lengths in foot-based internal units; these factors
        /// turn them into metric before the unit profile converts them again. Example: 100 ft³ ×
        /// 0.028316846592 = 2.8317 m³.
        /// </summary>
        private const double Ft3ToM3 = 0.028316846592;    // pie cúbico -> m3
        private const double Ft2ToM2 = 0.09290304;        // pie cuadrado -> m2
        private const double FtToM   = 0.3048;            // pie -> m

        /// <summary>
        /// Caps each discipline's sorted level and material lists at 20 names; the remainder is
        /// reported only as a count in NivelesOmitidos and MaterialesOmitidos.
        /// </summary>
        private const int TopeListado = 20;

        /// <summary>
        /// Disciplina -> BuiltInCategories que la componen (cuadro por especialidad y
        /// detección de especialidades presentes en el modelo).
        /// </summary>
        static readonly Dictionary<DocumentDiscipline, BuiltInCategory[]> CatPorDisciplina =
            new Dictionary<DocumentDiscipline, BuiltInCategory[]>
            {
                [DocumentDiscipline.Arquitectura] = new[]
                {
                    BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors,
                    BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Ceilings,
                    BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows,
                    BuiltInCategory.OST_Stairs
                },
                [DocumentDiscipline.Estructuras] = new[]
                {
                    BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
                    BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Rebar
                },
                [DocumentDiscipline.Instalaciones_Sanitarias] = new[]
                {
                    BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PlumbingFixtures,
                    BuiltInCategory.OST_PipeFitting
                },
                [DocumentDiscipline.Instalaciones_Electricas] = new[]
                {
                    BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ElectricalEquipment,
                    BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_LightingFixtures
                },
                [DocumentDiscipline.Instalaciones_Mecanicas] = new[]
                {
                    BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_MechanicalEquipment,
                    BuiltInCategory.OST_DuctTerminal
                }
            };

        /// <summary>
        /// Disciplinas presentes en el modelo a partir de sus categorías: una disciplina
        /// está presente si alguna de sus categorías tiene al menos un elemento válido.
        /// </summary>
        public List<DocumentDiscipline> GetDisciplinesPresent(Document doc)
        {
            // The discipline extractors below declare their own categories, so editing
            // CatPorDisciplina changes only this method and CountElementsByDiscipline, not the
            // report rows.
            var result = new List<DocumentDiscipline>();
            foreach (var kv in CatPorDisciplina)
            {
                // Any stops at the first category that has a valid element, and HayElementos
                // itself stops at the first valid element, so a discipline costs at most one full
                // scan per empty category.
                if (kv.Value.Any(cat => HayElementos(doc, cat))) result.Add(kv.Key);
            }
            return result;
        }

        /// <summary>
        /// Conteo de elementos válidos por disciplina.
        /// </summary>
        public Dictionary<DocumentDiscipline, int> CountElementsByDiscipline(Document doc)
        {
            var conteo = new Dictionary<DocumentDiscipline, int>();
            // A null document yields an empty dictionary instead of throwing; with a real document
            // every discipline gets an entry, including zero.
            if (doc == null) return conteo;

            foreach (var kv in CatPorDisciplina)
            {
                int n = 0;
                // A category whose collection throws adds 0 here, so the total still covers the
                // remaining categories.
                foreach (var cat in kv.Value) n += CountCategory(doc, cat);
                conteo[kv.Key] = n;
            }
            return conteo;
        }

        /// <summary>
        /// Counts instances only (types are excluded) that pass IsValid; any API exception is
        /// logged and the category counts as 0.
        /// </summary>
        static int CountCategory(Document doc, BuiltInCategory cat)
        {
            try
            {
                return new FilteredElementCollector(doc)
                    .OfCategory(cat)
                    .WhereElementIsNotElementType()
                    .Count(IsValid);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Memoria", "Conteo por disciplina", ex);
                return 0;
            }
        }

        /// <summary>
        /// Same filter as CountCategory but stops at the first valid element; exceptions are
        /// swallowed without logging and the category is treated as empty.
        /// </summary>
        static bool HayElementos(Document doc, BuiltInCategory cat)
        {
            try
            {
                return new FilteredElementCollector(doc)
                    .OfCategory(cat)
                    .WhereElementIsNotElementType()
                    .Any(IsValid);
            }
            catch { return false; }
        }

        public MemoriaModel BuildReport(Document doc, MemoriaProjectData proyecto)
        {
            // A null project is replaced by an empty MemoriaProjectData below, but a null document
            // cannot be read at all.
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            // País efectivo para normativa/región; se resuelve una vez y se captura en
            // un snapshot para toda la extracción.
            string countryCode = ResolveEffectiveCountry();
            // The country is resolved once and passed to both calls, so units and snapshot always
            // agree on the country even if settings change mid-run.
            IUnitSystemProfile units = ResolveUnitsForCountry(countryCode);
            var region = BuildRegionSnapshot(countryCode, units);

            // FechaExtraccion uses local time, and NombreArchivo falls back to a fixed label when
            // the title is blank or unreadable.
            var model = new MemoriaModel
            {
                Proyecto = proyecto ?? new MemoriaProjectData(),
                Region = region,
                FechaExtraccion = DateTime.Now,
                ArchivoModelo = NombreArchivo(doc)
            };

            // Each extractor runs its own collectors and owns its own level and material sets, so
            // a level shared by two disciplines is listed in both.
            var arq  = ExtraerArquitectura(doc, units, region);
            var est  = ExtraemibeTixs(doc, units, region);
            var ss   = ExtraerSanitarias(doc, units, region);
            var ie   = ExtraerElectricas(doc, units, region);
            var im   = ExtraerMecanicas(doc, units, region);

            // The order of these additions is the order of the disciplines in the report; the
            // coordination entry is appended last.
            model.Especialidades.Add(arq);
            model.Especialidades.Add(est);
            model.Especialidades.Add(ss);
            model.Especialidades.Add(ie);
            model.Especialidades.Add(im);

            // Summed before the coordination entry is added, so it is the total of the five
            // disciplines only; the coordination entry carries no rows, levels or materials.
            int total = model.Especialidades.Sum(e => e.TotalElementos);
            var coord = new EspecialidadData
            {
                Disciplina = DocumentDiscipline.Coordinacion,
                TotalElementos = total
            };
            model.Especialidades.Add(coord);

            return model;
        }

        // ================================================================
        //  ARQUITECTURA
        // ================================================================
        private EspecialidadData ExtraerArquitectura(Document doc, IUnitSystemProfile units, RegionSnapshot region)
        {
            // These sets collect names across all seven categories, so a level used by both walls
            // and doors appears once.
            var esp = new EspecialidadData { Disciplina = DocumentDiscipline.Arquitectura };
            var niveles = new HashSet<string>();
            var materiales = new HashSet<string>();

            var muros    = RecolectarMetrado(doc, BuiltInCategory.OST_Walls,    niveles, materiales);
            var suelos   = RecolectarMetrado(doc, BuiltInCategory.OST_Floors,   niveles, materiales);
            var techos   = RecolectarMetrado(doc, BuiltInCategory.OST_Roofs,    niveles, materiales);
            var cielos   = RecolectarMetrado(doc, BuiltInCategory.OST_Ceilings, niveles, materiales);
            var puertas  = RecolectarMetrado(doc, BuiltInCategory.OST_Doors,    niveles, materiales);
            var ventanas = RecolectarMetrado(doc, BuiltInCategory.OST_Windows,  niveles, materiales);
            var escaleras= RecolectarMetrado(doc, BuiltInCategory.OST_Stairs,   niveles, materiales);

            // Walls, floors, roofs and ceilings are measured by their summed HOST_AREA_COMPUTED;
            // doors, windows and stairs only by piece count.
            AgregarFila(esp, "Muros", muros, units);
            AgregarFila(esp, "Suelos y losas", suelos, units);
            AgregarFila(esp, "Techos", techos, units);
            AgregarFila(esp, "Cielos rasos", cielos, units);
            AgregarFila(esp, "Puertas", puertas.Count);
            AgregarFila(esp, "Ventanas", ventanas.Count);
            AgregarFila(esp, "Escaleras", escaleras.Count);

            // Counts every valid element, including categories whose row was left out because
            // their area summed to zero.
            esp.TotalElementos = muros.Count + suelos.Count + techos.Count + cielos.Count +
                                 puertas.Count + ventanas.Count + escaleras.Count;

            CerrarEspecialidad(esp, niveles, materiales);
            return esp;
        }

        // ================================================================
        //  ESTRUCTURAS
        // ================================================================
        private EspecialidadData ExtraemibeTixs(Document doc, IUnitSystemProfile units, RegionSnapshot region)
        {
            var esp = new EspecialidadData { Disciplina = DocumentDiscipline.Estructuras };
            var niveles = new HashSet<string>();
            var materiales = new HashSet<string>();

            var columnas = RecolectarMetrado(doc, BuiltInCategory.OST_StructuralColumns, niveles, materiales);
            var vigas    = RecolectarMetrado(doc, BuiltInCategory.OST_StructuralFraming, niveles, materiales);
            var cim      = RecolectarMetrado(doc, BuiltInCategory.OST_StructuralFoundation, niveles, materiales);
            var varillas = RecolectarMetrado(doc, BuiltInCategory.OST_Rebar, niveles, materiales);

            // Volume is taken from every column, framing and foundation element with no material
            // filter; rebar is counted as pieces only and never adds volume.
            double volConcreto = ActualizarVolumen(columnas) + ActualizarVolumen(vigas) + ActualizarVolumen(cim);

            AgregarFila(esp, "Columnas", columnas.Count);
            AgregarFila(esp, "Vigas", vigas.Count);
            AgregarFila(esp, "Cimientos", cim.Count);
            if (volConcreto > 0)
                esp.Cuadro.Add(new MetradoRow("Volumen de concreto estructural", units.VolumeLabel, units.VolumeFromM3(volConcreto * Ft3ToM3)));
            if (varillas.Count > 0)
                AgregarFila(esp, "Armadura (elementos)", varillas.Count);

            esp.TotalElementos = columnas.Count + vigas.Count + cim.Count + varillas.Count;

            CerrarEspecialidad(esp, niveles, materiales);
            return esp;
        }

        // ================================================================
        //  SANITARIAS
        // ================================================================
        private EspecialidadData ExtraerSanitarias(Document doc, IUnitSystemProfile units, RegionSnapshot region)
        {
            var esp = new EspecialidadData { Disciplina = DocumentDiscipline.Instalaciones_Sanitarias };
            var niveles = new HashSet<string>();
            var materiales = new HashSet<string>();

            var tuberias  = RecolectarMetrado(doc, BuiltInCategory.OST_PipeCurves,       niveles, materiales);
            var accesorios= RecolectarMetrado(doc, BuiltInCategory.OST_PipeFitting,      niveles, materiales);
            var aparatos  = RecolectarMetrado(doc, BuiltInCategory.OST_PlumbingFixtures, niveles, materiales);

            // Only the pipe category contributes run length; the other two categories are counted
            // as pieces.
            double lenSs = ActualizarLongitud(tuberias);

            if (lenSs > 0)
                esp.Cuadro.Add(new MetradoRow("Red de tuberías", units.LengthLabel, units.LengthFromM(lenSs * FtToM)));
            AgregarFila(esp, "Accesorios de tubería", accesorios.Count);
            AgregarFila(esp, "Aparatos sanitarios", aparatos.Count);

            esp.TotalElementos = tuberias.Count + accesorios.Count + aparatos.Count;

            CerrarEspecialidad(esp, niveles, materiales);
            return esp;
        }

        // ================================================================
        //  ELÉCTRICAS
        // ================================================================
        private EspecialidadData ExtraerElectricas(Document doc, IUnitSystemProfile units, RegionSnapshot region)
        {
            var esp = new EspecialidadData { Disciplina = DocumentDiscipline.Instalaciones_Electricas };
            var niveles = new HashSet<string>();
            var materiales = new HashSet<string>();

            var circuitos = RecolectarMetrado(doc, BuiltInCategory.OST_Conduit,             niveles, materiales);
            var tableros  = RecolectarMetrado(doc, BuiltInCategory.OST_ElectricalEquipment, niveles, materiales);
            var salidas   = RecolectarMetrado(doc, BuiltInCategory.OST_ElectricalFixtures,  niveles, materiales);
            var canalizac = RecolectarMetrado(doc, BuiltInCategory.OST_LightingFixtures,    niveles, materiales);

            // Only the conduit category contributes run length; the other three categories are
            // counted as pieces.
            double lenEl = ActualizarLongitud(circuitos);

            if (lenEl > 0)
                esp.Cuadro.Add(new MetradoRow("Circuitos y alimentadores", units.LengthLabel, units.LengthFromM(lenEl * FtToM)));
            AgregarFila(esp, "Tableros eléctricos", tableros.Count);
            AgregarFila(esp, "Salidas y artefactos", salidas.Count);
            AgregarFila(esp, "Luminarias", canalizac.Count);

            esp.TotalElementos = circuitos.Count + tableros.Count + salidas.Count + canalizac.Count;

            CerrarEspecialidad(esp, niveles, materiales);
            return esp;
        }

        // ================================================================
        //  MECÁNICAS
        // ================================================================
        private EspecialidadData ExtraerMecanicas(Document doc, IUnitSystemProfile units, RegionSnapshot region)
        {
            var esp = new EspecialidadData { Disciplina = DocumentDiscipline.Instalaciones_Mecanicas };
            var niveles = new HashSet<string>();
            var materiales = new HashSet<string>();

            var ductos     = RecolectarMetrado(doc, BuiltInCategory.OST_DuctCurves,          niveles, materiales);
            var accesorios = RecolectarMetrado(doc, BuiltInCategory.OST_DuctTerminal,        niveles, materiales);
            var equipos    = RecolectarMetrado(doc, BuiltInCategory.OST_MechanicalEquipment, niveles, materiales);

            // Only the duct category contributes run length; the other two categories are counted
            // as pieces.
            double lenMec = ActualizarLongitud(ductos);

            if (lenMec > 0)
                esp.Cuadro.Add(new MetradoRow("Red de ductos de aire", units.LengthLabel, units.LengthFromM(lenMec * FtToM)));
            AgregarFila(esp, "Accesorios de ducto", accesorios.Count);
            AgregarFila(esp, "Equipos mecánicos", equipos.Count);

            esp.TotalElementos = ductos.Count + accesorios.Count + equipos.Count;

            CerrarEspecialidad(esp, niveles, materiales);
            return esp;
        }

        // ================================================================
        //  COLECCIÓN GENÉRICA
        // ================================================================
        private static List<Element> RecolectarMetrado(Document doc, BuiltInCategory cat,
                                                        HashSet<string> niveles, HashSet<string> materiales)
        {
            // On an exception the elements, levels and materials gathered so far are kept, so a
            // category can be reported partially.
            var elementos = new List<Element>();
            try
            {
                var collector = new FilteredElementCollector(doc)
                    .OfCategory(cat)
                    .WhereElementIsNotElementType();

                // ToElements loads every instance of the category; validity filtering happens per
                // element afterwards.
                var todos = collector.ToElements();
                foreach (var el in todos)
                {
                    if (!IsValid(el)) continue;
                    elementos.Add(el);

                    string nivel = ObtenerNivelNombre(doc, el);
                    // Blank names are skipped, and the HashSet's default comparer is
                    // case-sensitive, so names differing only by case are kept as separate
                    // entries.
                    if (!string.IsNullOrWhiteSpace(nivel)) niveles.Add(nivel);

                    foreach (var mat in ObtenerMaterialesNombre(doc, el)) materiales.Add(mat);
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Memoria", "Extracción categoría", ex);
            }
            return elementos;
        }

        /// <summary>
        /// An element counts only if it is still valid, belongs to no design option or to the
        /// primary one, and has no demolition phase set.
        /// </summary>
        private static bool IsValid(Element el)
        {
            if (el == null || !el.IsValidObject) return false;

            var designOption = el.DesignOption;
            if (designOption != null && !designOption.IsPrimary) return false;

            // PHASE_DEMOLISHED stores the id of the demolishing phase; InvalidElementId means the
            // element is not demolished.
            var phaseParam = el.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
            if (phaseParam != null && phaseParam.HasValue && phaseParam.AsElementId() != ElementId.InvalidElementId)
                return false;

            return true;
        }

        /// <summary>
        /// For each element the computed volume parameter is tried first; if it is missing or not
        /// positive, solid geometry is measured instead, and non-positive results add nothing. The
        /// total is in cubic feet.
        /// </summary>
        private static double ActualizarVolumen(List<Element> elementos)
        {
            double vol = 0;
            foreach (var el in elementos)
            {
                double v = ObtenerParametroDouble(el, BuiltInParameter.HOST_VOLUME_COMPUTED);
                if (v <= 0) v = CalcularVolumenGeometria(el);
                if (v > 0) vol += v;
            }
            return vol;
        }

        /// <summary>
        /// Only curve-based elements add length; elements with a point location or none add 0.
        /// Failures are logged per element and the sum continues in feet.
        /// </summary>
        private static double ActualizarLongitud(List<Element> elementos)
        {
            double len = 0;
            foreach (var el in elementos)
            {
                try
                {
                    var lc = el.Location as LocationCurve;
                    if (lc?.Curve != null)
                        len += lc.Curve.Length;
                }
                catch (Exception ex)
                {
                    Diagnostics2.ErrorLogger.LogException("Memoria", "Longitud de elemento", ex);
                }
            }
            return len;
        }

        /// <summary>
        /// Returns 0 when the parameter is absent, is not stored as a double, or reading throws, so
        /// callers treat 0 as "no value".
        /// </summary>
        private static double ObtenerParametroDouble(Element el, BuiltInParameter bip)
        {
            try
            {
                var p = el.get_Parameter(bip);
                return p != null && p.StorageType == StorageType.Double ? p.AsDouble() : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Sums solid volumes at medium detail from top-level solids and one level of instance
        /// geometry; solids nested deeper are not reached, and any exception yields 0.
        /// </summary>
        private static double CalcularVolumenGeometria(Element el)
        {
            try
            {
                var opt = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Medium };
                var geom = el.get_Geometry(opt);
                if (geom == null) return 0;

                double vol = 0;
                foreach (var obj in geom)
                {
                    if (obj is Solid solid && solid.Volume > 0) vol += solid.Volume;
                    else if (obj is GeometryInstance gi)
                    {
                        // GetInstanceGeometry returns the instance's solids placed in model
                        // coordinates, which keeps each volume the same as in the family.
                        foreach (var sub in gi.GetInstanceGeometry())
                            if (sub is Solid s && s.Volume > 0) vol += s.Volume;
                    }
                }
                return vol;
            }
            catch { return 0; }
        }

        /// <summary>
        /// The false argument leaves out paint materials; ids that do not resolve to a named
        /// Material are skipped, and a failure returns whatever names were found before it.
        /// </summary>
        private static IEnumerable<string> ObtenerMaterialesNombre(Document doc, Element el)
        {
            var nombres = new List<string>();
            try
            {
                var matIds = el.GetMaterialIds(false);
                foreach (var matId in matIds)
                {
                    if (doc.GetElement(matId) is Material m && !string.IsNullOrWhiteSpace(m.Name))
                        nombres.Add(m.Name);
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Memoria", "Materiales de elemento", ex);
            }
            return nombres;
        }

        /// <summary>
        /// Tries the candidate parameters in order and returns the first usable level name; an
        /// element with none still counts but adds no level.
        /// </summary>
        private static string? ObtenerNivelNombre(Document doc, Element el)
        {
            BuiltInParameter[] candidatos =
            {
                BuiltInParameter.FAMILY_LEVEL_PARAM,
                BuiltInParameter.SCHEDULE_LEVEL_PARAM,
                BuiltInParameter.LEVEL_PARAM,
                BuiltInParameter.RBS_START_LEVEL_PARAM,
                BuiltInParameter.WALL_BASE_CONSTRAINT,
                BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM
            };

            try
            {
                foreach (var bip in candidatos)
                {
                    var p = el.get_Parameter(bip);
                    if (p == null) continue;

                    // An ElementId parameter gives a name only if it points to a Level; a string
                    // parameter is returned as stored; other storage types are ignored and the
                    // next candidate is tried.
                    if (p.StorageType == StorageType.ElementId)
                    {
                        var id = p.AsElementId();
                        if (id != ElementId.InvalidElementId && doc.GetElement(id) is Level lv)
                            return lv.Name;
                    }
                    else if (p.StorageType == StorageType.String)
                    {
                        var s = p.AsString();
                        if (!string.IsNullOrWhiteSpace(s)) return s;
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException("Memoria", "Nivel de elemento", ex);
            }
            return null;
        }

        /// <summary>
        /// Piece rows always use the unit "Pza" whatever the unit system, and a count of 0 adds no
        /// row.
        /// </summary>
        private static void AgregarFila(EspecialidadData esp, string label, int count)
        {
            if (count > 0)
                esp.Cuadro.Add(new MetradoRow(label, "Pza", count));
        }

        /// <summary>
        /// Areas are summed in square feet and converted once. Example: 1000 ft² × 0.09290304 =
        /// 92.90304 m² before AreaFromM2.
        /// </summary>
        private static void AgregarFila(EspecialidadData esp, string label, IEnumerable<Element> elementos,
                                        IUnitSystemProfile units)
        {
            double areaTotal = 0;
            foreach (var el in elementos)
                areaTotal += ObtenerParametroDouble(el, BuiltInParameter.HOST_AREA_COMPUTED);

            if (areaTotal > 0)
                esp.Cuadro.Add(new MetradoRow(label, units.AreaLabel, units.AreaFromM2(areaTotal * Ft2ToM2)));
        }

        private static void CerrarEspecialidad(EspecialidadData esp, HashSet<string> niveles,
                                               HashSet<string> materiales)
        {
            // Names are sorted with the default string comparison before taking the first 20.
            // Example: 25 levels gives 20 listed and NivelesOmitidos = 5.
            esp.Niveles = niveles.OrderBy(n => n).Take(TopeListado).ToList();
            esp.Materiales = materiales.OrderBy(m => m).Take(TopeListado).ToList();
            // Math.Max keeps the omitted counts at zero or above when there are fewer than 20
            // names.
            esp.NivelesOmitidos = Math.Max(0, niveles.Count - esp.Niveles.Count);
            esp.MaterialesOmitidos = Math.Max(0, materiales.Count - esp.Materiales.Count);
        }

        private static string NombreArchivo(Document doc)
        {
            // A blank title, or one that throws when read, gives the fixed label "Sin nombre".
            try { return string.IsNullOrWhiteSpace(doc.Title) ? "Sin nombre" : doc.Title; }
            catch { return "Sin nombre"; }
        }

        // ================================================================
        //  RESOLUCIÓN REGIONAL (país → unidades / moneda / tributo / normativa)
        // ================================================================

        /// <summary>
        /// País efectivo para normativa/región: el país guardado en la configuración del
        /// usuario si existe; si no, el del contexto regional actual.
        /// </summary>
        static string ResolveEffectiveCountry()
        {
            // A saved country code is trimmed and upper-cased before use; when settings are null
            // or blank, the context's code is returned unchanged.
            var ctx = RegionProfileContext.Current;
            var settings = CountryDetectionService.LoadSettings();
            string code = settings?.CountryCode;
            return string.IsNullOrWhiteSpace(code) ? ctx.CountryCode : code.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Sistema de unidades del país efectivo: el del contexto regional si coincide con
        /// <paramref name="countryCode"/>; si no, imperial o métrico según el país.
        /// </summary>
        static IUnitSystemProfile ResolveUnitsForCountry(string countryCode)
        {
            var ctx = RegionProfileContext.Current;
            // The match ignores case, so "pe" matches "PE"; on a match the context's own unit
            // profile is reused, otherwise IsImperial chooses between a new imperial or metric
            // profile.
            if (string.Equals(ctx.CountryCode, countryCode, StringComparison.OrdinalIgnoreCase))
                return ctx.Units;
            return MelmeBex.Models.MemoriaDescriptiva.Regional.CountryUnitSystem.IsImperial(countryCode)
                ? (IUnitSystemProfile)new ImperialUnitSystem()
                : new MetricUnitSystem();
        }

        /// <summary>
        /// Captura de país/moneda/unidades/tributo/cultura para la extracción. El nombre del
        /// país sale de la normativa del país efectivo; moneda, tributo y cultura, del
        /// contexto regional actual.
        /// </summary>
        static RegionSnapshot BuildRegionSnapshot(string countryCode, IUnitSystemProfile units)
        {
            // The country name comes from the effective country's normativa, but currency, tax and
            // culture always come from the current context, so they can belong to a different
            // country when the saved setting overrides it. A null culture falls back to "es-PE".
            var ctx = RegionProfileContext.Current;
            var ppto = NormativaRegistry.GetForCountry(countryCode);
            return new RegionSnapshot
            {
                CountryCode = countryCode,
                CountryName = ppto.PaisNombre,
                CurrencyCode = ctx.Currency.Code,
                CurrencySymbol = ctx.Currency.Symbol,
                UnitVolume = units.VolumeLabel,
                UnitArea = units.AreaLabel,
                UnitLength = units.LengthLabel,
                TaxName = ctx.Tax.Name,
                CultureName = ctx.Culture?.Name ?? "es-PE"
            };
        }
    }
}
