/*
 * Maps a Revit built-in category id to a budget item (code, description, unit) using fixed
 * in-memory tables, and gives the normative mapping precedence whenever its catalog is available.
 * Resolver decides in this order: the user's explicit item, then the first normative match, then
 * an unassigned marker for some MEP categories, then the category table, and finally a generic
 * 00.00 item. ResolverContraIncendios instead picks one of three fire-protection tables by risk
 * class and falls back to the category table. RefinarPorMaterial then appends a material label to
 * an item that is already resolved, and AdmiteRefinoPorMaterial says whether a category should be
 * refined at all.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelmeBex.Models.Cuantificacion
{
    /// <summary>
    /// Holds only static read-only tables and lookups, so every caller shares one catalog; entries
    /// taken from a table are passed through Clonar before being returned.
    /// </summary>
    public static class PartidaResolver
    {
        /// <summary>
        /// SinDestino and SinSistema put this text first in the description, followed by an em dash
        /// and the uppercased category name, and they leave Codigo and Unidad empty.
        /// </summary>
        public const string MarcaSinDestino = "SIN PARTIDA NORMATIVA";

        /// <summary>
        /// Short factory for the catalog rows below; each call builds a new PartidaInfo during
        /// static initialization.
        /// </summary>
        private static PartidaInfo P(string codigo, string desc, string unidad)
            => new PartidaInfo { Codigo = codigo, Descripcion = desc, Unidad = unidad };

        /// <summary>
        /// Partida ESPECIFICA de contra incendios para tuberia, tuberia flexible,
        /// accesorios y valvulas, segun la clase de riesgo (ligero, ordinario o no
        /// determinada). Las demas categorias caen a la partida por categoria;
        /// devuelve null si tampoco la hay.
        /// </summary>
        public static PartidaInfo ResolverContraIncendios(int builtInCategoryId, string categoriaNombre,
            ClaseRiesgo riesgo = ClaseRiesgo.NoDeterminada)
        {
            // Riesgo ligero: partidas bajo 12.04; riesgo ordinario: bajo 12.05; sin riesgo: 12.03.
            var tabla = riesgo == ClaseRiesgo.Ligero ? PorCategoriaIncendiosLigero
                      : riesgo == ClaseRiesgo.Ordinario ? PorCategoriaIncendiosOrdinario
                      : PorCategoriaContraIncendios;
            // Example: Pipes (-2008044) with ClaseRiesgo.Ordinario gives 12.05.01 TUBERIA CONTRA
            // INCENDIOS - RIESGO ORDINARIO. An id outside the four fire-table keys, such as
            // -2008099, falls through to PorCategoria and gets 12.01.01. An id in neither table
            // returns null rather than the generic item. The normative mapping is not consulted
            // here.
            return tabla.TryGetValue(builtInCategoryId, out var p) ? p.Clonar()
                : (PorCategoria.TryGetValue(builtInCategoryId, out var g) ? g.Clonar() : null);
        }

        /// <summary>
        /// Partida de una categoria: si el usuario ya eligio una partida para ella,
        /// es la que manda; si no, la que trae el catalogo.
        /// </summary>
        public static PartidaInfo Resolver(CategoriaConfig categoria)
        {
            // A null category still yields an item: Generica(null) gives code 00.00, description
            // GENERAL and unit glb.
            if (categoria == null) return Generica(null);
            // An explicit user choice wins over both the normative mapping and the catalog.
            if (categoria.TienePartidaExplicita) return categoria.ToPartidaInfo();
            // Without a user choice the category is resolved by id through the overload that
            // assumes an unknown MEP system.
            return Resolver(categoria.BuiltInCategoryId, categoria.Nombre);
        }

        /// <summary>
        /// IDs de categoria para los que hay una partida en el catalogo.
        /// </summary>
        public static IReadOnlyCollection<int> CategoriasCatalogadas
            => PorCategoria.Keys.ToList();

        /// <summary>
        /// The system is unknown here, which matters for pipe categories: they end up as SinSistema
        /// when no normative row or documented reason applies.
        /// </summary>
        public static PartidaInfo Resolver(int builtInCategoryId, string categoriaNombre)
            => Resolver(builtInCategoryId, categoriaNombre, SistemaMep.NoDeterminado);

        /// <summary>
        /// The order of steps matters: normative first, then the MEP markers, then the catalog. If
        /// the catalog lookup ran earlier, its codes would override the normative mapping.
        /// </summary>
        public static PartidaInfo Resolver(int builtInCategoryId, string categoriaNombre, SistemaMep sistema)
        {
            // Primero la fuente NORMATIVA. Si la hay, el mapeo normativo es el unico destino.
            var normativo = ResolverNormativa(builtInCategoryId, sistema);
            // Only the first normative match is returned; a caller that needs every matching row
            // has to call ResolverNormativa directly.
            if (normativo.Count > 0) return normativo[0];   // las filas extra son hermanas internas

            // Categoria MEP SIN numeral normativo propio: queda SIN PARTIDA con su motivo,
            // o, si es tuberia, por no saber su sistema. Las demas conservan la generica.
            if (MapeoNormativoMep.EsCategoriaMep(builtInCategoryId))
            {
                // An MEP category with a documented reason gets the unassigned marker carrying
                // that reason, even when PorCategoria has a code for it.
                var motivo = MapeoNormativoMep.MotivoSinDestino(builtInCategoryId);
                if (motivo.Length > 0)
                    return SinDestino(categoriaNombre, motivo);
                // Pipes, flex pipes and pipe fittings with no reason are marked as lacking a
                // system. Their PorCategoria items, such as 08.01.01 for Pipes, are therefore
                // skipped whenever EsCategoriaMep accepts the id.
                if (EsTuberia(builtInCategoryId))
                    return SinSistema(categoriaNombre);
            }
            // This step covers non-MEP categories and MEP ones that are neither pipes nor
            // documented. An id missing from the catalog gets the generic item named after the
            // category: a null name gives GENERAL, and 'Walls' gives WALLS, both with code 00.00
            // and unit glb.
            return PorCategoria.TryGetValue(builtInCategoryId, out var info) ? info.Clonar() : Generica(categoriaNombre);
        }

        /// <summary>
        /// Partidas normativas para la categoria, ya en el modelo de la app: todas las
        /// coincidencias que resuelve el mapeo normativo.
        /// </summary>
        public static IReadOnlyList<PartidaInfo> ResolverNormativa(int builtInCategoryId, SistemaMep sistema)
            => CatalogoNormativo.Disponible
                ? MapeoNormativoMep.Resolver(builtInCategoryId, sistema).Select(p => p.AInfo()).ToList()
                : System.Array.Empty<PartidaInfo>();

        /// <summary>
        /// Only these three pipe ids are included. Valves (-2008055) are not, so a valve with no
        /// normative row and no reason falls to PorCategoria instead of SinSistema.
        /// </summary>
        private static bool EsTuberia(int builtInCategoryId)
            => builtInCategoryId == -2008044    // Pipes
            || builtInCategoryId == -2008050    // Flex Pipes
            || builtInCategoryId == -2008049;   // Pipe Fittings

        /// <summary>Categoria MEP con motivo documentado para no llevar destino normativo.</summary>
        private static PartidaInfo SinDestino(string categoriaNombre, string motivo) => new PartidaInfo
        {
            Codigo = string.Empty,
            Descripcion = $"{MarcaSinDestino} — {(categoriaNombre ?? "").ToUpperInvariant()} ({motivo})",
            Unidad = string.Empty
        };

        /// <summary>Tuberia sin sistema asignado: no se puede decidir si es agua, desague o pluvial.</summary>
        private static PartidaInfo SinSistema(string categoriaNombre) => new PartidaInfo
        {
            Codigo = string.Empty,
            Descripcion = $"{MarcaSinDestino} — {(categoriaNombre ?? "").ToUpperInvariant()} " +
                          "(sin sistema asignado en Revit: no se puede saber si es agua fria, caliente, desague, pluvial o contra incendio)",
            Unidad = string.Empty
        };

        /// <summary>
        /// Fallback item for any id not in the catalog: the category name uppercased with the
        /// invariant culture, or GENERAL when the name is null; an empty name gives an empty
        /// description.
        /// </summary>
        private static PartidaInfo Generica(string categoriaNombre) => new PartidaInfo
        {
            Codigo = "00.00",
            Descripcion = (categoriaNombre ?? "GENERAL").ToUpperInvariant(),
            Unidad = "glb"
        };

        /// <summary>
        /// Categorias de refuerzo (barras y mallas): no se refinan por material.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> SinRefinoPorMaterial =
            new System.Collections.Generic.HashSet<int>
            {
                -2009000,
                -2009016,
                -2009017
            };

        /// <summary>
        /// Parametros que muestran el DESTINO del elemento que se complementa, no su material.
        /// </summary>
        private static readonly string[] ParametrosDeComplemento =
            { "TELVIVIO_ORIGEN", "LAD_ELEMENTO", "TELVIVIO_ENCOFRADO", "DRAW_ELEMENTO", "TELVIVIO_ACABADO" };

        /// <summary>
        /// Si la categoria admite refinar su partida por el material de Revit: no la admiten
        /// las categorias de refuerzo ni las que su filtro guardado ya distingue con una
        /// igualdad o un "empieza con" sobre un parametro de complemento.
        /// </summary>
        public static bool AdmiteRefinoPorMaterial(CategoriaConfig categoria)
        {
            // Null categories and the three rebar ids are never refined; these are the same ids
            // that carry the bar and mesh items in PorCategoria.
            if (categoria == null || SinRefinoPorMaterial.Contains(categoria.BuiltInCategoryId)) return false;
            // The saved Revit filter is parsed into conditions. Only Igual and EmpiezaCon on a
            // complement parameter block refinement; other operators on those parameters still
            // allow it.
            var condiciones = CondicionFiltro.Interpretar(categoria.FiltroRevit);
            // Parameter names match case-insensitively, so a condition on telvivio_encofrado blocks
            // refinement just as one on TELVIVIO_ENCOFRADO does.
            return !condiciones.Any(c =>
                (c.Operador == OperadorFiltro.Igual || c.Operador == OperadorFiltro.EmpiezaCon) &&
                ParametrosDeComplemento.Contains(c.Parametro, System.StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Palabras que, apareciendo en un material de Revit, identifican su material:
        /// la primera que coincide da la etiqueta y la unidad. Si no se reconoce ninguna,
        /// la partida queda como la de la categoria.
        /// </summary>
        private static readonly System.Collections.Generic.List<(string Palabra, string Etiqueta, string Unidad)>
            MaterialKeywords = new System.Collections.Generic.List<(string, string, string)>
            {
                ("f'c",              "CONCRETO ARMADO",       "m3"),
                ("concreto",         "CONCRETO ARMADO",       "m3"),
                ("concrete",         "CONCRETO ARMADO",       "m3"),
                ("hormigon",         "CONCRETO ARMADO",       "m3"),
                ("hormigón",         "CONCRETO ARMADO",       "m3"),
                ("a36",              "ACERO ESTRUCTURAL A-36","kg"),
                ("a572",             "ACERO ESTRUCTURAL A-572","kg"),
                ("galvaniz",         "ACERO GALVANIZADO",     "kg"),
                ("inoxidable",       "ACERO INOXIDABLE",      "kg"),
                ("stainless",        "ACERO INOXIDABLE",      "kg"),
                ("acero",            "ACERO ESTRUCTURAL",     "kg"),
                ("steel",            "ACERO ESTRUCTURAL",     "kg"),
                ("ladrillo",         "ALBANILERIA DE LADRILLO","m2"),
                ("brick",            "ALBANILERIA DE LADRILLO","m2"),
                ("bloque",           "ALBANILERIA DE BLOQUETA","m2"),
                ("block",            "ALBANILERIA DE BLOQUETA","m2"),
                ("drywall",          "TABIQUERIA DRYWALL",    "m2"),
                ("gyp",              "TABIQUERIA DRYWALL",    "m2"),
                ("yeso",             "TABIQUERIA DRYWALL",    "m2"),
                ("porcelanato",      "PORCELANATO",           "m2"),
                ("ceramic",          "CERAMICO",              "m2"),
                ("cerámic",          "CERAMICO",              "m2"),
                ("laminado",         "LAMINADO",              "m2"),
                ("vinil",            "VINILICO",              "m2"),
                ("vinyl",            "VINILICO",              "m2"),
                ("marmol",           "MARMOL",                "m2"),
                ("mármol",           "MARMOL",                "m2"),
                ("marble",           "MARMOL",                "m2"),
                ("granito",          "GRANITO",               "m2"),
                ("granite",          "GRANITO",               "m2"),
                ("epox",             "EPOXICO",               "m2"),
                ("adoquin",          "ADOQUIN",               "m2"),
                ("adoquín",          "ADOQUIN",               "m2"),
                ("madera",           "MADERA",                "und"),
                ("wood",             "MADERA",                "und"),
                ("aluminio",         "ALUMINIO",              "und"),
                ("aluminum",         "ALUMINIO",              "und"),
                ("vidrio",           "VIDRIO",                "m2"),
                ("glass",            "VIDRIO",                "m2"),
                ("cpvc",             "CPVC",                  "ml"),
                ("pvc",              "PVC",                   "ml"),
                ("hdpe",             "HDPE",                  "ml"),
                ("cobre",            "COBRE",                 "ml"),
                ("copper",           "COBRE",                 "ml"),
                ("fierro negro",     "FIERRO NEGRO",          "ml"),
                ("black iron",       "FIERRO NEGRO",          "ml"),
            };

        /// <summary>
        /// Refina la partida de una linea por el MATERIAL de Revit del elemento, cuando
        /// el material es reconocible. Devuelve la misma partida si no hay refinado.
        /// </summary>
        public static PartidaInfo RefinarPorMaterial(PartidaInfo partidaBase, string materialName)
        {
            // A null base yields the generic GENERAL item instead of null, so callers always get
            // an item back.
            if (partidaBase == null) return Generica(null);
            // A blank or whitespace material returns the very same base instance, unchanged.
            if (string.IsNullOrWhiteSpace(materialName)) return partidaBase;

            // Matching ignores case because the name is lowered with the invariant culture and
            // every keyword is written in lowercase. No accent folding is done, which is why
            // accented and unaccented spellings are listed separately.
            var lower = materialName.ToLowerInvariant();
            // The first keyword in list order that appears anywhere in the name wins, so list
            // order decides overlaps. For example, 'Concreto f'c=280' matches "f'c" before
            // "concreto"; both give CONCRETO ARMADO in m3.
            var hit = MaterialKeywords.FirstOrDefault(k => lower.Contains(k.Palabra));
            // With no match, FirstOrDefault returns the default tuple, whose Etiqueta is null;
            // that null is the no-match signal.
            if (hit.Etiqueta == null) return partidaBase;

            // The code is kept, the label is appended after an em dash, and the keyword's unit is
            // used only when the base has none. Example: 03.02.01 CONCRETO EN COLUMNAS (m3) with
            // 'Concreto f'c=280' becomes CONCRETO EN COLUMNAS — CONCRETO ARMADO in m3. A
            // SinDestino item, whose unit is empty, refined with a PVC material takes ml.
            return new PartidaInfo
            {
                Codigo = partidaBase.Codigo,
                Descripcion = $"{partidaBase.Descripcion} — {hit.Etiqueta}",
                Unidad = string.IsNullOrEmpty(partidaBase.Unidad) ? hit.Unidad : partidaBase.Unidad
            };
        }

        // Partida por categoria (id de BuiltInCategory de Revit).
        private static readonly Dictionary<int, PartidaInfo> PorCategoria = new Dictionary<int, PartidaInfo>
        {
            // Estructura
            { -2001300, P("03.01.01", "CONCRETO EN CIMENTACIONES", "m3") },
            { -2001330, P("03.02.01", "CONCRETO EN COLUMNAS", "m3") },
            { -2001320, P("03.03.01", "CONCRETO EN VIGAS", "m3") },
            { -2001327, P("03.03.02", "SISTEMA DE VIGUETAS", "m2") },
            { -2001336, P("03.05.01", "CERCHAS Y ARMADURAS METALICAS", "kg") },
            { -2001354, P("03.05.04", "RIGIDIZADORES METALICOS", "kg") },
            { -2009030, P("03.05.05", "CONEXIONES ESTRUCTURALES", "und") },
            { -2009000, P("03.06.01", "ACERO DE REFUERZO EN BARRAS", "kg") },
            { -2009016, P("03.06.03", "MALLA ELECTROSOLDADA", "m2") },
            { -2009017, P("03.06.03", "MALLA ELECTROSOLDADA (AREAS)", "m2") },
            // Arquitectura
            { -2000011, P("04.01.01", "MUROS Y TABIQUERIA", "m2") },
            { -2000032, P("03.03.03", "LOSAS Y PISOS", "m2") },
            { -2000038, P("04.02.01", "CIELOS RASOS", "m2") },
            { -2000035, P("04.03.01", "COBERTURAS Y TECHOS", "m2") },
            { -2000120, P("03.04.01", "ESCALERAS", "m3") },
            { -2000180, P("03.04.02", "RAMPAS", "m3") },
            { -2000170, P("04.04.01", "MURO CORTINA — PANELES", "m2") },
            { -2000171, P("04.04.02", "MURO CORTINA — MONTANTES", "ml") },
            { -2000100, P("04.05.01", "COLUMNAS ARQUITECTONICAS", "und") },
            { -2000269, P("04.06.01", "PARTES / CAPAS DIVIDIDAS", "m2") },
            // Aberturas
            { -2000023, P("06.01.01", "PUERTAS", "und") },
            { -2000014, P("06.02.01", "VENTANAS", "und") },
            { -2000126, P("06.03.01", "BARANDAS Y PASAMANOS", "ml") },
            // Mobiliario
            { -2000080, P("07.01.01", "MOBILIARIO", "und") },
            { -2001100, P("07.01.02", "SISTEMAS DE MOBILIARIO", "und") },
            { -2001000, P("07.01.03", "MUEBLES FIJOS / CARPINTERIA", "und") },
            { -2001350, P("07.02.01", "EQUIPAMIENTO ESPECIAL", "und") },
            // Cuadro generico
            { -2000151, P("07.02.02", "MODELO GENERICO", "und") },
            // MEP (capitulo 08/09/10, 11/12)
            { -2008044, P("08.01.01", "TUBERIA SANITARIA", "ml") },
            { -2008050, P("08.01.02", "TUBERIA FLEXIBLE", "ml") },
            { -2008049, P("08.02.01", "ACCESORIOS DE TUBERIA", "und") },
            { -2008055, P("08.02.02", "VALVULAS Y ACCESORIOS", "und") },
            { -2008122, P("08.02.03", "AISLAMIENTO DE TUBERIA", "ml") },
            { -2001160, P("08.03.01", "APARATOS SANITARIOS", "und") },
            { -2008234, P("08.04.01", "EQUIPOS SANITARIOS", "und") },
            { -2001040, P("09.01.01", "TABLEROS Y EQUIPOS ELECTRICOS", "und") },
            { -2008132, P("09.02.01", "CONDUIT / TUBERIA ELECTRICA", "ml") },
            { -2008128, P("09.02.02", "ACCESORIOS DE CONDUIT", "und") },
            { -2008130, P("09.03.01", "BANDEJAS PORTACABLES", "ml") },
            { -2008126, P("09.03.02", "ACCESORIOS DE BANDEJA", "und") },
            { -2008039, P("09.03.03", "CONDUCTORES / CABLEADO", "ml") },
            { -2001120, P("09.04.01", "LUMINARIAS", "und") },
            { -2008087, P("09.04.02", "DISPOSITIVOS DE ILUMINACION", "und") },
            { -2001060, P("09.04.03", "TOMACORRIENTES E INTERRUPTORES", "und") },
            { -2008000, P("10.01.01", "DUCTOS DE AIRE", "m2") },
            { -2008020, P("10.01.02", "DUCTO FLEXIBLE", "ml") },
            { -2008010, P("10.01.03", "ACCESORIOS DE DUCTO", "und") },
            { -2008016, P("10.01.04", "ACCESORIOS MECANICOS DE DUCTO", "und") },
            { -2008123, P("10.01.05", "AISLAMIENTO DE DUCTOS", "m2") },
            { -2008013, P("10.02.01", "DIFUSORES Y REJILLAS", "und") },
            { -2001140, P("10.03.01", "EQUIPOS MECANICOS HVAC", "und") },
            { -2008232, P("10.03.02", "DISPOSITIVOS DE CONTROL HVAC", "und") },
            { -2008083, P("11.02.01", "DISPOSITIVOS DE DATA", "und") },
            { -2008081, P("11.02.02", "DISPOSITIVOS DE COMUNICACION", "und") },
            { -2008075, P("11.02.03", "DISPOSITIVOS DE TELEFONIA", "und") },
            { -2008079, P("11.03.01", "SEGURIDAD ELECTRONICA", "und") },
            { -2008077, P("11.03.02", "LLAMADA DE ENFERMERIA", "und") },
            { -2008099, P("12.01.01", "ROCIADORES (SPRINKLERS)", "und") },
            { -2008085, P("12.02.01", "DETECCION Y ALARMA", "und") },
            // Sitio
            { -2001360, P("13.01.02", "PLANTAS Y ARBOLES", "und") },
            { -2001260, P("13.02.01", "COMPONENTES DE SITIO", "m2") },
            { -2001220, P("13.02.02", "VIAS Y PAVIMENTOS", "m2") },
            { -2001180, P("13.02.03", "ESTACIONAMIENTOS", "und") },
            { -2001340, P("13.03.01", "TOPOGRAFIA / MOVIMIENTO DE TIERRAS", "m2") },
            { -2001079, P("13.03.02", "TOPOSOLIDO", "m2") },
        };

        // ---------------------------------------------------------------------
        // Tuberia, tuberia flexible, accesorios y valvulas de agua contra incendios:
        // partidas propias, aparte de las sanitarias (riesgo no determinado: 12.03).
        // -------------------------------------------------------------------
        private static readonly Dictionary<int, PartidaInfo> PorCategoriaContraIncendios =
            new Dictionary<int, PartidaInfo>
            {
                { -2008044, P("12.03.01", "TUBERIA CONTRA INCENDIOS", "ml") },
                { -2008050, P("12.03.02", "TUBERIA FLEXIBLE CONTRA INCENDIOS", "ml") },
                { -2008049, P("12.03.03", "ACCESORIOS DE TUBERIA CONTRA INCENDIOS", "und") },
                { -2008055, P("12.03.04", "VALVULAS Y ACCESORIOS CONTRA INCENDIOS", "und") },
            };

        /// <summary>
        /// Partidas de riesgo LIGERO, bajo 12.04; las unidades son las mismas que en ordinario.
        /// </summary>
        private static readonly Dictionary<int, PartidaInfo> PorCategoriaIncendiosLigero =
            new Dictionary<int, PartidaInfo>
            {
                { -2008044, P("12.04.01", "TUBERIA CONTRA INCENDIOS - RIESGO LIGERO", "ml") },
                { -2008050, P("12.04.02", "TUBERIA FLEXIBLE CONTRA INCENDIOS - RIESGO LIGERO", "ml") },
                { -2008049, P("12.04.03", "ACCESORIOS DE TUBERIA CONTRA INCENDIOS - RIESGO LIGERO", "und") },
                { -2008055, P("12.04.04", "VALVULAS Y ACCESORIOS CONTRA INCENDIOS - RIESGO LIGERO", "und") },
            };

        /// <summary>
        /// The three fire tables share the same four keys: Pipes, Flex Pipes, Pipe Fittings and
        /// -2008055. A key added to only one table makes that category resolve to PorCategoria
        /// under the other risk classes.
        /// </summary>
        private static readonly Dictionary<int, PartidaInfo> PorCategoriaIncendiosOrdinario =
            new Dictionary<int, PartidaInfo>
            {
                { -2008044, P("12.05.01", "TUBERIA CONTRA INCENDIOS - RIESGO ORDINARIO", "ml") },
                { -2008050, P("12.05.02", "TUBERIA FLEXIBLE CONTRA INCENDIOS - RIESGO ORDINARIO", "ml") },
                { -2008049, P("12.05.03", "ACCESORIOS DE TUBERIA CONTRA INCENDIOS - RIESGO ORDINARIO", "und") },
                { -2008055, P("12.05.04", "VALVULAS Y ACCESORIOS CONTRA INCENDIOS - RIESGO ORDINARIO", "und") },
            };
    }
}
