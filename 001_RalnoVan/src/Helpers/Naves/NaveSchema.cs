/*
 * Turns building-type and piece enum values into fixed export keys and Spanish display names
 * through static lookup tables, and sorts pieces into groups through extension predicates. The
 * tables are filled once during type initialisation and only read afterwards. Every lookup falls
 * back to a default instead of throwing, so an enum value missing from a table yields a generic
 * key or its own name. The group predicates overlap rather than partition the pieces:
 * VentanaAluminio is both a counted unit and non-steel, the fixings are also counted units, and
 * Claraboya and Aislamiento are cladding panels that are not steel.
 */
using System.Collections.Generic;

namespace RalnoVan.Helpers.Naves
{
    /// <summary>
    /// Schema compartido de naves: clave y nombre legible de cada tipología
    /// y cada clase de pieza, más la clasificación que separa acero de
    /// complementos no-metálicos.
    /// </summary>
    public static class NaveSchema
    {
        /// <summary>
        /// As a const, this string and the parameter names below are compiled into every assembly
        /// that references them, so changing a value means rebuilding those assemblies too.
        /// </summary>
        public const string APP_ID = "EVVILIN_NAVE";

        // ── Propiedades compartidas (parámetros DRAW_*) ──
        public const string P_ELEMENTO  = "DRAW_ELEMENTO";
        /// <summary>
        /// Each P_ constant holds a parameter name string. Nothing in this class ties a constant's
        /// name to its value, so the two must be kept in step by hand.
        /// </summary>
        public const string P_TIPO      = "DRAW_TIPO";
        public const string P_SUBTIPO   = "DRAW_SUBTIPO";
        public const string P_SECCION   = "DRAW_SECCION";
        public const string P_ESPESOR   = "DRAW_ESPESOR";
        public const string P_ALTURA    = "DRAW_ALTURA";
        public const string P_LONGITUD  = "DRAW_LONGITUD";
        public const string P_VOLUMEN   = "DRAW_VOLUMEN";
        public const string P_ANFITRION = "DRAW_ANFITRION";
        public const string P_EJE       = "DRAW_EJE";
        /// <summary>
        /// The constant's name is shorter than its value: code refers to P_AREA, but the stored
        /// parameter name is DRAW_AREA_CONTACTO, so search for that string as well.
        /// </summary>
        public const string P_AREA      = "DRAW_AREA_CONTACTO";
        public const string P_PESO      = "DRAW_PESO";
        public const string P_CANTIDAD  = "DRAW_CANTIDAD";

        /// <summary>
        /// Covers five typologies. Key returns "NAVE" for any value not listed here, so a typology
        /// added to the enum but not to this table is exported under that generic key.
        /// </summary>
        private static readonly Dictionary<NaveTipologia, string> TipologiaKeys = new Dictionary<NaveTipologia, string>
        {
            [NaveTipologia.DosAguas]    = "NAVE_DOS_AGUAS",
            [NaveTipologia.UnAgua]      = "NAVE_UN_AGUA",
            [NaveTipologia.TresAguas]   = "NAVE_TRES_AGUAS",
            [NaveTipologia.CuatroAguas] = "NAVE_CUATRO_AGUAS",
            [NaveTipologia.Parabolica]  = "NAVE_PARABOLICA",
        };

