/*
 * Builds the full list of shared takeoff parameter configurations. It takes twelve fixed
 * definitions, each with its own constant GUID, and repeats them once for every id in
 * CategoriasCuantificables, so the list holds one entry per (parameter, category) pair.
 * CrearParametros groups these entries by name to get one definition bound to all its categories.
 * FaltanVinculos checks each pair against the project's bindings. Everything is static, and each
 * call builds a new list.
 */
using System;
using System.Collections.Generic;
using MelmeBex.Models.Cuantificacion;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Fuente única de verdad de los parámetros compartidos del sistema.
    /// La definición es única y estática.
    /// </summary>
    public static class ParameterDefinitions
    {
        /// <summary>
        /// Each GUID fixes one shared parameter's identity, and every category entry for that
        /// parameter reuses it. When the config has a GUID, GetOrCreateDefinition passes it to the
        /// new definition, so the parameter keeps the same identity across projects.
        /// </summary>
        private const string G_PARTIDA = "c04a5f10-8b21-4d6e-9a37-1f2e5c8d4b01";
        private const string G_MATERIAL = "c04a5f10-8b21-4d6e-9a37-1f2e5c8d4b02";
        private const string G_UNIDAD = "c04a5f10-8b21-4d6e-9a37-1f2e5c8d4b03";
        private const string G_SECTOR = "c04a5f10-8b21-4d6e-9a37-1f2e5c8d4b09";
        private const string G_ORIGEN = "c04a5f10-8b21-4d6e-9a37-1f2e5c8d4b10";
        private const string G_DESCRIPCION = "c04a5f10-8b21-4d6e-9a37-1f2e5c8d4b11";
        private const string G_PIEZAS = "c04a5f10-8b21-4d6e-9a37-1f2e5c8d4b12";
        private const string G_LONGITUD = "c04a5f10-8b21-4d6e-9a37-1f2e5c8d4b13";
        private const string G_AREA = "c04a5f10-8b21-4d6e-9a37-1f2e5c8d4b14";
        private const string G_VOLUMEN = "c04a5f10-8b21-4d6e-9a37-1f2e5c8d4b15";
        private const string G_PESO = "c04a5f10-8b21-4d6e-9a37-1f2e5c8d4b16";
        private const string G_PIE_TABLAR = "c04a5f10-8b21-4d6e-9a37-1f2e5c8d4b17";

        /// <summary>
        /// Categorías cuyos vínculos se crean. Si un elemento de estas categorías no
        /// expone cantidad/dimensiones, el parámetro simplemente queda vacío.
        /// </summary>
        public static readonly int[] CategoriasCuantificables =
        {
            -2000011,
            -2000032,
            -2000038,
            -2000035,
            -2000023,
            -2000014,
            -2000170,
            -2000171,
            -2000126,
            -2000100,
            -2000080,
            -2001100,
            -2001000,
            -2001350,
            -2000151,
            -2000269,
            -2001330,
            -2001320,
            -2001327,
            -2001336,
            -2001300,
            -2001354,

            -2009030,
            -2009000,
            -2009016,
            -2009017,
            -2000120,
            -2000180,

            -2008044,
            -2008050,
            -2008049,
            -2008055,
            -2008122,
            -2001160,
            -2008234,
            -2008000,
            -2008020,
            -2008010,
            -2008016,
            -2008013,
            -2008123,
            -2001140,

            -2008232,
            -2001040,
            -2001060,
            -2001120,
            -2008087,
            -2008130,
            -2008126,
            -2008132,
            -2008128,
            -2008039,
            -2008083,
            -2008081,
            -2008075,
            -2008079,
            -2008077,
            -2008099,
            -2008085,
            -2001360,

            -2001260,
            -2001220,
            -2001180,
            -2001340,
            -2001079,
        };

        /// <summary>
        /// Returns a new list on every call, ordered by category first: entries 0–11 belong to the
        /// first id, 12–23 to the second, and so on.
        /// </summary>
        public static List<ParametroConfig> GetTodos()
        {
            // The capacity matches the twelve Def calls per category, so the list never has to
            // grow. With the 65 ids listed above, that is 65 × 12 = 780 entries.
            var lista = new List<ParametroConfig>(CategoriasCuantificables.Length * 12);

            foreach (int catId in CategoriasCuantificables)
            {
                // Only TELVIVIO_UNIDAD is created with esInstancia false (a type binding).
                // CrearParametros reads EsInstancia from the first entry of each name group, so
                // every entry sharing a name must agree; here each name comes from a single call,
                // so they always do.
                lista.Add(Def(G_PARTIDA,          "TELVIVIO_PARTIDA",     "Codigo y descripcion de la partida presupuestal",        catId, esInstancia: true));
                lista.Add(Def(G_MATERIAL,         "TELVIVIO_MATERIAL",    "Material principal del elemento para cuantificacion",    catId, esInstancia: true));
                lista.Add(Def(G_UNIDAD,           "TELVIVIO_UNIDAD",      "Unidad de medida de la partida (m2, m3, ml, und, kg)",   catId, esInstancia: false));
                lista.Add(Def(G_SECTOR,           "TELVIVIO_SECTOR",      "Sector o frente de trabajo para el metrado por etapas",  catId, esInstancia: true));
                lista.Add(Def(G_ORIGEN,           "TELVIVIO_ORIGEN",      "Complemento Evvilin que creo el elemento",             catId, esInstancia: true));
                lista.Add(Def(G_DESCRIPCION,      "TELVIVIO_DESCRIPCION", "Descripcion del elemento para agrupar el metrado",       catId, esInstancia: true));
                // The stored name is TELVIVIO_CANTIDAD, and bindings and FaltanVinculos match on that
                // name, not on the G_PIEZAS constant. The Entero type maps to an integer spec.
                lista.Add(Def(G_PIEZAS,           "TELVIVIO_CANTIDAD",    "Piezas que forman el elemento",                          catId, esInstancia: true, tipo: ParametroType.Entero));
                lista.Add(Def(G_LONGITUD,         "TELVIVIO_LONGITUD",    "Longitud medida por Cuantificacion",                     catId, esInstancia: true, tipo: ParametroType.Longitud));
                lista.Add(Def(G_AREA,             "TELVIVIO_AREA",        "Area medida por Cuantificacion",                         catId, esInstancia: true, tipo: ParametroType.Area));
                lista.Add(Def(G_VOLUMEN,          "TELVIVIO_VOLUMEN",     "Volumen medido por Cuantificacion",                      catId, esInstancia: true, tipo: ParametroType.Volumen));
                lista.Add(Def(G_PESO,             "TELVIVIO_PESO",        "Peso en kg medido por Cuantificacion",                   catId, esInstancia: true, tipo: ParametroType.Masa));
                // Decimal maps to SpecTypeId.Number, a plain number with no unit, unlike the
                // length, area, volume and mass entries above.
                lista.Add(Def(G_PIE_TABLAR,       "TELVIVIO_PIE_TABLAR",  "Madera en pies tablares medida por Cuantificacion",     catId, esInstancia: true, tipo: ParametroType.Decimal));
            }

            return lista;
        }

        /// <summary>
        /// tipo defaults to Texto, which MapToForgeTypeId turns into a text spec. That is why the
        /// first six parameters pass no type.
        /// </summary>
        private static ParametroConfig Def(string guid, string nombre, string descripcion, int categoryId,
                                           bool esInstancia, ParametroType tipo = ParametroType.Texto)
        {
            return new ParametroConfig
            {
                Guid = guid,
                Nombre = nombre,
                Descripcion = descripcion,
                TipoParametro = tipo,
                BuiltInCategoryId = categoryId,
                EsInstancia = esInstancia,
            };
        }
    }
}
