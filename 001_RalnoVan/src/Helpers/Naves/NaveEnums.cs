/*
 * Value sets for the Naves code. No member has an explicit value, so each one's integer is its
 * position, and inserting a member renumbers every member after it.
 */
namespace RalnoVan.Helpers.Naves
{
    public enum NaveTipologia
    {
        DosAguas,
        UnAgua,
        TresAguas,
        CuatroAguas,

        /// <summary>
        /// The blank line above does not affect numbering; Parabolica is 4.
        /// </summary>
        Parabolica,
    }

    public enum NaveNudo
    {
        Rodilla,
        Cumbrera,
    }

    /// <summary>
    /// Blank lines split the members into runs without changing values. The values run from Columna
    /// at 0, through PlacaBase at 15, to SoporteCanaleta at 41.
    /// </summary>
    public enum NavePieza
    {

        Columna,
        CordonSuperior,
        CordonInferior,
        Montante,
        Diagonal,
        Cumbrera,
        Lima,
        VigaAlero,
        Correa,
        CorreaMuro,
        CorreaAlero,
        ColumnaHastial,
        PuntalCorrea,
        Tirante,
        Arriostre,

        PlacaBase,
        Perno,
        Cartela,
        CartelaRodilla,
        PlacaExtremo,
        Rigidizador,
        PernoConexion,
        Soldadura,

        Canaleta,
        Bajante,

        CoberturaTecho,
        CoberturaMuro,

        Claraboya,

        Aislamiento,

        Zocalo,
        Fascia,

        Marquesina,
        PortonCorredizo,
        PuertaEnrollable,
        PuertaPeatonal,
        VentanaAluminio,
        CelosiaVentilacion,

        MarcoAbertura,

        FijacionTecho,
        FijacionMuro,
        Remate,
        SoporteCanaleta,
    }

    public enum PerfilForma
    {

        DobleT,
        TubularRect,
        TubularCirc,
        CanalC,
        ZetaZ,
        AnguloL,
        BarraRedonda,
        Plancha,
    }

    /// <summary>
    /// Pieza is the zero value, so an unset NaveAcabado reads as Pieza.
    /// </summary>
    public enum NaveAcabado
    {
        Pieza,
        Estructura,
        Galvanizado,
        Goma,
        Aluminio,
        Vidrio,
        Inoxidable,
        ChapaPuerta,
        CalaminaTecho,
        CalaminaMuro,
        Pvc,
    }
}
