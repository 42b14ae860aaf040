/*
 * Groups the small enums that the analysis services and the interface share: processing state,
 * finding severity, validation and quality-check kinds, the active tab and the report format.
 */
namespace Evvilin.Structural.Models.StructuralIntelligence
{
    /// <summary>Estado de procesamiento de un elemento.</summary>
    public enum EstadoProcesamiento
    {
        /// <summary>
        /// Procesando is an alias of EnProceso, so both equal 1, and Completado continues at 2,
        /// Error at 3 and Omitido at 4.
        /// </summary>
        Pendiente, EnProceso, Procesando = EnProceso, Completado, Error, Omitido
    }

    /// <summary>Severidad de hallazgos de validación.</summary>
    public enum SeveridadValidacion
    {
        /// <summary>
        /// Declared from least to most severe, so Info is 0 and Critico is 3.
        /// </summary>
        Info, Advertencia, Error, Critico
    }

    /// <summary>Tipo de validación estructural.</summary>
    public enum TipoValidacion
    {
        ConexionVigaColumna,
        ColumnasSinFundacion,
        ContinuidadEstructural,
        RecubrimientoInsuficiente,
        NivelIncorrecto,
        ElementoSinSoporte,
        DimensionAnomala,
        DuplicadoGeometrico
    }

    /// <summary>Tipos de verificación de calidad/QA BIM.</summary>
    public enum TipoCheckQA
    {
        NamingConvention,     // Nomenclatura de familias
        ParametroFaltante,    // Parámetros obligatorios vacíos
        FamiliaNoEstandar,    // No está en lista blanca
        ElementoDuplicado,    // Elementos superpuestos
        DimensionFueraDeRango,// Fuera de rangos permitidos
        MaterialNoAsignado,   // Sin material o material default
        NivelInconsistente,   // No alineado con el nivel del host
        CategoriaIncorrecta   // No corresponde con su uso declarado
    }

    /// <summary>
    /// One member per workspace tab: validation, rebar, BIM quality and auto-correction.
    /// </summary>
    public enum TabActivo { Validacion, Refuerzo, CalidadBIM, AutoCorreccion }

    public enum FormatoReporte { Texto, CSV, HTML }
}
