/*
 * Fills the export request in place: for every category of every discipline it rebuilds the
 * headers and rows from the model's elements, then replaces the pipe summary. A level name from
 * the request is resolved once to a level id, and a category keeps an element only if its own
 * level or one of the NivelParams level parameters points to that level. LeerCampo reads each cell
 * by trying built-in, named, Spanish-alias and type parameters in turn. For TELVIVIO_* fields it falls
 * back to a measure computed by OrigenEvvilin and cached per element in _medidas for the run.
 * Rows are sorted by grouping columns, level elevation, mark and element id, optionally collapsed
 * into a summary, and the most frequent detected material is recorded on the category. Internal
 * feet, square feet, cubic feet and radians become metres, square and cubic metres, millimetres or
 * degrees according to each field's Magnitud.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Models.Cuantificacion;
using MelmeBex.Models.Metrados;
using MelmeBex.Services.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Helper para extraer datos de schedules de Revit y popularlos en modelos de exportación
    /// </summary>
    public static class ScheduleDataExtractor
    {
        // Categorías tratadas como tramos de tubería (rígida y flexible).
        private static readonly int[] CategoriasTuberia = { (int)BuiltInCategory.OST_PipeCurves, (int)BuiltInCategory.OST_FlexPipeCurves };

        // Parámetros de nivel habituales, en orden de prioridad.
        private static readonly BuiltInParameter[] NivelParams =
        {
            BuiltInParameter.SCHEDULE_LEVEL_PARAM, BuiltInParameter.FAMILY_LEVEL_PARAM,
            BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM,
            BuiltInParameter.LEVEL_PARAM, BuiltInParameter.WALL_BASE_CONSTRAINT,
            BuiltInParameter.RBS_START_LEVEL_PARAM
        };

        /// <summary>
        /// Per-thread cache of OrigenEvvilin measures, keyed by element id value.
        /// PopulateScheduleData replaces it at the start of each run so measures from an earlier
        /// export, possibly of another document, are never reused. SinSellar creates it when a
        /// thread reaches it while it is still null.
        /// </summary>
        [System.ThreadStatic]
        private static Dictionary<long, MedidaOrigen> _medidas;

        /// <summary>
        /// Rellena los datos de schedules de Revit en las categorías de una solicitud de exportación
        /// </summary>
        public static void PopulateScheduleData(Autodesk.Revit.DB.Document doc, FullExportRequest request)
        {
            // A missing document or request leaves everything untouched, including the pipe
            // summary and the cache.
            if (doc == null || request == null) return;
            // Reset before any category is read, because SinSellar looks measures up by element id
            // value alone.
            _medidas = new Dictionary<long, MedidaOrigen>();

            // Filtrado de alcance del reporte. El nivel llega como nombre desde la vista;
            // el filtro es opcional (null/vacío = sin filtrar).
            ElementId nivelId = ResolverNivel(doc, request.NivelFiltro);
            // Elevations of all levels are gathered once and shared by every category as the level
            // sort key.
            Dictionary<ElementId, double> cotasNivel = CotasDeNiveles(doc);

            foreach (var disciplina in request.Disciplinas)
            {
                foreach (var categoria in disciplina.Categorias)
                {
                    // A failure in one category empties only that category's rows and is logged.
                    // The loop goes on with the next category, and headers already rebuilt for the
                    // failed one stay in place.
                    try
                    {
                        LlenarCategoria(doc, categoria, nivelId, cotasNivel, request.Resumen);
                    }
                    catch (Exception ex)
                    {
                        categoria.Filas.Clear();
                        Diagnostics2.ErrorLogger.LogException("Cuantificacion", "ScheduleDataExtractor.PopulateScheduleData", "No se pudieron leer los elementos de «" + categoria.Nombre + "»: " + ex.Message, ex);
                    }
                }
            }

            // Always replaced, with an empty list when no pipe category was requested. The pipe
            // elements are collected again rather than taken from the category rows, so the
            // summary does not depend on field configuration or on summary mode.
            request.Tuberias = TuberiasPorSistema(doc, request, nivelId);
        }

        /// <summary>
        /// Sistemas de tubería y riesgo del modelo, en la misma malla que el reporte de tuberías.
        /// Los tramos se toman de las categorías de tubería del propio lote.
        /// </summary>
        private static List<FilaTuberiaExport> TuberiasPorSistema(Autodesk.Revit.DB.Document doc, FullExportRequest request, ElementId nivelId)
        {
            // Keyed by element id value, so an element collected by both a rigid and a flexible
            // pipe category, or by the same category listed twice with different filters, is
            // counted once.
            var vistos = new Dictionary<long, Autodesk.Revit.DB.Element>();
            // Only categories whose BuiltInCategoryId is one of CategoriasTuberia feed the
            // summary; other categories of the batch are ignored here.
            foreach (var cat in request.Disciplinas.SelectMany(d => d.Categorias).Where(c => CategoriasTuberia.Contains(c.BuiltInCategoryId)))
            {
                var bic = (BuiltInCategory)cat.BuiltInCategoryId;
                // Same collection rule as LlenarCategoria: the category's FiltroRevit, when
                // present, narrows the collector.
                var elems = string.IsNullOrEmpty(cat.FiltroRevit)
                    ? FilteredCollectorHelper.GetElements(doc, bic)
                    : FilteredCollectorHelper.GetElementsWithFilter(doc, bic, cat.FiltroRevit);
                foreach (var e in elems)
                    if (nivelId == null || PerteneceANivel(doc, e, nivelId)) vistos[e.Id.ElementIdToLong()] = e;
            }
            // With no pipe elements the grouping service is not called at all.
            if (vistos.Count == 0) return new List<FilaTuberiaExport>();

            var grupos = MetradoTuberiasService.Agrupar(doc, vistos.Values);
            // Each group maps one to one to an export row. The risk text is filled only for
            // fire-protection groups whose risk is not Ninguno, and is empty for every other
            // group.
            return grupos.Select(g => new FilaTuberiaExport
            {
                Sistema = g.Sistema,
                Categoria = g.Categoria,
                Diametro = g.Diametro,
                Nivel = g.Nivel,
                Riesgo = g.Clase == SistemaMep.ContraIncendio && g.Riesgo != ClaseRiesgo.NoDeterminada ? g.Riesgo.ToString() : string.Empty,
                Partida = g.Partida().DisplayCompleto,
                Elementos = g.Elementos,
                Longitud = g.Longitud
            }).ToList();
        }

        /// <summary>Nivel del nombre solicitado desde la vista (p.ej. "Nivel 1"); null si no se indicó o no existe.</summary>
        private static ElementId ResolverNivel(Autodesk.Revit.DB.Document doc, string nombreNivel)
        {
            // A blank or whitespace-only name means no level filter.
            if (string.IsNullOrWhiteSpace(nombreNivel)) return null;
            try
            {
                // The whole name must match, ignoring case: "nivel 1" finds a level named "Nivel
                // 1", and the first match wins. A name that matches no level gives null, so
                // callers then export every level, the same as with no filter.
                var lvl = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .FirstOrDefault(l => string.Equals(l.Name, nombreNivel, StringComparison.OrdinalIgnoreCase));
                return lvl?.Id;
            }
            catch { return null; }
        }

        /// <summary>
        /// Maps each level id to its Elevation in internal feet. The values are only used to order
        /// rows, so no unit conversion is needed; a repeated id would overwrite the earlier entry.
        /// </summary>
        private static Dictionary<ElementId, double> CotasDeNiveles(Autodesk.Revit.DB.Document doc)
        {
            var cotas = new Dictionary<ElementId, double>();
            foreach (var lvl in FilteredCollectorHelper.GetLevels(doc))
                cotas[lvl.Id] = lvl.Elevation;
            return cotas;
        }

        /// <summary>
        /// Cota (elevación en pies internos) del elemento: por su Level o por cualquier parámetro
        /// de nivel conocido. Sentinel alto si no se puede — lo que no tiene nivel va al final.
        /// </summary>
        private static double CotaDe(Autodesk.Revit.DB.Element elem, Dictionary<ElementId, double> cotas)
        {
            try
            {
                // The element's own level wins. A LevelId missing from the map, such as an invalid
                // id, falls through to the parameters.
                if (elem.LevelId != null && cotas.TryGetValue(elem.LevelId, out var c)) return c;
                // Parameters are tried in NivelParams order, and the first one holding the id of a
                // known level gives the elevation.
                foreach (var bip in NivelParams)
                {
                    var p = elem.get_Parameter(bip);
                    if (p != null && p.StorageType == StorageType.ElementId && cotas.TryGetValue(p.AsElementId(), out c)) return c;
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Cuantificacion", "ScheduleDataExtractor.CotaDe", ex); }
            // double.MaxValue is also returned when reading throws, so such rows sort after every
            // row with a level among rows sharing the same grouping values.
            return double.MaxValue;
        }

        /// <summary>Orden semántico del Excel: códigos con orden natural por segmentos (CSI, secciones), cota de nivel y luego marca.</summary>
        private sealed class FilaOrdenable
        {
            /// <summary>
            /// Cells are carried along untouched; only the other properties act as sort keys.
            /// </summary>
            public List<CeldaExport> Celdas { get; set; } = new List<CeldaExport>();
            /// <summary>
            /// Text of the grouping columns in field-configuration order. Every row of one category
            /// has the same count, because all rows use the same index array.
            /// </summary>
            public string[] Grupos { get; set; } = Array.Empty<string>();
            /// <summary>
            /// Elevation in internal feet from CotaDe, or double.MaxValue when unknown.
            /// </summary>
            public double Cota { get; set; }
            public string Marca { get; set; } = string.Empty;
            public long Id { get; set; }
        }

        /// <summary>
        /// Compares grouping texts position by position with ComparadorNatural.Instancia, then
        /// elevation ascending, then mark with the same comparer, then element id. The id step
        /// gives a total order, so List.Sort, which is not stable, yields the same order on every
        /// run. Example: two rows with equal groups at elevations 0 and 10.5 ft put 0 first; if
        /// both are at 0 with equal marks, the lower id goes first.
        /// </summary>
        private static int Comparar(FilaOrdenable a, FilaOrdenable b)
        {
            var cmp = ComparadorNatural.Instancia;
            // The loop bound uses the shorter array, so rows with different group counts cannot
            // index out of range.
            for (int i = 0; i < Math.Min(a.Grupos.Length, b.Grupos.Length); i++)
            {
                int r = cmp.Compare(a.Grupos[i], b.Grupos[i]);
                if (r != 0) return r;
            }
            int byCota = a.Cota.CompareTo(b.Cota);
            if (byCota != 0) return byCota;
            int byMarca = cmp.Compare(a.Marca, b.Marca);
            return byMarca != 0 ? byMarca : a.Id.CompareTo(b.Id);
        }

        /// <summary>
        /// Rebuilds one category in this order: headers from the field configuration, one row per
        /// collected element, the sort, an optional summary, then the element count and material.
        /// </summary>
        private static void LlenarCategoria(Autodesk.Revit.DB.Document doc, CategoriaExportData cat, ElementId nivelId, Dictionary<ElementId, double> cotas, bool resumen)
        {
            // Without a category id or any fields, the category is left exactly as it came:
            // headers, rows and counts are not touched.
            if (cat.BuiltInCategoryId == 0 || cat.CamposConfig == null || cat.CamposConfig.Count == 0) return;

            var builtIn = (BuiltInCategory)cat.BuiltInCategoryId;
            // Headers are cleared and rebuilt on each call so repeated runs do not append
            // duplicates. Each label goes through UnidadesPais.Encabezado together with the
            // field's Magnitud.
            cat.Encabezados.Clear();
            foreach (var campo in cat.CamposConfig)
                cat.Encabezados.Add(UnidadesPais.Encabezado(campo.EtiquetaEfectiva, campo.Magnitud));

            var elements = string.IsNullOrEmpty(cat.FiltroRevit)
                ? FilteredCollectorHelper.GetElements(doc, builtIn)
                : FilteredCollectorHelper.GetElementsWithFilter(doc, builtIn, cat.FiltroRevit);

            // Scope de cuantificación por nivel: solo los elementos del nivel solicitado.
            if (nivelId != null)
                elements = elements.Where(e => PerteneceANivel(doc, e, nivelId)).ToList();

            cat.Filas.Clear();
            // Material counting ignores case, so "Concreto" and "concreto" add to one entry,
            // stored under the first spelling seen.
            var materiales = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // Columnas categóricas (las que no dependen de la geometría): por ellas se ordena el Excel.
            var indicesCategoricos = cat.CamposConfig
                .Select((campo, i) => new { campo, i })
                .Where(x => x.campo.EsAgrupacion)
                .Select(x => x.i)
                .ToArray();

            // Example: fields [Tipo (grouping), Nivel (grouping), Volumen] give indexes [0, 1].
            // Each row's Grupos then holds the text of its first two cells, and Volumen never
            // affects order.
            var filasOrdenables = new List<FilaOrdenable>();
            foreach (var elem in elements)
            {
                // One cell per configured field, in configuration order, so every row lines up
                // with the headers.
                var fila = new List<CeldaExport>(cat.CamposConfig.Count);
                foreach (var campo in cat.CamposConfig)
                    fila.Add(LeerCampo(doc, elem, campo));

                // Group texts come from each cell's ToString, so numeric grouping columns are
                // compared by their text form.
                filasOrdenables.Add(new FilaOrdenable
                {
                    Celdas = fila,
                    Grupos = indicesCategoricos.Select(i => fila[i].ToString()).ToArray(),
                    Cota = CotaDe(elem, cotas),
                    Marca = elem.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? string.Empty,
                    Id = elem.Id.ElementIdToLong()
                });

                // Detección de material por categoría
                string material = DetectarMaterial(doc, elem);
                // Elements with no detectable material are left out of the count.
                if (!string.IsNullOrEmpty(material))
                {
                    materiales.TryGetValue(material, out int count);
                    materiales[material] = count + 1;
                }
            }

            // Orden semántico: códigos/secciones por orden natural, luego por cota de nivel y marca.
            filasOrdenables.Sort(Comparar);
            // Only the cells survive the sort; the sort keys are dropped.
            var filasOrdenadas = filasOrdenables.Select(f => f.Celdas).ToList();

            // In summary mode, ResumenCuantificacion.Agrupar receives the already sorted rows and
            // its output is added instead of them. Otherwise one row per element is added.
            cat.Filas.AddRange(resumen ? ResumenCuantificacion.Agrupar(cat.CamposConfig, filasOrdenadas) : filasOrdenadas);
            cat.TotalElementos = filasOrdenables.Count; // elementos físicos (el resumen agrupa filas)

            // The most frequent material is set only when the category has none yet, so a value
            // set earlier is kept. Example: counts Concreto 12 and Acero 3 give "Concreto".
            if (string.IsNullOrEmpty(cat.MaterialDetectado) && materiales.Count > 0)
                cat.MaterialDetectado = materiales.OrderByDescending(kv => kv.Value).First().Key;
        }

        /// <summary>
        /// Indica si el elemento pertenece al nivel dado. Revisa el <c>Level</c> del elemento y los
        /// parámetros nativos de nivel (schedule level, level, base level, reference level, base
        /// constraint), que en placeholders y subcategorías reflejan el nivel real.
        /// </summary>
        private static bool PerteneceANivel(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element elem, ElementId nivelId)
        {
            // A null level id accepts every element, matching the unfiltered case.
            if (nivelId == null) return true;
            try
            {
                // An element can still match through a parameter when its LevelId points elsewhere
                // or is invalid, because the parameter loop runs whenever this test fails.
                if (elem.LevelId != null && elem.LevelId == nivelId) return true;
                // Level puede ser nulo en elementos por categoría (placeholders, barras): se revisan
                // los parámetros nativos de nivel conocidos.
                foreach (var bip in NivelParams)
                {
                    var p = elem.get_Parameter(bip);
                    if (p != null && p.StorageType == StorageType.ElementId && p.AsElementId() == nivelId) return true;
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Cuantificacion", "ScheduleDataExtractor.PerteneceANivel", ex); }
            // Exceptions are logged and treated as "not on the level", so such elements drop out
            // of a level-filtered export.
            return false;
        }

        /// <summary>
        /// Lee un campo del elemento: el parámetro resuelto por nombre (nativo, alias o del tipo) o,
        /// si no tiene valor, el cálculo TELVIVIO_* sin sellar. Vacío si no está en ninguna de las dos
        /// capas (nada de números inventados).
        /// </summary>
        private static CeldaExport LeerCampo(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element elem, CampoConfig campo)
        {
            // A field with no Revit name gives an empty cell before anything is read.
            var nombre = campo.NombreRevit ?? string.Empty;
            if (nombre.Length == 0) return CeldaExport.Vacia();
            // A calculated count field is 1 for every element whatever its parameters, so
            // totalling or summarising rows counts elements.
            if (campo.EsCalculado && campo.Magnitud == MagnitudTipo.Conteo) return CeldaExport.DeNumero(1, MagnitudTipo.Conteo);
            // The name is compared lower-cased, so "Familia y Tipo" also matches.
            var clave = nombre.ToLowerInvariant();
            // «Familia y tipo» no es un parámetro: se arma con el nombre de familia y el de tipo.
            if (clave == "family and type" || clave == "familia y tipo") return CeldaExport.DeTexto(FamiliaYTipo(doc, elem));
            var param = ResolverParametro(doc, elem, nombre);
            // A missing parameter, one without a value, or an empty string goes to the TELVIVIO_*
            // fallback. For any other name SinSellar returns null, and the cell is left empty
            // rather than zero.
            if (param == null || !param.HasValue || (param.StorageType == StorageType.String && string.IsNullOrEmpty(param.AsString())))
                return SinSellar(elem, nombre, campo) ?? CeldaExport.Vacia();
            // Doubles become numbers when the field has a Magnitud other than its zero value or is
            // totalizable, and they pass through ConvertirASi. Example: an Area field reading
            // 107.64 ft² becomes about 10.0 m².
            if ((campo.Magnitud != 0 || campo.EsTotalizable) && param.StorageType == StorageType.Double) return CeldaExport.DeNumero(ConvertirASi(param.AsDouble(), campo.Magnitud), campo.Magnitud);
            // Totalizable integers become numbers with no unit conversion; non-totalizable
            // integers fall through to text.
            if (campo.EsTotalizable && param.StorageType == StorageType.Integer) return CeldaExport.DeNumero(param.AsInteger(), campo.Magnitud);
            // Everything else is shown as text via LeerTexto, including doubles of fields with
            // neither a magnitude nor the totalizable flag.
            return CeldaExport.DeTexto(LeerTexto(doc, param));
        }

        /// <summary>
        /// El campo TELVIVIO_* no está sellado en el elemento (modelo de Revit sin correr el sellado por
        /// categoría) → se calcula aquí con la misma política de OrigenEvvilin. Así el Excel y los
        /// exporters funcionan contra cualquier modelo, no solo los ya sellados. La medida interna
        /// (pies/pies²/pies³/kg) se convierte según la magnitud del campo. null si el campo no es
        /// TELVIVIO_* o no hay medida aplicable.
        /// </summary>
        private static CeldaExport SinSellar(Autodesk.Revit.DB.Element elem, string nombre, CampoConfig campo)
        {
            try
            {
                // Only names beginning with TELVIVIO_, in any case, are computed; any other name
                // yields null, so LeerCampo leaves the cell empty.
                if (!nombre.StartsWith("TELVIVIO_", StringComparison.OrdinalIgnoreCase)) return null;
                // Medida memoizada por ElementId durante la corrida de exportación (el reporte pide
                // varios campos por elemento).
                long id = elem.Id.ElementIdToLong();
                if (_medidas == null) _medidas = new Dictionary<long, MedidaOrigen>();
                // OrigenEvvilin.Medir runs at most once per element per run, even when several
                // TELVIVIO_* fields are read. A null result is cached as well, so it is not retried.
                if (!_medidas.TryGetValue(id, out var m)) _medidas[id] = m = OrigenEvvilin.Medir(elem, null);
                // Holds the value in internal units, or kg for weight, and is converted once at
                // the end according to the field's Magnitud.
                double? si = null;
                switch (nombre.ToUpperInvariant())
                {
                    // Text fields return directly and skip conversion; a null measure yields null.
                    case "TELVIVIO_ORIGEN": return m == null ? null : CeldaExport.DeTexto(m.Origen);
                    case "TELVIVIO_DESCRIPCION": return m == null ? null : CeldaExport.DeTexto(m.Descripcion);
                    // The piece count widens to double; under a Conteo magnitud ConvertirASi
                    // leaves it unchanged.
                    case "TELVIVIO_CANTIDAD": si = m == null ? default(int?) : m.Piezas; break;
                    case "TELVIVIO_LONGITUD": si = m == null ? default(double?) : m.LongitudPies; break;
                    case "TELVIVIO_AREA": si = m == null ? default(double?) : m.AreaPies2; break;
                    // For stairs whose measure has no volume, OrigenEvvilin.VolumenGeometrico
                    // supplies it; other categories simply stay without a value.
                    case "TELVIVIO_VOLUMEN":
                        si = m == null ? default(double?) : m.VolumenPies3;
                        if (!si.HasValue && elem.Category != null && elem.Category.Id.ElementIdToLong() == (long)BuiltInCategory.OST_Stairs)
                            si = OrigenEvvilin.VolumenGeometrico(elem); // parámetro ausente en modelo viejo
                        break;
                    case "TELVIVIO_PESO":
                        si = m == null ? default(double?) : m.PesoKg;
                        // When the measure gives no weight, rebar tries PesoBarra first. Any
                        // element still without a weight takes Item2 of MaterialDePieza, and kg
                        // passes through ConvertirASi unchanged unless the field's Magnitud is one
                        // it converts.
                        if (!si.HasValue)
                        {
                            // Modelo viejo: parámetro Peso ausente.
                            if (elem.Category != null && elem.Category.Id.ElementIdToLong() == (long)BuiltInCategory.OST_Rebar)
                                si = OrigenEvvilin.PesoBarra(elem);
                            si = si ?? OrigenEvvilin.MaterialDePieza(elem).Item2;
                        }
                        break;
                    // Always read from Item1 of MaterialDePieza, without the cached measure, so it
                    // works even when Medir returned null.
                    case "TELVIVIO_PIE_TABLAR": si = OrigenEvvilin.MaterialDePieza(elem).Item1; break;
                    // Unknown TELVIVIO_ names return null before any conversion.
                    default: return null;
                }
                // A missing value yields null, which LeerCampo turns into an empty cell.
                return si.HasValue
                    ? CeldaExport.DeNumero(ConvertirASi(si.Value, campo.Magnitud), campo.Magnitud)
                    : null;
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Cuantificacion", "ScheduleDataExtractor.SinSellar", ex); return null; }
        }

        /// <summary>Los calculados nativos viven en unidades internas (pies/pies²/pies³); se convierten
        /// aquí a SI para el reporte. Conteo, texto y peso (kg) no se convierten.</summary>
        private static double ConvertirASi(double valorInterno, MagnitudTipo magnitud)
        {
            // Magnitudes not listed here, such as Conteo, are returned unchanged.
            switch (magnitud)
            {
                // Example: 10 ft gives 3.048 m.
                case MagnitudTipo.Longitud: return UnitConverter.FeetToMeters(valorInterno);
                case MagnitudTipo.Area: return UnitConverter.SqFeetToSqMeters(valorInterno);
                case MagnitudTipo.Volumen: return UnitConverter.CubFeetToCubMeters(valorInterno);
                // Feet to metres, then to millimetres: 0.5 ft gives 0.1524 m, then 152.4 mm.
                case MagnitudTipo.Menor: return UnitConverter.FeetToMeters(valorInterno) * 1000.0; // lado → mm
                // Example: π/2 rad gives 90°.
                case MagnitudTipo.Angulo: return valorInterno * (180.0 / Math.PI);                 // rad → grados
                default: return valorInterno;
            }
        }

        // Mapeo de parámetros obtenidos con nombres en inglés (BuiltInParameter)
        private static readonly Dictionary<string, BuiltInParameter[]> BipPorNombre = new Dictionary<string, BuiltInParameter[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Area", new BuiltInParameter[] { BuiltInParameter.HOST_AREA_COMPUTED } },
            { "Volume", new BuiltInParameter[] { BuiltInParameter.HOST_VOLUME_COMPUTED, BuiltInParameter.STRUCTURAL_REBAR_TOTAL_VOLUME } },
            { "Perimeter", new BuiltInParameter[] { BuiltInParameter.HOST_PERIMETER_COMPUTED } },
            { "Mark", new BuiltInParameter[] { BuiltInParameter.ALL_MODEL_MARK } },
            { "Comments", new BuiltInParameter[] { BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS } },
            { "Length", new BuiltInParameter[] { BuiltInParameter.CURVE_ELEM_LENGTH, BuiltInParameter.FRAG_LENGTH1 } },
            { "Cut Length", new BuiltInParameter[] { BuiltInParameter.STRUCTURAL_FRAME_CUT_LENGTH } },
            { "Thickness", new BuiltInParameter[] { BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, BuiltInParameter.WALL_ATTR_WIDTH_PARAM } },
            { "Width", new BuiltInParameter[] { BuiltInParameter.GENERIC_WIDTH, BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.WALL_ATTR_WIDTH_PARAM, BuiltInParameter.GENERIC_WIDTH, BuiltInParameter.RBS_CURVE_WIDTH_PARAM } },
            { "Height", new BuiltInParameter[] { BuiltInParameter.GENERIC_HEIGHT, BuiltInParameter.FAMILY_HEIGHT_PARAM, BuiltInParameter.WALL_USER_HEIGHT_PARAM, BuiltInParameter.GENERIC_HEIGHT, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM } },
            { "Level", new BuiltInParameter[] { BuiltInParameter.SCHEDULE_LEVEL_PARAM, BuiltInParameter.FAMILY_LEVEL_PARAM, BuiltInParameter.LEVEL_PARAM } },
            { "Base Level", new BuiltInParameter[] { BuiltInParameter.FAMILY_BASE_LEVEL_PARAM } },
            { "Top Level", new BuiltInParameter[] { BuiltInParameter.FAMILY_TOP_LEVEL_PARAM } },
            { "Reference Level", new BuiltInParameter[] { BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, BuiltInParameter.RBS_START_LEVEL_PARAM } },
            { "Base Constraint", new BuiltInParameter[] { BuiltInParameter.WALL_BASE_CONSTRAINT } },
            { "Top Constraint", new BuiltInParameter[] { BuiltInParameter.WALL_HEIGHT_TYPE } },
            { "Slope", new BuiltInParameter[] { BuiltInParameter.ROOF_SLOPE, BuiltInParameter.STRUCTURAL_FRAME_CUT_PITCH } },
            { "Size", new BuiltInParameter[] { BuiltInParameter.RBS_CALCULATED_SIZE } },
            { "System Type", new BuiltInParameter[] { BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM } },
            { "Structural Usage", new BuiltInParameter[] { BuiltInParameter.STRUCTURAL_FAMILY_USAGE_PARAM } },
            { "Column Location Mark", new BuiltInParameter[] { BuiltInParameter.COLUMN_LOCATION_MARK } },
            { "Bar Diameter", new BuiltInParameter[] { BuiltInParameter.REBAR_BAR_DIAMETER } },
            { "Total Bar Length", new BuiltInParameter[] { BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH } },
            { "Host Mark", new BuiltInParameter[] { BuiltInParameter.REBAR_ELEM_HOST_MARK } },
            { "Partition", new BuiltInParameter[] { BuiltInParameter.FAMILY_CURTAIN_PANEL_PART_PARAM } },
            { "Actual Tread Depth", new BuiltInParameter[] { BuiltInParameter.STAIRS_ACTUAL_TREAD_DEPTH } },
            { "Actual Riser Height", new BuiltInParameter[] { BuiltInParameter.STAIRS_ACTUAL_RISER_HEIGHT } },
            { "Actual Number of Risers", new BuiltInParameter[] { BuiltInParameter.STAIRS_ACTUAL_NUM_RISERS } },
            { "Elevation at Bottom", new BuiltInParameter[] { BuiltInParameter.STAIRS_RUN_BASE_ELEVATION } }
        };

        // Nombres en español de los parámetros, para plantillas localizadas.
        private static readonly Dictionary<string, string[]> AliasPorNombre = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Area", new[] { "Área", "Superficie" } },
            { "Volume", new[] { "Volumen" } },
            { "Length", new[] { "Longitud", "Largo" } },
            { "Width", new[] { "Anchura", "Ancho" } },
            { "Height", new[] { "Altura", "Alto" } },
            { "Thickness", new[] { "Espesor", "Grosor" } },
            { "Perimeter", new[] { "Perímetro", "Perimetro" } },
            { "Mark", new[] { "Marca" } },
            { "Level", new[] { "Nivel" } },
            { "Base Level", new[] { "Nivel base", "Nivel Base" } },
            { "Top Level", new[] { "Nivel superior", "Nivel Superior" } },
            { "Reference Level", new[] { "Nivel de referencia" } },
            { "Size", new[] { "Tamaño", "Tamano" } },
            { "System Type", new[] { "Tipo de sistema" } },
            { "Slope", new[] { "Pendiente" } },
            { "Cut Length", new[] { "Longitud de corte" } },
            { "Column Length", new[] { "Longitud de columna", "Longitud del pilar" } },
            { "Span", new[] { "Luz", "Longitud de luz" } },
            { "Projected Area", new[] { "Área proyectada", "Area proyectada" } },
            { "Structural Usage", new[] { "Uso estructural" } },
            { "Rebar Bar Type", new[] { "Tipo de barra de armadura" } },
            { "Bar Diameter", new[] { "Diámetro de barra" } },
            { "Total Bar Length", new[] { "Longitud total de barra" } },
            { "Host Mark", new[] { "Marca del anfitrión" } },
            { "Partition", new[] { "Partición" } },
            { "Base Constraint", new[] { "Restricción de base" } },
            { "Top Constraint", new[] { "Restricción superior" } },
            { "Major Wire Diameter", new[] { "Diámetro de barras principales" } },
            { "Minor Wire Diameter", new[] { "Diámetro de barras secundarias" } }
        };

        /// <summary>
        /// Resuelve un parámetro por nombre: (1) parámetro nativo de instancia (BIP),
        /// (2) LookupParameter de instancia, (3) alias en español y (4) parámetro del tipo
        /// por nombre o BIP. Devuelve el parámetro vivo.
        /// </summary>
        private static Parameter ResolverParametro(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element elem, string nombre)
        {
            // The first parameter that exists and HasValue wins. Table keys in BipPorNombre and
            // AliasPorNombre ignore case. Example: "Length" tries CURVE_ELEM_LENGTH, then
            // FRAG_LENGTH1, then an instance parameter literally named "Length", then "Longitud"
            // and "Largo", then the type's "Length" parameter and its built-ins.
            try
            {
                if (BipPorNombre.TryGetValue(nombre, out var bips))
                {
                    // Built-ins are tried in array order, so for "Thickness" a floor thickness is
                    // preferred over a wall width.
                    foreach (var bip in bips)
                    {
                        var p = elem.get_Parameter(bip);
                        if (p != null && p.HasValue) return p;
                    }
                }

                // A lookup by the visible name covers parameters that are not in the table.
                var p1 = elem.LookupParameter(nombre);
                if (p1 != null && p1.HasValue) return p1;

                // Spanish aliases are only tried on the instance, never on the type.
                if (AliasPorNombre.TryGetValue(nombre, out var alias2))
                {
                    foreach (var a in alias2)
                    {
                        var p = elem.LookupParameter(a);
                        if (p != null && p.HasValue) return p;
                    }
                }

                // Respaldo: parámetro del TIPO, cuando Revit guarda el valor en el tipo y no en la instancia.
                var typeId = elem.GetTypeId();
                // The type is tried by name first, then by the table's built-ins. Elements with no
                // type, or an invalid type id, skip this step.
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    var tipo = doc.GetElement(typeId);
                    if (tipo != null)
                    {
                        var pt = tipo.LookupParameter(nombre);
                        if (pt != null && pt.HasValue) return pt;

                        if (BipPorNombre.TryGetValue(nombre, out var bipsTipo))
                        {
                            foreach (var bip in bipsTipo)
                            {
                                var p = tipo.get_Parameter(bip);
                                if (p != null && p.HasValue) return p;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Cuantificacion", "ScheduleDataExtractor.ResolverParametro", ex); }

            // Also reached after any exception, which is logged first.
            return null;
        }

        /// <summary>
        /// Turns a parameter into display text. Any exception gives an empty string, so a cell
        /// never fails here.
        /// </summary>
        private static string LeerTexto(Autodesk.Revit.DB.Document doc, Parameter param)
        {
            try
            {
                switch (param.StorageType)
                {
                    case StorageType.String:
                        return param.AsString() ?? string.Empty;
                        
                    // Element-id parameters show the referenced element's name, such as a level
                    // name. They fall back to the formatted value when the id is invalid or the
                    // element has no name.
                    case StorageType.ElementId:
                        var idValue = param.AsElementId();
                        if (idValue != null && idValue != ElementId.InvalidElementId)
                        {
                            if (doc.GetElement(idValue) is Autodesk.Revit.DB.Element refElem && !string.IsNullOrEmpty(refElem.Name))
                                return refElem.Name;
                        }
                        return param.AsValueString() ?? string.Empty;
                        
                    // Integers prefer the formatted value Revit shows and use the raw number only
                    // when that is empty.
                    case StorageType.Integer:
                        string intValStr = param.AsValueString();
                        if (!string.IsNullOrEmpty(intValStr)) return intValStr;
                        return param.AsInteger().ToString();
                        
                    default:
                        // Doubles and other storage use the display string, which is in the
                        // document's display units and is not converted to SI.
                        return param.AsValueString() ?? param.AsString() ?? string.Empty;
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Columna «Familia y tipo» al estilo Navisworks: nombre de FAMILIA + ': ' + nombre
        /// de TIPO (p.ej. "N8.0: Estribo"). La familia no es un parámetro — es el FamilyName
        /// del ElementType — así que no puede resolverse por LookupParameter: se toma del tipo.
        /// Familia vacía → solo el tipo. Sin tipo → el nombre del elemento.
        /// </summary>
        private static string FamiliaYTipo(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element elem)
        {
            // Any exception is logged and falls back to the element name.
            try
            {
                var typeId = elem.GetTypeId();
                if (typeId != null && typeId != ElementId.InvalidElementId
                    && doc.GetElement(typeId) is ElementType tipo)
                {
                    var familia = tipo.FamilyName ?? string.Empty;
                    var nombreTipo = tipo.Name ?? string.Empty;
                    // Example: family "M_Column" and type "300x600" give "M_Column: 300x600".
                    return string.IsNullOrEmpty(familia) ? nombreTipo : familia + ": " + nombreTipo;
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Cuantificacion", "ScheduleDataExtractor.FamiliaYTipo", ex); }
            // Reached when the element has no type, the type is not an ElementType, or reading
            // failed.
            return elem.Name ?? string.Empty;
        }

        /// <summary>
        /// Searched in array order against the lower-cased element name, and the first substring
        /// match wins. Example: "muro ladrillo acero" matches "acero" before "ladrillo" and gives
        /// "Acero"; "hormig" also catches "hormigón".
        /// </summary>
        private static readonly (string kw, string nombre)[] MaterialPorNombre =
        {
            ("concreto", "Concreto"), ("concrete", "Concreto"), ("hormig", "Concreto"),
            ("acero", "Acero"), ("steel", "Acero"), ("madera", "Madera"), ("wood", "Madera"),
            ("ladrillo", "Ladrillo"), ("brick", "Ladrillo"), ("aluminio", "Aluminio"), ("aluminum", "Aluminio"),
            ("vidrio", "Vidrio"), ("glass", "Vidrio"), ("drywall", "Drywall"), ("yeso", "Drywall")
        };

        /// <summary>
        /// Returns the first material name found, trying in order the instance's structural
        /// material, the type's compound layers, the type's structural material, the element
        /// geometry's materials and finally the name keywords. Returns empty when none applies or
        /// an exception occurs. LlenarCategoria calls it once per element to count materials.
        /// </summary>
        public static string DetectarMaterial(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element elem)
        {
            try
            {
                // 1. Instancia directa (elementos con material asignado)
                var mParam = elem.get_Parameter(BuiltInParameter.STRUCT_MATERIAL_PARAM);
                if (mParam != null && mParam.HasValue)
                {
                    // An id that is not a Material, whether invalid or some other element, is
                    // skipped and the next source is tried.
                    var mat = doc.GetElement(mParam.AsElementId()) as Material;
                    if (mat != null && !string.IsNullOrEmpty(mat.Name)) return mat.Name;
                }

                // 2. Material del tipo de elemento
                var typeId = elem.GetTypeId();
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    var type = doc.GetElement(typeId);
                    
                    // Only host types with a compound structure reach the layer check; other types
                    // go straight to the type's structural material.
                    if (type is HostObjAttributes structType)
                    {
                        var cs = structType.GetCompoundStructure();
                        if (cs != null)
                        {
                            // Preferir la capa estructural (núcleo) del muro/piso, no el acabado.
                            int core = -1;
                            // If the core index cannot be read it stays -1, and only the layer
                            // loop runs.
                            try { core = cs.GetFirstCoreLayerIndex(); } catch (Exception ex1) { Diagnostics2.ErrorLogger.LogException("Cuantificacion", "ScheduleDataExtractor.DetectarMaterial", ex1); }
                            var capas = cs.GetLayers();
                            // The range check guards against an index outside the layer list.
                            if (core >= 0 && core < capas.Count)
                            {
                                string nc = NombreMaterial(doc, capas[core].MaterialId);
                                if (!string.IsNullOrEmpty(nc)) return nc;
                            }
                            // If the core layer has no material, the first layer in list order
                            // that has one is used.
                            foreach (var layer in capas)
                            {
                                string ml = NombreMaterial(doc, layer.MaterialId);
                                if (!string.IsNullOrEmpty(ml)) return ml;
                            }
                        }
                    }
                    
                    // Also reached when the type is not a host type or none of its layers carries
                    // a material.
                    var mTypeParam = type?.get_Parameter(BuiltInParameter.STRUCT_MATERIAL_PARAM);
                    if (mTypeParam != null && mTypeParam.HasValue)
                    {
                        var matId = mTypeParam.AsElementId();
                        string matName = NombreMaterial(doc, matId);
                        if (!string.IsNullOrEmpty(matName)) return matName;
                    }
                }
                
                // 3. Materiales de la geometría del elemento
                var matIds = elem.GetMaterialIds(false);
                // GetMaterialIds(false) leaves out paint materials, and the first id of the
                // returned set is used.
                if (matIds != null && matIds.Count > 0)
                {
                    string first = NombreMaterial(doc, matIds.First());
                    if (!string.IsNullOrEmpty(first)) return first;
                }
                
                // 4. Fallback heurístico
                string lowerName = (elem.Name ?? string.Empty).ToLowerInvariant();
                foreach (var (kw, nombre) in MaterialPorNombre)
                {
                    if (lowerName.Contains(kw))
                        return nombre;
                }
            }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("Cuantificacion", "ScheduleDataExtractor.DetectarMaterial", ex); }
            
            // An empty result means nothing was detected, and LlenarCategoria does not count it.
            return string.Empty;
        }

        /// <summary>
        /// Null ids, invalid ids, ids that are not materials and any exception all give an empty
        /// string, which callers treat as "not found".
        /// </summary>
        private static string NombreMaterial(Autodesk.Revit.DB.Document doc, ElementId id)
        {
            if (id == null || id == ElementId.InvalidElementId) return string.Empty;
            try { return (doc.GetElement(id) as Material)?.Name ?? string.Empty; }
            catch { return string.Empty; }
        }
    }
}