        /// <summary>
        /// Export keys mostly repeat the enum member name in upper case with underscores, but not
        /// always: Perno maps to "PERNO_ANCLAJE", VentanaAluminio to "VENTANA" and
        /// CelosiaVentilacion to "CELOSIA", so keys cannot be rebuilt from enum names. The
        /// index-initializer syntax assigns through the indexer, so a repeated enum entry would
        /// silently overwrite the earlier one instead of throwing, and nothing checks that the key
        /// strings are unique.
        /// </summary>
        private static readonly Dictionary<NavePieza, string> PiezaKeys = new Dictionary<NavePieza, string>
        {
            [NavePieza.Columna] = "COLUMNA",
            [NavePieza.CordonSuperior] = "CORDON_SUPERIOR",
            [NavePieza.CordonInferior] = "CORDON_INFERIOR",
            [NavePieza.Montante] = "MONTANTE",
            [NavePieza.Diagonal] = "DIAGONAL",
            [NavePieza.Cumbrera] = "CUMBRERA",
            [NavePieza.Lima] = "LIMA",
            [NavePieza.VigaAlero] = "VIGA_ALERO",
            [NavePieza.Correa] = "CORREA",
            [NavePieza.CorreaMuro] = "CORREA_MURO",
            [NavePieza.CorreaAlero] = "CORREA_ALERO",
            [NavePieza.ColumnaHastial] = "COLUMNA_HASTIAL",
            [NavePieza.PuntalCorrea] = "PUNTAL_CORREA",
            [NavePieza.Tirante] = "TIRANTE",
            [NavePieza.Arriostre] = "ARRIOSTRE",
            [NavePieza.PlacaBase] = "PLACA_BASE",
            [NavePieza.Perno] = "PERNO_ANCLAJE",
            [NavePieza.Cartela] = "CARTELA",
            [NavePieza.CartelaRodilla] = "CARTELA_RODILLA",
            [NavePieza.PlacaExtremo] = "PLACA_EXTREMO",
            [NavePieza.Rigidizador] = "RIGIDIZADOR",
            [NavePieza.PernoConexion] = "PERNO_CONEXION",
            [NavePieza.Soldadura] = "SOLDADURA",
            [NavePieza.Canaleta] = "CANALETA",
            [NavePieza.Bajante] = "BAJANTE",
            [NavePieza.CoberturaTecho] = "COBERTURA_TECHO",
            [NavePieza.CoberturaMuro] = "COBERTURA_MURO",
            [NavePieza.Claraboya] = "CLARABOYA",
            [NavePieza.Aislamiento] = "AISLAMIENTO",
            [NavePieza.Zocalo] = "ZOCALO",
            [NavePieza.Fascia] = "FASCIA",
            [NavePieza.Marquesina] = "MARQUESINA",
            [NavePieza.PortonCorredizo] = "PORTON_CORREDIZO",
            [NavePieza.PuertaEnrollable] = "PUERTA_ENROLLABLE",
            [NavePieza.PuertaPeatonal] = "PUERTA_PEATONAL",
            [NavePieza.VentanaAluminio] = "VENTANA",
            [NavePieza.CelosiaVentilacion] = "CELOSIA",
            [NavePieza.MarcoAbertura] = "MARCO_ABERTURA",
            [NavePieza.FijacionTecho] = "FIJACION_TECHO",
            [NavePieza.FijacionMuro] = "FIJACION_MURO",
            [NavePieza.Remate] = "REMATE",
            [NavePieza.SoporteCanaleta] = "SOPORTE_CANALETA"
        };

        /// <summary>
        /// Lists the same 42 pieces as PiezaKeys, so every piece that has a key also has a readable
        /// name. Some names add detail that the key lacks, e.g. Lima becomes "Lima tesa" and Remate
        /// becomes "Remate de calamina".
        /// </summary>
        private static readonly Dictionary<NavePieza, string> PiezaNombres = new Dictionary<NavePieza, string>
        {
            [NavePieza.Columna] = "Columna",
            [NavePieza.CordonSuperior] = "Cordón superior",
            [NavePieza.CordonInferior] = "Cordón inferior",
            [NavePieza.Montante] = "Montante",
            [NavePieza.Diagonal] = "Diagonal",
            [NavePieza.Cumbrera] = "Cumbrera",
            [NavePieza.Lima] = "Lima tesa",
            [NavePieza.VigaAlero] = "Viga de alero",
            [NavePieza.Correa] = "Correa",
            [NavePieza.CorreaMuro] = "Correa de muro",
            [NavePieza.CorreaAlero] = "Correa de alero",
            [NavePieza.ColumnaHastial] = "Columna de hastial",
            [NavePieza.PuntalCorrea] = "Puntal de correa",
            [NavePieza.Tirante] = "Tirante",
            [NavePieza.Arriostre] = "Arriostre",
            [NavePieza.PlacaBase] = "Placa base",
            [NavePieza.Perno] = "Perno de anclaje",
            [NavePieza.Cartela] = "Cartela",
            [NavePieza.CartelaRodilla] = "Cartela de rodilla",
            [NavePieza.PlacaExtremo] = "Placa de extremo",
            [NavePieza.Rigidizador] = "Rigidizador",
            [NavePieza.PernoConexion] = "Perno de conexión",
            [NavePieza.Soldadura] = "Cordón de soldadura",
            [NavePieza.Canaleta] = "Canaleta",
            [NavePieza.Bajante] = "Bajante",
            [NavePieza.CoberturaTecho] = "Cobertura de techo",
            [NavePieza.CoberturaMuro] = "Cobertura de muro",
            [NavePieza.Claraboya] = "Claraboya",
            [NavePieza.Aislamiento] = "Aislamiento",
            [NavePieza.Zocalo] = "Zócalo de albañilería",
            [NavePieza.Fascia] = "Fascia",
            [NavePieza.Marquesina] = "Marquesina",
            [NavePieza.PortonCorredizo] = "Portón corredizo",
            [NavePieza.PuertaEnrollable] = "Puerta enrollable",
            [NavePieza.PuertaPeatonal] = "Puerta peatonal",
            [NavePieza.VentanaAluminio] = "Ventana de aluminio",
            [NavePieza.CelosiaVentilacion] = "Celosía de ventilación",
            [NavePieza.MarcoAbertura] = "Marco de abertura",
            [NavePieza.FijacionTecho] = "Fijación de techo",
            [NavePieza.FijacionMuro] = "Fijación de muro",
            [NavePieza.Remate] = "Remate de calamina",
            [NavePieza.SoporteCanaleta] = "Soporte de canaleta"
        };

