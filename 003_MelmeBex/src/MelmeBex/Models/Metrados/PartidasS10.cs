/*
 * Holds the S10 budget item codes used in the takeoff, grouped by trade, and picks the steel code
 * for the element that hosts the rebar. Codes are dotted groups of two digits, so
 * ComparadorNatural sorts them by code value, whatever order they are declared in here.
 */
namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Códigos de partida S10 por rubro, y la partida de acero según el elemento que aloja la
    /// armadura.
    /// </summary>
    public static class PartidasS10
    {
        // Concreto armado
        public const string ConcretoColumnas = "05.01.01";
        public const string ConcretoVigas = "05.01.02";
        public const string ConcretoLosas = "05.01.03";
        public const string ConcretoPlacas = "05.01.04";
        public const string ConcretoZapatas = "05.01.05";
        public const string ConcretoEscaleras = "05.01.06";

        // Acero
        public const string AceroColumnas = "05.02.01";
        /// <summary>
        /// For the same element, the last group of the steel code matches that of the concreto and
        /// encofrado codes: Vigas is 02 in 05.01, 05.02 and 05.03. Escaleras has no steel code of
        /// its own.
        /// </summary>
        public const string AceroVigas = "05.02.02";
        public const string AceroLosas = "05.02.03";
        public const string AceroPlacas = "05.02.04";
        public const string AceroZapatas = "05.02.05";
        /// <summary>
        /// This is what AceroPorHost returns for any host other than exactly "Columna", "Viga",
        /// "Losa", "Placa" or "Zapata". That includes null and any other spelling or case, because
        /// the switch compares exact text.
        /// </summary>
        public const string AceroOtros = "05.02.06";
        /// <summary>
        /// AceroPorHost never returns this code.
        /// </summary>
        public const string AceroMallas = "05.02.07";
        /// <summary>
        /// Sits under 05.04 rather than in the 05.02 steel group, so it sorts after all the
        /// encofrado codes.
        /// </summary>
        public const string AceroPerfiles = "05.04.01";

        // Encofrado
        public const string EncofradoColumnas = "05.03.01";
        public const string EncofradoVigas = "05.03.02";
        public const string EncofradoLosas = "05.03.03";
        public const string EncofradoPlacas = "05.03.04";
        public const string EncofradoZapatas = "05.03.05";
        public const string EncofradoEscaleras = "05.03.06";

        // Mampostería y revoques
        public const string MuroLadrilloSoga = "06.01.01";
        public const string MuroLadrilloCabeza = "06.01.02";
        public const string TarrajeoInterior = "07.01.01";
        public const string TarrajeoExterior = "07.01.02";
        public const string TarrajeoCieloRaso = "07.01.03";

        // Revoques de columnas y vigas, y empaste
        public const string TarrajeoColumnas = "07.01.06";
        public const string TarrajeoVigas = "07.01.07";
        public const string Empaste = "07.01.08";

        // Pintura
        public const string PinturaLatex = "07.02.01";
        public const string PinturaEsmalte = "07.02.02";
        public const string PinturaExterior = "07.02.05";
        /// <summary>
        /// Declaration order differs from code order. Sorted by code, Sellador (07.02.03) comes
        /// before PinturaCieloRaso (07.02.04) and PinturaExterior (07.02.05).
        /// </summary>
        public const string Sellador = "07.02.03";
        public const string PinturaCieloRaso = "07.02.04";

        // Acabados
        public const string PisoCeramico = "07.03.01";
        public const string PisoPorcelanato = "07.03.02";
        public const string Contrapiso = "07.03.06";
        public const string EnchapeMuros = "07.03.07";
        /// <summary>
        /// Lies in the 07.01 group with the tarrajeo codes, not in 07.03 with the other acabados,
        /// so it sorts right after Empaste.
        /// </summary>
        public const string FalsoCieloRaso = "07.01.09";

        // Zócalos y contrazócalos
        public const string ContrazocaloCeramico = "07.01.04";
        public const string ZocaloCeramico = "07.01.05";

        // Carpintería
        public const string PuertaMadera = "08.01.01";
        public const string VentanaAluminio = "08.02.01";

        // Instalaciones sanitarias
        public const string TuberiaPVC = "09.01.01";
        public const string TuberiaCPVC = "09.01.02";
        public const string TuberiaDesague = "09.02.01";

        public const string AparatoSanitario = "09.05.01";
        public const string SalidaAgua = "09.06.01";
        public const string SalidaDesague = "09.06.02";
        public const string ValvulaCompuerta = "09.06.03";
        public const string RegistroRoscado = "09.06.04";

        // Instalaciones eléctricas
        public const string TuberiaConduit = "10.01.01";
        public const string CableTHW = "10.02.01";
        public const string SalidaElectrica = "10.03.01";
        public const string TableroElectrico = "10.06.01";

        /// <summary>
        /// Partida de acero según el elemento que aloja la armadura; cualquier otro se registra
        /// bajo <see cref="AceroOtros"/>.
        /// </summary>
        public static string AceroPorHost(string host) => host switch
        {
            "Columna" => AceroColumnas,
            "Viga" => AceroVigas,
            "Losa" => AceroLosas,
            "Placa" => AceroPlacas,
            "Zapata" => AceroZapatas,
            _ => AceroOtros
        };
    }
}
