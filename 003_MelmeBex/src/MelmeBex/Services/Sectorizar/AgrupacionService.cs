/*
 * Consultar drives the whole query: it collects elements for the requested scope with Recolectar,
 * gets each element's group key from Clave and its amount from Medir, and adds them into one
 * FilaGrupo per key. Ordenar then fixes the row order, and the percentages are filled in last.
 * Each query creates one CacheTipos and passes it to every step, so type and level lookups are
 * resolved once per id for the whole run. The parameter names offered to the user come from a
 * sample of the collected elements, not from a fixed list. Nothing is written to the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.BrickEdges;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Sectorizar;
using MelmeBex.Localization;
using MelmeBex.Models.Sectorizar;
using Excavation;

namespace MelmeBex.Services.Sectorizar
{
    /// <summary>
    /// Motor de la sectorización. Sólo lee el modelo y devuelve filas agrupadas: no crea ni
    /// modifica nada en Revit.
    /// </summary>
    public static class AgrupacionService
    {
        /// <summary>Medidas posibles; el conteo es la medida por defecto.</summary>
        public const string Conteo = "Count";
        /// <summary>
        /// Consultar compares the requested measure with these strings; any other non-empty value
        /// is taken as the name of a parameter to sum.
        /// </summary>
        public const string Area = "Area";
        public const string Longitud = "Length";
        public const string Volumen = "Volume";

        /// <summary>Cuántos elementos de cada grupo se muestrean para descubrir parámetros.</summary>
        private const int Muestra = 30;

        /// <summary>
        /// Un pie²/pie³ en m²/m³.
        /// </summary>
        private const double M2PorPie2 = 0.09290304;
        /// <summary>
        /// Equal to 0.3048 cubed, as the square constant above is 0.3048 squared; an internal value
        /// of 10 ft³ becomes about 0.2832 m³.
        /// </summary>
        private const double M3PorPie3 = 0.028316846592;

        /// <summary>
        /// Los niveles del proyecto para elegir FILTRO. El primero, sin id, es "todos".
        /// </summary>
        public static List<NivelItem> Niveles(Document doc)
        {
            // Callers can pass this entry's null Id straight through as the level filter, and a
            // null NivelId turns that filter off in Recolectar.
            var lista = new List<NivelItem> { new NivelItem { Id = null, Nombre = Lang.Get("Common_AllLevels") } };
            // Levels are ordered by elevation, not by name, so a level at -3 comes before one at 0
            // whatever they are called.
            lista.AddRange(new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new NivelItem { Id = l.Id, Nombre = l.Name }));
            return lista;
        }

        /// <summary>
        /// Lee el modelo y devuelve las filas ya agrupadas.
        /// </summary>
        public static ResultadoSectorizar Consultar(UIApplication app, ConsultaSectorizar q)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            Document doc = uidoc?.Document;
            var resultado = new ResultadoSectorizar();
            // Without an active document the result comes back empty, with no levels or parameter
            // lists.
            if (uidoc == null || doc == null) return resultado;

            View vista = doc.ActiveView;
            resultado.Documento = doc;
            // Sin vista activa, el nombre queda vacío.
            resultado.Vista = vista?.Name ?? string.Empty;
            resultado.ExisteParametroSector = SectorParametro.Existe(doc);
            resultado.Niveles = Niveles(doc);

            // With no categories requested, the caller still gets the level list and the
            // sector-parameter flag, but no rows and no parameter lists.
            if (q.Categorias.Count == 0) return resultado;

            var cache = new CacheTipos(doc);
            List<Element> elementos;
            try
            {
                // Recolectar returns a lazy query, and ToList runs it inside the try. An
                // ArgumentException raised while filtering is therefore caught here too and
                // reported as a view without elements instead of propagating.
                elementos = Recolectar(doc, vista, q, uidoc.Selection.GetElementIds(), cache).ToList();
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                resultado.VistaSinElementos = true;
                return resultado;
            }

            // Discovery runs on the already filtered list, so the parameter choices reflect only
            // the elements of this scope and level.
            DescubrirParametros(elementos, cache, resultado);

            // La medida por defecto es el conteo: si se deja así, no hay nada que medir.
            bool contar = string.IsNullOrEmpty(q.Medida) || q.Medida == Conteo;

            // Each phase's position in the document's phase list becomes its sort value, so phase
            // rows run from first to last; three phases give 0, 1 and 2.
            var fases = doc.Phases.Cast<Phase>()
                .Select((f, i) => (f.Id, i))
                .ToDictionary(x => ModelExtensions.ElementIdToLong(x.Id), x => (double)x.i);

            // Both dictionaries are filled under the same key, so they always hold the same keys.
            var filas = new Dictionary<string, FilaGrupo>();
            var categoriasPorFila = new Dictionary<string, HashSet<string>>();

            foreach (Element e in elementos)
            {
                string cat = e.Category?.Name ?? string.Empty;
                (string familia, string tipo) = cache.FamiliaTipo(e);
                Level nivel = cache.Nivel(e);

                double magnitud;
                string unidad;
                bool conDato;
                // In count mode each element adds 1, so a row's Magnitud equals its number of
                // elements and the percentages become shares of the element count.
                if (contar)
                {
                    magnitud = 1;
                    unidad = string.Empty;
                    conDato = true;
                }
                else
                {
                    (magnitud, unidad, conDato) = Medir(e, q.Medida, cache);
                }

                (string clave, string grupo, double orden) = Clave(doc, e, q, cat, familia, tipo, nivel, fases, cache);
                bool sinValor = grupo.Length == 0;

                // Si lo que manda el grupo está vacío, el elemento cae en la fila "sin valor" y
                // no se mezcla con los que sí lo tienen.
                if (sinValor) clave = "\0";

                // The first element with a given key fixes the row's label, its sort value and, in
                // Tipo mode, its category, family and type columns; later elements only add to it.
                // Because every empty group uses the same key, there is at most one no-value row.
                if (!filas.TryGetValue(clave, out FilaGrupo fila))
                {
                    fila = new FilaGrupo
                    {
                        Clave = clave,
                        Grupo = sinValor ? Lang.Get("Sectorizar_SinValor") : grupo,
                        SinValor = sinValor,
                        Orden = orden,
                        EsConteo = contar
                    };
                    // Modo Tipo: la categoría, la familia y el tipo van en su propia columna.
                    if (q.Modo == ModoAgrupacion.Tipo)
                    {
                        fila.Categoria = cat;
                        fila.Familia = familia;
                        fila.Tipo = tipo;
                    }
                    filas[clave] = fila;
                    categoriasPorFila[clave] = new HashSet<string>();
                }
                categoriasPorFila[clave].Add(cat);

                // Every element is listed in its row even without data, with a magnitude of 0 and
                // the flag, so the row can show how many of its elements lacked the measure.
                fila.Elementos.Add(new ElementoSector(e.Id, cat, familia, tipo, nivel?.Name ?? string.Empty, conDato ? magnitud : 0, conDato));
                if (conDato)
                {
                    fila.Magnitud += magnitud;
                    fila.ConDato++;
                    // Unidad keeps the last non-empty unit seen; count mode and unitless
                    // parameters leave it unset.
                    if (unidad.Length > 0) fila.Unidad = unidad;
                }
            }

            // En los demás modos, cada fila resume de qué categorías está hecha.
            if (q.Modo != ModoAgrupacion.Tipo)
            {
                foreach (FilaGrupo f in filas.Values)
                    f.Categoria = ResumirCategorias(categoriasPorFila[f.Clave]);
            }

            // Rows are ordered before percentages are assigned. The total below includes the
            // no-value row, so that row gets its share too.
            resultado.Filas = Ordenar(filas.Values, q.Modo).ToList();

            // Porcentaje sobre el total; si el total es cero, se deja a cero.
            double total = resultado.Filas.Sum(f => f.Magnitud);
            foreach (FilaGrupo f in resultado.Filas)
                f.Porcentaje = total > 0 ? f.Magnitud / total * 100 : 0;

            if (q.Modo == ModoAgrupacion.Sector)
                resultado.Sectores = resultado.Filas.Where(f => !f.SinValor).Select(f => f.Grupo).ToList();

            return resultado;
        }

        /// <summary>
        /// Los elementos a agrupar, según el ámbito, con categoría y sin los subcomponentes de
        /// su misma categoría.
        /// </summary>
        private static IEnumerable<Element> Recolectar(Document doc, View vista, ConsultaSectorizar q,
            ICollection<ElementId> seleccion, CacheTipos cache)
        {
            // The sequence built here is lazy: no element is read until Consultar calls ToList,
            // and the level filter below runs at that moment.
            var categorias = new ElementMulticategoryFilter(q.Categorias);
            IEnumerable<Element> candidatos;
            switch (q.Ambito)
            {
                case AmbitoSectorizar.Seleccion:
                    // Sólo las del filtro que estén en la selección, no "todo lo demás seleccionado".
                    var permitidas = new HashSet<BuiltInCategory>(q.Categorias);
                    // Selected ids are resolved one by one. Ids that no longer resolve, and
                    // elements without a category, are dropped before the category test.
                    candidatos = seleccion.Select(id => doc.GetElement(id))
                        .Where(e => e?.Category != null && permitidas.Contains(CategoryExtensions.GetBuiltInCategory(e.Category)));
                    break;
                case AmbitoSectorizar.Modelo:
                    // The whole-model scope keeps instances only, and only those in the primary
                    // design option that ScopeCollector does not report as demolished.
                    candidatos = new FilteredElementCollector(doc).WherePasses(categorias)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .Where(e => ScopeCollector.IsPrimaryDesignOption(e) && !ScopeCollector.IsDemolished(e));
                    break;
                default:
                    // The view scope needs an active view; without one the result is empty rather
                    // than an error.
                    if (vista == null) return Enumerable.Empty<Element>();
                    candidatos = new FilteredElementCollector(doc, vista.Id)
                        .WherePasses(categorias)
                        .WhereElementIsNotElementType()
                        .ToElements();
                    break;
            }

            // Every scope passes through this step, so an element without a category never reaches
            // grouping.
            var lista = candidatos.Where(e => e.Category != null && !ScopeCollector.IsSubComponentOfSameCategory(e));

            // FILTRO por nivel: el nivel que resuelve la caché para cada elemento.
            if (q.NivelId != null)
            {
                // When a level is chosen, elements for which the cache finds no level are dropped,
                // since a null id never equals the chosen one.
                lista = lista.Where(e => cache.Nivel(e)?.Id == q.NivelId);
            }
            return lista;
        }

        /// <summary>
        /// La clave de agrupación de un elemento y su etiqueta para el resumen.
        /// Devuelve también un valor ORDENADO opcional (elevación del nivel, número de fase),
        /// que es lo que hace útil poder ordenar "del primero al último": un nivel ordena por su
        /// elevación, no por su nombre, y un nivel vacío no tiene elevación (NaN).
        /// </summary>
        private static (string clave, string grupo, double orden) Clave(Document doc, Element e, ConsultaSectorizar q,
            string categoria, string familia, string tipo, Level nivel, Dictionary<long, double> fases, CacheTipos cache)
        {
            // When the mode's value is missing, every branch returns an empty group, which
            // Consultar turns into the no-value row. A NaN sort value sends Ordenar to name order
            // unless every row has a number.
            switch (q.Modo)
            {
                case ModoAgrupacion.Categoria:
                    return (categoria, categoria, double.NaN);

                case ModoAgrupacion.Nivel:
                    // Level rows take the elevation as their sort value, so Ordenar lists levels
                    // from lowest to highest.
                    return nivel == null ? (string.Empty, string.Empty, double.NaN) : (nivel.Name, nivel.Name, nivel.Elevation);

                case ModoAgrupacion.Sector:
                    string sector = SectorParametro.Leer(e);
                    return (sector, sector, double.NaN);

                case ModoAgrupacion.Fase:
                    ElementId faseId = e.CreatedPhaseId;
                    // Elements without a valid creation phase, or whose phase id does not resolve
                    // to a Phase, go to the no-value row.
                    if (faseId == null || faseId == ElementId.InvalidElementId || !(doc.GetElement(faseId) is Phase fase))
                        return (string.Empty, string.Empty, double.NaN);
                    return (fase.Name, fase.Name, fases.TryGetValue(ModelExtensions.ElementIdToLong(faseId), out double orden) ? orden : double.NaN);

                case ModoAgrupacion.Subproyecto:
                    // In a document that is not workshared, every element gets an empty group and
                    // ends up in the single no-value row.
                    if (!doc.IsWorkshared) return (string.Empty, string.Empty, double.NaN);
                    Workset ws = doc.GetWorksetTable().GetWorkset(e.WorksetId);
                    return ws == null ? (string.Empty, string.Empty, double.NaN) : (ws.Name, ws.Name, double.NaN);

                case ModoAgrupacion.Parametro:
                    (string valor, double numero) = ValorParametro(e, q.ParametroAgrupar, cache);
                    // Numeric parameters give their internal value as the sort value; text ones
                    // give NaN, which makes the rows sort by name.
                    return (valor, valor, numero);

                default:
                    // Tipo: la clave son las tres dimensiones juntas y el nombre a mostrar es
                    // sólo el del tipo (la categoría y la familia ocupan su propia columna).
                    return (categoria + "\u001F" + familia + "\u001F" + tipo, tipo, double.NaN);
            }
        }

        /// <summary>
        /// Orden de las filas. Los elementos sin valor van siempre al final; el resto, por su
        /// orden (elevación, fase...) si todas lo tienen, o si no por el nombre del grupo.
        /// </summary>
        private static IEnumerable<FilaGrupo> Ordenar(IEnumerable<FilaGrupo> filas, ModoAgrupacion modo)
        {
            // Rows with a value are sorted; the no-value row is added after them without sorting.
            var con = filas.Where(f => !f.SinValor).ToList();
            IEnumerable<FilaGrupo> ordenadas;
            if (modo == ModoAgrupacion.Tipo)
            {
                // Tipo mode always sorts by category, then family, then type, using
                // SectorizarMath.CompararNatural at each level.
                ordenadas = con
                    .OrderBy(f => f.Categoria, Comparer<string>.Create(SectorizarMath.CompararNatural))
                    .ThenBy(f => f.Familia, Comparer<string>.Create(SectorizarMath.CompararNatural))
                    .ThenBy(f => f.Tipo, Comparer<string>.Create(SectorizarMath.CompararNatural));
            }
            else if (con.Count > 0 && con.All(f => !double.IsNaN(f.Orden)))
            {
                // For example, levels at 3.0 and -1.5 come out with the -1.5 level first.
                ordenadas = con.OrderBy(f => f.Orden)
                    .ThenBy(f => f.Grupo, Comparer<string>.Create(SectorizarMath.CompararNatural));
            }
            else
            {
                ordenadas = con.OrderBy(f => f.Grupo, Comparer<string>.Create(SectorizarMath.CompararNatural));
            }
            return ordenadas.Concat(filas.Where(f => f.SinValor));
        }

        private static string ResumirCategorias(HashSet<string> categorias)
        {
            // Empty category names are dropped and the rest are sorted with the default string
            // order; up to three are listed in full.
            var lista = categorias.Where(c => c.Length > 0).OrderBy(c => c).ToList();
            if (lista.Count <= 3) return string.Join(", ", lista);
            // With more than three, the first two are named and the rest are counted, so five
            // categories A to E give "A, B +3".
            return string.Join(", ", lista.Take(2)) + $" +{lista.Count - 2}";
        }

        /// <summary>
        /// Lo que vale un elemento como una magnitud que se suma, y la unidad en la que se suma:
        /// un área en m², la longitud en metros, el volumen en m³ y, para un parámetro, su valor
        /// en la unidad en la que lo tiene Revit (no en los 'pies' internos, que no dice nada).
        /// </summary>
        /// <param name="medible">
        /// false si el elemento NO tiene ese dato: no es un cero que se suma, es "sin dato". Sin
        /// este indicador no había forma de distinguir un elemento de longitud cero de uno al que
        /// no se le ha asignado el parámetro todavía.
        /// </param>
        private static (double magnitud, string unidad, bool medible) Medir(Element e, string medida, CacheTipos cache)
        {
            // Any measure other than the three constants is treated as a parameter name found with
            // Buscar, instance first.
            switch (medida)
            {
                case Area:
                    (double m2, bool med) = Bip(e, ParamsArea);
                    // For example, an internal 100 ft² becomes 100 × 0.09290304 = 9.290304 m².
                    return (m2 * M2PorPie2, "m²", med);
                case Longitud:
                    (double m, bool medla) = Bip(e, ParamsLongitud);
                    // 0.3048 is metres per foot, so an internal length of 10 ft becomes 3.048 m.
                    return (m * 0.3048, "m", medla);
                case Volumen:
                    (double m3, bool medvo) = Bip(e, ParamsVolumen);
                    return (m3 * M3PorPie3, "m³", medvo);
                default:
                    Parameter p = Buscar(e, medida, cache);
                    if (p == null || !p.HasValue) return (0, string.Empty, false);
                    // Integer parameters are summed as plain numbers without a unit.
                    if (p.StorageType == StorageType.Integer) return (p.AsInteger(), string.Empty, true);
                    // Text and element-id parameters cannot be summed, so they count as without
                    // data.
                    if (p.StorageType != StorageType.Double) return (0, string.Empty, false);
                    try
                    {
                        ForgeTypeId unidad = p.GetUnitTypeId();
                        // The value is converted to the unit the parameter reports, and Simbolo
                        // labels it.
                        return (UnitUtils.ConvertFromInternalUnits(p.AsDouble(), unidad), Simbolo(unidad), true);
                    }
                    catch
                    {
                        // Parámetros no convertibles a unidad (adimensionales): el dato bruto.
                        return (p.AsDouble(), string.Empty, true);
                    }
            }
        }

        /// <summary>
        /// El texto con el que se muestra una unidad de Revit. Se resuelven a mano las que de
        /// verdad aparecen como medida: lo que no esté aquí se queda sin símbolo.
        /// </summary>
        private static string Simbolo(ForgeTypeId unidad)
        {
            // Units are matched by ForgeTypeId equality, so a converted value in any unit not
            // listed here is shown without a symbol.
            if (unidad.Equals(UnitTypeId.Meters)) return "m";
            if (unidad.Equals(UnitTypeId.Centimeters)) return "cm";
            if (unidad.Equals(UnitTypeId.Millimeters)) return "mm";
            if (unidad.Equals(UnitTypeId.SquareMeters)) return "m²";
            if (unidad.Equals(UnitTypeId.CubicMeters)) return "m³";
            if (unidad.Equals(UnitTypeId.Kilograms)) return "kg";
            if (unidad.Equals(UnitTypeId.Feet)) return "ft";
            if (unidad.Equals(UnitTypeId.SquareFeet)) return "ft²";
            if (unidad.Equals(UnitTypeId.CubicFeet)) return "ft³";
            return string.Empty;
        }

        /// <summary>
        /// Bip tries these arrays in order, so the first entry an element has filled decides its
        /// value.
        /// </summary>
        private static readonly BuiltInParameter[] ParamsArea = { BuiltInParameter.HOST_AREA_COMPUTED, (BuiltInParameter)(-1001133) };
        private static readonly BuiltInParameter[] ParamsLongitud =
        {
            (BuiltInParameter)(-1001384), BuiltInParameter.CURVE_ELEM_LENGTH,
            (BuiltInParameter)(-1001375), (BuiltInParameter)(-1017005)
        };
        private static readonly BuiltInParameter[] ParamsVolumen = { BuiltInParameter.HOST_VOLUME_COMPUTED, (BuiltInParameter)(-1001129) };

        /// <summary>El dato y si existe y está lleno, no sólo si el elemento lo admite.</summary>
        private static (double valor, bool medible) Bip(Element e, BuiltInParameter[] bips)
        {
            // The first parameter that exists, has a value and is stored as a double wins; later
            // ones are not read.
            foreach (BuiltInParameter b in bips)
            {
                Parameter p = e.get_Parameter(b);
                if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                    return (p.AsDouble(), true);
            }
            // The zero returned here is never summed, because Consultar only adds elements that
            // have data.
            return (0, false);
        }

        /// <summary>Un parámetro por su nombre: primero de ocurrencia, luego de tipo.</summary>
        private static Parameter Buscar(Element e, string nombre, CacheTipos cache)
        {
            // Instance parameters take precedence over type parameters with the same name.
            if (string.IsNullOrEmpty(nombre)) return null;
            Parameter p = e.LookupParameter(nombre);
            return p ?? cache.Tipo(e)?.LookupParameter(nombre);
        }

        /// <summary>
        /// Valor para agrupar y, si es numérico, el número (para ordenar de menor a mayor).
        /// Un parámetro de tipo "elemento" agrupa por el nombre del elemento referenciado.
        /// </summary>
        private static (string valor, double numero) ValorParametro(Element e, string nombre, CacheTipos cache)
        {
            Parameter p = Buscar(e, nombre, cache);
            if (p == null || !p.HasValue) return (string.Empty, double.NaN);

            // Non-text parameters use the display string Revit formats, so a length groups by its
            // shown value and unit, not by the internal number.
            string valor = p.StorageType != StorageType.String ? (p.AsValueString() ?? string.Empty)
                                                               : (p.AsString() ?? string.Empty);
            if (valor.Length == 0 && p.StorageType == StorageType.ElementId)
                valor = e.Document.GetElement(p.AsElementId())?.Name ?? string.Empty;

            double numero = p.StorageType == StorageType.Double ? p.AsDouble()
                          : p.StorageType == StorageType.Integer ? p.AsInteger()
                          : double.NaN;
            // After trimming, a value made only of spaces counts as empty and lands in the
            // no-value row.
            return (valor.Trim(), numero);
        }

        /// <summary>
        /// Qué parámetros hay: los que sirven para AGRUPAR (de instancia o de tipo) y cuáles son
        /// medibles (numéricos o de conteo). De los elementos reales y muestreados, no de una lista.
        /// </summary>
        private static void DescubrirParametros(List<Element> elementos, CacheTipos cache, ResultadoSectorizar r)
        {
            var agrupables = new HashSet<string>();
            var medibles = new HashSet<string>();
            // Elements are grouped by category id and only the first Muestra (30) of each category
            // are inspected. A parameter found only on later elements of a large category is
            // therefore not offered.
            foreach (IEnumerable<Element> grupo in elementos.GroupBy(e => (e.Category?.Id.Value) ?? 0).Select(g => g.Take(Muestra)))
            {
                foreach (Element e in grupo)
                {
                    Anotar(e.Parameters, agrupables, medibles);
                    ElementType tipo = cache.Tipo(e);
                    // Type parameters go into the same sets, so a name found at both levels
                    // appears only once.
                    if (tipo != null) Anotar(tipo.Parameters, agrupables, medibles);
                }
            }
            var comparer = Comparer<string>.Create(SectorizarMath.CompararNatural);
            // These sorted lists replace whatever lists the result held before.
            r.ParametrosAgrupables = agrupables.OrderBy(n => n, comparer).ToList();
            r.ParametrosMedibles = medibles.OrderBy(n => n, comparer).ToList();
        }

        private static void Anotar(ParameterSet parametros, HashSet<string> agrupables, HashSet<string> medibles)
        {
            foreach (Parameter p in parametros)
            {
                string nombre = p.Definition?.Name;
                if (string.IsNullOrWhiteSpace(nombre)) continue;
                agrupables.Add(nombre);
                // Every named parameter can be used to group; only those stored as double or
                // integer can also be summed by Medir.
                if (p.StorageType == StorageType.Double || p.StorageType == StorageType.Integer) medibles.Add(nombre);
            }
        }

        /// <summary>
        /// Caché de los tipos y los niveles, para no re-leerlos elemento a elemento al medir un
        /// modelo de miles de piezas.
        /// </summary>
        private sealed class CacheTipos
        {
            private readonly Document _doc;
            /// <summary>
            /// Keys are element ids turned into long values by ModelExtensions.ElementIdToLong, and
            /// each cache lives for one Consultar call.
            /// </summary>
            private readonly Dictionary<long, ElementType> _tipos = new Dictionary<long, ElementType>();
            private readonly Dictionary<long, Level> _niveles = new Dictionary<long, Level>();

            public CacheTipos(Document doc) { _doc = doc; }

            public ElementType Tipo(Element e)
            {
                ElementId id = e.GetTypeId();
                if (id == null || id == ElementId.InvalidElementId) return null;
                long clave = ModelExtensions.ElementIdToLong(id);
                if (!_tipos.TryGetValue(clave, out ElementType tipo))
                    _tipos[clave] = tipo = _doc.GetElement(id) as ElementType;
                return tipo;
            }

            /// <summary>La familia y el tipo en el sentido "Familia: Nombre" de Revit.</summary>
            public (string familia, string tipo) FamiliaTipo(Element e)
            {
                ElementType tipo = Tipo(e);
                // The family comes from the instance's symbol when the element is a
                // FamilyInstance. Otherwise it comes from the type's FamilyName, then the category
                // name, then an empty string.
                string familia = (e as FamilyInstance)?.Symbol?.Family?.Name;
                if (string.IsNullOrEmpty(familia))
                    familia = tipo?.FamilyName ?? e.Category?.Name ?? string.Empty;
                string nombre = tipo?.Name;
                // An empty type name falls back to the element's own name.
                if (nombre == null || nombre.Length == 0) nombre = e.Name ?? string.Empty;
                return (familia, nombre);
            }

            public Level Nivel(Element e)
            {
                ElementId id = e.LevelId;
                // When LevelId is missing, the parameters in ParamsNivel are tried in order and
                // the first one that holds a valid id is used.
                if (id == null || id == ElementId.InvalidElementId)
                {
                    id = ElementId.InvalidElementId;
                    foreach (BuiltInParameter bip in ParamsNivel)
                    {
                        Parameter p = e.get_Parameter(bip);
                        if (p != null && p.HasValue && p.StorageType == StorageType.ElementId && p.AsElementId() != ElementId.InvalidElementId)
                        {
                            id = p.AsElementId();
                            break;
                        }
                    }
                    // An element with no level found returns null without being cached, so the
                    // parameter search runs again on each call for it.
                    if (id == ElementId.InvalidElementId) return null;
                }
                long clave = ModelExtensions.ElementIdToLong(id);
                if (!_niveles.TryGetValue(clave, out Level nivel))
                    _niveles[clave] = nivel = _doc.GetElement(id) as Level;
                return nivel;
            }
        }

        /// <summary>
        /// Only Nivel reads this array, and its order sets the priority of the level parameters.
        /// </summary>
        private static readonly BuiltInParameter[] ParamsNivel =
        {
            (BuiltInParameter)(-1001352), (BuiltInParameter)(-1001350),
            (BuiltInParameter)(-1001383), (BuiltInParameter)(-1002062),
            BuiltInParameter.WALL_BASE_CONSTRAINT, (BuiltInParameter)(-1114000),
            (BuiltInParameter)(-1007200), (BuiltInParameter)(-1001708),
            (BuiltInParameter)(-1001365), (BuiltInParameter)(-1001952)
        };
    }
}
