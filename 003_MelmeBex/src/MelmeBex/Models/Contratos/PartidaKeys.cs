/*
 * Gathers the canonical contract line keys as constants, a key-to-unit mapping, and the
 * presentation order used by contract formats.
 */
namespace MelmeBex.Models.Contratos
{
    /// <summary>
    /// Claves canónicas de partida de contrato (parámetro <see cref="LineaContrato.Key"/>).
    /// En vez de magic strings repartidos por todo el código del asistente, cada lugar que
    /// compara/espera una clave referencia estas constantes: un typo pasa a ser un error de
    /// compilación, no una partida ignorada en silencio.
    /// </summary>
    public static class PartidaKeys
    {
        /// <summary>
        /// These values are what LineaContrato.Key and PartidaMedida.Key hold. UnidadMetrica
        /// matches them as repeated literals, so changing a value here needs the same change in
        /// that switch.
        /// </summary>
        public const string ConcretoCimentacion = "concreto_cimentacion";
        public const string ConcretoColumnas = "concreto_columnas";
        public const string ConcretoVigas = "concreto_vigas";
        public const string ConcretoLosas = "concreto_losas";
        public const string ConcretoMuros = "concreto_muros";
        public const string AceroHabilitado = "acero_habilitado";
        public const string Albanileria = "albanileria";
        public const string Tarrajeo = "tarrajeo";
        public const string Pisos = "pisos";
        public const string Cielorraso = "cielorraso";
        public const string Puertas = "puertas";
        public const string Ventanas = "ventanas";
        public const string SanitariasPunto = "iiss_punto";
        /// <summary>
        /// SanitariasTuberia, ElectricasTuberia and MecanicasDuctos have no explicit case in
        /// UnidadMetrica and reach the default "m".
        /// </summary>
        public const string SanitariasTuberia = "iiss_tuberia";
        public const string ElectricasPunto = "iiee_punto";
        public const string ElectricasTuberia = "iiee_tuberia";
        /// <summary>
        /// The default arm of UnidadMetrica also returns "m" for any unknown key, including null or
        /// empty.
        /// </summary>
        public const string MecanicasDuctos = "iimm_ductos";

        /// <summary>
        /// Unidad de medida canónica de cada clave (m³/m²/kg/und/m).
        /// </summary>
        public static string UnidadMetrica(string key) => key switch
        {
            "concreto_cimentacion" or "concreto_columnas" or "concreto_vigas"
                or "concreto_losas" or "concreto_muros" => "m³",
            "acero_habilitado" => "kg",
            "albanileria" or "tarrajeo" or "pisos" or "cielorraso" => "m²",
            "puertas" or "ventanas" or "iiss_punto" or "iiee_punto" => "und",
            _ => "m",
        };

        /// <summary>Orden de presentación en los formatos de contrato.</summary>
        public static readonly string[] Orden =
        {
            ConcretoCimentacion, ConcretoColumnas, ConcretoVigas, ConcretoLosas, ConcretoMuros,
            AceroHabilitado, Albanileria, Tarrajeo, Pisos, Cielorraso, Puertas, Ventanas,
            SanitariasPunto, SanitariasTuberia, ElectricasPunto, ElectricasTuberia, MecanicasDuctos,
        };
    }
}