        /// <summary>
        /// Steel is the default: EsAcero is true for every piece outside these six. CoberturaTecho,
        /// Fascia, Soldadura, the doors and the fixings therefore all count as steel, and so would
        /// a newly added piece unless it is listed here.
        /// </summary>
        private static readonly HashSet<NavePieza> NoAcero = new HashSet<NavePieza>
        {
            NavePieza.Canaleta, NavePieza.Bajante, NavePieza.Zocalo,
            NavePieza.Aislamiento, NavePieza.Claraboya, NavePieza.VentanaAluminio
        };

        /// <summary>
        /// The "NAVE" fallback also covers an integer cast to NaveTipologia that matches none of
        /// the listed values.
        /// </summary>
        public static string Key(this NaveTipologia tipologia)
            => TipologiaKeys.TryGetValue(tipologia, out string k) ? k : "NAVE";

        /// <summary>
        /// Every unlisted piece gets the same key, "PIEZA", so such pieces cannot be told apart by
        /// key.
        /// </summary>
        public static string Key(this NavePieza pieza)
            => PiezaKeys.TryGetValue(pieza, out string k) ? k : "PIEZA";

        /// <summary>
        /// Falls back to the enum member name; for an integer cast to NavePieza that matches no
        /// member, Enum.ToString returns the number as digits.
        /// </summary>
        public static string Nombre(this NavePieza pieza)
            => PiezaNombres.TryGetValue(pieza, out string k) ? k : pieza.ToString();

        /// <summary>True si la pieza es acero.</summary>
        public static bool EsAcero(this NavePieza pieza) => !NoAcero.Contains(pieza);

        /// <summary>True si la pieza es un perfil estructural principal:
        /// columnas, cordones, cumbrera, lima y columnas de hastial.</summary>
        public static bool EsPrincipal(this NavePieza pieza)
            => pieza == NavePieza.Columna || pieza == NavePieza.CordonSuperior
            || pieza == NavePieza.CordonInferior
            || pieza == NavePieza.Cumbrera
            || pieza == NavePieza.Lima
            || pieza == NavePieza.ColumnaHastial;

        /// <summary>True si la pieza es un paño de cobertura o cerramiento.</summary>
        public static bool EsPano(this NavePieza pieza)
            => pieza == NavePieza.CoberturaTecho || pieza == NavePieza.CoberturaMuro
            || pieza == NavePieza.Claraboya || pieza == NavePieza.Aislamiento
            || pieza == NavePieza.Fascia || pieza == NavePieza.Marquesina
            || pieza == NavePieza.Remate;

        /// <summary>True si la pieza es un componente contado por unidad:
        /// portones, puertas, ventanas, celosías, fijaciones y soportes.</summary>
        public static bool EsUnidad(this NavePieza pieza)
            => pieza == NavePieza.PortonCorredizo || pieza == NavePieza.PuertaEnrollable
            || pieza == NavePieza.PuertaPeatonal || pieza == NavePieza.VentanaAluminio
            || pieza == NavePieza.CelosiaVentilacion || pieza == NavePieza.FijacionTecho
            || pieza == NavePieza.FijacionMuro || pieza == NavePieza.SoporteCanaleta;

        /// <summary>True si la pieza es un herraje de fijación de calamina.</summary>
        public static bool EsFijacion(this NavePieza pieza)
            => pieza == NavePieza.FijacionTecho || pieza == NavePieza.FijacionMuro;
    }
}
